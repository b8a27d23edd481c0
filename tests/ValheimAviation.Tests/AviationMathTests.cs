/*
 * Checks AviationMath's pure helpers directly, with no host session, so these tests sit outside
 * the Boot collection. They cover the dismount hold, the engine start and stop rules, fuel burn
 * and level labels, impact damage, and the hammer repair decision.
 */
using ValheimAviation;
using Xunit;
using static ValheimAviation.AviationMath;

namespace ValheimAviation.Tests
{
    public class AviationMathTests
    {
        [Fact]
        public void DismountHoldFiresOnceAndResetsWhenReleasedOrBlocked()
        {
            // With these inputs the hold fires and its timer returns to 0; releasing or blocking
            // instead gives (0, false) without firing.
            var (timer, fired) = UpdateDismountHold(true, false, 0.9f, 0.2f, 1f);
            Assert.True(fired);
            Assert.Equal(0f, timer);
            Assert.Equal((0f, false), UpdateDismountHold(false, false, 0.5f, 0.2f, 1f));
            Assert.Equal((0f, false), UpdateDismountHold(true, true, 0.5f, 0.2f, 1f));
        }

        [Fact]
        public void EngineStartsOnlyWhenStoppedAndDry()
        {
            Assert.True(CanStartEngine(EngineLifecycleState.Stopped, false));
            // A true second argument prevents a start even from Stopped; an engine in Starting
            // cannot be stopped.
            Assert.False(CanStartEngine(EngineLifecycleState.Stopped, true));
            Assert.False(CanStopEngine(EngineLifecycleState.Starting));
            Assert.False(InteractionAccepted(true, 10, 0, 0.5));
            Assert.False(InteractionAccepted(false, 10.2, 10, 0.5));
        }

        [Fact]
        public void FuelBurnFollowsTheIdleKnee()
        {
            Assert.Equal(0f, FuelBurnUnitsPerSecond(EngineLifecycleState.Stopping, 1f, 0.12f, 1f, 10f));
            Assert.Equal(5.5f / 60f, FuelBurnUnitsPerSecond(EngineLifecycleState.Running, 0.56f, 0.12f, 1f, 10f), 4);
            // A zero capacity labels any amount Empty; 75 of 100 is Three-quarter, and 1 of 100 is
            // Low.
            Assert.Equal("Empty", FuelLevelLabel(5f, 0f));
            Assert.Equal("Three-quarter", FuelLevelLabel(75f, 100f));
            Assert.Equal("Low", FuelLevelLabel(1f, 100f));
        }

        [Fact]
        public void ImpactsChargeOnlyTheNewExcess()
        {
            // A NaN input yields no damage rather than NaN.
            Assert.Equal(0f, ImpactDamage(float.NaN, 5f, 2f));
            Assert.Equal(4f, IncrementalImpactDamage(10f, 8f, 5f, 2f));
            // The first case charges 4; in the second, 7 is under 8, and nothing is charged.
            Assert.Equal(0f, IncrementalImpactDamage(7f, 8f, 5f, 2f));
        }

        [Fact]
        public void HammerRepairDecisionPutsDestroyedFirst()
        {
            // With the first flag false, a true second flag gives Destroyed and a false one gives
            // DamageDisabled, so the destroyed check comes first.
            Assert.Equal(HammerRepairDecision.Destroyed, DecideHammerRepair(false, true, 50f, 100f));
            Assert.Equal(HammerRepairDecision.DamageDisabled, DecideHammerRepair(false, false, 50f, 100f));
            Assert.Equal(HammerRepairDecision.AlreadyFull, DecideHammerRepair(true, false, 100f, 100f));
            Assert.Equal(HammerRepairDecision.Repair, DecideHammerRepair(true, false, 50f, 100f));
        }
    }
}
