/*
 * Covers the plugin's lifetime: config defaults and Harmony patches on load, their removal on
 * Host.Unload, the reset when the network session disappears, and the filter that drops the
 * arrival shout. Send captures chat by pointing World.Output at a list for one SendText call, then
 * restoring the previous writer.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

// Loading and unloading, and the arrival shout.
public class LoadTests : PluginTest
{
    [Fact]
    public void LoadingBindsDefaultsAndPatchesAndDestroyingRemovesThePatches()
    {
        // Counts every bound entry, so adding or removing a setting changes this number.
        Assert.Equal(14, Host.Plugin.Config.Entries.Count);
        Assert.Equal(-3000f, Setting<float>("Advanced.HiddenDepth").Value);
        Assert.Equal(KeyCode.F7, Setting<KeyboardShortcut>("Keys.MenuKey").Value.MainKey);
        Assert.True(Setting<bool>("General.SuppressArrivalMessage").Value);

        Run("key Insert");
        Assert.False(ZNet.instance.m_publicReferencePosition);
        Assert.True(ZNet.instance.IsReferencePositionPublic());
        Run("key Insert");

        Host.Unload();
        // No patch remains under the "morphmod" id, so the arrival shout now passes even though
        // the suppress option is still on.
        Assert.False(Harmony.HasAnyPatches("morphmod"));
        Assert.Contains("chat Shout: I have arrived!", ShoutArrival());
    }

    [Fact]
    public void WithNoNetworkSessionPossessionEndsAndInvisibilityResets()
    {
        Run("key Insert", "look Tusker", "key End");
        Object.DestroyImmediate(ZNet.instance.gameObject);
        // A few frames run with no session; afterwards the body is released, god mode is off and
        // the ZDO follows the transform again.
        Run("hold W", "frames 5", "release W");
        Assert.False(Me.IsAttached() || Me.InGodMode());
        Assert.Equal(Me.transform.position, MyZdo.GetPosition());
    }

    [Fact]
    public void TheArrivalShoutIsDroppedOnlyWhileTheOptionIsOn()
    {
        Assert.DoesNotContain(Run("frames 1"), line => line.StartsWith("chat"));
        Assert.Empty(ShoutArrival());
        Assert.Equal(new[] { "chat Shout: hello" }, Send(Talker.Type.Shout, "hello"));
        // Only a shout carrying the localized arrival text is dropped: other shout text passes,
        // and so does the same text sent as normal chat.
        Assert.Equal(new[] { "chat Normal: I have arrived!" }, Send(Talker.Type.Normal, "I have arrived!"));

        Setting<bool>("General.SuppressArrivalMessage").Value = false;
        Assert.Equal(new[] { "chat Shout: I have arrived!" }, ShoutArrival());
    }

    private static string[] ShoutArrival() =>
        Send(Talker.Type.Shout, Localization.instance.Localize("$text_player_arrived"));

    private static string[] Send(Talker.Type type, string text)
    {
        var lines = new System.Collections.Generic.List<string>();
        var previous = World.Output;
        World.Output = lines.Add;
        Chat.instance.SendText(type, text);
        World.Output = previous;
        return lines.ToArray();
    }
}
