using System;
using System.Collections.Generic;
using Gnomes.Net;
using Gnomes.World;
using UnityEngine;

namespace Gnomes.UI
{
    /// <summary>
    /// The mod's IMGUI kit: fonts, styles and colours, the window frame with its tooltip and mouse
    /// block, panels, images, text and controls. Everything runs inside OnGUI and draws through GUI,
    /// under the caller's GUI.color and GUI.matrix. Controls return true when clicked.
    /// </summary>
    internal static class Ui
    {
        public static readonly Color Text = new Color(0.94f, 0.91f, 0.85f);
        public static readonly Color Muted = new Color(0.67f, 0.64f, 0.59f);
        public static readonly Color Dim = new Color(0.47f, 0.45f, 0.42f);
        public static readonly Color Title = new Color(1f, 0.86f, 0.55f);
        public static readonly Color Bad = new Color(1f, 0.42f, 0.36f);
        public static readonly Color Warn = new Color(1f, 0.78f, 0.3f);
        public static readonly Color Good = new Color(0.56f, 0.92f, 0.46f);
        public static readonly Color SpeechText = new Color(0.17f, 0.12f, 0.08f);
        public static readonly Color GoldLight = new Color(1f, 0.88f, 0.52f);
        public static readonly Color HpLow = new Color(0.92f, 0.3f, 0.24f);
        public static readonly Color HpFill = new Color(0.4f, 0.84f, 0.36f);
        public static readonly Color XpFill = new Color(0.42f, 0.68f, 1f);

        private static readonly Color WindowFrame = new Color(0.05f, 0.045f, 0.04f, 0.97f);
        private static readonly Color WindowFill = new Color(0.13f, 0.115f, 0.1f, 0.97f);
        private static readonly Color HeaderFill = new Color(0.21f, 0.17f, 0.12f);
        private static readonly Color CardFill = new Color(0.17f, 0.15f, 0.13f, 0.95f);
        private static readonly Color InsetFill = new Color(0.08f, 0.07f, 0.065f, 0.9f);
        private static readonly Color LineFill = new Color(1f, 0.9f, 0.7f, 0.14f);
        private static readonly Color SpeechFill = new Color(0.96f, 0.92f, 0.83f);
        private static readonly Color SlotFill = new Color(0.1f, 0.09f, 0.08f, 0.95f);
        private static readonly Color ThumbFill = new Color(0.55f, 0.5f, 0.42f);
        private static readonly Color BadgeGold = new Color(0.93f, 0.74f, 0.3f);
        private static readonly Color BadgeInk = new Color(0.17f, 0.1f, 0.03f);
        // Button fills by ButtonKind: Blue, Dark, Gold, Green, Red.
        private static readonly Color[] ButtonFills =
        {
            new Color(0.2f, 0.38f, 0.62f), new Color(0.2f, 0.2f, 0.24f), new Color(0.7f, 0.53f, 0.18f),
            new Color(0.24f, 0.54f, 0.26f), new Color(0.66f, 0.22f, 0.2f),
        };

        private const float ScrollBarWidth = 10f;

        private static readonly Dictionary<Color, Texture2D> Fills = new();
        private static readonly GUIStyle[] ButtonStyles = new GUIStyle[ButtonFills.Length];
        private static readonly GUIContent Measure = new GUIContent("");
        private static readonly HashSet<string> Logged = new();
        private static GUIStyle _tab, _tabOn, _row;
        private static Texture2D _glow;
        private static bool _built, _blocked;
        private static Rect? _scrollView;   // the open scroll view, in its own coordinates
        private static string _tip;
        private static Color _tipColor;

