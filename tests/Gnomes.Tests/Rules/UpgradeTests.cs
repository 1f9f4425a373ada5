/*
 * Tests UpgradeConfig's per-track rules on gnome workers built at chosen levels, and
 * TeamProgress's candy accounting. The first test follows a track's lifecycle: whether it applies
 * to a kind, the one-time unlock price, the caps from the gnome's tier, and the end of the track.
 * The second feeds TeamProgress Forge levels, waves, chests, spending and kill counters, and
 * checks totals and rounding.
 */
using Gnomes.Net;
using Gnomes.Server;
using UnityEngine;
using Xunit;
using static Xunit.Assert;
using U = Gnomes.Server.UpgradeConfig;
using T = Gnomes.Server.UpgradeTrack;

namespace Gnomes.Tests.Rules
{
    /// <summary>The gnomes' upgrade tracks (UpgradeConfig) and the team's candies (TeamProgress).</summary>
    public class UpgradeTests : RulesTest
    {
        private static W Gnome<W>(int level) where W : GnomeWorker
        {
            var w = New<W>();
            // Level is set directly; the tier caps tested below depend on it.
            w.Level = level;
            return w;
        }

        [Fact]
        public void TracksApplyByKindUnlockOnceAndStopAtTierCapOrMax()
        {
            var collector = Gnome<GnomeBrain>(1);
            var seller = Gnome<SellerBrain>(99);
            var runner = Gnome<ChestRunnerBrain>(1);
            False(U.Applies(GnomeKind.ChestRunner, T.Stack));
            True(U.Applies(GnomeKind.Seller, T.Slots));
            False(U.Applies(GnomeKind.Collector, T.ChestCapacity));
            False(U.Applies(GnomeKind.Collector, T.ForgeMultiplier));
            // Another kind's track is finished and costs nothing.
            True(U.IsMax(runner, T.Stack));
            // -1 for both the next cost and the unlock cost marks a track with nothing left to
            // buy.
            Equal((-1, -1), (U.NextCost(runner, T.Stack), U.UnlockCostFor(runner, T.Stack)));

            // Locked: an unlock price once, and never finished by its level alone.
            Equal(U.UnlockCostValue, U.UnlockCostFor(collector, T.Speed));
            Equal(395, U.StashStackCost(2));
            Equal(-1, U.StashStackCost(U.StashStackMaxLevel));
            Equal(3f, U.WorkSpeed(2f, 10), 4);
            Equal(420, U.ForgeMultiplierHundredths(99));
            Equal(U.ForgeMultUnlockCostValue, U.UnlockCostFor(seller, T.ForgeMultiplier));
            // Level 25 alone does not finish a locked track; after Unlock the same level counts as
            // max.
            collector.StackLevel = 25;
            False(U.IsMax(collector, T.Stack));
            U.Unlock(collector, T.Stack);
            True(U.IsMax(collector, T.Stack));
            Equal((-1, -1), (U.NextCost(collector, T.Stack), U.UnlockCostFor(collector, T.Stack)));

            // The gnome's rarity tier caps each track.
            collector.SpeedLevel = 5;
            // At Level 1, Speed level 5 is at the tier cap. Level 21 lifts that cap.
            Equal(40, U.NextCost(collector, T.Speed));
            True(U.AtTierCap(collector, T.Speed));
            collector.Level = 21;
            False(U.AtTierCap(collector, T.Speed));
            Equal(25, U.TierCap(T.Speed, 99));
            Equal(1, U.TierCap(T.Slots, 1));

            // Work speed already at its cap ends the track early.
            seller.SpeedLevel = 16;
            // At Speed level 16 there is still a price; at 17 the work speed has reached its cap,
            // so the track is finished and has no unlock price either.
            Equal(185, U.NextCost(seller, T.Speed));
            seller.SpeedLevel = 17;
            True(U.IsMax(seller, T.Speed));
            Equal(-1, U.UnlockCostFor(seller, T.Speed));

            // Platinum selling opens once the selling-speed track is done, and only once.
            U.Unlock(seller, T.SellSpeed);
            seller.SellSpeedLevel = 24;
            False(U.CanPlatinum(seller));
            // Apply moves SellSpeed past 24 to its end, which opens platinum selling.
            U.Apply(seller, T.SellSpeed);
            True(U.CanPlatinum(seller));
            // Once SellPlatinum is set it is no longer offered.
            seller.SellPlatinum = true;
            False(U.CanPlatinum(seller));

            False(U.AllTracksComplete(runner));
            // The 0x7F mask, together with Speed and ChestCapacity at their last levels, completes
            // every track.
            runner.UnlockedTracks = 0x7F;
            runner.SpeedLevel = 25;
            runner.ChestCapacityLevel = 5;
            True(U.AllTracksComplete(runner));
        }

        [Fact]
        public void CandiesComeFromWavesChestsAndNewForgeLevels()
        {
            StartHost();
            var helper = New<NetworkHelper>();
            helper.syncEnemiesKilled = 5;
            var team = new TeamProgress();
            team.Reset();
            // The first Forge level read is only a reference; later rises pay each new level.
            Equal(0, team.TrackForgeLevel(3));
            Equal(3, team.TrackForgeLevel(6));
            Contains("+15 doces (Forja níveis 4 a 6), total 15", Log.ToString());
            Equal(0, team.TrackForgeLevel(6));
            Equal(0, team.TrackForgeLevel(2));
            Equal(1, team.TrackForgeLevel(3));
            Equal(20, team.Candies);
            Equal(30, TeamProgress.ForgeLevelCandies(80));
            // 12.5 rounds up to 15, and 0.4 gives 5 rather than 0.
            Equal(15, TeamProgress.RoundTo5(12.5));
            Equal(5, TeamProgress.RoundTo5(0.4));

            team.OnWaveCompleted(5);
            // Completing wave 5 adds the base plus 5 times the per-wave amount.
            Equal(20 + Plugin.CandyPerWaveBase + 5 * Plugin.CandyPerWave, team.Candies);
            // Over 20 random draws, an Epic chest always gives between 15 and 20 candies.
            for (int i = 0; i < 20; i++)
            {
                team.Candies = 0;
                team.OnWeaponChestOpened(Rarity.Epic);
                InRange(team.Candies, 15, 20);
            }
            team.Candies = 10;
            // A negative amount or more than is held is refused; spending exactly what is held
            // leaves 0.
            False(team.TrySpendCandies(-1));
            False(team.TrySpendCandies(11));
            True(team.TrySpendCandies(10));
            Equal(0, team.Candies);

            // Kills count from the reset; a counter that drops moves the reference only.
            foreach (int counter in new[] { 9, 2, 3 })
            {
                helper.syncEnemiesKilled = counter;
                team.TrackKills();
            }
            Equal(5, team.KillPoints);

            Equal(150, TeamProgress.BuyCost(GnomeKind.Seller));
            New<DifficultyManager>().DifficultyLevel = 7;
            Equal(300, TeamProgress.BuyCost(GnomeKind.ChestRunner));
        }
    }
}
