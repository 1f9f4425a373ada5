/*
 * Drives the shop window's sell card, its backpack section, the shared inventory tile grid and the
 * four-card weapon shop. DrawSellCard prunes stale picks and refreshes the backpack list, then
 * totals the candy value and draws both lists through DrawSellTiles, which hands the inventory to
 * DrawTileGrid and appends DrawBagSection below it in one scroll view. Picks are kept per slot as
 * the item id seen when picked, in _sellSelected and _bagSelected, and SendSell packs both into a
 * single ShopActionMsg. RefreshBag must run before BagHeight or DrawBagSection in a frame, because
 * it sets _bagShown and fills _bagWeapons. Buy clicks in DrawShopSlot are held back per slot for
 * one second, so repeated clicks send one request.
 */
using System;
using System.Collections.Generic;
using Catedral;
using Gnomes.Net;
using Gnomes.Server;
using Gnomes.World;
using Mirror;
using UnityEngine;

namespace Gnomes.UI
{
    internal partial class ShopWindow : MonoBehaviour
    {
        /// <summary>
        /// Returns "+" followed by the formatted value, cached per value so repaints reuse the same
        /// string. Once the cache passes 256 entries it is emptied and refills on demand, so memory
        /// stays bounded however many values appear.
        /// </summary>
        private static string Plus(int value)
        {
            if (!PlusTexts.TryGetValue(value, out var s))
            {
                if (PlusTexts.Count > 256) PlusTexts.Clear();
                // For example, a value of 30 is built once as "+" + Txt.Int(30) and then served
                // from PlusTexts.
                PlusTexts[value] = s = "+" + Txt.Int(value);
            }

            return s;
        }

        // ------------------------------------------------------------ sell

        private readonly GnomeTexts _collectorTexts = new GnomeTexts();
        private readonly GnomeTexts _sellerTexts = new GnomeTexts();
        private readonly GnomeTexts _runnerTexts = new GnomeTexts();
        private int _candiesShown = int.MinValue;
        private float _candyPopStart = -10f;
        private readonly List<TomeRow> _tomeRows = new List<TomeRow>();
        private readonly float[] _pendingPotionUntil = new float[3];
        private readonly int[] _pendingPotionFrom = new int[3];
        private readonly Dictionary<string, (bool On, float At, float Stop)> _pendingFilter = new Dictionary<string, (bool, float, float)>();
        private CachedText[] _oreStash = new CachedText[0];
        private CachedText[] _oreHeat = new CachedText[0];
        private readonly CachedText[] _oreUnlock = new CachedText[5];
        private readonly System.Collections.Generic.Dictionary<string, string> _oreKeys = new System.Collections.Generic.Dictionary<string, string>();
        private readonly Dictionary<int, (int level, float at)> _pendingUpgrade = new Dictionary<int, (int, float)>();
        private readonly CachedText[] _upgradeNow = new CachedText[3 * TrackCount];
        private readonly CachedText[] _upgradeNext = new CachedText[3 * TrackCount];
        private readonly CachedText[] _upgradeLevel = new CachedText[3 * TrackCount];
        private readonly Dictionary<int, float> _pendingUnlock = new Dictionary<int, float>();
        private float _enterAt = -10f;
        private int _fairyLevelShown = int.MinValue;
        private float _fairyPopStart = -10f;
        private float _fairyLastRepaint = -1f;
        private readonly bool[] _unlockSeen = new bool[3];
        private readonly float[] _breakStart = { -100f, -100f, -100f };
        private readonly int[] _breakStage = new int[3];
        private readonly float[] _pendingHat = new float[3];
        private readonly bool[] _hatWaitingSeen = new bool[3];
        private readonly float[] _hatBadgeAt = { -100f, -100f, -100f };
        private float _swingAt = -10f;
        /// <summary>
        /// Inventory slot index mapped to the item id it held when picked; a pick only counts while
        /// that slot still holds the same id.
        /// </summary>
        private readonly Dictionary<int, string> _sellSelected = new Dictionary<int, string>();
        /// <summary>
        /// Scratch list for PruneSellSelection, so stale keys can be removed after the dictionary
        /// is enumerated rather than during it.
        /// </summary>
        private readonly List<int> _sellStale = new List<int>();
        /// <summary>
        /// Parallel lists reused by SendSell: index k in each of the four describes the same sold
        /// entry.
        /// </summary>
        private readonly List<int> _sendSlots = new List<int>();
        private readonly List<string> _sendIds = new List<string>();
        private readonly List<int> _sendCounts = new List<int>();
        private readonly List<bool> _sendBag = new List<bool>();

