/*
 * Declares the component's tuning constants, the per-marker layout record and the occlusion cache
 * entry, and caches the labels drawn on every repaint. Distance strings and "reviving" labels are
 * built on first use and reused afterward. The reviving labels are discarded whenever the language
 * switches.
 */
using UnityEngine;

namespace Gnomes.UI
{
    /// <summary>Floating cards over each gnome — type color, name, distance, HP bar
    /// (pulsing red when down with revive progress filling in).</summary>
    internal partial class GnomeMarkers : MonoBehaviour
    {
        private const float AppearBand = 2.5f;
        /// <summary>
        /// Marker scale reaches MinScale at this distance.
        /// </summary>
        private const float ScaleFarDistance = 90f;
        private const float OcclusionInterval = 0.25f;
        private const float ItemSquare = 26f;
        private const float ItemMinSquare = 20f;
        private const float HatHideDistance = 3f;
        private const float HatAppearBand = 2.5f;
        private const float HatMarkerHeight = 0.95f;
        private const float CompassSyncSeconds = 0.5f;
        private const float CompassMarkerSize = 32f;

        private struct Marker
        {
            public Gnomes.Net.GnomeKind Kind;
            public bool Hat;
            public bool Knocked, Angry;
            public string Status;
            public float HpFill, Revive;
            public int Meters;
            public float Distance;
            public float Alpha;
            public float Scale;      // distance scale factor
            public Rect Box;                  // badge + column extents (quantized, mutable for Separate)
            public bool Shifted;              // true after Separate() pushes it off its gnome
            // Sizes quantized for crisp pixel art, derived together from Scale.
            public float Icon, Pad, Badge, Gap;
            public float NameW, DistW, ColW;
            public float PointerH, LineH, StatusH;
            public int NameSize, DistSize;      // font sizes (quantized too)
            public GnomeItemBar.Bar Items;
            public float ItemSize, ItemGap, ItemTop;
        }

        /// <summary>
        /// Slots 0 to 2 hold one label per target kind, and slot 3 holds the plain word.
        /// </summary>
        private static readonly string[] RevivingLabels = new string[4];
        /// <summary>
        /// Records which language the cached reviving labels were built in.
        /// </summary>
        private static bool _revivingPt = true;

        /// <summary>
        /// Holds one cached string for each whole metre from 0 to 2000.
        /// </summary>
        private static readonly string[] DistanceTexts = new string[2001];

        private static string KnockedLabel => Catedral.Lang.T("caído", "down");
        private static string DiggingLabel => Catedral.Lang.T("cavando uma passagem", "digging a path");
        private static string HornLabel => Catedral.Lang.T("tocando o berrante", "blowing the horn");
        private static string SellingWeaponsLabel => Catedral.Lang.T("levando armas para a fada", "taking weapons to the fairy");

        private static string RevivingLabel(byte targetKind)
        {
            if (_revivingPt != Catedral.Lang.Pt)
            {
                _revivingPt = Catedral.Lang.Pt;
                System.Array.Clear(RevivingLabels, 0, RevivingLabels.Length);
            }
            // Target kinds above 2 share slot 3 and show only the word; e.g. kind 1 shows the word
            // followed by KindName(1).
            int k = targetKind <= 2 ? targetKind : 3;
            string reviving = Catedral.Lang.T("revivendo", "reviving");
            ref string slot = ref RevivingLabels[k];
            return slot ?? (slot = k == 3 ? reviving : reviving + " " + Gnomes.Net.GnomeNet.KindName((Gnomes.Net.GnomeKind)k));
        }

        private static string DistanceText(int meters)
        {
            // Distances past 2000 display as "2000 m", and negatives as "0 m".
            meters = Mathf.Clamp(meters, 0, DistanceTexts.Length - 1);
            ref string slot = ref DistanceTexts[meters];
            return slot ?? (slot = meters + " m");
        }

        private struct Occlusion
        {
            public bool Blocked;
            /// <summary>
            /// The default of 0 makes a new entry due for a check immediately.
            /// </summary>
            public float NextCheck;
        }
    }
}
