/*
 * Draws a bottom-anchored IMGUI panel describing one gnome and owns its open/close life cycle.
 * Open succeeds only when no stash or shop window is showing; it then switches input to
 * GeneralMenu and records the opening time. Update closes the panel when the gnome is destroyed,
 * input leaves GeneralMenu, the local player is missing or more than 9 units away, or a close key
 * is pressed after a short grace period. OnGUI scales and fades the panel in and calls Draw, which
 * picks a no-state, sleeping or awake layout and can overlay an evolution card that the portrait
 * toggles. Reviving lines are cached in a static array that is cleared when the language changes.
 */
using System;
using Catedral;
using Gnomes.Net;
using Gnomes.World;
using UnityEngine;

namespace Gnomes.UI
{
    /// <summary>
    /// Tela do gnomo, aberta ao interagir. Layout de colunas:
    /// retrato à esquerda (nível e XP); nome, estado, frase, vida e dano no centro;
    /// arma equipada e poções à direita.
    /// </summary>
    internal class DialogWindow : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake, so the most recently awakened instance is the one other code reaches.
        /// </summary>
        public static DialogWindow Instance;

        /// <summary>
        /// A single text helper handed to every GnomeSheet call, so all parts of the panel share
        /// the same wording.
        /// </summary>
        private readonly GnomeTexts _texts = new GnomeTexts();

        /// <summary>
        /// Only meaningful while _open is true; Close clears it.
        /// </summary>
        private GnomeEntity _gnome;
        private bool _open;
        /// <summary>
        /// Taken from unscaled time, so the close-key grace period and the fade-in still run when
        /// the game's time scale is zero.
        /// </summary>
        private float _openedAt;
        /// <summary>
        /// Help is shown only while the gnome is bound (state received and awake), even if this
        /// flag is still true.
        /// </summary>
        private bool _helpOpen;

        /// <summary>
        /// BottomMargin also positions the close hint, which sits BottomMargin above the panel's
        /// bottom edge.
        /// </summary>
        private const float PanelWidth = 980f, PanelHeight = 316f, BottomMargin = 40f;

        /// <summary>
        /// The language the cached reviving lines were built for; the first call in the other
        /// language finds a mismatch and clears the cache.
        /// </summary>
        private static bool _revivingPt = true;
        /// <summary>
        /// One slot per target kind value 0 to 2; other kind values get a generic line without a
        /// name.
        /// </summary>
        private static readonly string[] RevivingLines = new string[3];

        public bool IsOpen => _open;
        /// <summary>
        /// Gives null while closed, so callers can test both conditions at once.
        /// </summary>
        public GnomeEntity Gnome => _open ? _gnome : null;

        private void Awake()
        {
            Instance = this;
        }

        public void Open(GnomeEntity gnome)
        {
            // Calling Open while the panel is already open does not switch to the new gnome; the
            // call is ignored.
            if (gnome == null || !CanOpen()) return;
            _gnome = gnome;
            Begin();
        }

        private bool CanOpen()
        {
            // InputManager is required because Begin calls SetState on it unconditionally.
            if (_open || InputManager.Instance == null) return false;
            return (StashWindow.Instance == null || !StashWindow.Instance.IsOpen)
                && (ShopWindow.Instance == null || !ShopWindow.Instance.IsOpen);
        }

        private void Begin()
        {
            _open = true;
            _helpOpen = false;
            _openedAt = Time.unscaledTime;
            // The timestamp is set before the input switch, so the grace period and animation
            // begin from this frame.
            InputManager.Instance.SetState(InputManager.InputState.GeneralMenu, true);
        }

        public void Close(bool restoreInput = true)
        {
            if (!_open) return;
            _open = false;
            _helpOpen = false;
            _gnome = null;
            // The restoreInput flag is passed straight to RestoreGameplay.
            GameInput.ReleaseMouseCapture();
            GameInput.RestoreGameplay(restoreInput);
        }

