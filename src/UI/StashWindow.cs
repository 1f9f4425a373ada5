/*
 * Draws the team chest as an IMGUI window and turns clicks into server requests: take a stack or
 * one item, sort, discard, and buy bigger stacks. Open stores the stash and switches input to
 * GeneralMenu. Update closes the window when input leaves that state, when the player walks more
 * than 8 units away, or on Esc, E or Tab. OnGUI scales and fades the panel and calls DrawWindow,
 * which lays out the header, toolbar, scrolling slot grid, status line, footer and, last, the
 * discard confirmation. Discards pass through two maps from slot index to the item id seen when
 * marked: _selected for select mode and _confirm for the card. Both are pruned whenever
 * ClientState.StashVersion changes, and nothing in the chest is changed locally; every draw reads
 * ClientState again.
 */
using System;
using System.Collections.Generic;
using Gnomes.Net;
using Gnomes.World;
using Mirror;
using UnityEngine;

namespace Gnomes.UI
{
    /// <summary>
    /// A janela do baú do grupo.
    ///
    /// Clicar pega a pilha, botão direito pega um, ctrl + clique marca as
    /// pilhas pra jogar fora.
    ///
    /// Jogar fora nunca é um clique direto: abre uma confirmação lembrando
    /// que o item some.
    /// </summary>
    internal class StashWindow : MonoBehaviour
    {
        /// <summary>
        /// Static handle set in Awake so other code can reach the window without a reference; a
        /// second instance would overwrite it.
        /// </summary>
        public static StashWindow Instance;

        /// <summary>
        /// Grid geometry in unscaled GUI units: 6 columns of 80-unit slots with 8-unit gaps inside
        /// a 620 x 690 panel. OnGUI scales the whole GUI matrix, so these numbers never change with
        /// screen size.
        /// </summary>
        const int Columns = 6;
        const float SlotSize = 80f;
        const float Gap = 8f;
        const float PanelWidth = 620f;
        const float PanelHeight = 690f;
        /// <summary>
        /// Side of the square discard mark in a slot's top-right corner, and of the check badge in
        /// its top-left corner.
        /// </summary>
        const float DiscardMarkSize = 24f;
        /// <summary>
        /// Width of the confirmation card; its height comes from ConfirmRect.
        /// </summary>
        const float ConfirmWidth = 460f;
        /// <summary>
        /// At most four stacks are listed by name once the card holds more than five; with exactly
        /// five, all five are listed because a "more" line would take the same space.
        /// </summary>
        const int ConfirmListLines = 4;
        /// <summary>
        /// Height of the status line and of each name row in the confirmation list.
        /// </summary>
        const float StatusHeight = 26f;

        StashEntity _stash;
        bool _open;
        /// <summary>
        /// Unscaled time of the last Open, used for the 0.16 s open animation and the 0.3 s window
        /// in which close keys are ignored.
        /// </summary>
        float _openedAt;
        /// <summary>
        /// Scroll offset passed by ref to Ui.BeginScroll; reset to the top on each Open.
        /// </summary>
        float _scroll;
        /// <summary>
        /// Filled slot under the mouse this frame, or -1. DrawWindow resets it before the grid and
        /// DrawSlot sets it, so the footer drawn afterwards reads this frame's value.
        /// </summary>
        int _hoverSlot = -1;

        // Pilhas marcadas pra jogar fora, no modo selecionar.
        readonly Dictionary<int, string> _selected = new Dictionary<int, string>();

        // Pilhas da confirmação na tela. Aberta no modo selecionar são as
        // marcadas; aberta na marca de cada pilha é ela e mais nada.
        readonly Dictionary<int, string> _confirm = new Dictionary<int, string>();

        /// <summary>
        /// Scratch list for PruneToStash, because keys cannot be removed from a Dictionary while it
        /// is being enumerated.
        /// </summary>
        readonly List<int> _dropped = new List<int>();
        bool _selectMode;
        /// <summary>
        /// While true, slots ignore hover and clicks, and DrawWindow consumes presses outside the
        /// card.
        /// </summary>
        bool _confirmOpen;
        /// <summary>
        /// Last stash version seen; any difference from ClientState.StashVersion triggers pruning
        /// of both maps.
        /// </summary>
        int _knownStashVersion = -1;

        /// <summary>
        /// Reused lists for the discard message; index i in all three describes the same stack.
        /// </summary>
        readonly List<int> _sendSlots = new List<int>();
        readonly List<string> _sendIds = new List<string>();
        readonly List<int> _sendCounts = new List<int>();

        /// <summary>
        /// The count style is rebuilt from Ui.H3 whenever Ui.GameFont differs from _countFont.
        /// </summary>
        GUIStyle _countStyle;
        Font _countFont;
        /// <summary>
        /// Each cached string is rebuilt only when its key changes, so string.Format does not run
        /// on every OnGUI call.
        /// </summary>
        CachedText _usedText;
        CachedText _hoverText;
        CachedText _selectedText;
        CachedText _discardText;
        CachedText _confirmTitle;
        /// <summary>
        /// Item id behind _confirmTitle when it shows a single stack, or null when it shows a
        /// multi-stack summary; the numeric key alone cannot tell two items with the same slot and
        /// count apart.
        /// </summary>
        string _confirmTitleId;
        CachedText _confirmMore;
        /// <summary>
        /// Item id behind _hoverText, kept for the same reason as _confirmTitleId.
        /// </summary>
        string _hoverId;
        CachedText _statusText;
        CachedText _stackUpgradeText;

