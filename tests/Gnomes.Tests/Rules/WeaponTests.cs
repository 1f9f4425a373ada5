/*
 * Tests the weapon rules through the plug-in's static helpers. WeaponMerge.TryMerge is driven by
 * ShopActionMsg requests against a player's real inventory. WeaponFamilies is checked for family
 * names, attack styles and rarity picks, and ChestKinds for how a chest is classed as a tome
 * chest. Catalogue registers the weapons each test can look up, and Random.InitState makes the
 * merge draws repeatable.
 */
using System.Collections.Generic;
using System.Linq;
using Gnomes.Net;
using Gnomes.Server;
using UnityEngine;
using Xunit;
using static Xunit.Assert;
using Cat = WeaponDataSO.WeaponCategory;
using Type = WeaponDataSO.WeaponType;

namespace Gnomes.Tests.Rules
{
    /// <summary>Weapon merging (WeaponMerge), weapon families and attack styles (WeaponFamilies) and chest kinds (ChestKinds).</summary>
    public class WeaponTests : RulesTest
    {
        private static WeaponDataSO Weapon(string id, Rarity rarity = Rarity.Common, Type type = Type.Melee, params Cat[] cats)
        {
            // Categories are added to the item's list, so a call with none leaves a weapon without
            // categories.
            var w = Item<WeaponDataSO>(id, rarity);
            w.WType = type;
            w.weaponCategories.AddRange(cats);
            return w;
        }

        [Fact]
        public void AMergeTakesThreeMatchingWeaponsAndGivesOneBackMaybeOneRarityUp()
        {
            Catalogue(Weapon("SWORD_1"), Weapon("AXE_1"), Weapon("SWORD_2", Rarity.Uncommon), Weapon("BOW_9", Rarity.Legendary, Type.Bow),
                      Weapon("SHIELD", Rarity.Common, Type.Shield), Weapon("MACE_3", Rarity.Rare));
            var player = Player(Vector3.zero);
            var inv = player.InventorySystem.InventoryEntries;
            // Refills the inventory from the space-separated ids, one per slot and the rest
            // cleared. It then sends a merge request with the same count for every id and returns
            // the non-empty slots in slot order.
            string Merge(string held, int[] slots, string ids, int count = 1)
            {
                string[] h = held.Split(' ');
                for (int i = 0; i < inv.Count; i++) inv[i] = i < h.Length ? new InventorySystem.InventoryEntry { itemID = h[i], count = 1 } : default;
                string[] names = ids.Split(' ');
                WeaponMerge.TryMerge(null, player, new ShopActionMsg { Slots = slots, ItemIds = names, Counts = names.Select(_ => count).ToArray() });
                return string.Join(" ", inv.Where(e => !e.IsEmpty).Select(e => e.itemID));
            }
            int[] abc = { 0, 1, 2 };
            // Anything that doesn't match the inventory leaves it as it was.
            Equal("SWORD_1 SWORD_1 AXE_1", Merge("SWORD_1 SWORD_1 AXE_1", new[] { 0, 1 }, "SWORD_1 SWORD_1"));
            // Slot 0 is listed twice.
            Equal("SWORD_1 AXE_1", Merge("SWORD_1 AXE_1", new[] { 0, 0, 1 }, "SWORD_1 SWORD_1 AXE_1"));
            // The claimed ids do not match the slots: slot 1 holds AXE_1, not SWORD_1.
            Equal("SWORD_1 AXE_1 SWORD_1", Merge("SWORD_1 AXE_1 SWORD_1", abc, "SWORD_1 SWORD_1 AXE_1"));
            // A Legendary bow among Common melee weapons is refused.
            Equal("SWORD_1 AXE_1 BOW_9", Merge("SWORD_1 AXE_1 BOW_9", abc, "SWORD_1 AXE_1 BOW_9"));
            // A shield among them is refused.
            Equal("SWORD_1 AXE_1 SHIELD", Merge("SWORD_1 AXE_1 SHIELD", abc, "SWORD_1 AXE_1 SHIELD"));
            // SlotCount is one past the last slot.
            Equal("SWORD_1 AXE_1", Merge("SWORD_1 AXE_1", new[] { 0, 1, InventorySystem.SlotCount }, "SWORD_1 AXE_1 SWORD_1"));
            // A count of 0 is refused.
            Equal("SWORD_1 AXE_1 SWORD_1", Merge("SWORD_1 AXE_1 SWORD_1", abc, "SWORD_1 AXE_1 SWORD_1", count: 0));

            // Three in, one out: the drawn weapon, or one rarity up in its family (any family when it has none).
            var results = new HashSet<string>();
            // Over 30 seeds only three results occur: the drawn SWORD_1 or AXE_1, or SWORD_2. AXE
            // has no Uncommon weapon, so its rise lands on SWORD_2 from another family. BOW_9,
            // SHIELD and MACE_3 never appear.
            for (int seed = 1; seed <= 30; seed++)
            {
                Random.InitState(seed);
                results.Add(Merge("SWORD_1 AXE_1 SWORD_1", abc, "SWORD_1 AXE_1 SWORD_1"));
            }
            Equal(new[] { "AXE_1", "SWORD_1", "SWORD_2" }, results.OrderBy(x => x));
            // With nothing one rarity up in the game, the drawn weapon comes back.
            for (int seed = 1; !Log.ToString().Contains("nenhuma arma Epic"); seed++)
            {
                True(seed < 200);
                Random.InitState(seed);
                Equal("MACE_3", Merge("MACE_3 MACE_3 MACE_3", abc, "MACE_3 MACE_3 MACE_3"));
            }
        }

