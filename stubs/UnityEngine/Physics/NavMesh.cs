// Stand-in for Unity's navigation mesh (UnityEngine.AI): the walkable ground is the flat rectangles the host adds.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete = 0,
        PathPartial = 1,
        PathInvalid = 2
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    /// <summary>Stand-in data: a flat walkable rectangle at height area.center.y over area's x/z extent.</summary>
    public class NavMeshData
    {
        internal readonly Bounds area;

        public NavMeshData(Bounds area)
        {
            this.area = area;
        }

        internal Vector3 Project(Vector3 p)
        {
            return new Vector3(Mathf.Clamp(p.x, area.min.x, area.max.x), area.center.y, Mathf.Clamp(p.z, area.min.z, area.max.z));
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // How far a path end may lie from the walkable ground and still be on it.
        private const float Across = 0.25f, Upright = 2f;

        private static readonly List<NavMeshData> Data = new List<NavMeshData>();

        public static void AddNavMeshData(NavMeshData data) => Data.Add(data);

        public static void RemoveAllNavMeshData() => Data.Clear();

        /// <summary>The nearest walkable point within maxDistance.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.PositiveInfinity;
            foreach (NavMeshData d in Data)
            {
                Vector3 p = d.Project(sourcePosition);
                float dist = (p - sourcePosition).magnitude;
                if (dist <= maxDistance && dist < best)
                {
                    best = dist;
                    hit.position = p;
                }
            }
            return best < float.PositiveInfinity;
        }

        /// <summary>A straight path: complete when the straight line stays on walkable ground, partial up to
        /// where it leaves it, invalid (false) when the source is off the ground.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new Vector3[0];
            path.status = NavMeshPathStatus.PathInvalid;
            if (!Locate(sourcePosition, out Vector3 from)) return false;
            Vector3 last = from;
            Vector3 flat = targetPosition - sourcePosition;
            flat.y = 0f;
            int steps = Mathf.Max(1, Mathf.CeilToInt(flat.magnitude / Across));
            bool reached = true;
            for (int i = 1; i <= steps; i++)
            {
                if (!Locate(Vector3.Lerp(sourcePosition, targetPosition, (float)i / steps), out Vector3 on))
                {
                    reached = false;
                    break;
                }
                last = on;
            }
            path.corners = new[] { from, last };
            path.status = reached ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        private static bool Locate(Vector3 p, out Vector3 on)
        {
            on = p;
            float best = float.PositiveInfinity;
            foreach (NavMeshData d in Data)
            {
                Vector3 q = d.Project(p);
                float across = new Vector2(q.x - p.x, q.z - p.z).magnitude, up = Mathf.Abs(q.y - p.y);
                if (across <= Across && up <= Upright && up < best)
                {
                    best = up;
                    on = q;
                }
            }
            return best < float.PositiveInfinity;
        }
    }
}
