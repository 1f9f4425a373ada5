using Catedral;
using Gnomes.Net;
using Gnomes.Server;
using Gnomes.World;
using UnityEngine;
using static Gnomes.UI.Ui;

namespace Gnomes.UI
{
    /// <summary>The gnome's sheet: stats, perks, upgrades, weapon and evolution.</summary>
    internal static class GnomeSheet
    {
        /// <summary>The card's cached tooltip lines.</summary>
        private static CachedText _extraTip;
        private static string _sellerTip;
        public static string NoWeapon => Lang.T("Sem arma", "No weapon");
        public static string NoWeaponLine => Lang.T("Luta no soco", "Fights bare-fisted");

        public static int NextCostOf(in GnomeStateMsg s, UpgradeTrack track) =>
            ClientState.NextUpgradeCost(s, track);

        public static Color StatusColor(in GnomeStateMsg s) => s.State switch
        {
            GnomeState.Fighting => new Color(1f, 0.55f, 0.45f),
            GnomeState.KnockedOut => Bad,
            GnomeState.StashFull => Warn,
            GnomeState.Sleeping => Muted,
            GnomeState.DrinkingPotion => new Color(0.55f, 1f, 0.85f),
            GnomeState.Digging => new Color(1f, 0.82f, 0.45f),
            GnomeState.BlowingHorn => new Color(1f, 0.74f, 0.38f),
            GnomeState.Idle when s.Kind != GnomeKind.Seller && !string.IsNullOrEmpty(s.WantedLabel) => Warn,
            _ => Good,
        };

        /// <summary>The portrait with the level badge on its corner.</summary>
        public static void PortraitWithLevel(Rect r, GnomeKind kind, bool sleeping, string levelText, float alpha = 1f)
        {
            Portrait(r, kind, sleeping, alpha);
            if (string.IsNullOrEmpty(levelText)) return;
            // The badge is at least 76 px wide, otherwise the text plus 26 px of padding. A 60 px
            // label gives 86.
            float badgeW = Mathf.Max(76f, TextWidth(levelText, BadgeText) + 26f);
            // The badge sticks out 6 px right of the portrait and 16 px below it.
            Badge(new Rect(r.xMax - badgeW + 6f, r.yMax - 20f, badgeW, 36f), levelText, alpha);
        }

        /// <summary>
        /// The profile column's avatar: the level badge on the portrait's corner and, on its
        /// top-right, the rarity tier's name in the tier's own colour, with an optional help
        /// button on its top-left corner. Returns true when the help button was clicked.
        /// </summary>
        public static bool ProfilePortrait(Rect r, GnomeKind kind, bool sleeping, string levelText,
            int rarityTier, bool help)
            => ProfilePortrait(r, kind, sleeping, levelText, rarityTier, help, false, out _);

        /// <summary>
        /// The profile column's avatar, with the backpack tab on its bottom-left corner -
        /// a click anywhere on the portrait but the help button opens the gnome's backpack.
        /// </summary>
        public static bool ProfilePortrait(Rect r, GnomeKind kind, bool sleeping, string levelText,
            int rarityTier, bool help, bool backpack, out bool backpackClicked)
        {
            PortraitWithLevel(r, kind, sleeping, levelText);
            if (rarityTier >= 0)
            {
                // Clamped to the five tiers the rarity name and colour are drawn for.
                var tier = (Rarity)Mathf.Clamp(rarityTier, 0, 4);
                Label(new Rect(r.x + 38f, r.y + 6f, r.width - 46f, 24f), PixelArt.RarityName(tier),
                    Tiny, WithAlpha(PixelArt.RarityColor(tier), 0.9f), TextAnchor.MiddleRight);
            }
            var helpRect = new Rect(r.x + 7f, r.y + 7f, 26f, 26f);
            bool helpClicked = help && HelpButton(helpRect);
            backpackClicked = false;
            if (!backpack) return helpClicked;

            // The whole portrait is the backpack's button, drawn after the help button, which sits
            // on top of it.
            backpackClicked = RowButton(r, out float bp);
            bool helpOverTab = help && helpRect.Contains(Event.current.mousePosition);
            // With the pointer on the help button, the portrait's glow and tab highlight are
            // suppressed so only one control looks hovered.
            if (helpOverTab) bp = 0f;
            if (bp > 0.01f)
                Solid(new Rect(r.x + 3f, r.y + 3f, r.width - 6f, r.height - 6f), new Color(1f, 0.9f, 0.6f, 0.07f * bp));
            var tab = new Rect(r.x + 7f, r.yMax - 33f, 26f, 26f);
            Inset(tab);
            bool chests = kind == GnomeKind.ChestRunner;
            Icon(new Rect(tab.x + 3f, tab.y + 3f, 20f, 20f),
                chests ? PixelArt.Chest.texture : PixelArt.Icon(UiIcon.Backpack), 0.7f + 0.3f * bp);
            // The tooltip is queued only on Repaint, so it is set once per frame rather than once
            // per input event.
            if (Event.current.type == EventType.Repaint && !helpOverTab && MouseOver(r))
                Tooltip(chests ? Lang.T("Baús na cabeça", "Chests on his head") : Lang.T("Mochila", "Backpack"));
            return helpClicked;
        }

