using System;
using Catedral;
using Gnomes.Net;
using Gnomes.Server;
using Gnomes.World;
using UnityEngine;

namespace Gnomes.UI
{
    /// <summary>
    /// The Gnome Fairy menu. One window, with tabs for the three gnome kinds (Collector, Seller,
    /// Runner), the weapon shop, the blacksmith and the relics page. The team's candy total and a
    /// sell-weapons button sit in the header, and popups (sell, equip, evolution, backpack) open
    /// over the page.
    /// </summary>
    internal partial class ShopWindow : MonoBehaviour
    {
        private const float CardWidth = 760f;
        private const float CardPad = 26f;
        private const float CardTitleH = 44f;
        private const float TileSize = 92f;
        private const float TileGap = 12f;
        private const float TileValueH = 30f;
        private const float SellFooterH = 58f;
        private const float BagGapH = 16f;
        private const float BagTitleH = 36f;
        // The backpack popup's tiles.
        private const float BagTile = 76f;
        private const float BagGap = 10f;
        private const float BagMinWidth = 500f;
        private const int BagMaxColumns = 8;
        private CachedText _equipTitle;       // the Equip popup header -- recomposed only when its gnome changes
        private CachedText _backpackTitle;    // the Backpack popup header -- per kind and language
        private CachedText _backpackCount;    // the Backpack popup's N/M count
        private uint _backpackNetId;          // the gnome whose backpack the popup is showing
        private float _backpackOpenedAt;      // to tell "gone" from "not heard from the server yet"
        private float _backpackScroll;
        public static ShopWindow Instance;
        public bool IsOpen { get { return _open; } }
        private FairyEntity _fairy;
        private bool _open;
        private float _openedAt;
        private Tab _tab = Tab.Collector;
        private FilterView _filterView = FilterView.None;
        private float _filterScroll;
        private const float PanelWidth = 1120f;
        private const float PanelHeight = 740f;

        // -------- opening animation (a fast ease-out pop) ---------------------------------------------

        private const float OpenSeconds = 0.16f;

        private const float PendingSeconds = 1.5f;

        private const float PendingSettleSeconds = 0.6f;

        private int _candyPopDir;             // +1 a payout, -1 a spend: which color the pop flashes
        private TeamStateMsg _tomeRowsFrom;   // the team snapshot the tome rows were read from
        private bool _tomeRowsValid;
        private bool _tomeRowsPt;
        private string _tomeMode;
        private string _tomeDisabled;
        private float _tomeScroll;

        private static RogueLikeDatabaseSO _relicDb;
        private CachedText _allyHealTip;      // the hover tip on a gnome card's ally heal button

        private float _nextFilterRequest;     // retries until echoed

        private CachedText _oreCount;
        private CachedText _oreWarn;
        private static string[] _levelUnlockTexts;
        private static bool _levelUnlockPt;
        private CachedText _categoryCount;
        private CachedText _categoryWarn;
        private const int TrackCount = 7;

        private CachedText _capNotice;
        private const float RowH = 72f;
        private const float RowGap = 10f;
        private const float CompactRowH = 44f;
        private const float CompactRowGap = 4f;
        private const float MinRowH = 34f;
        private float _pendingPlatinum;

        private const float MergeButtonW = 260f;
        private const float MergeButtonH = 64f;

        private CachedText _missingCandies;
        private CachedText _hatMissingCandies;     // the hat's can't-afford tooltip

        private Popup _popup;
        private GnomeKind _popupKind;
        private float _tileScroll;
        private bool _bagShown;
        private bool _locksSynced;

        // -------- page enter animation ---------------------------------------------------------------

        private const float EnterSeconds = 0.22f;
        private const float EnterStep = 0.028f;
        private const int EnterLastStep = 6;
        private const float EnterSlide = 28f;
        private const float EnterOvershoot = 1.5f;
        private const float EnterFadeUntil = 0.55f;
        private Vector2 _enterFrom;
        private void Awake() { Instance = this; }
        /// <summary>
        /// Clears the static reference only if it still points to this object, so a newer instance
        /// is not dropped.
        /// </summary>
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private const float SwingSeconds = 0.3f;
        private const float SwingAngle = 9f;                  // degrees
        private const float SwingDelay = 0.08f;
        private const float SwingEvery = 3f;

