// Stand-in for Unity's rendering enums (UnityEngine.Rendering and UnityEngine): plain values, nothing is drawn.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }

    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public enum RenderQueue { Geometry = 2000, Transparent = 3000 }

    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }

    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
}

namespace UnityEngine
{
    [System.Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1 }

    public enum LODFadeMode { None = 0 }

    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
}
