/*
 * Calls NavPolicy's decision functions directly with hand-built Facts and plain numbers, and
 * checks the returned enum or bool. No scene, host or item catalogue is involved, so this class
 * does not derive from RulesTest.
 */
using Gnomes.Server;
using Xunit;
using static Xunit.Assert;
using static Gnomes.Server.NavPolicy;

namespace Gnomes.Tests.Rules
{
    /// <summary>The gnomes' movement rules (NavPolicy): when a dig may start, reach gates, clusters, approaches.</summary>
    public class NavPolicyTests
    {
        [Fact]
        public void DigsStartOnlyInTheirSituationAndClustersAndApproachesEndInTime()
        {
            // Each Facts sets exactly one flag, so every CanStartDig case tests a single
            // situation.
            Facts free = new Facts { Free = true }, home = new Facts { GoingHome = true }, walking = new Facts { Walking = true };
            True(CanStartDig(DigKind.Pocket, free));
            False(CanStartDig(DigKind.Reach, walking));
            True(CanStartDig(DigKind.Trapped, home));
            False(CanStartDig(DigKind.Escape, walking));
            False(CanStartDig(DigKind.Wall, free));
            True(CanStartDig(DigKind.Wall, walking));
            // Both flags are false here and a zero budget is still the reported refusal, so the
            // budget outranks the unknown-target and unknown-stand cases.
            Equal(ReachRefusal.Budget, ReachGate(false, false, 0));
            Equal(ReachRefusal.TargetUnknown, ReachGate(false, true, 5));
            Equal(ReachRefusal.StandUnknown, ReachGate(true, false, 5));
            Equal(ReachRefusal.None, ReachGate(true, true, 1));
            // A negative first argument gives zero blocks rather than a negative plan.
            Equal(0, ReachPlanBlocks(-4, 8));
            Equal(ClusterPickup.Clear, AfterPickup(true, true, 1, 0, 3));
            Equal(ClusterPickup.Remember, AfterPickup(false, true, 2, 3, 3));
            Equal(ClusterPickup.End, AfterPickup(true, false, 0, 0, 3));
            // With 10 and 2 as the other values, 11.9 holds and 12 ends, so the boundary lies
            // between the two and 12 already ends the cluster.
            Equal(ClusterStep.Hold, ClusterNext(false, true, 10f, 11.9f, 2f));
            Equal(ClusterStep.End, ClusterNext(false, true, 10f, 12f, 2f));
            // Values equal to their limits count as arrived, while the smaller pair 0.1 and 0.9
            // does not.
            True(ApproachArrived(false, 0.3f, 1f, 0.3f, 1f));
            False(ApproachArrived(false, 0.1f, 0.9f, 0.3f, 1f));
            Equal(ApproachStage.Nudging, NextStage(ApproachStage.First, true));
            Equal(ApproachStage.Failed, NextStage(ApproachStage.Second, true));
        }
    }
}
