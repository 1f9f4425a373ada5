/*
 * Tests GnomeFilters, a static store of what the seller, runner and collector may take. Its state
 * changes through GnomeFilterMsg records and is saved to a text file under the persistent data
 * path. Each test gets its own temporary directory, and ResetFilters puts the private statics back
 * to a fresh state through reflection. Apply wraps GnomeFilters.Apply into a three-way answer,
 * Forge installs an upgrade database whose resource values define the ore list, and Pickable wraps
 * item data in a chosen pickable component. The tests cover field validation, the ore list,
 * collector categories from item type and id, and the delayed save and read-back of the file.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using Gnomes.Net;
using Gnomes.Server;
using UnityEngine;
using Xunit;
using static Xunit.Assert;
using F = Gnomes.Net.FilterField;
using C = Gnomes.Server.CollectorCategory;
using G = Gnomes.Server.GnomeFilters;

namespace Gnomes.Tests.Rules
{
    /// <summary>What the gnomes may take or sell (GnomeFilters), the filter file, and the collector's item categories.</summary>
    public class FilterTests : RulesTest
    {
        /// <summary>
        /// A new GUID-named directory for each test instance, so runs never share a filter file.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "gnomes-rules-" + System.Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured at construction, so Dispose can restore the path.
        /// </summary>
        private readonly string _oldDir = Engine.PersistentDataPath;
        private string FilePath => Path.Combine(_dir, "CatedralEmChamas", "gnomes-filtros.txt");

        public FilterTests()
        {
            // Set before the reset, which clears the cached file path, so the path is rebuilt
            // under this directory.
            Engine.PersistentDataPath = _dir;
            ResetFilters();
        }

        public override void Dispose()
        {
            // The base cleanup runs first. Then the path is restored and the temporary tree is
            // removed recursively.
            base.Dispose();
            Engine.PersistentDataPath = _oldDir;
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        /// <summary>The filters' statics back to a fresh process (nothing loaded, everything selected).</summary>
        private static void ResetFilters()
        {
            // Fields are reached by name, so a renamed private field makes GetField return null
            // and the SetValue call throw.
            FieldInfo Field(string name) => typeof(G).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
            void Set(string name, object value) => Field(name).SetValue(null, value);
            // With _initialized false, the next Init reads the file again.
            Set("_initialized", false);
            Set("_filePath", null);
            Set("_runnerTome", true);
            Set("_runnerItem", true);
            Set("_rarityMask", G.AllRarities);
            Set("_collectorCategories", CollectorCategories.AllMask);
            Set("_collectorRarities", G.AllRarities);
            // Both timers go back to -1, the value they hold when no save is scheduled.
            Set("_saveAt", -1f);
            Set("_firstDirtyAt", -1f);
            ((HashSet<string>)Field("SellerExcluded").GetValue(null)).Clear();
            G.ResetOres();
            G.BroadcastPending = false;
        }

        /// <summary>null: refused; true: changed; false: accepted, nothing to change.</summary>
        private static bool? Apply(F field, bool selected, string id = null, byte rarity = 0, C category = 0)
        {
            bool valid = G.Apply(new GnomeFilterMsg { Field = field, Selected = selected, ItemId = id, Rarity = rarity, Category = (byte)category },
                                            out bool changed);
            // A refused message that still reports a change throws, so every call also checks that
            // refused means unchanged.
            return valid ? changed : (changed ? throw new System.Exception("changed yet refused") : null);
        }

        private static void Forge(params (ItemDataSO item, int heat)[] ores)
        {
            var db = ScriptableObject.CreateInstance<RogueLikeDatabaseSO>();
            // Each pair becomes one resource value. A null item is passed through for GnomeFilters
            // to handle.
            db.ResourcesValues = System.Array.ConvertAll(ores, o => new RogueLikeDatabaseSO.SResourcesValue { item = o.item, value = o.heat });
            New<RogueLikeUpgradeManager>().rogueLikeDatabase = db;
        }

        private static PickableItem Pickable<T>(ItemDataSO data) where T : PickableItem
        {
            var item = new GameObject(data.itemID).AddComponent<T>();
            item.ItemDataSO = data;
            return item;
        }

        [Fact]
        public void EachFilterFieldIsCheckedAndChangesOnlyWhatItNames()
        {
            // Before any ore list exists, seller ore changes are refused and the seller still
            // selects something.
            Null(Apply(F.SellerOre, false, "IRON"));
            Null(Apply(F.SellerAllOres, false));
            False(G.SellerSelectsNone);

            // The Forge's ores: positive heat, first of a repeated id, by heat.
            var iron = Item("IRON");
            // From GOLD 30, IRON 10, STONE 0, IRON 99 and a null item, the list keeps IRON then
            // GOLD in heat order. STONE has no positive heat, the second IRON repeats an id, and
            // the null is dropped.
            Forge((Item("GOLD"), 30), (iron, 10), (Item("STONE"), 0), (iron, 99), (null, 5));
            // RefreshOres returns true only when the list changes, so a second call on the same
            // database returns false.
            True(G.RefreshOres());
            False(G.RefreshOres());
            Equal(new[] { "IRON", "GOLD" }, G.BuildState().OreIds);

            // Lower-case "iron" matches IRON, and repeating the change is accepted with nothing to
            // change. An id of 65 characters is refused.
            True(Apply(F.SellerOre, false, "iron"));
            False(Apply(F.SellerOre, false, "IRON"));
            Null(Apply(F.SellerOre, false, new string('A', 65)));
            False(G.SellerAllows("IRON"));
            // OreSelected follows OreIds order, so the excluded IRON is the first entry.
            Equal(new[] { false, true }, G.BuildState().OreSelected);
            True(Apply(F.SellerAllOres, false));
            True(G.SellerSelectsNone);
            True(Apply(F.SellerAllOres, true));
            True(G.SellerAllows("IRON"));

            // Rarity index 5 is refused. Excluding index 2 stops Rare, while Mythical stays
            // allowed.
            Null(Apply(F.RunnerRarity, false, rarity: 5));
            True(Apply(F.RunnerRarity, false, rarity: 2));
            False(G.RunnerAllows(false, Rarity.Rare));
            True(G.RunnerAllows(false, Rarity.Mythical));
            // With item chests off, a false first argument is refused even at Common, while a true
            // one still passes at Epic.
            True(Apply(F.RunnerItemChests, false));
            False(G.RunnerAllows(false, Rarity.Common));
            True(G.RunnerAllows(true, Rarity.Epic));
            False(G.RunnerSelectsNothing);
            // Turning tome chests off as well leaves the runner with nothing selected.
            True(Apply(F.RunnerTomeChests, false));
            True(G.RunnerSelectsNothing);

            // Category value 9 is refused.
            Null(Apply(F.CollectorCategory, false, category: (C)9));
            True(Apply(F.CollectorCategory, false, category: C.Wood));
            False(G.CollectorAllowsCategory(C.Wood));
            True(Apply(F.CollectorAllCategories, false));
            // A second "all off" is accepted but changes nothing.
            False(Apply(F.CollectorAllCategories, false));
            True(G.CollectorSelectsNothing);
            // A List message is refused as a change. The earlier accepted changes have left a
            // broadcast pending.
            Null(Apply(F.List, true));
            True(G.BroadcastPending);
        }

        [Fact]
        public void TheCollectorJudgesTheItemAPickableProduces()
        {
            Catalogue();
            var scrap = Item("BARREL");
            scrap.isScrapItem = true;
            scrap.itemProduced = Item("WOODPIECE", Rarity.Epic);
            var nameless = New<PickableItem>();
            // A pickable with no item data passes while all rarities are open and fails once
            // rarity 4 is excluded. IRON still passes.
            True(G.CollectorAllows(nameless));
            Apply(F.CollectorRarity, false, rarity: 4);
            False(G.CollectorAllows(nameless));
            True(G.CollectorAllows(Pickable<PickableItem>(Item("IRON"))));
            Apply(F.CollectorRarity, false, rarity: 3);
            // The barrel is judged by what it produces, an Epic WOODPIECE. Excluding rarity 3
            // refuses it, and after 3 is allowed again, excluding Wood refuses it.
            False(G.CollectorAllows(Pickable<ScrapPickableItem>(scrap)));
            Apply(F.CollectorRarity, true, rarity: 3);
            Apply(F.CollectorCategory, false, category: C.Wood);
            False(G.CollectorAllows(Pickable<ScrapPickableItem>(scrap)));
            Apply(F.CollectorCategory, false, category: C.Bombs);
            // The PickableBomb component makes this item Bombs whatever its IRON data, so
            // excluding Bombs refuses it.
            False(G.CollectorAllows(Pickable<PickableBomb>(Item("IRON"))));
        }

        [Fact]
        public void CategoriesComeFromTheItemKindThenItsId()
        {
            var pick = Item<WeaponDataSO>("HAMMER");
            pick.WType = WeaponDataSO.WeaponType.Pick;
            var barrel = Item("BARREL");
            barrel.isScrapItem = true;
            barrel.itemProduced = Item("WOODENPLANK");
            // Weapons count by type, except a Pick weapon, which is Other like tools and props.
            // Ids decide the rest: FIRE_BOMB_ARROW is Bombs, not Arrows, and WOOD_ARROW is Wood. A
            // scrap barrel counts as what it produces.
            foreach (var (item, category) in new (ItemDataSO, C)[]
            {
                (Item<WeaponDataSO>("BOW_2"), C.Weapons), (Item<DiggingToolDataSO>("PickaxeTool"), C.Other), (pick, C.Other),
                (Item<ParchmentDataSO>("FIREBALL"), C.Parchments), (Item<DrinkDataSO>("POTION"), C.Drinks), (Item<PropToolDataSO>("SIGN"), C.Other),
                (Item("FIRE_BOMB_ARROW"), C.Bombs), (Item("WOOD_ARROW"), C.Wood), (Item("ARROW"), C.Arrows), (Item("CATAPULT_AMMO"), C.SiegeAmmo),
                (barrel, C.Wood), (Item("GOLD_NUGGET"), C.Ores), (Item("CRYSTAL"), C.Other)
            })
                Equal(category, CollectorCategories.Of(item));
            // Once the Forge's list exists, only its values make an ore.
            Forge((Item("CRYSTAL"), 5));
            // With a Forge list present, CRYSTAL becomes an ore and the id-based IRON_BAR falls to
            // Other.
            Equal(C.Ores, CollectorCategories.Of(Item("CRYSTAL")));
            Equal(C.Other, CollectorCategories.Of(Item("IRON_BAR")));

            // Parse takes Portuguese or English words and numbers. "Munição" and "siege ammo" both
            // give 4, "8" gives 8, and "9" and "gems" give -1.
            Equal(new[] { 4, 5, 4, 8, -1, -1 }, new[] { "Munição", "poções", "siege ammo", "8", "9", "gems" }.Select(CollectorCategories.Parse));
        }

        [Fact]
        public void ChangesAreSavedAfterAShortQuietSpellAndReadBackOnStart()
        {
            // Init with no changes writes no file.
            G.Init();
            False(File.Exists(FilePath));
            Forge((Item("IRON"), 10));
            G.RefreshOres();
            // One click a second: each pushes the save 2 s on, never past 10 s after the first.
            for (int i = 0; i < 12; i++)
            {
                // The clicks alternate between off and on, so each one is a change that pushes the
                // save 2 s later. The first click is at 0 s, so the 10 s cap is reached at the
                // tick of step 9 (t 10), and the file appears from then on.
                if (i < 11) True(Apply(F.RunnerRarity, i % 2 == 1, rarity: 1));
                Engine.Step(1f);
                G.Tick();
                Equal(i >= 9, File.Exists(FilePath));
            }
            Apply(F.SellerOre, false, "IRON");
            Apply(F.CollectorCategory, false, category: C.Wood);
            Apply(F.CollectorRarity, false, rarity: 0);
            Apply(F.RunnerItemChests, false);
            // FlushPending writes the pending changes at once.
            G.FlushPending();
            // Keys are written in this fixed order. The last click (i 10) left rarity 1, Uncommon,
            // unselected.
            Equal(new[]
            {
                "SellerExcludedOres=IRON", "RunnerTomeChests=true", "RunnerItemChests=false", "RunnerExcludedRarities=Uncommon",
                "CollectorExcludedCategories=WOOD", "CollectorExcludedRarities=Common"
            }, File.ReadAllLines(FilePath));

            // Read back: Portuguese and English names, numbers, accents; unknown words are skipped with a warning;
            // a repeated key keeps its last line and a missing key keeps everything selected.
            File.WriteAllText(FilePath, "# comentário\nSellerExcludedOres=GOLD\nSellerExcludedOres=iron; STONE\nRunnerItemChests=talvez\n" +
                                        "RunnerExcludedRarities=Épico, 0 |lendaria\nCollectorExcludedCategories=munição bombas cristal\n");
            // The reset makes the next Init read the file just written by hand.
            ResetFilters();
            G.Init();
            // The last SellerExcludedOres line wins, so iron and STONE are out while GOLD is free.
            False(G.SellerAllows("IRON"));
            True(G.SellerAllows("GOLD"));
            // "talvez" is skipped, so item chests stay on. "Épico", "0" and "lendaria" are read
            // across commas, spaces and bars and exclude Epic, Common and Legendary.
            True(G.RunnerAllows(false, Rarity.Rare));
            foreach (Rarity r in new[] { Rarity.Common, Rarity.Epic, Rarity.Legendary }) False(G.RunnerAllows(true, r));
            // "munição" excludes siege ammo, "bombas" excludes Bombs, and "cristal" is skipped
            // with a warning.
            False(G.CollectorAllowsCategory(C.SiegeAmmo));
            False(G.CollectorAllowsCategory(C.Bombs));
            True(G.CollectorAllowsCategory(C.Wood));
            Contains("categoria desconhecida \"cristal\"", Log.ToString());
            // Nothing pending: the quit hook leaves the file alone.
            File.Delete(FilePath);
            // With nothing pending, the flush writes nothing and the deleted file stays gone.
            G.FlushPending();
            False(File.Exists(FilePath));
        }
    }
}
