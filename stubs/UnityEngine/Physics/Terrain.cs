// Stand-in for Unity's Terrain, TerrainData and TerrainCollider (UnityEngine): a heightmap that answers height queries and raycasts.
namespace UnityEngine
{
    /// <summary>Heights on a square grid over size.x by size.z, each 0..1 of size.y; flat at 0 until set.</summary>
    public class TerrainData
    {
        private float[,] _heights = new float[2, 2];

        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);

        public int heightmapResolution
        {
            get => _heights.GetLength(0);
            set => _heights = new float[Mathf.Max(2, value), Mathf.Max(2, value)];
        }

        /// <summary>heights[z, x] written from grid cell (xBase, yBase).</summary>
        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            for (int z = 0; z < heights.GetLength(0); z++)
            {
                for (int x = 0; x < heights.GetLength(1); x++) _heights[yBase + z, xBase + x] = heights[z, x];
            }
        }

        /// <summary>Height in metres at normalized coordinates (0..1 across the terrain), interpolated.</summary>
        public float GetInterpolatedHeight(float x, float y)
        {
            int last = _heights.GetLength(0) - 1;
            float gx = Mathf.Clamp01(x) * last, gz = Mathf.Clamp01(y) * last;
            int x0 = Mathf.Min((int)gx, last - 1), z0 = Mathf.Min((int)gz, last - 1);
            float fx = gx - x0, fz = gz - z0;
            float near = Mathf.Lerp(_heights[z0, x0], _heights[z0, x0 + 1], fx);
            float far = Mathf.Lerp(_heights[z0 + 1, x0], _heights[z0 + 1, x0 + 1], fx);
            return Mathf.Lerp(near, far, fz) * size.y;
        }

        /// <summary>Ground height above the terrain's origin at a point given relative to it.</summary>
        internal float HeightAt(Vector3 local) => GetInterpolatedHeight(local.x / size.x, local.z / size.z);
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }

        /// <summary>Ground height at the world point, relative to the terrain's position.</summary>
        public float SampleHeight(Vector3 worldPosition) => terrainData.HeightAt(worldPosition - transform.position);
    }

    /// <summary>The ground surface over the terrain's extent (position and data; no rotation or scale, as in Unity).</summary>
    public class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }

        public override Bounds bounds
        {
            get
            {
                if (terrainData == null) return base.bounds;
                Vector3 size = terrainData.size;
                return new Bounds(transform.position + size * 0.5f, size);
            }
        }

        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (terrainData == null) return false;
            Bounds b = bounds;
            Vector3 origin = transform.position, d = ray.direction;
            if (!Shapes.Slab(ray.origin, d, b.min, b.max + Vector3.up * 1e-3f, out float enter, out float exit, out _)) return false;
            // Marches in steps of half a grid cell and refines the crossing by halving.
            float t = Mathf.Max(enter, 0f), end = Mathf.Min(exit, maxDistance);
            float step = 0.5f * Mathf.Min(terrainData.size.x, terrainData.size.z) / (terrainData.heightmapResolution - 1);
            if (Above(At(ray, t)) <= 0f) return false;
            for (float prev = t; prev < end; prev = t)
            {
                t = Mathf.Min(prev + step, end);
                if (Above(At(ray, t)) > 0f) continue;
                float lo = prev, hi = t;
                for (int i = 0; i < 20; i++)
                {
                    float mid = 0.5f * (lo + hi);
                    if (Above(At(ray, mid)) > 0f) lo = mid;
                    else hi = mid;
                }
                Vector3 p = At(ray, hi) - origin;
                const float e = 0.05f;
                float dx = terrainData.HeightAt(p + Vector3.right * e) - terrainData.HeightAt(p - Vector3.right * e);
                float dz = terrainData.HeightAt(p + Vector3.forward * e) - terrainData.HeightAt(p - Vector3.forward * e);
                hitInfo = Hit(ray, hi, new Vector3(-dx, 2f * e, -dz));
                return true;
            }
            return false;
        }

        /// <summary>The surface point straight above or below; a point under the surface is inside.</summary>
        public override Vector3 ClosestPoint(Vector3 position)
        {
            if (terrainData == null) return base.ClosestPoint(position);
            Bounds b = bounds;
            var p = new Vector3(Mathf.Clamp(position.x, b.min.x, b.max.x), position.y, Mathf.Clamp(position.z, b.min.z, b.max.z));
            float ground = transform.position.y + terrainData.HeightAt(p - transform.position);
            if (p.x == position.x && p.z == position.z && position.y <= ground) return position;
            p.y = ground;
            return p;
        }

        private static Vector3 At(Ray ray, float t) => ray.origin + ray.direction * t;

        private float Above(Vector3 world) => world.y - transform.position.y - terrainData.HeightAt(world - transform.position);
    }
}
