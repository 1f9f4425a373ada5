/*
 * Draws the shop's upgrade rows for one gnome kind, the weapon buttons and the fairy's level
 * header, and tracks gnome unlocks and waiting hats for their animations. DrawUpgrades stacks one
 * row per applicable track. DrawUpgradeRow reads the GnomeStateMsg, rebuilds cached strings only
 * when a numeric key changes, and then fills the row's right-hand area with a badge, a platinum
 * button, an unlock button, a cap notice or a buy button. A click sends a ShopActionMsg through
 * Send and stores a one-second pending mark that stops repeat clicks. Enter staggers
 * slide-and-fade scopes from the time StartEnter stored, and the fairy bar advances its animation
 * only on Repaint events.
 */
using System.Collections.Generic;
using Catedral;
using Gnomes.Net;
using Gnomes.Server;
using Gnomes.World;
using UnityEngine;

namespace Gnomes.UI
{
    internal partial class ShopWindow : MonoBehaviour
    {
        /// <summary>
        /// firstOrder is the entrance-animation order of the first drawn row, and each drawn row
        /// takes the next one. If full-size rows do not fit, the height is shared out. For example,
        /// three tracks in a 150px area with a 10px gap give rowH = (150 - 20) / 3 ≈ 43.3. That is
        /// below 64, so the rows go compact.
        /// </summary>
        private void DrawUpgrades(Rect area, GnomeKind kind, in GnomeStateMsg s, int firstOrder)
        {
            // tracks only divides the height; the loop below draws one row for each track in
            // TrackOrder that Applies to this kind.
            int tracks = UpgradeRows(kind);
            float rowH = RowH;
            float rowGap = RowGap;
            bool compact = false;
            // Rows shrink only when the full-size rows and gaps do not fit. Below 64px
            // they switch to compact layout with 4px gaps. The clamp to MinRowH means compact rows
            // can overflow a very short area.
            if (area.height < tracks * (rowH + rowGap) - rowGap)
            {
                // This height makes tracks rows plus tracks - 1 gaps fill area.height exactly.
                rowH = (area.height - rowGap * (tracks - 1)) / tracks;
                if (rowH < 64f)
                {
                    compact = true;
                    rowGap = CompactRowGap;
                    // The height is worked out again with the smaller compact gap and then clamped
                    // between MinRowH and CompactRowH.
                    rowH = Mathf.Clamp((area.height - rowGap * (tracks - 1)) / tracks, MinRowH, CompactRowH);
                }
            }
            // With no team, candies is 0, so any buy or unlock button with a positive cost shows
            // as unaffordable.
            int candies = ClientState.HasTeam ? ClientState.Team.Candies : 0;
            float y = area.y;
            int order = firstOrder;
            foreach (UpgradeTrack track in TrackOrder)
            {
                // A skipped track uses up neither an animation order nor a vertical slot.
                if (!UpgradeConfig.Applies(kind, track))
                    continue;
                using EnterScope entering = Enter(order++);
                DrawUpgradeRow(new Rect(area.x, y, area.width, rowH), kind, track, candies, in s, compact);
                y += rowH + rowGap;
            }
        }

        /// <summary>
        /// Each listed track has its own icon, and any other value falls back to the Slots icon.
        /// </summary>
        private static Texture2D TrackIcon(UpgradeTrack track)
        {
            return track switch
            {
                UpgradeTrack.Speed => PixelArt.Icon(UiIcon.Speed),
                UpgradeTrack.Stack => PixelArt.Icon(UiIcon.Stack),
                UpgradeTrack.ChestCapacity => PixelArt.Chest.texture,
                UpgradeTrack.SellSpeed => PixelArt.Icon(UiIcon.Forge),
                UpgradeTrack.ForgeMultiplier => PixelArt.Icon(UiIcon.Flame),
                UpgradeTrack.DoubleCollect => PixelArt.Icon(UiIcon.Double),
                _ => PixelArt.Icon(UiIcon.Slots)
            };
        }