        /// <summary>The "?" on the avatar's corner, its tooltip the evolution card's title.
        /// Returns true when it was clicked.</summary>
        public static bool HelpButton(Rect r)
        {
            bool clicked = RowButton(r, out float bp);
            Inset(r);
            if (bp > 0.01f)
                Solid(new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f), new Color(1f, 0.9f, 0.6f, 0.14f * bp));
            Label(new Rect(r.x, r.y - 1f, r.width, r.height), "?", Small, Color.Lerp(Muted, Title, bp), TextAnchor.MiddleCenter);
            // Repaint only, as with the backpack tooltip.
            if (Event.current.type == EventType.Repaint && MouseOver(r)) Tooltip(EvolutionTitle);
            return clicked;
        }

        private static string EvolutionTitle => Lang.T("Evolução", "Progression");

        public static void NameBlock(Rect r, GnomeKind kind, GUIStyle nameStyle = null)
        {
            var style = nameStyle ?? H1;
            float nameH = style.fontSize + 6f;
            Label(new Rect(r.x, r.y, r.width, nameH), GnomeNet.KindName(kind), style, Title);
            Label(new Rect(r.x + 2f, r.y + nameH - 4f, r.width, 28f), GnomeNet.RoleName(kind), Small, Muted);
        }

        /// <summary>The life bar - grey while knocked out, red when low.</summary>
        public static void HpBar(Rect r, in GnomeStateMsg s, GnomeTexts texts)
        {
            // A max of 1 or less draws no bar at all.
            if (s.MaxHp <= 1f) return;
            float f = s.Hp / Mathf.Max(1f, s.MaxHp);
            Color fill = s.State == GnomeState.KnockedOut ? new Color(0.45f, 0.45f, 0.5f)
                : f < 0.35f ? HpLow : HpFill;
            Bar(r, f, fill, texts.Hp(in s), PixelArt.Icon(UiIcon.Heart));
        }

        /// <summary>The level's progress bar; the short label is used when the full one
        /// would not fit.</summary>
        public static void XpBar(Rect r, in GnomeStateMsg s, GnomeTexts texts)
        {
            // With no next-level threshold there is nothing to fill, so the bar is skipped.
            if (s.XpNext <= 0) return;
            string label = texts.Xp(in s, false);
            // The full label is measured in the font `Bar` will use, and the short one is taken
            // only when the full one would not fit.
            if (TextWidth(label, r.height >= 30f ? Small : Tiny) > r.width - 24f)
                label = texts.Xp(in s, true);
            Bar(r, s.Xp / (float)Mathf.Max(1, s.XpNext), XpFill, label,
                PixelArt.Icon(UiIcon.Star));
        }

        public static void DpsLine(Rect r, in GnomeStateMsg s, GnomeTexts texts)
        {
            // The sword sits on the line and bleeds past the row's top and bottom.
            float side = Mathf.Min(r.height + 6f, 34f);
            Icon(new Rect(r.x - 6f, r.y + (r.height - side) / 2f, side, side),
                PixelArt.Icon(UiIcon.Sword));
            float textX = r.x + side + 2f;
            Label(new Rect(textX, r.y - 1f, Mathf.Max(0f, r.xMax - textX), r.height),
                texts.Dps(s.Dps), r.height >= 30f ? Body : Small);
        }

