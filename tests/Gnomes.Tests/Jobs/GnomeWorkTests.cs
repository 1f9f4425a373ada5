/*
 * Checks each gnome's job from start to finish on a running level. A test summons one kind and
 * lays out the scene, either through Run commands or through direct calls on the stash, the forge
 * or the player. It then waits with Until for the result and checks stash counts, Team.Candies,
 * log lines or captured network messages. Messages are captured by adding a list's Add to a
 * GnomeNet event before the action begins.
 */
using System.Collections.Generic;
using System.Linq;
using Digger.Modules.Core.Sources;
using Gnomes.Net;
using Gnomes.Server;
using UnityEngine;
using Xunit;
using static Xunit.Assert;

namespace Gnomes.Tests.Jobs
{
    /// <summary>The gnomes at work: collecting, digging, feeding the Forge, selling, healing, fetching chests.</summary>
    public class GnomeWorkTests : JobTest
    {
        /// <summary>
        /// Shorthand for the stash's inventory, used both to stock items and to count what the
        /// gnomes moved.
        /// </summary>
        private static StashInventory Stash => Director.Stash.Inventory;

        [Fact] // job 5
        public void TheCollectorStoresSeenItemsOfItsRarity()
        {
            Summon(GnomeKind.Collector);
            // IRON lies exactly at the midpoint of the STONE and SWORD_1 drops, so being out of
            // sight or reach cannot be what keeps it out of the stash; the test pins that on the
            // item itself.
            Run("item STONE 5 4 0 -3", "item SWORD_1 1 5 0 -2", "item IRON 3 4.5 0 -2.5", "player 5 0 3", "look 5 0 -3", "seconds 30");
            Equal(5, Stash.CountOf("STONE"));
            Equal(1, Stash.CountOf("SWORD_1"));
            Equal(0, Stash.CountOf("IRON"));
            True(Gnome(GnomeKind.Collector).Xp > 0);
        }

        [Fact] // job 6
        public void TheCollectorDigsThroughRockToAnItemInACavePocket()
        {
            Summon(GnomeKind.Collector);
            var digs = new List<GnomeDigMsg>();
            // Subscribed before the player's walk, so no dig message is missed.
            GnomeNet.OnGnomeDig += digs.Add;
            // The player walks the tunnel and the room, then stands in a closed pocket and drops stone there.
            Run("player -8 0 0", "seconds 1", "player -15 0 0", "seconds 1", "player -22 0 7", "seconds 1", "look -22 -0.2 8",
                "item STONE 3 -22 0.3 8", "seconds 2", "player 5 0 0");
            PickableItem stone = Object.FindObjectsByType<PickableItem>(FindObjectsSortMode.None).Single();
            True(Until(() => stone == null, 120f));
            // Distinct keeps first appearances in order and Equal compares in sequence, so every
            // phase must occur, and must first occur in the order Start, Swing, Break, End.
            Equal(new[] { DigPhase.Start, DigPhase.Swing, DigPhase.Break, DigPhase.End }, digs.Select(m => m.Phase).Distinct());
            DiggerSystem rock = S.Level.Manager.DiggerSystem;
            // The cell of every Break message, mapped to a voxel, must no longer be solid rock.
            All(digs.Where(m => m.Phase == DigPhase.Break), m =>
            {
                Vector3Int cell = rock.VoxelOf(m.Cell);
                False(rock.IsSolid(cell.x, cell.y, cell.z));
            });
        }

        [Fact] // job 7
        public void TheSellerCarriesOreFromTheStashIntoTheForge()
        {
            Summon(GnomeKind.Seller);
            RogueLikeUpgradeManager forge = RogueLikeUpgradeManager.Instance;
            forge.AddResources("DIAMOND", 5);
            Stash.Add("STONE", 70);
            int level = forge.currentLevel, candies = Team.Candies;
            // The level and candy count are read before the wait, so the later checks measure only
            // what the seller's run changed.
            True(Until(() => forge.currentLevel > level, 60f));
            Equal(0, Stash.CountOf("STONE"));
            Equal(candies + 10, Team.Candies);
        }

        [Fact] // job 8
        public void TheSellerSellsStashWeaponsAtTheFairy()
        {
            Summon(GnomeKind.Seller);
            Gnome(GnomeKind.Seller).Level = 30;
            Stash.Add("SWORD_1", 1);
            Stash.Add("AXE_2", 1);
            int candies = Team.Candies;
            // The wait ends at the first rise in candies, so both weapons must go in that same
            // sale for 15 candies, matching the logged count of 2.
            True(Until(() => Team.Candies > candies, 60f));
            Equal(0, Stash.CountOf("SWORD_1") + Stash.CountOf("AXE_2"));
            Equal(candies + 15, Team.Candies);
            Contains("vendeu 2 armas na fada", Log.ToString());
        }

        [Fact] // job 9
        public void TheSellerThrowsAPotionAtAHurtPlayer()
        {
            Summon(GnomeKind.Seller);
            GnomeWorker seller = Gnome(GnomeKind.Seller);
            seller.CarriedPotions = 1;
            // The player is placed 3 units along x from the seller before taking the damage.
            Player.transform.position = seller.transform.position + new Vector3(3f, 0f, 0f);
            Run("damage player 60", "seconds 3");
            // After the 60-point hit, the one thrown potion must leave the player at 90 health and
            // the seller with no potions.
            Equal(90f, Player.PlayerStats.currentHealth);
            Equal(0, seller.CarriedPotions);
        }

        [Fact] // job 10
        public void TheRunnerTakesASeenChestToTheDwarfWhereItOpens()
        {
            Summon(GnomeKind.ChestRunner);
            int candies = Team.Candies;
            Run("chest CHEST_1 6 0 4", "player 6 0 8", "look 6 0 4", "seconds 2", "player 5 0 0");
            TreasureChest chest = Object.FindObjectsByType<TreasureChest>(FindObjectsSortMode.None).Single();
            bool rarityNamed = false; // the delivery notice names the chest's rarity
            // The |= runs before && on every poll, so the Comum notice only has to show at some
            // poll before the chest opens, not at the same poll.
            True(Until(() => (rarityNamed |= Shows("Comum")) && chest.isOpened, 90f));
            Contains("entregou o baú CHEST_1 ao anão", Log.ToString());
            True(Team.Candies > candies);
        }
    }
}
