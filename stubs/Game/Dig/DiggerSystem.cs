// Stand-in for the Digger voxel terrain asset (Digger.Modules.Core.Sources): a voxel grid in chunks that digging carves.
using System.Collections.Generic;
using Digger.Core;
using UnityEngine;

namespace Digger.Modules.Core.Sources
{
    public record struct Vector3i(int x, int y, int z);

    public struct Voxel
    {
        // Signed distance in metres, within one voxel height: below zero inside rock, above zero in air.
        public float Value;
        public uint FirstTextureIndex;
        public uint SecondTextureIndex;
        // 0 = only the first texture, 1 = only the second.
        public float NormalizedTextureLerp;
        public bool IsIndestructible;

        public bool IsInside => Value < 0f;

        // The highest value digging may raise this voxel to.
        public float GetMaxValue(float voxelHeight) => IsIndestructible ? Value : voxelHeight;
    }

    public class VoxelChunk
    {
        public Voxel[] VoxelArray;
        public int SizeVox;

        public bool IsLoaded => VoxelArray != null;
    }

    public class Chunk
    {
        public VoxelChunk VoxelChunk;
        // Grid coordinates of the chunk's first voxel.
        public Vector3i VoxelPosition;
        private readonly DiggerSystem _digger;

        public Chunk(DiggerSystem digger, Vector3i voxelPosition)
        {
            _digger = digger;
            VoxelPosition = voxelPosition;
        }

        // The voxel data is made on first use, all air.
        public void LazyLoad()
        {
            if (VoxelChunk != null && VoxelChunk.IsLoaded) return;
            int s = _digger.SizeOfMesh;
            var array = new Voxel[s * s * s];
            for (int i = 0; i < array.Length; i++) array[i].Value = _digger.HeightmapScale.y;
            VoxelChunk = new VoxelChunk { VoxelArray = array, SizeVox = s };
        }
    }

    // Marks the terrain's collider object.
    public class ChunkObject : MonoBehaviour
    {
    }

    /// <summary>
    /// The voxel grid. Voxel (x, y, z) sits at transform.position + (x, y, z) * HeightmapScale (the
    /// transform is only moved, never rotated or scaled); chunk (cx, cy, cz) holds the SizeOfMesh³
    /// voxels from (cx, cy, cz) * SizeOfMesh, x-major.
    /// </summary>
    public class DiggerSystem : MonoBehaviour
    {
        public Dictionary<Vector3i, Chunk> chunks = new Dictionary<Vector3i, Chunk>();
        private Chunk _lastChunk;
        private int _lastX, _lastY, _lastZ, _lastCount;
        // Size of a voxel along each axis.
        public Vector3 HeightmapScale = Vector3.one;
        public int SizeOfMesh = 16;
        // Voxel range the grid covers (inclusive).
        public Vector3Int GridMin, GridMax;

