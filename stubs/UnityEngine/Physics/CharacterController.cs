// Stand-in for Unity's CharacterController (UnityEngine): an upright capsule collider.
namespace UnityEngine
{
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        private void World(out Vector3 a, out Vector3 b, out float r) => Shapes.Capsule(transform, center, radius, height, 1, out a, out b, out r);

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
}