        /// <summary>
        /// Builds integer keys that change whenever the shown text would change, so cached strings
        /// can be checked without formatting. Floats are scaled by 1000 and rounded, so a
        /// multiplier of 1.25 gives 1250. For SellSpeed the current key is doubled and the platinum
        /// flag goes in the low bit, because that text also depends on SellPlatinum: 1.5 with
        /// platinum gives 1500 * 2 + 1 = 3001.
        /// </summary>
        private static void TrackKeys(UpgradeTrack track, in GnomeStateMsg s, out int now, out int next)
        {
            switch (track)
            {
                case UpgradeTrack.Speed:
                    now = Mathf.RoundToInt(s.SpeedMultiplier * 1000f);
                    next = Mathf.RoundToInt(s.NextSpeedMultiplier * 1000f);
                    break;
                case UpgradeTrack.Stack:
                    now = s.StackBonusPercent;
                    next = s.NextStackBonusPercent;
                    break;
                case UpgradeTrack.ChestCapacity:
                    now = s.ChestCapacity;
                    next = s.NextChestCapacity;
                    break;
                case UpgradeTrack.SellSpeed:
                    now = Mathf.RoundToInt(s.SellSpeedMultiplier * 1000f) * 2 + (s.SellPlatinum ? 1 : 0);
                    next = Mathf.RoundToInt(s.NextSellSpeedMultiplier * 1000f);
                    break;
                case UpgradeTrack.ForgeMultiplier:
                    now = Mathf.RoundToInt(s.ForgeMultiplier * 1000f);
                    next = Mathf.RoundToInt(s.NextForgeMultiplier * 1000f);
                    break;
                case UpgradeTrack.DoubleCollect:
                    now = Mathf.RoundToInt(s.DoubleChance * 1000f);
                    next = Mathf.RoundToInt(s.NextDoubleChance * 1000f);
                    break;
                default:
                    now = s.ExtraSlots;
                    next = s.NextExtraSlots;
                    break;
            }
        }

        /// <summary>
        /// Only the current SellSpeed text gets the whole-stack suffix, and only when SellPlatinum
        /// is set. The next value never carries it.
        /// </summary>
        private static string TrackValue(UpgradeTrack track, in GnomeStateMsg s, bool next)
        {
            switch (track)
            {
                case UpgradeTrack.Speed:
                    return UpgradeConfig.SpeedText(next ? s.NextSpeedMultiplier : s.SpeedMultiplier);
                case UpgradeTrack.Stack:
                    return UpgradeConfig.StackBonusText(next ? s.NextStackBonusPercent : s.StackBonusPercent);
                case UpgradeTrack.ChestCapacity:
                    return UpgradeConfig.ChestCapacityText(next ? s.NextChestCapacity : s.ChestCapacity);
                case UpgradeTrack.SellSpeed:
                    return UpgradeConfig.SpeedText(next ? s.NextSellSpeedMultiplier : s.SellSpeedMultiplier)
                           + (!next && s.SellPlatinum ? Lang.T("  ·  pilha inteira", "  ·  whole stack") : "");
                case UpgradeTrack.ForgeMultiplier:
                    return UpgradeConfig.ForgeMultText(next ? s.NextForgeMultiplier : s.ForgeMultiplier);
                case UpgradeTrack.DoubleCollect:
                    return UpgradeConfig.DoubleChanceText(next ? s.NextDoubleChance : s.DoubleChance);
                default:
                    return UpgradeConfig.SlotsText(next ? s.NextExtraSlots : s.ExtraSlots);
            }
        }

