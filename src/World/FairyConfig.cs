namespace Gnomes.World
{
    /// <summary>
    /// Tunables for the fairy.
    /// </summary>
    internal static class FairyConfig
    {
        /// <summary>
        /// FairyAura reads only DetailDistance from this class.
        /// </summary>
        public static readonly bool LightOn = true;
        public static readonly bool SparklesOn = true;
        public static readonly bool SummonOn = true;

        /// <summary>Beyond this the glow fades fully out.</summary>
        public static readonly float DetailDistance = 45f;
    }
}
