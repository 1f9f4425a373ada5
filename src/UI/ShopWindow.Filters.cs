/*
 * Draws the shop window's filter panels for three gnomes and turns clicks on their rows into
 * filter messages for the server: ores to sell, chest types and chest rarities to collect, and
 * item categories and item rarities to keep. Each panel runs every GUI frame from the last filter
 * state in ClientState.Filters; until that state exists, it asks for it with RequestFilterData and
 * shows a waiting line. A click first calls MarkPending on the row's key so ShownValue can report
 * the new value before the server answers, then SendFilter sends a GnomeFilterMsg. Rows above what
 * the forge or the gnome's level allows are dimmed and carry an unlock line. Localized strings sit
 * in CachedText slots that are rebuilt only when Needs reports a new key.
 */
using Catedral;
using Mirror;
using UnityEngine;
using Gnomes.Net;
using Gnomes.Server;
using Gnomes.World;
using static Catedral.Lang;

namespace Gnomes.UI
{
    internal partial class ShopWindow : MonoBehaviour
    {
        /// <summary>
        /// A null key skips MarkPending, which the bulk senders use because they mark each row
        /// themselves. Only the fields that matter for the given FilterField are passed; the rest
        /// keep their defaults of null or 0.
        /// </summary>
        private void SendFilter(string key, FilterField field, bool selected, string itemId = null,
            byte rarity = 0, byte category = 0)
        {
            // Tint the pick the moment it is clicked, before the server answers.
            if (key != null) MarkPending(key, selected);
            // With no active network client nothing is sent, but the pending mark set above stays.
            if (NetworkClient.active)
                GnomeNet.SendToServer(new GnomeFilterMsg
                {
                    Field = field,
                    ItemId = itemId,
                    Rarity = rarity,
                    Selected = selected,
                    Category = category,
                });
        }

        /// Back button, the gnome's hat and the title; returns the y the rows start at.
        private float DrawFilterHeader(Rect r, GnomeKind kind, string title, string explanation)
        {
            float x = r.x, y = r.y, w = r.width;

            if (Ui.Button(new Rect(x, y, 150f, 50f), T("Voltar", "Back"), ButtonKind.Blue, icon: PixelArt.Icon(UiIcon.Back)))
                _filterView = FilterView.None;

            Ui.Icon(new Rect(x + 168f, y + 5f, 40f, 40f), PixelArt.HatIcon(kind), 1f);
            Ui.Label(new Rect(x + 216f, y, w - 216f, 50f), title, Ui.H2, Ui.Title, TextAnchor.MiddleLeft);

            // Skips the 50-tall button row plus a 12 gap.
            y += 62f;

            // An explanation line, when the filter needs one.
            if (!string.IsNullOrEmpty(explanation))
            {
                // The explanation area is at least 24 tall even when its text measures shorter.
                // Example: with r.y 100 and a 30-tall explanation, y goes 100, then 162, then 198,
                // and the method returns 208. Without an explanation it returns 172.
                float h = Mathf.Max(24f, Ui.TextHeight(explanation, Ui.SmallWrap, w));
                Ui.Label(new Rect(x, y, w, h + 4f), explanation, Ui.SmallWrap, Ui.Muted, true);
                y += h + 6f;
            }

            // The result is r.y plus 62, plus the explanation height and 6 when there is
            // one, plus 10.
            return y + 10f;
        }

        /// Names what unlocks selling an ore: the seller's level when the forge
        /// already sells it, otherwise the forge level it needs.
        private string OreUnlockText(int rarity, int[] tiers, int forgeLevel, int sellerTier)
        {
            // Clamping to 0..4 keeps the index into LevelUnlockTexts and _oreUnlock in range.
            rarity = Mathf.Clamp(rarity, 0, 4);
            // The forge already sells this rarity, so the lock comes from the seller being too
            // low, and the text names the level that starts that rarity.
            if (SellerConfig.Sells(rarity, forgeLevel, tiers) && rarity > sellerTier)
                return LevelUnlockTexts[rarity];
            // A rarity with no entry in tiers, or a null tiers array, counts as tier 0, which
            // picks the "won't sell" text below.
            int tier = tiers != null && rarity < tiers.Length ? tiers[rarity] : 0;
            long key = LangKey(tier);
            // Each rarity has its own cache slot, rebuilt only when the key made from this tier
            // changes.
            if (_oreUnlock[rarity].Needs(key)) return _oreUnlock[rarity].Set(key,
                tier > 0
                    ? T($"Libera com a Forja nível {tier}", $"Unlocks at Forge level {tier}")
                    : T("Não vende " + PixelArt.RarityName((Rarity)rarity), "Won't sell " + PixelArt.RarityName((Rarity)rarity)));
            return _oreUnlock[rarity].Text;
        }

