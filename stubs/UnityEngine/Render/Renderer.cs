// Stand-in for Unity's Renderer (UnityEngine): keeps its materials and settings; world bounds come from the shape and transform.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();
        private MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                // A fresh array, since a clone made by Instantiate starts out sharing this one.
                Material[] materials = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1];
                materials[0] = value;
                _materials = materials;
            }
        }

        // Copies in and out, as in Unity.
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value != null ? (Material[])value.Clone() : Array.Empty<Material>();
        }

        // The local-space box of what is drawn; a renderer with no shape has none.
        internal virtual Bounds? LocalBounds => null;

        // World-space box: every corner of the local box goes through the transform.
        public Bounds bounds
        {
            get
            {
                Bounds? shape = LocalBounds;
                if (shape == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = shape.Value;
                Matrix4x4 m = transform.localToWorldMatrix;
                var result = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    result.Encapsulate(m.MultiplyPoint3x4(corner));
                }
                return result;
            }
        }

        // Keeps a copy (a new one each time, as clones share the old one); null removes it.
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block = null;
            if (properties == null) return;
            _block = new MaterialPropertyBlock();
            foreach (var pair in properties.Values) _block.Values[pair.Key] = pair.Value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Values.Clear();
            if (_block == null) return;
            foreach (var pair in _block.Values) properties.Values[pair.Key] = pair.Value;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds? LocalBounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : null;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Bounds? LocalBounds => sharedMesh != null ? sharedMesh.bounds : null;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }

        public Color color { get; set; } = Color.white;

        internal override Bounds? LocalBounds => sprite != null ? sprite.bounds : null;
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class TrailRenderer : Renderer
    {
        // No trail points are kept (nothing is drawn), so there is nothing to remove.
        public void Clear()
        {
        }
    }
}
