/*
 * Builds small StashInventory instances from "ID:count" strings, runs add, remove, take, sort and
 * discard on them, and compares the resulting layout through Show. It also checks that StashTiers
 * clamps its index. The constructor registers a catalogue of items with different rarities and
 * types; Sort orders by these, and TakeInto places items into a player's inventory.
 */
using System.Linq;
using Gnomes.Server;
using UnityEngine;
using Xunit;
using static Xunit.Assert;

namespace Gnomes.Tests.Rules
{
    /// <summary>The shared stash: StashInventory's add/remove/take/sort/discard and the StashTiers ladder.</summary>
    public class StashTests : RulesTest
    {
        /// <summary>
        /// GOLD is Rare, SWORD_1 is an Epic weapon and POTION is a drink, which gives Sort
        /// different categories and rarities to order.
        /// </summary>
        public StashTests() => Catalogue(Item("IRON"), Item("GOLD", Rarity.Rare), Item<WeaponDataSO>("SWORD_1", Rarity.Epic),
                                         Item<DrinkDataSO>("POTION"), Item("WOODPLANK"));

        /// <summary>A stash from "ID:count" stacks, not dirty.</summary>
        private static StashInventory Stash(int slots, int stackSize, string stacks)
        {
            var stash = new StashInventory(slots, stackSize);
            foreach (string s in stacks.Split(' '))
                stash.Stacks.Add(new StashInventory.Stack { Id = s.Split(':')[0], Count = int.Parse(s.Split(':')[1]) });
            // Cleared so that a test can tell whether a later call set Dirty.
            stash.Dirty = false;
            return stash;
        }

        private static string Show(StashInventory s) => string.Join(" ", s.Stacks.Select(x => x.Id + ":" + x.Count));

        [Fact]
        public void AddFillsOpenStacksThenFreeSlotsAndRemoveTakesTheNewestFirst()
        {
            // Adding 30 IRON to IRON:15 with a stack size of 20 first tops up the open stack by 5,
            // then fills 20 and 5 in free slots. The return value is the amount left over, here 0.
            var s = Stash(3, 20, "IRON:15");
            Equal(0, s.Add("IRON", 30));
            Equal("IRON:20 IRON:20 IRON:5", Show(s));
            True(s.Dirty);
            True(s.HasRoomFor("IRON"));
            False(s.HasRoomFor("GOLD"));
            // The stacks 20, 20 and 5 leave room for only 15, so 5 of the 20 come back unplaced
            // and the stash is full.
            Equal(5, s.Add("IRON", 20));
            False(s.HasRoomFor("IRON"));
            s.Dirty = false;
            // With no free slot a new id is refused whole, so all 4 come back. A negative amount
            // returns 0 and does not set Dirty.
            Equal(4, s.Add("GOLD", 4));
            Equal(0, s.Add("GOLD", -1));
            False(s.Dirty);

            s = Stash(5, 20, "IRON:20 GOLD:5 IRON:7");
            // Remove takes from the newest IRON stack first: all 7, then 3 from the first stack,
            // leaving 17. Asking for 99 GOLD returns the 5 that exist.
            Equal(10, s.Remove("IRON", 10));
            Equal(5, s.Remove("GOLD", 99));
            Equal("IRON:17", Show(s));
        }

