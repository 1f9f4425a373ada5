/*
 * Holds the drawing resources for the markers and the collections the overlay code fills. Label
 * styles are cached per font size and rebuilt when the game font changes. The frame style and
 * pointer texture are static, built once on first use from small character grids. The HP bar and
 * knocked bar painters are also here.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Gnomes.UI
{
    internal partial class GnomeMarkers
    {
        private static Texture2D _frameTex, _pointerTex;
        private static GUIStyle _frame;

        // ---- styles ---------------------------------------------------------------
        private Font _stylesFont;
        private bool _stylesBuilt;

        private void EnsureStyles()
        {
            var font = Ui.GameFont;
            // Clearing _styles on a font change makes Style rebuild each size with the new font
            // when it is next requested.
            if (_stylesBuilt && font == _stylesFont)
                return;
            _stylesBuilt = true;
            _stylesFont = font;
            _styles.Clear();
        }

        private GUIStyle Style(int size)
        {
            // One style is kept per font size; since sizes are even and quantized, few entries
            // exist.
            if (_styles.TryGetValue(size, out var s))
                return s;
            s = new GUIStyle(GUI.skin.label)
            {
                font = _stylesFont,
                fontSize = size,
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Overflow,
                wordWrap = false,
                richText = false,
                padding = new RectOffset(0, 0, 0, 0),
                margin = new RectOffset(0, 0, 0, 0),
            };
            s.normal.textColor = Color.white;
            _styles[size] = s;
            return s;
        }

        private static GUIStyle FrameStyle
        {
            get
            {
                // Unity's == treats destroyed textures as null, so the frame is rebuilt if its
                // texture was destroyed.
                if (_frame != null && _frameTex != null)
                    return _frame;
                _frameTex = BuildTexture(new[]
                {
                    ".OOOOOO.",
                    "OWWWWWWO",
                    "OWddddWO",
                    "OWddddWO",
                    "OWddddWO",
                    "OWddddWO",
                    "OWWWWWWO",
                    ".OOOOOO.",
                }, "Gnomes_MarkerFrame");
                // A 4-px border keeps the corners at a fixed size while the middle stretches to
                // the badge size.
                _frame = new GUIStyle { border = new RectOffset(4, 4, 4, 4) };
                _frame.normal.background = _frameTex;
                return _frame;
            }
        }

        private static Texture2D PointerTexture
        {
            get
            {
                if (_pointerTex != null)
                    return _pointerTex;
                _pointerTex = BuildTexture(new[] { "OWWWO", ".OWO.", "..O.." }, "Gnomes_MarkerPointer");
                return _pointerTex;
            }
        }

        /// <summary>Tiny hand-authored pixel art: O ink, W white, d dark, . clear.</summary>
        private static Texture2D BuildTexture(string[] rows, string name)
        {
            // Every row is assumed to be as wide as the first.
            int w = rows[0].Length, h = rows.Length;
            // Each character becomes a 2×2 pixel block; e.g. a 5-character row gives 10 pixels.
            var tex = new Texture2D(w * 2, h * 2, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
                name = name,
            };
            var ink = new Color32(11, 13, 18, 255);
            var dark = new Color32(58, 62, 74, 235);
            var white = new Color32(255, 255, 255, 255);
            var px = new Color32[w * 2 * h * 2];
            for (int ty = 0; ty < h * 2; ty++)
            {
                // Texture rows run bottom to top, so the last string fills row 0.
                var row = rows[h - 1 - ty / 2];
                for (int tx = 0; tx < w * 2; tx++)
                {
                    char c = row[tx / 2];
                    // Any character other than O, W or d becomes transparent.
                    px[ty * w * 2 + tx] = c == 'O' ? ink : c == 'W' ? white : c == 'd' ? dark : new Color32(0, 0, 0, 0);
                }
            }
            tex.SetPixels32(px);
            // No mipmaps are built, and the second argument releases the CPU-side pixel copy.
            tex.Apply(false, true);
            return tex;
        }

        private static void DrawHpBar(Rect bar, float fill, float a)
        {
            Ui.Solid(new Rect(bar.x - 1f, bar.y - 1f, bar.width + 2f, bar.height + 2f), new Color(0f, 0f, 0f, 0.85f * a));
            Ui.Solid(bar, new Color(0.13f, 0.14f, 0.18f, 0.95f * a));
            // An empty bar shows only the outline and the dark track.
            if (fill <= 0f)
                return;
            // Below 35% the low-HP colour is used, and any positive fill draws at least 1 px.
            var c = fill < 0.35f ? Ui.HpLow : Ui.HpFill;
            var fillRect = new Rect(bar.x, bar.y, Mathf.Max(1f, Mathf.Round(bar.width * fill)), bar.height);
            Ui.Solid(fillRect, new Color(c.r, c.g, c.b, a));
            if (bar.height >= 4f)
                Ui.Solid(new Rect(fillRect.x, fillRect.y, fillRect.width, 1f), new Color(1f, 1f, 1f, 0.3f * a));
        }

        /// <summary>Down replaces the HP bar: a gold revive-progress fill, pulsing red border, "down" label.</summary>
        private static void DrawKnocked(Rect r, in Marker m, GUIStyle style, float pulse)
        {
            float a = m.Alpha;
            // Border alpha is 0.55 + 0.45 × pulse, so with pulse 0.3 to 1.0 it ranges from 0.685
            // to 1.0 times the marker alpha.
            Ui.Solid(new Rect(r.x - 1f, r.y - 1f, r.width + 2f, r.height + 2f), new Color(0.95f, 0.22f, 0.18f, (0.55f + 0.45f * pulse) * a));
            Ui.Solid(r, new Color(0.27f, 0.28f, 0.32f, 0.95f * a));
            // Revive progress fills from the left; a zero fill draws nothing.
            if (m.Revive > 0f)
                Ui.Solid(new Rect(r.x, r.y, Mathf.Max(1f, Mathf.Round(r.width * m.Revive)), r.height), new Color(0.92f, 0.74f, 0.22f, 0.9f * a));
            float lw = Ui.TextWidth(KnockedLabel, style);
            Ui.Outlined(new Rect(Mathf.Round(r.x + (r.width - lw) / 2f), r.y - Mathf.Round(1f * m.Scale), lw + 4f, r.height), KnockedLabel, style,
                new Color(1f, 0.46f, 0.4f, a), Mathf.Max(1f, 1f * m.Scale));
        }

        private readonly List<Marker> _markers = new List<Marker>(8);
        /// <summary>
        /// Update fills this by instance ID and Collect reads it.
        /// </summary>
        private readonly Dictionary<int, Occlusion> _occlusion = new Dictionary<int, Occlusion>();
        private readonly Dictionary<int, GUIStyle> _styles = new Dictionary<int, GUIStyle>();
        /// <summary>
        /// Maps hat NetId to the key registered on the current compass.
        /// </summary>
        private readonly Dictionary<uint, string> _compassHats = new Dictionary<uint, string>();
        private readonly HashSet<uint> _hatsNow = new HashSet<uint>();
        private readonly List<uint> _compassGone = new List<uint>();
        private HudCompass _compass;
        private float _nextCompassSync;
    }
}