        /// <summary>
        /// The always-on line - the backpack slots and the work speed - plus the perks the
        /// gnome actually has: the stack fill, the seller's sell rarity, the chest runner's
        /// level bonus and chests at once, the platinum sale speed, the levels beyond the cap.
        /// Returns the cell count; the caller fills the grid.
        /// </summary>
        public static int Chips(Rect area, int columns, float rowHeight, float gap, in GnomeStateMsg s, GnomeTexts texts)
        {
            int n = 0;
            float colW = (area.width - gap * (columns - 1)) / columns;
            Rect Next()
            {
                // Cells fill row by row: with 3 columns, the fourth chip lands at column 0, row 1.
                int col = n % columns, row = n / columns;
                n++;
                return new Rect(area.x + col * (colW + gap), area.y + row * (rowHeight + gap), colW, rowHeight);
            }
            if (s.CarrySlots > 0)
                Ui.Chip(Next(), PixelArt.Icon(UiIcon.Backpack),
                    texts.Slots(s.CarrySlots), Text, Lang.T("Espaços da mochila", "Backpack slots"),
                    value: Txt.Int(s.CarrySlots));
            if (s.StackPercent > 0)
                Ui.Chip(Next(), PixelArt.Icon(UiIcon.Stack),
                    texts.Stack(s.StackPercent), Text, Lang.T("Pilhas da mochila", "Backpack stacks"),
                    value: texts.StackShort(s.StackPercent));

            Ui.Chip(Next(), PixelArt.Icon(UiIcon.Speed),
                texts.Speed(s.SpeedMultiplier), Text, Lang.T("Velocidade de trabalho", "Work speed"),
                value: texts.SpeedShort(s.SpeedMultiplier));

            if (s.Kind == GnomeKind.Seller)
            {
                string srLabel = texts.SellerRarityText(in s, out Color srColor);
                int srShown = SellerSellRarity(in s);
                Ui.Chip(Next(), PixelArt.Icon(UiIcon.Gem), srLabel, srColor,
                    SellerRarityTip(in s), srColor,
                    value: srShown < 0 ? "-" : PixelArt.RarityName((Rarity)srShown));
            }
            else if (s.Kind == GnomeKind.ChestRunner)
            {
                Ui.Chip(Next(), PixelArt.Chest.texture, texts.LevelBonus(s.Level), Text,
                    Lang.T("Velocidade pelo nível", "Speed from level"),
                    value: texts.LevelBonusShort(s.Level));
                if (s.ChestCapacity > 0)
                    Ui.Chip(Next(), PixelArt.Chest.texture,
                        UpgradeConfig.ChestCapacityText(s.ChestCapacity), Text,
                        Lang.T("Baús de uma vez", "Chests at once"),
                        value: Txt.Int(s.ChestCapacity));
            }
            if (s.SellPlatinum)
                Ui.Chip(Next(), PixelArt.Icon(UiIcon.Forge),
                    Lang.T("Pilha inteira", "Whole stack"), Warn,
                    Lang.T("Velocidade de venda platinada", "Platinum selling speed"), Warn, Lang.T("Platina", "Platinum"));

            int extra = ClientState.ExtraLevels(in s);
            if (extra > 0)
                Ui.Chip(Next(), PixelArt.Icon(UiIcon.Sword),
                    texts.ExtraShort(extra), Warn, ExtraLevelTip(extra), Warn);
            // `n` counts every `Next()` call, so it equals the cells used.
            return n;
        }

        /// <summary>
        /// How many chips the gnome has, counted without a layout pass. Keep in step
        /// with `Chips` above.
        /// </summary>
        public static int ChipCount(in GnomeStateMsg s)
        {
            // Each increment here must match one `Next()` call in `Chips`, or `SheetChips` sizes
            // the grid wrong. The chest runner always has the level-bonus chip and adds the
            // capacity chip only when it is above zero.
            int count = 1;                                    // the work speed is always there
            if (s.CarrySlots > 0) count++;
            if (s.StackPercent > 0) count++;
            if (s.Kind == GnomeKind.Seller) count++;
            else if (s.Kind == GnomeKind.ChestRunner) count += s.ChestCapacity > 0 ? 2 : 1;
            if (s.SellPlatinum) count++;
            if (ClientState.ExtraLevels(in s) > 0) count++;
            return count;
        }

