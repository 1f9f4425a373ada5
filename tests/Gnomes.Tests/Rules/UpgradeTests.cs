using Gnomes.Net;
using Gnomes.Server;
using UnityEngine;
using Xunit;

namespace Gnomes.Tests.Rules
{
    /// <summary>The gnomes' upgrade tracks (UpgradeConfig) and the team's candies (TeamProgress).</summary>
    public class UpgradeTests : RulesTest
    {
        private static T Gnome<T>(int level) where T : GnomeWorker
        {
            var w = new GameObject(typeof(T).Name).AddComponent<T>();
            w.Level = level;
            return w;
        }

        [Fact]
        public void TracksApplyByKindUnlockOnceAndStopAtTierCapOrMax()
        {
            var collector = Gnome<GnomeBrain>(1);
            var seller = Gnome<SellerBrain>(99);
            var runner = Gnome<ChestRunnerBrain>(1);
            Assert.True(UpgradeConfig.Applies(GnomeKind.ChestRunner, UpgradeTrack.Speed));
            Assert.False(UpgradeConfig.Applies(GnomeKind.ChestRunner, UpgradeTrack.Stack));
            Assert.True(UpgradeConfig.Applies(GnomeKind.Seller, UpgradeTrack.Slots));
            Assert.False(UpgradeConfig.Applies(GnomeKind.Collector, UpgradeTrack.ChestCapacity));
            Assert.False(UpgradeConfig.Applies(GnomeKind.Collector, UpgradeTrack.ForgeMultiplier));
            Assert.True(UpgradeConfig.Applies(GnomeKind.Collector, UpgradeTrack.DoubleCollect));
            Assert.False(UpgradeConfig.Applies(GnomeKind.Seller, UpgradeTrack.DoubleCollect));

            // A track of another kind is finished and costs nothing.
            Assert.True(UpgradeConfig.IsMax(runner, UpgradeTrack.Stack));
            Assert.Equal(-1, UpgradeConfig.NextCost(runner, UpgradeTrack.Stack));
            Assert.Equal(-1, UpgradeConfig.UnlockCostFor(runner, UpgradeTrack.Stack));

            // Locked: an unlock price, and never max by level alone.
            Assert.Equal(UpgradeConfig.UnlockCostValue, UpgradeConfig.UnlockCostFor(collector, UpgradeTrack.Speed));
            Assert.Equal(UpgradeConfig.ForgeMultUnlockCostValue, UpgradeConfig.UnlockCostFor(seller, UpgradeTrack.ForgeMultiplier));
            collector.StackLevel = 25;
            Assert.False(UpgradeConfig.IsMax(collector, UpgradeTrack.Stack));
            UpgradeConfig.Unlock(collector, UpgradeTrack.Stack);
            Assert.True(UpgradeConfig.IsMax(collector, UpgradeTrack.Stack));
            Assert.Equal(-1, UpgradeConfig.UnlockCostFor(collector, UpgradeTrack.Stack));
            Assert.Equal(-1, UpgradeConfig.NextCost(collector, UpgradeTrack.Stack));

            // The gnome's rarity tier caps each track: 5 speed levels a tier, 1 slot level a tier.
            collector.SpeedLevel = 5;
            Assert.Equal(40, UpgradeConfig.NextCost(collector, UpgradeTrack.Speed));
            Assert.True(UpgradeConfig.AtTierCap(collector, UpgradeTrack.Speed));
            collector.Level = 21;
            Assert.False(UpgradeConfig.AtTierCap(collector, UpgradeTrack.Speed));
            Assert.Equal(10, UpgradeConfig.TierCap(UpgradeTrack.Speed, 21));
            Assert.Equal(25, UpgradeConfig.TierCap(UpgradeTrack.Speed, 99));
            Assert.Equal(1, UpgradeConfig.TierCap(UpgradeTrack.Slots, 1));

            // Work speed that already reached its cap ends the track early, locked or not.
            seller.SpeedLevel = 16;
            Assert.Equal(185, UpgradeConfig.NextCost(seller, UpgradeTrack.Speed));
            seller.SpeedLevel = 17;
            Assert.True(UpgradeConfig.IsMax(seller, UpgradeTrack.Speed));
            Assert.Equal(-1, UpgradeConfig.UnlockCostFor(seller, UpgradeTrack.Speed));

            // Platinum selling opens with the selling-speed track finished, once.
            UpgradeConfig.Unlock(seller, UpgradeTrack.SellSpeed);
            seller.SellSpeedLevel = 24;
            Assert.False(UpgradeConfig.CanPlatinum(seller));
            UpgradeConfig.Apply(seller, UpgradeTrack.SellSpeed);
            Assert.True(UpgradeConfig.CanPlatinum(seller));
            seller.SellPlatinum = true;
            Assert.False(UpgradeConfig.CanPlatinum(seller));
            Assert.False(UpgradeConfig.CanPlatinum(collector));

            // Every track of the kind done (the others count as done).
            Assert.False(UpgradeConfig.AllTracksComplete(runner));
            runner.UnlockedTracks = 0x7F;
            runner.SpeedLevel = 25;
            runner.ChestCapacityLevel = 5;
            Assert.True(UpgradeConfig.AllTracksComplete(runner));
            Assert.Null(UpgradeConfig.MissingTracksText(runner));
            Assert.Equal("Velocidade (trancada), Pilha (trancada), Espaços extras (trancada), Chance de dobrar (trancada)",
                         UpgradeConfig.MissingTracksText(Gnome<GnomeBrain>(1)));
        }