        /// <summary>The game's font (the GUI skin's), or null; text then uses the built-in font at 70 %.</summary>
        public static Font GameFont { get; private set; }
        public static GUIStyle H1 { get; private set; }
        public static GUIStyle H2 { get; private set; }
        public static GUIStyle H3 { get; private set; }
        public static GUIStyle Body { get; private set; }
        public static GUIStyle Small { get; private set; }
        public static GUIStyle Tiny { get; private set; }
        public static GUIStyle BodyWrap { get; private set; }
        public static GUIStyle SmallWrap { get; private set; }
        public static GUIStyle TinyWrap { get; private set; }
        public static GUIStyle TitleStyle { get; private set; }
        public static GUIStyle NumberBig { get; private set; }
        public static GUIStyle BadgeText { get; private set; }
        public static GUIStyle PlateStyle { get; private set; }
        public static GUIStyle BadgeStyle { get; private set; }
        public static GUIStyle BarFillStyle { get; private set; }
        public static bool MouseBlocked => _blocked;

        /// <summary>Builds the styles from the GUI skin (OnGUI only); again whenever the font changes.</summary>
        public static void EnsureStyles()
        {
            Font font = GUI.skin.font;
            if (_built && font == GameFont) return;
            _built = true;
            GameFont = font;
            TitleStyle = TextStyle(40, true);
            H1 = TextStyle(36, true);
            H2 = TextStyle(30, true);
            // H3 is Body in bold, so both step down to Small.
            H3 = TextStyle(24, true);
            Body = TextStyle(24, false);
            Small = TextStyle(20, false);
            Tiny = TextStyle(17, false);
            BodyWrap = Wrapped(Body);
            SmallWrap = Wrapped(Small);
            TinyWrap = Wrapped(Tiny);
            NumberBig = TextStyle(36, true, TextAnchor.MiddleRight);
            BadgeText = TextStyle(20, true, TextAnchor.MiddleCenter);
            PlateStyle = Background(new Color(0.08f, 0.07f, 0.06f, 0.8f), "Ui.Plate");
            BadgeStyle = Background(BadgeGold, "Ui.Badge");
            // White: the caller tints the fill through GUI.color.
            BarFillStyle = Background(Color.white, "Ui.White");
            for (int i = 0; i < ButtonStyles.Length; i++)
            {
                ButtonStyles[i] = new GUIStyle(H3) { normal = { background = Fill(ButtonFills[i], "Ui.Button." + (ButtonKind)i), textColor = Text } };
                ButtonStyles[i].hover.background = Fill(Color.Lerp(ButtonFills[i], Color.white, 0.15f), "Ui.Button." + (ButtonKind)i + ".Hover");
                ButtonStyles[i].hover.textColor = Color.white;
            }
            // Tabs leave 52 px at the left for their icon.
            _tab = new GUIStyle(H3) { padding = new RectOffset(52, 8, 0, 0), normal = { background = Fill(InsetFill, "Ui.Inset"), textColor = Muted } };
            _tab.hover.textColor = Text;
            _tabOn = new GUIStyle(_tab) { normal = { background = Fill(HeaderFill, "Ui.Header"), textColor = Title } };
            _row = new GUIStyle();
        }

        // The fallback font draws bigger than the game's at the same size, hence 70 %.
        private static GUIStyle TextStyle(int size, bool bold, TextAnchor anchor = TextAnchor.MiddleLeft) => new GUIStyle(GUI.skin.label)
        {
            font = GameFont,
            fontSize = Mathf.RoundToInt(size * (GameFont != null ? 1f : 0.7f)),
            fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
            alignment = anchor,
            wordWrap = false,
            richText = false,
            clipping = TextClipping.Overflow,
            padding = new RectOffset(0, 0, 0, 0),
            normal = { textColor = Color.white },
        };

        private static GUIStyle Wrapped(GUIStyle style) => new GUIStyle(style) { wordWrap = true, alignment = TextAnchor.UpperLeft };

        private static GUIStyle Background(Color color, string name) => new GUIStyle { normal = { background = Fill(color, name) } };

        // One 1x1 texture per colour, named after its first use.
        private static Texture2D Fill(Color color, string name)
        {
            if (Fills.TryGetValue(color, out Texture2D tex) && tex != null) return tex;
            tex = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = name, hideFlags = HideFlags.HideAndDontSave };
            tex.SetPixel(0, 0, color);
            tex.Apply();
            return Fills[color] = tex;
        }

        private static void Fill(Rect r, Color color, string name) => GUI.DrawTexture(r, Fill(color, name));