        private void DrawSellCard(Rect card)
        {
            // CardHeader returning true closes the popup and skips drawing the rest of the card
            // this frame.
            if (CardHeader(card, SellWeaponsLabel)) { ClosePopup(); return; }
            Ui.Sprite(new Rect(card.x + CardPad - 2f, card.y + CardPad + 2f, 40f, 40f), PixelArt.Candy);
            var inv = LocalInventory();
            // Pruning first keeps the count and value below from counting a pick whose slot has
            // since changed.
            PruneSellSelection(inv);
            // Sets _bagShown and fills _bagWeapons, which the totals, BagHeight and DrawBagSection
            // read later in this method.
            RefreshBag();
            var weapons = 0;
            var selectedValue = 0;
            // Counts sellable weapons and sums the value of the picked ones; non-normal slots and
            // non-weapons are skipped entirely.
            for (var i = 0; i < SlotEnd(inv); i++)
            {
                if (!GnomeWorker.IsNormalSlot(inv, i)) continue;
                var entry = inv.InventoryEntries[i];
                var data = entry.IsEmpty ? null : ItemInfo.Get(entry.itemID);
                if (!GnomeWorker.IsWeapon(data)) continue;
                weapons++;
                if (_sellSelected.ContainsKey(i))
                    selectedValue += ClientState.WeaponCandies(data.Rarity) * Mathf.Max(1, entry.count);
            }

            var bagWeapons = _bagShown ? _bagWeapons.Count : 0;
            if (_bagShown)
            {
                foreach (var (slot, id, count) in _bagWeapons)
                {
                    // Item data is looked up only for picked backpack weapons, so unpicked ones
                    // add nothing to the value.
                    var data = _bagSelected.ContainsKey(slot) ? ItemInfo.Get(id) : null;
                    if (data != null) selectedValue += ClientState.WeaponCandies(data.Rarity) * Mathf.Max(1, count);
                }
            }

            var total = weapons + bagWeapons;
            var selected = _sellSelected.Count + _bagSelected.Count;
            var x = card.x + CardPad;
            var w = card.width - CardPad * 2f;
            var gridTop = card.y + CardPad + CardTitleH + 14f;
            var actionY = card.yMax - CardPad - SellFooterH;
            DrawSellTiles(new Rect(x, gridTop, w, Mathf.Max(0f, actionY - 18f - gridTop)), inv);
            // With no weapons at all, "all" stays false and the button is disabled, because total
            // is 0.
            var all = total > 0 && selected == total;
            // One toggle button: when everything is picked it clears both selections, otherwise it
            // clears them and then picks every weapon in both lists.
            if (Ui.Button(new Rect(x, actionY + 4f, 170f, 50f), all ? Lang.T("Nenhuma", "None") : Lang.T("Todas", "All"), ButtonKind.Blue, total > 0, all ? PixelArt.Icon(UiIcon.Check) : PixelArt.Icon(UiIcon.SelectAll)))
            {
                _sellSelected.Clear();
                _bagSelected.Clear();
                if (!all)
                {
                    SelectAllWeapons(inv);
                    SelectAllBagWeapons();
                }
            }

            // The note fills the space between the 170-wide toggle (starting at x + 186) and the
            // 250-wide Sell button.
            var buttonRect = new Rect(x + w - 250f, actionY, 250f, SellFooterH);
            var noteLeft = x + 186f;
            FitLabel(new Rect(noteLeft, actionY, Mathf.Max(0f, buttonRect.x - TileGap - noteLeft), SellFooterH),
                SellNote(weapons > 0, bagWeapons > 0), Ui.Small, Ui.Muted);
            // Sell is enabled only with at least one pick and shows the summed candy value on the
            // button.
            if (Ui.Button(buttonRect, Lang.T("Vender", "Sell"), ButtonKind.Gold, selected > 0, null, selectedValue))
            {
                // The request goes out before the popup closes; no local state is changed until
                // the server updates the inventory.
                SendSell(inv);
                ClosePopup();
            }
        }

        /// <summary>
        /// Picks the footer note from where weapons were found; when neither source has any it
        /// falls back to NoWeapons.
        /// </summary>
        private static string SellNote(bool inventory, bool backpack)
        {
            if (inventory && backpack) return Lang.T("As armas saem do inventário e da mochila.", "Weapons leave your inventory and backpack.");
            if (backpack) return Lang.T("As armas saem da mochila.", "Weapons leave your backpack.");
            if (!inventory) return NoWeapons;
            return Lang.T("As armas saem do inventário.", "Weapons leave your inventory.");
        }

        private void PruneSellSelection(InventorySystem inv)
        {
            _sellStale.Clear();
            foreach (var pair in _sellSelected)
            {
                // A pick stays valid only while its index is still a normal slot that is non-empty
                // and holds the same item id recorded at pick time.
                var valid = GnomeWorker.IsNormalSlot(inv, pair.Key) && !inv.InventoryEntries[pair.Key].IsEmpty &&
                            inv.InventoryEntries[pair.Key].itemID == pair.Value;
                if (!valid) _sellStale.Add(pair.Key);
            }

            foreach (var slot in _sellStale) _sellSelected.Remove(slot);
        }

