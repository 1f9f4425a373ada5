using System.Linq;
using Gnomes.Server;
using UnityEngine;
using Xunit;

namespace Gnomes.Tests.Rules
{
    /// <summary>The shared stash: StashInventory's add/remove/take/sort/discard and the StashTiers ladder.</summary>
    public class StashTests : RulesTest
    {
        public StashTests()
        {
            Catalogue(Item<ItemDataSO>("IRON"), Item<ItemDataSO>("GOLD", Rarity.Rare), Item<WeaponDataSO>("SWORD_1", Rarity.Epic),
                      Item<DrinkDataSO>("POTION"), Item<ItemDataSO>("WOODPLANK"));
        }

        private static StashInventory Stash(int slots, int stackSize, params (string id, int count)[] stacks)
        {
            var stash = new StashInventory(slots, stackSize);
            foreach (var (id, count) in stacks) stash.Stacks.Add(new StashInventory.Stack { Id = id, Count = count });
            stash.Dirty = false;
            return stash;
        }

        private static string Show(StashInventory s) => string.Join(" ", s.Stacks.Select(x => x.Id + ":" + x.Count));

        [Fact]
        public void AddFillsOpenStacksThenFreeSlotsAndReturnsTheRest()
        {
            var s = Stash(3, 20, ("IRON", 15));
            Assert.Equal(0, s.Add("IRON", 30));
            Assert.Equal("IRON:20 IRON:20 IRON:5", Show(s));
            Assert.True(s.Dirty);
            Assert.True(s.HasRoomFor("IRON"));
            Assert.False(s.HasRoomFor("GOLD"));
            Assert.Equal(5, s.Add("IRON", 20));
            Assert.False(s.HasRoomFor("IRON"));
            s.Dirty = false;
            Assert.Equal(4, s.Add("GOLD", 4));
            Assert.False(s.Dirty);
            Assert.Equal(0, s.Add(null, 4));
            Assert.Equal(0, s.Add("GOLD", -1));
            Assert.Equal(60, s.CountOf("IRON"));
        }

        [Fact]
        public void RemoveEmptiesTheNewestStacksFirst()
        {
            var s = Stash(5, 20, ("IRON", 20), ("GOLD", 5), ("IRON", 7));
            Assert.Equal(10, s.Remove("IRON", 10));
            Assert.Equal("IRON:17 GOLD:5", Show(s));
            Assert.Equal(5, s.Remove("GOLD", 99));
            Assert.Equal(0, s.Remove("SWORD_1", 1));
            Assert.Equal("IRON:17", Show(s));
        }

        [Fact]
        public void TakeIntoGivesWhatFitsFromTheClickedOrFirstMatchingStack()
        {
            var player = Player(Vector3.zero);
            var inv = player.InventorySystem;
            var s = Stash(5, 99, ("GOLD", 5), ("IRON", 30), ("IRON", 10));
            // The clicked slot moved: the first IRON stack serves.
            Assert.Equal(12, s.TakeInto(player, 0, "IRON", 12, out bool full));
            Assert.False(full);
            Assert.Equal("GOLD:5 IRON:18 IRON:10", Show(s));
            Assert.Equal(0, s.TakeInto(player, 0, "SWORD_1", 1, out full));
            // At least one, at most the stack.
            Assert.Equal(1, s.TakeInto(player, 0, "GOLD", 0, out _));
            Assert.Equal(10, s.TakeInto(player, 2, "IRON", 50, out _));
            Assert.Equal("GOLD:4 IRON:18", Show(s));

            // Only what fits leaves the stash; nothing fitting reports a full inventory.
            for (int i = 0; i < inv.InventoryEntries.Count; i++)
                inv.InventoryEntries[i] = new InventorySystem.InventoryEntry { itemID = i == 0 ? "IRON" : "POTION", count = i == 0 ? 95 : 99 };
            Assert.Equal(4, s.TakeInto(player, 1, "IRON", 10, out full));
            Assert.False(full);
            Assert.Equal(0, s.TakeInto(player, 1, "IRON", 10, out full));
            Assert.True(full);
            Assert.Equal("GOLD:4 IRON:14", Show(s));
        }

        [Fact]
        public void SortGroupsByCategoryThenRarityAndMergesStacks()
        {
            var s = Stash(10, 20, ("POTION", 3), ("IRON", 15), ("WOODPLANK", 1), ("SWORD_1", 1), ("IRON", 10), ("GOLD", 2));
            Assert.True(s.Sort());
            Assert.Equal("GOLD:2 IRON:20 IRON:5 WOODPLANK:1 SWORD_1:1 POTION:3", Show(s));
            Assert.True(s.Dirty);
            s.Dirty = false;
            Assert.False(s.Sort());
            Assert.False(s.Dirty);

            // A layout that would need more stacks than the stash holds is refused unchanged.
            var over = Stash(2, 20, ("IRON", 30), ("GOLD", 30));
            Assert.False(over.Sort());
            Assert.Equal("IRON:30 GOLD:30", Show(over));
            Assert.Contains("nada foi alterado", Log.ToString());
        }

        [Fact]
        public void DiscardTakesOnlyFromStacksStillHoldingWhatTheClientSaw()
        {
            var s = Stash(5, 20, ("IRON", 20), ("GOLD", 5), ("IRON", 7));
            int touched = s.Discard(new[] { 2, 0, 0, 1, 4 }, new[] { "IRON", "IRON", "IRON", "SWORD_1" }, new[] { 3, 50, 1, 5, 9 },
                                    out int items, out string lastId, out int lastCount);
            Assert.Equal(2, touched);
            Assert.Equal(23, items);
            Assert.Equal(("IRON", 20), (lastId, lastCount));
            Assert.Equal("GOLD:5 IRON:4", Show(s));
            Assert.Equal(0, s.Discard(null, new[] { "GOLD" }, new[] { 1 }, out items, out _, out _));
            Assert.Equal(0, items);
        }

        [Fact]
        public void StashTiersClampAndStopAtTheTop()
        {
            int top = StashTiers.Count - 1;
            Assert.Equal(Plugin.StashTiers[0].slots, StashTiers.SlotsAt(-3));
            Assert.Equal(Plugin.StashTiers[2].slots, StashTiers.SlotsAt(2));
            Assert.Equal(Plugin.StashTiers[top].slots, StashTiers.SlotsAt(top + 5));
            Assert.Equal(Plugin.StashTiers[1].candies, StashTiers.NextKills(0));
            Assert.Equal(0, StashTiers.NextKills(top));
            Assert.False(StashTiers.IsMax(top - 1));
            Assert.True(StashTiers.IsMax(top));
            Assert.True(StashTiers.IsMax(top + 1));
        }
    }
}
