using Catedral;
using System.Collections.Generic;
using Gnomes.Net;
using Gnomes.World;
using UnityEngine;

namespace Gnomes.UI
{
    /// <summary>
    /// Floating tags above every gnome: hat, name, level badge, health and potion bars, and the item bar below them.
    /// Also draws the centered notice line (pickups, spawns, rare loot).
    /// </summary>
    internal class GnomeHud : MonoBehaviour
    {
        private int _stylesSize = -1;
        private float _scale = 1f;
        private int _itemCountSize = 18; // item counter font, recomputed with the display scale
        private readonly Dictionary<int, float> _levelAlpha = new Dictionary<int, float>();
        private readonly Dictionary<int, string> _knockedTexts = new Dictionary<int, string>();
        private int _knockedTextsVersion = -1;

        // Tag anchor: the world point the tag's bottom edge is centered on, measured from the gnome's origin.
        internal const float TagHeight = 1.72f;
        internal const float KnockedTagHeight = 0.9f;    // gnome lying on the ground
        internal const float TagMaxDistance = 18f;
        internal const float TagFadeBand = 3f;
        private const float LevelDistance = 4f;          // how close you have to be for the Lvl badge to show
        private const float ItemSquare = 30f;
        private const float ItemGap = 3f;

        // "Lvl N" texts cached per language version, so the badge doesn't allocate a string every frame.
        private static readonly string[] LevelTexts = new string[100];
        private static int _levelTextsVersion = -1;
        private static string LevelText(int level)
        {
            // The cached strings carry the language prefix, so a language change clears them all.
            // Each slot is then rebuilt on its next use.
            if (_levelTextsVersion != Lang.Version) { System.Array.Clear(LevelTexts, 0, LevelTexts.Length); _levelTextsVersion = Lang.Version; }
            string prefix = Lang.T("Nv ", "Lvl ");
            // Levels outside 0..99 have no slot and build a new string on every call.
            if (level < 0 || level >= LevelTexts.Length) return prefix + Txt.Int(level);
            return LevelTexts[level] ?? (LevelTexts[level] = prefix + level);
        }

        private string _notice;
        private NoticeStyle _noticeKind;
        private float _noticeUntil;
        private float _noticeStart;
        // A notice with a rarity tint has its "{r}" placeholder replaced by the rarity name, which is drawn in the rarity's color
        // between the text before and after it.
        private string _noticePre, _noticeWord, _noticePost;
        private Color _noticeTint;

        // GUIStyles built lazily — GUI.skin is only available inside OnGUI. Rebuilt when the display scale or the game font changes.
        private GUIStyle _nameStyle, _nameCenterStyle, _badgeStyle, _hintStyle, _noticeStyle, _noticeLeftStyle;
        private Font _stylesFont;

        private void Awake()
        {
            GnomeNet.OnNotice += m =>
            {
                // A legendary notice outranks ordinary ones until it expires; another legendary one replaces it.
                if (_noticeKind == NoticeStyle.Legendary && m.Style != NoticeStyle.Legendary && Time.unscaledTime < _noticeUntil) return;
                string text = m.Localized;
                if (!string.IsNullOrEmpty(m.ItemId) && text != null) text = text.Replace("{i}", ItemInfo.Name(m.ItemId));
                _notice = text;
                _noticeKind = m.Style;
                // This is cleared first so an untinted notice never reuses the previous notice's
                // split parts.
                _noticeWord = null;
                int tag = m.RarityTint > 0 && text != null ? text.IndexOf("{r}", System.StringComparison.Ordinal) : -1;
                if (tag >= 0)
                {
                    // RarityTint is 1-based, and 0 means no tint. 1 maps to the first tier, and
                    // anything past Mythical is clamped to Mythical.
                    Rarity tier = (Rarity)Mathf.Clamp(m.RarityTint - 1, 0, (int)Rarity.Mythical);
                    _noticePre = text.Substring(0, tag);
                    _noticeWord = PixelArt.RarityName(tier);
                    // The +3 skips the three characters of "{r}". Only the first placeholder is
                    // split out.
                    _noticePost = text.Substring(tag + 3);
                    _noticeTint = PixelArt.RarityColor(tier);
                    // _notice keeps the joined plain text as well, for any reader that ignores the
                    // split parts.
                    _notice = _noticePre + _noticeWord + _noticePost;
                }
                _noticeStart = Time.unscaledTime;
                // Unscaled time, so a changed time scale doesn't stretch or freeze the notice.
                // Legendary notices last 6 s and the rest 3 s.
                _noticeUntil = Time.unscaledTime + (m.Style == NoticeStyle.Legendary ? 6f : 3f);
            };
        }

