/*
 * Builds and caches a sorted catalogue of spawnable creatures from the network scene's prefabs,
 * and offers helpers for naming, targeting, spawning and removing creature bodies. GetMobList
 * walks every prefab and keeps characters that pass IsAllowedMob, plus fish and flying birds. For
 * each it infers trait flags from components and weapons, then derives a display name, subtitle
 * and lowercase search key. The list is rebuilt only when the scene's prefab count or the
 * AllowBosses setting differs from the last build. FindLookTarget tries the hovered creature
 * first, then a distance-sorted raycast, then the critter nearest the crosshair. Spawn and Despawn
 * create and network-destroy bodies, and Despawn also lowers the active boss counter for counted
 * bosses.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace MorphMod;

internal static class MobUtils
{
    /// <summary>
    /// Together with _mobsWithBosses, this forms the cache key for _mobs; -1 means no list has been
    /// built yet.
    /// </summary>
    private static int _mobsPrefabCount = -1;
    private static List<MobEntry> _mobs;
    private static bool _mobsWithBosses;

    internal static List<MobEntry> GetMobList()
    {
        var scene = ZNetScene.instance;
        // With no scene, a fresh empty list is returned and nothing is cached, so a later call
        // still builds the real list.
        if (!scene)
            return new List<MobEntry>();
        if (_mobs != null && _mobsPrefabCount == scene.m_prefabs.Count && _mobsWithBosses == MorphModPlugin.AllowBosses.Value)
            return _mobs;

        // The key values are stored before building, so the next call with the same prefab count
        // and setting returns this list.
        _mobsWithBosses = MorphModPlugin.AllowBosses.Value;
        _mobs = new List<MobEntry>();
        _mobsPrefabCount = scene.m_prefabs.Count;
        foreach (var prefab in scene.m_prefabs)
        {
            if (!prefab)
                continue;

            string rawName;
            var traits = MobTraits.None;
            var attackCount = 0;
            var attackNames = "";
            var character = prefab.GetComponent<Character>();
            var fish = prefab.GetComponent<Fish>();
            // Components are checked in order: Character, then Fish, then RandomFlyingBird. A
            // prefab with none of them is skipped.
            if (character)
            {
                if (!IsAllowedMob(character))
                    continue;
                rawName = character.m_name;
                traits = AnalyzeCharacter(character, out attackCount, out attackNames);
            }
            else if (fish)
            {
                rawName = fish.m_name;
                // Fish and birds get fixed traits and keep an attack count of 0.
                traits = MobTraits.Water | MobTraits.Critter;
            }
            else if (prefab.GetComponent<RandomFlyingBird>())
            {
                rawName = prefab.name;
                traits = MobTraits.Flies | MobTraits.CanLand | MobTraits.Critter;
            }
            else
                continue;

            var display = Localize(rawName);
            // A color tag in the localized name marks the entry Elite. The check must come before
            // StripTags removes the tag.
            if (!string.IsNullOrEmpty(display) && display.Contains("<color"))
                traits |= MobTraits.Elite;
            display = StripTags(display);
            // Names that did not resolve (empty, or starting with "$" or "[") fall back to the
            // prefab name.
            var name = string.IsNullOrEmpty(display) || display.StartsWith("$") || display.StartsWith("[") ? prefab.name : display;
            var subtitle = DescribeTraits(prefab.name, traits, attackCount);
            _mobs.Add(new MobEntry
            {
                Prefab = prefab,
                Name = name,
                Subtitle = subtitle,
                Traits = traits,
                AttackCount = attackCount,
                AttackNames = attackNames,
                MaxStars = MaxStarsOf(prefab),
                BaseHealth = character ? character.m_health : 0f,
                SearchKey = (name + " " + subtitle).ToLowerInvariant()
            });
        }

        // Bosses sort first, then elites, then everything else. Within a rank, entries are ordered
        // by name, ignoring case under the current culture.
        _mobs.Sort((a, b) =>
        {
            if (SortRank(a) == SortRank(b))
                return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            return SortRank(a).CompareTo(SortRank(b));
        });
        return _mobs;
    }

    private static int SortRank(MobEntry mob)
    {
        if (mob.IsBoss)
            return 0;
        return mob.Has(MobTraits.Elite) ? 1 : 2;
    }

    internal static string StripTags(string text)
    {
        // Removes every angle-bracket tag and trims the result, so "<color=red>Troll</color> "
        // becomes "Troll". Null or empty input is returned unchanged.
        return string.IsNullOrEmpty(text) ? text : Regex.Replace(text, "<[^>]+>", "").Trim();
    }

    private static int MaxStarsOf(GameObject prefab)
    {
        var effects = prefab.GetComponentInChildren<LevelEffects>(true);
        var setups = effects && effects.m_levelSetups != null ? effects.m_levelSetups.Count : 0;
        // Counts the level setups on a LevelEffects component, searching inactive children too,
        // and keeps the result between 2 and 5. For example, no LevelEffects gives 2 and seven
        // setups give 5.
        return Mathf.Clamp(Mathf.Max(2, setups), 0, 5);
    }

    /// <summary>
    /// Counts every weapon item that has a primary attack, but keeps each attack name only once, so
    /// the count can exceed the number of names. Items for which BossMechanics.TogglesFlight is
    /// true are not counted as attacks; they only mark that the character can switch to flight.
    /// </summary>
    private static MobTraits AnalyzeCharacter(Character character, out int attacks, out string attackNames)
    {
        var traits = MobTraits.None;
        attacks = 0;
        var names = new List<string>();
        var baseAi = character.GetComponent<BaseAI>();
        var flightItem = false;
        if (character is Humanoid humanoid)
            foreach (var item in EnumerateItems(humanoid))
            {
                var drop = item ? item.GetComponent<ItemDrop>() : null;
                var data = drop ? drop.m_itemData : null;
                if (data == null || !data.IsWeapon() || !data.HavePrimaryAttack())
                    continue;
                if (BossMechanics.TogglesFlight(data))
                {
                    flightItem = true;
                    continue;
                }
                attacks++;
                var name = StripTags(Localize(data.m_shared.m_name));
                if (string.IsNullOrEmpty(name) || name.StartsWith("$") || name.StartsWith("["))
                    name = item.name;
                if (!names.Contains(name))
                    names.Add(name);
            }

        if (character.m_boss)
            traits |= MobTraits.Boss;
        if (attacks > 0)
            traits |= MobTraits.Fighter;
        if (character.m_flying)
        {
            traits |= MobTraits.Flies;
            // A flying character can also land if it is a boss, carries a flight item or has
            // random flight in its AI. A non-flying character with either of the last two gets
            // both flags.
            if (character.m_boss || flightItem || baseAi && baseAi.m_randomFly)
                traits |= MobTraits.CanLand;
        }
        else if (flightItem || baseAi && baseAi.m_randomFly)
            traits |= MobTraits.Flies | MobTraits.CanLand;
        // A MonsterAI that avoids land makes the creature a water creature.
        if (baseAi is MonsterAI monsterAi && monsterAi.m_avoidLand)
            traits |= MobTraits.Water;

        attackNames = string.Join(", ", names.ToArray());
        return traits;
    }

    /// <summary>
    /// Yields each item once, across default items, random weapons, random shields and random sets,
    /// in that order. The HashSet ensures a prefab listed in several places is counted once.
    /// </summary>
    private static IEnumerable<GameObject> EnumerateItems(Humanoid humanoid)
    {
        var seen = new HashSet<GameObject>();
        GameObject[][] lists =
        {
            humanoid.m_defaultItems, humanoid.m_randomWeapon, humanoid.m_randomShield
        };
        foreach (var list in lists)
        {
            if (list == null)
                continue;
            foreach (var item in list)
                if (item && seen.Add(item))
                    yield return item;
        }

        if (humanoid.m_randomSets == null)
            yield break;
        foreach (var set in humanoid.m_randomSets)
            if (set?.m_items != null)
                foreach (var item in set.m_items)
                    if (item && seen.Add(item))
                        yield return item;
    }

    /// <summary>
    /// Joins the parts with " · ". For example, prefab "Troll" with Fighter and 2 attacks gives
    /// "Troll · 2 attacks". Boss wins over elite, and critters show only "fish" (if Water) or
    /// "bird", with no attack count.
    /// </summary>
    private static string DescribeTraits(string prefabName, MobTraits traits, int attacks)
    {
        var parts = new List<string> { prefabName };
        if ((traits & MobTraits.Boss) != 0)
            parts.Add("boss");
        else if ((traits & MobTraits.Elite) != 0)
            parts.Add("elite");

        if ((traits & MobTraits.Critter) != 0)
            parts.Add((traits & MobTraits.Water) != 0 ? "fish" : "bird");
        else
        {
            if ((traits & MobTraits.Flies) != 0)
                parts.Add((traits & MobTraits.CanLand) != 0 ? "flies · lands" : "always flies");
            if ((traits & MobTraits.Water) != 0)
                parts.Add("water");
            parts.Add(attacks == 1 ? "1 attack" : attacks + " attacks");
        }

        return string.Join(" · ", parts.ToArray());
    }

    /// <summary>
    ///     Localizes a token as in the game UI.
    /// </summary>
    internal static string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;
        // Without a Localization instance, the raw token is returned.
        var loc = Localization.instance;
        return loc == null ? text : loc.Localize(text);
    }

    internal static string DisplayName(GameObject body)
    {
        if (!body)
            return "";
        var character = body.GetComponent<Character>();
        var fish = body.GetComponent<Fish>();
        var name = StripTags(character ? Localize(character.m_name) : (fish ? Localize(fish.m_name) : null));
        if (!string.IsNullOrEmpty(name) && !name.StartsWith("$") && !name.StartsWith("["))
            return name;
        // Falls back to the object name without the "(Clone)" suffix that Unity adds to
        // instantiated objects.
        return body.name.Replace("(Clone)", "").Trim();
    }

    internal static bool IsAllowedMob(Character character)
    {
        // Players are never allowed; bosses are allowed only while AllowBosses is on.
        return character && !(character is Player) && (!character.m_boss || MorphModPlugin.AllowBosses.Value);
    }

    internal static bool IsCritter(GameObject go)
    {
        return go && (go.GetComponent<Fish>() || go.GetComponent<RandomFlyingBird>());
    }

    internal static bool IsValidBody(GameObject go)
    {
        if (!go)
            return false;
        var character = go.GetComponent<Character>();
        // Dead characters are rejected. A body without a Character is valid only if it is a fish
        // or bird.
        if (character)
            return IsAllowedMob(character) && !character.IsDead();
        return IsCritter(go);
    }

    /// <summary>
    ///     Looks along the camera and returns the hit body, or else a critter near the crosshair.
    /// </summary>
    internal static GameObject FindLookTarget(float range)
    {
        var player = Player.m_localPlayer;
        if (!player || !GameCamera.instance)
            return null;

        var hover = player.GetHoverCreature();
        if (hover && IsValidBody(hover.gameObject))
            return hover.gameObject;

        var cam = GameCamera.instance.transform;
        // The ray reaches 10 units past range, and each hit is then checked by its distance from
        // the player, not from the camera. Hits are sorted by distance, nearest first, before they
        // are walked.
        var hits = Physics.RaycastAll(cam.position, cam.forward, range + 10f, -1, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var hit in hits)
        {
            // Colliders belonging to the local player are skipped.
            if (hit.collider.GetComponentInParent<Player>() == player)
                continue;
            var character = hit.collider.GetComponentInParent<Character>();
            var go = character ? character.gameObject : FindCritterRoot(hit.collider.transform);
            // The first non-player hit decides the result. Scenery or anything out of range ends
            // the loop and falls through to the critter search, while a creature in range is
            // returned only if it is valid, with no fallback.
            if (!go || Vector3.Distance(player.transform.position, go.transform.position) > range)
                break;
            return IsValidBody(go) ? go : null;
        }

        return FindCritterInSight(cam, player, range);
    }

    private static GameObject FindCritterRoot(Transform t)
    {
        var fish = t.GetComponentInParent<Fish>();
        if (fish)
            return fish.gameObject;
        var bird = t.GetComponentInParent<RandomFlyingBird>();
        return bird ? bird.gameObject : null;
    }

    private static GameObject FindCritterInSight(Transform cam, Player player, float range)
    {
        GameObject best = null;
        // Only critters within 6 degrees of the camera's forward direction are candidates, and the
        // smallest angle wins.
        var bestAngle = 6f;
        foreach (var mb in GetAllCritters())
        {
            var to = mb.transform.position - cam.position;
            // As in the raycast, range is measured from the player's position.
            if (Vector3.Distance(player.transform.position, mb.transform.position) > range)
                continue;
            var angle = Vector3.Angle(cam.forward, to);
            if (angle < bestAngle)
            {
                bestAngle = angle;
                best = mb.gameObject;
            }
        }

        return best;
    }

    internal static IEnumerable<MonoBehaviour> GetAllCritters()
    {
        foreach (var fish in Fish.Instances)
            if (fish is MonoBehaviour mb && mb)
                yield return mb;
        foreach (var bird in RandomFlyingBird.Instances)
            if (bird is MonoBehaviour mb && mb)
                yield return mb;
    }

    internal static GameObject Spawn(GameObject prefab, Vector3 position, int level)
    {
        // Each spawn gets a random yaw between 0 and 360 degrees.
        var obj = UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        var character = obj.GetComponent<Character>();
        // A level is set only above 1.
        if (character && level > 1)
            character.SetLevel(level);
        if (obj.GetComponent<ItemDrop>())
            ItemDrop.OnCreateNew(obj, false);
        return obj;
    }

    internal static void Despawn(GameObject go)
    {
        if (!go)
            return;
        var nview = go.GetComponent<ZNetView>();
        // Objects without a valid ZNetView are left untouched.
        if (!nview || !nview.IsValid())
            return;
        // Ownership is claimed first so this client can destroy the networked object.
        nview.ClaimOwnership();
        var character = go.GetComponent<Character>();
        var zdo = nview.GetZDO();
        // Only bosses whose ZDO carries the boss-count flag lower the counter, so uncounted bosses
        // leave it alone.
        if (character && character.IsBoss() && zdo.GetBool(ZDOVars.s_bossCount, false))
            LowerActiveBosses();
        nview.Destroy();
    }

    internal static void LowerActiveBosses()
    {
        if (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.activeBosses, out var count))
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.activeBosses, Mathf.Max(0f, count - 1f));
    }

    /// <summary>
    /// Characters are filtered by IsAllowedMob, being alive, the boss and tamed switches, not being
    /// possessed, and distance. Critters are filtered only by possession and distance, so
    /// includeTamed and includeBosses do not apply to them.
    /// </summary>
    internal static List<GameObject> GetMobsInRadius(Vector3 center, float radius, bool includeTamed, bool includeBosses)
    {
        var result = new List<GameObject>();
        foreach (var character in Character.GetAllCharacters())
        {
            if (!IsAllowedMob(character) || character.IsDead())
                continue;
            if (!includeBosses && character.IsBoss() || !includeTamed && character.IsTamed())
                continue;
            if (Possession.IsPossessed(character.gameObject) || Vector3.Distance(center, character.transform.position) > radius)
                continue;
            result.Add(character.gameObject);
        }

        foreach (var mb in GetAllCritters())
        {
            if (Possession.IsPossessed(mb.gameObject) || Vector3.Distance(center, mb.transform.position) > radius)
                continue;
            result.Add(mb.gameObject);
        }

        return result;
    }
}
