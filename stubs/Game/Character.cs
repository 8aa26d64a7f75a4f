// Stand-in for the game's creatures (not the real game): characters with health, level and plain
// movement, humanoids with an inventory of weapon items and attacks, and the creature AI's targeting.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    /// <summary>
    /// Fewer factions than the game's own enum, which splits monsters into several factions.
    /// </summary>
    public enum Faction
    {
        Players,
        Animals,
        Monsters,
        Bosses
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.Monsters;
    public bool m_boss;
    public bool m_tamed;
    public bool m_flying;
    public float m_health = 10f;
    public float m_jumpForce;
    public float m_speed = 2f;
    public float m_runSpeed = 5f;
    public float m_flySpeed = 6f;
    public float m_radius = 0.5f;
    public float m_height = 1.8f;
    public float m_staggerUntil;

    protected ZNetView m_nview;
    protected float m_lastAttackTime = -1000f;
    protected float m_attackEndTime = -1000f;
    private int m_level = 1;
    private float m_currentHealth, m_maxHealth;
    private bool m_dead, m_isFlying, m_run;
    private float m_verticalSpeed;
    private Vector3 m_moveDir, m_lookDir = Vector3.forward;

    // Every live character in the world, the live list and not a copy: each adds itself in Awake and leaves in OnDestroy.
    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
        m_maxHealth = m_health * m_level;
        m_currentHealth = m_maxHealth;
        m_isFlying = m_flying;
        m_lookDir = transform.forward;
        // A boss coming alive counts once in the world's active bosses; its ZDO remembers it.
        if (m_boss && m_nview && m_nview.IsValid() && m_nview.IsOwner() && ZoneSystem.instance &&
            !m_nview.GetZDO().GetBool(ZDOVars.s_bossCount, false))
        {
            ZoneSystem.instance.GetGlobalKey(GlobalKeys.activeBosses, out float count);
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.activeBosses, count + 1f);
            m_nview.GetZDO().Set(ZDOVars.s_bossCount, true);
        }
    }

    protected virtual void Start()
    {
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void FixedUpdate() => UpdateMovement(Time.fixedDeltaTime);

    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
        m_maxHealth = m_health * m_level;
        m_currentHealth = m_maxHealth;
    }

    public float GetHealth() => m_currentHealth;
    public float GetMaxHealth() => m_maxHealth;
    public float GetHealthPercentage() => m_maxHealth > 0f ? m_currentHealth / m_maxHealth : 0f;
    public bool IsDead() => m_dead;

    // Health reaching 0 kills: the body is removed.
    public void SetHealth(float health)
    {
        if (m_dead)
            return;
        m_currentHealth = Mathf.Clamp(health, 0f, m_maxHealth);
        if (m_currentHealth <= 0f)
        {
            m_dead = true;
            OnDeath();
        }
    }

    protected virtual void OnDeath()
    {
        if (m_nview && m_nview.IsValid())
            m_nview.Destroy();
        else
            UnityEngine.Object.Destroy(gameObject);
    }

    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public float GetRadius() => m_radius;
    public float GetHeight() => m_height;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (m_height * 0.5f);
    public Vector3 GetEyePoint() => transform.position + Vector3.up * (m_height * 0.9f);
    public bool InAttack() => Time.time < m_attackEndTime;
    public bool IsStaggering() => m_staggerUntil > Time.time;
    public bool InInterior() => transform.position.y > 4000f;
    public ZSyncAnimation GetZAnim() => GetComponentInChildren<ZSyncAnimation>();
    public float GetTimeSinceLastAttack() => Time.time - m_lastAttackTime;
    public bool IsFlying() => m_isFlying;
    public bool IsSwimming() => !m_isFlying && GroundHeight(transform.position) < WaterLevel() - 1f;

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    public Vector3 GetLookDir() => m_lookDir;

    // Stores the look direction and turns the body to face its horizontal part.
    public void SetLookDir(Vector3 dir, float t = 0)
    {
        if (dir.sqrMagnitude < 1e-6f)
            return;
        m_lookDir = dir.normalized;
        var flat = new Vector3(dir.x, 0f, dir.z);
        if (flat.sqrMagnitude > 1e-6f)
            transform.rotation = Quaternion.LookRotation(flat.normalized);
    }

    public void Jump(bool force)
    {
        if (!m_dead && !m_isFlying && m_jumpForce > 0f && IsOnGround())
            m_verticalSpeed = m_jumpForce;
    }

    public void TakeOff()
    {
        if (m_dead || m_isFlying)
            return;
        m_isFlying = true;
        m_verticalSpeed = 0f;
        transform.position += Vector3.up;
    }

    // Stops flying; gravity then drops the body to the ground or the water.
    public void Land()
    {
        m_isFlying = false;
        m_verticalSpeed = 0f;
    }

    private bool IsOnGround() => m_verticalSpeed == 0f && transform.position.y <= Surface(transform.position) + 0.01f;

    private static float GroundHeight(Vector3 pos) =>
        ZoneSystem.instance && ZoneSystem.instance.GetSolidHeight(pos, out float height, 1000) ? height : 0f;

    private static float WaterLevel() => ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : -10000f;

    // Where a body that does not fly rests: the ground, or just under the water surface over deep water.
    private static float Surface(Vector3 pos)
    {
        float ground = GroundHeight(pos), water = WaterLevel();
        return ground < water - 1f ? water - 0.5f : ground;
    }

    // One step of movement by the set direction and speed.
    protected void UpdateMovement(float dt)
    {
        if (m_dead)
            return;
        Vector3 pos = transform.position;
        if (m_isFlying)
        {
            pos += m_moveDir * (m_flySpeed * dt);
            pos.y = Mathf.Max(pos.y, Mathf.Max(GroundHeight(pos), WaterLevel()) + 0.2f);
            transform.position = pos;
            return;
        }
        var flat = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        pos += flat * ((m_run ? m_runSpeed : m_speed) * dt);
        float surface = Surface(pos);
        if (m_verticalSpeed != 0f || pos.y > surface + 0.01f)
        {
            m_verticalSpeed += Physics.gravity.y * dt;
            pos.y += m_verticalSpeed * dt;
            if (pos.y <= surface)
            {
                pos.y = surface;
                m_verticalSpeed = 0f;
            }
        }
        else
            pos.y = surface;
        transform.position = pos;
    }
}

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public Character m_attackTarget;
    public int m_attackCount;

    private Inventory m_inventory;
    private ItemDrop.ItemData m_currentWeapon;

    // The inventory: a copy of each item prefab's data, the same prefab once; the first weapon equipped.
    protected override void Start()
    {
        base.Start();
        // Every prefab of every list goes in here, while the game gives all default items but only
        // one random pick from each random list and one random set.
        m_inventory = new Inventory();
        var seen = new HashSet<GameObject>();
        var lists = new List<GameObject[]> { m_defaultItems, m_randomWeapon, m_randomShield };
        if (m_randomSets != null)
            foreach (var set in m_randomSets)
                if (set != null)
                    lists.Add(set.m_items);
        foreach (var list in lists)
        {
            if (list == null)
                continue;
            foreach (var prefab in list)
            {
                var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (!drop || drop.m_itemData == null || !seen.Add(prefab))
                    continue;
                var item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                m_inventory.GetAllItems().Add(item);
            }
        }
        foreach (var item in m_inventory.GetAllItems())
            if (item.IsWeapon())
            {
                m_currentWeapon = item;
                break;
            }
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_currentWeapon;

    public void EquipItem(ItemDrop.ItemData item, bool showEffects)
    {
        if (item != null && item.IsWeapon())
            m_currentWeapon = item;
    }

    // Plays the current weapon's attack for its duration, unless one is already playing.
    public bool StartAttack(Character target, bool secondary)
    {
        var attack = m_currentWeapon?.m_shared.m_attack;
        if (IsDead() || InAttack() || attack == null)
            return false;
        m_attackEndTime = Time.time + attack.m_attackDuration;
        m_currentWeapon.m_lastAttackTime = Time.time;
        m_lastAttackTime = Time.time;
        m_attackTarget = target;
        m_attackCount++;
        if (attack.m_toggleFlying)
        {
            if (IsFlying())
                Land();
            else
                TakeOff();
        }
        return true;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_items;
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum AiTarget
        {
            Enemy,
            FriendHurt,
            Friend
        }

        public enum ItemType
        {
            None,
            OneHandedWeapon,
            Shield
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Attack m_attack = new Attack();
            public float m_aiAttackInterval;
            public bool m_aiInDungeonOnly;
            public bool m_aiInMistOnly;
            public float m_aiMaxHealthPercentage = 1f;
            public float m_aiMinHealthPercentage;
            public bool m_aiWhenFlying;
            public bool m_aiWhenWalking = true;
            public bool m_aiWhenSwiming;
            public AiTarget m_aiTargetType = AiTarget.Enemy;
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public float m_lastAttackTime = -1000f;

        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon;
        public bool HavePrimaryAttack() => m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);

        // A copy for an inventory; the shared data stays shared.
        internal ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();

    // A new item in the world: its data names the prefab it came from, found by name when missing.
    public static void OnCreateNew(GameObject go, bool flag)
    {
        var drop = go ? go.GetComponent<ItemDrop>() : null;
        if (!drop || drop.m_itemData == null || drop.m_itemData.m_dropPrefab || !ZNetScene.instance)
            return;
        string name = go.name.Replace("(Clone)", "").Trim();
        foreach (var prefab in ZNetScene.instance.m_prefabs)
            if (prefab && prefab.name == name)
                drop.m_itemData.m_dropPrefab = prefab;
    }
}

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public string m_chargeAnimationBool = "";
    public bool m_toggleFlying;
    public float m_attackDuration = 1f;
}