        /// Toarsda's bag: a checkbox per raw ore he can sell, with today's stash
        /// count beside it, plus the heat each one has struck here so far.
        private void DrawSellerFilter(Rect r)
        {
            TeamStateMsg team = ClientState.Team;
            float y = DrawFilterHeader(r, GnomeKind.Seller, FilterTitle(GnomeKind.Seller), null);
            float x = r.x, w = r.width;
            GnomeFilterStateMsg f = ClientState.Filters;
            // n is 0 both before any filter state has arrived and when the state lists no ores.
            // Only the first case asks the server again.
            int n = ClientState.HasFilters && f.OreIds != null ? f.OreIds.Length : 0;
            if (n == 0)
            {
                if (!ClientState.HasFilters) RequestFilterData(false);
                Ui.Label(new Rect(x, y, w, MinRowH),
                    ClientState.HasFilters
                        ? T("Procurando a Forja desta partida...", "Looking for this run's Forge...")
                        : WaitingServer,
                    Ui.Body, Ui.Muted, TextAnchor.MiddleLeft);
            }
            else
            {
                // The per-row stash and heat caches are indexed by row, so they are replaced
                // whenever the ore count changes. Their old texts are dropped.
                if (_oreStash.Length != n)
                {
                    _oreStash = new CachedText[n];
                    _oreHeat = new CachedText[n];
                }

                int forge = ClientState.ForgeLevel;
                int[] tiers = ClientState.SellTiers;
                // Prefers the rarity tier the live gnome state reports, and falls back to deriving
                // it from the team's seller level.
                int tier = ClientState.TryGetGnome(GnomeKind.Seller, out GnomeStateMsg sellerState)
                    ? sellerState.RarityTier
                    : GnomeWorker.RarityForLevel(team.SellerLevel);
                int shown = 0;
                int toSell = 0;
                // shown counts the ores currently shown as checked. toSell counts those the forge
                // sells at a rarity no higher than the seller's tier, which is the same test that
                // leaves a row unlocked in DrawOreRow.
                for (int i = 0; i < n; i++)
                    if (ShownValue(OreKey(f.OreIds[i]), OreSelectedAt(f, i)))
                    {
                        shown++;
                        ItemDataSO d = ItemInfo.Get(f.OreIds[i]);
                        // Ores without item data are treated as rarity 0.
                        int rarity = d != null ? (int)d.Rarity : 0;
                        if (SellerConfig.Sells(rarity, forge, tiers) && rarity <= tier) toSell++;
                    }

                // One mass button per direction.
                if (Ui.Button(new Rect(x, y, 140f, 46f), T("Todos", "All"), kind: ButtonKind.Green, icon: PixelArt.Icon(UiIcon.Check)))
                    SendFilterAll(f, true);
                if (Ui.Button(new Rect(x + 150f, y, 140f, 46f), T("Nenhum", "None"), kind: ButtonKind.Red, icon: PixelArt.Icon(UiIcon.Close)))
                    SendFilterAll(f, false);

                // The checked count beside the buttons, with a warning when none would sell.
                long key = LangKey(CachedText.Key(shown, n));
                string count = _oreCount.Needs(key)
                    ? _oreCount.Set(key, T($"{shown} de {n} marcados", $"{shown} of {n} checked"))
                    : _oreCount.Text;
                float cx = x + 310f;
                float cw = Ui.TextWidth(count, Ui.Body);
                Ui.Label(new Rect(cx, y, cw + 4f, 46f), count, Ui.Body,
                    shown == 0 ? Ui.Bad : Ui.Text, TextAnchor.MiddleLeft);
                // Warns when nothing is checked, or when every checked ore is still locked.
                if (shown == 0 || toSell == 0)
                {
                    // Only two warning texts exist, so the key is 0 for "none checked" and 1 for
                    // "none sellable".
                    long wk = LangKey(shown != 0 ? 1 : 0);
                    string warn = _oreWarn.Needs(wk)
                        ? _oreWarn.Set(wk, shown == 0
                            ? T("·  Toarsda fica parado", "·  Toarsda stands idle")
                            : T("·  Toarsda ainda não vende nenhum", "·  Toarsda can't sell any yet"))
                        : _oreWarn.Text;
                    // The warning fills the rest of r to the right of the count. Its width is w
                    // minus the distance from x to where the warning starts.
                    Ui.Label(new Rect(cx + cw + TileGap, y, w - (cx + cw + TileGap - x), 46f), warn,
                        Ui.Small, Ui.Bad, TextAnchor.MiddleLeft);
                }

                y += 58f;
                Rect viewR = new Rect(x, y, w, r.yMax - y);
                // Rows are 58 tall on a 64 pitch, and the gap after the last row is dropped.
                // Example: 10 ores give 634.
                float contentH = n * 64f - 6f;
                float vw = Ui.BeginScroll(viewR, contentH, ref _filterScroll);
                for (int i = 0; i < n; i++)
                {
                    // Example of the visibility test below: with a scroll of 100, row 1 sits at
                    // -36 with yMax 22, so it is still drawn.
                    Rect rowR = new Rect(0f, i * 64f - _filterScroll, vw, 58f);
                    // Rows are laid out 64 apart in scroll-content space, shifted up by
                    // the scroll offset. A row counts as visible if any part of it overlaps the
                    // view.
                    DrawOreRow(rowR, f, i, forge, tiers, tier, rowR.yMax >= 0f && rowR.y <= viewR.height);
                }
                Ui.EndScroll();
            }
        }

