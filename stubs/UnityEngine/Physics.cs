// Stand-in for the Unity engine's physics (not the real engine): rigidbodies integrate velocity and
// gravity each fixed step; rays hit the world-space boxes of enabled colliders by layer mask.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        /// <summary>
        /// Adds the force straight to the velocity whatever the mode, mass or kinematic state;
        /// Unity scales it by mass and time step as the ForceMode asks.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) => linearVelocity += force;

        /// <summary>
        /// angularVelocity is never applied here, unlike Unity, which also turns the body by it
        /// each step.
        /// </summary>
        internal void Integrate(float dt)
        {
            if (isKinematic)
                return;
            if (useGravity)
                linearVelocity += Physics.gravity * dt;
            transform.position += linearVelocity * dt;
        }
    }

    // A box collider: center and size in local space, axis-aligned in the world.
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public Bounds bounds => new Bounds(transform.TransformPoint(center), Abs(Vector3.Scale(size, transform.lossyScale)));

        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>
        /// Fixed here; in Unity Physics.gravity can be set, with this value as its default.
        /// </summary>
        public static Vector3 gravity => new Vector3(0f, -9.81f, 0f);

        public static void SyncTransforms()
        {
        }

        /// <summary>
        /// The triggers argument is ignored, so every enabled collider can be hit whatever
        /// QueryTriggerInteraction says.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float distance, int mask,
            QueryTriggerInteraction triggers)
        {
            hit = default;
            bool found = false;
            foreach (var h in RaycastAll(origin, direction, distance, mask, triggers))
            {
                if (!found || h.distance < hit.distance)
                    hit = h;
                found = true;
            }
            return found;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float distance, int mask,
            QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            foreach (var go in Engine.Objects.ToArray())
            {
                if (!go.activeInHierarchy || (mask & (1 << go.layer)) == 0)
                    continue;
                foreach (var c in go.components)
                    if (c is Collider collider && collider.enabled && Intersect(origin, dir, collider.bounds, out float t) && t <= distance)
                        hits.Add(new RaycastHit { collider = collider, point = origin + dir * t, distance = t });
            }
            return hits.ToArray();
        }

        // Slab test; a ray starting inside a box does not hit it.
        private static bool Intersect(Vector3 origin, Vector3 dir, Bounds box, out float t)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z };
            float[] lo = { box.min.x, box.min.y, box.min.z }, hi = { box.max.x, box.max.y, box.max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i])
                    {
                        t = 0f;
                        return false;
                    }
                    continue;
                }
                float a = (lo[i] - o[i]) / d[i], b = (hi[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(a, b));
                far = Math.Min(far, Math.Max(a, b));
            }
            t = near;
            return near <= far && near >= 0f;
        }
    }

    public struct LayerMask
    {
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece",
            "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost",
            "hitbox", "character_noenv", "vehicle", "Default_small", "character_net"
        };

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (var n in names)
            {
                int i = NameToLayer(n);
                if (i >= 0)
                    mask |= 1 << i;
            }
            return mask;
        }

        public static int NameToLayer(string name) => Array.IndexOf(Names, name);

        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    }
}