        /// <summary>Y of the top of the notice: normally a fifth of the way down the screen, but if the shop is open and the notice
        /// would sit over it, put it in the gap above or below the window (or, with no room, over its lower edge).</summary>
        private float NoticeY(float height)
        {
            float top = Screen.height * 0.2f;
            if (ShopWindow.Instance == null || !ShopWindow.Instance.IsOpen) return top;
            Rect p = ShopWindow.PanelScreenRect;
            // If the notice band doesn't overlap the shop panel vertically, it stays at its usual
            // place.
            if (top + height <= p.y || top >= p.yMax) return top;
            // The 2 px keeps the notice from touching the window edge.
            if (p.y >= height + 2f) return p.y - height - 2f;                                // gap above the window
            if (Screen.height - p.yMax >= height + 2f) return p.yMax + 2f;                   // gap below the window
            return p.yMax - height;                                                          // no room: over the window's lower edge
        }

        /// <summary>While the shop or stash window is open, the gnome tags stay hidden; the notice line is still drawn.</summary>
        private void OnGUI()
        {
            GUI.depth = -1001; // in front of the game's own UI
            if (Event.current.type != EventType.Repaint) return;   // overlays draw in the repaint pass only
            EnsureStyles();
            Camera cam = GnomeCamera.Get();
            FirstPersonController player = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
            // Either window hides every tag. The notice is still drawn below.
            bool windowOpen = (StashWindow.Instance != null && StashWindow.Instance.IsOpen) || (ShopWindow.Instance != null && ShopWindow.Instance.IsOpen);
            GnomeEntity talkingTo = DialogWindow.Instance != null ? DialogWindow.Instance.Gnome : null;

            if (cam != null && player != null && !windowOpen)
            {
                foreach (GnomeEntity gnome in GnomeEntity.All)
                {
                    if (gnome == null || !gnome.TryGetState(out GnomeStateMsg s)) continue;
                    if (talkingTo != null && gnome != talkingTo) continue;   // chatting: only the gnome you're talking to keeps its tag
                    // Gnomes in the None state get no tag.
                    if (s.State == GnomeState.None) continue;
                    DrawTag(cam, player, gnome, s, gnome == talkingTo);
                }
            }

            DrawNotice();
        }