        /// <summary>
        /// The row state comes from the cost: a negative next cost means maxed. The checks below
        /// make maxed, locked, at-cap and buyable exclusive, in that order of precedence.
        /// </summary>
        private void DrawUpgradeRow(Rect r, GnomeKind kind, UpgradeTrack track, int candies, in GnomeStateMsg s, bool compact)
        {
            int next = GnomeSheet.NextCostOf(in s, track);
            int levelNow = ClientState.TrackLevel(in s, track);
            int tierCap = ClientState.TrackTierCap(in s, track);

            bool maxed = next < 0;
            bool locked = !maxed && !ClientState.TrackUnlocked(in s, track);
            bool atCap = !maxed && !locked && ClientState.AtTierCap(in s, track);
            // Each kind/track pair gets its own cache slot: kind 1, track 2 maps to TrackCount +
            // 2. The clamp sends an out-of-range index to the last slot instead of throwing.
            int slot = Mathf.Clamp((int)kind * TrackCount + (int)track, 0, _upgradeNow.Length - 1);
            TrackKeys(track, in s, out int nowKey, out int nextKey);
            long nowTextKey = LangKey(nowKey);
            long nextTextKey = LangKey(nextKey);
            // Needs tests the key against the one stored. Only on a change does Set store the new
            // text and return it; otherwise the cached Text is reused.
            string valueNow = _upgradeNow[slot].Needs(nowTextKey)
                ? _upgradeNow[slot].Set(nowTextKey, TrackValue(track, in s, next: false)) : _upgradeNow[slot].Text;
            string valueNext = _upgradeNext[slot].Needs(nextTextKey)
                ? _upgradeNext[slot].Set(nextTextKey, TrackValue(track, in s, next: true)) : _upgradeNext[slot].Text;
            // The level label is keyed on both the level and the tier cap, so it reads as, for
            // example, "3/5".
            long levelKey = CachedText.Key(levelNow, tierCap);
            string levelText = _upgradeLevel[slot].Needs(levelKey)
                ? _upgradeLevel[slot].Set(levelKey, levelNow + "/" + tierCap) : _upgradeLevel[slot].Text;
            string trackName = UpgradeConfig.TrackName(track);

            Ui.Inset(r);
            float tileH = compact ? 30f : 44f;
            // The icon tile is square and centred vertically in the row.
            Rect tile = new Rect(r.x + (compact ? 8f : 14f), r.y + (r.height - tileH) / 2f, tileH, tileH);
            Ui.Icon(tile, TrackIcon(track), locked ? 0.4f : 1f);
            // A locked track's icon is drawn at 0.4 and gets a lock overlay in its lower-right
            // corner. The overlay is 62% of the tile and pushed 2px outward.
            if (locked)
            {
                float vh = tileH * 0.62f;
                Ui.Icon(new Rect(tile.xMax - vh + 2f, tile.yMax - vh + 2f, vh, vh), PixelArt.Icon(UiIcon.Lock), 1f);
            }

            // These are the cases where the right-hand area holds an unlock button, a cap notice
            // or the platinum button. In compact rows they get 176px instead of 132px.
            bool atColumn = locked || atCap || (maxed && track == UpgradeTrack.SellSpeed && !s.SellPlatinum);
            float btnW = compact ? (atColumn ? 176f : 132f) : 184f;
            float btnH = compact ? r.height - 6f : 54f;
            Rect button = new Rect(r.xMax - btnW - (compact ? 3f : 9f), r.y + (r.height - btnH) / 2f, btnW, btnH);

            GUIStyle textStyle = compact ? Ui.Small : Ui.Body;
            float textX = r.x + (compact ? 46f : 72f);
            // Text fills the space from textX up to 8px before the button. It never goes below
            // zero.
            float textW = Mathf.Max(0f, button.x - 8f - textX);
            Color titleColour = locked ? Ui.Muted : Ui.Text;
            Color levelColour = maxed ? Ui.Good : atCap ? Ui.Warn : Ui.Muted;
            // Compact rows put title, level and values on one line. The title gets at most half of
            // what is left after the level label.
            if (compact)
            {
                float levelW = Ui.TextWidth(levelText, Ui.Tiny) + 10f;
                float titleW = Mathf.Min(Ui.TextWidth(trackName, Ui.Small) + 8f, Mathf.Max(0f, textW - levelW) * 0.5f);
                FitLabel(new Rect(textX, r.y, titleW, r.height), trackName, Ui.Small, titleColour);
                Ui.Label(new Rect(textX + titleW, r.y, levelW, r.height), levelText, Ui.Tiny, levelColour, TextAnchor.MiddleLeft);
                float valuesX = textX + titleW + levelW;
                DrawValues(new Rect(valuesX, r.y, Mathf.Max(0f, textX + textW - valuesX), r.height),
                    valueNow, valueNext, maxed, textStyle);
            }
            else
            {
                // Full rows split in two: the title and level share a top band, and the values
                // fill the rest, at least 20px.
                float titleH = Mathf.Min(MinRowH, r.height - MinRowH);
                float levelReserve = Ui.TextWidth(levelText, Ui.Small) + 6f;
                FitLabel(new Rect(textX, r.y + 4f, Mathf.Max(0f, textW - levelReserve - 8f), titleH), trackName, Ui.H3, titleColour);
                Ui.Label(new Rect(textX + textW - levelReserve, r.y + 4f, levelReserve, titleH), levelText, Ui.Small,
                    levelColour, TextAnchor.MiddleRight);
                DrawValues(new Rect(textX, r.y + titleH + 2f, textW, Mathf.Max(20f, r.height - titleH - 8f)),
                    valueNow, valueNext, maxed, textStyle);
            }

            if (maxed)
            {
                // A maxed SellSpeed track without platinum offers the platinum purchase in place
                // of the MAX badge.
                if (track == UpgradeTrack.SellSpeed && !s.SellPlatinum)
                    DrawPlatinumButton(button, candies, compact);
                else
                {
                    float badgeH = Mathf.Min(36f, r.height - 6f);
                    float badgeW = compact ? 96f : 120f;
                    // The badge is widened for the longer platinum label.
                    if (track == UpgradeTrack.SellSpeed && s.SellPlatinum)
                        badgeW = compact ? 120f : 150f;
                    Ui.Badge(new Rect(button.x + (btnW - badgeW) / 2f, button.y + (btnH - badgeH) / 2f, badgeW, badgeH),
                        track == UpgradeTrack.SellSpeed && s.SellPlatinum ? Lang.T("PLATINADO", "PLATINUM") : MaxBadge);
                }
            }
            else if (locked)
                DrawUnlockButton(button, kind, track, candies, compact);
            else if (atCap)
                DrawCapNotice(button, in s);
            else
            {
                // A buy counts as pending only if it was sent at this same level less than a
                // second ago. When the server's level changes, the stored level stops matching and
                // the button enables again at once.
                int pendKey = PendingKey(kind, track);
                bool pending = _pendingUpgrade.TryGetValue(pendKey, out var buyAt)
                               && buyAt.level == levelNow && Time.unscaledTime < buyAt.at;
                bool affordable = candies >= next;
                // The button's hint text shows the shortfall when the player cannot afford it,
                // Buying while pending, and nothing otherwise.
                string upgradeHole = affordable ? (pending ? Buying : null) : MissingCandies(next - candies);
                if (Ui.Button(button, compact ? null : "", enabled: affordable && !pending, cost: next, hole: upgradeHole, small: compact)
                    && !pending)
                {
                    // The level and a deadline one second ahead are stored before sending, so
                    // clicks in the next frames are ignored.
                    _pendingUpgrade[pendKey] = (levelNow, Time.unscaledTime + 1f);
                    // The current level goes out as the expected level, clamped to a byte, so any
                    // level above 255 is sent as 255.
                    Send(track switch
                    {
                        UpgradeTrack.Speed => ShopAction.UpgradeSpeed,
                        UpgradeTrack.Stack => ShopAction.UpgradeStack,
                        UpgradeTrack.ChestCapacity => ShopAction.UpgradeChestCapacity,
                        UpgradeTrack.SellSpeed => ShopAction.UpgradeSellSpeed,
                        UpgradeTrack.ForgeMultiplier => ShopAction.UpgradeForgeMultiplier,
                        UpgradeTrack.DoubleCollect => ShopAction.UpgradeDoubleCollect,
                        _ => ShopAction.UpgradeSlots
                    }, kind, (byte)Mathf.Clamp(levelNow, 0, 255));
                }
            }
        }

