// Stand-in for Unity's RenderSettings and QualitySettings (UnityEngine): plain settings with Unity's defaults.
namespace UnityEngine
{
    public static class RenderSettings
    {
        public static bool fog { get; set; }

        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;

        public static float fogStartDistance { get; set; }

        public static float fogEndDistance { get; set; } = 300f;

        public static float fogDensity { get; set; } = 0.01f;
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
    }
}