        /// <summary>
        /// Picks every non-empty weapon in a normal slot; assigning by index means slots already
        /// picked are simply rewritten with their current id.
        /// </summary>
        private void SelectAllWeapons(InventorySystem inv)
        {
            for (var i = 0; i < SlotEnd(inv); i++)
            {
                if (!GnomeWorker.IsNormalSlot(inv, i)) continue;
                var entry = inv.InventoryEntries[i];
                if (!entry.IsEmpty && GnomeWorker.IsWeapon(ItemInfo.Get(entry.itemID))) _sellSelected[i] = entry.itemID;
            }
        }

        private void SendSell(InventorySystem inv)
        {
            // Nothing is sent, and no list is touched, unless the network client is running.
            if (!NetworkClient.active) return;
            // One SellWeapons message may carry the inventory and backpack mixed:
            // each entry names the exact item id it comes from.
            _sendSlots.Clear();
            _sendIds.Clear();
            _sendCounts.Clear();
            _sendBag.Clear();
            // Inventory counts are read at send time, with an empty count sent as 1, matching the
            // value shown on the button.
            if (inv != null)
            {
                foreach (var pair in _sellSelected)
                {
                    _sendSlots.Add(pair.Key);
                    _sendIds.Add(pair.Value);
                    _sendCounts.Add(Mathf.Max(1, inv.InventoryEntries[pair.Key].count));
                    _sendBag.Add(false);
                }
            }

            foreach (var (slot, id, count) in _bagWeapons)
            {
                // A backpack weapon is sent only if its slot is picked and the id stored at pick
                // time still matches the listed id.
                if (!_bagSelected.TryGetValue(slot, out var picked) || picked != id) continue;
                _sendSlots.Add(slot);
                _sendIds.Add(id);
                _sendCounts.Add(Mathf.Max(1, count));
                _sendBag.Add(true);
            }

            // With nothing picked no message is sent.
            if (_sendSlots.Count == 0) return;
            GnomeNet.SendToServer(new ShopActionMsg
            {
                Action = ShopAction.SellWeapons, Slots = _sendSlots.ToArray(), ItemIds = _sendIds.ToArray(), Counts = _sendCounts.ToArray(), FromBackpack = _sendBag.ToArray()
            });
        }

        // ------------------------------------------------------------- bag

        private readonly List<(int Slot, string ItemId, int Count)> _bagAll = new List<(int, string, int)>();
        /// <summary>
        /// Backpack items filtered to weapons; rebuilt only when the backpack's version number
        /// changes.
        /// </summary>
        private readonly List<(int Slot, string ItemId, int Count)> _bagWeapons = new List<(int, string, int)>();
        private readonly Dictionary<int, string> _bagSelected = new Dictionary<int, string>();
        private readonly List<int> _bagStale = new List<int>();
        /// <summary>
        /// -1 means no list has been built, so the next ready backpack always differs and forces a
        /// rebuild.
        /// </summary>
        private int _bagVersion = -1;

        private void RefreshBag()
        {
            // When backpack selling is off or the backpack isn't ready, every backpack list, pick
            // and flag is reset so nothing stale is shown or sent.
            if (!ClientState.BackpackSell || !BackpackBridge.LocalReady)
            {
                _bagWeapons.Clear();
                _bagSelected.Clear();
                _bagVersion = -1;
                _bagShown = false;
                return;
            }

            // The version check keeps the filtering off the per-frame path; the list is rebuilt
            // only after the backpack reports a change.
            if (_bagVersion != BackpackBridge.LocalVersion)
            {
                _bagVersion = BackpackBridge.LocalVersion;
                _bagWeapons.Clear();
                // If TryGetLocalItems fails, the weapon list stays empty and the section hides
                // below.
                if (BackpackBridge.TryGetLocalItems(_bagAll))
                    foreach (var (slot, id, count) in _bagAll)
                        if (GnomeWorker.IsWeapon(ItemInfo.Get(id))) _bagWeapons.Add((slot, id, count));
                // Pruning runs only after a rebuild, since picks can go stale only when the
                // backpack contents change.
                PruneBagSelection();
            }

            _bagShown = _bagWeapons.Count > 0;
        }

