// Stand-in for Unity's PhysicsModule: Collider is a box (center/size, scaled and placed by its Transform, axis
// aligned); Physics.Raycast and CheckSphere test the enabled colliders of active objects on the masked layers.
// LayerMask names the built-in layers and gives later names the next free layer.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    public class Collider : Component
    {
        bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // The world box: the local box moved by the Transform's position and scaled by its lossy scale.
        public Bounds bounds
        {
            get
            {
                var s = transform.lossyScale;
                var scaled = Vector3.Scale(size, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
                return new Bounds(transform.TransformPoint(center), scaled);
            }
        }

        internal Vector3 ClosestPoint(Vector3 p)
        {
            var b = bounds;
            return new Vector3(Mathf.Clamp(p.x, b.min.x, b.max.x), Mathf.Clamp(p.y, b.min.y, b.max.y), Mathf.Clamp(p.z, b.min.z, b.max.z));
        }
    }

    public class BoxCollider : Collider { }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public struct LayerMask
    {
        static readonly List<string> s_names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public int value;

        // The layer of that name; a name not met before takes the next free layer from 8 on.
        internal static int NameToLayer(string layerName)
        {
            lock (s_names)
            {
                // A name that is not yet known gets a new layer in this stub, and -1 once 32
                // layers exist. Unity's NameToLayer gives -1 for any name that is not defined.
                int i = s_names.IndexOf(layerName);
                if (i >= 0 && layerName.Length > 0) return i;
                if (s_names.Count < 8) s_names.AddRange(new[] { "", "" });
                if (s_names.Count >= 32) return -1;
                s_names.Add(layerName);
                return s_names.Count - 1;
            }
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            // An unknown name therefore adds a bit here. For example, a first unknown name pads
            // the list to 8 entries and takes layer 8, which sets 256. Unity's GetMask leaves out
            // names that are not layers.
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public static class Physics
    {
        // Colliders have no trigger flag here, so the trigger choice changes nothing.
        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers)
        {
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0) yield return c;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
                if (Vector3.Distance(c.ClosestPoint(position), position) <= radius) return true;
            return false;
        }

        // The nearest box the ray enters within maxDistance (slab test).
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
                                   QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            var dir = direction.normalized;
            float best = maxDistance;
            bool found = false;
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
            {
                var b = c.bounds;
                // Because tMin starts at 0, a ray whose origin lies inside a box hits it at
                // distance 0 with a zero normal. Unity's Raycast does not detect colliders that
                // contain the origin.
                float tMin = 0f, tMax = best;
                Vector3 normal = Vector3.zero;
                bool miss = false;
                for (int axis = 0; axis < 3 && !miss; axis++)
                {
                    float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                    float d = axis == 0 ? dir.x : axis == 1 ? dir.y : dir.z;
                    float lo = axis == 0 ? b.min.x : axis == 1 ? b.min.y : b.min.z;
                    float hi = axis == 0 ? b.max.x : axis == 1 ? b.max.y : b.max.z;
                    if (Math.Abs(d) < 1e-8f) { miss = o < lo || o > hi; continue; }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    float sign = -1f;
                    if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                    if (t1 > tMin)
                    {
                        tMin = t1;
                        normal = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
                    }
                    tMax = Math.Min(tMax, t2);
                    miss = tMin > tMax;
                }
                if (miss || tMin > best) continue;
                best = tMin;
                found = true;
                hitInfo = new RaycastHit { point = origin + dir * tMin, normal = normal, distance = tMin, collider = c };
            }
            return found;
        }
    }
}
