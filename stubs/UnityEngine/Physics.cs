// Stand-in for the Unity engine's physics queries: Unity is not rebuilt; only what the SDK and its
// example host call. Rays really hit box colliders (oriented, scaled boxes); there is no simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Collider collider { get; internal set; }

        public float distance { get; internal set; }

        public Vector3 point { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; } = true;

        /// <summary>Distance along the (normalised) ray to where it enters the collider, or -1.</summary>
        internal virtual float Intersect(Vector3 origin, Vector3 direction) { return -1f; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; }

        public Vector3 size { get; set; } = Vector3.one;

        // The ray goes into the object's local space (full transform, scale included); an affine map
        // keeps the ray parameter, so the slab test's t is the world distance. A ray that starts
        // inside the box does not hit it, as in Unity.
        internal override float Intersect(Vector3 origin, Vector3 direction)
        {
            Transform t = transform;
            Vector3 o = t.InverseTransformPoint(origin);
            Vector3 d = t.InverseTransformPoint(origin + direction) - o;
            Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            if (!Slab(o.x, d.x, min.x, max.x, ref tMin, ref tMax)) return -1f;
            if (!Slab(o.y, d.y, min.y, max.y, ref tMin, ref tMax)) return -1f;
            if (!Slab(o.z, d.z, min.z, max.z, ref tMin, ref tMax)) return -1f;
            return tMin >= 0f && tMin <= tMax ? tMin : -1f;
        }

        private static bool Slab(float o, float d, float min, float max, ref float tMin, ref float tMax)
        {
            if (Math.Abs(d) < 1E-12f) return o >= min && o <= max;
            float t1 = (min - o) / d, t2 = (max - o) / d;
            if (t1 > t2) (t1, t2) = (t2, t1);
            tMin = Math.Max(tMin, t1);
            tMax = Math.Min(tMax, t2);
            return tMin <= tMax;
        }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            List<RaycastHit> hits = Cast(ray.origin, ray.direction, maxDistance, layerMask);
            hitInfo = hits.Count > 0 ? hits[0] : default(RaycastHit);
            return hits.Count > 0;
        }

        /// <summary>Fills up to results.Length hits, nearest first; returns how many.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return hits;
            foreach (Component c in Engine.Components)
            {
                if (!(c is Collider col) || !col.enabled || !Engine.IsLive(col)) continue;
                GameObject go = col.gameObject;
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                float distance = col.Intersect(origin, dir);
                if (distance < 0f || distance > maxDistance) continue;
                hits.Add(new RaycastHit { collider = col, distance = distance, point = origin + dir * distance });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
    }
}