        private CachedText _shopClock;
        public void Open(FairyEntity fairy)
        {
            // A second Open while the shop is already open is ignored. The fairy, the timers and
            // the page are not reset.
            if (_open || fairy == null || InputManager.Instance == null) return;
            // Never opens over the stash or a dialog window.
            if ((StashWindow.Instance != null && StashWindow.Instance.IsOpen)
                || (DialogWindow.Instance != null && DialogWindow.Instance.IsOpen)) return;
            // Refuse to open against an incompatible server, and say why.
            if (!GnomeNet.ServerCompatible)
            {
                GnomeNet.ShowLocalNotice(
                    GnomeDirector.VersionMismatchNotice ?? WaitingServer,
                    NoticeStyle.Normal);
                return;
            }
            _fairy = fairy; _open = true; _openedAt = Time.unscaledTime;
            _filterView = FilterView.None;
            _popup = Popup.None;
            ResetLocks();
            ResetMerge();
            ResetFairyLevel();
            StartEnter(0);
            // Required: Update closes the window on the next frame if the input state is not
            // GeneralMenu.
            InputManager.Instance.SetState(InputManager.InputState.GeneralMenu, true);
            GameSounds.PlayUi("UPGRADE_UI_SHOW", 0.6f);
        }
        public void Close(bool restoreInput = true)
        {
            if (!_open) return;
            // Cleared before the popup is closed and input restored. Any further Close call
            // returns at once.
            _open = false; _fairy = null;
            ClosePopup();
            GameInput.ReleaseMouseCapture();   // a slider may have been held when it closed
            GameInput.RestoreGameplay(restoreInput);
        }
        private void Update()
        {
            if (!_open) return;
            // The shop runs only in the GeneralMenu input state. If anything else leaves that state, the
            // fairy is gone, or the input manager is gone, the window closes.
            if (_fairy == null || InputManager.Instance == null || InputManager.Instance.CurrentInputState != InputManager.InputState.GeneralMenu)
            {
                Close();
                return;
            }
            TrackUnlocks();
            // Keys are ignored for the first 0.3 s, so the key press that opened the shop does not
            // close it at once.
            if (Time.unscaledTime - _openedAt > 0.3f
                && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.E) || Input.GetKeyDown(KeyCode.Tab)))
            {
                // Each press closes one layer: the popup first, then the filter view, and the
                // window last.
                if (_popup != Popup.None) ClosePopup();
                else if (_filterView != FilterView.None) _filterView = FilterView.None;
                else Close();
                return;
            }
            var p = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
            // The window closes when the local player is more than 9 units from the fairy, or when
            // there is no local player.
            if (p == null || Vector3.Distance(p.transform.position, _fairy.transform.position) > 9f) Close();
        }
        private static float PanelScale
        {
            get { return Ui.WindowScale(PanelWidth, PanelHeight, 16f); }
        }

        /// <summary>The shop window's true on-screen rect (the overlay scale applied) -- for laying
        /// out anything that must open flush against it.</summary>
        public static Rect PanelScreenRect
        {
            get
            {
                float s = PanelScale;
                // The same scale as the drawing, without the opening pop, and centred on the
                // screen.
                float w = PanelWidth * s, h = PanelHeight * s;
                return new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            }
        }

        private void OnGUI()
        {
            if (!_open) return;
            // A lower GUI depth draws on top of other OnGUI windows.
            GUI.depth = -1000;
            TrackUnlocks();

            // -------- opening animation ------------------------------------------------------------
            //
            // The whole window scales from 96% to 100% while its alpha rises (a cubic ease-out).

            float age = Time.unscaledTime - _openedAt;
            // Cubic ease-out over OpenSeconds. At t = 0.5, eased = 1 - 0.125 = 0.875.
            float t = Mathf.Clamp01(age / OpenSeconds);
            float eased = 1f - (1f - t) * (1f - t) * (1f - t);
            float scale = PanelScale * Mathf.Lerp(0.96f, 1f, eased);

            var savedMatrix = GUI.matrix;
            Color savedColor = GUI.color;
            // Everything below is laid out in unscaled units. The matrix scales it on screen.
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            GUI.color = new Color(1f, 1f, 1f, Mathf.Lerp(0.2f, 1f, eased));
            try
            {
                // The screen size is divided by the scale, so a window centred in unscaled units
                // is also centred on screen.
                float screenW = Screen.width / scale, screenH = Screen.height / scale;
                Ui.BeginWindow();
                DrawWindow(PanelWidth, PanelHeight, screenW, screenH);
                Ui.EndWindow(screenW, screenH);
            }
            finally
            {
                Ui.UnblockMouse();
                GUI.matrix = savedMatrix;
                GUI.color = savedColor;
            }
        }

        private static string WaitingServer { get { return Lang.T("Aguardando o servidor...", "Waiting for the server..."); } }
        private static string Buying { get { return Lang.T("Comprando...", "Buying..."); } }
        private static string NoWeapons { get { return Lang.T("Nenhuma arma no inventário.", "No weapons in your inventory."); } }
        private static string SellWeaponsLabel { get { return Lang.T("Vender armas", "Sell weapons"); } }
        private static string MaxBadge { get { return Lang.T("MÁX", "MAX"); } }

        /// <summary>
        /// One bit of the key holds the language, so the same key gets a separate cache entry per
        /// language. Key 3 becomes 6 in Portuguese and 7 in English.
        /// </summary>
        private static long LangKey(long key) { return key * 2 + (Lang.Pt ? 0 : 1); }
        private void DrawWindow(float width, float height, float screenW, float screenH)
        {
            var rect = new Rect((screenW - width) / 2f, (screenH - height) / 2f, width, height);

            // A popup must never show data from a level the player has left behind.
            if (_popup != Popup.None && !PopupReady()) ClosePopup();
            Rect popupRect = default(Rect);
            if (_popup != Popup.None)
            {
                popupRect = PopupRect(rect);
                Event click = Event.current;
                // A click or scroll outside an open popup is consumed, so the page under it never
                // reacts. Only a click closes the popup. A scroll is just swallowed.
                if (!popupRect.Contains(click.mousePosition)
                    && (click.type == EventType.MouseDown || click.type == EventType.ScrollWheel))
                {
                    bool mouseDown = click.type == EventType.MouseDown;
                    click.Use();
                    if (mouseDown) ClosePopup();
                }
            }
            // Read after the checks above, which may already have closed the popup this frame.
            bool popupOpen = _popup != Popup.None;
            // The page is drawn with the mouse blocked while a popup is open. The mouse is
            // unblocked only just before the popup itself is drawn, last and on top.
            if (popupOpen) Ui.BlockMouse();
            Ui.Window(rect);
            var header = new Rect(rect.x + 12f, rect.y + 12f, width - 24f, 68f);
            Ui.Header(header);
            Ui.Icon(new Rect(header.x + 14f, header.y + 11f, 44f, 44f), PixelArt.FairyIcon);
            string fairyTitle = Lang.T("Fada dos Gnomos", "Gnome Fairy");
            Ui.Label(new Rect(header.x + 68f, header.y + 2f, 440f, 60f), fairyTitle, Ui.TitleStyle, Ui.Title);
            var close = new Rect(header.xMax - 64f, header.y + 10f, 52f, 48f);
            // Return at once: the window is closed and the fairy is cleared.
            if (Ui.Button(close, null, ButtonKind.Red, true, PixelArt.Icon(UiIcon.Close), tooltip: Lang.T("Fechar", "Close"))) { Close(); return; }
            var candyRect = new Rect(close.x - 14f - 214f, header.y + 10f, 214f, 48f);
            DrawCandyTotal(candyRect);
            var sell = new Rect(candyRect.x - 14f - 236f, header.y + 10f, 236f, 48f);
            if (Ui.Button(sell, SellWeaponsLabel, ButtonKind.Gold, true, PixelArt.Candy.texture, -1, null, true, PixelArt.UV(PixelArt.Candy)))
                OpenPopup(Popup.Sell, GnomeKind.Collector);

            // The fairy's level fills the header between the title and the sell button.
            float levelX = header.x + 68f + Mathf.Min(440f, Ui.TextWidth(fairyTitle, Ui.TitleStyle)) + 22f;
            DrawFairyLevel(new Rect(levelX, header.y, sell.x - 18f - levelX, header.height));
            var window = new Rect(rect.x + 24f, rect.y + 138f, width - 48f, height - 138f - 54f);
            Ui.Card(window);

            const float TabH = 46f, TabGap = 8f;
            float x = rect.x + 30f;
            float tabY = window.y - TabH;

            // Tabs share the width left after 30 px margins on both sides and the gaps between
            // them, at most 244 px each.
            float buttonW = Mathf.Min(244f, (width - 60f - TabGap * (Tabs.Length - 1)) / Tabs.Length);
            for (int i = 0; i < Tabs.Length; i++)
            {
                var r = new Rect(x + i * (buttonW + TabGap), tabY, buttonW, TabH);
                switch (Tabs[i])
                {
                    case Tab.Collector: DrawTab(r, Tab.Collector, GnomeNet.KindName(GnomeKind.Collector), GnomeTabIcon(GnomeKind.Collector)); break;
                    case Tab.Seller: DrawTab(r, Tab.Seller, GnomeNet.KindName(GnomeKind.Seller), GnomeTabIcon(GnomeKind.Seller)); break;
                    case Tab.Runner: DrawTab(r, Tab.Runner, GnomeNet.KindName(GnomeKind.ChestRunner), GnomeTabIcon(GnomeKind.ChestRunner)); break;
                    case Tab.Weapons: DrawTab(r, Tab.Weapons, Lang.T("Armas", "Weapons"), PixelArt.Icon(UiIcon.Sword)); break;
                    case Tab.Merge: DrawTab(r, Tab.Merge, Lang.T("Ferreiro", "Blacksmith"), PixelArt.Icon(UiIcon.Merge)); break;
                    default: DrawTab(r, Tab.Tomes, RelicsLabel, PixelArt.Icon(UiIcon.Book)); break;
                }
            }
            DrawHatBadges(x, tabY, buttonW, TabH, TabGap);
            var page = new Rect(window.x + 20f, window.y + 20f, window.width - 40f, window.height - 40f);
            switch (_tab)
            {
                case Tab.Collector:
                    if (!DrawLockedTab(window, page, GnomeKind.Collector))
                    {
                        if (_filterView == FilterView.Collector) DrawCollectorFilter(page);
                        else DrawGnomeProfile(page, GnomeKind.Collector, false);
                    }
                    break;
                case Tab.Seller:
                    if (!DrawLockedTab(window, page, GnomeKind.Seller))
                    {
                        if (_filterView == FilterView.Seller) DrawSellerFilter(page);
                        else DrawGnomeProfile(page, GnomeKind.Seller, false);
                    }
                    break;
                case Tab.Runner:
                    if (!DrawLockedTab(window, page, GnomeKind.ChestRunner))
                    {
                        if (_filterView == FilterView.Runner) DrawRunnerFilter(page);
                        else DrawGnomeProfile(page, GnomeKind.ChestRunner, false);
                    }
                    break;
                case Tab.Weapons: DrawWeaponShop(page); break;
                case Tab.Merge: DrawMergeTab(page); break;
                case Tab.Tomes: DrawTomes(page); break;
            }
            float hintY = rect.yMax - 56f + 6f;
            Ui.Label(new Rect(rect.x + 32f, hintY, 300f, 40f), Lang.T("E / Esc: fechar", "E / Esc: close"), Ui.Small, Ui.Dim);

            if (popupOpen)
            {
                Ui.UnblockMouse();
                DrawPopup(rect, popupRect);
            }
        }
        private void DrawTab(Rect r, Tab tab, string label, Texture2D icon)
        {
            if (Ui.Tab(r, label, icon, _tab == tab)) SelectTab(tab);
        }
        private void SelectTab(Tab tab)
        {
            if (tab == _tab) return;
            // The sign of the index difference sets which way the new page slides in.
            int direction = TabIndex(tab) - TabIndex(_tab);
            // Leaving the blacksmith resets its state.
            if (_tab == Tab.Merge) ResetMerge();
            _tab = tab;
            _filterView = FilterView.None;
            // Popups tied to a gnome page close when the tab changes. The Sell popup stays open.
            if (_popup == Popup.Evolution || _popup == Popup.Equip || _popup == Popup.Backpack) ClosePopup();
            StartEnter(direction);
        }

        /// <summary>The team's candy total in the header: the candy icon and its count. The value
        /// pops and flashes (gold on a gain, red on a spend) whenever the count changes.</summary>
        private void DrawCandyTotal(Rect r)
        {
            int candies = ClientState.HasTeam ? ClientState.Team.Candies : 0;
            // The change is taken only on Repaint, so the Layout pass of the same frame cannot
            // swallow it before it is drawn.
            if (Event.current.type == EventType.Repaint && candies != _candiesShown)
            {
                // int.MinValue means nothing has been shown yet. The first total is adopted
                // without a pop.
                if (_candiesShown != int.MinValue)
                {
                    _candyPopStart = Time.unscaledTime;
                    _candyPopDir = candies > _candiesShown ? 1 : -1;
                }
                _candiesShown = candies;
            }
            Ui.Inset(r);
            // The pop lasts 0.35 s. Outside that window (wave below 0 or at 1 and above) shake is
            // 0.
            float wave = (Time.unscaledTime - _candyPopStart) / 0.35f;
            // A half sine that fades as it goes. At wave 0.5 it reaches sin(pi/2)*(1-0.2) = 0.8,
            // which makes the icon about 16% bigger.
            float shake = wave >= 0f && wave < 1f
                ? Mathf.Sin(wave * Mathf.PI) * (1f - wave * 0.4f) : 0f;
            float icon = 44f * (1f + 0.2f * shake);
            Ui.Sprite(new Rect(r.x + 26f - icon / 2f, r.center.y - icon / 2f, icon, icon), PixelArt.Candy);
            // The flash colour follows the last direction: Warn for a gain, Bad for a spend.
            var color = shake > 0f ? Color.Lerp(Ui.Text,
                _candyPopDir > 0 ? Ui.Warn : Ui.Bad, shake) : Ui.Text;
            Ui.Label(new Rect(r.x + 50f, r.y - 2f, r.width - 62f, r.height),
                Txt.Int(candies), Ui.NumberBig, color, TextAnchor.MiddleRight);
            if (Event.current.type == EventType.Repaint && Ui.MouseOver(r))
                Ui.Tooltip(Lang.T("Doces do time: waves, baús de armas, Forja e armas vendidas",
                    "Team candies: waves, weapon chests, the Forge and weapons sold"));
        }

        /// <summary>A status line that always fits its box: Small if it fits one line, else Tiny, and
        /// only then a wrapped Tiny over a slightly taller box. The full text is the hover tooltip.</summary>
        private static void DrawStatusLine(Rect r, string text, Color color)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Steps down from Small to Tiny, and wraps only when neither fits on one line.
            if (Ui.TextWidth(text, Ui.Small) <= r.width) Ui.Label(r, text, Ui.Small, color);
            else if (Ui.TextWidth(text, Ui.Tiny) <= r.width) Ui.Label(r, text, Ui.Tiny, color);
            else Ui.Label(new Rect(r.x, r.y - 6f, r.width, r.height + 14f), text, Ui.TinyWrap, color, true);
            if (Event.current.type == EventType.Repaint && Ui.MouseOver(r)) Ui.Tooltip(text);
        }

        /// <summary>A label that always fits its box: the given style if the text fits one line, else
        /// the next smaller style, and only then that smaller style wrapped (with the text as its
        /// tooltip).</summary>
        internal static void FitLabel(Rect r, string text, GUIStyle style, Color color)
        {
            if (string.IsNullOrEmpty(text)) return;
            // The label is skipped when the box is 1 px wide or less.
            if (r.width <= 1f) return; // degenerate: a column too narrow to host this line
            // Body and H3 step down to Small. Every other style steps down to Tiny.
            bool stepsToSmall = style == Ui.Body || style == Ui.H3;
            GUIStyle smaller = stepsToSmall ? Ui.Small : Ui.Tiny;
            GUIStyle fitted = Ui.TextWidth(text, style) <= r.width ? style
                : Ui.TextWidth(text, smaller) <= r.width ? smaller
                : stepsToSmall ? Ui.SmallWrap : Ui.TinyWrap;
            Ui.Label(r, text, fitted, color);
            // The tooltip appears only when the text had to wrap.
            if (fitted.wordWrap && Event.current.type == EventType.Repaint && Ui.MouseOver(r)) Ui.Tooltip(text);
        }

        /// <summary>A filter page's section title: a 36px sprite next to the title, vertically
        /// centred on the reserved strip.</summary>
        private static void DrawSectionTitle(Rect r, string text, Sprite icon)
        {
            Ui.Sprite(new Rect(r.x - 2f, r.center.y - 36f * 0.5f, 36f, 36f), icon);
            Ui.Label(new Rect(r.x + 40f, r.y, r.width - 40f, r.height), text, Ui.H2, Ui.Title);
        }

        /// <summary>A section title with a 32px icon texture instead of a sprite.</summary>
        private static void DrawSectionTitle(Rect r, string text, Texture2D icon)
        {
            Ui.Icon(new Rect(r.x, r.center.y - 16f, 32f, 32f), icon);
            Ui.Label(new Rect(r.x + 40f, r.y, r.width - 40f, r.height), text, Ui.H2, Ui.Title);
        }

        private int _swingCount;
        private float _fairyFillShown;
        private CachedText _fairyLevel;
        private CachedText _fairyLevelShort;
        private CachedText _fairyXp;
        private CachedText _fairyTip;
        private CachedText _fairyShield;
        private CachedText _fairyShieldTip;
        private CachedText _fairyDifficulty;
        private CachedText _fairyDifficultyTip;

        private const float BreakSeconds = 1.2f;
        private const float ShakeEnd = 0.35f;
        private const float OpenEnd = 0.5f;
        private const float ChainArt = 3f;     // chain.png zoom: one pixel-art texel
        private const float LockArt = 5f;
        private const float HatArt = 5f;
        private const float AnchorInset = 22f;

        private const float VeilAlpha = 0.62f;
        private const float Gravity = 2600f;

        private const float HatButtonW = 340f;
        private const float HatButtonH = 62f;
        private const float HatBadgeArt = 2f;
        private const float HatBadgePopSeconds = 0.3f;

        private float _mergeBusyUntil;
        private float _mergeScroll;
        private const float BenchH = 132f;
        private const float BenchPad = 18f;
        private const float BenchSlot = 96f;
        private const float BenchGap = 26f;

        #region Backpacks -- a carrier's bag

        /// <summary>
        /// Open one gnome's backpack (or, for the Runner, its chests) in a popup over the page.
        /// </summary>
        private void OpenBackpack(GnomeKind kind, uint netId)
        {
            // Net id 0 never opens the popup.
            if (netId == 0) return; // a backpack exists only on a live gnome
            OpenPopup(Popup.Backpack, kind);
            _backpackNetId = netId;
            _backpackOpenedAt = Time.unscaledTime;
            _backpackScroll = 0f;
        }

        /// <summary>
        /// The number of tiles to draw: the server's snapshot of this gnome's bag when it has arrived,
        /// else the gnome's slot count from the state stream, so the grid already has its real size.
        /// Empty slots are drawn as inset tiles.
        /// </summary>
        private int BackpackTiles(out GnomeBackpackMsg bag, out bool live)
        {
            live = ClientState.TryGetBackpack(_backpackNetId, out bag);
            // Items are counted only from a live snapshot. Without one, the grid is sized from the
            // state stream alone.
            int items = live && bag.ItemIds != null ? bag.ItemIds.Length : 0;
            int slots = 0;
            if (live) slots = bag.Slots;
            else if (ClientState.TryGetGnome(_popupKind, out var fallback))
                slots = _popupKind == GnomeKind.ChestRunner ? fallback.ChestCapacity : fallback.CarrySlots;
            // Takes the larger of slots and items, so items beyond the slot count still get tiles.
            // A count of 0 still draws one tile, and the grid is capped at 64 tiles.
            return Mathf.Clamp(Mathf.Max(slots, items), 1, 64);
        }
        /// <summary>How many columns the grid uses -- 8 at the most, spread evenly over the rows so the
        /// last row is never ragged. Shared by the popup's rect and its grid.</summary>
        private static int BackpackColumns(int tiles)
        {
            // Rows first, then columns spread over them: 9 tiles give 2 rows of 5 (5+4), 16 give 2
            // rows of 8, and 17 give 3 rows of 6 (6+6+5). The tile count is at least 1, so rows is
            // never 0 in the second division.
            int rows = (tiles + BagMaxColumns - 1) / BagMaxColumns;
            return Mathf.Max(1, (tiles + rows - 1) / rows);
        }
        /// <summary>The popup's rectangle: wide enough for its columns (at least the minimum width),
        /// tall enough for its rows up to the panel's height, and kept inside the panel.</summary>
        private Rect BackpackRect(Rect panel)
        {
            GnomeBackpackMsg bag; bool live;
            int slots = BackpackTiles(out bag, out live);
            int columns = BackpackColumns(slots);
            int rows = (slots + columns - 1) / columns;
            // The popup is at least BagMinWidth wide. 8 columns need 26*2 + 8*76 + 7*10 = 730.
            float width = Mathf.Max(BagMinWidth, CardPad * 2f + columns * BagTile + (columns - 1) * BagGap);
            float height = CardPad + CardTitleH + 14f + rows * BagTile + (rows - 1) * BagGap + CardPad;
            // Capped at the panel's height less 24. Taller grids scroll instead.
            height = Mathf.Min(height, panel.height - 24f);
            // Aims for an offset from the panel's left edge, but is pulled left so the right edge
            // stays TileGap inside the panel.
            float x = Mathf.Min(panel.x + 44f + 150f + 16f, panel.xMax - TileGap - width);
            float y = Mathf.Min(panel.y + 150f, panel.yMax - TileGap - height);
            return new Rect(x, y, width, height);
        }
        private void DrawBackpackCard(Rect card)
        {
            bool chests = _popupKind == GnomeKind.ChestRunner;
            // The title is cached per gnome kind and language, and rebuilt only when either
            // changes.
            long titleKey = LangKey((int)_popupKind);
            string who = GnomeNet.KindName(_popupKind);
            string title = _backpackTitle.Needs(titleKey)
                ? _backpackTitle.Set(titleKey, Lang.T(
                    (chests ? "Baús de " : "Mochila de ") + who, who + (chests ? "'s chests" : "'s backpack")))
                : _backpackTitle.Text;
            if (CardHeader(card, title)) { ClosePopup(); return; }
            var icon = new Rect(card.x + CardPad, card.y + CardPad + 4f, BagTitleH, BagTitleH);
            if (chests) Ui.Sprite(icon, PixelArt.Chest);
            else Ui.Icon(icon, PixelArt.Icon(UiIcon.Backpack));

            GnomeBackpackMsg bag; bool live;
            int slots = BackpackTiles(out bag, out live);
            int items = bag.ItemIds != null ? bag.ItemIds.Length : 0;
            float innerX = card.x + CardPad, innerW = card.width - CardPad * 2f;
            float innerY = card.y + CardPad;
            if (live)
            {
                // Keyed on both numbers, so the text is reformatted only when the count or the
                // capacity changes.
                long countKey = CachedText.Key(items, bag.Slots);
                string count = _backpackCount.Needs(countKey)
                    ? _backpackCount.Set(countKey, string.Format("{0}/{1}", items, bag.Slots))
                    : _backpackCount.Text;
                float countW = Ui.TextWidth(count, Ui.Body) + 8f;
                // Right-aligned (no wrap) so the digits keep their right edge.
                Ui.Label(new Rect(innerX + innerW - 50f - 14f - countW, innerY, countW, 44f),
                    count, Ui.Body, items >= bag.Slots ? Ui.Warn : Ui.Text, TextAnchor.MiddleRight, true);
            }
            var content = new Rect(innerX, innerY + CardTitleH + 14f,
                innerW, Mathf.Max(0f, card.yMax - CardPad - (innerY + CardTitleH + 14f)));
            int cols = BackpackColumns(slots), rows = (slots + cols - 1) / cols;
            float viewH = rows * BagTile + (rows - 1) * BagGap;
            float viewW = Ui.BeginScroll(content, viewH, ref _backpackScroll);
            // Centres the grid when the view is wider than the columns need, for example when the
            // minimum popup width wins.
            float offsetX = Mathf.Max(0f, (viewW - (cols * BagTile + (cols - 1) * BagGap)) / 2f);
            Color savedColor = GUI.color;
            // A grid sized from the state stream is drawn at 40% of the current alpha, to set it
            // apart from the server's snapshot.
            if (!live) GUI.color = new Color(savedColor.r, savedColor.g, savedColor.b, savedColor.a * 0.4f);
            const float Step = BagTile + BagGap;
            for (int i = 0; i < slots; i++)
            {
                var tile = new Rect(offsetX + (i % cols) * Step, (i / cols) * Step - _backpackScroll, BagTile, BagTile);
                // Tiles are placed in scroll-view space, offset by the scroll. Any tile wholly
                // above 0 or below the view's height is skipped.
                if (tile.yMax < 0f || tile.y > content.height) continue; // culled -- off the scroll view
                if (i >= items) Ui.Inset(tile);
                else if (chests) DrawChestTile(tile, in bag, i);
                else DrawItemTile(tile, in bag, i);
            }
            // Restored before EndScroll, so the dimming never leaks past the grid.
            GUI.color = savedColor;
            Ui.EndScroll();
            // The wait text shows only after 1 second without a snapshot, so a quick server reply
            // never flashes it.
            if (!live && Time.unscaledTime - _backpackOpenedAt > 1f)
                Ui.Label(content, WaitingServer, Ui.Body,
                    Ui.Muted, TextAnchor.MiddleCenter, true);
        }

        private static void DrawItemTile(Rect r, in GnomeBackpackMsg bag, int i)
        {
            string id = bag.ItemIds[i];
            ItemDataSO item = ItemInfo.Get(id);
            if (item != null && item.itemIcon != null && item.itemIcon.texture != null)
            {
                Ui.WeaponSlot(r, id, ItemInfo.Name(id), false);
            }
            else
            {
                // No art for this id: a rarity slot with the ore icon, and the name as the tooltip.
                Ui.Slot(r, PixelArt.RarityColor((Rarity)Mathf.Clamp(RarityAt(in bag, i), 0, 4)));
                Ui.Icon(new Rect(r.x + 16f, r.y + 16f, r.width - 32f, r.height - 32f), PixelArt.Icon(UiIcon.Ore), 0.7f);
                if (Event.current.type == EventType.Repaint && Ui.MouseOver(r))
                    Ui.Tooltip(ItemInfo.Name(id));
            }
            // A missing count reads as 1. The number is drawn only for stacks above 1.
            int count = bag.Counts != null && i < bag.Counts.Length ? bag.Counts[i] : 1;
            if (count > 1)
                Ui.Label(new Rect(r.x + 6f, r.yMax - TileValueH, r.width - 12f, 24f), Txt.Int(count),
                    Ui.Small, Ui.Text, TextAnchor.MiddleRight);
        }

        private static void DrawChestTile(Rect r, in GnomeBackpackMsg bag, int i)
        {
            int rarity = Mathf.Clamp(RarityAt(in bag, i), 0, 4);
            bool tome = bag.TomeChests != null && i < bag.TomeChests.Length && bag.TomeChests[i];
            Ui.Inset(r);
            Ui.Icon(new Rect(r.x + 10f, r.y + 10f, r.width - 20f, r.height - 20f),
                PixelArt.Chest.texture, PixelArt.RarityColor((Rarity)rarity));
            if (tome)
                Ui.Icon(new Rect(r.xMax - 34f, r.yMax - 34f, 30f, 30f),
                    PixelArt.Icon(UiIcon.Book));
            if (Event.current.type == EventType.Repaint && Ui.MouseOver(r))
            {
                // The cached tooltips are in one language. Switching language clears them all so
                // they are rebuilt.
                if (_chestTipsPt != Lang.Pt) { _chestTipsPt = Lang.Pt; Array.Clear(ChestTips, 0, ChestTips.Length); }
                // Weapon chests use slots 0-4 and relic chests use 5-9, one per rarity. ChestTips
                // must hold at least 10 entries.
                int slot = (tome ? 5 : 0) + rarity;
                // "[Rarity] weapon chest" / "[Rarity] relic chest", cached per language.
                string rar = PixelArt.RarityName((Rarity)rarity);
                ref string tip = ref ChestTips[slot];
                // Built on the first hover and kept until the language changes.
                Ui.Tooltip(tip ?? (tip = Lang.T((tome ? "Baú de relíquias " : "Baú de armas ") + rar.ToLowerInvariant(),
                    rar + (tome ? " relic chest" : " weapon chest"))));
            }
        }

        private static int RarityAt(in GnomeBackpackMsg bag, int i)
        {
            // A missing or short Rarities array reads as rarity 0.
            return bag.Rarities != null && i < bag.Rarities.Length ? bag.Rarities[i] : 0;
        }
        #endregion
    }
}
