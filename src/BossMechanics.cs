/*
 * Answers what a possessed mob's attack and flight code needs each frame: whether an attack is
 * allowed and, if not, a short reason string; how long its cooldown still runs; where the
 * crosshair points and which enemy it picks; and how high the mob is above solid ground. Private
 * AI members are reached through Harmony's AccessTools, one as a field ref and one as a reflected
 * method. The take-off time is a single static value shared by every caller, so OnTakeOff must be
 * called when flight starts for BlockReason to report take-off. Both layer masks are built on
 * first use and then cached.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace MorphMod
{
    /// <summary>
    /// Attack gating, cooldowns, aiming and altitude helpers for a possessed mob.
    /// </summary>
    internal static class BossMechanics
    {
        /// <summary>
        /// Looked up once; if the method is not found it stays null and Regenerate does nothing.
        /// </summary>
        private static readonly MethodInfo UpdateRegenerationMethod =
            AccessTools.Method(typeof(BaseAI), "UpdateRegeneration");
        /// <summary>
        /// Ref accessor to MonsterAI's private target field, so SetTarget can write it directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreature =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

        /// <summary>
        /// Zero marks a mask not yet built; the properties below fill these on first read.
        /// </summary>
        private static int _solidMask;
        private static int _aimMask;

        internal static void SetTarget(BaseAI ai, Character target)
        {
            // Only MonsterAI has the target field, so any other BaseAI is left unchanged.
            if (ai is MonsterAI monster)
            {
                TargetCreature(monster) = target;
            }
        }

        // Runs the AI's own regeneration step.
        internal static void Regenerate(BaseAI ai, float dt)
        {
            // Unity's bool check on ai also skips an AI whose object has been destroyed.
            if (ai && UpdateRegenerationMethod != null)
            {
                UpdateRegenerationMethod.Invoke(ai, new object[] { dt });
            }
        }

        /// <summary>
        /// Starts far in the past so IsTakingOff is false until OnTakeOff records a real time.
        /// </summary>
        private static float _takeOffTime = -9999f;

        internal static bool TogglesFlight(ItemDrop.ItemData item)
        {
            return item.m_shared.m_attack != null && item.m_shared.m_attack.m_toggleFlying;
        }

        internal static float LandAltitude(BaseAI ai)
        {
            // An AI that doesn't fly randomly gets a fixed 3; otherwise its max landing altitude
            // is used, but never below 2, so 1.5 becomes 2.
            if (!ai || !ai.m_randomFly)
            {
                return 3f;
            }
            return Mathf.Max(ai.m_maxLandAltitude, 2f);
        }

        internal static void OnTakeOff()
        {
            _takeOffTime = Time.time;
        }

        // True while a flying mob is still within its take-off time.
        private static bool IsTakingOff(Character mob, BaseAI ai)
        {
            // Compares the time since the last OnTakeOff with this AI's take-off duration; e.g. a
            // 2 s take-off entered 1.2 s ago gives true.
            return ai && ai.m_randomFly && mob.IsFlying() && Time.time - _takeOffTime < ai.m_takeoffTime;
        }

        internal static float GetAltitude(Character mob)
        {
            // The ray starts half a unit above the mob's origin so ground right at its feet is
            // still hit, and it reaches 1000 units down; 1000 is returned when nothing is hit.
            if (Physics.Raycast(mob.transform.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 1000f, SolidMask, QueryTriggerInteraction.Ignore))
            {
                return mob.transform.position.y - hit.point.y;
            }
            return 1000f;
        }

        private static int SolidMask
        {
            get
            {
                if (_solidMask == 0)
                {
                    _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                }
                return _solidMask;
            }
        }

        private static int AimMask
        {
            get
            {
                if (_aimMask == 0)
                {
                    // Unlike SolidMask this adds the character, hitbox and non-solid piece layers,
                    // so the aim can land on creatures.
                    _aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                        "terrain", "vehicle", "character", "character_net", "character_ghost", "hitbox", "character_noenv");
                }
                return _aimMask;
            }
        }

        // The point under the crosshair, and the living enemy whose collider
        // that point landed on, if there is one.
        internal static Vector3 GetAimPoint(Character self, out Character aimed)
        {
            aimed = null;
            Transform cam = GameCamera.instance.transform;
            Player me = Player.m_localPlayer;

            // Distance along the view direction to the near side of the mob; e.g. a mob 6 units
            // ahead with radius 1 gives 5, so scenery hit at 3 is skipped but scenery at 7 is
            // used.
            float chestDistance = self ? Vector3.Dot(self.transform.position - cam.position, cam.forward) - self.GetRadius() : 0f;

            RaycastHit[] hits = Physics.RaycastAll(cam.position, cam.forward, 300f, AimMask, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order, so they are sorted nearest first; the first
            // hit that passes the filters ends the search.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                Character c = hit.collider.GetComponentInParent<Character>();
                // The mob itself and the local player's body never block the aim or receive it.
                if (c && (c == self || c == me))
                {
                    continue;
                }
                // Scenery between the camera and the mob is ignored.
                if (!c && hit.distance < chestDistance)
                {
                    continue;
                }
                // Any other hit still becomes the aim point, but only a living enemy is reported
                // through aimed.
                if (c && !c.IsDead() && BaseAI.IsEnemy(self, c))
                {
                    aimed = c;
                }
                return hit.point;
            }
            // Nothing was hit within 300 units, so the aim point is 300 units straight ahead.
            return cam.position + cam.forward * 300f;
        }

        // The enemy within range and within maxAngle of the crosshair that lies
        // closest to it by angle.
        internal static Character FindAimAssistTarget(Character self, float maxAngle, float range)
        {
            // A zero or negative angle turns aim assist off.
            if (maxAngle <= 0f)
            {
                return null;
            }

            Transform cam = GameCamera.instance.transform;
            Character best = null;
            // Starting at maxAngle means only targets strictly inside the cone can win, and the
            // smallest angle wins.
            float bestAngle = maxAngle;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!c || c == self || c.IsDead() || !BaseAI.IsEnemy(self, c))
                {
                    continue;
                }
                Vector3 centre = c.GetCenterPoint();
                // Range is measured from the mob's position, while the angle is measured from the
                // camera.
                if (Vector3.Distance(self.transform.position, centre) > range)
                {
                    continue;
                }
                float angle = Vector3.Angle(cam.forward, centre - cam.position);
                if (angle < bestAngle)
                {
                    bestAngle = angle;
                    best = c;
                }
            }
            return best;
        }

        // Why the mob cannot use this attack right now, or null when it can.
        internal static string BlockReason(Character mob, BaseAI ai, ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            float hp = mob.GetHealthPercentage();

            // The checks run in order and the first failing one gives the reason; with the option
            // off they are all skipped and only the take-off check applies.
            if (MorphModPlugin.RespectAttackConditions.Value)
            {
                if (shared.m_aiInDungeonOnly && !mob.InInterior())
                {
                    return "dungeon only";
                }
                // A maximum below 1 sets an upper health limit; e.g. a maximum of 0.5 at 80%
                // health returns HP ≤ 50%.
                if (shared.m_aiMaxHealthPercentage < 1f && hp > shared.m_aiMaxHealthPercentage)
                {
                    return "HP ≤ " + Mathf.RoundToInt(shared.m_aiMaxHealthPercentage * 100f) + "%";
                }
                if (shared.m_aiMinHealthPercentage > 0f && hp < shared.m_aiMinHealthPercentage)
                {
                    return "HP ≥ " + Mathf.RoundToInt(shared.m_aiMinHealthPercentage * 100f) + "%";
                }
                if (shared.m_aiInMistOnly && !ParticleMist.IsInMist(mob.GetCenterPoint()))
                {
                    return "in mist only";
                }
                // When the AI itself refuses the attack, the mob's current state picks the most
                // specific message, with unavailable as the fallback.
                if (ai && !ai.CanUseAttack(item))
                {
                    bool flying = mob.IsFlying();
                    bool swimming = mob.IsSwimming();

                    // The mob is flying and the attack allows flight, so the refusal is put down
                    // to height.
                    if (flying && shared.m_aiWhenFlying)
                    {
                        return "wrong altitude";
                    }
                    if (flying)
                    {
                        return "on ground only";
                    }
                    if (swimming)
                    {
                        return shared.m_aiWhenWalking ? "on ground only" : "not in water";
                    }
                    if (shared.m_aiWhenFlying && !shared.m_aiWhenWalking)
                    {
                        return "in flight only";
                    }
                    if (shared.m_aiWhenSwiming && !shared.m_aiWhenWalking)
                    {
                        return "in water only";
                    }
                    return "unavailable";
                }
            }

            if (IsTakingOff(mob, ai))
            {
                return "taking off";
            }
            return null;
        }

        internal static float CooldownLeft(Humanoid mob, BaseAI ai, ItemDrop.ItemData item)
        {
            // A negative scale is clamped to 0, which makes every remainder zero or less, so no
            // cooldown is reported.
            float scale = Mathf.Max(0f, MorphModPlugin.AttackCooldownScale.Value);
            // Per-item cooldown: the item's interval scaled by the option, minus the time since
            // this item was last used.
            float left = item.m_shared.m_aiAttackInterval * scale - (Time.time - item.m_lastAttackTime);
            if (ai is MonsterAI monster)
            {
                float since = mob.GetTimeSinceLastAttack();
                // A MonsterAI also has a minimum gap between any two attacks, and the larger
                // remainder wins. E.g. with scale 0.5, an item interval of 4 used 1 s ago leaves
                // 1; a minimum interval of 3 with 0.2 s since any attack leaves 1.3, so 1.3 is
                // returned.
                left = Mathf.Max(left, monster.m_minAttackInterval * scale - since);
            }
            return Mathf.Max(0f, left);
        }
    }
}