        /// <summary>
        /// Drops picks whose slot no longer lists the same weapon id; the search is a plain scan of
        /// _bagWeapons for each pick.
        /// </summary>
        private void PruneBagSelection()
        {
            if (_bagSelected.Count == 0) return;
            _bagStale.Clear();
            foreach (var pair in _bagSelected)
            {
                var valid = false;
                foreach (var (slot, id, _) in _bagWeapons)
                    if (slot == pair.Key && id == pair.Value)
                    {
                        valid = true;
                        break;
                    }

                if (!valid) _bagStale.Add(pair.Key);
            }

            foreach (var slot in _bagStale) _bagSelected.Remove(slot);
        }

        private void SelectAllBagWeapons()
        {
            if (!_bagShown) return;
            foreach (var (slot, id, _) in _bagWeapons) _bagSelected[slot] = id;
        }

        /// <summary>
        /// Height the backpack section adds to the scroll content; 0 when hidden. For 2 rows it is
        /// BagGapH + BagTitleH + 244 + TileGap, each row being 122 high for the tile plus its value
        /// line.
        /// </summary>
        private float BagHeight(float width)
        {
            if (!_bagShown) return 0f;
            var rows = TileRows(_bagWeapons.Count, TileColumns(width));
            // gap + title, then the tiles with their value line.
            return BagGapH + BagTitleH + rows * 122f + (rows - 1) * TileGap;
        }

        // The backpack's weapons, appended below the inventory in the same
        // scrollable area.
        private void DrawBagSection(float viewW, float top, float viewH, int columns)
        {
            var count = _bagWeapons.Count;
            // Centring uses the width of one full row, or of all tiles when there are fewer than a
            // row, so a short list sits in the middle.
            var shown = Mathf.Min(columns, count);
            var startX = Mathf.Max(0f, (viewW - (shown * TileSize + (shown - 1) * TileGap)) / 2f);
            var head = top + BagGapH;
            // The divider and title are drawn only when some part of the header falls inside the
            // visible view height.
            if (head + BagTitleH > 0f && head - BagGapH < viewH)
            {
                var title = Lang.T("Mochila", "Backpack");
                var titleW = Ui.TextWidth(title, Ui.Body);
                var titleX = Mathf.Max(0f, (viewW - (38f + titleW)) / 2f);
                Ui.Divider(new Rect(0f, top + BagGapH * 0.5f - 2f, viewW, 4f));
                Ui.Icon(new Rect(titleX, head + 3f, 30f, 30f), PixelArt.Icon(UiIcon.Backpack));
                Ui.Label(new Rect(titleX + 38f, head, titleW + 8f, BagTitleH), title, Ui.Body, Ui.Title, TextAnchor.MiddleLeft);
            }

            var tileH = 122f;
            var tilesTop = top + BagGapH + BagTitleH;
            for (var i = 0; i < count; i++)
            {
                // Same 104-pixel column step and 122-pixel row step as DrawTileGrid, so backpack
                // tiles line up with the inventory grid above.
                var tile = new Rect(startX + (i % columns) * 104f, tilesTop + (i / columns) * (tileH + TileGap), TileSize, TileSize);
                // Tiles wholly above or below the view are skipped, so only visible tiles cost
                // drawing time.
                if (tile.y + tileH < 0f || tile.y > viewH) continue;
                var (slot, id, amount) = _bagWeapons[i];
                var data = ItemInfo.Get(id);
                if (data == null) continue;

                var selected = _bagSelected.TryGetValue(slot, out var picked) && picked == id;
                // A click toggles the pick: Remove returns false when the slot wasn't picked, and
                // then it is added with the current id.
                if (DrawTile(tile, id, amount, data, true, true, selected, true))
                    if (!_bagSelected.Remove(slot)) _bagSelected[slot] = id;
                DrawSellValue(tile, data, amount, selected);
            }
        }

        // ------------------------------------------------------- inventory tiles

        /// <summary>The local player's inventory; null until the client has one.</summary>
        private static InventorySystem LocalInventory()
        {
            // Each step of the chain is null-checked, so this returns null instead of throwing
            // while the game manager, player or entries are missing.
            var player = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
            var inv = player != null ? player.InventorySystem : null;
            return inv != null && inv.InventoryEntries != null ? inv : null;
        }

        /// <summary>One past the inventory's last normal slot.</summary>
        private static int SlotEnd(InventorySystem inv) => inv == null ? 0 : inv.InventoryEntries.Count;

        /// <summary>
        /// Counts only normal slots; this is the tile count the grid lays out.
        /// </summary>
        private static int SlotCount(InventorySystem inv)
        {
            var count = 0;
            for (var i = 0; i < SlotEnd(inv); i++)
                if (GnomeWorker.IsNormalSlot(inv, i)) count++;
            return count;
        }

