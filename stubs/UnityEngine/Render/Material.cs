// Stand-in for Unity's Material and MaterialPropertyBlock (UnityEngine): keep their values by property id.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Material : Object
    {
        // Values by Shader.PropertyToID id; a property "exists" once it holds a value.
        private readonly Dictionary<int, object> _values;
        private readonly HashSet<string> _keywords;

        public Material(Shader shader)
        {
            this.shader = shader;
            _values = new Dictionary<int, object>();
            _keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            _values = new Dictionary<int, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; set; }

        public int renderQueue { get; set; } = (int)RenderQueue.Geometry;

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public Texture mainTexture
        {
            get => _values.TryGetValue(Shader.PropertyToID("_MainTex"), out object v) ? (Texture)v : null;
            set => _values[Shader.PropertyToID("_MainTex")] = value;
        }

        /// <summary>
        /// Only values set on this material count here; Unity answers from the shader's declared
        /// properties, so there a property can exist before any Set call.
        /// </summary>
        public bool HasProperty(int nameID) => _values.ContainsKey(nameID);

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetColor(int nameID, Color value) => _values[nameID] = value;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public void SetInt(int nameID, int value) => _values[nameID] = value;

        public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;

        public void SetTexture(string name, Texture value) => _values[Shader.PropertyToID(name)] = value;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();

        public void Clear() => Values.Clear();

        public void SetColor(int nameID, Color value) => Values[nameID] = value;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
    }
}
