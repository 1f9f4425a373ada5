// Stand-in for Unity's Physics scene queries (UnityEngine): answered from the enabled colliders of the scene.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public struct QueryParameters
    {
        public int layerMask;
        public bool hitMultipleFaces;
        public QueryTriggerInteraction hitTriggers;
        public bool hitBackfaces;

        public QueryParameters(int layerMask, bool hitMultipleFaces, QueryTriggerInteraction hitTriggers, bool hitBackfaces)
        {
            this.layerMask = layerMask;
            this.hitMultipleFaces = hitMultipleFaces;
            this.hitTriggers = hitTriggers;
            this.hitBackfaces = hitBackfaces;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        public static bool queriesHitTriggers { get; set; } = true;

        private static readonly bool[,] IgnoredLayers = new bool[32, 32];
        private static readonly HashSet<(int, int)> IgnoredPairs = new HashSet<(int, int)>();

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            IgnoredLayers[layer1, layer2] = ignore;
            IgnoredLayers[layer2, layer1] = ignore;
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => IgnoredLayers[layer1, layer2];

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            var key = Pair(collider1, collider2);
            // The pair is only stored and nothing here reads it, while in Unity it stops contacts
            // between the two colliders.
            if (ignore) IgnoredPairs.Add(key);
            else IgnoredPairs.Remove(key);
        }

        private static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }


        // ---- raycasts and sweeps

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Nearest(Sweep(All(), origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return Sweep(All(), origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Copy(Sweep(All(), origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Copy(Sweep(All(), point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        private static Collider[] _all = new Collider[0];
        private static int _allVersion = -1;
        private static readonly List<RaycastHit> Found = new List<RaycastHit>();

        /// <summary>Every live collider, inactive ones too (the queries skip them); gathered again only when an
        /// object was born or died since.</summary>
        internal static Collider[] All()
        {
            if (_allVersion != Object.LiveVersion)
            {
                _all = Object.FindObjectsByType<Collider>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                _allVersion = Object.LiveVersion;
            }
            return _all;
        }

        private static bool Accepts(Collider c, int layerMask, QueryTriggerInteraction triggers)
        {
            if (c == null || !c.enabled) return false;
            if (c.isTrigger && triggers != QueryTriggerInteraction.Collide
                && (triggers != QueryTriggerInteraction.UseGlobal || !queriesHitTriggers)) return false;
            GameObject go = c.gameObject;
            return (layerMask & (1 << go.layer)) != 0 && go.activeInHierarchy;
        }

        /// <summary>Every accepted collider hit by the ray (radius 0, through Collider.Raycast) or by the capsule
        /// from point1 to point2 swept along direction; unsorted, as Unity's multi-hit queries. The list is
        /// reused by the next query.</summary>
        internal static List<RaycastHit> Sweep(Collider[] all, Vector3 point1, Vector3 point2, float radius, Vector3 direction,
            float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = Found;
            hits.Clear();
            float length = direction.magnitude;
            if (length < 1e-6f) return hits;
            direction /= length;
            foreach (Collider c in all)
            {
                if (!Accepts(c, layerMask, triggers)) continue;
                RaycastHit hit;
                bool got = radius > 0f
                    ? CapsuleSweep(c, point1, point2, radius, direction, maxDistance, out hit)
                    : c.Raycast(new Ray(point1, direction), out hit, maxDistance);
                if (!got) continue;
                hit.collider = c;
                hits.Add(hit);
            }
            return hits;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit nearest)
        {
            nearest = default;
            foreach (RaycastHit h in hits)
            {
                if (nearest.collider == null || h.distance < nearest.distance) nearest = h;
            }
            return nearest.collider != null;
        }

        private static int Copy<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            found.CopyTo(0, results, 0, n);
            return n;
        }

        /// <summary>The capsule sweep as spheres along its axis, at most one radius apart.</summary>
        private static bool CapsuleSweep(Collider c, Vector3 point1, Vector3 point2, float radius, Vector3 direction,
            float maxDistance, out RaycastHit best)
        {
            best = default;
            bool any = false;
            Bounds bounds = c.bounds;
            // The sweep is a chain of spheres, so it reaches less far than a true capsule between
            // them. For a segment 1.5 long with radius 0.5, n is 3 and the centres sit 0.5 apart.
            // Halfway between two of them the chain covers only about 0.43 out from the axis,
            // where Unity's exact capsule cast covers the full 0.5.
            int n = Mathf.CeilToInt((point2 - point1).magnitude / radius);
            for (int i = 0; i <= n; i++)
            {
                Vector3 origin = n == 0 ? point1 : Vector3.Lerp(point1, point2, (float)i / n);
                if (SphereSweep(c, bounds, origin, radius, direction, maxDistance, out RaycastHit hit) && (!any || hit.distance < best.distance))
                {
                    best = hit;
                    any = true;
                }
            }
            return any;
        }

        /// <summary>Sphere tracing with the collider's ClosestPoint: steps by the free distance until the
        /// sphere touches. A sphere that already touches at the start hits at distance 0.</summary>
        private static bool SphereSweep(Collider c, Bounds b, Vector3 origin, float radius, Vector3 direction, float maxDistance,
            out RaycastHit hit)
        {
            hit = default;
            if (!Shapes.Slab(origin, direction, b.min - Vector3.one * radius, b.max + Vector3.one * radius,
                out float enter, out float exit, out _)) return false;
            float t = Mathf.Max(enter, 0f), end = Mathf.Min(exit, maxDistance);
            float probe = radius + Mathf.Max(radius, 0.5f);
            // After 1024 steps the trace gives up and reports no hit, even where the sphere might
            // still reach the collider, while Unity's cast is exact.
            for (int i = 0; i < 1024 && t <= end; i++)
            {
                Vector3 p = origin + direction * t;
                Vector3 q = c.ClosestPoint(p, probe, out float d);
                if (d <= radius + 1e-4f)
                {
                    // A sphere that touches at the start gets distance 0, the closest point, and a
                    // normal pointing away from that point unless the distance is nearly zero.
                    // Unity's multi-hit casts report such a start with distance 0, a zero point
                    // and a normal opposite the sweep direction.
                    hit.point = q;
                    hit.normal = d > 1e-6f ? (p - q) / d : -direction;
                    hit.distance = t;
                    return true;
                }
                t += Mathf.Max(d - radius, 1e-3f);
            }
            return false;
        }

        // ---- overlaps

        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            return SphereOverlap(position, radius, ~0, QueryTriggerInteraction.UseGlobal).ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return Copy(SphereOverlap(position, radius, layerMask, queryTriggerInteraction), results);
        }

        private static List<Collider> SphereOverlap(Vector3 position, float radius, int layerMask, QueryTriggerInteraction triggers)
        {
            var area = new Bounds(position, Vector3.one * (2f * radius));
            return Overlap(area, position, p => position, radius, layerMask, triggers);
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var area = new Bounds((point0 + point1) * 0.5f, Vector3.zero);
            area.Encapsulate(new Bounds(point0, Vector3.one * (2f * radius)));
            area.Encapsulate(new Bounds(point1, Vector3.one * (2f * radius)));
            return Copy(Overlap(area, (point0 + point1) * 0.5f, p => Shapes.OnSegment(point0, point1, p), radius, layerMask,
                queryTriggerInteraction), results);
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Quaternion inverse = Quaternion.Inverse(orientation);
            Bounds area = Shapes.BoxBounds(Vector3.zero, halfExtents, Matrix4x4.TRS(center, orientation, Vector3.one));
            Vector3 OnBox(Vector3 p) => center + orientation * Vector3.Min(Vector3.Max(inverse * (p - center), -halfExtents), halfExtents);
            return Copy(Overlap(area, center, OnBox, 0f, layerMask, queryTriggerInteraction), results);
        }

        /// <summary>Accepted colliders within radius of a convex shape given by its closest-point function:
        /// alternating closest points between the shape and the collider find their nearest pair.</summary>
        private static List<Collider> Overlap(Bounds area, Vector3 start, Func<Vector3, Vector3> onShape, float radius,
            int layerMask, QueryTriggerInteraction triggers)
        {
            var found = new List<Collider>();
            foreach (Collider c in All())
            {
                if (!Accepts(c, layerMask, triggers)) continue;
                Bounds b = c.bounds;
                if (b.min.x > area.max.x || b.max.x < area.min.x || b.min.y > area.max.y || b.max.y < area.min.y
                    || b.min.z > area.max.z || b.max.z < area.min.z) continue;
                // Any point of the shape is within the area's diagonal of another.
                float reach = radius + area.size.magnitude;
                Vector3 s = start;
                // The 16 alternations only approach the nearest pair, so a collider near the
                // shape's edge can be counted or missed here, where Unity tests overlap exactly.
                // The 1e-3 slack also admits colliders up to 0.001 beyond the radius.
                for (int i = 0; i < 16; i++)
                {
                    Vector3 next = onShape(c.ClosestPoint(s, reach, out _));
                    if ((next - s).sqrMagnitude < 1e-10f) break;
                    s = next;
                }
                c.ClosestPoint(s, reach, out float d);
                if (d <= radius + 1e-3f) found.Add(c);
            }
            return found;
        }
    }
}