        /// <summary>
        /// True on the first non-empty weapon in a normal slot; false for a null inventory, since
        /// SlotEnd is then 0.
        /// </summary>
        private static bool HasWeapon(InventorySystem inv)
        {
            for (var i = 0; i < SlotEnd(inv); i++)
            {
                if (!GnomeWorker.IsNormalSlot(inv, i)) continue;
                var entry = inv.InventoryEntries[i];
                if (!entry.IsEmpty && GnomeWorker.IsWeapon(ItemInfo.Get(entry.itemID))) return true;
            }

            return false;
        }

        /// <summary>
        /// Columns of 104 pixels that fit in the width less 16, with one TileGap added back because
        /// the last column needs no trailing gap; never fewer than 1.
        /// </summary>
        private static int TileColumns(float width) => Mathf.Max(1, Mathf.FloorToInt((width - 16f + TileGap) / 104f));
        /// <summary>
        /// Ceiling division with a floor of 1: 10 tiles in 4 columns give (10 + 3) / 4 = 3 rows,
        /// and 0 tiles still give 1.
        /// </summary>
        private static int TileRows(int tiles, int columns) => Mathf.Max(1, (tiles + columns - 1) / columns);

        private static float TilesHeight(InventorySystem inv, float width, TileMode mode)
        {
            var rows = TileRows(SlotCount(inv), TileColumns(width));
            // Labelled modes use 122-pixel rows to leave room for the value or chance line under
            // each tile; the default mode uses bare tiles.
            var tileH = mode != default(TileMode) ? 122f : TileSize;
            return rows * tileH + (rows - 1) * TileGap;
        }

        /// <summary>
        /// Returns the inventory index of the clicked tile, or -1 when nothing was clicked, there
        /// are no tiles, or the area is 1 pixel tall or less.
        /// </summary>
        private int DrawTiles(Rect area, InventorySystem inv, TileMode mode, ref float scroll)
        {
            var tiles = SlotCount(inv);
            if (tiles == 0 || area.height <= 1f) return -1;
            var width = area.width;
            var contentH = TilesHeight(inv, width, mode);
            var view = Ui.BeginScroll(area, contentH, ref scroll);
            // Passing -scroll as the top offset scrolls the grid, and lets DrawTileGrid skip rows
            // outside the visible height.
            var picked = DrawTileGrid(view, -scroll, area.height, inv, mode, TileColumns(width));
            Ui.EndScroll();
            return picked;
        }

        /// <summary>
        ///     The shop's scrollable area: the inventory tiles first, then the
        ///     backpack's weapons appended below. The inventory keeps its
        ///     fixed height and indices whether or not anything is selected; the
        ///     backpack section scrolls with the rest as one list.
        /// </summary>
        private void DrawSellTiles(Rect area, InventorySystem inv)
        {
            if (area.height <= 1f) return;
            var width = area.width;
            var columns = TileColumns(width);
            // With no normal slots, the inventory takes no height and the backpack section starts
            // at the top of the scroll view.
            var invH = SlotCount(inv) > 0 ? TilesHeight(inv, width, TileMode.Sell) : 0f;
            var view = Ui.BeginScroll(area, invH + BagHeight(width), ref _tileScroll);
            var picked = SlotCount(inv) > 0 ? DrawTileGrid(view, -_tileScroll, area.height, inv, TileMode.Sell, columns) : -1;
            // Same toggle as the backpack: a clicked slot is removed if picked, otherwise picked
            // with its current item id.
            if (picked >= 0 && !_sellSelected.Remove(picked)) _sellSelected[picked] = inv.InventoryEntries[picked].itemID;
            // The backpack starts right below the inventory's full height, shifted by the same
            // scroll, so both move as one list.
            if (_bagShown) DrawBagSection(view, invH - _tileScroll, area.height, columns);
            Ui.EndScroll();
        }

        private readonly List<(int Slot, string ItemId)> _mergeSelected =
            new List<(int, string)>(3);

