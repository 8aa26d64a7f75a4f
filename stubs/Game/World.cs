// Stand-in for the game's world (not the real game): flat land and a sea, global keys, the
// prefabs of a few invented creatures, and the scene at start; World.Print is what the player sees.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }
    public float m_waterLevel = -1f;
    public float m_shoreZ = 15f;
    private readonly Dictionary<GlobalKeys, float> m_globalKeys = new Dictionary<GlobalKeys, float>();

    private void Awake() => instance = this;

    public float GetGroundHeight(Vector3 pos) => pos.z < m_shoreZ ? 0f : -6f;

    public bool GetSolidHeight(Vector3 pos, out float height, int n)
    {
        height = GetGroundHeight(pos);
        return true;
    }

    public bool GetGlobalKey(GlobalKeys key, out float value) => m_globalKeys.TryGetValue(key, out value);

    public void SetGlobalKey(GlobalKeys key, float value) => m_globalKeys[key] = value;
}

public static class World
{
    public static Action<string> Output;
    // Built once and kept, as the game's prefabs are assets.
    private static readonly List<GameObject> s_prefabs = new List<GameObject>();

    public static void Print(string line) => Output?.Invoke(line);

    // A fresh world: the session, the scene's prefabs, the player and the creatures at start.
    public static void Build()
    {
        Engine.Reset();
        UnityEngine.Random.InitState(7);
        Player.m_localPlayer = null;
        Localization.instance = new Localization();
        foreach (var (token, text) in new[]
        {
            ("text_player_arrived", "I have arrived!"), ("enemy_tusker", "Tusker"), ("enemy_brute", "<color=orange>Brute</color>"),
            ("enemy_warden", "Stone Warden"), ("enemy_drake", "Storm Drake"), ("enemy_serpent", "Serpent"),
            ("animal_hare", "Hare"), ("fish_perch", "Perch"), ("item_bite", "Bite"), ("item_smash", "Smash"),
            ("item_throw", "Throw"), ("item_rage", "Rage"), ("item_slam", "Charged Slam"),
            ("item_beam", "Beam"), ("item_fireball", "Fireball"), ("item_claw", "Claw"), ("item_takeoff", "Take off")
        })
            Localization.instance.m_translations[token] = text;
        new ZDOMan();
        var root = new GameObject("_NetworkRoot");
        root.AddComponent<ZNet>();
        root.AddComponent<ZNetScene>();
        root.AddComponent<ZoneSystem>();
        root.AddComponent<Chat>();
        new GameObject("Camera").AddComponent<GameCamera>();
        Ground("Land", new Vector3(0f, -5f, -485f), new Vector3(1000f, 10f, 1000f));
        Ground("SeaFloor", new Vector3(0f, -11f, 515f), new Vector3(1000f, 10f, 1000f));
        if (s_prefabs.Count == 0)
            BuildPrefabs();
        ZNetScene.instance.m_prefabs.AddRange(s_prefabs);
        Spawn("Player", new Vector3(0f, 0f, 0f));
        Spawn("Tusker", new Vector3(0f, 0f, 9f));
        Spawn("Brute", new Vector3(-7f, 0f, 8f));
        Spawn("StoneWarden", new Vector3(9f, 0f, 10f));
        Spawn("StormDrake", new Vector3(-12f, 0f, -2f));
        Spawn("Serpent", new Vector3(10f, -1.5f, 28f));
        Spawn("Perch", new Vector3(-3f, -1.8f, 20f));
        Spawn("Gull", new Vector3(5f, 2.5f, 3f));
        Spawn("Hare", new Vector3(-3f, 0f, -3f)).GetComponent<Character>().m_tamed = true;
        Player.m_localPlayer.SetLookDir(Vector3.forward);
        GameCamera.instance.Follow();
    }