public class LevelEffects : MonoBehaviour
{
    [Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f;
        public float m_hue;
        public float m_saturation;
        public float m_value;
        public bool m_setEmissiveColor;
        public Color m_emissiveColor;
        public GameObject m_enableObject;
    }

    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
    public Renderer m_mainRender;
    public GameObject m_baseEnableObject;
}

// Animation parameters by hashed name.
public class ZSyncAnimation : MonoBehaviour
{
    private Dictionary<int, bool> m_bools;

    // FNV-1a over the name's characters: the same value in every run.
    public static int GetHash(string name)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in name ?? "")
                hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }

    public void SetBool(int hash, bool value) => (m_bools ??= new Dictionary<int, bool>())[hash] = value;
    public void SetBool(string name, bool value) => SetBool(GetHash(name), value);
    public bool GetBool(string name) => m_bools != null && m_bools.TryGetValue(GetHash(name), out bool v) && v;
}

public class BaseAI : MonoBehaviour
{
    public bool m_randomFly;
    public float m_maxLandAltitude;
    public float m_takeoffTime;
    public float m_viewRange = 30f;
    public float m_regenHealthPerSecond = 1f;
    public string m_charging;

    protected Character m_character;
    protected bool m_alerted;

    protected virtual void Awake() => m_character = GetComponent<Character>();