        /// <summary>Two rows, as many columns as the perks need.</summary>
        public static void SheetChips(Rect area, in GnomeStateMsg s, GnomeTexts texts)
        {
            // Half the chips, rounded up, with at least two columns. Five chips give 3 columns;
            // one chip still gives 2.
            int columns = Mathf.Max(2, (ChipCount(in s) + 1) / 2);
            // The 12 is the single gap between the two rows, so each row gets half of what
            // remains.
            Chips(area, columns, (area.height - 12f) / 2f, 12f, in s, texts);
        }

        /// <summary>The beyond-the-cap line, cached per extra-level count and bonus key.</summary>
        public static string ExtraLevelTip(int extraLevels)
        {
            // The key also takes the bonus key, so a change in the beyond-cap bonuses rebuilds the
            // line even when the count is unchanged.
            long key = CachedText.Key(extraLevels, ClientState.ExtraLevelKey);
            if (!_extraTip.Needs(key)) return _extraTip.Text;
            string head = Lang.Pt
                ? $"{extraLevels} {(extraLevels == 1 ? "nível" : "níveis")} acima do máximo: "
                : $"{extraLevels} level{(extraLevels == 1 ? "" : "s")} above the cap: ";
            return _extraTip.Set(key, head + ClientState.ExtraLevelBonusText(extraLevels));
        }

        /// <summary>Drop the cached lines after a catalog change (a new locale).</summary>
        public static void ClearTextCache()
        {
            // Resetting to default leaves `Needs` true for any key, so the next call rebuilds.
            _extraTip = default;
            _sellerTip = null;
            // The sentinel, along with the null text, forces a rebuild on the next call.
            _sellerTipKey = long.MinValue;
        }

        /// <summary>
        /// The rarity the chip shows: the gnome's own ore, brought down to the most the
        /// Forge level lets him sell.
        /// </summary>
        public static int SellerSellRarity(in GnomeStateMsg s)
            => Mathf.Min(SellerConfig.MaxSellRarity(ClientState.ForgeLevel, ClientState.SellTiers), s.RarityTier);

        /// <summary>The held-back chip's tooltip, keyed by the numbers it moves on
        /// (forge level, gnome's level and shown rarity) - this runs on the
        /// mouseover path every frame.</summary>
        private static long _sellerTipKey = long.MinValue;
        private static bool _sellerTipPt = true;

        public static string SellerRarityTip(in GnomeStateMsg s)
        {
            // The hint concerns the tier one above what the chip shows, so a seller held at tier 2
            // is told what unlocks tier 3. At 5 there is no higher tier among the five, so no
            // hint. A shown rarity of -1 makes this 0.
            int nextTier = SellerSellRarity(in s) + 1;
            if (nextTier >= 5) return null;
            int[] tiers = ClientState.SellTiers;
            int forge = ClientState.ForgeLevel;
            // A missing tier table, or a tier past its end, gives need 0, which yields no hint
            // below.
            int need = tiers != null && nextTier < tiers.Length ? tiers[nextTier] : 0;
            // Rarity and requirement share one key part: need is clamped below 100000 so it cannot
            // carry into the rarity digits. nextTier 2 with need 7 packs to 200007.
            long key = CachedText.Key(forge, s.Level, nextTier * 100000 + Mathf.Clamp(need, 0, 99999));
            // The language is checked apart from the key because the same numbers give different
            // text in Portuguese and English.
            if (_sellerTip == null || key != _sellerTipKey || _sellerTipPt != Lang.Pt)
            {
                _sellerTipKey = key;
                _sellerTipPt = Lang.Pt;
                string ore = PixelArt.RarityName((Rarity)nextTier).ToLowerInvariant();
                string name = Lang.Pt ? "minério " + ore : ore + " ore";
                // Positive means the Forge is that many levels short; zero or less means it is not
                // the block.
                int forgeShort = need - forge;
                // Positive means the gnome is that many levels short of the tier's first level.
                int gnomeShort = GnomeWorker.TierStartLevel(nextTier) - s.Level;
                string who = GnomeNet.KindName(GnomeKind.Seller);
                // Which level is the block - when both are short, the Forge's.
                _sellerTip = need <= 0
                    ? ""
                    : forgeShort > 0 ? MissingLevels(Lang.T("da Forja", "Forge"), forgeShort, name)
                    : gnomeShort > 0 ? MissingLevels(Lang.Pt ? "de " + who : who, gnomeShort, name)
                    : "";
            }
            // An empty string is cached to mean "computed, nothing to say", which keeps it apart
            // from null, "never computed". Callers only ever see null for both.
            return _sellerTip is { Length: > 0 } ? _sellerTip : null;
        }

