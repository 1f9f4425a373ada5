using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Gnomes.World
{
    /// <summary>
    /// A grid of coloured cells, turned into a mesh of the faces between filled and empty cells.
    /// Colours enter a palette in first-use order and stay there after Clear. The palette texture
    /// is 16 texels wide (at least 16 tall) with colour k at texel (k % 16, k / 16). The mesh pivot
    /// is the bottom centre: x and z centred on the grid, y from 0.
    /// </summary>
    internal sealed class VoxelModel
    {
        private const int AtlasWidth = 16;

        // Palette index + 1 per cell; 0 is empty.
        private readonly int[] _cells;
        private readonly List<Color32> _palette = new List<Color32>();

        public int SizeX { get; }
        public int SizeY { get; }
        public int SizeZ { get; }

        public VoxelModel(int sizeX, int sizeY, int sizeZ)
        {
            SizeX = sizeX;
            SizeY = sizeY;
            SizeZ = sizeZ;
            _cells = new int[sizeX * sizeY * sizeZ];
        }

        /// <summary>Fills one cell; cells outside the grid are ignored.</summary>
        public void Set(int x, int y, int z, Color32 color)
        {
            if (!Inside(x, y, z))
                return;
            int k = _palette.FindIndex(c => c.r == color.r && c.g == color.g && c.b == color.b && c.a == color.a);
            if (k < 0)
            {
                k = _palette.Count;
                _palette.Add(color);
            }
            _cells[Index(x, y, z)] = k + 1;
        }

        /// <summary>Fills the box between two corner cells, both included.</summary>
        public void Fill(int x0, int y0, int z0, int x1, int y1, int z1, Color32 color)
        {
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    for (int z = z0; z <= z1; z++)
                        Set(x, y, z, color);
        }

        /// <summary>Empties one cell. Its colour stays in the palette.</summary>
        public void Clear(int x, int y, int z)
        {
            if (Inside(x, y, z))
                _cells[Index(x, y, z)] = 0;
        }

        /// <summary>
        /// Half-resolution copy for far meshes: a cell is filled when any of its 2×2×2 source
        /// cells is, with the first one's colour. The palette is copied, so the same atlas fits.
        /// </summary>
        public VoxelModel Coarse()
        {
            var coarse = new VoxelModel((SizeX + 1) / 2, (SizeY + 1) / 2, (SizeZ + 1) / 2);
            coarse._palette.AddRange(_palette);
            for (int x = 0; x < SizeX; x++)
                for (int y = 0; y < SizeY; y++)
                    for (int z = 0; z < SizeZ; z++)
                    {
                        int k = _cells[Index(x, y, z)];
                        int j = coarse.Index(x / 2, y / 2, z / 2);
                        if (k != 0 && coarse._cells[j] == 0)
                            coarse._cells[j] = k;
                    }
            return coarse;
        }

        /// <summary>
        /// Appends one quad per visible cell face: a filled cell's side whose neighbour is empty or
        /// outside the grid. Each quad's UVs point at the centre of its colour's atlas texel.
        /// </summary>
        public void Faces(float voxelSize, List<Vector3> vertices, List<Vector3> normals, List<Vector2> uvs,
            List<int> triangles)
        {
            int rows = AtlasHeight(_palette.Count);
            int[] q = new int[3];
            for (int x = 0; x < SizeX; x++)
                for (int y = 0; y < SizeY; y++)
                    for (int z = 0; z < SizeZ; z++)
                    {
                        int k = _cells[Index(x, y, z)] - 1;
                        if (k < 0)
                            continue;
                        var uv = new Vector2((k % AtlasWidth + 0.5f) / AtlasWidth, (k / AtlasWidth + 0.5f) / rows);
                        for (int axis = 0; axis < 3; axis++)
                            for (int sign = -1; sign <= 1; sign += 2)
                            {
                                int dx = axis == 0 ? sign : 0, dy = axis == 1 ? sign : 0, dz = axis == 2 ? sign : 0;
                                if (Inside(x + dx, y + dy, z + dz) && _cells[Index(x + dx, y + dy, z + dz)] != 0)
                                    continue;
                                // The quad spans the two other axes, ordered so that their cross
                                // product is the outward normal (clockwise seen from outside).
                                int u = (axis + (sign > 0 ? 1 : 2)) % 3, w = (axis + (sign > 0 ? 2 : 1)) % 3;
                                int start = vertices.Count;
                                for (int corner = 0; corner < 4; corner++)
                                {
                                    q[0] = x;
                                    q[1] = y;
                                    q[2] = z;
                                    if (sign > 0) q[axis]++;
                                    if (corner == 1 || corner == 2) q[u]++;
                                    if (corner >= 2) q[w]++;
                                    vertices.Add(new Vector3((q[0] - SizeX * 0.5f) * voxelSize, q[1] * voxelSize,
                                        (q[2] - SizeZ * 0.5f) * voxelSize));
                                    normals.Add(new Vector3(dx, dy, dz));
                                    uvs.Add(uv);
                                }
                                triangles.Add(start);
                                triangles.Add(start + 1);
                                triangles.Add(start + 2);
                                triangles.Add(start);
                                triangles.Add(start + 2);
                                triangles.Add(start + 3);
                            }
                    }
        }

        /// <summary>
        /// The mesh of the visible faces and its palette texture. The mesh stays readable unless
        /// markNoLongerReadable is set, which uploads it and frees the CPU copy.
        /// </summary>
        public Mesh BuildMesh(float voxelSize, string name, out Texture2D atlas, bool markNoLongerReadable)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            Faces(voxelSize, vertices, normals, uvs, triangles);
            var mesh = new Mesh { name = name };
            if (vertices.Count > 65000)
                mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            if (markNoLongerReadable)
                mesh.UploadMeshData(true);
            atlas = PaletteTexture(_palette, name + "_Atlas");
            return mesh;
        }

        /// <summary>A palette texture in the layout the meshes' UVs use.</summary>
        public static Texture2D PaletteTexture(IList<Color32> colors, string name)
        {
            int rows = AtlasHeight(colors.Count);
            var pixels = new Color32[AtlasWidth * rows];
            for (int k = 0; k < colors.Count; k++)
                pixels[k] = colors[k];
            var texture = new Texture2D(AtlasWidth, rows, TextureFormat.RGBA32, false)
            {
                name = name,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            texture.SetPixels32(pixels);
            texture.Apply(false);
            return texture;
        }

        private static int AtlasHeight(int colors) => Mathf.Max(AtlasWidth, (colors + AtlasWidth - 1) / AtlasWidth);

        private bool Inside(int x, int y, int z) =>
            x >= 0 && y >= 0 && z >= 0 && x < SizeX && y < SizeY && z < SizeZ;

        private int Index(int x, int y, int z) => (x * SizeY + y) * SizeZ + z;
    }
}
