// Stand-in for Unity's Shader (UnityEngine): a named handle; property names map to stable ids.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();

        private Shader(string shaderName)
        {
            name = shaderName;
        }

        // Every shader "runs" here, since nothing is drawn.
        public bool isSupported => true;

        // Any name gives a shader; the same name gives the same (live) object.
        public static Shader Find(string name)
        {
            lock (Found)
            {
                if (!Found.TryGetValue(name, out Shader shader) || shader == null)
                {
                    Found[name] = shader = new Shader(name);
                }
                return shader;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id))
                {
                    Ids[name] = id = Ids.Count + 1;
                }
                return id;
            }
        }
    }
}