        /// <summary>"Faltam N níveis X para vender Y" / "X needs N more levels to sell Y".</summary>
        private static string MissingLevels(string who, int levels, string ore)
        {
            if (!Lang.Pt) return $"{who} needs {levels} more level{(levels == 1 ? "" : "s")} to sell {ore}";
            return (levels == 1 ? "Falta 1 nível " : $"Faltam {levels} níveis ") + who + " para vender " + ore;
        }

        public static void WeaponInfo(Rect slot, Rect text, string weaponId, GnomeTexts texts)
        {
            var item = ItemInfo.Get(weaponId);
            WeaponSlot(slot, weaponId);
            if (item != null)
            {
                string name = ItemInfo.Name(weaponId);
                // Drops to the small font when the name is too wide for the body font.
                GUIStyle nameStyle = TextWidth(name, Body) <= text.width ? Body : Small;
                Label(new Rect(text.x, text.y, text.width, 30f), name, nameStyle, PixelArt.RarityColor(item.Rarity));
                Label(new Rect(text.x, text.y + 30f, text.width, 26f), texts.WeaponInfo(item), Small, Muted);
            }
            else
            {
                Label(new Rect(text.x, text.y, text.width, 30f), NoWeapon, Body, Muted);
                Label(new Rect(text.x, text.y + 30f, text.width, 26f), NoWeaponLine, Small, Dim);
            }
        }

        /// <summary>Each rarity tier's level range, built from the tiers' start levels and
        /// the configured level cap, and cached for that cap.</summary>
        private static readonly string[] TierRanges = new string[5];
        private static int _tierRangesMax = -1;

        private static string TierRange(int tier)
        {
            int cap = ClientState.MaxGnomeLevel;
            // A new cap clears every cached range, since the last tier's range ends at the cap.
            if (cap != _tierRangesMax)
            {
                _tierRangesMax = cap;
                System.Array.Clear(TierRanges, 0, TierRanges.Length);
            }
            if (TierRanges[tier] != null) return TierRanges[tier];
            int from = GnomeWorker.TierStartLevel(tier);
            // Each tier ends one level before the next tier starts; the last one ends at the cap.
            // If tier 1 starts at 10 and tier 2 at 20, tier 1 reads "10–19".
            int to = tier + 1 < 5 ? GnomeWorker.TierStartLevel(tier + 1) - 1 : cap;
            return TierRanges[tier] = $"{from}–{to}";
        }

        private static string TierLine(GnomeKind kind)
        {
            if (kind == GnomeKind.Seller)
                return Lang.T("Cada faixa libera minério mais raro para vender, se a Forja deixar, e mais níveis nas melhorias.",
                    "Each band unlocks rarer ore to sell, if the Forge allows it, and more upgrade levels.");
            if (kind == GnomeKind.ChestRunner)
                return Lang.T("Cada faixa libera baús mais raros e mais níveis nas melhorias.",
                    "Each band unlocks rarer chests and more upgrade levels.");
            return Lang.T("Cada faixa libera itens mais raros e mais níveis nas melhorias.",
                "Each band unlocks rarer items and more upgrade levels.");
        }

        public const float EvolutionCardWidth = 580f;
        private const float CardPad = 22f;
        private const float CardTitleH = 40f;
        private const float TierCellH = 58f;
        private const float TierGap = 8f;

        /// <summary>
        /// This must follow `DrawEvolutionCard` step by step. Each paragraph there adds its height
        /// + 4 and then 8 more, hence the + 12 here.
        /// </summary>
        public static float EvolutionCardHeight(GnomeKind kind, in GnomeStateMsg s, GnomeTexts texts)
        {
            float textW = EvolutionCardWidth - 2f * CardPad;
            float h = CardPad + CardTitleH + 8f;                          // the title row
            h += Ui.TextHeight(texts.XpSource(kind), SmallWrap, textW) + 12f;
            // The strip has a fixed height plus 8, as in the drawing loop.
            h += TierCellH + 8f;                                          // the gem strip
            h += Ui.TextHeight(TierLine(kind), SmallWrap, textW) + 12f;
            string weapons = kind == GnomeKind.Seller ? texts.SellerWeapons() : null;
            if (weapons != null) h += Ui.TextHeight(weapons, SmallWrap, textW) + 12f;
            // The last paragraph has no 8 after it, only its own 4.
            h += Ui.TextHeight(texts.Endgame(s, out _), SmallWrap, textW) + 4f;
            return h + CardPad;
        }

