// Stand-in for the Digger terrain's chunk mesh colliders: one collider over the whole voxel grid.
using System;
using Digger.Modules.Core.Sources;
using UnityEngine;

namespace Digger.Core
{
    /// <summary>
    /// A mesh collider, as the chunks' are. Each rock voxel is a cube of one voxel size centred on the
    /// voxel. Rays walk the grid cell by cell and hit the first rock cube they enter; like a one-sided
    /// mesh, a ray that starts inside rock passes through it until it is back in air.
    /// </summary>
    public class VoxelTerrainCollider : MeshCollider
    {
        public DiggerSystem Digger;

        public override Bounds bounds
        {
            get
            {
                if (Digger == null) return default;
                var half = Digger.HeightmapScale * 0.5f;
                var b = new Bounds();
                b.SetMinMax(Digger.WorldOf(Digger.GridMin.x, Digger.GridMin.y, Digger.GridMin.z) - half,
                            Digger.WorldOf(Digger.GridMax.x, Digger.GridMax.y, Digger.GridMax.z) + half);
                return b;
            }
        }

        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (Digger == null) return false;
            var box = bounds;
            var dir = ray.direction.normalized;
            var o = ray.origin;
            // Clip the ray to the grid box.
            float t = 0f, tEnd = maxDistance;
            int axis = -1;
            for (int a = 0; a < 3; a++)
            {
                if (Mathf.Abs(dir[a]) < 1e-9f)
                {
                    if (o[a] < box.min[a] || o[a] > box.max[a]) return false;
                    continue;
                }
                float t0 = (box.min[a] - o[a]) / dir[a], t1 = (box.max[a] - o[a]) / dir[a];
                if (t0 > t1) (t0, t1) = (t1, t0);
                if (t0 > t) { t = t0; axis = a; }
                tEnd = Mathf.Min(tEnd, t1);
            }
            if (t > tEnd) return false;

            var scale = Digger.HeightmapScale;
            var start = Digger.VoxelOf(o + dir * t);
            Span<int> cell = stackalloc int[3] { start.x, start.y, start.z };
            Span<int> step = stackalloc int[3];
            Span<float> next = stackalloc float[3];
            Span<float> delta = stackalloc float[3];
            var origin = Digger.transform.position;
            for (int a = 0; a < 3; a++)
            {
                step[a] = dir[a] > 0f ? 1 : -1;
                delta[a] = Mathf.Abs(dir[a]) < 1e-9f ? float.PositiveInfinity : scale[a] / Mathf.Abs(dir[a]);
                // The boundary of the current cell the ray crosses next.
                float face = origin[a] + (cell[a] + step[a] * 0.5f) * scale[a];
                next[a] = Mathf.Abs(dir[a]) < 1e-9f ? float.PositiveInfinity : (face - o[a]) / dir[a];
            }

            bool inRock = t <= 0f && Digger.IsSolid(cell[0], cell[1], cell[2]);
            while (true)
            {
                bool solid = Digger.IsSolid(cell[0], cell[1], cell[2]);
                if (solid && !inRock)
                {
                    var normal = Vector3.zero;
                    if (axis >= 0) normal[axis] = -step[axis];
                    else normal = -dir;
                    hitInfo.point = o + dir * t;
                    hitInfo.normal = normal;
                    hitInfo.distance = t;
                    return true;
                }
                if (!solid) inRock = false;
                axis = next[0] < next[1] ? (next[0] < next[2] ? 0 : 2) : (next[1] < next[2] ? 1 : 2);
                t = next[axis];
                if (t > tEnd) return false;
                cell[axis] += step[axis];
                next[axis] += delta[axis];
            }
        }

        /// <summary>The nearest point of rock; the point itself when it is inside rock.</summary>
        public override Vector3 ClosestPoint(Vector3 position) => ClosestPoint(position, float.MaxValue, out _);

        /// <summary>Searches shells of voxels only as far as maxDistance.</summary>
        protected override Vector3 ClosestPoint(Vector3 position, float maxDistance, out float distance)
        {
            distance = 0f;
            if (Digger == null) return position;
            var box = bounds;
            var q = box.ClosestPoint(position);
            var c = Digger.VoxelOf(q);
            if (q == position && Digger.IsSolid(c.x, c.y, c.z)) return position;
            var half = Digger.HeightmapScale * 0.5f;
            float cell = Mathf.Min(half.x, Mathf.Min(half.y, half.z)) * 2f;
            float outside = (position - q).sqrMagnitude;
            var size = Digger.GridMax - Digger.GridMin;
            int maxR = Mathf.Max(size.x, Mathf.Max(size.y, size.z)) + 1;
            if (maxDistance < float.MaxValue) maxR = Mathf.Min(maxR, Mathf.CeilToInt(maxDistance / cell) + 1);
            var best = maxDistance < float.MaxValue ? position : box.ClosestPoint(position);
            float bestDist = float.MaxValue;
            var origin = Digger.transform.position;
            var scale = Digger.HeightmapScale;
            // Shells of growing radius around the voxel; any voxel r shells out is at least (r - 1) cells from q.
            for (int r = 0; r <= maxR; r++)
            {
                float near = Mathf.Max(0, r - 1) * cell;
                if (outside + near * near >= bestDist) break;
                for (int x = c.x - r; x <= c.x + r; x++)
                    for (int y = c.y - r; y <= c.y + r; y++)
                        for (int z = c.z - r; z <= c.z + r; z += (Math.Abs(x - c.x) == r || Math.Abs(y - c.y) == r) ? 1 : 2 * r)
                        {
                            if (!Digger.IsSolid(x, y, z)) continue;
                            float wx = origin.x + x * scale.x, wy = origin.y + y * scale.y, wz = origin.z + z * scale.z;
                            var p = new Vector3(Mathf.Clamp(position.x, wx - half.x, wx + half.x),
                                                Mathf.Clamp(position.y, wy - half.y, wy + half.y),
                                                Mathf.Clamp(position.z, wz - half.z, wz + half.z));
                            float d = (p - position).sqrMagnitude;
                            if (d < bestDist)
                            {
                                bestDist = d;
                                best = p;
                            }
                        }
            }
            distance = bestDist < float.MaxValue ? Mathf.Sqrt(bestDist) : maxDistance;
            return best;
        }
    }
}