    private static void BuildPrefabs()
    {
        var player = Creature<Player>("Player", "$player", Character.Faction.Players, 100f, 0.4f, 1.8f);
        player.gameObject.AddComponent<PlayerController>();
        player.gameObject.AddComponent<ZSyncTransform>();
        player.m_jumpForce = 6f;
        player.m_visual = Part(player.gameObject, "Visual", new Vector3(0f, 0.9f, 0f), new Vector3(0.8f, 1.8f, 0.8f));

        var bite = Item("TuskerBite", "$item_bite");
        var tusker = Creature<Humanoid>("Tusker", "$enemy_tusker", Character.Faction.Animals, 20f, 0.6f, 1.2f);
        tusker.m_defaultItems = new[] { bite };
        tusker.m_jumpForce = 5f;
        Ai<MonsterAI>(tusker);
        var effects = tusker.gameObject.AddComponent<LevelEffects>();
        effects.m_mainRender = tusker.GetComponent<Renderer>();
        effects.m_levelSetups = new List<LevelEffects.LevelSetup>
        {
            new LevelEffects.LevelSetup { m_scale = 1.1f, m_hue = 0.1f },
            new LevelEffects.LevelSetup { m_scale = 1.2f, m_hue = 0.2f, m_setEmissiveColor = true, m_emissiveColor = new Color(1f, 0f, 0f) }
        };

        var brute = Creature<Humanoid>("Brute", "$enemy_brute", Character.Faction.Monsters, 150f, 0.7f, 2.4f);
        brute.m_randomWeapon = new[] { Item("BruteClub", "$item_smash"), Item("BruteRock", "$item_throw") };
        Ai<MonsterAI>(brute);

        var warden = Creature<Humanoid>("StoneWarden", "$enemy_warden", Character.Faction.Bosses, 500f, 1.5f, 4f);
        warden.m_boss = true;
        var rage = Item("WardenRage", "$item_rage");
        rage.GetComponent<ItemDrop>().m_itemData.m_shared.m_aiMaxHealthPercentage = 0.5f;
        var slam = Item("WardenSlam", "$item_slam");
        slam.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_chargeAnimationBool = "charging";
        slam.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackDuration = 2f;
        var beam = Item("WardenBeam", "$item_beam");
        beam.GetComponent<ItemDrop>().m_itemData.m_shared.m_aiAttackInterval = 10f;
        warden.m_defaultItems = new[] { rage, slam };
        warden.m_randomSets = new[] { new Humanoid.ItemSet { m_items = new[] { beam, slam } } };
        Ai<MonsterAI>(warden).m_minAttackInterval = 2f;

        var drake = Creature<Humanoid>("StormDrake", "$enemy_drake", Character.Faction.Bosses, 400f, 1.2f, 3f);
        drake.m_boss = true;
        var takeoff = Item("DrakeTakeoff", "$item_takeoff");
        takeoff.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_toggleFlying = true;
        var fireball = Item("DrakeFireball", "$item_fireball");
        fireball.GetComponent<ItemDrop>().m_itemData.m_shared.m_aiWhenFlying = true;
        fireball.GetComponent<ItemDrop>().m_itemData.m_shared.m_aiWhenWalking = false;
        drake.m_defaultItems = new[] { takeoff, fireball, Item("DrakeClaw", "$item_claw") };
        var drakeAi = Ai<MonsterAI>(drake);
        drakeAi.m_randomFly = true;
        drakeAi.m_maxLandAltitude = 3f;
        drakeAi.m_takeoffTime = 2f;

        var serpentBite = Item("SerpentBite", "$item_bite");
        serpentBite.GetComponent<ItemDrop>().m_itemData.m_shared.m_aiWhenSwiming = true;
        serpentBite.GetComponent<ItemDrop>().m_itemData.m_shared.m_aiWhenWalking = false;
        var serpent = Creature<Humanoid>("Serpent", "$enemy_serpent", Character.Faction.Monsters, 200f, 1f, 1.5f);
        serpent.m_defaultItems = new[] { serpentBite };
        Ai<MonsterAI>(serpent).m_avoidLand = true;

        var hare = Creature<Character>("Hare", "$animal_hare", Character.Faction.Animals, 10f, 0.3f, 0.6f);
        Ai<BaseAI>(hare);
        Ai<BaseAI>(Creature<Character>("Lurker", "$enemy_lurker", Character.Faction.Monsters, 60f, 0.5f, 1.8f));

        var fish = Prefab("Perch").AddComponent<Fish>();
        fish.m_name = "$fish_perch";
        Body(fish.gameObject, 0.1f, new Vector3(0.2f, 0.2f, 0.5f));
        fish.gameObject.AddComponent<Rigidbody>().useGravity = false;

        var bird = Prefab("Gull").AddComponent<RandomFlyingBird>();
        Body(bird.gameObject, 0f, new Vector3(0.4f, 0.3f, 0.4f));
        bird.gameObject.AddComponent<ZSyncAnimation>();
        bird.m_landedModel = Part(bird.gameObject, "Landed", Vector3.zero, new Vector3(0.3f, 0.3f, 0.3f));
        bird.m_flyingModel = Part(bird.gameObject, "Flying", Vector3.zero, new Vector3(0.8f, 0.1f, 0.4f));
    }

    private static GameObject Spawn(string prefab, Vector3 position) =>
        UnityEngine.Object.Instantiate(s_prefabs.Find(p => p.name == prefab), position, Quaternion.identity);

    private static void Ground(string name, Vector3 center, Vector3 size)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("terrain") };
        go.transform.position = center;
        go.AddComponent<Collider>().size = size;
    }

    // Every creature sits on the "character" layer with a ZNetView.
    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
        go.transform.SetParent(Engine.Holder.transform, false);
        go.AddComponent<ZNetView>();
        s_prefabs.Add(go);
        return go;
    }

    private static void Body(GameObject go, float bottom, Vector3 size)
    {
        var center = new Vector3(0f, bottom + size.y / 2f, 0f);
        var collider = go.AddComponent<Collider>();
        collider.center = center;
        collider.size = size;
        var renderer = go.AddComponent<SkinnedMeshRenderer>();
        renderer.center = center;
        renderer.size = size;
        renderer.sharedMaterials = new[] { new Material(go.name + "_mat") };
    }

    private static GameObject Part(GameObject parent, string name, Vector3 center, Vector3 size)
    {
        var go = new GameObject(name) { layer = parent.layer };
        go.transform.SetParent(parent.transform, false);
        var renderer = go.AddComponent<Renderer>();
        renderer.center = center;
        renderer.size = size;
        return go;
    }

    private static T Creature<T>(string name, string token, Character.Faction faction, float health, float radius, float height)
        where T : Character
    {
        var go = Prefab(name);
        Body(go, 0f, new Vector3(radius * 2f, height, radius * 2f));
        go.AddComponent<ZSyncAnimation>();
        var c = go.AddComponent<T>();
        c.m_name = token;
        c.m_faction = faction;
        c.m_health = health;
        c.m_radius = radius;
        c.m_height = height;
        return c;
    }

    private static T Ai<T>(Character c) where T : BaseAI => c.gameObject.AddComponent<T>();

    private static GameObject Item(string name, string token)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Engine.Holder.transform, false);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = new ItemDrop.ItemData
        {
            m_dropPrefab = go,
            m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = token,
                m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon,
                m_attack = new Attack { m_attackAnimation = "attack" }
            }
        };
        s_prefabs.Add(go);
        return go;
    }
}