        /// One ore's key, built once per id and cached.
        private string OreKey(string id)
        {
            // A null id gets the bare prefix and is not cached, because a dictionary cannot take a
            // null key.
            if (id == null) return "ore:";
            // Each id's key is built once and reused on every later frame, so no new string is
            // concatenated per row per frame.
            if (!_oreKeys.TryGetValue(id, out string key))
                _oreKeys[id] = key = "ore:" + id;
            return key;
        }

        /// An ore counts as selected unless the server's list says otherwise.
        private static bool OreSelectedAt(GnomeFilterStateMsg f, int i) =>
            f.OreSelected == null || i >= f.OreSelected.Length || f.OreSelected[i];

        /// Marks every ore pending and asks the server to set them all at once.
        private void SendFilterAll(GnomeFilterStateMsg f, bool selected)
        {
            // This is called only from the branch where n > 0, so OreIds is non-null here.
            for (int i = 0; i < f.OreIds.Length; i++) MarkPending(OreKey(f.OreIds[i]), selected);
            // The null key stops SendFilter from marking again. One SellerAllOres message covers
            // every ore.
            SendFilter(null, FilterField.SellerAllOres, selected);
        }

        /// <summary>
        /// Draws one ore row and toggles that ore on click. The click is handled before the
        /// visibility check, so off-screen rows still run Ui.RowButton and only skip drawing.
        /// </summary>
        private void DrawOreRow(Rect row, GnomeFilterStateMsg f, int i, int forgeLevel, int[] tiers, int sellerTier, bool visible)
        {
            string id = f.OreIds[i];
            string key = OreKey(id);
            bool on = ShownValue(key, OreSelectedAt(f, i));
            if (Ui.RowButton(row, out float flash))
                SendFilter(key, FilterField.SellerOre, !on, id);

            if (!visible) return;

            ItemDataSO info = ItemInfo.Get(id);
            int rarity = info != null ? (int)info.Rarity : 0;
            // This is the same locked test that DrawSellerFilter uses when it counts sellable
            // ores.
            bool locked = !SellerConfig.Sells(rarity, forgeLevel, tiers) || rarity > sellerTier;
            Ui.Inset(row);
            // Overlays a faint warm highlight that fades out with the click flash.
            if (flash > 0.01f)
                Ui.Solid(new Rect(row.x + 3f, row.y + 3f, row.width - 6f, row.height - 6f),
                    new Color(1f, 0.9f, 0.6f, 0.07f * flash));

            // Locked rows dim.
            float dim = locked ? 0.55f : 1f;
            // The tint is saved so the lock line drawn after it is restored keeps full opacity.
            Color saveTint = GUI.color;
            GUI.color = new Color(saveTint.r, saveTint.g, saveTint.b, saveTint.a * dim);

            Ui.Check(new Rect(row.x + 14f, row.y + 13f, 32f, 32f), on, flash);

            if (info != null && info.itemIcon != null && info.itemIcon.texture != null)
                Ui.SpriteFit(new Rect(row.x + 60f, row.y + 7f, 44f, 44f), info.itemIcon, 1f);

            // Rows without item data use white for the name and show an empty rarity label.
            Color rarityColor = info != null ? PixelArt.RarityColor(info.Rarity) : Color.white;
            float tx = row.x + 118f;
            Ui.Label(new Rect(tx, row.y, 230f, row.height), ItemInfo.Name(id),
                Ui.Body, rarityColor, TextAnchor.MiddleLeft);
            Ui.Label(new Rect(tx + 236f, row.y, 100f, row.height),
                info != null ? PixelArt.RarityName(info.Rarity) : "",
                Ui.Small, Ui.WithAlpha(rarityColor, 0.85f), TextAnchor.MiddleLeft);

            // How many of this ore sit in the chest.
            int stash = ClientState.StashCountOf(id);
            long sk = LangKey(stash);
            // The stash count is the key, so the text is rebuilt only when the count changes.
            string stashText = _oreStash[i].Needs(sk)
                ? _oreStash[i].Set(sk, T($"No baú: {stash}", $"In chest: {stash}"))
                : _oreStash[i].Text;
            Ui.Label(new Rect(tx + 344f, row.y, 130f, row.height), stashText,
                Ui.Small, stash > 0 ? Ui.Text : Ui.Dim, TextAnchor.MiddleLeft);

            // The heat the server reports for this ore.
            int heat = f.OreHeat != null && i < f.OreHeat.Length ? f.OreHeat[i] : 0;
            if (heat > 0)
            {
                // The heat text has no words, so the heat value alone serves as the cache key,
                // with no language part.
                string heatText = _oreHeat[i].Needs(heat)
                    ? _oreHeat[i].Set(heat, $"+{heat}°")
                    : _oreHeat[i].Text;
                Ui.Label(new Rect(tx + 480f, row.y, 80f, row.height), heatText,
                    Ui.Small, Ui.Warn, TextAnchor.MiddleLeft);
            }

            // Restores the saved tint so the lock icon and text below are not dimmed.
            GUI.color = saveTint;

            if (locked)
            {
                // The lock line, at full opacity against the row's right edge.
                string unlock = OreUnlockText(rarity, tiers, forgeLevel, sellerTier);
                float uw = Ui.TextWidth(unlock, Ui.Small);
                // The lock text is right-aligned 16 in from the row's edge, with its icon
                // 30 to the left of the text.
                float uxMax = row.xMax - 16f;
                // Example: with row.xMax 800 and a text 150 wide, the text starts at 634 and the
                // lock icon at 604.
                float ux = uxMax - uw;
                Ui.Icon(new Rect(ux - 30f, row.y + 16f, 26f, 26f),
                    PixelArt.Icon(UiIcon.Lock), 0.9f);
                Ui.Label(new Rect(ux, row.y, uw + 4f, row.height), unlock,
                    Ui.Small, new Color(1f, 0.72f, 0.86f, 0.95f), TextAnchor.MiddleLeft);
            }
        }