        /// <summary>
        /// Host setup: a block of rock filling <paramref name="rock"/> (world bounds) with voxels of
        /// <paramref name="voxelSize"/> m painted <paramref name="rockTexture"/>, air inside each of
        /// <paramref name="airPockets"/>, the rock inside each ore box painted with its texture, and
        /// one voxel of air around. Adds the terrain collider on a child object of the same layer.
        /// </summary>
        public VoxelTerrainCollider Build(Bounds rock, float voxelSize, int rockTexture,
                                          IList<Bounds> airPockets, IList<(Bounds box, int texture)> ores)
        {
            chunks.Clear();
            _lastChunk = null;
            HeightmapScale = new Vector3(voxelSize, voxelSize, voxelSize);
            GridMin = VoxelOf(rock.min) - new Vector3Int(1, 1, 1);
            GridMax = VoxelOf(rock.max) + new Vector3Int(1, 1, 1);
            int s = SizeOfMesh;
            for (int cx = FloorDiv(GridMin.x, s); cx <= FloorDiv(GridMax.x, s); cx++)
                for (int cy = FloorDiv(GridMin.y, s); cy <= FloorDiv(GridMax.y, s); cy++)
                    for (int cz = FloorDiv(GridMin.z, s); cz <= FloorDiv(GridMax.z, s); cz++)
                        chunks[new Vector3i(cx, cy, cz)] = new Chunk(this, new Vector3i(cx * s, cy * s, cz * s));
            // Each box as the voxels it holds along each axis (its Contains test on the voxel positions).
            var solidBox = Voxels(rock);
            var pockets = new List<bool[][]>();
            if (airPockets != null)
                foreach (var pocket in airPockets) pockets.Add(Voxels(pocket));
            var veins = new List<(bool[][] box, int texture)>();
            if (ores != null)
                foreach (var ore in ores) veins.Add((Voxels(ore.box), ore.texture));
            for (int x = GridMin.x; x <= GridMax.x; x++)
                for (int y = GridMin.y; y <= GridMax.y; y++)
                    for (int z = GridMin.z; z <= GridMax.z; z++)
                    {
                        int ix = x - GridMin.x, iy = y - GridMin.y, iz = z - GridMin.z;
                        bool solid = In(solidBox, ix, iy, iz);
                        foreach (var pocket in pockets)
                            if (In(pocket, ix, iy, iz)) solid = false;
                        int texture = rockTexture;
                        foreach (var vein in veins)
                            if (In(vein.box, ix, iy, iz)) texture = vein.texture;
                        TryGet(x, y, z, out var array, out int i);
                        array[i].Value = solid ? -voxelSize : voxelSize;
                        array[i].FirstTextureIndex = array[i].SecondTextureIndex = (uint)texture;
                    }

            var go = new GameObject("ChunkObject");
            go.layer = gameObject.layer;
            go.transform.SetParent(transform, false);
            go.AddComponent<ChunkObject>();
            var collider = go.AddComponent<VoxelTerrainCollider>();
            collider.Digger = this;
            return collider;
        }

        /// <summary>
        /// Carves rock around <paramref name="center"/>: a sphere of radius size.x, or a box of
        /// half-extents size with rounded edges. A voxel at depth d inside the brush is raised to
        /// opacity·d − voxel height (so air begins one voxel/opacity inside the brush's edge), never
        /// above its GetMaxValue unless <paramref name="ignoreIndestructible"/>.
        /// </summary>
        public void Carve(Vector3 center, Vector3 size, bool sphere, float opacity, bool ignoreIndestructible)
        {
            float h = HeightmapScale.y;
            var reach = sphere ? new Vector3(size.x, size.x, size.x) : size;
            var lo = VoxelOf(center - reach);
            var hi = VoxelOf(center + reach);
            float round = Mathf.Min(size.x, Mathf.Min(size.y, size.z)) * 0.25f;
            for (int x = lo.x; x <= hi.x; x++)
                for (int y = lo.y; y <= hi.y; y++)
                    for (int z = lo.z; z <= hi.z; z++)
                    {
                        var d = WorldOf(x, y, z) - center;
                        float depth;
                        if (sphere)
                        {
                            depth = size.x - d.magnitude;
                        }
                        else
                        {
                            // Signed distance to a box rounded by 'round', negated.
                            var q = new Vector3(Mathf.Abs(d.x) - size.x + round, Mathf.Abs(d.y) - size.y + round,
                                                Mathf.Abs(d.z) - size.z + round);
                            var outside = new Vector3(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f), Mathf.Max(q.z, 0f));
                            depth = round - outside.magnitude - Mathf.Min(Mathf.Max(q.x, Mathf.Max(q.y, q.z)), 0f);
                        }
                        if (depth <= 0f || !TryGet(x, y, z, out var array, out int i)) continue;
                        float max = ignoreIndestructible ? h : array[i].GetMaxValue(h);
                        float target = Mathf.Min(opacity * depth - h, max);
                        if (target > array[i].Value) array[i].Value = target;
                    }
        }

