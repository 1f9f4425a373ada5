/*
 * Fixed marker display settings, held as static readonly values so they stay the same for the
 * whole run.
 */
namespace Gnomes.UI;

// Fixed display settings for the markers.
internal static class MarkerConfig
{
    public static readonly bool On = true;
    public static readonly float MaxDistance = 400f;
    public static readonly float MinScale = 0.6f;
    public static readonly float MaxScale = 1f;
    public static readonly bool ShowWhenOccluded = true;
}
