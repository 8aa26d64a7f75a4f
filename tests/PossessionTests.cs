/*
 * Tests taking over a creature with End. It covers picking the target and the state the player and
 * body change into and back. It also covers moving the body, attack cooldowns and conditions, aim
 * assist, fish and birds, the HUD text and the body's death. Possess looks at a creature by name
 * and presses End, Aim turns the player and moves the camera at once, and Hud reads the text of
 * the last recorded box.
 */
using System.Linq;
using UnityEngine;
using Xunit;

// Possessing and leaving, driving the body, attacks, critters, the HUD and losing the body.
public class PossessionTests : PluginTest
{
    private System.Collections.Generic.List<string> Possess(string name) => Run("look " + name, "key End");

    /// <summary>
    /// Gives an empty string rather than null when no box was drawn.
    /// </summary>
    private static string Hud => GUI.Recorded.LastOrDefault(r => r.Kind == "box")?.Text ?? "";

    private static void Aim(Vector3 direction)
    {
        Me.SetLookDir(direction.normalized);
        // Moves the camera to the new look direction at once, before the next Run.
        GameCamera.instance.Follow();
    }

    [Fact]
    public void EndTakesOverTheCreatureInSightAndEndAgainGivesItBack()
    {
        var tusker = Creature("Tusker");
        // Walked up to it, it is the hover creature.
        Run("hold W", "frames 120", "release W", "look Tusker");
        // Walking up makes the Tusker the hover creature, the first source of the look target.
        Assert.Same(tusker.GetComponent<Character>(), Me.GetHoverCreature());
        Assert.Contains("message: Possessed: Tusker", Run("key End"));
        // While possessed, the body's AI is off and this client owns it. The player is attached,
        // in god and ghost mode, shrunk to zero, hidden at depth and not linked to any transform
        // sync.
        Assert.False(tusker.GetComponent<BaseAI>().enabled);
        Assert.True(tusker.GetComponent<ZNetView>().IsOwner());
        Assert.Same(tusker, Me.m_attachBody);
        Assert.True(Me.InGodMode() && Me.InGhostMode());
        Assert.Equal(Vector3.zero, Me.GetVisual().transform.localScale);
        // Camera reach goes from 6 to 7 while possessed and back to 6 after leaving.
        Assert.Equal(7f, GameCamera.instance.m_maxDistance, 3);
        Assert.Equal(-3000f, MyZdo.GetPosition().y);
        Assert.True(MyZdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform).IsNone());
        Assert.False(Player.m_localPlayer.TakeInput());
        // The Brute no longer counts as an enemy of the player.
        Assert.False(BaseAI.IsEnemy(Me, Creature("Brute").GetComponent<Character>()));
        Run("key Home");
        // Fly is refused without a message while in a body.
        Assert.False(Me.InDebugFlyMode());