        /// <summary>
        /// Returns the inventory index of the clicked tile or -1. Tiles are placed by a running
        /// index over normal slots only, so skipped slots leave no gaps.
        /// </summary>
        private int DrawTileGrid(float viewW, float top, float viewH, InventorySystem inv, TileMode mode, int columns)
        {
            var tiles = SlotCount(inv);
            var labelled = mode != default(TileMode);
            var tileH = labelled ? 122f : TileSize;
            var picked = -1;
            var shown = Mathf.Min(columns, tiles);
            var startX = Mathf.Max(0f, (viewW - (shown * TileSize + (shown - 1) * TileGap)) / 2f);
            var index = 0;
            for (var i = 0; i < SlotEnd(inv); i++)
            {
                if (!GnomeWorker.IsNormalSlot(inv, i)) continue;
                var tile = new Rect(startX + (index % columns) * 104f, top + (index / columns) * (tileH + TileGap), TileSize, TileSize);
                // The index advances before the visibility check, so culled tiles still hold their
                // place and visible ones keep fixed positions.
                index++;
                if (tile.y + tileH < 0f || tile.y > viewH) continue;
                var entry = inv.InventoryEntries[i];
                var data = entry.IsEmpty ? null : ItemInfo.Get(entry.itemID);
                var isWeapon = GnomeWorker.IsWeapon(data);
                // In Merge mode, weapons of rarity 4 and above are shown but cannot be picked;
                // every other mode accepts any weapon.
                var usable = isWeapon && (mode != TileMode.Merge || (int)data.Rarity < 4);
                // A pick shows only if the slot still holds the id recorded for it, or is in the
                // merge list for that id.
                var selected = usable && (mode switch
                {
                    TileMode.Sell => _sellSelected.TryGetValue(i, out var id) && id == entry.itemID,
                    TileMode.Merge => MergeIndexOf(i, entry.itemID) >= 0,
                    _ => false
                });
                // If more than one tile reports a click in the same event, the last one drawn
                // wins.
                if (DrawTile(tile, entry.IsEmpty ? null : entry.itemID, entry.count, data, isWeapon, usable, selected, labelled)) picked = i;
                if (usable && mode == TileMode.Sell) DrawSellValue(tile, data, entry.count, selected);
                else if (usable && mode == TileMode.Merge)
                    Ui.Label(new Rect(tile.x, tile.yMax + 2f, TileSize, 28f), PercentText(ClientState.MergeChance(data.Rarity)), Ui.Small, selected ? Ui.Good : Ui.Muted, TextAnchor.MiddleCenter);
            }

            return picked;
        }

        private static void DrawSellValue(Rect tile, ItemDataSO data, int count, bool selected)
        {
            // Value shown is the same candies times stack as the totals in DrawSellCard, with an
            // empty count taken as 1.
            var label = Plus(ClientState.WeaponCandies(data.Rarity) * Mathf.Max(1, count));
            var textW = Ui.TextWidth(label, Ui.Small);
            // Centres the 22-pixel candy icon, a 4-pixel gap and the text as one 26 + text-width
            // block under the tile.
            var x = tile.x + (TileSize - (26f + textW)) / 2f;
            Ui.Sprite(new Rect(x, tile.yMax + 5f, 22f, 22f), PixelArt.CandySmall);
            Ui.Label(new Rect(x + 26f, tile.yMax + 2f, textW + 4f, 28f), label, Ui.Small, selected ? Ui.Good : Ui.Muted);
        }

        /// <summary>
        ///     Draws one fixed-size inventory tile: glossy slot, real item icon,
        ///     count. Returns true when clicked. Non-weapons are shown but inert.
        /// </summary>
        private static bool DrawTile(Rect r, string itemId, int count, ItemDataSO data, bool weapon, bool usable, bool selected, bool glowSelected)
        {
            var picked = false;
            if (usable)
            {
                picked = Ui.RowButton(r, out var hover);
                // Uses the non-short-circuit &, so the slot glows only when the tile is both
                // picked and drawn with glow enabled.
                Ui.WeaponSlot(r, itemId, ItemInfo.Name(itemId), glowSelected & selected);
                // A faint warm overlay whose alpha scales with the hover amount, up to 0.12.
                if (hover > 0.01f) Ui.Solid(new Rect(r.x + 4f, r.y + 4f, r.width - 8f, r.height - 8f), new Color(1f, 0.9f, 0.6f, 0.12f * hover));
                if (selected)
                    Ui.Icon(new Rect(r.xMax - 32f, r.y - 8f, 40f, 40f), PixelArt.Icon(UiIcon.Check));
            }
            else if (weapon)
            {
                // A weapon that can't be picked here, ghosted out.
                var prev = GUI.color;
                GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * 0.4f);
                Ui.WeaponSlot(r, itemId, null, false);
                GUI.color = prev;
            }
            else
            {
                // Non-weapons get a plain inset with their icon dimmed and no click handling.
                Ui.Inset(r);
                if (data != null && data.itemIcon != null && data.itemIcon.texture != null)
                    Ui.SpriteFit(new Rect(r.x + 16f, r.y + 16f, r.width - 32f, r.height - 32f), data.itemIcon, 0.3f);
            }

            // A count label is drawn only for stacks larger than 1 on non-empty tiles.
            if (!string.IsNullOrEmpty(itemId) && count > 1)
                Ui.Label(new Rect(r.x + 6f, r.yMax - TileValueH, r.width - TileGap, 24f), Txt.Int(count), Ui.Small, Ui.Text, TextAnchor.MiddleRight);
            return picked;
        }

