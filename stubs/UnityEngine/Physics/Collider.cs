// Stand-in for Unity's Collider (UnityEngine): the shape queries that Physics asks every collider.

namespace UnityEngine
{
    /// <summary>Subclasses give their shape through Raycast, ClosestPoint and bounds (world space);
    /// the base shape is an empty point at the transform.</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public LayerMask includeLayers { get; set; }
        public LayerMask excludeLayers { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }

        /// <summary>The point of the collider nearest to position; position itself when inside.</summary>
        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        /// <summary>Stand-in hook for the physics queries: the closest point and its distance. A collider whose
        /// ClosestPoint is a search overrides it to stop at maxDistance; finding nothing, it answers the
        /// position itself with distance = maxDistance (a lower bound).</summary>
        protected internal virtual Vector3 ClosestPoint(Vector3 position, float maxDistance, out float distance)
        {
            Vector3 q = ClosestPoint(position);
            distance = (q - position).magnitude;
            return q;
        }

        /// <summary>A filled hit at distance along the ray.</summary>
        internal RaycastHit Hit(Ray ray, float distance, Vector3 normal)
        {
            return new RaycastHit { point = ray.origin + ray.direction * distance, normal = normal.normalized, distance = distance, collider = this };
        }
    }

    /// <summary>Geometry shared by the collider kinds and Physics.</summary>
    internal static class Shapes
    {
        /// <summary>Ray against an axis-aligned box: entry and exit parameters, and the entry face normal.</summary>
        internal static bool Slab(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float enter, out float exit, out Vector3 normal)
        {
            enter = float.NegativeInfinity;
            exit = float.PositiveInfinity;
            normal = Vector3.zero;
            return Axis(o.x, d.x, min.x, max.x, Vector3.right, ref enter, ref exit, ref normal)
                && Axis(o.y, d.y, min.y, max.y, Vector3.up, ref enter, ref exit, ref normal)
                && Axis(o.z, d.z, min.z, max.z, Vector3.forward, ref enter, ref exit, ref normal);
        }

        private static bool Axis(float o, float d, float min, float max, Vector3 axis, ref float enter, ref float exit, ref Vector3 normal)
        {
            if (Mathf.Abs(d) < 1e-12f) return o >= min && o <= max;
            float a = (min - o) / d, b = (max - o) / d;
            Vector3 face = -axis;
            if (a > b)
            {
                (a, b) = (b, a);
                face = axis;
            }
            if (a > enter)
            {
                enter = a;
                normal = face;
            }
            if (b < exit) exit = b;
            return enter <= exit;
        }

        /// <summary>World bounds of a box given in some local frame: its centre carried over, and along each
        /// world axis the reach of its half-extents through the absolute matrix row.</summary>
        internal static Bounds BoxBounds(Vector3 center, Vector3 half, Matrix4x4 m)
        {
            var extents = new Vector3(
                Mathf.Abs(m.m00) * half.x + Mathf.Abs(m.m01) * half.y + Mathf.Abs(m.m02) * half.z,
                Mathf.Abs(m.m10) * half.x + Mathf.Abs(m.m11) * half.y + Mathf.Abs(m.m12) * half.z,
                Mathf.Abs(m.m20) * half.x + Mathf.Abs(m.m21) * half.y + Mathf.Abs(m.m22) * half.z);
            return new Bounds(m.MultiplyPoint3x4(center), 2f * extents);
        }

        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = Vector3.Dot(ab, ab);
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        /// <summary>Entry parameter of a ray into a sphere; false when it misses or starts inside.</summary>
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r;
            float h = b * b - cc;
            if (cc <= 0f || h < 0f) return false;
            t = -b - Mathf.Sqrt(h);
            return t >= 0f;
        }

        /// <summary>Entry parameter of a ray (unit direction) into the capsule a-b of radius r.</summary>
        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            t = float.PositiveInfinity;
            if ((OnSegment(a, b, o) - o).sqrMagnitude <= r * r) return false;
            Vector3 ba = b - a, oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float qa = baba - bard * bard, qb = baba * Vector3.Dot(oa, d) - baoa * bard;
            float qc = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba;
            float h = qb * qb - qa * qc;
            if (qa > 1e-9f && h >= 0f)
            {
                float side = (-qb - Mathf.Sqrt(h)) / qa, y = baoa + side * bard;
                if (side >= 0f && y > 0f && y < baba) t = side;
            }
            if (RaySphere(o, d, a, r, out float ta)) t = Mathf.Min(t, ta);
            if (RaySphere(o, d, b, r, out float tb)) t = Mathf.Min(t, tb);
            return t < float.PositiveInfinity;
        }

        /// <summary>World ends and radius of a capsule collider (axis 0 = x, 1 = y, 2 = z) under the transform's scale.</summary>
        internal static void Capsule(Transform t, Vector3 center, float radius, float height, int axis, out Vector3 a, out Vector3 b,
            out float r)
        {
            Vector3 s = t.lossyScale;
            s = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            float along = axis == 0 ? s.x : axis == 2 ? s.z : s.y;
            r = radius * (axis == 0 ? Mathf.Max(s.y, s.z) : axis == 2 ? Mathf.Max(s.x, s.y) : Mathf.Max(s.x, s.z));
            float half = Mathf.Max(height * 0.5f * along, r) - r;
            Vector3 dir = t.rotation * (axis == 0 ? Vector3.right : axis == 2 ? Vector3.forward : Vector3.up);
            Vector3 c = t.TransformPoint(center);
            a = c - dir * half;
            b = c + dir * half;
        }

        internal static bool CapsuleRaycast(Collider self, Vector3 a, Vector3 b, float r, Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!RayCapsule(ray.origin, ray.direction, a, b, r, out float t) || t > maxDistance) return false;
            Vector3 p = ray.origin + ray.direction * t;
            hitInfo = self.Hit(ray, t, p - OnSegment(a, b, p));
            return true;
        }

        internal static Vector3 CapsuleClosest(Vector3 a, Vector3 b, float r, Vector3 p)
        {
            Vector3 s = OnSegment(a, b, p), d = p - s;
            return d.sqrMagnitude <= r * r ? p : s + d.normalized * r;
        }

        internal static Bounds CapsuleBounds(Vector3 a, Vector3 b, float r)
        {
            var bounds = new Bounds(a, Vector3.one * (2f * r));
            bounds.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
            return bounds;
        }
    }
}
