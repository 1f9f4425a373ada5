using System;
using Gnomes.Net;
using Gnomes.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Gnomes.UI
{
    /// <summary>
    /// Shows the gnome team's candies beside the game's meta-currency counter on the HUD. It does so while the
    /// player has a team, a fairy exists and the server is compatible. The overlay is a copy of the game's
    /// counter row: a new instance of the row's own template when there is one, otherwise built from the
    /// row's resolved styles. It follows the row's position and scale and pops when the count changes. If the
    /// row cannot be found for a while, the count is drawn through IMGUI instead.
    /// </summary>
    internal class HudCandyCounter : MonoBehaviour
    {
        /// <summary>
        /// Length of a pop in unscaled seconds; AnimatePop maps the elapsed time to t in [0, 1).
        /// </summary>
        const float PopSeconds = 0.35f;

        Hud _hud;
        VisualElement _coin;                                  // the HUD row we attached next to
        Label _coinCount;                                     // its count label: source of colour and typography
        VisualElement _root;                                  // non-interactive overlay owned by this mod
        VisualElement _box;
        VisualElement _icon;
        Label _count;

        /// <summary>
        /// NaN never compares approximately equal, so the first measured Sync always writes top,
        /// left and scale.
        /// </summary>
        float _lastTop = float.NaN, _lastLeft = float.NaN, _lastScale = float.NaN;
        /// <summary>
        /// int.MinValue marks that no count has been shown yet, so the first count does not pop.
        /// </summary>
        int _shownCandies = int.MinValue;
        /// <summary>
        /// Far in the past: t is about 28 before any pop, so AnimatePop stays idle.
        /// </summary>
        float _popStart = -10f;
        Color _countColor = Color.white;                      // the game's counter color: restores after a pop
        /// <summary>
        /// -1 while the counter is not wanted; otherwise the moment it became wanted, which times
        /// the IMGUI fallback.
        /// </summary>
        float _wantedSince = -1f;
        bool _visible;

        int _popDirection;
        bool _popping;
        float _nextAttach;
        bool _imguiFallback;
        float _nextErrorLog;

        GUIStyle _fallbackStyle;                              // IMGUI style for the fallback

        static bool Wanted =>
            ClientState.HasTeam && FairyEntity.Current != null && GnomeNet.ServerCompatible &&
            GameManager.Instance != null && GameManager.Instance.LocalPlayer != null;

        void LateUpdate()
        {
            try { Tick(); }
            catch (Exception ex)                              // never let the overlay throw into the HUD's own update
            {
                // At most one warning every 10 seconds, so a fault that repeats each frame does
                // not flood the log.
                if (Time.unscaledTime >= _nextErrorLog)
                {
                    _nextErrorLog = Time.unscaledTime + 10f;
                    Plugin.Log.LogWarning("Gnomes: erro no contador de doces do HUD: " + ex.Message);
                }
                // Drop the overlay and wait 5 seconds before attaching again, rather than failing
                // every frame.
                Detach();
                _nextAttach = Time.unscaledTime + 5f;
            }
        }

        void OnDestroy() => Detach();

        void Tick()
        {
            var hud = Hud.Instance;

            // The game can swap its HUD document on scene transitions while this MonoBehaviour survives.
            if (_root != null && (hud != _hud ||
                                  _root.panel == null || _coin == null ||
                                  _coin.panel == null ||
                                  _root.parent != _coin.parent))
                Detach();

            // Resetting _wantedSince restarts the 10-second fallback delay the next time the
            // counter is wanted.
            if (!Wanted || hud == null)
            {
                _wantedSince = -1f;
                _imguiFallback = false;
                SetVisible(false);
                return;
            }
            if (_wantedSince < 0f) _wantedSince = Time.unscaledTime;

            if (_root == null)
            {
                if (Time.unscaledTime < _nextAttach) return;   // the world HUD comes and goes, try every two seconds
                _nextAttach = Time.unscaledTime + 2f;
                if (!Attach(hud))
                {
                    // Attach keeps being retried every two seconds; IMGUI takes over only after 10
                    // seconds of failures.
                    _imguiFallback = Time.unscaledTime - _wantedSince > 10f;
                    return;
                }
            }

            _imguiFallback = false;
            Sync();
        }

        bool Attach(Hud hud)
        {
            VisualElement coinBox = hud.hudDocument?.rootVisualElement?.Q<VisualElement>("MetaCurrencyContainer");
            VisualElement coin = coinBox?.parent;              // the row the game carries: icon + count
            if (coin == null || coin.parent == null) return false;   // not in a tree yet

            _hud = hud;
            _coin = coin;
            // May be null; the colour copy and BuildFromResolvedStyles both check it.
            _coinCount = coinBox.Q<Label>("Count");

            // A new instance of the row's own template carries the game's layout and localized labels.
            var template = (coin as TemplateContainer)?.templateSource;
            if (template != null)
            {
                TemplateContainer instance = template.Instantiate();
                _root = instance;
                _box = instance.Q<VisualElement>("MetaCurrencyContainer");
                _icon = _box?.Q<VisualElement>("Icon");
                _count = _box?.Q<Label>("Count");
            }
            // Also taken when the template instance lacks any of the three named elements; that
            // instance is then replaced.
            if (_box == null || _icon == null || _count == null)
                BuildFromResolvedStyles(coinBox);

            _root.name = "GnomesCandyCounter";
            _box.name = "GnomesCandyContainer";
            _icon.name = "GnomesCandyIcon";
            _count.name = "GnomesCandyCount";
            // Ignoring picking keeps the overlay from taking pointer events meant for the HUD
            // beneath it.
            _root.pickingMode = _box.pickingMode = _icon.pickingMode = _count.pickingMode = PickingMode.Ignore;

            // The row's classes let the game's stylesheet rules match the overlay too.
            foreach (string cls in coin.GetClasses())
                _root.AddToClassList(cls);

            // Positioned absolutely beside the game's row; the size follows the content.
            _root.style.position = Position.Absolute;
            _root.style.right = _root.style.bottom = _root.style.width = _root.style.height = StyleKeyword.Auto;
            // Neutral transform: Sync sets the scale.
            _root.style.translate = new Translate(0f, 0f);
            _root.style.rotate = new Rotate(0f);
            _root.style.scale = new Scale(Vector3.one);

            _icon.style.backgroundImage = new Background(PixelArt.Candy.texture);

            // Read once per attach; every pop fades back to this colour.
            if (_coinCount != null) _countColor = _coinCount.resolvedStyle.color;
            if (_countColor.a <= 0.01f) _countColor = Color.white;                   // an invisible colour would hide the count
            _shownCandies = int.MinValue;                                            // the first count set in Sync does not pop
            // Forces Sync to write position and scale again for this new element.
            _lastTop = _lastLeft = _lastScale = float.NaN;
            _root.style.display = DisplayStyle.Flex;
            // With _visible false while display is Flex, the next SetVisible call writes display
            // whichever value it gets.
            _visible = false;

            VisualElement rowParent = coin.parent;
            // Inserted as the row's next sibling; Tick detaches whenever the overlay's parent
            // stops being the row's parent.
            rowParent.Insert(rowParent.IndexOf(coin) + 1, _root);
            Plugin.Log.LogInfo("Gnomes: contador de doces no HUD (" + (template != null ? "template MetaCurrency" : "estilos copiados da moeda") + ").");
            return true;
        }

        // No template: mirror the coin's resolved geometry and typography onto an inert twin.
        void BuildFromResolvedStyles(VisualElement coinBox)
        {
            VisualElement coinIcon = coinBox.Q<VisualElement>("Icon");
            _root = new VisualElement();
            _box = new VisualElement();
            _icon = new VisualElement();
            _count = new Label("0");
            _root.Add(_box);
            _box.Add(_icon);
            _box.Add(_count);

            var rs = coinBox.resolvedStyle;
            _box.style.flexDirection = rs.flexDirection;
            _box.style.alignItems = rs.alignItems;
            _box.style.backgroundColor = rs.backgroundColor;
            _box.style.borderTopLeftRadius = rs.borderTopLeftRadius;
            _box.style.borderTopRightRadius = rs.borderTopRightRadius;
            _box.style.borderBottomLeftRadius = rs.borderBottomLeftRadius;
            _box.style.borderBottomRightRadius = rs.borderBottomRightRadius;
            _box.style.marginTop = rs.marginTop;
            _box.style.marginBottom = rs.marginBottom;
            _box.style.marginLeft = rs.marginLeft;
            _box.style.marginRight = rs.marginRight;

            if (coinIcon != null)
            {
                var iconStyle = coinIcon.resolvedStyle;
                _icon.style.width = iconStyle.width;
                _icon.style.height = iconStyle.height;
                _icon.style.marginLeft = iconStyle.marginLeft;
                _icon.style.marginRight = iconStyle.marginRight;
                _icon.style.flexShrink = 0f;
            }
            else
            {
                // Without the game's icon, a fixed 60 by 60 icon with a 5-pixel left margin, the
                // same sizes the IMGUI fallback uses at 1080p.
                _icon.style.width = 60;
                _icon.style.height = 60;
                _icon.style.marginLeft = 5;
            }

            if (_coinCount != null)
            {
                var countStyle = _coinCount.resolvedStyle;
                _count.style.unityFontDefinition = countStyle.unityFontDefinition;
                _count.style.fontSize = countStyle.fontSize;
                _count.style.color = countStyle.color;
                _count.style.unityTextAlign = countStyle.unityTextAlign;
                _count.style.alignSelf = countStyle.alignSelf;
                _count.style.marginLeft = countStyle.marginLeft;
                _count.style.marginRight = countStyle.marginRight;
                _count.style.marginTop = countStyle.marginTop;
                _count.style.marginBottom = countStyle.marginBottom;
                // Padding is zeroed, not copied.
                _count.style.paddingLeft = _count.style.paddingRight = 0;
                _count.style.paddingTop = _count.style.paddingBottom = 0;
                _count.style.unityTextOutlineColor = countStyle.unityTextOutlineColor;
                _count.style.unityTextOutlineWidth = countStyle.unityTextOutlineWidth;
            }
        }

        void Detach()
        {
            // Detach also runs from the exception handler and OnDestroy, so removing the element
            // must not throw.
            if (_root != null) { try { _root.RemoveFromHierarchy(); } catch { } }
            _root = _box = _icon = null;
            _count = null;
            _coin = null;
            _coinCount = null;
            _hud = null;
            _visible = false;
        }

        void Sync()
        {
            var rs = _coin.resolvedStyle;
            // A row that is hidden, invisible or nearly transparent hides the overlay too.
            bool shown = rs.display != DisplayStyle.None && rs.visibility == Visibility.Visible && rs.opacity > 0.01f;
            var cl = _coin.layout;                            // layout rect, before any scale
            // A height of 1 pixel or less means the row has not been laid out yet.
            if (!shown || float.IsNaN(cl.height) || cl.height <= 1f) { SetVisible(false); return; }

            VisualElement parent = _root.parent;
            var cb = _coin.worldBound;                        // rendered rect: includes any CSS scale
            if (parent == null || float.IsNaN(cb.width) || cb.width <= 1f) { SetVisible(false); return; }

            // world → parent space
            Vector2 tl = parent.WorldToLocal(new Vector2(cb.xMin, cb.yMin));   // top-left, parent space
            Vector2 br = parent.WorldToLocal(new Vector2(cb.xMax, cb.yMax));   // bottom-right, parent space
            // The overlay's own unscaled width from the last layout pass.
            float natural = _root.layout.width;
            if (float.IsNaN(natural) || natural <= 1f)        // first frame: let the engine measure us once
            {
                // Hidden still takes layout space, so the engine measures the width without
                // anything being drawn.
                _root.style.visibility = Visibility.Hidden;
                _root.style.left = tl.x;
                _root.style.top = br.y;
                SetVisible(true);
                return;
            }
            float h = br.y - tl.y;                            // rendered height of the coin row
            // Rendered over laid-out height gives the row's scale: 60 rendered over 40 laid out
            // gives 1.5. A NaN or tiny result falls back to 1.
            float scale = cl.height > 1f ? h / cl.height : 1f;
            if (float.IsNaN(scale) || scale <= 0.05f) scale = 1f;

            // Styles are written only when a value moves, so a steady frame writes no inline
            // style.
            if (!Mathf.Approximately(scale, _lastScale))
            {
                _lastScale = scale;
                _root.style.transformOrigin = new TransformOrigin(0f, 0f);
                _root.style.scale = new Scale(new Vector3(scale, scale, 1f));
            }

            // right-aligned with the coin row, below it with a gap of 12% of its rendered height
            float margin = h * 0.12f;
            // For a rendered height of 60 the gap is 7.2, so the top sits 7.2 below the row's
            // bottom edge.
            float top = br.y + margin;
            // The origin is top-left, so the scaled box spans left to left + natural * scale. With
            // a right edge of 800, width 100 and scale 1.5, left is 650. _lastLeft holds this
            // left value.
            float left = br.x - natural * scale;
            if (!Mathf.Approximately(top, _lastTop)) { _lastTop = top; _root.style.top = top; }
            if (!Mathf.Approximately(left, _lastLeft)) { _lastLeft = left; _root.style.left = left; }
            _root.style.visibility = Visibility.Visible;

            int candies = ClientState.Team.Candies;
            if (candies != _shownCandies)
            {
                // +1 for a gain, -1 for a loss; this picks the size and colour of the pop.
                if (_shownCandies != int.MinValue) { _popStart = Time.unscaledTime; _popDirection = candies > _shownCandies ? 1 : -1; }
                _shownCandies = candies;
                _count.text = Txt.Int(candies);
            }
            AnimatePop();
            SetVisible(true);
        }

        void AnimatePop()
        {
            float t = (Time.unscaledTime - _popStart) / PopSeconds;
            if (t >= 0f && t < 1f)
            {
                _popping = true;
                // Sine is 0 at both ends, damped towards the end. At t = 0.5 the bump is 0.8, so a
                // gain scales the box to 1.128.
                float bump = Mathf.Sin(t * Mathf.PI) * (1f - t * 0.4f);
                float s = 1f + (_popDirection > 0 ? 0.16f : 0.08f) * bump;
                _box.style.scale = new Scale(new Vector3(s, s, 1f));
                Color popColor = _popDirection > 0 ? new Color(1f, 0.85f, 0.45f) : new Color(1f, 0.55f, 0.55f);
                // The colour fades from the pop colour back to the game's counter colour over the
                // pop.
                _count.style.color = Color.Lerp(popColor, _countColor, t);
            }
            else if (_popping)
            {
                // Runs once after a pop to restore exactly the resting scale and colour.
                _popping = false;
                _box.style.scale = new Scale(Vector3.one);
                _count.style.color = _countColor;
            }
        }

        void SetVisible(bool on)
        {
            // Skips redundant writes; does nothing while detached.
            if (_root == null || _visible == on) return;
            _visible = on;
            _root.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // IMGUI fallback while the HUD row can't be found: drawn only during gameplay, in screen space.
        void OnGUI()
        {
            // Drawing only on Repaint draws once per frame, not once for each GUI event.
            if (!_imguiFallback || !Wanted || Event.current.type != EventType.Repaint) return;
            // Hidden outside the Gameplay input state, so it never covers a menu.
            if (InputManager.Instance != null && InputManager.Instance.CurrentInputState != InputManager.InputState.Gameplay) return;
            Ui.EnsureStyles();

            // Sizes scale with screen height against 1080: at 1440 s is 1.333 and the font size is
            // 67.
            float s = Screen.height / 1080f;
            int size = Mathf.RoundToInt(50f * s);     // the vanilla UI Document is sized for 1080p
            // The style is rebuilt when the game font changes, e.g. from null to loaded.
            if (_fallbackStyle == null || _fallbackStyle.font != Ui.GameFont)
                _fallbackStyle = new GUIStyle(GUI.skin.label)
                {
                    font = Ui.GameFont,
                    alignment = TextAnchor.MiddleRight,
                    clipping = TextClipping.Overflow
                };
            // Without the game font, the default font is drawn at 70% so it fits the same box.
            _fallbackStyle.fontSize = Ui.GameFont != null ? size : Mathf.RoundToInt(size * 0.7f);

            string text = Txt.Int(ClientState.Team.Candies);
            float textWidth = Ui.TextWidth(text, _fallbackStyle);
            float boxHeight = 60f * s;
            float boxWidth = 79f * s + textWidth;
            // The right edge stays 55 * s from the screen edge; the box grows leftwards with the
            // text width.
            var box = new Rect(Screen.width - 55f * s - boxWidth, 125f * s, boxWidth, boxHeight);
            Ui.Solid(box, new Color(0f, 0f, 0f, 0.55f));
            Ui.Sprite(new Rect(box.x + 5f * s, box.y, 60f * s, boxHeight), PixelArt.Candy);
            Ui.Label(new Rect(box.x + 69f * s, box.y, textWidth + 4f, boxHeight), text, _fallbackStyle, Color.white);
        }
    }
}
