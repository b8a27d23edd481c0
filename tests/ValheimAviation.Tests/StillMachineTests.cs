/*
 * Exercises the still's state machine as plain logic with no game host. The first test takes one
 * batch from a refused or accepted mash insert, through heated advancing, to Ready. The second
 * covers dismantling a loaded still and rebuilding a still from saved values. In the rebuild,
 * out-of-range or missing values are clamped or reset to a consistent phase. Serial counts
 * accepted inserts on one instance, so each insert in the second test raises it by one.
 */
using ValheimAviation;
using Xunit;

namespace ValheimAviation.Tests
{
    public class StillMachineTests
    {
        [Fact]
        public void ABatchStartsOnlyOnAConsumedMashRunsOnlyHeatedAndNeedsItsFullDurationWhateverTheStepSize()
        {
            var still = new StillMachine();
            // A consume callback that returns false refuses the mash, and so does a null callback.
            // Either way the still stays Idle and the serial stays at 0.
            Assert.Equal(StillInsertOutcome.ConsumeFailed, still.TryInsert(StillItemKind.FermentedMash, () => false));
            Assert.Equal(StillInsertOutcome.ConsumeFailed, still.TryInsert(StillItemKind.FermentedMash, null));
            Assert.Equal((StillPhase.Idle, 0L), (still.Phase, still.Serial));
            // Only a successful consume starts a batch. It moves the still to Processing and
            // raises the serial from 0 to 1.
            Assert.Equal(StillInsertOutcome.Accepted, still.TryInsert(StillItemKind.FermentedMash, () => true));
            Assert.Equal((StillPhase.Processing, 1L), (still.Phase, still.Serial));

            // Unheated steps and NaN steps add nothing. A heated 50 s step adds only 1 s of
            // progress, leaving 179 of the 180 s batch, so a single step counts for at most one
            // second.
            Assert.False(still.Advance(50, false));
            Assert.False(still.Advance(double.NaN, true));
            Assert.False(still.Advance(50, true));
            Assert.Equal((1d, 179d), (still.ProgressSeconds, still.RemainingSeconds));
            int steps = 0;
            // From 1 s, steps of 0.1 s need (180 - 1) / 0.1 = 1790 calls. Advance returns true
            // only on the step that reaches Ready, which ends the loop exactly there.
            do steps++; while (!still.Advance(0.1, true));
            Assert.Equal(1790, steps);
            Assert.Equal((StillPhase.Ready, 180d, 1d, 0d), (still.Phase, still.ProgressSeconds, still.Fraction, still.RemainingSeconds));
            // Once Ready, further heated steps report no new completion.
            Assert.False(still.Advance(1, true));
        }

        [Fact]
        public void DismantlingReturnsTheLoadedMashOnceOnlyAndASaveRestoresThePhase()
        {
            var still = new StillMachine();
            still.TryInsert(StillItemKind.FermentedMash, () => true);
            // The first dismantle hands back the loaded mash and empties the still, so a second
            // dismantle returns Nothing.
            Assert.Equal(StillReturn.Mash, still.Dismantle());
            Assert.Equal(StillReturn.Nothing, still.Dismantle());
            still.TryInsert(StillItemKind.FermentedMash, () => true);
            Assert.Equal(StillReturn.Mash, still.Dismantle());

            // This is the third accepted insert on this instance, so the serial becomes 3; 0.75 s
            // is under the one-second step limit and counts in full.
            still.TryInsert(StillItemKind.FermentedMash, () => true);
            still.Advance(0.75, true);
            var saved = still.ToSaved();
            // The saved values come back as the types FromSaved expects: the phase as int, the
            // serial as long, and the progress passed as it is.
            StillMachine back = StillMachine.FromSaved(true, (int)saved[StillMachine.KeyPhase], saved[StillMachine.KeyProgress], (long)saved[StillMachine.KeySerial]);
            Assert.Equal((StillPhase.Processing, 0.75, 3L), (back.Phase, back.ProgressSeconds, back.Serial));

            // The first row without keys ignores every value and starts Idle at zero. With phase 2
            // (Ready), progress is forced to 180 and a negative serial becomes 0. The unknown
            // phase 7 falls back to Idle with no progress but keeps the serial. Processing at 180
            // s is promoted to Ready, and NaN or negative progress restarts at 0.
            var loads = new (bool hasKeys, int phase, double progress, long serial, StillPhase expected, double progressAfter, long serialAfter)[]
            {
                (false, 2, 0, 9, StillPhase.Idle, 0, 0),
                (true, 2, 5, -4, StillPhase.Ready, 180, 0),
                (true, 7, 50, 2, StillPhase.Idle, 0, 2),
                (true, 1, 180, 2, StillPhase.Ready, 180, 2),
                (true, 1, double.NaN, 2, StillPhase.Processing, 0, 2),
                (true, 1, -3, 2, StillPhase.Processing, 0, 2),
            };
            foreach (var c in loads)
            {
                StillMachine m = StillMachine.FromSaved(c.hasKeys, c.phase, c.progress, c.serial);
                // Tuples are compared with == so one row can fail with its own values as the
                // message, without hiding the others.
                Assert.True((c.expected, c.progressAfter, c.serialAfter) == (m.Phase, m.ProgressSeconds, m.Serial), c.ToString());
            }
        }
    }
}
