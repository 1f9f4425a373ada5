// Stand-in for Unity's BoxCollider, SphereCollider, CapsuleCollider and MeshCollider (UnityEngine): exact shapes in world space.
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // The world bounds, kept while no transform moved and the box kept its shape.
        private Bounds _bounds;
        private int _boundsEpoch = -1;
        private Vector3 _boundsCenter, _boundsSize;

        private Vector3 Half => new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)) * 0.5f;

        public override Bounds bounds
        {
            get
            {
                // The bounds are computed whether or not the collider or its GameObject is
                // enabled, while Unity's Collider.bounds is empty for a disabled collider or an
                // inactive object.
                if (_boundsEpoch != Transform.Epoch || !_boundsCenter.Equals(center) || !_boundsSize.Equals(size))
                {
                    _bounds = Shapes.BoxBounds(center, Half, transform.localToWorldMatrix);
                    (_boundsEpoch, _boundsCenter, _boundsSize) = (Transform.Epoch, center, size);
                }
                return _bounds;
            }
        }

        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Bounds b = bounds;
            // A ray that misses the world bounds misses the box.
            if (!Shapes.Slab(ray.origin, ray.direction, b.min, b.max, out float near, out float far, out _)
                || far < 0f || near > maxDistance) return false;
            Transform t = transform;
            // In the box's own frame a world distance along the ray keeps its parameter.
            Matrix4x4 toLocal = t.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(ray.origin);
            Vector3 d = toLocal.MultiplyVector(ray.direction);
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
