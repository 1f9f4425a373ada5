/*
 * Drives the stash window and the fairy shop as a player would. Run moves the player to a spot,
 * aims with look, opens with key E and presses labelled buttons with click, while ClickPicture
 * presses item pictures. Checks compare Stash counts, Held counts for the player, Team.Candies,
 * log lines and on-screen text found by Shows. The last test disposes the session and opens a new
 * one to prove that saved filters carry over.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gnomes.Net;
using Gnomes.Server;
using UnityEngine;
using Xunit;
using static Xunit.Assert;

namespace Gnomes.Tests.Jobs
{
    /// <summary>The windows a player works in: the stash and the fairy shop's pages, the filters among them.</summary>
    public class ShopJobTests : JobTest
    {
        private static StashInventory Stash => Director.Stash.Inventory;

        [Fact] // job 11
        public void TheStashWindowTakesStacksOneAndAllAndDiscardsAfterConfirming()
        {
            Stash.Add("STONE", 5);
            Stash.Add("ARROW", 20);
            Stash.Add("SWORD_1", 1);
            Run("player 1 0 -4", "look -0.8 0.8 -7.34", "key E", "frames 30");
            ClickPicture("Item.STONE");
            ClickPicture("Item.ARROW", right: true);
            // The left click moves the whole STONE stack of 5, and the right click moves a single
            // ARROW, leaving 19 in the stash.
            Equal((0, 5, 19, 1), (Stash.CountOf("STONE"), Held("STONE"), Stash.CountOf("ARROW"), Held("ARROW")));
            Run("click Selecionar");
            ClickPicture("Item.SWORD_1");
            // The first Jogar fora only asks for confirmation; the sword leaves the stash on the
            // second click and is not handed to the player.
            Run("click Jogar fora");
            Equal(1, Stash.CountOf("SWORD_1"));
            Run("click Jogar fora");
            Equal((0, 0), (Stash.CountOf("SWORD_1"), Held("SWORD_1")));
            // A stack added after the first discard goes through the same two-click discard, and
            // its confirmation names it as 1x Machado 1.
            Stash.Add("AXE_1", 1);
            Run("frames 30", "click Selecionar");
            ClickPicture("Item.AXE_1");
            Run("click Jogar fora");
            True(Shows("1x Machado 1"));
            Run("click Jogar fora");
            // Pegar tudo takes the 19 arrows left in the stash, which join the one already held
            // for 20.
            Run("click Pegar tudo");
            Equal((0, 20), (Stash.CountOf("ARROW"), Held("ARROW")));
        }

        [Fact] // job 11: the stash's stack-size upgrade
        public void TheStashStacksMoreOnceTheThreeGnomesReachTheRareTier()
        {
            Summon(All);
            // Exactly the price of the first stack-size step is added, so any second charge, or a
            // charge while the tiers are unmet, would break the candy check below.
            int price = UpgradeConfig.StashStackCost(0);
            Team.AddCandies(price, "teste", "test", false);
            int candies = Team.Candies;
            Run("seconds 6", "player 1 0 -4", "look -0.8 0.8 -7.34", "key E", "frames 30", "click Pilhas maiores", "frames 5");
            // Before the gnomes reach the tier, the button only lists what is missing, starting
            // with Tarsda's level.
            Contains(Engine.Screen, s => s.Text != null && s.Text.StartsWith("Para o baú empilhar mais falta: Tarsda no nível 1/"));
            foreach (GnomeKind kind in All)
                while (Gnome(kind).Level < UpgradeConfig.RareTierLevel) Gnome(kind).AddXp(Gnome(kind).XpNext);
            Run("frames 30", "click Pilhas de 199", "frames 30");
            Stash.Add("STONE", 199);
            // Candies fall by the price only once, and 199 stone fit in a single stack.
            Equal((candies - price, 199), (Team.Candies, Stash.Stacks.Single().Count));
            True(Shows("10 espaços  ·  pilhas de 199"));
        }

        [Fact] // job 12
        public void TheGnomePageUnlocksAndBuysUpgradesPotionsAndSwapsTheWeapon()
        {
            Summon(GnomeKind.Collector);
            GnomeWorker collector = Gnome(GnomeKind.Collector);
            Team.AddCandies(1000, "teste", "test", false);
            // The 1000 candies cover unlocking and the purchases below.
            Run("give SWORD_3 1", "player 1 0 -5", "look 1 2 -10", "key E", "click Tarsda", "frames 10", "click Liberar", "frames 10");
            True(UpgradeConfig.IsUnlocked(collector, UpgradeTrack.Speed));
            // After these two clicks, the collector must have Speed level 1 and one carried
            // potion.
            Run("click 20", "frames 10", "click 50", "frames 10");
            Equal((1, 1), (collector.SpeedLevel, collector.CarriedPotions));
            Run("click Trocar arma", "frames 10");
            ClickPicture("Item.SWORD_3");
            // The swap moves SWORD_3 from the player to the gnome; Pegar de volta returns it and
            // leaves the gnome with no weapon id.
            Equal(("SWORD_3", 0), (collector.WeaponItemId, Held("SWORD_3")));
            Run("click Pegar de volta", "frames 10");
            Equal((null, 1), (collector.WeaponItemId, Held("SWORD_3")));
        }

        [Fact] // job 13
        public void TheFairyBuysWeaponsFromInventoryAndBackpackSellsHerOwnAndMergesThree()
        {
            // SWORD_2 goes into the inventory and BOW_1 into the bag; Todas followed by Vender
            // sells both.
            Run("give SWORD_2 1", "give BOW_1 1 bag", "player 1 0 -5", "look 1 2 -10", "key E", "click Vender armas", "frames 10",
                "click Todas", "click Vender", "frames 10");
            var bag = new List<(int, string, int)>();
            Backpack.BackpackApi.TryGetItems(Player, bag);
            Equal((0, 0), (Held("SWORD_2"), bag.Count));
            // Two weapons, one of them from the backpack, bring 15 candies, the same pay as the
            // seller gnome's two-weapon sale.
            Contains("vendeu 2 armas (1 da mochila) por 15 doces", Log.ToString());
            Team.AddCandies(100, "teste", "test", false);
            // With 100 more candies, Comprar under Armas must leave one MACE_3 held.
            Run("click Armas", "frames 10", "click Comprar", "frames 10");
            Equal(1, Held("MACE_3"));
            Run("give SWORD_1 1", "give AXE_1 1", "give DAGGER_1 1", "click Ferreiro", "frames 10");
            foreach (string id in new[] { "SWORD_1", "AXE_1", "DAGGER_1" }) ClickPicture("Item." + id);
            Run("click Juntar", "frames 10");
            Equal(0, Held("SWORD_1") + Held("AXE_1") + Held("DAGGER_1"));
            // Three different tier-1 weapons merge into one tier-2 weapon of any of those kinds;
            // SWORD_2 was sold above, so this sum starts from 0.
            Equal(1, Held("SWORD_2") + Held("AXE_2") + Held("DAGGER_2"));
        }

        [Fact] // job 14
        public void TheRelicsPageShowsTheTeamTomesAndTheFairyLevelsUpWithKills()
        {
            Run("give TOME_ATTACK 1", "give TOME_HP 2");
            // Seven goblins are placed on a line from z = 0 to 6 and killed together; these kills
            // must raise the fairy to level 2.
            for (int i = 0; i < 7; i++) Run($"enemy GOBLIN 30 0 {i}");
            Run("frames 3", "kill all", "seconds 1", "player 1 0 -5", "look 1 2 -10", "key E", "click Relíquias", "frames 10");
            True(Shows("Nível 2"));
            // One attack tome shows +20% team damage and two HP tomes show +40% team health, the
            // same rates the gnomes get in FightJobTests.
            True(Shows("Dano em equipe") && Shows("+20%"));
            True(Shows("Vida em equipe") && Shows("+40%"));
        }

        [Fact] // job 15
        public void AFilterClickedInTheShopIsSavedAndLoadedByTheNextGame()
        {
            Summon(GnomeKind.Collector);
            Run("player 1 0 -5", "look 1 2 -10", "key E", "click Tarsda", "frames 10");
            ClickPicture("Icon.Gear");
            // Clicking Madeira under the gear icon excludes Wood, and 3 seconds pass before the
            // file is read.
            Run("click Madeira", "seconds 3");
            Contains("CollectorExcludedCategories=WOOD", File.ReadAllText(FilterFile));
            // The session is disposed before NewSession, so the new game must read the filter from
            // FilterFile rather than from memory.
            S.Dispose();
            using (NewSession())
                False(GnomeFilters.CollectorAllowsCategory(CollectorCategory.Wood));
        }
    }
}