        /// <summary>
        /// Shows "More at level N" when a next tier level above zero exists, or "At cap" otherwise.
        /// One cache serves every row, keyed only on that level.
        /// </summary>
        private void DrawCapNotice(Rect r, in GnomeStateMsg s)
        {
            int next = ClientState.NextTierLevel(in s);
            long key = LangKey(next);
            string text = _capNotice.Needs(key)
                ? _capNotice.Set(key, next > 0 ? Lang.T("Mais no nível " + next, "More at level " + next) : Lang.T("No teto", "At cap")) : _capNotice.Text;
            Ui.Inset(r);
            // The style drops from Small to Tiny when the text is wider than the button minus
            // TileGap.
            GUIStyle style = Ui.TextWidth(text, Ui.Small) <= r.width - TileGap ? Ui.Small : Ui.Tiny;
            Ui.Label(new Rect(r.x + 4f, r.y - 1f, r.width - 8f, r.height), text, style, Ui.Warn, TextAnchor.MiddleCenter);
        }

        private void DrawPlatinumButton(Rect button, int candies, bool compact)
        {
            // The team's cost is clamped to zero or more. With no team, the config value is used.
            int cost = ClientState.HasTeam
                ? Mathf.Max(0, ClientState.Team.SellPlatinumCost)
                : UpgradeConfig.SellPlatinumCostValue;
            // A single timestamp is enough here because only one platinum purchase exists. It
            // always targets the Seller.
            bool pending = Time.unscaledTime < _pendingPlatinum;
            bool affordable = candies >= cost;
            string hole = !affordable
                ? MissingCandies(cost - candies)
                : pending
                    ? Lang.T("Platinando...", "Upgrading...")
                    : Lang.T("Entrega a pilha inteira de uma vez na Forja", "Drops the whole stack at the Forge in one go");
            if (Ui.Button(button, Lang.T("Platinar", "Platinum"), ButtonKind.Gold, affordable && !pending, cost: cost, hole: hole, small: compact)
                && !pending)
            {
                _pendingPlatinum = Time.unscaledTime + 1f;
                Send(ShopAction.SellPlatinum, GnomeKind.Seller);
            }
        }

