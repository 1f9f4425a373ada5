using System.Collections.Generic;
using System.Linq;
using Gnomes.Net;
using Gnomes.Server;
using UnityEngine;
using Xunit;
using Cat = WeaponDataSO.WeaponCategory;
using Type = WeaponDataSO.WeaponType;

namespace Gnomes.Tests.Rules
{
    /// <summary>Weapon merging (WeaponMerge), weapon families and attack styles (WeaponFamilies) and chest kinds (ChestKinds).</summary>
    public class WeaponTests : RulesTest
    {
        private static WeaponDataSO Weapon(string id, Rarity rarity, Type type = Type.Melee, params Cat[] cats)
        {
            var w = Item<WeaponDataSO>(id, rarity);
            w.WType = type;
            w.weaponCategories.AddRange(cats);
            return w;
        }

        private static void Hold(InventorySystem inv, params string[] ids)
        {
            for (int i = 0; i < inv.InventoryEntries.Count; i++)
                inv.InventoryEntries[i] = i < ids.Length ? new InventorySystem.InventoryEntry { itemID = ids[i], count = 1 } : default;
        }

        private static ShopActionMsg Merge(int[] slots, params string[] ids)
            => new ShopActionMsg { Action = ShopAction.MergeWeapons, Slots = slots, ItemIds = ids, Counts = ids.Select(_ => 1).ToArray() };

        private static string Slots(InventorySystem inv) => string.Join(",", inv.InventoryEntries.Select(e => e.IsEmpty ? "-" : e.itemID + "x" + e.count));

        [Fact]
        public void AMergeTakesThreeMatchingWeaponsAndGivesOneBackMaybeOneRarityUp()
        {
            Catalogue(Weapon("SWORD_1", Rarity.Common), Weapon("AXE_1", Rarity.Common), Weapon("SWORD_2", Rarity.Uncommon),
                      Weapon("BOW_9", Rarity.Legendary, Type.Bow), Weapon("SHIELD", Rarity.Common, Type.Shield),
                      Weapon("MACE_3", Rarity.Rare));
            var player = Player(Vector3.zero);
            var inv = player.InventorySystem;
            int[] abc = { 0, 1, 2 };

            // Anything that doesn't match the inventory leaves it as it was.
            void Refused(ShopActionMsg msg, params string[] held)
            {
                Hold(inv, held);
                string before = Slots(inv);
                WeaponMerge.TryMerge(null, player, msg);
                Assert.Equal(before, Slots(inv));
            }
            Refused(Merge(new[] { 0, 1 }, "SWORD_1", "SWORD_1"), "SWORD_1", "SWORD_1");
            Refused(Merge(new[] { 0, 0, 1 }, "SWORD_1", "SWORD_1", "AXE_1"), "SWORD_1", "AXE_1");
            Refused(Merge(abc, "SWORD_1", "SWORD_1", "AXE_1"), "SWORD_1", "AXE_1", "SWORD_1");
            Refused(Merge(abc, "SWORD_1", "AXE_1", "BOW_9"), "SWORD_1", "AXE_1", "BOW_9");
            Refused(Merge(abc, "SWORD_1", "AXE_1", "SHIELD"), "SWORD_1", "AXE_1", "SHIELD");
            Refused(Merge(new[] { 0, 1, InventorySystem.SlotCount }, "SWORD_1", "AXE_1", "SWORD_1"), "SWORD_1", "AXE_1");
            var zero = Merge(abc, "SWORD_1", "AXE_1", "SWORD_1");
            zero.Counts[2] = 0;
            Refused(zero, "SWORD_1", "AXE_1", "SWORD_1");
            Assert.DoesNotContain("juntou", Log.ToString());

            // Three in, one out: the drawn weapon, or one rarity up in its family (any family when it has none).
            var results = new HashSet<string>();
            for (int seed = 1; seed <= 30; seed++)
            {
                Random.InitState(seed);
                Hold(inv, "SWORD_1", "AXE_1", "SWORD_1");
                WeaponMerge.TryMerge(null, player, Merge(abc, "SWORD_1", "AXE_1", "SWORD_1"));
                Assert.Equal(1, inv.InventoryEntries.Count(e => !e.IsEmpty));
                results.Add(inv.InventoryEntries[0].itemID);
            }
            Assert.Equal(new[] { "AXE_1", "SWORD_1", "SWORD_2" }, results.OrderBy(x => x));

            // With nothing one rarity up in the game, the drawn weapon comes back.
            for (int seed = 1; !Log.ToString().Contains("nenhuma arma Epic"); seed++)
            {
                Assert.True(seed < 200);
                Random.InitState(seed);
                Hold(inv, "MACE_3", "MACE_3", "MACE_3");
                WeaponMerge.TryMerge(null, player, Merge(abc, "MACE_3", "MACE_3", "MACE_3"));
                Assert.Equal("MACE_3x1", Slots(inv).Split(',')[0]);
            }
            Assert.Equal(new byte[] { 50, 35, 20, 10, 0 }, WeaponMerge.ChancesForTeamState());
        }