        private void DrawTag(Camera cam, FirstPersonController player, GnomeEntity gnome, in GnomeStateMsg s, bool talkingTo)
        {
            bool knocked = s.State == GnomeState.KnockedOut;
            Vector3 worldTop = gnome.transform.position + Vector3.up * (knocked ? KnockedTagHeight : TagHeight);

            // Knocked-out gnomes with the marker setting off keep their tag at any distance, at full opacity.
            bool knockedNoMarker = knocked && !MarkerConfig.On;

            // This is measured to the tag anchor, not the gnome's origin. The Lvl badge below uses
            // the origin instead.
            float distance = Vector3.Distance(player.transform.position, worldTop);
            if (!knockedNoMarker && !talkingTo && distance > TagMaxDistance) return;

            Vector3 sp = cam.WorldToScreenPoint(worldTop);
            if (sp.z <= 0f) return;   // behind the camera

            float scale = _scale;

            // Fade instead of popping at the edge of the range
            float alpha = knockedNoMarker || talkingTo ? 1f : Mathf.Clamp01((TagMaxDistance - distance) / TagFadeBand);
            if (alpha <= 0.01f) return;
            // Screen points count y from the bottom, while GUI rects count from the top.
            float anchorGuiY = Screen.height - sp.y;

            // --- name plate ------------------------------------------------------------------
            // Pixel-art hat in a square, next to the outlined name.
            string name = GnomeNet.KindName(s.Kind);
            float nameWidth = Ui.TextWidth(name, _nameStyle);
            float square = Mathf.Round(24f * scale);
            float padding = Mathf.Round(10f * scale);
            float height = Mathf.Round(36f * scale);
            // At scale 1 this is 10 + 24 + 6 + 10 = 50 px plus the name's width.
            float width = padding + square + 6f * scale + nameWidth + padding;
            // The plate's bottom edge sits on the anchor. Rounding keeps the plate on whole
            // pixels.
            var plate = new Rect(Mathf.Round(sp.x - width / 2f), Mathf.Round(anchorGuiY - height), width, height);
            Color saved = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            Ui.PlateStyle.Draw(plate, false, false, false, false);
            GUI.DrawTexture(new Rect(plate.x + padding, plate.y + (height - square) / 2f, square, square), PixelArt.HatIcon(s.Kind, false));

            Color nameBase = s.Angry ? new Color(1f, 0.42f, 0.36f, 1f) : (knocked ? new Color(0.75f, 0.75f, 0.78f, 1f) : new Color(1f, 0.93f, 0.78f, 1f));
            float thickness = Mathf.Max(1f, 1.4f * scale);
            Ui.Outlined(new Rect(plate.x + padding + square + 6f * scale, plate.y - 1f, nameWidth + 4f, height),
                name, _nameStyle, nameBase, thickness);
            GUI.color = saved;

            // "Lvl N" — a small badge to the right of the plate: fades in within LevelDistance (or while talking to the gnome) and
            // slides into place as it does. Knocked-out gnomes never show it.
            int key = gnome.gameObject.GetInstanceID();
            // An unseen gnome reads 0, so its badge fades in from nothing.
            _levelAlpha.TryGetValue(key, out float levelAlpha);
            float dist = Vector3.Distance(player.transform.position, gnome.transform.position);
            bool near = (talkingTo || dist <= LevelDistance) && !knocked;
            // The fade moves at 7 per second, with delta capped at 0.1 s so a hitch moves it at
            // most 0.7. A full fade takes about 0.14 s.
            levelAlpha = Mathf.MoveTowards(levelAlpha, near ? 1f : 0f, Mathf.Min(0.1f, Time.unscaledDeltaTime) * 7f);
            // Clearing resets every tracked badge to 0, so nearby badges briefly fade in again.
            if (_levelAlpha.Count > 32 && !_levelAlpha.ContainsKey(key)) _levelAlpha.Clear();   // drop stale entries once the table grows
            _levelAlpha[key] = levelAlpha;
            if (levelAlpha > 0.01f)
            {
                string levelText = LevelText(s.Level);
                float levelWidth = Ui.TextWidth(levelText, _badgeStyle) + 18f * scale;   // padding so the border never hugs the text
                float levelHeight = height - 4f * scale;
                float slide = (1f - levelAlpha) * 10f * scale;                    // up to 10 gui px off its place while fading in
                var lvPlate = new Rect(plate.xMax + 5f * scale - slide, plate.y + 2f * scale, levelWidth, levelHeight);   // 5px right of the plate; top edge 2px below the plate's
                // The badge fade is multiplied by the tag's distance fade.
                GUI.color = new Color(1f, 1f, 1f, levelAlpha * alpha);
                Ui.BadgeStyle.Draw(lvPlate, false, false, false, false);
                GUI.color = new Color(0.17f, 0.1f, 0.03f, levelAlpha * alpha);                    // dark bronze
                GUI.Label(new Rect(lvPlate.x, lvPlate.y - 1f * scale, lvPlate.width, lvPlate.height), levelText, _badgeStyle);
                GUI.color = saved;
            }

            if (knocked)
            {
                // Knocked-out gnomes return here and never show the health or potion bars.
                float barBottom = DrawKnockedOut(sp.x, plate.yMax, in s, distance, alpha);
                DrawItemBar(sp.x, barBottom, s.NetId, alpha);   // the item bar goes below the prompt
                return;
            }

            // --- health bar (only while hurt) ------------------------------------------------
            float barTop = plate.yMax + 4f * scale;
            // The bar shows only while hurt by more than 0.01. The MaxHp > 1 check keeps the ratio
            // off a zero or tiny maximum.
            if (s.MaxHp > 1f && s.Hp < s.MaxHp - 0.01f)
            {
                float t = Mathf.Clamp01(s.Hp / s.MaxHp);
                // Below 35% the low colour is used, so 30 of 100 HP gives 0.3 and the low colour.
                DrawThinBar(new Rect(sp.x - 50f * scale, barTop, 100f * scale, 10f * scale), t, t < 0.35f ? Ui.HpLow : Ui.HpFill, alpha);
                // 12 is the 10 px bar plus a 2 px gap.
                barTop += 12f * scale;
            }

            // --- potion progress (this gnome's own potion) -----------------------------------
            if (s.State == GnomeState.CraftingPotion || s.State == GnomeState.DrinkingPotion)
                barTop = DrawPotionBar(sp.x, barTop, in s, alpha);

            DrawItemBar(sp.x, barTop, s.NetId, alpha);
        }