        /// <summary>
        /// The unlock pending mark is per kind/track and depends only on time, with no level check.
        /// </summary>
        private void DrawUnlockButton(Rect button, GnomeKind kind, UpgradeTrack track, int candies, bool compact)
        {
            int cost = ClientState.UnlockCost(track);
            int pendKey = PendingKey(kind, track);
            bool pending = _pendingUnlock.TryGetValue(pendKey, out float unlockAt) && Time.unscaledTime < unlockAt;
            bool affordable = candies >= cost;
            string hole = !affordable ? MissingCandies(cost - candies) : pending ? Lang.T("Liberando...", "Unlocking...") : null;
            if (Ui.Button(button, Lang.T("Liberar", "Unlock"), ButtonKind.Gold,
                     affordable && !pending, cost: cost, hole: hole, small: compact) && !pending)
            {
                _pendingUnlock[pendKey] = Time.unscaledTime + 1f;
                Send(ShopAction.UnlockUpgrade, kind, track: (byte)track);
            }
        }

        // Both values on one line: now »  next. When they will not fit, they
        // shrink before the arrow does.
        internal static void DrawValues(Rect r, string now, string next, bool max, GUIStyle style)
        {
            // A rectangle 1px wide or less draws nothing.
            if (r.width <= 1f)
                return;
            if (max)
            {
                FitLabel(r, now, style, Ui.Good);
                return;
            }
            GUIStyle fit = style;
            // 28px is kept for the arrow and its spacing. If both values do not fit, the style
            // drops one step: Body becomes Small, and anything else becomes Tiny.
            if (Ui.TextWidth(now, fit) + 28f + Ui.TextWidth(next, fit) > r.width)
                fit = style == Ui.Body ? Ui.Small : Ui.Tiny;
            // The current value gets at most half of the width left after the arrow, so the next
            // value keeps the rest. At 228px, for example, the current value gets at most 100px.
            float nowW = Mathf.Min(Ui.TextWidth(now, fit), Mathf.Max(0f, r.width - 28f) * 0.5f);
            FitLabel(new Rect(r.x, r.y, nowW + 4f, r.height), now, fit, Ui.Muted);
            float arrowX = r.x + nowW + 8f;
            Ui.Label(new Rect(arrowX, r.y, 20f, r.height), "»", fit, Ui.GoldLight, TextAnchor.MiddleLeft);
            FitLabel(new Rect(arrowX + 20f, r.y, Mathf.Max(0f, r.xMax - arrowX - 20f), r.height), next, fit, Ui.Good);
        }

        // The shortfall changes only when the candy count does, while OnGui
        // runs every frame, so its text is cached.
        private string MissingCandies(int missing)
        {
            // The single cache holds the last amount asked for, so a call with a different
            // shortfall rebuilds the text.
            long key = LangKey(missing);
            return _missingCandies.Needs(key)
                ? _missingCandies.Set(key, TeamProgress.MissingCandiesText(missing)) : _missingCandies.Text;
        }

        /// <summary>
        /// If the weapon id resolves to an item, the area splits into Swap and Take back halves
        /// with an 8px gap between them. Otherwise one full-width Give button is drawn.
        /// </summary>
        private void DrawWeaponButtons(Rect r, GnomeKind kind, string weaponId, bool enabled)
        {
            bool hasWeapon = ItemInfo.Get(weaponId) != null;
            float half = hasWeapon ? (r.width - 8f) / 2f : r.width;
            if (Ui.Button(new Rect(r.x, r.y, half, r.height),
                    hasWeapon ? Lang.T("Trocar arma", "Swap weapon") : Lang.T("Dar arma", "Give weapon"),
                    ButtonKind.Blue, enabled, PixelArt.Icon(UiIcon.Sword)))
                OpenPopup(Popup.Equip, kind);
            if (hasWeapon && Ui.Button(new Rect(r.x + half + 8f, r.y, r.width - half - 8f, r.height),
                    Lang.T("Pegar de volta", "Take back"), ButtonKind.Red, enabled, PixelArt.Icon(UiIcon.Back)))
                Send(ShopAction.UnequipWeapon, kind);
        }

        /// <summary>
        /// A message is sent only while Mirror's NetworkClient is active; otherwise the click does
        /// nothing, although callers have already set their pending marks. The target defaults to
        /// Collector, and expected level and track default to 0.
        /// </summary>
        private static void Send(ShopAction action, GnomeKind target = GnomeKind.Collector,
            byte expectedLevel = 0, byte track = 0)
        {
            if (Mirror.NetworkClient.active)
                GnomeNet.SendToServer(new ShopActionMsg
                {
                    Action = action,
                    Target = target,
                    ExpectedLevel = expectedLevel,
                    Track = track
                });
        }