        private static string PercentText(int percent)
        {
            // Clamping keeps the value a valid index into PercentTexts, where each string is built
            // once on first use: 150 becomes "100%".
            percent = Mathf.Clamp(percent, 0, 100);
            return PercentTexts[percent] ??= percent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        // ----------------------------------------------------------- weapon shop

        private static string MeleeText => Lang.T(" · corpo a corpo", " · melee");
        private static string RangedText => Lang.T(" · à distância", " · ranged");

        /// <summary>
        /// Each Enter(n) scope wraps one element with its own index: 0 for the header, 1 for the
        /// waiting label, and 1 to 4 for the shop cards.
        /// </summary>
        private void DrawWeaponShop(Rect r)
        {
            var x = r.x;
            var y = r.y;
            var w = r.width;
            using (Enter(0))
            {
                var clock = ShopClockText();
                // Space for the restock clock is taken from the title's width only when a clock is
                // shown.
                var stockWidth = clock == null ? 0f : Ui.TextWidth(clock, Ui.Body) + 8f;
                DrawSectionTitle(new Rect(x, y, w - stockWidth, 42f), Lang.T("Loja de armas", "Weapon shop"), PixelArt.Icon(UiIcon.Sword));
                if (clock != null)
                    Ui.Label(new Rect(x + w - stockWidth, y, stockWidth, 42f), clock, Ui.Body, Ui.Muted, TextAnchor.MiddleRight);
            }

            y += 56f;
            var grid = new Rect(x, y, w, Mathf.Max(0f, r.yMax - y));
            // A Roll of 0 is treated like having no shop data yet, so only the waiting-for-server
            // label is drawn.
            if (!ClientState.HasWeaponShop || ClientState.WeaponShop.Roll == 0)
            {
                using (Enter(1))
                    Ui.Label(new Rect(x, y, w, 40f), WaitingServer, Ui.Body, Ui.Muted);
                return;
            }

            var columns = 4;
            var gap = 16f;
            // Four equal cards with three 16-pixel gaps: a 1000-pixel grid gives (1000 - 48) / 4 =
            // 238-pixel cards.
            var cardW = (grid.width - gap * (columns - 1)) / columns;
            // Without a team, candies count as 0, so no offer can be afforded.
            var candies = ClientState.HasTeam ? ClientState.Team.Candies : 0;
            for (var slot = 0; slot < columns; slot++)
                using (Enter(1 + slot))
                    DrawShopSlot(new Rect(grid.x + slot * (cardW + gap), grid.y, cardW, grid.height), slot, candies);
        }

        private string ShopClockText()
        {
            // A negative time left hides the clock by returning null.
            var seconds = ClientState.WeaponShopSecondsLeft;
            if (seconds < 0f) return null;
            // Rounding up means 0.2 s still shows as 0:01, and the text changes once per whole
            // second.
            var rounded = Mathf.CeilToInt(seconds);
            var key = LangKey(rounded);
            // The formatted text is rebuilt only when the key for the rounded seconds changes;
            // otherwise the cached string is returned.
            if (!_shopClock.Needs(key)) return _shopClock.Text;
            var minutes = rounded / 60;
            var secs = rounded % 60;
            // For example, 125 seconds become 2 minutes and 5 seconds, shown as 2:05.
            return _shopClock.Set(key, Lang.T($"Armas novas em {minutes}:{secs:00}", $"New weapons in {minutes}:{secs:00}"));
        }

        /// <summary>
        /// Per-slot buy guard: the time the pending state ends and the offer id it applies to, four
        /// entries for the four cards.
        /// </summary>
        private readonly float[] _pendingShopUntil = new float[4];
        private readonly string[] _pendingShopId = new string[4];
        private readonly string[] _shownShopId = new string[4];

        private void DrawShopSlot(Rect r, int slot, int candies)
        {
            var hasOffer = ClientState.TryGetShopSlot(slot, out var id, out var price);
            // The shown id is recorded only on Repaint, so a later click sends the offer that was
            // drawn even if the slot's offer changed in between.
            if (Event.current.type == EventType.Repaint) _shownShopId[slot] = hasOffer ? id : null;
            var data = hasOffer ? ItemInfo.Get(id) : null;

            // The icon shrinks on short cards to leave room for the name and
            // the buy button.
            var floorH = r.height - 14f - 62f;
            // The icon size is floorH - 158 clamped to [132, 168], and never wider than the
            // card minus 40 px.
            var iconSize = Mathf.Min(r.width - 40f, Mathf.Clamp(floorH - 98f - 60f, 132f, 168f));
            // For a 500-tall, wide card: floorH is 424, the icon clamps to 168, and the icon's top
            // sits max(26, (424 - 168 - 98) * 0.45) = 71.1 below the card's top.
            var floorY = r.y + Mathf.Max(26f, (floorH - iconSize - 98f) * 0.45f);
            var iconRect = new Rect(r.center.x - iconSize / 2f, floorY, iconSize, iconSize);
            var nameRect = new Rect(r.x + 12f, iconRect.yMax + 12f, r.width - 24f, 56f);

            // A slot with no offer shows a faded card with a ghosted empty slot and the "Sold"
            // label, and has no buy button.
            if (!hasOffer)
            {
                Ui.Card(r, new Color(1f, 1f, 1f, 0.55f));
                // The empty weapon slot, ghosted.
                var prev = GUI.color;
                GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * 0.5f);
                Ui.WeaponSlot(iconRect, null, null, false);
                GUI.color = prev;
                Ui.Label(nameRect, Lang.T("Vendida", "Sold"), Ui.H3, Ui.Muted, TextAnchor.MiddleCenter);
                return;
            }

            var rarityColor = data != null ? PixelArt.RarityColor(data.Rarity) : Ui.Text;
            Ui.Card(r);
            // A strip in the rarity colour along the top.
            Ui.Solid(new Rect(r.x + 8f, r.y + 6f, r.width - 16f, 4f), Ui.WithAlpha(rarityColor, 0.85f));
            var name = ItemInfo.Name(id);
            Ui.WeaponSlot(iconRect, id, name, true);
            FitCentered(nameRect, name, rarityColor);
            if (data != null)
            {
                // Rarity and damage type on one line: the rarity in its colour,
                // the type muted.
                var rarityName = PixelArt.RarityName(data.Rarity);
                // Non-weapon data gets no type text; for weapons, ranged or melee comes from the
                // weapon type.
                var type = data is WeaponDataSO weapon ? weapon.WType == WeaponDataSO.WeaponType.Ranged ? RangedText : MeleeText : null;
                var rarityW = Ui.TextWidth(rarityName, Ui.Small);
                var typeW = Ui.TextWidth(type, Ui.Small);
                // Rarity and type are measured together so the two-part line is centred as one.
                var lineX = r.center.x - (rarityW + typeW) / 2f;
                var lineY = nameRect.yMax + 2f;
                Ui.Label(new Rect(lineX, lineY, rarityW + 4f, 28f), rarityName, Ui.Small, rarityColor, TextAnchor.MiddleLeft);
                if (type != null)
                    Ui.Label(new Rect(lineX + rarityW, lineY, typeW + 4f, 28f), type, Ui.Small, Ui.Muted, TextAnchor.MiddleLeft);
            }

            var buy = new Rect(r.x + 14f, r.yMax - 14f - 62f, r.width - 28f, 62f);
            // The guard holds only while its second has not run out and the slot still offers the
            // same id, so a new offer can be bought at once.
            var pending = Time.unscaledTime < _pendingShopUntil[slot] && _pendingShopId[slot] == id;
            var canAfford = candies >= price;
            // Missing candies take precedence over "Buying"; with neither, the button shows its
            // normal label.
            var label = !canAfford ? MissingCandies(price - candies) : pending ? Buying : null;
            var offerId = _shownShopId[slot];
            // The button is disabled without a team, without enough candies, or while pending; the
            // extra checks also require a recorded shown id.
            if (Ui.Button(buy, Lang.T("Comprar", "Buy"), ButtonKind.Green, ClientState.HasTeam && canAfford && !pending, null, price, label) && !pending && !string.IsNullOrEmpty(offerId))
            {
                // The one-second guard is set even when no client is active to send the request.
                _pendingShopUntil[slot] = Time.unscaledTime + 1f;
                _pendingShopId[slot] = offerId;
                if (NetworkClient.active)
                    GnomeNet.SendToServer(new ShopActionMsg
                    {
                        Action = ShopAction.BuyShopWeapon, Slots = new[] { slot }, ItemIds = new[] { offerId }, Counts = new[] { 1 }
                    });
            }
        }

        /// <summary>
        ///     The name is the card's anchor: one size for every name, so the
        ///     cards read as one grid. Long names step down a size, then wrap,
        ///     instead of shrinking past legibility.
        /// </summary>
        private static void FitCentered(Rect r, string text, Color color)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Tries H3, then Body, then Small at full width, and falls back to wrapped small text
            // only when none fits on one line.
            var style = Ui.TextWidth(text, Ui.H3) <= r.width ? Ui.H3
                : Ui.TextWidth(text, Ui.Body) <= r.width ? Ui.Body
                : Ui.TextWidth(text, Ui.Small) <= r.width ? Ui.Small : Ui.SmallWrap;
            Ui.Label(r, text, style, color, TextAnchor.MiddleCenter);
            // Wrapped names show the full text as a tooltip, checked on Repaint while the mouse is
            // over the name.
            if (style.wordWrap && Event.current.type == EventType.Repaint && Ui.MouseOver(r)) Ui.Tooltip(text);
        }
    }
}