        [Fact]
        public void FamiliesComeFromTheIdAndStylesFromTheWeapon()
        {
            Assert.Equal("AXE_AKIMBO", WeaponFamilies.FamilyOf("axe_akimbo_2"));
            Assert.Equal("SWORD", WeaponFamilies.FamilyOf("SWORD2_FIRE"));
            Assert.Equal("_X", WeaponFamilies.FamilyOf("_X"));
            Assert.Equal("", WeaponFamilies.FamilyOf("123"));
            Assert.Equal("", WeaponFamilies.FamilyOf(null));

            Assert.Equal(AttackStyle.Fist, WeaponFamilies.StyleOf(null));
            Assert.Equal(AttackStyle.Chop, WeaponFamilies.StyleOf(Item<DiggingToolDataSO>("PickaxeTool")));
            Assert.Equal(AttackStyle.Chop, WeaponFamilies.StyleOf(Weapon("HAMMER", Rarity.Common, Type.BlockTool)));
            Assert.Equal(AttackStyle.Staff, WeaponFamilies.StyleOf(Weapon("STAFF_1", Rarity.Common, Type.Melee, Cat.Magic)));
            Assert.Equal(AttackStyle.Smash, WeaponFamilies.StyleOf(Weapon("STAFF_1", Rarity.Common)));
            Assert.Equal(AttackStyle.Crossbow, WeaponFamilies.StyleOf(Weapon("CROSSBOW_1", Rarity.Common, Type.Crossbow)));
            Assert.Equal(AttackStyle.Scroll, WeaponFamilies.StyleOf(Weapon("FIRE_SCROLL", Rarity.Common, Type.Consumable, Cat.Magic)));
            Assert.Equal(AttackStyle.Staff, WeaponFamilies.StyleOf(Weapon("WAND_1", Rarity.Common, Type.Ranged, Cat.Ranged, Cat.Wand)));
            Assert.Equal(AttackStyle.Bow, WeaponFamilies.StyleOf(Weapon("SLING_1", Rarity.Common, Type.Ranged, Cat.Ranged)));
            Assert.Equal(AttackStyle.DualChop, WeaponFamilies.StyleOf(Weapon("SWORD_4", Rarity.Common, Type.Melee, Cat.DualWieldMelee)));
            Assert.Equal(AttackStyle.DualChop, WeaponFamilies.StyleOf(Weapon("AXE_AKIMBO", Rarity.Common)));
            Assert.Equal(AttackStyle.Stab, WeaponFamilies.StyleOf(Weapon("DAGGER_1", Rarity.Common)));
            Assert.Equal(AttackStyle.Chop, WeaponFamilies.StyleOf(Weapon("CLEAVER", Rarity.Common, Type.Melee, Cat.Axe)));
            Assert.Equal(AttackStyle.Slash, WeaponFamilies.StyleOf(Weapon("KATANA", Rarity.Common)));
            Assert.True(WeaponFamilies.IsProjectileStyle(AttackStyle.Scroll));
            Assert.False(WeaponFamilies.IsMagicStyle(AttackStyle.Bow));

            Assert.Null(WeaponFamilies.PickWeapon("SWORD", Rarity.Rare));
            Catalogue(Weapon("SWORD_3", Rarity.Rare), Weapon("BOW_3", Rarity.Rare, Type.Bow), Weapon("AXE_1", Rarity.Common));
            Assert.Equal("SWORD_3", WeaponFamilies.PickWeapon("SWORD", Rarity.Rare));
            Assert.Contains(WeaponFamilies.PickWeapon("AXE", Rarity.Rare), new[] { "SWORD_3", "BOW_3" });
            Assert.Null(WeaponFamilies.PickWeapon("AXE", Rarity.Epic));
            Assert.Equal("uma Espada Épica", WeaponFamilies.WeaponLabel("SWORD", "SWORD_4", Rarity.Epic));
            Assert.Equal("Machados Duplos Raros", WeaponFamilies.WeaponLabel("AXE_AKIMBO", "AXE_AKIMBO", Rarity.Rare));
        }

        [Fact]
        public void TomeChestsAreKnownByNameOrByPoolsOfTomesOnly()
        {
            ChestDataSO Chest(string id, params ItemDropPoolSO[] pools)
            {
                var data = ScriptableObject.CreateInstance<ChestDataSO>();
                data.Id = id;
                data.name = id;
                data.level1DropPoolSO = pools.Length > 0 ? pools[0] : null;
                data.level2DropPoolSO = pools.Length > 1 ? pools[1] : null;
                return data;
            }
            ItemDropPoolSO Pool(params bool[] tomes)
            {
                var pool = ScriptableObject.CreateInstance<ItemDropPoolSO>();
                foreach (bool tome in tomes)
                {
                    var item = Item<ItemDataSO>(tome ? "TOME" : "SWORD_1");
                    if (tome) item.pickableItemPrefab = new GameObject("tome").AddComponent<PickableUpgrade>();
                    pool.DropEntries.Add(new ItemDropPoolSO.DropEntry { Item = item });
                }
                return pool;
            }
            Assert.True(ChestKinds.IsTome(Chest("CHEST_UPGRADE_1")));
            Assert.True(ChestKinds.IsTome(Chest("CHEST_A", Pool(true, true))));
            Assert.True(ChestKinds.IsTome(Chest("CHEST_B", Pool(true), Pool(true))));
            Assert.False(ChestKinds.IsTome(Chest("CHEST_C", Pool(true), Pool(true, false))));
            Assert.False(ChestKinds.IsTome(Chest("CHEST_D", Pool())));
            Assert.False(ChestKinds.IsTome(Chest("CHEST_E")));

            var chest = new GameObject("Chest").AddComponent<TreasureChest>();
            chest.ChestDataSO = Chest("CHEST_F", Pool(false));
            Assert.False(ChestKinds.IsTomeChest(chest));
            chest.SyncCarriableID = "UpgradeChest";
            Assert.True(ChestKinds.IsTomeChest(chest));
        }
    }
}
