/*
 * Checks the aircraft's engine and hub decision functions in AviationMath as pure table-driven
 * logic with no game running. The tests cover the start, stop and toggle requests, the reach and
 * state rules for starting at the hub, and the eased movement of the ignition lever.
 */
using ValheimAviation;
using Xunit;
using static ValheimAviation.AviationMath;

namespace ValheimAviation.Tests
{
    public class EngineRequestTests
    {
        [Fact]
        public void EachRequestResolvesToOneActionOrNamesItsRefusal()
        {
            // Short aliases keep the case table readable.
            const EngineRequestIntent T = EngineRequestIntent.Toggle, Start = EngineRequestIntent.StartOnly, Stop = EngineRequestIntent.StopOnly;
            // Each row is an intent, the lifecycle state, the drowned flag, the propeller rpm, the
            // expected action and the expected refusal. At 30 rpm a start is allowed, but at 30.5
            // StartOnly names PropellerStillTurning while Toggle just does nothing. Drowned blocks
            // a start without naming a refusal, but never blocks a stop. While Starting, only a
            // stop acts, by cancelling the start. While Stopping, requests are ignored.
            var cases = new (EngineRequestIntent intent, EngineLifecycleState state, bool drowned, double rpm, EngineRequestAction action, EngineRequestRefusal refusal)[]
            {
                (T, EngineLifecycleState.Stopped, false, 0, EngineRequestAction.Start, EngineRequestRefusal.None),
                (Start, EngineLifecycleState.Stopped, false, 30, EngineRequestAction.Start, EngineRequestRefusal.None),
                (Start, EngineLifecycleState.Stopped, false, 30.5, EngineRequestAction.None, EngineRequestRefusal.PropellerStillTurning),
                (T, EngineLifecycleState.Stopped, false, 30.5, EngineRequestAction.None, EngineRequestRefusal.None),
                (Start, EngineLifecycleState.Stopped, true, 0, EngineRequestAction.None, EngineRequestRefusal.None),
                (Stop, EngineLifecycleState.Stopped, false, 0, EngineRequestAction.None, EngineRequestRefusal.AlreadyStopped),
                (T, EngineLifecycleState.Running, false, 200, EngineRequestAction.Stop, EngineRequestRefusal.None),
                (Stop, EngineLifecycleState.Running, true, 200, EngineRequestAction.Stop, EngineRequestRefusal.None),
                (Start, EngineLifecycleState.Running, false, 200, EngineRequestAction.None, EngineRequestRefusal.AlreadyRunning),
                (Stop, EngineLifecycleState.Starting, false, 0, EngineRequestAction.CancelStart, EngineRequestRefusal.None),
                (T, EngineLifecycleState.Starting, false, 0, EngineRequestAction.None, EngineRequestRefusal.None),
                (Start, EngineLifecycleState.Starting, false, 0, EngineRequestAction.None, EngineRequestRefusal.None),
                (Stop, EngineLifecycleState.Stopping, false, 0, EngineRequestAction.None, EngineRequestRefusal.None),
            };
            foreach (var c in cases)
            {
                EngineRequestAction action = DecideEngineRequest(c.intent, c.state, c.drowned, c.rpm, out EngineRequestRefusal refusal);
                // The action and the refusal are compared together as one tuple, and the message
                // names the failing row.
                Assert.True((c.action, c.refusal) == (action, refusal), $"{c} gave {action}/{refusal}");
            }
        }

        [Fact]
        public void TheHubIsStartedStandingAliveAndWithinReach()
        {
            // Reach includes exactly 3 m, and 3.01 m is too far. Either flag set means NotAllowed,
            // even at close range.
            Assert.Equal(HubAccess.Ok, HubStartAccess(false, false, 3f));
            Assert.Equal(HubAccess.TooFar, HubStartAccess(false, false, 3.01f));
            Assert.Equal(HubAccess.NotAllowed, HubStartAccess(true, false, 0.5f));
            Assert.Equal(HubAccess.NotAllowed, HubStartAccess(false, true, 0.5f));
        }

        [Fact]
        public void TheIgnitionLeverEasesToItsTargetWithoutOvershoot()
        {
            Assert.Equal((1d, 0d), (IgnitionLeverTarget01(true), IgnitionLeverTarget01(false)));
            // The lever moves dt / duration of the way per step: 0.1 / 0.2 = 0.5 from 0 toward 1.
            Assert.Equal(0.5, StepLever01(0, 1, 0.1, 0.2), 12);
            // 0.05 / 0.2 = 0.25, so the lever goes from 1 down to 0.75.
            Assert.Equal(0.75, StepLever01(1, 0, 0.05, 0.2), 12);
            // 0.9 + 0.5 would pass 1, so the result is held at the target.
            Assert.Equal(1d, StepLever01(0.9, 1, 0.1, 0.2));
            // A negative dt leaves the lever where it is.
            Assert.Equal(0.4, StepLever01(0.4, 1, -1, 0.2));
            // A zero duration jumps straight to the target.
            Assert.Equal(1d, StepLever01(0.4, 1, 0.01, 0));
            // Smoothstep is 3t² − 2t³, clamped to [0, 1]: at 0.25 that is 0.1875 − 0.03125 =
            // 0.15625.
            Assert.Equal((0d, 1d, 0.5, 0.15625), (SmoothStep01(-1), SmoothStep01(2), SmoothStep01(0.5), SmoothStep01(0.25)));
        }
    }
}