        /// <summary>
        /// The sign of side picks the slide direction: positive comes in from +x, negative from -x,
        /// and zero uses a smaller vertical offset. StartSwing is started from the same time.
        /// </summary>
        private void StartEnter(int side)
        {
            _enterAt = Time.unscaledTime;
            _enterFrom = side > 0 ? new Vector2(1f, 0f) : side < 0 ? new Vector2(-1f, 0f) : new Vector2(0f, 0.6f);
            StartSwing(_enterAt);
        }

        /// <summary>
        /// A tab that is not in Tabs maps to index 0.
        /// </summary>
        private static int TabIndex(Tab tab)
        {
            for (int i = 0; i < Tabs.Length; i++)
                if (Tabs[i] == tab) return i;
            return 0;
        }

        private EnterScope Enter(int order)
        {
            // Each element is delayed by order * EnterStep, with order clamped to EnterLastStep so
            // later elements share the last delay. Once t reaches 1, the default scope is
            // returned.
            float t = (Time.unscaledTime - _enterAt - Mathf.Clamp(order, 0, EnterLastStep) * EnterStep) / EnterSeconds;
            if (t >= 1f)
                return default;
            t = Mathf.Max(0f, t);
            float u = t - 1f;
            // This is a back-out cubic curve. At t = 0, u = -1 gives 1 - (k + 1) + k = 0, and at t
            // = 1 it gives 1. In between it passes 1, so the slide overshoots and settles back.
            float ease = 1f + (EnterOvershoot + 1f) * u * u * u + EnterOvershoot * u * u;
            float f = Mathf.Clamp01(t / EnterFadeUntil);
            // Opacity follows a smoothstep that reaches full at EnterFadeUntil of the way through.
            return new EnterScope(_enterFrom * (EnterSlide * (1f - ease)), f * f * (3f - 2f * f));
        }

        /// <summary>
        /// The int.MinValue sentinel makes the next animation step snap to live values. A
        /// last-repaint time of -1 gives a zero time step, and a pop start of -10 keeps the glow
        /// off.
        /// </summary>
        private void ResetFairyLevel()
        {
            _fairyLevelShown = int.MinValue;
            _fairyLastRepaint = -1f;
            _fairyPopStart = -10f;
        }

