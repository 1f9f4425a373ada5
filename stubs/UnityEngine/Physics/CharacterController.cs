// Stand-in for Unity's CharacterController (UnityEngine): an upright capsule that Move slides along the scene's solid colliders.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4
    }

    public class CharacterController : Collider
    {
        // Contacts this close still count for the flags (and so for isGrounded).
        private const float Skin = 0.02f;

        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool isGrounded { get; private set; }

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

        /// <summary>Moves in steps of half the radius; after each step the capsule is pushed out of the
        /// solid colliders it overlaps, which makes it slide along walls and stand on the ground.</summary>
        public CollisionFlags Move(Vector3 motion)
        {
            World(out _, out _, out float r);
            r = Mathf.Max(r, 0.01f);
            var near = new List<Collider>();
            Bounds reach = bounds;
            reach.Encapsulate(new Bounds(reach.center + motion, reach.size));
            reach.Expand(2f * r);
            foreach (Collider c in Physics.All())
            {
                if (c == null || c == this || !c.enabled || c.isTrigger || !c.gameObject.activeInHierarchy) continue;
                if (c.transform.IsChildOf(transform) || !Physics.Collide(this, c) || !reach.Intersects(c.bounds)) continue;
                near.Add(c);
            }

            var flags = CollisionFlags.None;
            int steps = Mathf.Max(1, Mathf.CeilToInt(motion.magnitude / (0.5f * r)));
            for (int i = 0; i < steps; i++)
            {
                transform.position += motion / steps;
                for (int pass = 0; pass < 3; pass++)
                {
                    foreach (Collider c in near) flags |= PushOut(c);
                }
            }
            isGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }

        private CollisionFlags PushOut(Collider c)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            // Nearest pair between the capsule's axis and the collider.
            Vector3 s = (a + b) * 0.5f, q = s;
            for (int i = 0; i < 8; i++)
            {
                q = c.ClosestPoint(s);
                s = Shapes.OnSegment(a, b, q);
            }
            q = c.ClosestPoint(s);
            Vector3 away = s - q;
            float d = away.magnitude;
            // d == 0: the axis itself is inside the collider and there is no direction to push.
            if (d < 1e-6f || d >= r + Skin) return CollisionFlags.None;
            Vector3 n = away / d;
            if (d < r) transform.position += n * (r - d);
            return n.y > 0.7f ? CollisionFlags.Below : n.y < -0.7f ? CollisionFlags.Above : CollisionFlags.Sides;
        }
    }
}
