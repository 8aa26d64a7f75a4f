// Stand-in for the BepInEx mod loader (not the real one): plug-in base class and attribute, settings
// kept in memory, keyboard shortcuts read from the engine's input, a log that prints warnings, and
// the loader that adds a plug-in to a new GameObject as BepInEx does.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile();
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Chainloader
    {
        // Makes a GameObject and adds the plug-in to it; Awake runs at once.
        public static T Load<T>() where T : BaseUnityPlugin => new GameObject("BepInEx_Manager").AddComponent<T>();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public readonly Dictionary<string, object> Entries = new Dictionary<string, object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            Entries[section + "." + key] = entry;
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode key) => MainKey = key;

        public KeyCode MainKey { get; }

        public bool IsDown() => Input.GetKeyDown(MainKey);

        public override string ToString() => MainKey.ToString();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogWarning(object message) => World.Print("warning: " + message);
    }
}