        // She is where the eye already is, so what she knows is at hand too:
        // her level, and the bonus the King's shield gives her.
        private void DrawFairyLevel(Rect r)
        {
            // Below 90px wide, the whole header is hidden.
            if (r.width < 90f)
                return;
            int level = ClientState.FairyLevel;
            int xp = ClientState.FairyXp;
            int xpNext = ClientState.FairyXpNext;
            // Maxed means no next threshold at level 1 or above: the bar shows full with the MAX
            // badge. Level 0 with no threshold shows an empty bar with no text.
            bool xpMax = xpNext <= 0 && level > 0;
            float target = xpMax ? 1f : xpNext > 0 ? Mathf.Clamp01(xp / (float)xpNext) : 0f;
            // OnGUI runs for several events each frame, such as Layout and input, so the animation
            // steps only on Repaint to keep its speed steady.
            if (Event.current.type == EventType.Repaint)
                AnimateFairyLevel(level, target);
            // Until the first Repaint has set the shown values, the live level and fill are drawn
            // directly.
            int shownLevel = _fairyLevelShown == int.MinValue ? level : _fairyLevelShown;
            float shownFill = _fairyLevelShown == int.MinValue ? target : _fairyFillShown;

            float y = r.y + 7f;
            float right = r.xMax;

            // The game's difficulty, as a mark of its own at the right.
            int difficulty = ClientState.MonsterBonusPercent;
            // The marks are laid out from right to left. Each one moves right past its own width
            // plus 10px, which narrows the space for the level text.
            if (difficulty > 0)
            {
                // "+N%" has no translated words, so the raw number is the cache key. The tooltip,
                // which is translated, goes through LangKey.
                long diffKey = difficulty;
                string text = _fairyDifficulty.Needs(diffKey)
                    ? _fairyDifficulty.Set(diffKey, "+" + difficulty + "%") : _fairyDifficulty.Text;
                float w = 25f + Ui.TextWidth(text, Ui.Tiny);
                Rect anchor = new Rect(right - w, y, w, 26f);
                Ui.Icon(new Rect(anchor.x, anchor.y + 2f, 22f, 22f), PixelArt.Icon(UiIcon.Skull));
                Ui.Label(new Rect(anchor.x + 22f + 3f, anchor.y - 1f,
                        w - 22f - 3f + 4f, 26f), text, Ui.Tiny, Ui.Bad, TextAnchor.MiddleLeft);
                if (Event.current.type == EventType.Repaint && Ui.MouseOver(anchor))
                {
                    long tipKey = LangKey(difficulty);
                    Ui.Tooltip(_fairyDifficultyTip.Needs(tipKey)
                        ? _fairyDifficultyTip.Set(tipKey, Lang.T("Dificuldade do jogo +" + difficulty + "%", "Game difficulty +" + difficulty + "%"))
                        : _fairyDifficultyTip.Text);
                }
                right = anchor.x - 10f;
            }

            // The King's shield, only when it is there to show.
            int shield = ClientState.ShieldPercent;
            // The shield mark appears only once the fairy has a level and the shield is above
            // zero.
            if (level > 0 && shield > 0)
            {
                long shieldKey = shield;
                string text = _fairyShield.Needs(shieldKey)
                    ? _fairyShield.Set(shieldKey, shield + "%") : _fairyShield.Text;
                float w = 25f + Ui.TextWidth(text, Ui.Tiny);
                Rect anchor = new Rect(right - w, y, w, 26f);
                Ui.Icon(new Rect(anchor.x, anchor.y + 2f, 22f, 22f), PixelArt.Icon(UiIcon.Shield));
                Ui.Label(new Rect(anchor.x + 22f + 3f, anchor.y - 1f,
                        w - 22f - 3f + 4f, 26f), text, Ui.Tiny, ShieldBlue, TextAnchor.MiddleLeft);
                if (Event.current.type == EventType.Repaint && Ui.MouseOver(anchor))
                {
                    long tipKey = LangKey(shield);
                    Ui.Tooltip(_fairyShieldTip.Needs(tipKey)
                        ? _fairyShieldTip.Set(tipKey, Lang.T("Escudo do Rei: " + shield + "% da vida dele", "King's shield: " + shield + "% of his health"))
                        : _fairyShieldTip.Text);
                }
                right = anchor.x - 10f;
            }
            float avail = right - r.x;

            long levelKey = LangKey(shownLevel);
            string levelText = _fairyLevel.Needs(levelKey)
                ? _fairyLevel.Set(levelKey, Lang.T("Nível " + shownLevel, "Level " + shownLevel)) : _fairyLevel.Text;
            GUIStyle levelStyle = Ui.Small;
            // The level label falls back from Small to Tiny, and then to the short "Lvl N" form,
            // as the space shrinks.
            if (Ui.TextWidth(levelText, levelStyle) > avail)
            {
                levelStyle = Ui.Tiny;
                if (Ui.TextWidth(levelText, levelStyle) > avail)
                    levelText = _fairyLevelShort.Needs(levelKey)
                        ? _fairyLevelShort.Set(levelKey, Lang.T("Nv " + shownLevel, "Lvl " + shownLevel)) : _fairyLevelShort.Text;
            }
            // After a level pops in, a glow shows for 0.7 seconds. Its alpha fades from 0.5 to 0
            // while the label colour goes from white to Title.
            float popT = (Time.unscaledTime - _fairyPopStart) / 0.7f;
            Color levelColour = Ui.Title;
            if (popT >= 0f && popT < 1f)
            {
                // The medallion count turning over, drawn over the shop.
                float levelW = Ui.TextWidth(levelText, levelStyle);
                Ui.Glow(new Rect(r.x - 14f, y - 8f, levelW + 28f, 42f),
                    new Color(1f, 0.85f, 0.4f, 0.5f * (1f - popT)));
                levelColour = Color.Lerp(Color.white, Ui.Title, popT);
            }
            // One row: level at the left, the difficulty and shield marks at the right.
            Ui.Label(new Rect(r.x, y - 1f, Mathf.Max(0f, avail), 26f),
                levelText, levelStyle, levelColour, TextAnchor.MiddleLeft);

            // The experience bar, under all of it.
            Rect barRect = new Rect(r.x + 6f, r.y + 38f, r.width - 6f, 22f);
            // The bar text is MAX when maxed, "xp / next" when a threshold exists, and empty
            // otherwise.
            string xpText = xpMax
                ? MaxBadge
                : xpNext > 0
                    ? (_fairyXp.Needs(CachedText.Key(xp, xpNext))
                        ? _fairyXp.Set(CachedText.Key(xp, xpNext), xp + " / " + xpNext) : _fairyXp.Text)
                    : null;
            Ui.Bar(barRect, shownFill, Ui.XpFill, xpText, PixelArt.Icon(UiIcon.Star));
            int perKill = ClientState.FairyXpPerKill;
            // The XP-per-kill tooltip shows only on Repaint, while hovering the bar, and when the
            // gain is positive.
            if (perKill > 0 && Event.current.type == EventType.Repaint && Ui.MouseOver(barRect))
            {
                long tipKey = LangKey(perKill);
                Ui.Tooltip(_fairyTip.Needs(tipKey)
                    ? _fairyTip.Set(tipKey, Lang.T("Monstro morto: " + perKill + " XP.", "Monster killed: " + perKill + " XP."))
                    : _fairyTip.Text);
            }
        }