        /// <summary>The texture of the rock voxel nearest to a world point (within one voxel), -1 if none.</summary>
        public int TextureAt(Vector3 world)
        {
            var c = VoxelOf(world);
            int best = -1;
            float bestDist = float.MaxValue;
            for (int a = -1; a <= 1; a++)
                for (int b = -1; b <= 1; b++)
                    for (int e = -1; e <= 1; e++)
                    {
                        float dist = (WorldOf(c.x + a, c.y + b, c.z + e) - world).sqrMagnitude;
                        if (dist >= bestDist || !TryGet(c.x + a, c.y + b, c.z + e, out var array, out int i)) continue;
                        var v = array[i];
                        if (!v.IsInside) continue;
                        bestDist = dist;
                        best = (int)(v.NormalizedTextureLerp < 0.5f ? v.FirstTextureIndex : v.SecondTextureIndex);
                    }
            return best;
        }

        public bool IsSolid(int x, int y, int z) => TryGet(x, y, z, out var array, out int i) && array[i].IsInside;

        public Vector3 WorldOf(int x, int y, int z)
        {
            return transform.position + new Vector3(x * HeightmapScale.x, y * HeightmapScale.y, z * HeightmapScale.z);
        }

        // The voxel nearest to a world point.
        public Vector3Int VoxelOf(Vector3 world)
        {
            var l = world - transform.position;
            return new Vector3Int(Mathf.RoundToInt(l.x / HeightmapScale.x), Mathf.RoundToInt(l.y / HeightmapScale.y),
                                  Mathf.RoundToInt(l.z / HeightmapScale.z));
        }

        // The array and index of a voxel; false when no chunk holds it (air). The last chunk found is
        // kept while the chunk table keeps its size, as neighbouring voxels are mostly asked in a row.
        private bool TryGet(int x, int y, int z, out Voxel[] array, out int index)
        {
            int s = SizeOfMesh;
            array = null;
            index = 0;
            int cx = FloorDiv(x, s), cy = FloorDiv(y, s), cz = FloorDiv(z, s);
            Chunk chunk = _lastChunk;
            if (chunk == null || cx != _lastX || cy != _lastY || cz != _lastZ || _lastCount != chunks.Count)
            {
                if (!chunks.TryGetValue(new Vector3i(cx, cy, cz), out chunk)) return false;
                (_lastX, _lastY, _lastZ) = (cx, cy, cz);
                _lastChunk = chunk;
                _lastCount = chunks.Count;
            }
            chunk.LazyLoad();
            array = chunk.VoxelChunk.VoxelArray;
            var o = chunk.VoxelPosition;
            index = ((x - o.x) * s + (y - o.y)) * s + (z - o.z);
            return true;
        }

        // Per axis, whether the grid's voxels (from GridMin) lie within the box.
        private bool[][] Voxels(Bounds box)
        {
            Vector3 o = transform.position, v = HeightmapScale, min = box.min, max = box.max;
            return new[]
            {
                Axis(o.x, v.x, GridMin.x, GridMax.x, min.x, max.x), Axis(o.y, v.y, GridMin.y, GridMax.y, min.y, max.y),
                Axis(o.z, v.z, GridMin.z, GridMax.z, min.z, max.z)
            };
        }

        private static bool[] Axis(float origin, float size, int from, int to, float min, float max)
        {
            var inside = new bool[to - from + 1];
            for (int i = 0; i < inside.Length; i++)
            {
                float p = origin + (from + i) * size;
                inside[i] = p >= min && p <= max;
            }
            return inside;
        }

        private static bool In(bool[][] box, int x, int y, int z) => box[0][x] && box[1][y] && box[2][z];

        private static int FloorDiv(int a, int b) => a >= 0 ? a / b : (a - b + 1) / b;
    }
}