        /// <summary>
        /// Draws the evolution card; true when its close button was clicked.
        /// The XP source first, then the rarity gems the levels unlock.
        /// </summary>
        public static bool DrawEvolutionCard(Rect card, GnomeKind kind, in GnomeStateMsg s, GnomeTexts texts)
        {
            Ui.Window(card);
            float x = card.x + CardPad;
            float w = card.width - 2f * CardPad;
            float y = card.y + CardPad;
            var close = new Rect(x + w - 46f, y, 46f, CardTitleH);
            bool clicked = Ui.Button(close, null, ButtonKind.Red, true, PixelArt.Icon(UiIcon.Close));
            string levelLine = texts.LevelOfMax(s.Level, ClientState.MaxGnomeLevel);
            float lineW = TextWidth(levelLine, Body) + 8f;
            // The level line is right-aligned 14 px left of the close button, and the title gets
            // what is left of the row.
            float titleMaxX = close.x - 14f - lineW;
            Label(new Rect(titleMaxX, y, lineW, CardTitleH), levelLine, Body,
                ClientState.ExtraLevels(in s) > 0 ? Warn : Text, TextAnchor.MiddleRight);
            Icon(new Rect(x, y + 4f, 32f, 32f), PixelArt.Icon(UiIcon.Star));
            // The Max keeps the width from going negative when the level line is long.
            Label(new Rect(x + CardTitleH, y, Mathf.Max(0, titleMaxX - x - 44f), CardTitleH), EvolutionTitle, H2, Title);
            y += CardTitleH + 8f;

            y = Paragraph(x, y, w, texts.XpSource(kind), Text) + 8f;

            // The five rarity cells - the current one lit and underlined, the ones passed
            // slightly dimmed, the ones ahead faint.
            float gemW = (w - 4f * TierGap) / 5f;
            // The clamp keeps the lit cell inside the five drawn even when the tier is out of
            // range.
            int currentTier = Mathf.Clamp(s.RarityTier, 0, 4);
            for (int tier = 0; tier < 5; tier++)
            {
                var cell = new Rect(x + tier * (gemW + TierGap), y, gemW, TierCellH);
                var gem = (Rarity)tier;
                var color = PixelArt.RarityColor(gem);
                // Alpha by position: 1 for the current tier, 0.8 for tiers passed, 0.45 for tiers
                // ahead.
                float alpha = tier == currentTier ? 1f : tier < currentTier ? 0.8f : 0.45f;
                Inset(cell);
                if (tier == currentTier) Solid(new Rect(cell.x + 4f, cell.yMax - 7f, cell.width - 8f, 3f), color);
                Label(new Rect(cell.x, cell.y + 2f, cell.width, 28f), PixelArt.RarityName(gem), Small,
                    WithAlpha(color, alpha), TextAnchor.MiddleCenter);
                Label(new Rect(cell.x, cell.y + 26f, cell.width, 24f), TierRange(tier), Tiny,
                    WithAlpha(Muted, alpha), TextAnchor.MiddleCenter);
            }
            y += TierCellH + 8f;

            y = Paragraph(x, y, w, TierLine(kind), Muted) + 8f;
            string weapons = kind == GnomeKind.Seller ? texts.SellerWeapons() : null;
            if (weapons != null)
                y = Paragraph(x, y, w, weapons, s.Level >= ClientState.SellerWeaponsLevel ? Good : Muted) + 8f;
            Paragraph(x, y, w, texts.Endgame(s, out _), s.Maxed || ClientState.ExtraLevels(in s) > 0 ? Good : Muted);
            return clicked;
        }

        private static float Paragraph(float x, float y, float w, string text, Color color)
        {
            float h = Ui.TextHeight(text, SmallWrap, w);
            Label(new Rect(x, y, w, h + 4f), text, SmallWrap, color, true);
            // Returns the y just below the text, with 4 px of slack already added.
            return y + h + 4f;
        }
    }
}