        [Fact]
        public void FamiliesComeFromTheIdAndStylesFromTheWeapon()
        {
            // Lowercase input comes back uppercase without its trailing _2. SWORD2_FIRE keeps only
            // SWORD, and an all-digit id gives an empty family.
            Equal("AXE_AKIMBO", WeaponFamilies.FamilyOf("axe_akimbo_2"));
            Equal("SWORD", WeaponFamilies.FamilyOf("SWORD2_FIRE"));
            Equal("", WeaponFamilies.FamilyOf("123"));
            // The same id STAFF_1 gives Staff with the Magic category and Smash without it, so
            // categories and type decide the style, not the id. Null gives Fist, and a digging
            // tool gives Chop.
            foreach (var (weapon, style) in new (WeaponDataSO, AttackStyle)[]
            {
                (null, AttackStyle.Fist), (Item<DiggingToolDataSO>("PickaxeTool"), AttackStyle.Chop), (Weapon("STAFF_1", Rarity.Common, Type.Melee, Cat.Magic), AttackStyle.Staff),
                (Weapon("STAFF_1"), AttackStyle.Smash), (Weapon("SCROLL", Rarity.Common, Type.Consumable, Cat.Magic), AttackStyle.Scroll),
                (Weapon("SLING", Rarity.Common, Type.Ranged, Cat.Ranged), AttackStyle.Bow), (Weapon("SWORD_4", Rarity.Common, Type.Melee, Cat.DualWieldMelee), AttackStyle.DualChop),
                (Weapon("CLEAVER", Rarity.Common, Type.Melee, Cat.Axe), AttackStyle.Chop), (Weapon("KATANA"), AttackStyle.Slash)
            })
                Equal(style, WeaponFamilies.StyleOf(weapon));

            Catalogue(Weapon("SWORD_3", Rarity.Rare), Weapon("BOW_3", Rarity.Rare, Type.Bow), Weapon("AXE_1"));
            // SWORD has a Rare weapon. AXE has none, so any Rare weapon may be picked. With no
            // Epic weapon at all, the result is null.
            Equal("SWORD_3", WeaponFamilies.PickWeapon("SWORD", Rarity.Rare));
            Contains(WeaponFamilies.PickWeapon("AXE", Rarity.Rare), new[] { "SWORD_3", "BOW_3" });
            Null(WeaponFamilies.PickWeapon("AXE", Rarity.Epic));
        }

        [Fact]
        public void TomeChestsAreKnownByNameOrByPoolsOfTomesOnly()
        {
            // Each bool array becomes a drop pool with one entry per bool: a TOME with a
            // PickableUpgrade prefab, or SWORD_1. The first two pools become the level 1 and level
            // 2 pools.
            ChestDataSO Chest(string id, params bool[][] pools)
            {
                var data = ScriptableObject.CreateInstance<ChestDataSO>();
                data.Id = data.name = id;
                var made = pools.Select(tomes =>
                {
                    var pool = ScriptableObject.CreateInstance<ItemDropPoolSO>();
                    foreach (bool tome in tomes)
                    {
                        var item = Item(tome ? "TOME" : "SWORD_1");
                        if (tome) item.pickableItemPrefab = New<PickableUpgrade>();
                        pool.DropEntries.Add(new ItemDropPoolSO.DropEntry { Item = item });
                    }
                    return pool;
                }).ToArray();
                data.level1DropPoolSO = made.ElementAtOrDefault(0);
                data.level2DropPoolSO = made.ElementAtOrDefault(1);
                return data;
            }
            // The id alone is enough here, with no pools at all.
            True(ChestKinds.IsTome(Chest("CHEST_UPGRADE_1")));
            True(ChestKinds.IsTome(Chest("A", new[] { true, true })));
            True(ChestKinds.IsTome(Chest("B", new[] { true }, new[] { true })));
            // One non-tome entry in any pool disqualifies the chest, and an empty pool does too.
            False(ChestKinds.IsTome(Chest("C", new[] { true }, new[] { true, false })));
            False(ChestKinds.IsTome(Chest("D", new bool[0])));
            var chest = New<TreasureChest>();
            chest.ChestDataSO = Chest("F", new[] { false });
            False(ChestKinds.IsTomeChest(chest));
            // SyncCarriableID alone makes this chest a tome chest, even though its pool holds only
            // a sword.
            chest.SyncCarriableID = "UpgradeChest";
            True(ChestKinds.IsTomeChest(chest));
        }
    }
}