        /// Tiarsda's filter: which chest types (relic chests, weapon and item
        /// chests) and which chest rarities he picks up.
        private void DrawRunnerFilter(Rect r)
        {
            TeamStateMsg team = ClientState.Team;
            // Both checks shown to the player must pass: a chest needs its type and its rarity
            // checked.
            string explanation = T("O baú precisa estar marcado nos dois.", "The chest has to be checked in both.");
            float y = DrawFilterHeader(r, GnomeKind.ChestRunner, FilterTitle(GnomeKind.ChestRunner), explanation);
            float x = r.x, w = r.width;

            if (!ClientState.HasFilters)
            {
                RequestFilterData(false);
                Ui.Label(new Rect(x, y, w, MinRowH), WaitingServer, Ui.Body, Ui.Muted, TextAnchor.MiddleLeft);
                return;
            }

            GnomeFilterStateMsg f = ClientState.Filters;
            // allowed is the highest chest rarity the runner can collect at its level. The live
            // gnome level is used when known, otherwise the team's runner level.
            int allowed = GnomeBrain.CollectRarityForLevel(
                ClientState.TryGetGnome(GnomeKind.ChestRunner, out GnomeStateMsg runnerState)
                    ? runnerState.Level : team.RunnerLevel);

            float contentH = 526f;
            float viewW = Ui.BeginScroll(new Rect(x, y, w, r.yMax - y), contentH, ref _filterScroll);
            // Content is laid out in scroll space, starting at minus the scroll offset.
            float sy = -_filterScroll;

            Ui.Label(new Rect(0f, sy, viewW, BagTitleH), T("Tipo de baú", "Chest type"), Ui.H3, Ui.Title, TextAnchor.MiddleLeft);
            sy += BagTitleH;

            // The literal keys "tome" and "items" are the pending keys for these two toggles.
            bool tomeOn = ShownValue("tome", f.RunnerTomeChests);
            if (DrawChestRow(new Rect(0f, sy, viewW, 52f), tomeOn,
                    T("Baús de relíquias", "Relic chests"), T("não dão doces", "no candies"),
                    Color.white, tomeIcon: true))
                SendFilter("tome", FilterField.RunnerTomeChests, !tomeOn);
            sy += 58f;

            bool itemsOn = ShownValue("items", f.RunnerItemChests);
            if (DrawChestRow(new Rect(0f, sy, viewW, 52f), itemsOn,
                    T("Baús de armas e itens", "Weapon and item chests"), T("dão doces ao abrir", "candies when opened"),
                    Color.white, tomeIcon: false))
                SendFilter("items", FilterField.RunnerItemChests, !itemsOn);
            // A wider 70 step separates the type section from the rarity section.
            sy += 70f;

            Ui.Label(new Rect(0f, sy, viewW, BagTitleH), T("Raridade do baú", "Chest rarity"), Ui.H3, Ui.Title, TextAnchor.MiddleLeft);
            sy += BagTitleH;

            int shown = 0;
            int shownAllowed = 0;
            for (int rarity = 0; rarity <= 4; rarity++)
            {
                string key = RarityKeys[rarity];
                // Bit r of RunnerRarityMask holds whether rarity r is checked.
                bool on = ShownValue(key, (f.RunnerRarityMask >> rarity & 1) != 0);
                if (on)
                {
                    shown++;
                    // shownAllowed counts the checked rarities the runner has already reached.
                    if (rarity <= allowed) shownAllowed++;
                }
                Rarity tier = (Rarity)rarity;
                // Rarities above the runner's level get their unlock line and draw dimmed, but can
                // still be toggled.
                if (DrawChestRow(new Rect(0f, sy, viewW, 52f),
                        on, PixelArt.RarityName(tier), "", PixelArt.RarityColor(tier), false,
                        rarity > allowed ? LevelUnlockTexts[rarity] : null))
                    SendFilter(key, FilterField.RunnerRarity, !on, rarity: (byte)rarity);
                sy += 58f;
            }

            // Precedence: a section with nothing checked gives the idle warning first. Otherwise
            // the level warning shows only when every checked rarity is out of reach.
            if (!tomeOn && !itemsOn || shown == 0)
            {
                Ui.Icon(new Rect(0f, sy + 6f, 26f, 26f), PixelArt.Icon(UiIcon.Lock), 1f);
                Ui.Label(new Rect(34f, sy + 2f, viewW - 34f, MinRowH), T("Nada marcado: Tiarsda fica parado.", "Nothing checked: Tiarsda stands idle."),
                    Ui.Small, Ui.Bad, TextAnchor.MiddleLeft);
            }
            else if (shownAllowed == 0)
            {
                Ui.Icon(new Rect(0f, sy + 6f, 26f, 26f), PixelArt.Icon(UiIcon.Lock), 1f);
                Ui.Label(new Rect(34f, sy + 2f, viewW - 34f, MinRowH),
                    T("Tudo que está marcado está acima do nível de Tiarsda.", "Everything checked is above Tiarsda's level."),
                    Ui.Small, Ui.Warn, TextAnchor.MiddleLeft);
            }

            Ui.EndScroll();
        }

