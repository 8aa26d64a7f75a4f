/*
 * Drives the immediate-mode menu through Run commands that click, type, slide and drag controls by
 * their label, then reads what was drawn from GUI.Recorded. Rows, Chips, Text and Times parse the
 * recorded labels. Stars, Amount, Search and Switch click until the wanted label shows. Creatures
 * are found through Host.Creatures by prefab name, and Mine reads the count on the despawn-mine
 * button.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// The creature menu: opening, browsing, spawn, become, despawn and settings; then the rules they rest on.
// The menu's own state (tab, search, filter, selection, stars, amount, radius, switches, my spawns) lives on
// between tests, so each test sets what it needs through the menu's controls.
public class MenuTests : PluginTest
{
    /// <summary>
    /// Must match the empty search field's placeholder exactly, since Search clicks the field by
    /// this label.
    /// </summary>
    private const string Placeholder = "Search by name, prefab or trait…";
    private const string InSight = "click Despawn the creature I'm looking at";

    [Fact]
    public void F7OpensOnlyForAnAdminWithFreeInputBlocksGameInputAndF7EscOrCloseShutsIt()
    {
        Assert.Contains("message: Only available to the server admin or host", Run("admin none", "key F7"));
        Assert.Empty(Run("admin list", "chatfocus on", "key F7"));
        Assert.False(Drawn("MorphMod"));

        // W is pressed while the menu opens and stays held until after Escape, so the movement
        // afterwards shows game input resumes without a new press.
        Run("chatfocus off", "key F7", "hold W", "frames 5");
        Assert.True(Drawn("MorphMod"));
        // Set on the raw input so the next checks show ZInput reports no wheel while the menu is
        // open.
        Input.scrollWheel = 1f;
        Assert.False(ZInput.GetButton("Forward") || ZInput.GetKey(KeyCode.W, true));
        Assert.Equal(0f, ZInput.GetMouseScrollWheel());
        Assert.Equal(Vector3.zero, Me.transform.position);
        Assert.Equal((CursorLockMode.None, true), (ZCursor.LockState, ZCursor.Visible));

        Run("key Escape", "frames 5", "release W");
        Assert.False(Drawn("MorphMod"));
        Assert.True(Me.transform.position.z > 0.1f);
        Assert.Equal((CursorLockMode.Locked, false), (ZCursor.LockState, ZCursor.Visible));
        // Both the title-bar cross and F7 close a freshly opened menu.
        foreach (string close in new[] { "click ✕", "key F7" })
        {
            Run("key F7", close);
            Assert.False(Drawn("MorphMod"));
        }
    }

    [Fact]
    public void TheCreaturesTabShowsThumbnailsAndTheSelectedDetailWithAnOffScreenPreviewThatDragTurns()
    {
        // Taken before the menu draws anything, to show at the end that previews add no
        // characters, fish, birds or ZDOs.
        int[] world = WorldCounts();
        Open("Creatures");
        Run("click Tusker", "frames 12");
        Assert.Equal(9, Rows().Length);
        var textures = GUI.Recorded.Select(r => r.Texture).OfType<RenderTexture>().ToList();
        // Nine 96-pixel row thumbnails, one per creature, then the 560-pixel detail preview.
        Assert.Equal(new[] { 96, 96, 96, 96, 96, 96, 96, 96, 96, 560 }, textures.Select(t => t.width));
        Assert.All(textures, t => Assert.True(t.RenderedCount > 0));
        Assert.All(new[] { "Tusker · 1 attack", "STARS", "Health", "Damage", "ATTACKS", "Bite" }, text => Assert.True(Drawn(text)));

        Vector3 before = Named("MorphMod_PreviewModel").transform.forward;
        Run("drag drag to rotate 50", "frames 1");
        Vector3 dragged = Named("MorphMod_PreviewModel").transform.forward;
        // A drag of 50 turns the model about −30 degrees around the up axis, some 0.6 degrees per
        // unit of drag.
        Assert.InRange(Vector3.SignedAngle(before, dragged, Vector3.up), -30.5f, -29.5f);
        Run("frames 120");
        // Left alone for 120 frames, the model keeps turning by itself.
        Assert.True(Vector3.SignedAngle(dragged, Named("MorphMod_PreviewModel").transform.forward, Vector3.up) > 1f);

        // A fish and a bird are previewed as well, since they are counted in their own instance
        // lists.
        Run("click Perch", "click Gull", "frames 2");
        Assert.Equal(world, WorldCounts());
    }

    [Fact]
    public void SpawnOnARowAndSpawnTimesNPutThatManyInFrontAtTheChosenLevelAndRememberThemAsMine()
    {
        Open("Despawn");
        int mine = Mine();
        Open("Creatures");
        Run("click Tusker");
        // One star is level 2, the level the count below filters on.
        Stars(1);
        Amount(3);
        Search("tusk");
        Assert.Contains("message: Spawned: Tusker ★ ×3", Run("click Spawn"));
        // The row's Spawn and the detail's Spawn ×3 each place three, six in all.
        Assert.Contains("message: Spawned: Tusker ★ ×3", Run("click Spawn ×3"));
        var spawned = All("Tusker").Where(go => go.GetComponent<Character>().GetLevel() == 2).ToList();
        Assert.Equal(6, spawned.Count);
        // The player stands at the origin facing +z, so each one lands within 2.25 m of the point
        // 3 m ahead.
        Assert.All(spawned, go => Assert.InRange(Flat(go.transform.position - new Vector3(0f, 0f, 3f)), 0f, 2.25f));
        Open("Despawn");
        Assert.Equal(mine + 6, Mine());
    }

    [Fact]
    public void BecomeSpawnsOneAtTheLevelPossessesItAndClosesTheMenuAndLeavingDespawnsIt()
    {
        Open("Creatures");
        Run("click Tusker");
        Stars(1);
        Amount(2);
        int tuskers = All("Tusker").Count;
        // Become ignores the amount of 2: exactly one extra Tusker appears.
        Assert.Contains("message: Possessed: Tusker", Run("click Become"));
        Assert.False(Drawn("MorphMod"));
        GameObject body = Me.m_attachBody;
        Assert.Equal(tuskers + 1, All("Tusker").Count);
        Assert.Equal(2, body.GetComponent<Character>().GetLevel());
        Assert.True(Flat(body.transform.position - new Vector3(0f, 0f, 3f)) < 0.01f);

        Run("key End");
        // A destroyed Unity object tests as false, so leaving despawned the body that Become made.
        Assert.False(body);
        Assert.False(Me.IsAttached());
        Assert.Equal(tuskers, All("Tusker").Count);
    }

    [Fact]
    public void DespawnInSightRemovesTheCreatureLookedAtButNeverThePossessedBody()
    {
        Run("look Tusker", "key End");
        GameObject body = Me.m_attachBody;
        Open("Despawn");
        // Looking at the possessed Tusker finds nothing, since the body is never a despawn target.
        Assert.Contains("message: No creature in sight", Run("look Tusker", InSight));
        // Around me leaves it out too: 5 m around the body holds nothing else.
        Run("slide Radius 0");
        // The radius slider at 0 means 5 m, and the button's count is 0.
        Assert.True(Drawn("Despawn all in radius  (0)"));
        Assert.True(body);

        Run("click Leave", "look Brute");
        // After leaving, the same button removes a creature in sight.
        Assert.Contains("message: Despawned: Brute", Run(InSight));
        Assert.Empty(All("Brute"));
        Assert.True(body);
    }

    [Fact]
    public void EachSettingsSwitchAndSliderChangesItsSettingAndTheStatusCardPossessesAndLeaves()
    {
        Open("Settings");
        foreach (var (label, key) in new[]
        {
            ("Fight monsters instead of players", "Possession.FightMonsters"),
            ("Stay invisible after possession", "Possession.StayInvisibleAfterPossession"),
            ("Hide from the map while invisible", "General.HideFromMap"), ("Allow bosses", "Bosses.AllowBosses"),
            ("Vanilla attack rules (phases, flight, water)", "Bosses.RespectAttackConditions")
        })
        {
            bool before = Setting<bool>(key).Value;
            Run("click " + label);
            Assert.Equal(!before, Setting<bool>(key).Value);
        }
        // Cooldowns in steps of 0.1 (0.52 -> 0.5), aim assist in whole degrees (15.3 -> 15), 0 = off.
        Run("slide Attack cooldowns 0.26", "slide Aim assist 0.51");
        Assert.Equal((0.5f, 15f), (Setting<float>("Bosses.AttackCooldownScale").Value, Setting<float>("Bosses.AimAssistAngle").Value));
        Assert.True(Drawn("×0.5") && Drawn("15°"));
        Run("slide Attack cooldowns 0", "slide Aim assist 0");
        Assert.Equal((0f, 0f), (Setting<float>("Bosses.AttackCooldownScale").Value, Setting<float>("Bosses.AimAssistAngle").Value));
        // Each slider at 0 shows one "off" label instead of a value.
        Assert.Equal(2, Times("off"));

        // The status card possesses what is in sight and shows the body's health.
        Assert.Contains("message: Possessed: Tusker", Run("look Tusker", "click Possess"));
        Assert.True(Drawn("HP 20 / 20  ·  100%") && Drawn("Leave"));
        // Stay invisible is off now: leaving turns no invisibility on.
        Assert.Contains("message: Possession ended", Run("click Leave"));
        Assert.False(Me.IsAttached());
        Assert.True(Drawn("Possess"));
    }

    [Fact]
    public void RowsSortBossesThenElitesThenByNameWithTraitSubtitlesAndSearchMatchesNamePrefabOrTrait()
    {
        Open("Creatures");
        Run("click Stone Warden");
        // The Stone Warden's detail lists its attack names in order.
        Assert.True(Drawn("Rage, Charged Slam, Beam"));
        Run("click Tusker");
        // Bosses come first, then the elite Brute, then the rest by prefab name. Each subtitle is
        // the prefab name followed by its traits and attack count.
        Assert.Equal(new[]
        {
            "StoneWarden · boss · 3 attacks", "StormDrake · boss · flies · lands · 2 attacks", "Brute · elite · 2 attacks",
            "Gull · bird", "Hare · 0 attacks", "Lurker · 0 attacks", "Perch · fish", "Serpent · water · 1 attack", "Tusker · 1 attack"
        }, Rows());
        // One badge per flagged row: two BOSS and one ELITE.
        Assert.Equal((2, 1), (Times("BOSS"), Times("ELITE")));

        // Search ignores case and matches the display name, the prefab name ("stonewarden" has no
        // space) or a trait such as water or fish.
        foreach (var (search, row) in new[]
        {
            ("storm", "StormDrake · boss · flies · lands · 2 attacks"), ("stonewarden", "StoneWarden · boss · 3 attacks"),
            ("WATER", "Serpent · water · 1 attack"), ("fish", "Perch · fish")
        })
        {
            Search(search);
            Assert.Equal(new[] { row }, Rows());
        }
        Search("nobody");
        Assert.Empty(Rows());
        // The footer counts against all 9 creatures, not the filtered list.
        Assert.True(Drawn("Nothing found") && Drawn("0 of 9 creatures"));
    }

    [Fact]
    public void FilterChipsCountEveryCreatureWhateverTheSearchAndLoseTheBossesWhenTheyAreNotAllowed()
    {
        Open("Creatures");
        string[] chips = { "All  9", "Bosses  2", "Flying  2", "Water  2", "Critters  2" };
        // Chip counts cover every creature: the drake counts as both boss and flyer, and the gull
        // as both flyer and critter.
        Assert.Equal(chips, Chips());
        Run("click Flying  2");
        Assert.Equal(new[] { "StormDrake · boss · flies · lands · 2 attacks", "Gull · bird" }, Rows());
        Run("click Critters  2");
        Assert.Equal(new[] { "Gull · bird", "Perch · fish" }, Rows());
        Search("gull");
        // Searching "gull" changes the rows and the footer but no chip count.
        Assert.Equal(chips, Chips());
        Assert.True(Drawn("1 of 9 creatures"));

        Open("Settings");
        Run("click Allow bosses");
        Open("Creatures");
        // With bosses disallowed, the Bosses chip disappears, All loses the two bosses and Flying
        // loses the drake.
        Assert.Equal(new[] { "All  7", "Flying  1", "Water  2", "Critters  2" }, Chips());
        Assert.DoesNotContain(Rows(), row => row.Contains("boss"));
    }

    [Fact]
    public void StarsSetLevelHealthAndDamageCrittersStayLevelOneAndTheAmountStaysWithinOneToTwenty()
    {
        Open("Creatures");
        Run("click Tusker");
        Stars(2);
        // Level is stars + 1. Health reads 40 at level 2 and 60 at level 3, 20 per level. Damage
        // reads ×1.5 then ×2.0, adding 0.5 per level above 1.
        Assert.True(Drawn("Level 3") && Drawn("60") && Drawn("×2.0"));
        Run("click ★");
        Assert.True(Drawn("Level 2") && Drawn("40") && Drawn("×1.5"));
        // There are two star buttons in all, one filled and one hollow, so two stars is the most.
        Assert.Equal((1, 1), (Times("★"), Times("☆")));

        Run("click Perch");
        // A critter shows no star picker.
        Assert.False(Drawn("STARS"));
        Amount(1);
        Run("click −");
        // Pressing − at an amount of 1 keeps it at 1, so the message has no ×N, and a critter
        // spawns without a star.
        Assert.Contains("message: Spawned: Perch", Run("click Spawn"));
        for (int i = 0; i < 21; i++)
            Run("click +");
        // Twenty-one presses from 1 stop at the cap of 20.
        Assert.Equal("Spawn ×20", Text("Spawn"));
        Run("click Tusker");
        // The stars chosen for the Tusker were kept while the critter was selected.
        Assert.True(Drawn("Level 2"));
    }

    [Fact]
    public void FishSpawnInTheWaterAheadBirdsHigherBossesTenMetresOutOthersThreeMetresAhead()
    {
        Open("Creatures");
        Amount(1);
        // Fish go into the water 15 m ahead at −1.8 m, birds 3 m up, bosses 10 m out, and the rest
        // 3 m ahead and one metre up.
        foreach (var (name, prefab, at) in new[]
        {
            ("Perch", "Perch", new Vector3(0f, -1.8f, 15f)), ("Gull", "Gull", new Vector3(0f, 3f, 3f)),
            ("Stone Warden", "StoneWarden", new Vector3(0f, 1f, 10f)), ("Hare", "Hare", new Vector3(0f, 1f, 3f))
        })
        {
            Run("click " + name, "click Spawn");
            Assert.Contains(All(prefab), go => Vector3.Distance(go.transform.position, at) < 0.01f);
        }
        Run("look StormDrake");
        Vector3 land = Me.transform.position + Me.transform.forward * 3f + Vector3.up;
        // Facing the drake, there is no water ahead, so the fish falls back to the land spot 3 m
        // ahead and 1 m up.
        Assert.Contains("message: No water in front of you, the fish spawned on land", Run("click Perch", "click Spawn"));
        Assert.Contains(All("Perch"), go => Vector3.Distance(go.transform.position, land) < 0.01f);
    }

    [Fact]
    public void AroundMeTakesAllInTheRadiusTamedAndBossesOnlyWhenSwitchedOnAndABossLowersActiveBosses()
    {
        Open("Despawn");
        // At 5 m only the tamed hare (4.2 m) is near; at 12.8 m the gull, tusker, brute and the drake boss
        // (12.2 m) join it, the warden boss (13.4 m) stays out.
        Run("slide Radius 0");
        // Switch makes sure tamed creatures start excluded: at 5 m the count reads 0 only then.
        Switch("Include tamed creatures", "Despawn all in radius  (0)");
        Run("click Include tamed creatures");
        Assert.True(Drawn("Despawn all in radius  (1)") && Drawn("5 m"));
        // Raises the radius to 12.8 m, drawn rounded as 13 m.
        Run("slide Radius 0.0538");
        // Bosses are made excluded first, so the 4 counts the gull, the Tusker, the Brute and the
        // tamed hare.
        Switch("Include bosses", "Despawn all in radius  (4)");
        Run("click Include bosses");
        Assert.True(Drawn("13 m"));

        float bosses = ActiveBosses;
        // Turning bosses on adds the drake for five in all, and despawning a boss lowers the
        // activeBosses global key by one.
        Assert.Contains("message: Despawned creatures: 5", Run("click Despawn all in radius  (5)"));
        Assert.Equal(bosses - 1f, ActiveBosses);
        // What remains are the two water creatures and the warden outside the radius.
        Assert.Equal(new[] { "Perch", "Serpent", "StoneWarden" }, Host.Creatures().Select(Host.PrefabName).OrderBy(n => n));
    }

    [Fact]
    public void DespawnMineRemovesMySpawnsLoadedOrUnloadedSkipsThePossessedOneAndLowersActiveBosses()
    {
        Open("Despawn");
        // Clears whatever is already on my list, whatever its count.
        Run("click " + Text("Despawn everything I spawned"));
        Open("Creatures");
        Run("click Tusker");
        Amount(2);
        Run("click Spawn ×2", "click Stone Warden");
        Amount(1);
        Run("click Spawn");
        // The scene's own Tusker stands at z 9, so z < 6 keeps only the two just spawned 3 m
        // ahead.
        var tuskers = All("Tusker").Where(go => go.transform.position.z < 6f).ToList();
        var zdos = tuskers.Select(go => go.GetComponent<ZNetView>().GetZDO().m_uid).ToList();
        // The boss is unloaded, one Tusker is possessed and the other stays loaded.
        Run("unload StoneWarden", "look Tusker", "click Possess");
        GameObject body = Me.m_attachBody;
        Assert.Contains(body, tuskers);

        float bosses = ActiveBosses;
        Open("Despawn");
        // Three are listed and two go: the unloaded boss through its ZDO and the loaded Tusker.
        // The possessed one is kept.
        Assert.Contains("message: Despawned my creatures: 2", Run("click Despawn everything I spawned  (3)"));
        Assert.Equal(bosses - 1f, ActiveBosses);
        Assert.True(body);
        // Of the two spawned Tuskers, only the possessed body's ZDO is left.
        Assert.Equal(new[] { body.GetComponent<ZNetView>().GetZDO().m_uid }, zdos.Where(id => ZDOMan.instance.GetZDO(id) != null));
        // The list still ends empty, so the kept body is dropped from it as well.
        Assert.Equal(0, Mine());
        Run("click Leave");
    }

    [Fact]
    public void ThePreviewFramesTheWholeModelOnAPrivateLayerAndIsReleasedOnCloseAndUnload()
    {
        Open("Creatures");
        Run("click Stone Warden", "frames 2");
        var camera = Named("MorphMod_PreviewRig").GetComponent<Camera>();
        GameObject model = Named("MorphMod_PreviewModel");
        Assert.Equal("", LayerMask.LayerToName(model.layer));
        // The model's layer is included in the preview camera's culling mask.
        Assert.NotEqual(0, camera.cullingMask & (1 << model.layer));
        // The bounding sphere lies within half the field of view around the camera's direction.
        Bounds b = model.GetComponentInChildren<Renderer>().bounds;
        Vector3 to = b.center - camera.transform.position;
        // Asin(radius / distance) is the half-angle the bounding sphere spans as seen from the
        // camera.
        float sphere = System.MathF.Asin(b.extents.magnitude / to.magnitude) * Mathf.Rad2Deg;
        Assert.InRange(Vector3.Angle(camera.transform.forward, to) + sphere, 0f, camera.fieldOfView / 2f);

        // Captured while drawn. Closing destroys the preview model but keeps these textures, and
        // only Unload releases them.
        var textures = GUI.Recorded.Select(r => r.Texture).OfType<RenderTexture>().ToList();
        Run("key F7", "frames 1");
        Assert.DoesNotContain(Engine.Objects, go => go.name == "MorphMod_PreviewModel");
        Assert.All(textures, t => Assert.True(t.IsCreated()));
        Host.Unload();
        Assert.All(textures, t => Assert.False(t.IsCreated()));
    }

    // Opens the menu on a tab; the Creatures tab with an empty search and the All filter.
    private void Open(string tab)
    {
        // F7 toggles the menu, so it is pressed only when the menu is shut.
        if (!Drawn("MorphMod"))
            Run("key F7");
        Run("click " + tab);
        if (tab != "Creatures")
            return;
        // The All chip's count varies, so it is clicked by the prefix of its label.
        Search("");
        Run("click " + Text("All  "));
    }

    private void Search(string text)
    {
        // Reads the first text field drawn. A filled field is clicked by its text and an empty one
        // by its placeholder. Then one backspace per old character clears it before typing: going
        // from "tusk" to "gull" types four backspaces, then "gull".
        string now = GUI.Recorded.First(r => r.Kind == "field").Text;
        if (now != "" || Drawn(Placeholder))
            Run("click " + (now == "" ? Placeholder : now));
        Run("type " + new string('\b', now.Length) + text);
    }

    private void Stars(int stars)
    {
        // Clicking ★ removes a star and ☆ adds one, so it loops until the filled count matches.
        while (Times("★") != stars)
            Run(Times("★") > stars ? "click ★" : "click ☆");
    }

    private void Amount(int amount)
    {
        // "Spawn" alone means 1. "Spawn ×N" holds N from index 7, just after "Spawn ×". Text takes
        // the last such label, the detail button drawn after the rows. The target must lie within
        // 1 to 20, the range the buttons keep.
        for (int now; (now = Text("Spawn") == "Spawn" ? 1 : int.Parse(Text("Spawn").Substring(7))) != amount;)
            Run(now < amount ? "click +" : "click −");
    }

    private void Switch(string label, string shows)
    {
        // Clicks the switch only when its expected count label is missing, then asserts that the
        // label shows.
        if (!Drawn(shows))
            Run("click " + label);
        Assert.True(Drawn(shows));
    }

    private static int Mine()
    {
        string text = Text("Despawn everything I spawned");
        return int.Parse(text.Substring(text.LastIndexOf('(') + 1).TrimEnd(')'));
    }

    // The subtitle of each listed row, in order: the label drawn just before the row's Spawn button.
    private static string[] Rows() =>
        GUI.Recorded.Where((r, i) => r.Kind == "label" && i + 1 < GUI.Recorded.Count && GUI.Recorded[i + 1].Text == "Spawn")
            .Select(r => r.Text).ToArray();

    /// <summary>
    /// Chip labels put two spaces before the count, as in "All  9", and that marks them among the
    /// buttons.
    /// </summary>
    private static string[] Chips() => GUI.Recorded.Where(r => r.Kind == "button" && r.Text.Contains("  ")).Select(r => r.Text).ToArray();

    /// <summary>
    /// Takes the later of several matches and throws when nothing drawn starts with the prefix.
    /// </summary>
    private static string Text(string prefix) => GUI.Recorded.Last(r => r.Text.StartsWith(prefix)).Text;

    private static int Times(string text) => GUI.Recorded.Count(r => r.Text == text);

    private static List<GameObject> All(string prefab) => Host.Creatures().Where(go => Host.PrefabName(go) == prefab).ToList();

    /// <summary>
    /// Single throws on none or several matches, so each call also checks the object is unique.
    /// </summary>
    private static GameObject Named(string name) => Engine.Objects.Single(go => go.name == name);

    /// <summary>
    /// Horizontal distance, ignoring height.
    /// </summary>
    private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

    /// <summary>
    /// Reads 0 when the global key is absent.
    /// </summary>
    private static float ActiveBosses => ZoneSystem.instance.GetGlobalKey(GlobalKeys.activeBosses, out float n) ? n : 0f;

    /// <summary>
    /// Counts characters, fish, birds and ZDOs across the world.
    /// </summary>
    private static int[] WorldCounts() =>
        new[] { Character.GetAllCharacters().Count, Fish.Instances.Count, RandomFlyingBird.Instances.Count, ZDOMan.instance.Count };
}