        // On a level-up the bar first fills to the end while the old level
        // still shows; only then the new level pops in and the bar starts empty.
        private void AnimateFairyLevel(int level, float fill)
        {
            float now = Time.unscaledTime;
            // The time step is clamped to 0.1s, so a stall does not make the bar jump.
            float dt = _fairyLastRepaint < 0f ? 0f : Mathf.Clamp(now - _fairyLastRepaint, 0f, 0.1f);
            _fairyLastRepaint = now;
            if (_fairyLevelShown == int.MinValue || level < _fairyLevelShown)
            {
                // First paint, or her level went down.
                _fairyLevelShown = level;
                _fairyFillShown = fill;
                return;
            }
            if (level > _fairyLevelShown)
            {
                // On a level-up the bar fills at 3 per second, so about 0.33s from empty. It then
                // switches to the new level, empties and starts the pop. Several levels gained at
                // once go straight to the latest one.
                _fairyFillShown = Mathf.MoveTowards(_fairyFillShown, 1f, dt * 3f);
                if (_fairyFillShown >= 1f)
                {
                    _fairyLevelShown = level;
                    _fairyFillShown = 0f;
                    _fairyPopStart = now;
                }
            }
            else
                _fairyFillShown = fill < _fairyFillShown ? fill : Mathf.MoveTowards(_fairyFillShown, fill, dt * 1.5f);
        }

        private static string HatDropsHint => Lang.T("Cai de chefes e elites.", "Drops from bosses and elites.");
        private static string HatOnGroundHint => Lang.T("Está no chão.", "It's on the ground.");

        private static Tab TabOf(GnomeKind kind)
        {
            return kind switch
            {
                GnomeKind.Seller => Tab.Seller,
                GnomeKind.ChestRunner => Tab.Runner,
                _ => Tab.Collector
            };
        }

        private float BreakTime(int k)
        {
            // The sentinel start of -100 gives a large elapsed time.
            return Time.unscaledTime - _breakStart[k];
        }

        private bool Breaking(int k)
        {
            float t = BreakTime(k);
            // A break runs only from its start until BreakSeconds later.
            return t >= 0f && t < BreakSeconds;
        }

        /// <summary>
        /// Seeds the seen flags from the current state, so gnomes that are already unlocked and
        /// hats that are already waiting do not animate. It also clears each break and badge start.
        /// </summary>
        private void ResetLocks()
        {
            _locksSynced = ClientState.HasTeam;
            for (int i = 0; i < 3; i++)
            {
                _unlockSeen[i] = ClientState.GnomeUnlocked(AllGnomeKinds[i]);
                _breakStart[i] = -100f;
                _breakStage[i] = 0;
                _hatWaitingSeen[i] = ClientState.HatToDeliver(AllGnomeKinds[i]);
                _hatBadgeAt[i] = -100f;
            }
        }

        private void TrackUnlocks()
        {
            bool hasTeam = ClientState.HasTeam;
            // justSynced is true on the first call after team data appears. On that call, unlocks
            // and hats are recorded as seen without animating, so the first data from the server
            // does not look like fresh events.
            bool justSynced = hasTeam && !_locksSynced;
            _locksSynced = hasTeam;
            for (int i = 0; i < 3; i++)
            {
                GnomeKind kind = AllGnomeKinds[i];
                bool unlocked = ClientState.GnomeUnlocked(kind);
                bool onTab = _tab == TabOf(kind);
                // The break starts only when a gnome becomes unlocked while its own tab is open.
                // That gnome's pending hat mark is also cleared.
                if (unlocked && !_unlockSeen[i] && onTab && !justSynced)
                {
                    _breakStart[i] = Time.unscaledTime;
                    _breakStage[i] = 0;
                    _pendingHat[i] = 0f;
                }
                else if (!unlocked)
                    _breakStart[i] = -100f;
                _unlockSeen[i] = unlocked;
                bool hatWaiting = ClientState.HatToDeliver(kind);
                // A hat that has just started waiting stamps the time for its badge.
                if (hatWaiting && !_hatWaitingSeen[i] && !justSynced)
                    _hatBadgeAt[i] = Time.unscaledTime;
                _hatWaitingSeen[i] = hatWaiting;
                // While a break is running, BreakSounds gets the elapsed time and whether its tab
                // is open.
                if (Breaking(i))
                    BreakSounds(i, BreakTime(i), onTab);
            }
        }
    }
}
