using System.IO;
using System.Reflection;
using Gnomes.Net;
using Gnomes.Server;
using UnityEngine;
using Xunit;

namespace Gnomes.Tests.Rules
{
    /// <summary>What the gnomes may take or sell (GnomeFilters), the filter file, and the collector's item categories.</summary>
    public class FilterTests : RulesTest
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "gnomes-rules-" + System.Guid.NewGuid().ToString("N"));
        private readonly string _oldDir = Engine.PersistentDataPath;
        private string FilePath => Path.Combine(_dir, "CatedralEmChamas", "gnomes-filtros.txt");

        public FilterTests()
        {
            Engine.PersistentDataPath = _dir;
            ResetFilters();
        }

        /// <summary>The filters' statics back to a fresh process (nothing loaded, everything selected).</summary>
        private static void ResetFilters()
        {
            var t = typeof(GnomeFilters);
            void Set(string name, object value) => t.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
            Set("_initialized", false);
            Set("_filePath", null);
            Set("_runnerTome", true);
            Set("_runnerItem", true);
            Set("_rarityMask", GnomeFilters.AllRarities);
            Set("_collectorCategories", CollectorCategories.AllMask);
            Set("_collectorRarities", GnomeFilters.AllRarities);
            Set("_saveAt", -1f);
            Set("_firstDirtyAt", -1f);
            ((System.Collections.Generic.HashSet<string>)t.GetField("SellerExcluded", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            GnomeFilters.ResetOres();
            GnomeFilters.BroadcastPending = false;
        }

        private static bool Apply(FilterField field, bool selected, string id = null, byte rarity = 0, byte category = 0)
        {
            bool valid = GnomeFilters.Apply(new GnomeFilterMsg { Field = field, Selected = selected, ItemId = id, Rarity = rarity, Category = category },
                                            out bool changed);
            Assert.True(valid || !changed);
            return valid && changed;
        }

        private static void Forge(params (ItemDataSO item, int heat)[] ores)
        {
            var db = ScriptableObject.CreateInstance<RogueLikeDatabaseSO>();
            db.ResourcesValues = System.Array.ConvertAll(ores, o => new RogueLikeDatabaseSO.SResourcesValue { item = o.item, value = o.heat });
            new GameObject("Upgrades").AddComponent<RogueLikeUpgradeManager>().rogueLikeDatabase = db;
        }

        private static PickableItem Pickable<T>(ItemDataSO data) where T : PickableItem
        {
            var item = new GameObject(data.itemID).AddComponent<T>();
            item.ItemDataSO = data;
            item.SyncItemID = data.itemID;
            return item;
        }

        [Fact]
        public void EachFilterFieldIsCheckedAndChangesOnlyWhatItNames()
        {
            var iron = Item<ItemDataSO>("IRON");
            Assert.False(GnomeFilters.Apply(new GnomeFilterMsg { Field = FilterField.SellerOre, ItemId = "IRON" }, out _));
            Assert.False(GnomeFilters.Apply(new GnomeFilterMsg { Field = FilterField.SellerAllOres }, out _));
            Assert.False(GnomeFilters.SellerSelectsNone);

            // The Forge's ores: positive heat, first of a repeated id, by heat.
            Forge((Item<ItemDataSO>("GOLD"), 30), (iron, 10), (Item<ItemDataSO>("STONE"), 0), (iron, 99), (null, 5));
            Assert.True(GnomeFilters.RefreshOres());
            Assert.False(GnomeFilters.RefreshOres());
            var state = GnomeFilters.BuildState();
            Assert.Equal(new[] { "IRON", "GOLD" }, state.OreIds);
            Assert.Equal(new[] { 10, 30 }, state.OreHeat);

            Assert.True(Apply(FilterField.SellerOre, false, "iron"));
            Assert.False(Apply(FilterField.SellerOre, false, "IRON"));
            Assert.False(GnomeFilters.SellerAllows("IRON"));
            Assert.True(GnomeFilters.SellerAllows("GOLD"));
            Assert.False(GnomeFilters.Apply(new GnomeFilterMsg { Field = FilterField.SellerOre, ItemId = new string('A', 65) }, out _));
            Assert.Equal(new[] { false, true }, GnomeFilters.BuildState().OreSelected);
            Assert.True(Apply(FilterField.SellerAllOres, false));
            Assert.True(GnomeFilters.SellerSelectsNone);
            Assert.True(Apply(FilterField.SellerAllOres, true));
            Assert.True(GnomeFilters.SellerAllows("IRON"));

            Assert.False(GnomeFilters.Apply(new GnomeFilterMsg { Field = FilterField.RunnerRarity, Rarity = 5 }, out _));
            Assert.True(Apply(FilterField.RunnerRarity, false, rarity: 2));
            Assert.False(GnomeFilters.RunnerAllows(false, Rarity.Rare));
            Assert.True(GnomeFilters.RunnerAllows(true, Rarity.Epic));
            Assert.True(GnomeFilters.RunnerAllows(false, Rarity.Mythical));
            Assert.True(GnomeFilters.RunnerHasRarityUpTo(1));
            Assert.True(Apply(FilterField.RunnerItemChests, false));
            Assert.False(GnomeFilters.RunnerAllows(false, Rarity.Common));
            Assert.True(GnomeFilters.RunnerAllows(true, Rarity.Common));
            Assert.False(GnomeFilters.RunnerSelectsNothing);
            Assert.True(Apply(FilterField.RunnerTomeChests, false));
            Assert.True(GnomeFilters.RunnerSelectsNothing);

            Assert.False(GnomeFilters.Apply(new GnomeFilterMsg { Field = FilterField.CollectorCategory, Category = 9 }, out _));
            Assert.True(Apply(FilterField.CollectorCategory, false, category: (byte)CollectorCategory.Wood));
            Assert.False(GnomeFilters.CollectorAllowsCategory(CollectorCategory.Wood));
            Assert.True(GnomeFilters.CollectorAllowsCategory(CollectorCategory.Ores));
            Assert.True(Apply(FilterField.CollectorAllCategories, false));
            Assert.True(GnomeFilters.CollectorSelectsNothing);
            Assert.False(Apply(FilterField.CollectorAllCategories, false));
            Assert.False(GnomeFilters.Apply(new GnomeFilterMsg { Field = FilterField.List }, out _));
            Assert.True(GnomeFilters.BroadcastPending);
        }

        [Fact]
        public void TheCollectorJudgesTheItemAPickableProduces()
        {
            Catalogue();
            var iron = Item<ItemDataSO>("IRON_ORE", Rarity.Uncommon);
            var scrap = Item<ItemDataSO>("BROKEN_BARREL");
            scrap.isScrapItem = true;
            scrap.itemProduced = Item<ItemDataSO>("WOODPIECE", Rarity.Epic);
            var nameless = new GameObject("x").AddComponent<PickableItem>();
            Assert.True(GnomeFilters.CollectorAllows(nameless));

            Assert.True(Apply(FilterField.CollectorRarity, false, rarity: 4));
            Assert.False(GnomeFilters.CollectorAllows(nameless));
            Assert.True(GnomeFilters.CollectorAllows(Pickable<PickableItem>(iron)));
            Assert.True(Apply(FilterField.CollectorRarity, false, rarity: 3));
            Assert.False(GnomeFilters.CollectorAllows(Pickable<ScrapPickableItem>(scrap)));
            Assert.True(Apply(FilterField.CollectorRarity, true, rarity: 3));
            Assert.True(Apply(FilterField.CollectorCategory, false, category: (byte)CollectorCategory.Wood));
            Assert.False(GnomeFilters.CollectorAllows(Pickable<ScrapPickableItem>(scrap)));
            Assert.True(Apply(FilterField.CollectorCategory, false, category: (byte)CollectorCategory.Bombs));
            Assert.False(GnomeFilters.CollectorAllows(Pickable<PickableBomb>(iron)));
        }

        [Fact]
        public void CategoriesComeFromTheItemKindThenItsId()
        {
            Assert.Equal(CollectorCategory.Weapons, CollectorCategories.Of(Item<WeaponDataSO>("BOW_2")));
            Assert.Equal(CollectorCategory.Other, CollectorCategories.Of(Item<DiggingToolDataSO>("PickaxeTool")));
            var pick = Item<WeaponDataSO>("HAMMER");
            pick.WType = WeaponDataSO.WeaponType.Pick;
            Assert.Equal(CollectorCategory.Other, CollectorCategories.Of(pick));
            Assert.Equal(CollectorCategory.Parchments, CollectorCategories.Of(Item<ParchmentDataSO>("FIREBALL")));
            Assert.Equal(CollectorCategory.Drinks, CollectorCategories.Of(Item<DrinkDataSO>("POTION")));
            Assert.Equal(CollectorCategory.Other, CollectorCategories.Of(Item<PropToolDataSO>("SIGN")));
            Assert.Equal(CollectorCategory.Bombs, CollectorCategories.Of(Item<ItemDataSO>("FIRE_BOMB_ARROW")));
            Assert.Equal(CollectorCategory.Wood, CollectorCategories.Of(Item<ItemDataSO>("WOOD_ARROW")));
            Assert.Equal(CollectorCategory.Arrows, CollectorCategories.Of(Item<ItemDataSO>("ARROW")));
            Assert.Equal(CollectorCategory.SiegeAmmo, CollectorCategories.Of(Item<ItemDataSO>("CATAPULT_AMMO")));
            var barrel = Item<ItemDataSO>("BARREL");
            barrel.isScrapItem = true;
            barrel.itemProduced = Item<ItemDataSO>("WOODENPLANK");
            Assert.Equal(CollectorCategory.Wood, CollectorCategories.Of(barrel));
            // Without the Forge's list the ore names count; once it exists, only its values do.
            Assert.Equal(CollectorCategory.Ores, CollectorCategories.Of(Item<ItemDataSO>("GOLD_NUGGET")));
            Assert.Equal(CollectorCategory.Other, CollectorCategories.Of(Item<ItemDataSO>("CRYSTAL")));
            Forge((Item<ItemDataSO>("CRYSTAL"), 5));
            Assert.Equal(CollectorCategory.Ores, CollectorCategories.Of(Item<ItemDataSO>("CRYSTAL")));
            Assert.Equal(CollectorCategory.Other, CollectorCategories.Of(Item<ItemDataSO>("IRON_BAR")));

            Assert.Equal((int)CollectorCategory.SiegeAmmo, CollectorCategories.Parse("Munição"));
            Assert.Equal((int)CollectorCategory.Drinks, CollectorCategories.Parse("poções"));
            Assert.Equal((int)CollectorCategory.SiegeAmmo, CollectorCategories.Parse("siege ammo"));
            Assert.Equal(8, CollectorCategories.Parse("8"));
            Assert.Equal(-1, CollectorCategories.Parse("9"));
            Assert.Equal(-1, CollectorCategories.Parse("gems"));
        }

        [Fact]
        public void ChangesAreSavedAfterAShortQuietSpellAndReadBackOnStart()
        {
            GnomeFilters.Init();
            Assert.False(File.Exists(FilePath));
            Forge((Item<ItemDataSO>("IRON"), 10));
            GnomeFilters.RefreshOres();
            // One click a second: each pushes the save 2 s on, never past 10 s after the first.
            for (int i = 0; i < 12; i++)
            {
                if (i < 11) Assert.True(Apply(FilterField.RunnerRarity, i % 2 == 1, rarity: 1));
                Engine.Step(1f);
                GnomeFilters.Tick();
                Assert.Equal(i >= 9, File.Exists(FilePath));
            }
            Assert.True(Apply(FilterField.SellerOre, false, "IRON"));
            Assert.True(Apply(FilterField.CollectorCategory, false, category: (byte)CollectorCategory.Wood));
            Assert.True(Apply(FilterField.CollectorRarity, false, rarity: 0));
            Assert.True(Apply(FilterField.RunnerItemChests, false));
            GnomeFilters.FlushPending();
            Assert.Equal(new[]
            {
                "SellerExcludedOres=IRON", "RunnerTomeChests=true", "RunnerItemChests=false", "RunnerExcludedRarities=Uncommon",
                "CollectorExcludedCategories=WOOD", "CollectorExcludedRarities=Common"
            }, File.ReadAllLines(FilePath));

            // Read back: Portuguese and English names, numbers, accents; unknown words are skipped with a warning;
            // a repeated key keeps its last line and a missing key keeps everything selected.
            File.WriteAllText(FilePath, "# comentário\nSellerExcludedOres=GOLD\nSellerExcludedOres=iron; STONE\nRunnerItemChests=talvez\n" +
                                        "RunnerExcludedRarities=Épico, 0 |lendaria\nCollectorExcludedCategories=munição bombas cristal\n");
            ResetFilters();
            GnomeFilters.Init();
            Assert.False(GnomeFilters.SellerAllows("IRON"));
            Assert.False(GnomeFilters.SellerAllows("stone"));
            Assert.True(GnomeFilters.SellerAllows("GOLD"));
            Assert.True(GnomeFilters.RunnerAllows(false, Rarity.Rare));
            Assert.False(GnomeFilters.RunnerAllows(true, Rarity.Common));
            Assert.False(GnomeFilters.RunnerAllows(true, Rarity.Epic));
            Assert.False(GnomeFilters.RunnerAllows(true, Rarity.Legendary));
            Assert.False(GnomeFilters.CollectorAllowsCategory(CollectorCategory.SiegeAmmo));
            Assert.False(GnomeFilters.CollectorAllowsCategory(CollectorCategory.Bombs));
            Assert.True(GnomeFilters.CollectorAllowsCategory(CollectorCategory.Wood));
            Assert.True(GnomeFilters.CollectorAllowsRarity(Rarity.Common));
            Assert.Contains("categoria desconhecida \"cristal\"", Log.ToString());
            // Nothing pending: the quit hook leaves the file alone.
            string before = File.ReadAllText(FilePath);
            GnomeFilters.FlushPending();
            Assert.Equal(before, File.ReadAllText(FilePath));
        }

        public override void Dispose()
        {
            base.Dispose();
            Engine.PersistentDataPath = _oldDir;
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }
    }
}