        public bool IsOpen { get { return _open; } }

        static string CancelLabel
        {
            get { return Catedral.Lang.T("Cancelar", "Cancel"); }
        }

        static string DiscardLabel
        {
            get { return Catedral.Lang.T("Jogar fora", "Discard"); }
        }

        // A chave carrega o idioma: T() devolve o texto da língua ativa e o
        // cache manteria o texto errado se o jogador trocasse de
        // idioma e o contador numérico ficasse igual.
        static long LangKey(long key)
        {
            // Key 5 becomes 10 in Portuguese and 11 otherwise, so the two languages never share a
            // key; negative keys still work, -3 giving -6 or -5.
            return key * 2 + (Catedral.Lang.Pt ? 0 : 1);
        }

        void Awake()
        {
            Instance = this;
        }

        public void Open(StashEntity stash)
        {
            // A second Open on an open window returns here, so it never swaps the stash shown.
            if (_open || stash == null || InputManager.Instance == null) return;
            // Com a janela da loja aberta o baú não abre.
            if (ShopWindow.Instance != null && ShopWindow.Instance.IsOpen) return;
            _stash = stash;
            _open = true;
            // Restarts both the fade-in and the 0.3 s key guard.
            _openedAt = Time.unscaledTime;
            _scroll = 0f;
            // Marks from an earlier opening are dropped, because slot indices may no longer hold
            // the same items.
            ResetSelection();

            // O conteúdo mora no servidor.
            if (NetworkClient.active) GnomeNet.SendToServer(new StashRequestMsg());

            // O jogador fica parado mexendo nos itens.
            InputManager.Instance.SetState(InputManager.InputState.GeneralMenu, true);
        }

        public void Close(bool restoreInput = true)
        {
            // Repeated calls return here, so input is restored only once.
            if (!_open) return;
            _open = false;
            _stash = null;
            ResetSelection();
            GameInput.ReleaseMouseCapture();

            // Input is restored only if it is still GeneralMenu, so a state set elsewhere while the
            // window was open is not overwritten. A dead player gets PlayerDead instead of Gameplay.
            // Passing false leaves input alone.
            if (restoreInput && InputManager.Instance != null &&
                InputManager.Instance.CurrentInputState == InputManager.InputState.GeneralMenu)
            {
                var player = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
                bool dead = player != null && player.PlayerStats != null && player.PlayerStats.isDead;
                InputManager.Instance.SetState(
                    dead ? InputManager.InputState.PlayerDead : InputManager.InputState.Gameplay,
                    true);
            }
        }

        void ResetSelection()
        {
            // Leaves both select mode and the confirmation; LeaveSelectMode and CloseConfirm each
            // clear only one of the two.
            _selectMode = false;
            _selected.Clear();
            _confirm.Clear();
            _confirmOpen = false;
        }

        void Update()
        {
            if (!_open) return;

            // The window closes itself as soon as input leaves GeneralMenu, since that state is what
            // keeps the player still while it is open.
            if (_stash == null || InputManager.Instance == null ||
                InputManager.Instance.CurrentInputState != InputManager.InputState.GeneralMenu)
            { Close(); return; }

            // For 0.3 s after opening, Esc, E and Tab are ignored, so a press at the moment of
            // opening does not shut the window straight away.
            if (Time.unscaledTime - _openedAt > 0.3f)
            {
                // Each press backs out one level: first the confirmation, then select mode, and
                // only then the window itself.
                if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.E) ||
                    Input.GetKeyDown(KeyCode.Tab))
                {
                    // A confirmação fecha primeiro e a janela continua aberta.
                    if (_confirmOpen) { CloseConfirm(); return; }
                    if (_selectMode) { LeaveSelectMode(); return; }
                    Close(); return;
                }
            }