        [Fact]
        public void TakeIntoGivesWhatFitsFromTheClickedOrFirstMatchingStack()
        {
            var player = Player(Vector3.zero);
            var s = Stash(5, 99, "GOLD:5 IRON:30 IRON:10");
            // The clicked slot moved: the first IRON stack serves; at least one, at most the stack.
            Equal(12, s.TakeInto(player, 0, "IRON", 12, out bool full));
            Equal(0, s.TakeInto(player, 0, "SWORD_1", 1, out full));
            // A requested count of 0 still moves one item.
            Equal(1, s.TakeInto(player, 0, "GOLD", 0, out _));
            // Slot 2 holds IRON:10, so asking for 50 yields that stack's 10, and the emptied stack
            // disappears from the layout.
            Equal(10, s.TakeInto(player, 2, "IRON", 50, out _));
            Equal("GOLD:4 IRON:18", Show(s));

            // Only what fits leaves the stash; nothing fitting reports a full inventory.
            var inv = player.InventorySystem.InventoryEntries;
            // The first slot holds 95 IRON and every other slot holds 99 POTION. The take of 4
            // below shows that only 4 more IRON fit.
            for (int i = 0; i < inv.Count; i++)
                inv[i] = new InventorySystem.InventoryEntry { itemID = i == 0 ? "IRON" : "POTION", count = i == 0 ? 95 : 99 };
            Equal(4, s.TakeInto(player, 1, "IRON", 10, out full));
            False(full);
            // Once nothing fits, 0 is returned and full is set; the stash keeps its 14.
            Equal(0, s.TakeInto(player, 1, "IRON", 10, out full));
            True(full);
            Equal("GOLD:4 IRON:14", Show(s));
        }

        [Fact]
        public void SortGroupsByCategoryThenRarityAndMergesStacks()
        {
            var s = Stash(10, 20, "POTION:3 IRON:15 WOODPLANK:1 SWORD_1:1 IRON:10 GOLD:2");
            True(s.Sort());
            // GOLD (Rare) comes before IRON (Common) within the same group. The two IRON stacks,
            // 15 and 10, merge into 20 and 5. WOODPLANK, SWORD_1 and POTION follow in separate
            // groups.
            Equal("GOLD:2 IRON:20 IRON:5 WOODPLANK:1 SWORD_1:1 POTION:3", Show(s));
            True(s.Dirty);
            // A stash that is already sorted reports false.
            False(s.Sort());

            // A layout that would need more stacks than the stash holds is refused unchanged.
            s = Stash(2, 20, "IRON:30 GOLD:30");
            // 30 and 30 at a stack size of 20 would need four stacks, but the stash has only two
            // slots.
            False(s.Sort());
            Equal("IRON:30 GOLD:30", Show(s));
            Contains("nada foi alterado", Log.ToString());
        }

        [Fact]
        public void DiscardTakesOnlyFromStacksStillHoldingWhatTheClientSaw()
        {
            var s = Stash(5, 20, "IRON:20 GOLD:5 IRON:7");
            // Slot 2 gives up 3 IRON, leaving 4. Slot 0's 50 is capped at the stack's 20, and the
            // repeated slot 0 adds nothing more. Slot 1 holds GOLD rather than SWORD_1, so it is
            // skipped, and slot 4 has no matching id. The result is two stacks touched and 23
            // items, with the last discard being 20 IRON.
            int touched = s.Discard(new[] { 2, 0, 0, 1, 4 }, new[] { "IRON", "IRON", "IRON", "SWORD_1" }, new[] { 3, 50, 1, 5, 9 },
                                    out int items, out string lastId, out int lastCount);
            Equal((2, 23, "IRON", 20), (touched, items, lastId, lastCount));
            Equal("GOLD:5 IRON:4", Show(s));
        }

        [Fact]
        public void StashTiersClampAndStopAtTheTop()
        {
            // Indexes below 0 clamp to tier 0 and indexes past the top clamp to the top tier.
            // NextKills reads the following tier's candies and gives 0 at the top.
            int top = StashTiers.Count - 1;
            Equal(Plugin.StashTiers[0].slots, StashTiers.SlotsAt(-3));
            Equal(Plugin.StashTiers[top].slots, StashTiers.SlotsAt(top + 5));
            Equal(Plugin.StashTiers[1].candies, StashTiers.NextKills(0));
            Equal(0, StashTiers.NextKills(top));
            False(StashTiers.IsMax(top - 1));
            True(StashTiers.IsMax(top));
        }
    }
}
