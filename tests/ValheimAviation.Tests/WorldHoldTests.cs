/*
 * Drives the unloaded-world hold through Step, with an injected clock instead of real time. The
 * first argument of Step is whether a pilot is aboard and the second is whether the area is
 * active. The hold freezes once when an unpiloted aircraft is outside the active area. It thaws
 * only after the area has stayed active for 1.5 s, and at once when a pilot is aboard.
 */
using ValheimAviation;
using Xunit;
using static ValheimAviation.AviationUnloadedWorldHold;

namespace ValheimAviation.Tests
{
    public class WorldHoldTests
    {
        [Fact]
        public void AnUnpilotedAircraftFreezesOnceOutsideTheAreaAndThawsAfterTheAreaStaysBack()
        {
            double now = 0;
            var hold = new AviationUnloadedWorldHold(() => now);
            // With a pilot aboard, or with the area active, nothing is frozen. Only the unpiloted,
            // inactive case gives Freeze, and repeating that case gives None, so the freeze is
            // issued once.
            Assert.Equal(HoldAction.None, hold.Step(true, false));
            Assert.Equal(HoldAction.None, hold.Step(false, true));
            Assert.Equal(HoldAction.Freeze, hold.Step(false, false));
            Assert.Equal(HoldAction.None, hold.Step(false, false));
            Assert.True(hold.Held);

            // The area comes back, flickers away (the wait starts over), then stays.
            Assert.Equal(HoldAction.None, hold.Step(false, true));
            // The area returned at time 0 but is gone again at 1.4. That clears the wait, which
            // restarts when the area returns at 2.0.
            now = 1.4;
            Assert.Equal(HoldAction.None, hold.Step(false, false));
            now = 2.0;
            Assert.Equal(HoldAction.None, hold.Step(false, true));
            // At 3.4 only 1.4 s have passed since 2.0. At 3.5 the full 1.5 s has passed, so the
            // thaw fires at the threshold itself.
            now = 3.4;
            Assert.Equal(HoldAction.None, hold.Step(false, true));
            now = 3.5;
            Assert.Equal(HoldAction.Thaw, hold.Step(false, true));
            Assert.False(hold.Held);
            Assert.Equal(HoldAction.None, hold.Step(false, true));

            // A pilot releases the hold at once.
            Assert.Equal(HoldAction.Freeze, hold.Step(false, false));
            // With a pilot aboard the hold is released on the very next step, without the 1.5 s
            // wait.
            Assert.Equal(HoldAction.Thaw, hold.Step(true, false));
            Assert.Equal(HoldAction.None, hold.Step(true, false));
        }
    }
}