        [Fact]
        public void CostsAndEffectsFollowTheirCurvesAndCaps()
        {
            Assert.Equal(20, UpgradeConfig.Cost(20, 0));
            Assert.Equal(30, UpgradeConfig.Cost(20, 3));
            Assert.Equal(0, UpgradeConfig.Cost(-20, 3));
            Assert.Equal(395, UpgradeConfig.StashStackCost(2));
            Assert.Equal(-1, UpgradeConfig.StashStackCost(UpgradeConfig.StashStackMaxLevel));
            Assert.Equal(Plugin.StashStackSize, UpgradeConfig.StashStackSizeAt(0));
            Assert.Equal(199, UpgradeConfig.StashStackSizeAt(1));
            Assert.Equal(999, UpgradeConfig.StashStackSizeAt(40));

            Assert.Equal(15, TeamProgress.RoundTo5(12.5));
            Assert.Equal(5, TeamProgress.RoundTo5(7));
            Assert.Equal(10, TeamProgress.RoundTo5(8));
            Assert.Equal(5, TeamProgress.RoundTo5(0.4));
            Assert.Equal(0, TeamProgress.RoundTo5(double.NaN));
            Assert.Equal(1073741820, TeamProgress.RoundTo5(1e12));

            Assert.Equal(1.8f, UpgradeConfig.SpeedUpgradeMultiplier(10), 4);
            Assert.Equal(2.7f, UpgradeConfig.WorkSpeed(1.5f, 10), 4);
            Assert.Equal(3f, UpgradeConfig.WorkSpeed(2f, 10), 4);
            Assert.Equal(0.1f, UpgradeConfig.WorkSpeed(0f, 0), 4);
            Assert.Equal(2.8f, UpgradeConfig.StackMultiplierFor(10), 4);
            Assert.Equal(4f, UpgradeConfig.StackMultiplierFor(99), 4);
            Assert.Equal(10, UpgradeConfig.ExtraSlotsFor(9));
            Assert.Equal(116, UpgradeConfig.ForgeMultiplierHundredths(7));
            Assert.Equal(420, UpgradeConfig.ForgeMultiplierHundredths(99));
            Assert.Equal(0.5f, UpgradeConfig.DoubleChanceFor(25), 4);
            Assert.Equal(5f, UpgradeConfig.SellSpeedMultiplier(30), 4);
            Assert.Equal(1, UpgradeConfig.ChestCapacityFor(-1));
            Assert.Equal(6, UpgradeConfig.ChestCapacityFor(9));
        }

        [Fact]
        public void CandiesComeFromWavesChestsAndNewForgeLevels()
        {
            StartHost();
            var helper = new GameObject("Helper").AddComponent<NetworkHelper>();
            helper.syncEnemiesKilled = 5;
            var team = new TeamProgress();
            team.Reset();
            Assert.Equal(0, team.Candies);

            // The first Forge level read is only a reference; later rises pay each new level.
            Assert.Equal(0, team.TrackForgeLevel(3));
            Assert.Equal(3, team.TrackForgeLevel(6));
            Assert.Equal(15, team.Candies);
            Assert.Contains("+15 doces (Forja níveis 4 a 6), total 15", Log.ToString());
            Assert.Equal(0, team.TrackForgeLevel(6));
            Assert.Equal(0, team.TrackForgeLevel(2));
            Assert.Equal(1, team.TrackForgeLevel(3));
            Assert.Equal(20, team.Candies);
            Assert.Equal(0, TeamProgress.ForgeLevelCandies(0));
            Assert.Equal(10, TeamProgress.ForgeLevelCandies(19));
            Assert.Equal(30, TeamProgress.ForgeLevelCandies(80));

            team.OnWaveCompleted(5);
            Assert.Equal(20 + Plugin.CandyPerWaveBase + 5 * Plugin.CandyPerWave, team.Candies);
            team.Candies = 0;
            team.OnWaveCompleted(-2);
            Assert.Equal(Plugin.CandyPerWaveBase, team.Candies);
            for (int i = 0; i < 20; i++)
            {
                team.Candies = 0;
                team.OnWeaponChestOpened(Rarity.Epic);
                Assert.InRange(team.Candies, 15, 20);
            }
            team.Candies = 10;
            team.AddCandies(0, "x", "x");
            Assert.False(team.TrySpendCandies(-1));
            Assert.False(team.TrySpendCandies(11));
            Assert.True(team.TrySpendCandies(10));
            Assert.Equal(0, team.Candies);

            // Kills count from the reset; a counter that drops moves the reference only.
            helper.syncEnemiesKilled = 9;
            team.TrackKills();
            Assert.Equal(4, team.KillPoints);
            helper.syncEnemiesKilled = 2;
            team.TrackKills();
            helper.syncEnemiesKilled = 3;
            team.TrackKills();
            Assert.Equal(5, team.KillPoints);

            Assert.Equal(150, TeamProgress.BuyCost(GnomeKind.Seller));
            new GameObject("Difficulty").AddComponent<DifficultyManager>().DifficultyLevel = 7;
            Assert.Equal(300, TeamProgress.BuyCost(GnomeKind.ChestRunner));
            Assert.Equal(80, TeamProgress.WeaponCandies(Rarity.Mythical));
        }
    }
}
