// Stand-in for Unity's Rigidbody (UnityEngine): plain body state; no simulation runs here.
namespace UnityEngine
{
    public enum RigidbodyInterpolation
    {
        None = 0
    }

    public enum CollisionDetectionMode
    {
        Discrete = 0
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public Vector3 linearVelocity { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        /// <summary>A body at rest sleeps.</summary>
        public bool IsSleeping() => linearVelocity.sqrMagnitude < 1e-4f;
    }
}
