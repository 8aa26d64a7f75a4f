/*
 * Lets the local player steer a possessed fish or bird in place of the critter's own movement.
 * Harmony prefixes on each critter's fixed update check for possession. When the critter is
 * possessed they run DriveFish or DriveBird and return false, so the original update is skipped.
 * Input arrives through SetInput and is held in static fields that each fixed step reads, together
 * with a bird velocity carried from step to step. Reset clears all of this, so it should run when
 * possession ends, or stale input and speed carry over to the next critter.
 */
using HarmonyLib;
using UnityEngine;

namespace MorphMod
{
    /// <summary>
    /// Fish and RandomFlyingBird run their own movement in CustomFixedUpdate. While
    /// possessed that is skipped, and the mob is driven from the player's input instead.
    /// </summary>
    [HarmonyPatch]
    internal static class CritterControl
    {
        /// <summary>
        /// Private water-surface height stored on the fish, read on each step.
        /// </summary>
        private static readonly AccessTools.FieldRef<Fish, float> FishInWater =
            AccessTools.FieldRefAccess<Fish, float>("m_inWater");
        private static readonly int FlappingHash = ZSyncAnimation.GetHash("flapping");
        private static readonly int FlyingHash = ZSyncAnimation.GetHash("flying");

        /// <summary>
        /// Last movement direction and the fast and down flags from SetInput, kept until replaced
        /// or Reset.
        /// </summary>
        private static Vector3 _move;
        private static bool _fast;
        private static bool _down;
        /// <summary>
        /// Bird velocity smoothed across fixed steps, so it has to persist between calls.
        /// </summary>
        private static Vector3 _birdVelocity;

        internal static void SetInput(Vector3 move, bool fast, bool down)
        {
            _move = move;
            _fast = fast;
            _down = down;
        }