        Assert.Contains("message: Possession ended, invisibility ON", Run("key End"));
        Assert.True(tusker.GetComponent<BaseAI>().enabled);
        Assert.False(Me.IsAttached() || Me.InGodMode() || Me.InGhostMode());
        Assert.Equal(Vector3.one, Me.GetVisual().transform.localScale);
        Assert.Equal(6f, GameCamera.instance.m_maxDistance);
        // Behind the body: one metre past its radius of 0.6, half a metre up.
        Assert.Equal(new Vector3(0f, 0.5f, 7.4f), Me.transform.position);
        // Invisibility stays on after leaving, and the body is kept rather than despawned.
        Assert.Equal(-3000f, MyZdo.GetPosition().y);
        Assert.True(tusker);
    }

    [Fact]
    public void TheLookTargetIsTheHoverOrRayBodyElseACritterNearTheCrosshair()
    {
        Assert.Contains("message: Only available to the server admin or host", Run("admin none", "key End"));
        Assert.Contains("message: Look at a creature to possess it", Run("admin host", "key End"));

        // The ray's first hit is not a body: a critter within 6 degrees is taken instead.
        var perch = Creature("Perch");
        Aim(perch.transform.position + new Vector3(0f, -1.5f, 0f) - Me.GetEyePoint());
        Assert.Contains("message: Possessed: Perch", Run("key End"));
        Run("key End");

        // A boss hit by the ray while bosses are not allowed ends the search with nothing.
        Setting<bool>("Bosses.AllowBosses").Value = false;
        Assert.Contains("message: Look at a creature to possess it", Possess("StoneWarden"));
        Setting<bool>("Bosses.AllowBosses").Value = true;
        // With bosses allowed, the message names the boss by its display name.
        Assert.Contains("message: Possessed boss: Stone Warden", Possess("StoneWarden"));
    }

    [Fact]
    public void TheBodyMovesCameraRelativeRunsJumpsAndAFlyerTakesOffAndLands()
    {
        var tusker = Creature("Tusker");
        Possess("Tusker");
        Aim(Vector3.right);
        Run("hold W", "frames 20", "release W");
        Vector3 walked = tusker.transform.position - new Vector3(0f, 0f, 9f);
        // Aimed to the right, W moves the body along +x with z unchanged, so movement follows the
        // camera.
        Assert.True(walked.x > 0.7f && Mathf.Abs(walked.z) < 0.01f);
        Run("hold LeftShift", "hold W", "frames 20", "release W", "release LeftShift");
        // With Shift, the same 20 frames cover more than 1.5 m, against the walk's 0.7 m.
        Assert.True(tusker.transform.position.x - walked.x > 1.5f);
        Run("key Space", "frames 5");
        Assert.True(tusker.transform.position.y > 0.3f);

        var drop = Object.Instantiate(ZNetScene.instance.m_prefabs.First(p => p.name == "TuskerBite"), tusker.transform.position, Quaternion.identity);
        Run("frames 2");
        Assert.True(drop);
        Run("key End");

        var drake = Creature("StormDrake").GetComponent<Character>();
        Possess("StormDrake");
        Run("key Space", "frames 10");
        // Space takes off, aiming up while holding W climbs, and holding Ctrl long enough lands
        // the drake.
        Assert.True(drake.IsFlying());
        Aim(new Vector3(0f, 1f, 1f));
        Run("hold W", "frames 20", "release W");
        Assert.True(drake.transform.position.y > 2f);
        Run("hold LeftControl", "frames 200", "release LeftControl");
        Assert.False(drake.IsFlying());
    }

    [Fact]
    public void AttacksStartAtTheAimTargetOrSayWhyOnce()
    {
        var warden = Creature("StoneWarden").GetComponent<Humanoid>();
        var ai = warden.GetComponent<BaseAI>();
        Possess("StoneWarden");
        // Said on the press only, not while held.
        Assert.Equal(new[] { "message: Rage: HP ≤ 50%" }, Run("look Brute", "hold Mouse0", "frames 3", "release Mouse0"));
        // Slot 2 (RMB) launches at the Brute under the crosshair, which the HUD shows as Target.
        Run("key Mouse1");
        Assert.Equal(1, warden.m_attackCount);
        Assert.Same(Creature("Brute").GetComponent<Character>(), warden.m_attackTarget);
        Assert.Contains("<color=#8E8E96>Target</color>  Brute", Hud);

        // The charged slam holds its charge until the attack is over.
        Assert.Equal("charging", ai.m_charging);
        Run("frames 90");
        Assert.Equal("charging", ai.m_charging);
        // Once the slam is over, 105 frames in, the charge clears and slot 3 fires.
        Run("frames 15", "key Alpha3");
        Assert.Null(ai.m_charging);
        Assert.Equal(2, warden.m_attackCount);

        // The beam's own interval and the shared gap since any attack, scaled by the setting.
        Assert.Equal(new[] { "message: Beam: 8.9 s" }, Run("frames 55", "key Alpha3"));
        // At 40% health, Rage's condition holds, but the shared gap since the beam still blocks
        // it.
        Assert.Equal(new[] { "message: Rage: 0.8 s" }, Run("health StoneWarden 0.4", "key Mouse0"));
        Setting<float>("Bosses.AttackCooldownScale").Value = 0f;
        // A scale of 0 removes both waits, so the beam fires at once.
        Run("key Alpha3");
        Assert.Equal(3, warden.m_attackCount);
    }

    [Fact]
    public void BlockReasonsFollowFlightWaterAndTakeOff()
    {
        var tusker = Creature("Tusker");
        Possess("Tusker");
        tusker.transform.position = new Vector3(0f, -1.5f, 16f);
        // Placed in water at y −1.5, the Tusker cannot bite; with the conditions switched off, it
        // can.
        Assert.Contains("message: Bite: on ground only", Run("key Mouse0"));
        Setting<bool>("Bosses.RespectAttackConditions").Value = false;
        Run("key Mouse0");
        Assert.Equal(1, tusker.GetComponent<Humanoid>().m_attackCount);
        Setting<bool>("Bosses.RespectAttackConditions").Value = true;
        Run("key End");

        Possess("StormDrake");
        Assert.Contains("Space — take off", Hud);
        Assert.Contains("message: Fireball: in flight only", Run("key Alpha1"));
        // During take-off the fireball is refused with its own reason. Once airborne, 100 frames
        // later, the ground-only claw is refused.
        Assert.Contains("message: Fireball: taking off", Run("key Space", "frames 55", "key Alpha1"));
        Assert.Contains("message: Claw: on ground only", Run("frames 100", "key Alpha2"));
    }

    [Fact]
    public void AimAssistTakesTheEnemyNearestTheCrosshairInsideItsCone()
    {
        var tusker = Creature("Tusker").GetComponent<Humanoid>();
        var brute = Creature("Brute").GetComponent<Character>();
        Possess("Tusker");
        // 7 degrees off from the eyes is some 4.5 degrees off from the camera behind them.
        Aim(Quaternion.AngleAxis(7f, Vector3.up) * (brute.GetCenterPoint() - Me.GetEyePoint()));
        Run("frames 1");
        Assert.Contains("Target</color>  Brute", Hud);
        Run("key Mouse0");
        Assert.Same(brute, tusker.m_attackTarget);

        // A 3-degree cone no longer reaches the Brute, which sits about 4.5 degrees off the
        // crosshair.
        Setting<float>("Bosses.AimAssistAngle").Value = 3f;
        Run("frames 1");
        Assert.DoesNotContain("Target", Hud);
    }

    [Fact]
    public void AFishSwimsUnderTheSurfaceAndABirdLandsAndTakesOff()
    {
        var perch = Creature("Perch");
        Possess("Perch");
        Run("hold Space", "frames 100", "release Space");
        // Holding Space keeps the fish below the surface, between −1.4 and −1.
        Assert.InRange(perch.transform.position.y, -1.4f, -1f);
        perch.transform.position = new Vector3(0f, 2f, 5f);
        // Set into the air over land, the fish drops to ground height.
        Run("frames 60");
        Assert.Equal(0f, perch.transform.position.y, 1);
        Assert.Contains("WASD swim, Space up, Ctrl down, Shift fast", Hud);
        Run("key End");

        var gull = Creature("Gull");
        var landedModel = gull.GetComponent<RandomFlyingBird>().m_landedModel;
        Possess("Gull");
        Assert.Contains("Hold Ctrl near the ground to land", Hud);
        Run("hold LeftControl", "frames 150", "release LeftControl");
        // Landing sets the landed flag on the ZDO and shows the landed model, and W clears both.
        Assert.True(gull.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_landed, false) && landedModel.activeSelf);
        Assert.InRange(gull.transform.position.y, 0.2f, 0.8f);
        Run("hold W", "frames 20", "release W");
        Assert.False(gull.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_landed, false) || landedModel.activeSelf);
    }

    [Fact]
    public void TheHudNamesTheBodyItsStarsHealthAttacksAndLeaveKey()
    {
        var warden = Creature("StoneWarden").GetComponent<Character>();
        // Level 3 shows two stars in the HUD, one fewer than the level.
        warden.SetLevel(3);
        Possess("StoneWarden");
        Run("key Mouse1");
        // After slot 2, both the slam and the beam show 2.0 s, the shared wait since the last
        // attack. Rage shows its unmet health condition instead.
        Assert.Equal("<b><color=#FF4D5E>Stone Warden</color></b>  <color=#FF4D5E>BOSS</color>  <color=#E879F9>★★</color>\n" +
                     "<color=#FF4D5E>HP</color>  1500 / 1500  (100%)\n" +
                     "<color=#E879F9>1 · LMB</color>  <color=#5E5E66>Rage</color>  <color=#FF4D5E>HP ≤ 50%</color>\n" +
                     "<color=#E879F9>2 · RMB</color>  <color=#5E5E66>Charged Slam</color>  <color=#8E8E96>2.0 s</color>\n" +
                     "<color=#E879F9>3 · MMB</color>  <color=#5E5E66>Beam</color>  <color=#8E8E96>2.0 s</color>\n" +
                     "<size=12><color=#8E8E96>End — leave creature</color></size>", Hud);
    }

    [Fact]
    public void AKilledBodyEndsPossessionAndLeavesAnAdminInvisible()
    {
        Possess("Tusker");
        // A killed body ends possession, and an admin stays invisible with the ZDO at depth.
        Assert.Contains("message: Your creature was killed, invisibility ON", Run("health Tusker 0"));
        Assert.False(Me.IsAttached());
        Assert.Equal(-3000f, MyZdo.GetPosition().y);

        // Insert first turns invisibility off, so with stay-invisible off the player comes back
        // visible when the next body dies.
        Run("key Insert");
        Setting<bool>("Possession.StayInvisibleAfterPossession").Value = false;
        Possess("Brute");
        Assert.Contains("message: Your creature was killed", Run("health Brute 0"));
        Assert.False(Me.IsAttached());
        Assert.Equal(Me.transform.position, MyZdo.GetPosition());
    }
}
