/*
 * Checks the two admin toggles against the synced world state. Insert moves only the networked ZDO
 * down to the hidden depth, while the local transform keeps the real position. Home switches debug
 * fly. Each test drives input through Run, which returns the output lines, then reads the ZDO, the
 * reference-position flag or the fly state.
 */
using UnityEngine;
using Xunit;

// Invisibility and fly.
public class HidingTests : PluginTest
{
    /// <summary>
    /// The fallback is Vector3.one, so reading zero proves a zero velocity was written rather than
    /// the key being absent.
    /// </summary>
    private static Vector3 SyncedVelocity => MyZdo.GetVec3(ZDOVars.s_velHash, Vector3.one);

    [Fact]
    public void InsertSendsTheHiddenDepthToOthersAndInsertAgainTheRealPosition()
    {
        Assert.Contains("message: Invisibility: ON", Run("key Insert"));
        // Walking first moves the real position away from the origin, so the synced x and z can be
        // told apart from defaults.
        Run("hold W", "frames 30", "release W");
        Vector3 real = Me.transform.position;
        Assert.True(real.z > 0.5f);
        Assert.Equal(new Vector3(real.x, -3000f, real.z), MyZdo.GetPosition());
        Assert.Equal(Vector3.zero, SyncedVelocity);
        // The stored flag is cleared while IsReferencePositionPublic still answers true, so the
        // two are checked separately.
        Assert.False(ZNet.instance.m_publicReferencePosition);
        Assert.True(ZNet.instance.IsReferencePositionPublic());

        Assert.Contains("message: Invisibility: OFF", Run("key Insert"));
        // Turning it off puts the ZDO back exactly at the real position and sets the flag again.
        Assert.Equal(real, MyZdo.GetPosition());
        Assert.True(ZNet.instance.m_publicReferencePosition);
    }

    [Fact]
    public void HideFromMapOffKeepsTheMapPositionWhileInvisible()
    {
        Setting<bool>("General.HideFromMap").Value = false;
        Run("key Insert");
        Assert.True(ZNet.instance.m_publicReferencePosition);
        Assert.Equal(-3000f, MyZdo.GetPosition().y);

        // Switched on in the menu while invisible, it hides the map position at once.
        Run("key F7", "click Settings", "click Hide from the map while invisible");
        Assert.False(ZNet.instance.m_publicReferencePosition);
        Assert.True(ZNet.instance.IsReferencePositionPublic());
    }

    [Fact]
    public void OnlyAnAdminTurnsItOnAndLosingAdminTurnsItOff()
    {
        Assert.Contains("message: Only available to the server admin or host", Run("admin none", "key Insert"));
        Assert.Equal(0f, MyZdo.GetPosition().y);

        Assert.Contains("message: Invisibility: ON", Run("admin list", "key Insert"));
        // Losing admin turns invisibility off without any key press and puts the ZDO back at
        // ground height.
        Assert.Contains("message: Invisibility: OFF", Run("admin none"));
        Assert.Equal(0f, MyZdo.GetPosition().y);
    }

    [Fact]
    public void WithChatFocusTheKeysDoNothing()
    {
        // Not even the admin refusal message appears while chat has focus.
        Assert.Empty(Run("chatfocus on", "key Insert", "key Home"));
        Assert.False(Me.InDebugFlyMode());
    }

    [Fact]
    public void HomeTogglesFlyForAnAdminOnly()
    {
        Run("key Home");
        Assert.True(Me.InDebugFlyMode());
        Run("hold Space", "frames 10", "release Space");
        Assert.True(Me.transform.position.y > 0.5f);
        Run("key Home");
        Assert.False(Me.InDebugFlyMode());

        Assert.Contains("message: Only available to the server admin or host", Run("admin none", "key Home"));
        Assert.False(Me.InDebugFlyMode());
    }
}