        private void DrawItemBar(float centerX, float top, uint netId, float alpha)
        {
            GnomeItemBar.Bar bar = GnomeItemBar.Get(netId);
            // A gnome with no bar gets no item row and no reserved space.
            if (bar == null) return;
            float scale = _scale;
            float square = Mathf.Round(ItemSquare * scale);
            // The gap never drops below 2 px at small scales.
            float gap = Mathf.Max(2f, Mathf.Round(ItemGap * scale));
            float width = GnomeItemBar.Width(bar, square, gap);
            GnomeItemBar.Draw(bar, Mathf.Round(centerX - width / 2f), Mathf.Round(top), square, gap, _itemCountSize, alpha);
        }

        // Knocked out: pulsing red outlined text (with the distance when far away), then the revive bar while someone is
        // reviving, else the "hold E" hint. Returns the y just below, where the item bar goes.
        private float DrawKnockedOut(float centerX, float top, in GnomeStateMsg s, float distance, float alpha)
        {
            float scale = _scale;
            var prompt = new Rect(centerX - 160f * scale, top + 2f * scale, 320f * scale, 30f * scale);
            float pulse = 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 6f);   // gentle pulse, no hard strobe
            // The distance shows only beyond 12 m. It is rounded to whole metres, which keeps the
            // text cache small.
            string text = distance > 12f ? KnockedText(Mathf.RoundToInt(distance)) : Lang.T("NOCAUTE!", "DOWN!");
            Ui.Outlined(prompt, text, _nameCenterStyle, new Color(1f, 0.3f * pulse, 0.25f * pulse, alpha), Mathf.Max(1f, 1.4f * scale));
            if (s.ReviveProgress > 0f)
            {
                var bar = new Rect(centerX - 60f * scale, prompt.yMax + 2f * scale, 120f * scale, 12f * scale);
                DrawThinBar(bar, s.ReviveProgress, new Color(1f, 0.85f, 0.3f, 1f), alpha);
                return bar.yMax + 4f * scale;
            }
            // This starts 2 px above the prompt's bottom, so the two lines sit close together.
            var secondary = new Rect(centerX - 160f * scale, prompt.yMax - 2f * scale, 320f * scale, 26f * scale);
            Ui.Outlined(secondary, Lang.T("Segure E para reviver", "Hold E to revive"),
                _hintStyle, new Color(1f, 0.93f, 0.72f, alpha), Mathf.Max(1f, 1.2f * scale));
            return secondary.yMax + 2f * scale;
        }

        private string KnockedText(int meters)
        {
            if (_knockedTextsVersion != Lang.Version) { _knockedTexts.Clear(); _knockedTextsVersion = Lang.Version; }
            if (_knockedTexts.TryGetValue(meters, out string value)) return value;
            // The cache is emptied wholesale once it passes 512 entries.
            if (_knockedTexts.Count > 512) _knockedTexts.Clear();
            value = Lang.T("NOCAUTE! (" + meters + " m)", "DOWN! (" + meters + " m)");
            _knockedTexts[meters] = value;
            return value;
        }