            var player = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
            // Checked every frame: leaving an 8-unit radius of the chest, or having no local
            // player, closes the window.
            if (player == null || Vector3.Distance(player.transform.position, _stash.transform.position) > 8f) Close();
        }

        void OnGUI()
        {
            if (!_open) return;
            // A very low depth draws this window on top of other OnGUI layers.
            GUI.depth = -1000;
            // opened runs from 0 to 1 over 0.16 s, and eased is a cubic ease-out; for example,
            // opened 0.5 gives 1 - 0.125 = 0.875.
            float opened = Mathf.Clamp01((Time.unscaledTime - _openedAt) / 0.16f);
            float eased = 1f - (1f - opened) * (1f - opened) * (1f - opened);
            // The panel grows from 96% to 100% of the scale Ui.WindowScale picks for 620 x 690,
            // and fades in from 20% alpha to full.
            float scale = Ui.WindowScale(PanelWidth, PanelHeight) *
                Mathf.Lerp(0.96f, 1f, eased);
            var previousMatrix = GUI.matrix;
            var previousColor = GUI.color;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            GUI.color = new Color(1f, 1f, 1f, Mathf.Lerp(0.2f, 1f, eased));
            // The finally block restores the matrix and color even if drawing throws, so later
            // OnGUI code is not left scaled or faded.
            try
            {
                // Screen size in scaled units, so (sw - PanelWidth) / 2 centers the panel on the
                // real screen.
                float sw = Screen.width / scale;
                float sh = Screen.height / scale;
                Ui.BeginWindow();
                EnsureStyles();
                DrawWindow(new Rect((sw - PanelWidth) / 2f, (sh - PanelHeight) / 2f, PanelWidth, PanelHeight));
                Ui.EndWindow(sw, sh);
            }
            finally
            {
                GUI.matrix = previousMatrix;
                GUI.color = previousColor;
            }
        }

        void DrawWindow(Rect panel)
        {
            // Ainda sem resposta do servidor, o cliente mostra um baú vazio de
            // 10 espaços.
            string[] ids = ClientState.HasStash ? ClientState.Stash.ItemIds : null;
            int[] counts = ClientState.HasStash ? ClientState.Stash.Counts : null;

            // Stacks fill indices 0 to used - 1; every slot from used up to slotsTotal draws as
            // empty.
            int used = ids != null ? ids.Length : 0;
            int slotsTotal = ClientState.HasStash ? ClientState.Stash.Slots : 10;

            // After a stash change, marks whose slot now holds another id or no longer exists are
            // dropped. If that empties an open confirmation, the card closes instead of showing
            // nothing.
            if (_knownStashVersion != ClientState.StashVersion)
            {
                _knownStashVersion = ClientState.StashVersion;
                PruneToStash(_selected, ids);
                PruneToStash(_confirm, ids);
                if (_confirmOpen && _confirm.Count == 0) CloseConfirm();
            }

            var confirmRect = default(Rect);
            // While the card is up, mouse presses and scrolls outside it are consumed before
            // anything else is drawn, so the toolbar, grid and footer under the dim layer cannot
            // react.
            if (_confirmOpen)
            {
                confirmRect = ConfirmRect(panel, _confirm.Count);
                Event grab = Event.current;
                if ((grab.type == EventType.MouseDown || grab.type == EventType.ScrollWheel) &&
                    !confirmRect.Contains(grab.mousePosition))
                {
                    grab.Use();
                }
            }

            Ui.Window(panel);

            var header = new Rect(panel.x + 12f, panel.y + 12f, panel.width - 24f, 68f);
            Ui.Header(header);
            Ui.Sprite(new Rect(header.x + 14f, header.y + 12f, 42f, 42f), PixelArt.Chest);
            Ui.Label(new Rect(header.x + 66f, header.y + 2f, 300f, 60f),
                Catedral.Lang.T("Baú dos Gnomos", "Gnome Chest"), Ui.TitleStyle, Ui.Title, center: true);

            var closeButton = new Rect(header.xMax - 64f, header.y + 10f, 52f, 48f);
            // Returning right after Close stops the rest of the window from drawing for a closed
            // stash.
            if (Ui.Button(closeButton, null, ButtonKind.Red, icon: PixelArt.Icon(UiIcon.Close),
                tooltip: Catedral.Lang.T("Fechar (E / Esc)", "Close (E / Esc)"))) { Close(); return; }

            // Contador de espaços usados num cartão ao lado do botão de fechar.
            long usedKey = CachedText.Key(used, slotsTotal);
            // Keyed on both numbers only; the text has no words, so the language is left out of
            // the key.
            var usedLabel = _usedText.Needs(usedKey)
                ? _usedText.Set(usedKey, string.Format("{0} / {1}", used, slotsTotal))
                : _usedText.Text;
            // The card ends 12 units left of the close button, which starts 64 units from the
            // header's right edge.
            var usedPill = new Rect(closeButton.x - 12f - 130f, header.y + 10f, 130f, 48f);
            Ui.Inset(usedPill);
            Ui.Icon(new Rect(usedPill.x + 10f, usedPill.y + 10f, 28f, 28f), PixelArt.Icon(UiIcon.Slots));
            // Centralizado no cartão; só vira vermelho com o baú cheio.
            Ui.Label(new Rect(usedPill.x + 44f, usedPill.y - 1f, usedPill.width - 54f, usedPill.height), usedLabel,
                Ui.H3, used >= slotsTotal ? Ui.Bad : Ui.Text, TextAnchor.MiddleCenter);

            DrawToolbar(new Rect(panel.x + 24f, panel.y + 92f, panel.width - 48f, 52f), ids);

            // O rodapé fica fixo embaixo do painel e a lista de slots rola
            // na área acima dele.
            var footer = new Rect(panel.x + 26f, panel.yMax - 80f,
                panel.width - 52f, 56f);

            // Linha de espaços e tamanho de pilha, logo acima do rodapé.
            var status = new Rect(panel.x + 26f, footer.y - 6f - StatusHeight,
                panel.width - 52f, StatusHeight);
            // Worked for the 690 height: the footer starts at 610, the status line at 610 - 6 - 26
            // = 578, and the scroll area height is 578 - 8 - 156 = 414, leaving 386 inside the
            // padding.
            var area = new Rect(panel.x + 24f, panel.y + 156f,
                panel.width - 48f, status.y - 8f - (panel.y + 156f));
            Ui.Card(area);
            var inner = new Rect(area.x + 14f, area.y + 14f, area.width - 28f, area.height - 28f);
            // At least one row even with no slots; 10 slots give ceil(10 / 6) = 2 rows and a view
            // height of 2 x 88 - 8 = 168.
            float rows = Mathf.Max(1, Mathf.CeilToInt(slotsTotal / (float)Columns));
            float viewHeight = rows * (SlotSize + Gap) - Gap;

            _hoverSlot = -1;
            float viewWidth = Ui.BeginScroll(inner, viewHeight, ref _scroll);
            // A rede de 6 colunas tem 6x80 + 5x8 = 520. O centro do que sobra
            // nunca fica negativo.
            float gridWidth = Columns * (SlotSize + Gap) - Gap;
            float originX = Mathf.Max(0f, (viewWidth - gridWidth) / 2f);
            for (int i = 0; i < slotsTotal; i++)
            {
                int col = i % Columns;
                int row = i / Columns;
                // Rows are offset by -_scroll here. visible is true when any part of the slot lies
                // within 0..inner.height; only visible slots are painted, but DrawSlot runs its
                // input code for every slot.
                var r = new Rect(originX + col * (SlotSize + Gap), row * (SlotSize + Gap) - _scroll, SlotSize, SlotSize);
                DrawSlot(r, i, ids, counts, r.yMax >= 0f && r.y <= inner.height);
            }
            Ui.EndScroll();

            // The status line and the stack upgrade both need team data and are skipped without
            // it.
            if (ClientState.HasTeam)
            {
                DrawStatus(status, slotsTotal, ClientState.Team.StashStackSize);
                DrawStackUpgrade(status);
            }

            // Drawn after the grid, so it uses this frame's _hoverSlot.
            DrawFooter(footer, ids, counts);

            // Drawn last so it covers everything else. The rect is recomputed because a click in
            // DrawSlot during this frame may have opened the card or changed _confirm.
            if (_confirmOpen)
                DrawConfirm(panel, ConfirmRect(panel, _confirm.Count), ids, counts);
        }

        void DrawToolbar(Rect r, string[] ids)
        {
            // Sort, Select and Select all are disabled while the chest is empty.
            bool any = ids != null && ids.Length > 0;

            // Normal mode shows Sort and Select; select mode replaces them with Select all, Clear
            // and Cancel.
            if (!_selectMode)
            {
                if (Ui.Button(new Rect(r.x, r.y, 190f, 52f),
                    Catedral.Lang.T("Organizar", "Sort"), ButtonKind.Blue, any, PixelArt.Icon(UiIcon.Slots),
                    tooltip: Catedral.Lang.T("Junta as pilhas iguais e ordena o baú", "Merges matching stacks and sorts the chest")))
                    SendManage(StashAction.Sort);

                if (Ui.Button(new Rect(r.x + 198f, r.y, 190f, 52f),
                    Catedral.Lang.T("Selecionar", "Select"), ButtonKind.Dark, any, PixelArt.Icon(UiIcon.Check),
                    tooltip: Catedral.Lang.T("Marcar várias para jogar fora", "Mark several stacks to discard")))
                    EnterSelectMode();
                return;
            }

            if (Ui.Button(new Rect(r.x, r.y, 176f, 52f),
                Catedral.Lang.T("Selecionar tudo", "Select all"), ButtonKind.Blue, any, PixelArt.Icon(UiIcon.Check), returnTrue: true))
                SelectAll(ids);

            // Clear removes the marks but keeps select mode on; only Cancel or Esc leaves it.
            if (Ui.Button(new Rect(r.x + 184f, r.y, 176f, 52f),
                Catedral.Lang.T("Limpar seleção", "Clear"), ButtonKind.Dark, _selected.Count > 0,
                PixelArt.Icon(UiIcon.Back), returnTrue: true))
                _selected.Clear();

            if (Ui.Button(new Rect(r.x + 368f, r.y, 140f, 52f),
                CancelLabel, ButtonKind.Red, true,
                PixelArt.Icon(UiIcon.Close), tooltip: "Esc", returnTrue: true))
                LeaveSelectMode();
        }

        void DrawFooter(Rect footer, string[] ids, int[] counts)
        {
            // The action button is wider in select mode to fit the stack count, and the text
            // column shrinks to match.
            float actionWidth = _selectMode ? 230f : 190f;
            var left = new Rect(footer.x, footer.y, footer.width - actionWidth - 12f, footer.height);

            if (_selectMode)
            {
                int stacks, items;
                CountSelection(counts, out stacks, out items);
                // Keyed on both counts plus the language, so the plural text is rebuilt only when
                // a number or the language changes.
                long selectedKey = LangKey(CachedText.Key(stacks, items));
                var selectedLabel = _selectedText.Needs(selectedKey)
                    ? _selectedText.Set(selectedKey,
                        stacks == 0
                            ? Catedral.Lang.T("Nenhuma pilha marcada", "No stacks marked")
                            : Catedral.Lang.T(
                                string.Format("{0} {1}  ·  {2} {3}", stacks, stacks == 1 ? "pilha marcada" : "pilhas marcadas", items, items == 1 ? "item" : "itens"),
                                string.Format("{0} {1} marked  ·  {2} {3}", stacks, stacks == 1 ? "stack" : "stacks", items, items == 1 ? "item" : "items")))
                    : _selectedText.Text;
                Ui.Label(new Rect(left.x, left.y, left.width, 32f),
                    selectedLabel, Ui.Body, stacks > 0 ? Ui.Warn : Ui.Muted);

                UnityEngine.Color hoverColor;
                string hoverLine = HoverLine(ids, counts, out hoverColor);
                if (hoverLine != null)
                    Ui.Label(new Rect(left.x, left.y + 30f, left.width, StatusHeight),
                        hoverLine, Ui.Small, hoverColor);

                // The discard label changes only with the stack count and the language.
                var discardKey = LangKey(stacks);
                var discardLabel = _discardText.Needs(discardKey)
                    ? _discardText.Set(discardKey, string.Format("{0} ({1})", DiscardLabel, stacks))
                    : _discardText.Text;
                // Disabled with no marks; pressing it opens the confirmation and discards nothing
                // yet.
                if (Ui.Button(new Rect(footer.xMax - 230f, footer.y + 2f, 230f, 54f),
                    discardLabel, ButtonKind.Red, stacks > 0,
                    PixelArt.Icon(UiIcon.Close)))
                    AskDiscardSelection();
                return;
            }

            UnityEngine.Color color;
            string line = HoverLine(ids, counts, out color);
            if (line != null)
            {
                // HoverLine returned non-null, so _hoverSlot is inside ids here.
                var info = ItemInfo.Get(ids[_hoverSlot]);
                Ui.Label(new Rect(left.x, left.y, left.width, 32f), line, Ui.Body, color);
                Ui.Label(new Rect(left.x, left.y + 30f, left.width, StatusHeight),
                    info != null ? PixelArt.RarityName(info.Rarity) : "", Ui.Small, Ui.WithAlpha(color, 0.8f));
            }
            else
            {
                Ui.Label(new Rect(left.x, left.y + 12f, left.width, 30f),
                    Catedral.Lang.T("Botão direito: pegar 1  ·  Ctrl + clique: marcar", "Right click: take 1  ·  Ctrl + click: mark"), Ui.Small, Ui.Dim);
            }

            if (Ui.Button(new Rect(footer.xMax - 190f, footer.y + 2f, 190f, 54f),
                Catedral.Lang.T("Pegar tudo", "Take all"), ButtonKind.Green,
                ids != null && ids.Length > 0,
                PixelArt.Icon(UiIcon.Back), tooltip: Catedral.Lang.T("O que couber no inventário", "Whatever fits in your inventory")) &&
                ids != null && counts != null)
            {
                // Take all sends one request per stack with its full count, from the last index
                // down to 0; with 3 stacks it sends slots 2, 1, 0. The shorter of the two arrays
                // limits the range, and the null checks after Ui.Button still let the button draw.
                int last = Mathf.Min(ids.Length, counts.Length) - 1;
                for (int i = last; i >= 0; i--)
                    SendTake(i, ids[i], counts[i]);
            }
        }

        string HoverLine(string[] ids, int[] counts, out UnityEngine.Color color)
        {
            color = Ui.Text;
            // Returns null when nothing is hovered or the slot lies outside either array; the out
            // color then stays Ui.Text.
            if (_hoverSlot < 0 || ids == null || counts == null ||
                _hoverSlot >= ids.Length || _hoverSlot >= counts.Length) return null;

            var id = ids[_hoverSlot];
            int count = counts[_hoverSlot];
            // Cacheado por slot e quantidade, e refeito se o item mudar, pra
            // não chamar ItemInfo.Name() a cada frame.
            long key = LangKey(CachedText.Key(_hoverSlot, count));
            if (_hoverText.Needs(key) || _hoverId != id)
            {
                _hoverId = id;
                _hoverText.Set(key, string.Format("{0}  x{1}", ItemInfo.Name(id), count));
            }

            // The color follows the item's rarity; unknown items keep Ui.Text.
            var info = ItemInfo.Get(id);
            if (info != null) color = PixelArt.RarityColor(info.Rarity);
            return _hoverText.Text;
        }

        void DrawStatus(Rect r, int slots, int stackSize)
        {
            // For example, 18 slots and stacks of 50 share one key until either number changes or
            // the language flips.
            long key = LangKey(CachedText.Key(slots, stackSize));
            var label = _statusText.Needs(key)
                ? _statusText.Set(key, Catedral.Lang.T(string.Format("{0} espaços  ·  pilhas de {1}", slots, stackSize), string.Format("{0} slots  ·  stacks of {1}", slots, stackSize)))
                : _statusText.Text;

            Ui.Label(r, label, Ui.Small, Ui.Dim, TextAnchor.MiddleRight);
        }

        // Pilhas maiores, à esquerda da linha de status: o nível que libera enquanto trancado, depois o
        // próximo tamanho e o preço; no máximo, nada.
        void DrawStackUpgrade(Rect r)
        {
            var team = ClientState.Team;
            // A negative cost hides the button entirely.
            if (team.StashStackCost < 0) return;
            // Locked, the key is the unlock level negated, so it never meets a next size.
            long key = LangKey(team.StashStackUnlocked ? team.StashStackNextSize : -team.StashStackUnlockLevel);
            string label = !_stackUpgradeText.Needs(key) ? _stackUpgradeText.Text
                : _stackUpgradeText.Set(key, team.StashStackUnlocked
                    ? Catedral.Lang.T("Pilhas de " + team.StashStackNextSize, "Stacks of " + team.StashStackNextSize)
                    : Catedral.Lang.T("Pilhas maiores: Nv " + team.StashStackUnlockLevel, "Bigger stacks: Lv " + team.StashStackUnlockLevel));
            // When locked, -1 is passed as the cost so no price is shown. The button is not
            // disabled in either state, and a click sends the same upgrade request.
            if (Ui.Button(new Rect(r.x, r.y - 4f, 250f, StatusHeight + 8f), label, ButtonKind.Gold,
                    cost: team.StashStackUnlocked ? team.StashStackCost : -1, small: true))
                GnomeNet.SendToServer(new ShopActionMsg { Action = ShopAction.UpgradeStashStack });
        }

        // A marca de jogar fora no canto de cada pilha, no modo normal.
        static Rect DiscardMarkRect(Rect slot)
        {
            // Inset 3 units from the top-right corner; for a slot at x = 0 the mark spans x 53 to
            // 77 and y 3 to 27.
            return new Rect(slot.xMax - DiscardMarkSize - 3f, slot.y + 3f, DiscardMarkSize, DiscardMarkSize);
        }

        void DrawSlot(Rect r, int index, string[] ids, int[] counts, bool visible)
        {
            // has is false for an empty slot, and also when the two arrays differ in length at
            // this index.
            bool has = ids != null && counts != null && index < ids.Length && index < counts.Length;
            bool over = Ui.MouseOver(r);
            // Hover is not tracked while the confirmation is up.
            if (over && has && !_confirmOpen) _hoverSlot = index;

            bool marked = has && _selected.ContainsKey(index);
            // The discard mark appears, and reacts, only on the hovered stack in normal mode with
            // no card open.
            bool markable = has && over && !_selectMode && !_confirmOpen;

            if (has && !_confirmOpen)
            {
                Event e = Event.current;
                // The middle button is ignored. A handled press is consumed, so nothing underneath
                // reacts to it too; presses on empty slots are not consumed.
                if (over && e.type == EventType.MouseDown && e.button != 2)
                {
                    // The order of checks matters. In select mode any left or right click toggles
                    // the mark. Otherwise ctrl + left toggles it and turns select mode on, a left
                    // click on the corner mark asks to discard only that stack, and any other
                    // click takes the whole stack, or one item with the right button.
                    if (_selectMode || (e.button == 0 && e.control))
                        ToggleSelected(index, ids[index]);
                    else if (markable && e.button == 0 && Ui.MouseOver(DiscardMarkRect(r)))
                        AskDiscardOne(index, ids[index]);
                    else
                    {
                        SendTake(index, ids[index], e.button == 1 ? 1 : counts[index]);
                        GameSounds.PlayUi("UI_BUTTON_SELECTION", 0.5f);
                    }
                    e.Use();
                }
            }

            // Input was handled above for every slot; painting happens only on Repaint and only
            // for visible slots.
            if (!visible || Event.current.type != EventType.Repaint) return;

            if (!has)
            {
                // Slot vazio do baú segue a ficha sólida da janela.
                Ui.Inset(r);
                return;
            }

            string id = ids[index];
            int count = counts[index];
            var info = ItemInfo.Get(id);

            // The red mark glow takes priority over the yellow hover glow.
            if (marked)
                Ui.Glow(new Rect(r.x - 14f, r.y - 14f, r.width + 28f, r.height + 28f), new Color(1f, 0.42f, 0.32f, 0.38f));
            else if (over && !_confirmOpen)
                Ui.Glow(new Rect(r.x - 14f, r.y - 14f, r.width + 28f, r.height + 28f), new Color(1f, 0.85f, 0.45f, 0.3f));

            // Items unknown to ItemInfo get an empty slot frame, with their raw id written as
            // text.
            Ui.WeaponSlot(r, info != null ? id : null);
            if (info == null)
                Ui.Label(new Rect(r.x + 6f, r.y, r.width - 12f, r.height), id, Ui.Tiny, Ui.Text, TextAnchor.MiddleCenter);

            // Contorno preto: o contador pequeno e branco
            // some contra o slot claro da raridade.
            if (count > 1)
                Ui.Outlined(new Rect(r.x + 4f, r.yMax - 32f, r.width - 12f, 28f),
                    Txt.Int(count), _countStyle, Color.white);

            if (marked)
            {
                // The check badge sits in the top-left corner, opposite the discard mark.
                var badge = new Rect(r.x + 3f, r.y + 3f, DiscardMarkSize, DiscardMarkSize);
                Ui.Solid(badge, new Color(0.84f, 0.24f, 0.2f, 0.95f));
                Ui.Icon(new Rect(badge.x + 2f, badge.y, badge.width - 4f, badge.height), PixelArt.Icon(UiIcon.Check), Color.white);
            }

            if (markable)
            {
                var mark = DiscardMarkRect(r);
                bool onMark = Ui.MouseOver(mark);
                Ui.Solid(mark, onMark ? new Color(0.9f, 0.27f, 0.22f, 0.98f) : new Color(0.22f, 0.07f, 0.07f, 0.85f));
                Ui.Icon(new Rect(mark.x + 5f, mark.y + 5f, mark.width - 10f, mark.height - 10f),
                    PixelArt.Icon(UiIcon.Close), onMark ? Color.white : Ui.Bad);
            }
        }

        void EnterSelectMode()
        {
            // Select mode always starts with no marks.
            _selectMode = true;
            _selected.Clear();
        }

        void LeaveSelectMode()
        {
            _selectMode = false;
            _selected.Clear();
        }

        void ToggleSelected(int slot, string id)
        {
            // A ctrl + click from normal mode also switches to select mode, so the footer then
            // shows the discard button.
            _selectMode = true;
            // Remove returns false when the slot was not marked, and the slot is then added with
            // its current id.
            if (!_selected.Remove(slot)) _selected[slot] = id;
            GameSounds.PlayUi("UI_BUTTON_SELECTION", 0.5f);
        }

        void SelectAll(string[] ids)
        {
            if (ids == null) return;
            // Marks every index from 0 to ids.Length - 1 with the ids seen now; existing marks are
            // overwritten with the same values.
            for (int i = 0; i < ids.Length; i++) _selected[i] = ids[i];
        }

        // Tira as pilhas que mudaram ou sumiram do baú, pra confirmação não
        // ficar citando um item que já não está lá.
        void PruneToStash(Dictionary<int, string> map, string[] ids)
        {
            if (map.Count == 0) return;
            _dropped.Clear();
            // A mark survives only if its slot still holds the same id; a null ids drops every
            // mark. For example, if slot 3 was marked with "x" and now holds "y", it is dropped.
            foreach (var pair in map)
                if (ids == null || pair.Key < 0 || pair.Key >= ids.Length || ids[pair.Key] != pair.Value)
                    _dropped.Add(pair.Key);
            // Removal happens after the loop because the dictionary cannot change while it is
            // being enumerated.
            for (int i = 0; i < _dropped.Count; i++) map.Remove(_dropped[i]);
            _dropped.Clear();
        }

        void CountSelection(int[] counts, out int stacks, out int items)
        {
            // stacks counts every mark, but items only adds counts for slots inside the counts
            // array.
            stacks = _selected.Count;
            items = 0;
            if (counts == null) return;
            foreach (var slot in _selected)
                if (slot.Key >= 0 && slot.Key < counts.Length) items += counts[slot.Key];
        }

        void AskDiscardOne(int slot, string id)
        {
            // Only this stack goes into the card; _selected is left as it is.
            _confirm.Clear();
            _confirm[slot] = id;
            _confirmOpen = true;
            GameSounds.PlayUi("UI_BUTTON_SELECTION", 0.5f);
        }

        void AskDiscardSelection()
        {
            if (_selected.Count == 0) return;
            _confirm.Clear();
            // Copies the marks, so later changes to the selection do not change what the card
            // shows.
            foreach (var slot in _selected) _confirm[slot.Key] = slot.Value;
            _confirmOpen = true;
        }

        void CloseConfirm()
        {
            // Closes only the card; select mode and the marks stay.
            _confirm.Clear();
            _confirmOpen = false;
        }

        static Rect ConfirmRect(Rect panel, int stacks)
        {
            // One stack uses a fixed 288. Several stacks add 26 per line, up to five lines (four
            // names plus "more", or five names); for example, 3 stacks give 262 + 78 = 340 and 9
            // stacks give 262 + 130 = 392.
            float height = stacks > 1
                ? 262f + Mathf.Min(stacks, ConfirmListLines + 1) * StatusHeight
                : 288f;
            // Centered inside the panel, not on the screen.
            return new Rect(panel.x + (panel.width - ConfirmWidth) / 2f,
                panel.y + (panel.height - height) / 2f, ConfirmWidth, height);
        }

        void DrawConfirm(Rect panel, Rect card, string[] ids, int[] counts)
        {
            // Dims the whole panel behind the card.
            Ui.Solid(panel, new Color(0.02f, 0.03f, 0.05f, 0.76f));
            Ui.Window(card);

            float left = card.x + 26f;
            float width = card.width - 52f;

            Ui.Label(new Rect(left, card.y + 14f, width, 46f),
                Catedral.Lang.T("Jogar fora?", "Discard?"), Ui.H1, Ui.Bad, TextAnchor.MiddleCenter);

            int stacks, items;
            CountConfirm(counts, out stacks, out items);

            float y = card.y + 70f;
            // Only exactly one stack gets the large title with its rarity. Zero stacks fall to the
            // list branch with the discard button disabled, although pruning normally closes an
            // emptied card first.
            if (stacks == 1)
            {
                // The loop only reads the single entry and stops there.
                foreach (var slot in _confirm)
                {
                    // The count shows as 0 when the slot lies beyond the counts array.
                    int count = slot.Key < (counts != null ? counts.Length : 0) ? counts[slot.Key] : 0;
                    var info = ItemInfo.Get(slot.Value);
                    var color = info != null ? PixelArt.RarityColor(info.Rarity) : Ui.Text;
                    long titleKey = LangKey(CachedText.Key(slot.Key, count));
                    // Rebuilt when the slot, the count, the language or the item id changes.
                    if (_confirmTitle.Needs(titleKey) || _confirmTitleId != slot.Value)
                    {
                        _confirmTitleId = slot.Value;
                        _confirmTitle.Set(titleKey, string.Format("{0}x {1}", count, ItemInfo.Name(slot.Value)));
                    }
                    var title = _confirmTitle.Text;
                    Ui.Label(new Rect(left, y, width, 44f), title, Ui.H2, color, TextAnchor.MiddleCenter);
                    Ui.Label(new Rect(left, y + 44f, width, 28f), info != null ? PixelArt.RarityName(info.Rarity) : "",
                        Ui.Small, Ui.WithAlpha(color, 0.8f), TextAnchor.MiddleCenter);
                    break;
                }
                y += 80f;
            }
            else
            {
                long titleKey = LangKey(CachedText.Key(stacks, items));
                // A non-null _confirmTitleId means _confirmTitle last held a single-stack title,
                // so the text is rebuilt even if the numeric key happens to match.
                bool staleTitle = _confirmTitle.Needs(titleKey) || _confirmTitleId != null;
                _confirmTitleId = null;
                var title = staleTitle
                    ? _confirmTitle.Set(titleKey, Catedral.Lang.T(
                        string.Format("{0} pilhas  ·  {1} {2}", stacks, items, items == 1 ? "item" : "itens"),
                        string.Format("{0} stacks  ·  {1} {2}", stacks, items, items == 1 ? "item" : "items")))
                    : _confirmTitle.Text;
                Ui.Label(new Rect(left, y, width, 40f), title, Ui.H2, Ui.Warn, TextAnchor.MiddleCenter);
                y += 44f;

                int listed = 0, hidden = 0;
                foreach (var slot in _confirm)
                {
                    // Entries past the fourth are counted as hidden only when there are more than
                    // five in total.
                    if (listed >= ConfirmListLines && _confirm.Count > ConfirmListLines + 1) { hidden++; continue; }
                    int count = slot.Key < (counts != null ? counts.Length : 0) ? counts[slot.Key] : 0;
                    var info = ItemInfo.Get(slot.Value);
                    Ui.Label(new Rect(left, y, width, StatusHeight),
                        string.Format("{0}x {1}", count, ItemInfo.Name(slot.Value)), Ui.Small,
                        info != null ? PixelArt.RarityColor(info.Rarity) : Ui.Text, TextAnchor.MiddleCenter);
                    y += StatusHeight;
                    listed++;
                }
                if (hidden > 0)
                {
                    // Keyed on the hidden count and the language.
                    var moreLabel = _confirmMore.Needs(LangKey(hidden))
                        ? _confirmMore.Set(LangKey(hidden), Catedral.Lang.T(string.Format("e mais {0}...", hidden), string.Format("and {0} more...", hidden)))
                        : _confirmMore.Text;
                    Ui.Label(new Rect(left, y, width, StatusHeight), moreLabel, Ui.Small, Ui.Muted, TextAnchor.MiddleCenter);
                    y += StatusHeight;
                }
                y += 6f;
            }

            Ui.Label(new Rect(left, y, width, 46f),
                Catedral.Lang.T("Somem de vez, não caem no chão.", "Gone for good, they don't drop on the ground."), Ui.SmallWrap, Ui.Muted, TextAnchor.UpperCenter);

            // Os dois botões ficam na mesma altura, no pé do cartão.
            float buttonsY = card.yMax - 76f;
            if (Ui.Button(new Rect(card.x + 22f, buttonsY, 190f, 58f),
                CancelLabel, ButtonKind.Dark, true,
                PixelArt.Icon(UiIcon.Back)))
            { CloseConfirm(); return; }

            // Sem pilhas na confirmação o botão fica desligado.
            if (Ui.Button(new Rect(card.xMax - 212f, buttonsY, 190f, 58f),
                DiscardLabel, ButtonKind.Red, stacks > 0,
                PixelArt.Icon(UiIcon.Close)))
                SendDiscard(ids, counts);
        }

        void CountConfirm(int[] counts, out int stacks, out int items)
        {
            stacks = _confirm.Count;
            items = 0;
            if (counts == null) return;
            foreach (var slot in _confirm)
                if (slot.Key >= 0 && slot.Key < counts.Length) items += counts[slot.Key];
        }

        void EnsureStyles()
        {
            // The style copies Ui.H3 when it is created, so it is rebuilt only when the game font
            // changes.
            if (_countStyle != null && _countFont == Ui.GameFont) return;
            _countFont = Ui.GameFont;
            _countStyle = new GUIStyle(Ui.H3)
            {
                alignment = TextAnchor.LowerRight,
            };
        }

        static void SendTake(int slot, string id, int amount)
        {
            // Without an active client, nothing is sent and the click has no effect.
            if (!NetworkClient.active) return;
            GnomeNet.SendToServer(new StashTakeMsg { Slot = slot, ItemId = id, Amount = amount });
        }

        static void SendManage(StashAction action)
        {
            if (!NetworkClient.active) return;
            GnomeNet.SendToServer(new StashManageMsg { Action = action });
        }

        void SendDiscard(string[] ids, int[] counts)
        {
            _sendSlots.Clear();
            _sendIds.Clear();
            _sendCounts.Clear();
            foreach (var slot in _confirm)
            {
                int s = slot.Key;
                // Só vão as pilhas que ainda têm o id esperado na slot.
                if (ids != null && counts != null && s >= 0 && s < ids.Length && s < counts.Length &&
                    ids[s] == slot.Value && counts[s] > 0)
                {
                    _sendSlots.Add(s);
                    _sendIds.Add(ids[s]);
                    _sendCounts.Add(counts[s]);
                }
            }
            // The card and select mode close even when no stack passed the check and nothing is
            // sent.
            CloseConfirm();
            LeaveSelectMode();
            if (_sendSlots.Count == 0 || !NetworkClient.active) return;
            // One message covers all stacks: the three arrays are in matching order, and each
            // stack goes with its full current count.
            GnomeNet.SendToServer(new StashManageMsg
            {
                Action = StashAction.Discard,
                Slots = _sendSlots.ToArray(),
                ItemIds = _sendIds.ToArray(),
                Counts = _sendCounts.ToArray(),
            });
        }
    }
}
