// Stand-in for Unity's Light (UnityEngine): keeps its settings and lights nothing.
namespace UnityEngine
{
    /// <summary>
    /// Only Point, at Unity's value 2, is defined; Unity also has Spot and Directional.
    /// </summary>
    public enum LightType { Point = 2 }

    public enum LightShadows { None = 0 }

    public enum LightRenderMode { Auto = 0 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public Color color { get; set; } = Color.white;

        public float range { get; set; } = 10f;

        public float intensity { get; set; } = 1f;

        public LightShadows shadows { get; set; } = LightShadows.None;

        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
    }
}
