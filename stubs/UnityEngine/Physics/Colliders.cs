// Stand-in for Unity's BoxCollider, SphereCollider, CapsuleCollider and MeshCollider (UnityEngine): exact shapes in world space.
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        private Vector3 Half => new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)) * 0.5f;

        public override Bounds bounds
        {
            get
            {
                Transform t = transform;
                return Shapes.BoxBounds(center, Half, t.TransformPoint);
            }
        }

        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Transform t = transform;
            // In the box's own frame a world distance along the ray keeps its parameter.
            Vector3 o = t.InverseTransformPoint(ray.origin);
            Vector3 d = t.InverseTransformPoint(ray.origin + ray.direction) - o;
            if (!Shapes.Slab(o, d, center - Half, center + Half, out float enter, out _, out Vector3 face)
                || enter < 0f || enter > maxDistance) return false;
            hitInfo = Hit(ray, enter, t.rotation * face);
            return true;
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = t.InverseTransformPoint(position);
            return t.TransformPoint(Vector3.Min(Vector3.Max(local, center - Half), center + Half));
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private Vector3 WorldCenter => transform.TransformPoint(center);

        private float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }

        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));

        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Vector3 c = WorldCenter;
            if (!Shapes.RaySphere(ray.origin, ray.direction, c, WorldRadius, out float t) || t > maxDistance) return false;
            hitInfo = Hit(ray, t, ray.origin + ray.direction * t - c);
            return true;
        }

        public override Vector3 ClosestPoint(Vector3 position) => Shapes.CapsuleClosest(WorldCenter, WorldCenter, WorldRadius, position);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>Axis of the capsule: 0 = x, 1 = y, 2 = z.</summary>
        public int direction { get; set; } = 1;

        private void World(out Vector3 a, out Vector3 b, out float r) => Shapes.Capsule(transform, center, radius, height, direction, out a, out b, out r);

        public override Bounds bounds
        {
            get
            {
                World(out Vector3 a, out Vector3 b, out float r);
                return Shapes.CapsuleBounds(a, b, r);
            }
        }

        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            return Shapes.CapsuleRaycast(this, a, b, r, ray, out hitInfo, maxDistance);
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            return Shapes.CapsuleClosest(a, b, r, position);
        }
    }

    /// <summary>Mesh colliders carry no mesh here: kinds that need a shape (the voxel terrain) override the queries.</summary>
    public class MeshCollider : Collider
    {
    }
}