        internal static void Reset()
        {
            _move = Vector3.zero;
            _fast = false;
            _down = false;
            _birdVelocity = Vector3.zero;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Fish), nameof(Fish.CustomFixedUpdate))]
        private static bool FishPrefix(Fish __instance, float fixedDeltaTime)
        {
            if (!Possession.IsPossessed(__instance))
            {
                return true;
            }
            DriveFish(__instance, fixedDeltaTime);
            // Returning false skips Fish's own update for this step.
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(RandomFlyingBird), nameof(RandomFlyingBird.CustomFixedUpdate))]
        private static bool BirdPrefix(RandomFlyingBird __instance, float dt)
        {
            if (!Possession.IsPossessed(__instance))
            {
                return true;
            }
            DriveBird(__instance, dt);
            return false;
        }

        private static void DriveFish(Fish fish, float dt)
        {
            Rigidbody rb = fish.GetComponent<Rigidbody>();
            if (!rb)
            {
                return;
            }

            Vector3 pos = fish.transform.position;
            float water = FishInWater(fish);
            // A water level of -10000 or less means no water was found.
            bool grounded = water < pos.y - fish.m_height;
            // Near the surface upward intent is dropped below, so the fish can't swim out. E.g.
            // with height 0.5 and water at 10, a fish at y 9.7 can't rise (10 < 10.2), while one
            // at y 9 can (10 < 9.5 is false).
            bool inWater = water <= -10000f || water < pos.y + fish.m_height;

            if (grounded)
            {
                // Out of the water: let gravity take it.
                rb.useGravity = true;
                return;
            }

            // In water gravity is off, and velocity is steered directly toward the wished
            // velocity.
            rb.useGravity = false;

            // Fast swimming uses the fish's avoid speed.
            float speed = fish.m_speed * (_fast ? fish.m_avoidSpeedScale : 1f);
            Vector3 want = _move * speed;
            if (inWater && want.y > 0f)
            {
                want.y = 0f;
            }

            // Fraction of the velocity gap closed this step; e.g. acceleration 5 at dt 0.02 gives
            // 0.2, which closes 20% of the gap.
            float strength = Mathf.Clamp01(fish.m_acceleration * dt * 2f);
            rb.AddForce((want - rb.linearVelocity) * strength, ForceMode.VelocityChange);

            Vector3 flat = new Vector3(_move.x, 0f, _move.z);
            if (flat.sqrMagnitude > 0.01f)
            {
                // Turn speed is four times the fish's turn rate, but at least 180 degrees per
                // second, scaled to this step.
                float maxTurn = Mathf.Max(fish.m_turnRate * 4f, 180f) * dt;
                rb.rotation = Quaternion.RotateTowards(rb.rotation, Quaternion.LookRotation(flat.normalized, Vector3.up), maxTurn);
            }
            // Clearing spin keeps physics rotation from fighting the heading set above.
            rb.angularVelocity = Vector3.zero;
        }

        // RandomFlyingBird's own take-off and landing are bypassed along with the
        // rest of its update - this takes it off the ground and settles it again.
        private static void DriveBird(RandomFlyingBird bird, float dt)
        {
            ZNetView nview = bird.GetComponent<ZNetView>();
            // Without a valid network view there is no landed flag to read, so the bird is left
            // alone.
            if (!nview || !nview.IsValid())
            {
                return;
            }
            ZDO zdo = nview.GetZDO();
            ZSyncAnimation anim = bird.GetComponentInChildren<ZSyncAnimation>();

            Transform t = bird.transform;
            // Downward input is ignored here, so pressing down alone doesn't count as moving and
            // can't trigger take-off.
            bool moving = new Vector3(_move.x, Mathf.Max(_move.y, 0f), _move.z).sqrMagnitude > 0.01f;
            // The landed state is kept on the ZDO rather than in a field, so it persists between
            // steps with the object's synced data.
            bool landed = zdo.GetBool(ZDOVars.s_landed, false);

            if (landed && moving && !_down)
            {
                landed = false;
                zdo.Set(ZDOVars.s_landed, false);
            }
            if (landed)
            {
                _birdVelocity = Vector3.zero;
                // Stand up out of any pitch or roll it was left at, facing the same way.
                Vector3 facing = t.forward;
                facing.y = 0f;
                if (facing.sqrMagnitude > 0.0001f)
                {
                    t.rotation = Quaternion.LookRotation(facing.normalized, Vector3.up);
                }
            }
            else
            {
                float speed = bird.m_speed * (_fast ? 2f : 1f);
                // Velocity eases toward the wished velocity by dt*4 of the gap, so at dt 0.02 it
                // closes 8% per step.
                _birdVelocity = Vector3.Lerp(_birdVelocity, _move * speed, Mathf.Clamp01(dt * 4f));

                Vector3 next = t.position + _birdVelocity * dt;
                // Keep it above the ground and the water surface.
                float floor = float.MinValue;
                // Without a zone system or a ground hit, floor stays at float.MinValue, so there
                // is no clamp and no landing.
                if (ZoneSystem.instance && ZoneSystem.instance.GetSolidHeight(next, out float ground, 1000))
                {
                    floor = Mathf.Max(ground, ZoneSystem.instance.m_waterLevel) + 0.2f;
                }
                if (next.y < floor)
                {
                    next.y = floor;
                }
                t.position = next;

                // Face along the velocity, banking into turns.
                if (_birdVelocity.sqrMagnitude > 0.25f)
                {
                    Vector3 heading = _birdVelocity.normalized;
                    float yaw = Vector3.SignedAngle(t.forward, heading, Vector3.up);
                    Vector3 right = Vector3.Cross(heading, Vector3.up);
                    // Tilts the up axis against the turn by up to 0.8 of the right vector,
                    // reaching the full amount at a 45 degree yaw difference, so the bird leans
                    // into turns.
                    Vector3 upAxis = Vector3.up - right * Mathf.Clamp(yaw / 45f, -1f, 1f) * 0.8f;
                    t.rotation = Quaternion.RotateTowards(t.rotation, Quaternion.LookRotation(heading, upAxis.normalized), 360f * dt);
                }

                // Landing needs down held, no other movement, a known floor, and a height within
                // 0.6 of that floor.
                if (_down && !moving && floor > float.MinValue && next.y - floor < 0.6f)
                {
                    landed = true;
                    zdo.Set(ZDOVars.s_landed, true);
                    _birdVelocity = Vector3.zero;
                }
            }

            // Show the landed or flying model or animation to match.
            if (bird.m_singleModel)
            {
                if (anim)
                {
                    anim.SetBool(FlyingHash, !landed);
                }
            }
            else
            {
                if (bird.m_landedModel)
                {
                    bird.m_landedModel.SetActive(landed);
                }
                if (bird.m_flyingModel)
                {
                    bird.m_flyingModel.SetActive(!landed);
                }
            }

            if (anim && !landed)
            {
                // Flaps when sprinting, climbing, or moving below half its base speed, and glides
                // otherwise.
                anim.SetBool(FlappingHash, _fast || _move.y > 0.1f || _birdVelocity.magnitude < bird.m_speed * 0.5f);
            }
        }
    }
}