    protected virtual void Update()
    {
        if (!m_character || m_character.IsDead())
            return;
        UpdateRegeneration(Time.deltaTime);
        UpdateTargets();
    }

    protected virtual void UpdateTargets()
    {
    }

    private void UpdateRegeneration(float dt)
    {
        if (m_character && !m_character.IsDead() && m_character.GetHealth() < m_character.GetMaxHealth())
            m_character.SetHealth(Mathf.Min(m_character.GetMaxHealth(), m_character.GetHealth() + m_regenHealthPerSecond * dt));
    }

    // Whether the body's state (flying, swimming or walking) allows the item's attack.
    public bool CanUseAttack(ItemDrop.ItemData item)
    {
        var shared = item.m_shared;
        if (!m_character)
            return shared.m_aiWhenWalking;
        if (m_character.IsFlying())
            return shared.m_aiWhenFlying;
        return m_character.IsSwimming() ? shared.m_aiWhenSwiming : shared.m_aiWhenWalking;
    }

    public void ChargeStart(string charge)
    {
        m_charging = charge;
        if (m_character)
            m_character.GetZAnim()?.SetBool(charge, true);
    }

    public void ChargeStop()
    {
        if (!string.IsNullOrEmpty(m_charging) && m_character)
            m_character.GetZAnim()?.SetBool(m_charging, false);
        m_charging = null;
    }

    public bool IsAlerted() => m_alerted;

    protected void SetAlerted(bool alerted)
    {
        m_alerted = alerted;
        if (m_character)
            m_character.GetZAnim()?.SetBool("alert", alerted);
    }

    // Different factions are enemies; a tamed creature sides with the players.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b)
            return false;
        var fa = a.IsTamed() ? Character.Faction.Players : a.m_faction;
        var fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        return fa != fb;
    }
}

public class MonsterAI : BaseAI
{
    public bool m_avoidLand;
    public float m_minAttackInterval;
    public bool m_sleeping;

    private Character m_targetCreature;
#pragma warning disable CS0169 // no static targets in this world; the plug-in clears it by reflection
    private StaticTarget m_targetStatic;
#pragma warning restore CS0169

    public bool IsSleeping() => m_sleeping;

    private void Wakeup()
    {
        m_sleeping = false;
        SetAlerted(true);
    }

    // The nearest living enemy in view becomes the target; a sleeping monster looks for none.
    protected override void UpdateTargets()
    {
        if (m_sleeping)
            return;
        Character best = null;
        float bestDistance = m_viewRange;
        foreach (var c in Character.GetAllCharacters())
        {
            if (!c || c == m_character || c.IsDead() || !IsEnemy(m_character, c))
                continue;
            float distance = Vector3.Distance(transform.position, c.transform.position);
            if (distance <= bestDistance)
            {
                best = c;
                bestDistance = distance;
            }
        }
        m_targetCreature = best;
        if (best && !m_alerted)
            SetAlerted(true);
    }
}

public class StaticTarget : MonoBehaviour
{
}
