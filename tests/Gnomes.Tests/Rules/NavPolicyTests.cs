using Gnomes.Server;
using Xunit;
using static Gnomes.Server.NavPolicy;

namespace Gnomes.Tests.Rules
{
    /// <summary>The gnomes' movement rules (NavPolicy): when a dig may start, reach gates, pickup XP, clusters, approaches.</summary>
    public class NavPolicyTests
    {
        [Theory]
        [InlineData((int)DigKind.Pocket, true, false, false, true)]
        [InlineData((int)DigKind.Reach, false, true, true, false)]
        [InlineData((int)DigKind.Trapped, false, true, false, true)]
        [InlineData((int)DigKind.Escape, false, false, true, false)]
        [InlineData((int)DigKind.Wall, true, false, false, false)]
        [InlineData((int)DigKind.Wall, false, false, true, true)]
        public void DigsStartOnlyInTheirOwnSituation(int kind, bool free, bool goingHome, bool walking, bool starts)
            => Assert.Equal(starts, CanStartDig((DigKind)kind, new Facts { Free = free, GoingHome = goingHome, Walking = walking }));

        [Fact]
        public void ReachDigsNeedBudgetThenAKnownTargetThenAKnownStand()
        {
            Assert.Equal(ReachRefusal.Budget, ReachGate(false, false, 0));
            Assert.Equal(ReachRefusal.TargetUnknown, ReachGate(false, true, 5));
            Assert.Equal(ReachRefusal.StandUnknown, ReachGate(true, false, 5));
            Assert.Equal(ReachRefusal.None, ReachGate(true, true, 1));
            Assert.Null(ReachRefusalText(ReachRefusal.None));
            Assert.Contains("orçamento", ReachRefusalText(ReachRefusal.Budget));
            Assert.Equal(3, ReachPlanBlocks(3, 8));
            Assert.Equal(8, ReachPlanBlocks(30, 8));
            Assert.Equal(0, ReachPlanBlocks(-4, 8));
        }

        [Fact]
        public void PickupXpCountsWeaponsInPointsAndOresInTenths()
        {
            int[] weapon = { 2, 3, -5 }, ore = { 12, 20 };
            Assert.Equal(30, PickupXpTenths(true, true, 1, weapon, ore));
            Assert.Equal(0, PickupXpTenths(true, false, 2, weapon, ore));
            Assert.Equal(20, PickupXpTenths(false, true, 9, weapon, ore));
            Assert.Equal(12, PickupXpTenths(false, true, -1, weapon, ore));
            Assert.Equal(0, PickupXpTenths(false, false, 1, weapon, ore));
            Assert.Equal(0, PickupXpTenths(false, true, 1, weapon, null));
            Assert.Equal(3, XpUnits(5, 2));
            Assert.Equal(5, XpUnits(5, -2));
            Assert.Equal(0, XpUnits(2, 5));
        }

        [Fact]
        public void ClustersContinueWhileEnoughIsLeftAndHoldsExpire()
        {
            Assert.True(ClusterStarts(3, 3));
            Assert.False(ClusterStarts(2, 3));
            Assert.Equal(ClusterPickup.Clear, AfterPickup(true, true, 1, 0, 3));
            Assert.Equal(ClusterPickup.Remember, AfterPickup(false, true, 2, 3, 3));
            Assert.Equal(ClusterPickup.Nothing, AfterPickup(false, false, 5, 2, 3));
            Assert.Equal(ClusterPickup.End, AfterPickup(true, false, 0, 0, 3));
            Assert.Equal(ClusterStep.Follow, ClusterNext(true, false, 0f, 99f, 2f));
            Assert.Equal(ClusterStep.End, ClusterNext(false, false, -1f, 0f, 2f));
            Assert.Equal(ClusterStep.Hold, ClusterNext(false, true, 10f, 11.9f, 2f));
            Assert.Equal(ClusterStep.End, ClusterNext(false, true, 10f, 12f, 2f));
            Assert.Equal(ClusterStep.Hold, ClusterNext(false, true, -1f, 1000f, 2f));
            Assert.True(MemoryActive(1f, 2f, 1));
            Assert.False(MemoryActive(2f, 2f, 1));
            Assert.False(MemoryActive(1f, 2f, 0));
        }

        [Fact]
        public void AnApproachArrivesOrNudgesOnceThenFails()
        {
            Assert.True(ApproachArrived(true, float.MaxValue, 0f, 0.3f, 1f));
            Assert.True(ApproachArrived(false, 0.3f, 1f, 0.3f, 1f));
            Assert.False(ApproachArrived(false, 0.31f, 5f, 0.3f, 1f));
            Assert.False(ApproachArrived(false, 0.1f, 0.9f, 0.3f, 1f));
            Assert.Equal(ApproachStage.Nudging, NextStage(ApproachStage.First, true));
            Assert.Equal(ApproachStage.Failed, NextStage(ApproachStage.First, false));
            Assert.Equal(ApproachStage.Second, NextStage(ApproachStage.Nudging, true));
            Assert.Equal(ApproachStage.Failed, NextStage(ApproachStage.Second, true));
        }
    }
}