        private float DrawPotionBar(float centerX, float top, in GnomeStateMsg s, float alpha)
        {
            float scale = _scale;
            bool drinking = s.State == GnomeState.DrinkingPotion;
            // Progress arrives on a 0–255 scale. 255 is a full bar and 128 is about half.
            float t = s.ActionProgress / 255f;
            var r = new Rect(centerX - 50f * scale, top, 100f * scale, 8f * scale);
            DrawThinBar(r, t, drinking ? new Color(0.45f, 1f, 0.45f) : new Color(0.4f, 0.9f, 0.85f), alpha);
            var hint = new Rect(centerX - 160f * scale, r.yMax, 320f * scale, 24f * scale);
            Ui.Outlined(hint, drinking ? Lang.T("Bebendo poção", "Drinking potion") : Lang.T("Fazendo poção", "Brewing potion"),
                _hintStyle, drinking ? new Color(0.6f, 1f, 0.6f, alpha) : new Color(0.65f, 1f, 0.95f, alpha), Mathf.Max(1f, 1.2f * scale));
            return hint.yMax + 2f * scale;
        }

        /// <summary>Thin bar: dark background, fill drawn with the bar style when tall enough.</summary>
        private void DrawThinBar(Rect r, float fill, Color color, float alpha)
        {
            Color saved = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.8f * alpha);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            // The fill is inset 1 px on each side, with fill clamped to 0..1. A 100 px bar at 0.5
            // fills 49 px.
            var f = new Rect(r.x + 1f, r.y + 1f, (r.width - 2f) * Mathf.Clamp01(fill), r.height - 2f);
            // Fills under half a pixel are skipped entirely.
            if (f.width > 0.5f)
            {
                GUI.color = new Color(color.r, color.g, color.b, alpha);
                // The bar style is used only for fills at least 6 px tall, and thinner fills get a
                // flat texture.
                if (f.height >= 6f) { Ui.BarFillStyle.Draw(f, false, false, false, false); }
                else GUI.DrawTexture(f, Texture2D.whiteTexture);
            }
            GUI.color = saved;
        }

        private void DrawNotice()
        {
            // There is nothing to draw before the first notice or after it expires.
            if (_notice == null || Time.unscaledTime >= _noticeUntil) return;
            EnsureStyles();
            float scale = _scale;
            bool legendary = _noticeKind == NoticeStyle.Legendary;
            float age = Time.unscaledTime - _noticeStart;
            // The notice fades in over 0.12 s and out over its last 0.35 s. At age 0.06 s the fade
            // is 0.5.
            float fade = Mathf.Min(1f, age / 0.12f) * Mathf.Min(1f, (_noticeUntil - Time.unscaledTime) / 0.35f);
            // Pop: the notice enters slightly enlarged and relaxes in ~0.15s; legendary notices also pulse gently.
            float punch = legendary ? 1f + 0.05f * Mathf.Sin(Time.unscaledTime * 6f) : 1f;
            // The enlargement starts at +12% and decays to nothing by 0.15 s.
            punch += 0.12f * Mathf.Max(0f, 1f - age / 0.15f);
            // At scale 1 with the game font, an ordinary notice at age 0 gets 28 × 1.12 ≈ 31. The
            // fallback font is scaled to 70%.
            _noticeStyle.fontSize = Mathf.RoundToInt((legendary ? 36f : 28f) * scale * punch * (Ui.GameFont != null ? 1f : 0.7f));
            float height = 58f * scale;
            var rect = new Rect(0, NoticeY(height), Screen.width, height);
            // Notices that are neither Legendary nor Success are drawn red.
            Color c = _noticeKind == NoticeStyle.Legendary ? PixelArt.RarityColor(Rarity.Mythical) : _noticeKind == NoticeStyle.Success ? new Color(0.6f, 1f, 0.55f) : new Color(1f, 0.55f, 0.55f);
            c.a = fade;
            float thickness = Mathf.Max(1.2f, 2f * scale);
            if (_noticeWord == null) { Ui.Outlined(rect, _notice, _noticeStyle, c, thickness, true); return; }
            // The left-aligned style is also built at 34, so it has to copy this frame's size.
            _noticeLeftStyle.fontSize = _noticeStyle.fontSize;
            float wPre = Ui.TextWidth(_noticePre, _noticeLeftStyle), wWord = Ui.TextWidth(_noticeWord, _noticeLeftStyle), wPost = Ui.TextWidth(_noticePost, _noticeLeftStyle);
            // The three spans are centred as one line by hand, since each is drawn left-aligned.
            float x = Mathf.Round((Screen.width - wPre - wWord - wPost) / 2f);
            // The extra 4 px leaves room for the outline, so the last glyph isn't clipped.
            if (wPre > 0f) Ui.Outlined(new Rect(x, rect.y, wPre + 4f, rect.height), _noticePre, _noticeLeftStyle, c, thickness, true);
            x += wPre;
            // The rarity colour's own alpha is replaced by the notice fade.
            Ui.Outlined(new Rect(x, rect.y, wWord + 4f, rect.height), _noticeWord, _noticeLeftStyle, new Color(_noticeTint.r, _noticeTint.g, _noticeTint.b, fade), thickness, true);
            x += wWord;
            if (wPost > 0f) Ui.Outlined(new Rect(x, rect.y, wPost + 4f, rect.height), _noticePost, _noticeLeftStyle, c, thickness, true);
        }

        private void EnsureStyles()
        {
            Ui.EnsureStyles();
            // Scale is relative to 1080 px of height. 1440 gives 1.33, while 720 gives 0.67, which
            // is clamped up to 0.7.
            _scale = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.5f);
            Font font = Ui.GameFont;   // game font, else the fallback (Ui.cs)
            // The result is always even and at least 10. At scale 1 with the game font it is 2 × 9
            // = 18.
            _itemCountSize = Mathf.Max(10, 2 * Mathf.RoundToInt(9f * _scale * (font != null ? 1f : 0.7f)));
            // This rounded size is the rebuild key. Scale changes that round to the same size keep
            // the existing styles.
            int size = Mathf.RoundToInt(_scale * 20f);
            // The font sizes live in the styles, so they are rebuilt when the scale or the font changes.
            if (_nameStyle != null && size == _stylesSize && font == _stylesFont) return;
            _stylesSize = size;
            _stylesFont = font;
            float fontScale = font != null ? 1f : 0.7f;
            _nameStyle = HudStyle(font, Mathf.RoundToInt(28f * _scale * fontScale), TextAnchor.MiddleLeft);       // gnome name
            _nameCenterStyle = HudStyle(font, Mathf.RoundToInt(28f * _scale * fontScale), TextAnchor.MiddleCenter); // unconscious prompt
            _badgeStyle = HudStyle(font, Mathf.RoundToInt(23f * _scale * fontScale), TextAnchor.MiddleCenter);       // "Lvl" one step below the name
            _hintStyle = HudStyle(font, Mathf.RoundToInt(22f * _scale * fontScale), TextAnchor.MiddleCenter);        // caption one step below the prompt
            // 34 is only a starting value, because DrawNotice overwrites fontSize every frame.
            _noticeStyle = HudStyle(font, 34, TextAnchor.MiddleCenter);       // notice: size set per frame in DrawNotice
            _noticeLeftStyle = HudStyle(font, 34, TextAnchor.MiddleLeft);     // rarity notice: spans centered by hand
        }

        private static GUIStyle HudStyle(Font font, int size, TextAnchor anchor)
        {
            // White text on a copy of the skin's label; the fade and tint ride on GUI.color.
            return new GUIStyle(GUI.skin.label){font = font, fontSize = Mathf.Max(8, size), alignment = anchor,
                clipping = TextClipping.Overflow, wordWrap = false, richText = false, padding = new RectOffset(0, 0, 0, 0),
                normal = { textColor = Color.white }};
        }
    }
}