        /// <summary>
        /// Draws a chest row and returns whether it was clicked. A non-null lockText is what makes
        /// the row locked.
        /// </summary>
        private static bool DrawChestRow(Rect row, bool on, string name, string detail, Color color, bool tomeIcon, string lockText = null)
        {
            bool clicked = Ui.RowButton(row, out float flash);
            Ui.Inset(row);
            if (flash > 0.01f)
                Ui.Solid(new Rect(row.x + 3f, row.y + 3f, row.width - 6f, row.height - 6f),
                    new Color(1f, 0.9f, 0.6f, 0.07f * flash));

            bool locked = lockText != null;
            Color saveTint = GUI.color;
            // Locked rows scale the current alpha by 0.55. The lock line drawn after the
            // tint is restored stays at full opacity.
            if (locked) GUI.color = new Color(saveTint.r, saveTint.g, saveTint.b, saveTint.a * 0.55f);

            Ui.Check(new Rect(row.x + 14f, row.y + (row.height - 32f) / 2f, 32f, 32f), on, flash);

            Sprite chest = PixelArt.Chest;
            // The chest icon is a square 12 shorter than the row, so a 52 row gives 40.
            float tile = row.height - 12f;
            // Relic chests get a fixed pale blue tint. Other rows tint the chest with the given
            // color.
            Color tint = tomeIcon ? new Color(0.75f, 0.85f, 1f) : color;
            Ui.Icon(new Rect(row.x + 60f, row.y + 6f, tile, tile), chest.texture, tint);
            Ui.Label(new Rect(row.x + 60f + tile + 14f, row.y, 280f, row.height), name,
                Ui.Body, color, TextAnchor.MiddleLeft);
            // An empty detail draws nothing, as in the rarity rows.
            if (!string.IsNullOrEmpty(detail))
                Ui.Label(new Rect(row.x + 400f, row.y, row.width - 412f, row.height), detail,
                    Ui.Small, Ui.Muted, TextAnchor.MiddleLeft);
            GUI.color = saveTint;

            if (locked)
            {
                float lw = Ui.TextWidth(lockText, Ui.Small);
                float lxMax = row.xMax - 16f;
                float lx = lxMax - lw;
                Ui.Icon(new Rect(lx - 30f, row.y + (row.height - 26f) / 2f, 26f, 26f),
                    PixelArt.Icon(UiIcon.Lock), 0.9f);
                Ui.Label(new Rect(lx, row.y, lw + 4f, row.height), lockText,
                    Ui.Small, new Color(1f, 0.72f, 0.86f, 0.95f), TextAnchor.MiddleLeft);
            }
            return clicked;
        }

