using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test: a fresh world with MorphMod loaded through the loader, driven by host commands; the
// plug-in is destroyed at the end, after leaving a possessed body, closing the menu and the session.
public abstract class PluginTest : IDisposable
{
    protected readonly Host Host = new Host();

    protected static Player Me => Player.m_localPlayer;
    protected static ZDO MyZdo => Me.GetComponent<ZNetView>().GetZDO();

    protected List<string> Run(params string[] commands) => commands.SelectMany(Host.Run).ToList();

    protected ConfigEntry<T> Setting<T>(string key) => (ConfigEntry<T>)Host.Plugin.Config.Entries[key];

    protected static bool Drawn(string text) => GUI.Recorded.Any(r => r.Text == text);

    protected static GameObject Creature(string name) => Host.Find(name);

    public void Dispose()
    {
        if (ZNet.instance)
        {
            Run("chatfocus off", "admin host");
            if (Me && Me.IsAttached())
                Run("key End");
            if (Drawn("MorphMod"))
                Run("key F7");
            // Leaving the session, as the game does before the plug-in is unloaded.
            Object.DestroyImmediate(ZNet.instance.gameObject);
            Run("frames 1");
        }
        Host.Unload();
    }
}
