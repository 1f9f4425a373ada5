/*
 * Follows the plug-in across a level's life. It checks what loading leaves behind (Harmony
 * patches, a Mirror writer, window components) and the objects a level places around the fairy. It
 * also covers a boss's hat drop and pickup, the summon that spends the hat, the rewards at a
 * wave's end, and what unloading writes and removes. Two tests run "quit" and read its returned
 * text, which reports leftover networked objects and patch counts.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gnomes.Net;
using Gnomes.Server;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Xunit.Assert;

namespace Gnomes.Tests.Jobs
{
    /// <summary>The plug-in over a level's life: load, level start, hats, summons, wave ends, unload.</summary>
    public class LevelJobTests : JobTest
    {
        /// <summary>
        /// Counts the patched methods that list the plug-in's Harmony id among their owners;
        /// loading expects 23, and unloading reports 23 before and 0 after.
        /// </summary>
        private static int Patched() =>
            Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("tordania.stonewards.gnomes"));

        [Fact] // job 1
        public void LoadingPatchesTheGameAndAddsTheWindows()
        {
            Contains("Gnomes: filtros — ", Log.ToString());
            Contains("Gnomes v0.7.0 carregado", Log.ToString());
            Equal(23, Patched());
            NotNull(Mirror.Writer<GnomeStateMsg>.write);
            NotNull(S.Plugin.GetComponent<UI.ShopWindow>());
            NotNull(S.Plugin.GetComponent<World.GnomeDigFx>());
        }

        [Fact] // job 2
        public void ALevelGetsTheFairyStashAndSleepingCollectorAndLosesThemAtItsEnd()
        {
            Contains("handlers do servidor registrados", Log.ToString());
            Vector3 fairy = Director.Fairy.transform.position;
            // The stash must stand within 4 units of the fairy, and the still-locked collector
            // within 5.
            True(Vector3.Distance(fairy, Director.Stash.transform.position) < 4f);
            False(Director.Collector.Unlocked);
            True(Vector3.Distance(fairy, Director.Collector.transform.position) < 5f);
            Contains("networked objects of the plug-in left: 0", Run("quit"));
        }

        [Fact] // job 3
        public void ABossDropsAHatThatThePlayerPicksUp()
        {
            Run("enemy OGRE 20 0 0 boss", "kill all", "frames 90");
            NotNull(Named<Mirror.NetworkIdentity>("Gnomes_Hat_Collector"));
            Run("player 20 0 2.5", "look 20 0.3 0", "key E");
            True(GnomeHats.IsOwned(GnomeKind.Collector));
            Contains("Tarsda com o time", Log.ToString());
            // After the pickup, the hat's networked object must be gone.
            Null(Named<Mirror.NetworkIdentity>("Gnomes_Hat_Collector"));
        }

        [Fact] // job 4
        public void GivingTheHatAtTheFairyWakesTheCollector()
        {
            Hats(GnomeKind.Collector);
            // The 200 added candies cover the hat's summon, which the test expects to cost 150.
            Team.AddCandies(200, "teste", "test", false);
            int candies = Team.Candies;
            var summons = new List<GnomeSummonMsg>();
            // Summon messages are collected from here on; Single later demands that exactly one
            // arrived, and for the collector.
            GnomeNet.OnGnomeSummon += summons.Add;
            Run("player 1 0 -5", "look 1 2 -10", "key E", "click Tarsda", "frames 10", "click Entregar o chapéu", "frames 70");
            True(Director.Collector.Unlocked);
            Equal(candies - 150, Team.Candies);
            Contains("Tarsda invocado", Log.ToString());
            Equal(GnomeKind.Collector, Single(summons).Kind);
        }

        [Fact] // job 22
        public void AWaveEndGivesCandiesAndXpToEveryGnome()
        {
            // Here All is the member listing every gnome kind, while All with a lambda below is
            // Assert.All from the static using.
            Summon(All);
            int candies = Team.Candies;
            Run("wave");
            // The expected pay is CandyPerWaveBase plus CandyPerWave for each wave index; at index
            // 0, only the base is paid.
            Equal(candies + Plugin.CandyPerWaveBase + Plugin.CandyPerWave * S.Level.Enemies.CurrentWaveIndex, Team.Candies);
            // 50 XP lift a gnome of level 1 (35 XP) to level 2.
            All(Director.Workers, w => Equal((2, 15), (w.Level, w.Xp)));
        }

        [Fact] // job 27
        public void UnloadingWritesPendingFiltersAndRemovesThePatches()
        {
            Player.transform.position = NearFairy;
            GnomeNet.SendToServer(new GnomeFilterMsg { Field = FilterField.CollectorCategory, Selected = false, Category = (byte)CollectorCategory.Wood });
            S.Frames(1);
            // One frame after the change, the filter file still does not exist; it is expected to
            // appear on unload, as the quit check shows.
            False(File.Exists(FilterFile));
            Contains("23 before, 0 after", Run("quit"));
            Contains("CollectorExcludedCategories=WOOD", File.ReadAllText(FilterFile));
        }
    }
}