        /// The "unlocks at level" line per rarity, rebuilt when the language changes.
        private static string[] LevelUnlockTexts
        {
            get
            {
                // The cached array is reused until Lang.Pt flips, and only then is it rebuilt in
                // the new language.
                if (_levelUnlockTexts != null && _levelUnlockPt == Lang.Pt) return _levelUnlockTexts;
                _levelUnlockPt = Lang.Pt;
                string[] t = new string[5];
                // Entry 0 stays null; only rarities 1 to 4 get an unlock line.
                for (int r = 1; r < t.Length; r++)
                {
                    // need is the gnome level at which tier r begins.
                    int need = GnomeWorker.TierStartLevel(r);
                    t[r] = T("Libera no Nv " + need, "Unlocks at Lvl " + need);
                }
                _levelUnlockTexts = t;
                return t;
            }
        }

        /// <summary>
        /// Builds numbered keys. For example, prefix "k" with count 3 gives "k0", "k1" and "k2".
        /// </summary>
        private static string[] BuildKeys(string prefix, int count)
        {
            string[] k = new string[count];
            for (int i = 0; i < count; i++) k[i] = prefix + i;
            return k;
        }

        /// Tarsda's bag: the item categories and the rarities he keeps — an item
        /// has to be allowed by both.
        private void DrawCollectorFilter(Rect r)
        {
            string explanation = T("O item precisa estar marcado nas duas.", "The item has to be checked in both.");
            float y = DrawFilterHeader(r, GnomeKind.Collector, FilterTitle(GnomeKind.Collector), explanation);
            float x = r.x, w = r.width;

            if (!ClientState.HasFilters)
            {
                RequestFilterData(false);
                Ui.Label(new Rect(x, y, w, MinRowH), WaitingServer, Ui.Body, Ui.Muted, TextAnchor.MiddleLeft);
                return;
            }

            GnomeFilterStateMsg f = ClientState.Filters;
            // Without a live collector state the level falls back to 1, unlike the runner, which
            // falls back to the team level.
            int allowed = GnomeBrain.CollectRarityForLevel(
                ClientState.TryGetGnome(GnomeKind.Collector, out GnomeStateMsg collectorState)
                    ? collectorState.Level : 1);

            int categories = 9;
            int shown = 0;
            // Counts the checked categories from CollectorCategoryMask, one bit per category, with
            // pending clicks applied through ShownValue.
            for (int c = 0; c < categories; c++)
                if (ShownValue(CategoryKeys[c], (f.CollectorCategoryMask >> c & 1) != 0)) shown++;
            int shownRarities = 0;
            for (int rar = 0; rar < 5; rar++)
                if (ShownValue(CollectorRarityKeys[rar], (f.CollectorRarityMask >> rar & 1) != 0)) shownRarities++;

            if (Ui.Button(new Rect(x, y, 140f, 46f), T("Todas", "All"), kind: ButtonKind.Green, icon: PixelArt.Icon(UiIcon.Check)))
                SendCategoryAll(true);
            if (Ui.Button(new Rect(x + 150f, y, 140f, 46f), T("Nenhuma", "None"), kind: ButtonKind.Red, icon: PixelArt.Icon(UiIcon.Close)))
                SendCategoryAll(false);

            long key = LangKey(CachedText.Key(shown, categories));
            string count = _categoryCount.Needs(key)
                ? _categoryCount.Set(key, T($"{shown} de {categories} categorias",
                    $"{shown} of {categories} categories"))
                : _categoryCount.Text;
            float cx = x + 310f;
            float cw = Ui.TextWidth(count, Ui.Body);
            Ui.Label(new Rect(cx, y, cw + 4f, 46f), count, Ui.Body,
                shown == 0 ? Ui.Bad : Ui.Text, TextAnchor.MiddleLeft);
            // One warning covers both an empty category list and an empty rarity list, so its
            // cache always uses LangKey(0).
            if (shown == 0 || shownRarities == 0)
            {
                string warn = _categoryWarn.Needs(LangKey(0))
                    ? _categoryWarn.Set(LangKey(0), T("·  Tarsda não pega nenhum item", "·  Tarsda picks up nothing"))
                    : _categoryWarn.Text;
                Ui.Label(new Rect(cx + cw + TileGap, y, w - (cx + cw + TileGap - x), 46f), warn,
                    Ui.Small, Ui.Bad, TextAnchor.MiddleLeft);
            }

            y += 58f;
            // A title, 9 rows on a 58 pitch, a gap, a second title and 5 rarity rows (290), minus
            // the 6 after the last row.
            float contentH = BagTitleH + categories * 58f + TileGap
                + BagTitleH + 290f - 6f;
            float viewW = Ui.BeginScroll(new Rect(x, y, w, r.yMax - y), contentH, ref _filterScroll);
            float sy = -_filterScroll;

            Ui.Label(new Rect(0f, sy, viewW, BagTitleH), T("Categoria do item", "Item category"), Ui.H3, Ui.Title, TextAnchor.MiddleLeft);
            sy += BagTitleH;

            for (int c = 0; c < categories; c++)
            {
                string categoryKey = CategoryKeys[c];
                bool on = ShownValue(categoryKey, (f.CollectorCategoryMask >> c & 1) != 0);
                // The row index doubles as the CollectorCategory value and the byte sent to the
                // server.
                if (DrawCategoryRow(new Rect(0f, sy, viewW, 52f), on, (CollectorCategory)c))
                    SendFilter(categoryKey, FilterField.CollectorCategory, !on, category: (byte)c);
                sy += 58f;
            }

            sy += TileGap;
            Ui.Label(new Rect(0f, sy, viewW, BagTitleH), T("Raridade do item", "Item rarity"), Ui.H3, Ui.Title, TextAnchor.MiddleLeft);
            sy += BagTitleH;

            for (int rar = 0; rar <= 4; rar++)
            {
                string rarityKey = CollectorRarityKeys[rar];
                bool on = ShownValue(rarityKey, (f.CollectorRarityMask >> rar & 1) != 0);
                if (DrawItemRarityRow(new Rect(0f, sy, viewW, 52f),
                        on, (Rarity)rar,
                        rar > allowed ? LevelUnlockTexts[rar] : null))
                    SendFilter(rarityKey, FilterField.CollectorRarity, !on, rarity: (byte)rar);
                sy += 58f;
            }

            Ui.EndScroll();
        }

