// Stand-in for Unity's Mesh (UnityEngine): stores its vertex data and triangles for real; the GPU side is absent.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private Vector3[] _normals = Array.Empty<Vector3>();
        private Color32[] _colors = Array.Empty<Color32>();
        private readonly Vector2[][] _uvs = new Vector2[8][];
        private int[] _triangles = Array.Empty<int>();

        public Bounds bounds { get; set; }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        // False after UploadMeshData(true): the CPU copy can no longer be read.
        public bool isReadable { get; private set; } = true;

        public int vertexCount => _vertices.Length;

        // Copies in and out, as in Unity; an unreadable mesh gives an empty array.
        public Vector3[] vertices
        {
            get => isReadable ? (Vector3[])_vertices.Clone() : Array.Empty<Vector3>();
            set => _vertices = (Vector3[])value.Clone();
        }

        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            if (isReadable) vertices.AddRange(_vertices);
        }

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();

        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;

        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();

        public void SetNormals(Vector3[] inNormals) => _normals = (Vector3[])inNormals.Clone();

        public void SetColors(Color32[] inColors) => _colors = (Color32[])inColors.Clone();

        public void SetUVs(int channel, List<Vector2> uvs) => _uvs[channel] = uvs.ToArray();

        public void SetUVs(int channel, Vector2[] uvs) => _uvs[channel] = (Vector2[])uvs.Clone();

        // One submesh (0) is kept; assigning triangles recomputes the bounds unless told not to.
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            _triangles = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            bounds = b;
        }

        public void Clear()
        {
            _vertices = Array.Empty<Vector3>();
            _normals = Array.Empty<Vector3>();
            _colors = Array.Empty<Color32>();
            Array.Clear(_uvs);
            _triangles = Array.Empty<int>();
            bounds = default;
        }

        // Hints for the GPU copy; only the "no longer readable" part has an effect here.
        public void MarkDynamic()
        {
        }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) isReadable = false;
        }
    }
}