        private void Update()
        {
            if (!_open) return;

            Transform gnomeTransform = _gnome != null ? _gnome.transform : null;
            // Unity's null check catches a destroyed gnome. Any system that moves input out of
            // GeneralMenu also closes the window.
            if (gnomeTransform == null || InputManager.Instance == null
                || InputManager.Instance.CurrentInputState != InputManager.InputState.GeneralMenu)
            {
                // Close's own _open check makes a later call in the same frame a no-op.
                Close(true);
                return;
            }

            // Esc, a tecla de interação ou Tab devolvem o controle. A folga
            // de 0.3 s depois de abrir evita que a tecla que abriu a janela
            // (E) a feche no mesmo instante.
            if (Time.unscaledTime - _openedAt > 0.3f
                && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.E)
                    || Input.GetKeyDown(KeyCode.Tab)))
            {
                // Esc/E com a explicação aberta fecha ELA, não a janela
                // inteira.
                if (_helpOpen) { _helpOpen = false; }
                else { Close(); }
                return;
            }

            // A missing GameManager or player counts like walking away: the panel closes.
            FirstPersonController player = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
            if (player == null || Vector3.Distance(player.transform.position, gnomeTransform.position) > 9f)
                Close(true);
        }

        private void OnGUI()
        {
            if (!_open || _gnome == null) return;
            GUI.depth = -1000;
            // O modal usa o tamanho real da tela. A escala é só nitidez
            // mínima em resoluções altas; nunca um layout absoluto forçado.
            float fit = Mathf.Min((Screen.width - 16f) / PanelWidth, (Screen.height - 16f) / (PanelHeight + BottomMargin));
            // Scale is at least 0.78 or height/1080, capped by what fits. At 1920x1080: fit =
            // min(1904/980, 1064/356) ≈ 1.94, and max(0.78, 1.0) = 1.0, so the scale is 1. At
            // 1280x720: max(0.78, 0.67) = 0.78, below fit ≈ 1.29, so the scale is 0.78.
            float uiScale = Mathf.Clamp(Mathf.Min(Mathf.Max(0.78f, Screen.height / 1080f), fit), 0.4f, 4f);
            float t = Mathf.Clamp01((Time.unscaledTime - _openedAt) / 0.18f);
            // Cubic ease-out over 0.18 s: alpha rises from 0.2 to 1 and the panel slides up from
            // 24 units below its resting place.
            float eased = 1f - (1f - t) * (1f - t) * (1f - t);
            Matrix4x4 oldMatrix = GUI.matrix;
            Color oldColor = GUI.color;
            GUI.matrix = Matrix4x4.Scale(new Vector3(uiScale, uiScale, 1f));
            GUI.color = new Color(1f, 1f, 1f, Mathf.Lerp(0.2f, 1f, eased));
            try
            {
                // Screen size in scaled units, so the panel is centred horizontally and anchored
                // BottomMargin above the bottom whatever the scale.
                float width = Screen.width / uiScale, height = Screen.height / uiScale;
                Ui.BeginWindow();
                Rect panel = new Rect((width - PanelWidth) / 2f, height - PanelHeight - BottomMargin + (1f - eased) * 24f,
                    PanelWidth, PanelHeight);
                Draw(panel);
                Ui.EndWindow(width, height);
            }
            finally
            {
                // The finally block lifts the mouse block and restores the matrix and colour even
                // if Draw throws, so other OnGUI code is not left scaled or faded.
                Ui.UnblockMouse();
                GUI.matrix = oldMatrix;
                GUI.color = oldColor;
            }
        }

        private void Draw(Rect panel)
        {
            var kind = _gnome.Kind;
            bool hasState = _gnome.TryGetState(out GnomeStateMsg s);
            // A gnome counts as asleep if no state has arrived, it is locked, or it is sleeping;
            // bound means a state has arrived and the gnome is not asleep.
            bool asleep = !hasState || !s.Unlocked || s.State == GnomeState.Sleeping;
            bool bound = hasState && !asleep;
            bool showHelp = _helpOpen && bound;
            Rect help = default;
            if (showHelp)
            {
                float helpHeight = GnomeSheet.EvolutionCardHeight(kind, s, _texts);
                // The card sits above the panel, 580 wide, with its top clamped to 8 units from
                // the screen top.
                help = new Rect(panel.x, Mathf.Max(8f, panel.y - helpHeight - 12f), 580f, helpHeight);
                Event current = Event.current;
                // This runs before Ui.Window and the panel controls, so the consumed click never
                // reaches them.
                if (current.type == EventType.MouseDown && !help.Contains(current.mousePosition))
                {
                    // Clique em qualquer lugar fora da caixa fecha a
                    // explicação e descarta o clique, para não usar a
                    // interação de baixo.
                    current.Use();
                    _helpOpen = showHelp = false;
                }
                else Ui.BlockMouse();
            }
            Ui.Window(panel);

            // Portrait with level and XP.
            float pad = 22f, portrait = 150f;
            Rect portraitRect = new Rect(panel.x + pad, panel.y + pad, portrait, 196f);
            // The level label needs only an unlocked state, while the rarity tier (or -1) and the
            // last argument need the gnome to be bound as well. A true return toggles the
            // evolution card.
            if (GnomeSheet.ProfilePortrait(portraitRect, kind, asleep,
                    hasState && s.Unlocked ? _texts.Level(s.Level) : null,
                    bound && s.Unlocked ? s.RarityTier : -1,
                    bound && s.Unlocked))
                _helpOpen = !_helpOpen;
            if (bound) GnomeSheet.XpBar(new Rect(portraitRect.x, portraitRect.yMax + 22f, portraitRect.width, 30f), s, _texts);

            float x = panel.x + pad + portrait + pad;
            string kindName = GnomeNet.KindName(kind);
            // The name width is measured so the status badge can start 18 units after the name.
            float nameWidth = Ui.TextWidth(kindName, Ui.H1);
            Ui.Label(new Rect(x, panel.y + 12f, nameWidth + 8f, 52f), kindName, Ui.H1, Ui.Title);
            Ui.Label(new Rect(x + 2f, panel.y + 58f, 300f, 26f), GnomeNet.RoleName(kind), Ui.Small, Ui.Muted);
            if (hasState)
            {
                string status = asleep
                    ? Lang.T("Ainda não chegou", "Not here yet")
                    : _texts.Status(s);
                float statX = x + nameWidth + 18f;
                // Awake, the badge must end before the 232-unit equipment column; asleep, it may
                // reach the panel padding. Example at 1920 wide: panel.x = 470, x = 664, a name
                // 200 wide gives statX = 882; the awake limit is 1450 - 232 - 882 = 336, so a
                // status 120 wide gets a 148-wide badge. At 60 or less it is not drawn.
                float statWidth = Mathf.Min(panel.xMax - (asleep ? pad : 232f) - statX, Ui.TextWidth(status, Ui.Small) + 28f);
                if (statWidth > 60f)
                {
                    Rect badge = new Rect(statX, panel.y + 22f, statWidth, 34f);
                    Ui.Inset(badge);
                    Ui.Label(new Rect(badge.x + 14f, badge.y - 1f, badge.width - 20f, badge.height), status,
                        Ui.Small, asleep ? Ui.Muted : GnomeSheet.StatusColor(s));
                }
            }

            // The body takes exactly one of three layouts: no state, asleep (including locked), or
            // awake.
            if (!hasState)
            {
                // Sem estado recebido: só reticências no balão.
                Rect bubble = new Rect(x, panel.y + 92f, panel.xMax - pad - x, 70f);
                Ui.Speech(bubble, 22f);
                Ui.Label(new Rect(bubble.x + 18f, bubble.y + 6f, bubble.width - 36f, bubble.height - 14f),
                    "...", Ui.BodyWrap, Ui.SpeechText, false);
            }
            else if (asleep)
            {
                DrawSleeping(panel, x);
            }
            else
            {
                DrawAwake(panel, x, kind, s);
            }

            Ui.Label(new Rect(panel.xMax - 222f, panel.yMax - BottomMargin, 200f, 28f), Lang.T("E / Esc: fechar", "E / Esc: close"), Ui.Tiny, Ui.Dim, TextAnchor.MiddleRight);

            if (showHelp)
            {
                Ui.UnblockMouse();
                // A true return from the card closes it.
                if (GnomeSheet.DrawEvolutionCard(help, kind, s, _texts)) _helpOpen = false;
            }
        }

        private void DrawSleeping(Rect panel, float x)
        {
            Rect bubble = new Rect(x, panel.y + 92f, panel.xMax - 22f - x, 64f);
            Ui.Speech(bubble, 18f);
            // A sine bob of plus or minus 2 units that makes the sleeping line drift.
            float bob = Mathf.Sin(Time.unscaledTime * 3f) * 2f;
            Ui.Label(new Rect(bubble.x + 18f, bubble.y + 4f + bob, bubble.width - 36f, bubble.height - 12f),
                Lang.T("A fada ainda não me chamou...", "The fairy hasn't called me yet..."), Ui.Body, Ui.SpeechText,
                TextAnchor.MiddleLeft, false);
        }

        private void DrawAwake(Rect panel, float x, GnomeKind kind, in GnomeStateMsg s)
        {
            // The same 232-unit right column that limits the status badge holds the weapon and
            // potions.
            float rightEdge = panel.xMax - 232f;
            Rect bubble = new Rect(x, panel.y + 88f, rightEdge - x, 68f);
            Ui.Speech(bubble, 22f);
            string line = SpeechLine(kind, s);
            // Uma frase longa que não cabe no balão com a fonte Body cai
            // para a fonte Small, e o texto é centralizado na altura.
            GUIStyle lineStyle = Ui.TextHeight(line, Ui.BodyWrap, bubble.width - 36f) > bubble.height - 12f
                ? Ui.SmallWrap
                : Ui.BodyWrap;
            // Measured again with the chosen style, so the text is centred vertically with at
            // least 6 units above it.
            float measured = Ui.TextHeight(line, lineStyle, bubble.width - 36f);
            Ui.Label(new Rect(bubble.x + 18f, bubble.y + Mathf.Max(6f, (bubble.height - measured) / 2f - 2f),
                    bubble.width - 36f, bubble.height - 8f), line, lineStyle, Ui.SpeechText, false);

            float meterWidth = rightEdge - x;
            float meterY = panel.y + 166f;
            // The HP bar appears only when MaxHp is above 1; otherwise the DPS line and chips move
            // up 40 units.
            if (s.MaxHp > 1f)
            {
                GnomeSheet.HpBar(new Rect(x, meterY, meterWidth, 32f), s, _texts);
                meterY += 40f;
            }
            GnomeSheet.DpsLine(new Rect(x, meterY, meterWidth, 32f), s, _texts);
            meterY += 42f;
            // At least 4 chip slots are laid out, even if ChipCount is smaller.
            GnomeSheet.Chips(new Rect(x, meterY, meterWidth, 38f), Mathf.Max(4, GnomeSheet.ChipCount(s)), 38f, 8f, s, _texts);

            // Equipamento: a arma primeiro, poções depois, empilhado e
            // centralizado na coluna da direita.
            float equipPad = 22f, equipX = rightEdge + equipPad, equipWidth = panel.xMax - equipPad - equipX;
            Ui.Label(new Rect(equipX, panel.y + 12f, equipWidth, 28f), Lang.T("Arma", "Weapon"), Ui.Small, Ui.Title, TextAnchor.MiddleCenter);

            // The equipment column is 232 - 22 - 22 = 188 units wide, and the 104-unit weapon slot
            // is centred in it.
            Rect weaponSlot = new Rect(equipX + (equipWidth - 104f) / 2f, panel.y + 42f, 104f, 104f);
            ItemDataSO weaponItem = ItemInfo.Get(s.WeaponItemId);
            Ui.WeaponSlot(weaponSlot, s.WeaponItemId, weaponItem == null ? GnomeSheet.NoWeaponLine : null);
            if (weaponItem != null)
            {
                string weaponName = ItemInfo.Name(s.WeaponItemId);
                // A weapon name too wide for the column at Small size falls back to Tiny.
                GUIStyle weaponNameStyle = Ui.TextWidth(weaponName, Ui.Small) <= equipWidth ? Ui.Small : Ui.Tiny;
                Ui.Label(new Rect(equipX, weaponSlot.yMax + 6f, equipWidth, 26f), weaponName, weaponNameStyle,
                    PixelArt.RarityColor(weaponItem.Rarity), TextAnchor.MiddleCenter);
                Ui.Label(new Rect(equipX, weaponSlot.yMax + 32f, equipWidth, 24f), _texts.WeaponInfo(weaponItem),
                    Ui.Tiny, Ui.Muted, TextAnchor.MiddleCenter);
            }
            else
            {
                Ui.Label(new Rect(equipX, weaponSlot.yMax + 6f, equipWidth, 26f), GnomeSheet.NoWeapon,
                    Ui.Small, Ui.Muted, TextAnchor.MiddleCenter);
            }

            // Poções: ícone + contagem na linha, alinhados ao grupo da arma.
            string potionText = _texts.Potions(s.CarriedPotions, ClientState.PotionCapacity);
            // The text width is capped at 162 (188 - 26 for the icon), and icon plus text are
            // centred together as one group.
            float potionTextWidth = Mathf.Min(Ui.TextWidth(potionText, Ui.Tiny), equipWidth - 26f);
            float potionStartX = equipX + (equipWidth - potionTextWidth - 26f) / 2f;
            float potionY = weaponSlot.yMax + 64f;
            // With no potions, the icon is drawn at 40% opacity and the count in the muted colour.
            Ui.Icon(new Rect(potionStartX, potionY + 2f, 22f, 22f), PixelArt.Icon(UiIcon.Potion), s.CarriedPotions > 0 ? 1f : 0.4f);
            Ui.Label(new Rect(potionStartX + 26f, potionY, potionTextWidth + 4f, 26f), potionText, Ui.Tiny,
                s.CarriedPotions > 0 ? Ui.Text : Ui.Muted, TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// The state decides the line first. A case with a when guard matches only if its guard
        /// holds; otherwise, as with Walking for non-collectors, non-maxed Idle or Sleeping, the
        /// kind switch and then the final default supply the line.
        /// </summary>
        private static string SpeechLine(GnomeKind kind, in GnomeStateMsg s)
        {
            switch (s.State)
            {
                case GnomeState.Fighting:
                    return Lang.T("GRRR! Ninguém destrói o nosso portão!", "GRRR! Nobody breaks our gate!");
                case GnomeState.BlowingHorn:
                    return Lang.T("TUUUU! O portão caiu, às armas!", "TOOOOT! The gate is down, to arms!");
                case GnomeState.KnockedOut:
                    return Lang.T("Ai... Me ajuda a levantar? Segure E em mim!", "Ouch... Give me a hand? Hold E on me!");
                case GnomeState.DrinkingPotion:
                    return Lang.T("Glub, glub... Ahh, bem melhor!", "Glug, glug... Ahh, much better!");
                case GnomeState.RevivingGnome:
                    return RevivingLine(s.ReviveTargetKind);
                case GnomeState.Digging:
                    return Lang.T("Tem uma parede fina no caminho... deixa comigo e a picareta!", "Thin wall in the way... leave it to me and the pickaxe!");
                case GnomeState.FetchingChest:
                    // A ChestRunner already carrying an item gets the "one more chest" line.
                    if (kind == GnomeKind.ChestRunner && !string.IsNullOrEmpty(s.CarriedItemId))
                        return Lang.T("Cabe mais um baú aqui em cima, vou buscar!", "Room for one more chest up here, going to get it!");
                    return Lang.T("Tem um baú ali, vou buscar!", "There's a chest over there, going to get it!");
                case GnomeState.Walking when kind == GnomeKind.Collector:
                    return Lang.T("Vi um item ali! Já volto!", "Spotted an item over there! Back in a bit!");
                case GnomeState.Returning:
                    return Lang.T("Levando tudo pro baú!", "Hauling it all to our chest!");
                case GnomeState.StashFull:
                    return Lang.T("O baú está cheio! Dá uma esvaziada?", "Our chest is full! Mind emptying it?");
                case GnomeState.Selling:
                    if (s.SellPlatinum)
                        return Lang.T("Pilha inteira de uma vez na Forja!", "Whole stack to the Forge in one go!");
                    return Lang.T("Esses minérios vão direto pra Forja!", "This ore goes straight to the Forge!");
                case GnomeState.SellingWeapons:
                    return Lang.T("Essas armas vão virar doces na fada!", "These weapons turn into candies at the fairy!");
                case GnomeState.CarryingChest:
                    return Lang.T("Pesado... levando pro anão abrir!", "Heavy... taking it to the dwarf to open!");
                case GnomeState.WaitingChest:
                    return Lang.T("Esperando o anão abrir o baú.", "Waiting for the dwarf to open the chest.");
                case GnomeState.Idle when s.Maxed:
                    return Lang.T("Cheguei ao topo! Cada nível a mais me deixa mais forte.", "I'm at the top! Every extra level makes me tougher.");
            }

            switch (kind)
            {
                case GnomeKind.Seller:
                    // Com o nível de vender armas alcançado, a fala cita
                    // também a entrega das armas na fada.
                    if (ClientState.SellerWeaponsLevel > 0 && s.Level >= ClientState.SellerWeaponsLevel)
                        return Lang.T("Eu entrego o minério na Forja e as armas na fada.", "I drop the ore at the Forge and the weapons at the fairy.");
                    return Lang.T("Eu entrego o minério do baú na Forja.", "I take the ore from our chest to the Forge.");
                case GnomeKind.ChestRunner:
                    return Lang.T("Eu carrego os baús até o anão abrir.", "I haul the chests over for the dwarf to open.");
            }
            return Lang.T("O que vocês acharem, eu levo pro baú.", "Whatever you find, I haul it to our chest.");
        }

        /// <summary>"Aguenta firme, &lt;gnomo&gt;! Já vou te levantar!" — o nome vai
        /// com a língua ativa, e a string monta uma vez por língua (não
        /// interpola todo quadro enquanto o balão está aberto).</summary>
        private static string RevivingLine(byte targetKind)
        {
            // Clearing on a language change keeps old-language lines from being returned.
            if (_revivingPt != Lang.Pt)
            {
                _revivingPt = Lang.Pt;
                Array.Clear(RevivingLines, 0, RevivingLines.Length);
            }
            // Any target kind without a cache slot gets the generic line without a name.
            if (targetKind >= RevivingLines.Length)
                return Lang.T("Aguenta firme! Já vou te levantar!", "Hang in there! I'll get you back up!");
            string who = GnomeNet.KindName((GnomeKind)targetKind);
            // Each kind's line is built on first use and then reused every frame until the
            // language changes.
            return RevivingLines[targetKind] ??
                (RevivingLines[targetKind] = Lang.Pt
                    ? "Aguenta firme, " + who + "! Já vou te levantar!"
                    : "Hang in there, " + who + "! I'll get you back up!");
        }
    }
}