        private static Rect Shrink(Rect r, float by) => new Rect(r.x + by, r.y + by, r.width - 2f * by, r.height - 2f * by);

        // --- measuring -------------------------------------------------------------------------------

        public static float TextWidth(string text, GUIStyle style)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            Measure.text = text;
            return style.CalcSize(Measure).x;
        }

        public static float TextHeight(string text, GUIStyle style, float width)
        {
            Measure.text = text ?? "";
            return style.CalcHeight(Measure, width);
        }

        public static Color WithAlpha(Color color, float alpha) => new Color(color.r, color.g, color.b, alpha);

        /// <summary>
        /// The GUI scale for a panel: the screen height against 1080 (never under 0.78), capped so the
        /// panel plus its margin on each side and 8 px stays on screen.
        /// </summary>
        public static float WindowScale(float panelWidth, float panelHeight, float margin = 0f)
        {
            float fit = Mathf.Min((Screen.width - 16f) / (panelWidth + 2f * margin), (Screen.height - 16f) / (panelHeight + 2f * margin));
            return Mathf.Clamp(Mathf.Min(Mathf.Max(0.78f, Screen.height / 1080f), fit), 0.4f, 4f);
        }

        /// <summary>Logs the first failure of each kind as a warning; the rest stay quiet.</summary>
        public static void LogOnce(string what, Exception e)
        {
            if (Logged.Add(what)) Plugin.Log?.LogWarning("Gnomes: falha em " + what + " (só a primeira é mostrada): " + e);
        }

        // --- window frame and mouse ---------------------------------------------------------------

        /// <summary>Starts a window's pass: styles ready, no tooltip queued, the mouse free, no scroll view open.</summary>
        public static void BeginWindow()
        {
            EnsureStyles();
            _tip = null;
            _blocked = false;
            _scrollView = null;
        }

        /// <summary>Ends a window's pass: the queued tooltip is drawn by the mouse, kept on the screen
        /// (sizes in the window's scaled units).</summary>
        public static void EndWindow(float screenWidth, float screenHeight)
        {
            string tip = _tip;
            _tip = null;
            if (tip == null || Event.current.type != EventType.Repaint) return;
            Vector2 m = Event.current.mousePosition;
            float w = Mathf.Min(TextWidth(tip, Small) + 24f, 420f);
            float h = TextHeight(tip, SmallWrap, w - 24f) + 14f;
            float x = Mathf.Clamp(m.x + 18f, 4f, Mathf.Max(4f, screenWidth - w - 4f));
            // Below the pointer, or above it when there is no room below.
            float y = m.y + 24f + h <= screenHeight - 4f ? m.y + 24f : Mathf.Max(4f, m.y - h - 8f);
            var r = new Rect(x, y, w, h);
            Fill(r, WindowFrame, "Ui.WindowFrame");
            Fill(Shrink(r, 2f), HeaderFill, "Ui.Header");
            Label(new Rect(r.x + 12f, r.y + 7f, w - 24f, h - 14f), tip, SmallWrap, _tipColor);
        }

        /// <summary>While blocked, MouseOver, the buttons and the scroll bars ignore the mouse.</summary>
        public static void BlockMouse() => _blocked = true;

        public static void UnblockMouse() => _blocked = false;

        /// <summary>The mouse is on r (and, inside a scroll view, on the view too) and not blocked.</summary>
        public static bool MouseOver(Rect r)
        {
            Vector2 m = Event.current.mousePosition;
            return !_blocked && r.Contains(m) && (_scrollView == null || _scrollView.Value.Contains(m));
        }

        /// <summary>Queues the tooltip EndWindow draws; the last one queued in the pass wins.</summary>
        public static void Tooltip(string text) => Tooltip(text, Text);

        private static void Tooltip(string text, Color color)
        {
            if (string.IsNullOrEmpty(text)) return;
            _tip = text;
            _tipColor = color;
        }

        // --- panels --------------------------------------------------------------------------------

        public static void Window(Rect r)
        {
            Fill(r, WindowFrame, "Ui.WindowFrame");
            Fill(Shrink(r, 3f), WindowFill, "Ui.Window");
        }

        public static void Header(Rect r) => Fill(r, HeaderFill, "Ui.Header");

        public static void Card(Rect r) => Fill(r, CardFill, "Ui.Card");

        public static void Card(Rect r, Color tint)
        {
            Color prev = GUI.color;
            GUI.color = prev * tint;
            Card(r);
            GUI.color = prev;
        }

        public static void Inset(Rect r) => Fill(r, InsetFill, "Ui.Inset");

        /// <summary>A 2 px line across the middle of the rect.</summary>
        public static void Divider(Rect r) => Fill(new Rect(r.x, r.center.y - 1f, r.width, 2f), LineFill, "Ui.Line");

        /// <summary>A speech bubble, its tail on the left edge `tail` px below the top.</summary>
        public static void Speech(Rect r, float tail)
        {
            Fill(new Rect(r.x - 10f, r.y + tail - 6f, 12f, 12f), SpeechFill, "Ui.Speech");
            Fill(r, SpeechFill, "Ui.Speech");
        }

        public static void Solid(Rect r, Color color)
        {
            Color prev = GUI.color;
            GUI.color = prev * color;
            Fill(r, Color.white, "Ui.White");
            GUI.color = prev;
        }

        /// <summary>A soft round glow filling the rect.</summary>
        public static void Glow(Rect r, Color color)
        {
            if (_glow == null)
            {
                // Alpha falls off with the square of the distance from the middle, 0 at the edge.
                const int n = 32;
                var px = new Color32[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float d = new Vector2(x + 0.5f - n / 2f, y + 0.5f - n / 2f).magnitude / (n / 2f);
                        float a = Mathf.Clamp01(1f - d);
                        px[y * n + x] = new Color(1f, 1f, 1f, a * a);
                    }
                _glow = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "Ui.Glow", hideFlags = HideFlags.HideAndDontSave };
                _glow.SetPixels32(px);
                _glow.Apply();
            }
            Color prev = GUI.color;
            GUI.color = prev * color;
            GUI.DrawTexture(r, _glow);
            GUI.color = prev;
        }

        /// <summary>An item slot framed in the given (rarity) colour.</summary>
        public static void Slot(Rect r, Color frame)
        {
            Solid(r, frame);
            Rect inner = Shrink(r, Mathf.Max(2f, Mathf.Round(r.width * 0.04f)));
            Fill(inner, SlotFill, "Ui.Slot");
            Solid(inner, WithAlpha(frame, 0.18f));
        }

        // --- images --------------------------------------------------------------------------------

        public static void Icon(Rect r, Texture texture) => Icon(r, texture, Color.white);

        public static void Icon(Rect r, Texture texture, float alpha) => Icon(r, texture, new Color(1f, 1f, 1f, alpha));

        public static void Icon(Rect r, Texture texture, Color tint)
        {
            if (texture == null) return;
            Color prev = GUI.color;
            GUI.color = prev * tint;
            GUI.DrawTexture(r, texture, ScaleMode.ScaleToFit);
            GUI.color = prev;
        }

        /// <summary>The sprite's own rect of its texture, stretched over r.</summary>
        public static void Sprite(Rect r, Sprite sprite, float alpha = 1f)
        {
            if (sprite == null || sprite.texture == null) return;
            Color prev = GUI.color;
            GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * alpha);
            GUI.DrawTextureWithTexCoords(r, sprite.texture, PixelArt.UV(sprite));
            GUI.color = prev;
        }

        /// <summary>The sprite centred in r, keeping its aspect.</summary>
        public static void SpriteFit(Rect r, Sprite sprite, float alpha = 1f)
        {
            if (sprite == null || sprite.rect.height <= 0f) return;
            float aspect = sprite.rect.width / sprite.rect.height;
            float w = r.width, h = r.height;
            if (aspect > w / h) h = w / aspect; else w = h * aspect;
            Sprite(new Rect(r.center.x - w / 2f, r.center.y - h / 2f, w, h), sprite, alpha);
        }

        /// <summary>
        /// An item slot: framed in the item's rarity with its icon, or an empty inset for a null or
        /// unknown id. The tooltip shows on hover; `glow` lights it up as selected.
        /// </summary>
        public static void WeaponSlot(Rect r, string itemId, string tooltip = null, bool glow = false)
        {
            ItemDataSO item = string.IsNullOrEmpty(itemId) ? null : ItemInfo.Get(itemId);
            if (item == null) Inset(r);
            else
            {
                Color rarity = PixelArt.RarityColor(item.Rarity);
                if (glow) Glow(new Rect(r.x - 14f, r.y - 14f, r.width + 28f, r.height + 28f), WithAlpha(rarity, 0.5f));
                Slot(r, rarity);
                SpriteFit(Shrink(r, r.width * 0.16f), item.itemIcon);
            }
            if (tooltip != null && Event.current.type == EventType.Repaint && MouseOver(r)) Tooltip(tooltip);
        }

        /// <summary>The gnome's portrait: its hat on a framed ground, greyed while asleep.</summary>
        public static void Portrait(Rect r, GnomeKind kind, bool sleeping, float alpha = 1f)
        {
            Color prev = GUI.color;
            GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * alpha);
            Window(r);
            Inset(Shrink(r, 8f));
            float side = Mathf.Min(r.width, r.height) * 0.6f;
            Icon(new Rect(r.center.x - side / 2f, r.center.y - side / 2f, side, side), PixelArt.HatIcon(kind, sleeping));
            GUI.color = prev;
        }

        /// <summary>A gold badge with dark text, e.g. the level or MAX.</summary>
        public static void Badge(Rect r, string text, float alpha = 1f)
        {
            Color prev = GUI.color;
            GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * alpha);
            GUI.DrawTexture(r, BadgeStyle.normal.background);
            Label(r, text, BadgeText, BadgeInk);
            GUI.color = prev;
        }

        // --- text ----------------------------------------------------------------------------------

        public static void Label(Rect r, string text, GUIStyle style) => Label(r, text, style, Text);

        public static void Label(Rect r, string text, GUIStyle style, Color color, bool shadow) => Label(r, text, style, color, null, shadow);

        /// <summary>
        /// Text in the colour (times GUI.color). The anchor defaults to the style's own; `center`
        /// takes the middle column of that row; `wrap` wraps a one-line style; `shadow` adds a drop
        /// shadow (for text on dark panels).
        /// </summary>
        public static void Label(Rect r, string text, GUIStyle style, Color color, TextAnchor? anchor = null,
            bool shadow = false, bool wrap = false, bool center = false)
        {
            if (string.IsNullOrEmpty(text)) return;
            TextAnchor keepAnchor = style.alignment;
            bool keepWrap = style.wordWrap;
            TextAnchor a = anchor ?? keepAnchor;
            style.alignment = center ? (TextAnchor)((int)a / 3 * 3 + 1) : a;
            style.wordWrap = keepWrap || wrap;
            Color prev = GUI.color;
            if (shadow)
            {
                GUI.color = new Color(0f, 0f, 0f, prev.a * color.a * 0.6f);
                GUI.Label(new Rect(r.x + 1f, r.y + 2f, r.width, r.height), text, style);
            }
            GUI.color = prev * color;
            GUI.Label(r, text, style);
            GUI.color = prev;
            style.alignment = keepAnchor;
            style.wordWrap = keepWrap;
        }

        /// <summary>Text with a black outline `thickness` px wide on four sides; `heavy` adds a drop
        /// shadow under it. The outline takes the text's alpha.</summary>
        public static void Outlined(Rect r, string text, GUIStyle style, Color color, float thickness = 1f, bool heavy = false)
        {
            if (string.IsNullOrEmpty(text)) return;
            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, prev.a * color.a);
            float t = thickness;
            if (heavy) GUI.Label(new Rect(r.x + t, r.y + 2f * t, r.width, r.height), text, style);
            GUI.Label(new Rect(r.x - t, r.y, r.width, r.height), text, style);
            GUI.Label(new Rect(r.x + t, r.y, r.width, r.height), text, style);
            GUI.Label(new Rect(r.x, r.y - t, r.width, r.height), text, style);
            GUI.Label(new Rect(r.x, r.y + t, r.width, r.height), text, style);
            GUI.color = prev * color;
            GUI.Label(r, text, style);
            GUI.color = prev;
        }

        // --- controls ------------------------------------------------------------------------------

        // The click test: the engine's button over the rect, off while disabled or blocked.
        private static bool Press(Rect r, string text, GUIStyle style, bool enabled)
        {
            bool prev = GUI.enabled;
            GUI.enabled = prev && enabled && !_blocked;
            bool clicked = GUI.Button(r, text, style);
            GUI.enabled = prev;
            return clicked;
        }

        /// <summary>
        /// A button of the kind's colour: `icon` and the label centred, the candy `cost` (if not
        /// negative) after them. With `iconTexture` the picture is that texture (`iconUV` of it) and
        /// `icon` sits on its corner. `hole` says why the button is off or what it is doing, `tooltip`
        /// what it does; either shows on hover. `small` uses the small font; `returnTrue` answers on
        /// the press itself instead of the release.
        /// </summary>
        public static bool Button(Rect r, string label, ButtonKind kind = ButtonKind.Green, bool enabled = true,
            Texture icon = null, int cost = -1, string hole = null, bool small = false, Rect? iconUV = null,
            string tooltip = null, Texture iconTexture = null, bool returnTrue = false)
        {
            Event e = Event.current;
            if (returnTrue && enabled && e.type == EventType.MouseDown && e.button == 0 && MouseOver(r))
            {
                e.Use();
                return true;
            }
            GUIStyle textStyle = small ? Small : H3;
            Texture picture = iconTexture != null ? iconTexture : icon;
            float pic = picture != null ? Mathf.Min(r.height - (small ? 10f : 16f), small ? 26f : 34f) : 0f;
            float textW = TextWidth(label, textStyle);
            string costText = cost >= 0 ? Txt.Int(cost) : null;
            float candy = Mathf.Round(pic > 0f ? pic * 0.8f : Mathf.Min(r.height - 16f, 28f));
            float costTextW = TextWidth(costText, textStyle);
            float costW = costText != null ? candy + 4f + costTextW : 0f;
            float gap = pic > 0f && textW > 0f ? 8f : 0f;
            float costGap = costW > 0f && (pic > 0f || textW > 0f) ? 12f : 0f;
            float x = Mathf.Round(r.center.x - (pic + gap + textW + costGap + costW) / 2f);

            GUIStyle style = ButtonStyles[(int)kind];
            style.fontSize = textStyle.fontSize;
            style.padding.left = Mathf.RoundToInt(x + pic + gap - r.x);
            Color prev = GUI.color;
            if (!enabled) GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * 0.45f);
            bool clicked = Press(r, label ?? "", style, enabled);

            if (pic > 0f)
            {
                var pr = new Rect(x, r.center.y - pic / 2f, pic, pic);
                if (iconUV.HasValue) GUI.DrawTextureWithTexCoords(pr, picture, iconUV.Value);
                else GUI.DrawTexture(pr, picture, ScaleMode.ScaleToFit);
                if (iconTexture != null && icon != null)
                    GUI.DrawTexture(new Rect(pr.xMax - pic * 0.45f, pr.yMax - pic * 0.45f, pic * 0.55f, pic * 0.55f), icon, ScaleMode.ScaleToFit);
            }
            if (costText != null)
            {
                float cx = x + pic + gap + textW + costGap;
                Sprite(new Rect(cx, r.center.y - candy / 2f, candy, candy), PixelArt.Candy);
                Label(new Rect(cx + candy + 4f, r.y, costTextW + 4f, r.height), costText, textStyle, Text);
            }
            GUI.color = prev;

            string hint = hole ?? tooltip;
            if (hint != null && e.type == EventType.Repaint && MouseOver(r)) Tooltip(hint);
            // A press-time button already answered on the press, not again on the release.
            return clicked && !returnTrue;
        }

        /// <summary>A tab with its icon at the left; the selected one is lit.</summary>
        public static bool Tab(Rect r, string label, Texture2D icon, bool selected)
        {
            bool clicked = Press(r, label, selected ? _tabOn : _tab, true);
            float side = Mathf.Min(r.height - 12f, 30f);
            Icon(new Rect(r.x + 12f, r.center.y - side / 2f, side, side), icon, selected ? 1f : 0.7f);
            return clicked;
        }

        /// <summary>An invisible button over a whole row; `hover` is 1 while the mouse is on it.</summary>
        public static bool RowButton(Rect r, out float hover)
        {
            hover = MouseOver(r) ? 1f : 0f;
            return Press(r, "", _row, true);
        }

        /// <summary>A check box; `flash` (0..1) lights it up.</summary>
        public static void Check(Rect r, bool on, float flash)
        {
            Inset(r);
            if (flash > 0.01f) Solid(r, new Color(1f, 0.9f, 0.6f, 0.25f * flash));
            if (on) Icon(Shrink(r, 4f), PixelArt.Icon(UiIcon.Check), Good);
        }

        /// <summary>
        /// A perk chip: icon and label in the colour; the compact `value` when the label does not
        /// fit. The tooltip (null for none) shows on hover.
        /// </summary>
        public static void Chip(Rect r, Texture icon, string label, Color color, string tooltip, Color? tooltipColor = null, string value = null)
        {
            Inset(r);
            float side = Mathf.Min(r.height - 8f, 28f);
            Icon(new Rect(r.x + 6f, r.center.y - side / 2f, side, side), icon);
            var text = new Rect(r.x + side + 12f, r.y, Mathf.Max(0f, r.width - side - 16f), r.height);
            GUIStyle style = r.height >= 34f ? Small : Tiny;
            Label(text, value != null && TextWidth(label, style) > text.width ? value : label, style, color);
            if (tooltip != null && Event.current.type == EventType.Repaint && MouseOver(r)) Tooltip(tooltip, tooltipColor ?? Text);
        }

        /// <summary>A progress bar with its icon at the left and the label over it.</summary>
        public static void Bar(Rect r, float fill, Color fillColor, string label, Texture icon)
        {
            Inset(r);
            fill = Mathf.Clamp01(fill);
            if (fill > 0f) Solid(new Rect(r.x + 3f, r.y + 3f, (r.width - 6f) * fill, r.height - 6f), fillColor);
            float side = r.height + 6f;
            Icon(new Rect(r.x - 6f, r.center.y - side / 2f, side, side), icon);
            Label(new Rect(r.x + 12f, r.y, r.width - 24f, r.height), label, r.height >= 30f ? Small : Tiny, Text, TextAnchor.MiddleCenter, true);
        }

        // --- scrolling -----------------------------------------------------------------------------

        /// <summary>
        /// Opens a clipped view; the caller draws in its coordinates, moved up by `scroll` itself.
        /// Clamps `scroll`, draws the scroll bar (a press on it puts the thumb there) and
        /// returns the width left for the content.
        /// </summary>
        public static float BeginScroll(Rect view, float contentHeight, ref float scroll)
        {
            float max = Mathf.Max(0f, contentHeight - view.height);
            if (max > 0f)
            {
                var track = new Rect(view.xMax - ScrollBarWidth, view.y, ScrollBarWidth, view.height);
                Event e = Event.current;
                if (e.type == EventType.MouseDown && MouseOver(track))
                {
                    scroll = (e.mousePosition.y - view.y) / view.height * contentHeight - view.height / 2f;
                    e.Use();
                }
                scroll = Mathf.Clamp(scroll, 0f, max);
                float thumb = Mathf.Max(24f, view.height * view.height / contentHeight);
                Inset(track);
                Fill(new Rect(track.x, view.y + (view.height - thumb) * scroll / max, ScrollBarWidth, thumb), ThumbFill, "Ui.Thumb");
            }
            else scroll = 0f;
            GUI.BeginGroup(view);
            _scrollView = new Rect(0f, 0f, view.width, view.height);
            return max > 0f ? view.width - ScrollBarWidth - 6f : view.width;
        }

        public static void EndScroll()
        {
            _scrollView = null;
            GUI.EndGroup();
        }
    }
}