        /// <summary>
        /// Marks every category key pending, then sends one CollectorAllCategories message with a
        /// null key so nothing is marked twice.
        /// </summary>
        private void SendCategoryAll(bool selected)
        {
            for (int c = 0; c < CategoryKeys.Length; c++)
                MarkPending(CategoryKeys[c], selected);
            SendFilter(null, FilterField.CollectorAllCategories, selected);
        }

        /// One category row: checkbox, an example item's icon, the category's
        /// name and its description.
        private static bool DrawCategoryRow(Rect row, bool on, CollectorCategory category)
        {
            // Draws one category row and returns whether it was clicked. Unlike the rarity rows,
            // it is never locked.
            bool clicked = Ui.RowButton(row, out float flash);
            Ui.Inset(row);
            if (flash > 0.01f)
                Ui.Solid(new Rect(row.x + 3f, row.y + 3f, row.width - 6f, row.height - 6f),
                    new Color(1f, 0.9f, 0.6f, 0.07f * flash));

            Ui.Check(new Rect(row.x + 14f, row.y + (row.height - 32f) / 2f, 32f, 32f), on, flash);

            // Uses the icon of the category's example item, and falls back to a dimmed backpack
            // icon when the item or its sprite is missing.
            ItemDataSO exemplar = ItemInfo.Get(CollectorCategories.ExampleItemId(category));
            if (exemplar != null && exemplar.itemIcon != null && exemplar.itemIcon.texture != null)
                Ui.SpriteFit(new Rect(row.x + 60f, row.y + 5f, row.height - 10f, row.height - 10f), exemplar.itemIcon, 1f);
            else
                Ui.Icon(new Rect(row.x + 64f, row.y + 8f, row.height - 16f, row.height - 16f), PixelArt.Icon(UiIcon.Backpack), 0.7f);

            string label = CollectorCategories.Label(category);
            // A name wider than its 290 column drops to the smaller style rather than being
            // clipped.
            GUIStyle nameStyle = Ui.TextWidth(label, Ui.Body) <= 290f ? Ui.Body : Ui.Small;
            Ui.Label(new Rect(row.x + 116f, row.y, 290f, row.height), label,
                nameStyle, on ? Ui.Text : Ui.Muted, TextAnchor.MiddleLeft);
            string description = CollectorCategories.Description(category);
            // The description takes the width left after its 416 offset and a TileGap margin, and
            // drops to Tiny when it does not fit in Small.
            float descW = row.width - 416f - TileGap;
            GUIStyle descStyle = Ui.TextWidth(description, Ui.Small) <= descW ? Ui.Small : Ui.Tiny;
            Ui.Label(new Rect(row.x + 416f, row.y, descW, row.height), description,
                descStyle, Ui.Muted, TextAnchor.MiddleLeft);
            return clicked;
        }

        /// One item-rarity row: checkbox, a gem in the rarity's color, its name,
        /// and a lock line when the gnome hasn't reached it yet.
        private static bool DrawItemRarityRow(Rect row, bool on, Rarity rarity, string lockText)
        {
            // Draws one item-rarity row, dimmed at 0.55 alpha when locked, and returns whether it
            // was clicked.
            bool clicked = Ui.RowButton(row, out float flash);
            Ui.Inset(row);
            if (flash > 0.01f)
                Ui.Solid(new Rect(row.x + 3f, row.y + 3f, row.width - 6f, row.height - 6f),
                    new Color(1f, 0.9f, 0.6f, 0.07f * flash));
            bool locked = lockText != null;
            Color saveTint = GUI.color;
            // Only the checkbox, gem and name are dimmed. The tint is restored before the lock
            // line is drawn.
            if (locked) GUI.color = new Color(saveTint.r, saveTint.g, saveTint.b, saveTint.a * 0.55f);

            Color color = PixelArt.RarityColor(rarity);
            Ui.Check(new Rect(row.x + 14f, row.y + (row.height - 32f) / 2f, 32f, 32f), on, flash);
            Ui.Icon(new Rect(row.x + 64f, row.y + 8f, row.height - 16f, row.height - 16f),
                PixelArt.Icon(UiIcon.Gem), color);
            Ui.Label(new Rect(row.x + 116f, row.y, 280f, row.height), PixelArt.RarityName(rarity),
                Ui.Body, color, TextAnchor.MiddleLeft);
            GUI.color = saveTint;

            if (locked)
            {
                float lw = Ui.TextWidth(lockText, Ui.Small);
                float lxMax = row.xMax - 16f;
                float lx = lxMax - lw;
                Ui.Icon(new Rect(lx - 30f, row.y + (row.height - 26f) / 2f, 26f, 26f),
                    PixelArt.Icon(UiIcon.Lock), 0.9f);
                Ui.Label(new Rect(lx, row.y, lw + 4f, row.height), lockText,
                    Ui.Small, new Color(1f, 0.72f, 0.86f, 0.95f), TextAnchor.MiddleLeft);
            }
            return clicked;
        }

        /// <summary>
        /// Packs kind and track into one int. Example: kind 2 and track 3 give 35. Pairs stay
        /// distinct while track values are between 0 and 15.
        /// </summary>
        private static int PendingKey(GnomeKind kind, UpgradeTrack track) =>
            (int)kind * 16 + (int)track;

        /// How many upgrade tracks apply to a gnome.
        private static int UpgradeRows(GnomeKind kind)
        {
            // Counts only the tracks in TrackOrder that UpgradeConfig says apply to this kind.
            int n = 0;
            foreach (UpgradeTrack track in TrackOrder)
                if (UpgradeConfig.Applies(kind, track)) n++;
            return n;
        }
    }
}
