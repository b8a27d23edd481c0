using System.Collections.Generic;

namespace ValheimAviation
{
    internal static class AviationNoiseCallerContext
    {
        private static readonly Stack<BaseAI> Stack = new Stack<BaseAI>();

        /// <summary>
        /// The most recently pushed BaseAI, or null when nothing is pushed.
        /// </summary>
        public static BaseAI Current => Stack.Count > 0 ? Stack.Peek() : null;
        public static void Push(BaseAI ai) => Stack.Push(ai);
        public static void Pop()
        {
            // Popping an empty stack is a no-op, so an unmatched Pop does not throw.
            if (Stack.Count > 0) Stack.Pop();
        }
    }

    internal sealed class ParkedTiltReport
    {
        public bool IsSettled;
        public int EventNumber;
        public ParkedTiltKind Kind;
        public ParkedSample Baseline;
        public ParkedSample Now;
        public float DeltaRollDeg;
        public float DeltaPitchDeg;
        public float DeltaTiltDeg;
        public double LeadSeconds;
        public ParkedSample[] Earlier;
        public int SuppressedBefore;
    }

    // Passive parked-attitude reporter.
    // Samples each managed aircraft and reports deviations of >=10 deg of
    // roll/pitch/up-tilt from a baseline captured while the aircraft was
    // settled at rest. The host owns the sampling cadence and forwards dt
    // here; Feed returns a report to log when an event fires or the
    // aircraft settles again.
    internal sealed class AviationParkedTiltMonitor
    {
        internal const double SampleIntervalSeconds = 0.2;   // 5 Hz
        internal const double StableSeconds = 2.0;           // settle dwell
        internal const float StableLinearMps = 0.05f;        // ~0.18 km/h
        internal const float StableAngularRadPerSec = 0.05f;
        internal const float SteadyPoseDeg = 0.5f;           // pose held that long
        internal const float ThresholdDeg = 10f;             // report trigger
        internal const float DriftDeg = 2f;                  // onset backtrack
        internal const float RearmDeg = 5f;                  // event close
        internal const double MinReportIntervalSeconds = 60d; // per aircraft
        internal const int MaxReportsPerAircraft = 6;
        internal const int HistorySamples = 50;              // 10 s at 5 Hz
        internal const int GlobalReportBudget = 40;          // per session

        /// <summary>
        /// Shared by every monitor instance; it is cleared only through ResetGlobalBudget.
        /// </summary>
        private static int s_globalReports;
        internal static int GlobalReports => s_globalReports;
        internal static void ResetGlobalBudget() => s_globalReports = 0;

        private readonly ParkedSample[] _ring = new ParkedSample[HistorySamples];
        private int _count, _next;
        private double _sinceSample;
        private double _stableSince = -1d;
        private bool _hasBaseline, _hasPrev;
        private ParkedSample _baseline, _prev;
        private bool _inEvent, _eventReported;
        private double _lastReportTime = double.NegativeInfinity;
        private ParkedTiltReport _lastReported;
        private int _reports, _suppressed;

        internal bool HasBaseline => _hasBaseline;
        internal ParkedSample Baseline => _baseline;
        internal int Reports => _reports;
        internal int SuppressedTotal => _suppressed;
        internal bool InEvent => _inEvent;
        internal int HistoryCount => _count;

        // Cadence gate for the host: true when a sample is due (dt in
        // seconds). Accumulates across calls so small frame dt is fine.
        internal bool ShouldSample(double dt)
        {
            _sinceSample += dt;
            // The epsilon absorbs float error from summing dt. Zeroing drops any overshoot, so
            // samples are at least 0.2 s apart.
            if (_sinceSample < SampleIntervalSeconds - 1e-9) return false;
            _sinceSample = 0d;
            return true;
        }

        internal void Reset()
        {
            _count = 0; _next = 0; _sinceSample = 0d;
            _stableSince = -1d; _hasBaseline = false; _hasPrev = false;
            _inEvent = false; _eventReported = false; _lastReported = null;
        }

        private static float Wrap(float deg)
        {
            while (deg > 180f) deg -= 360f;
            while (deg < -180f) deg += 360f;
            return deg;
        }

        internal static float Deviation(ParkedSample a, ParkedSample b)
        {
            float dr = System.Math.Abs(Wrap(a.RollDeg - b.RollDeg));
            float dp = System.Math.Abs(Wrap(a.PitchDeg - b.PitchDeg));
            // Tilt is not an angle that wraps, so its difference is used as is.
            float dt = System.Math.Abs(a.TiltDeg - b.TiltDeg);
            return System.Math.Max(dr, System.Math.Max(dp, dt));
        }

        // Sample stepsBack before the newest (0 = the sample just added).
        private ParkedSample Back(int stepsBack)
        {
            int newestIndex = (_next - 1 + HistorySamples) % HistorySamples;
            // Adding HistorySamples before the final modulo keeps the index non-negative.
            int i = ((newestIndex - stepsBack) % HistorySamples + HistorySamples)
                    % HistorySamples;
            return _ring[i];
        }

        // One sample in (controlled/manual samples clear all state and return
        // null; nothing is emitted while a human is flying). Returns the
        // report to log — a settled summary or an onset report — or null.
        internal ParkedTiltReport Feed(ParkedSample s)
        {
            if (s.Piloted)
            {
                // Only per-flight state is cleared; _reports, _suppressed and _lastReportTime
                // survive, so per-aircraft caps persist across piloting.
                Reset();
                return null;
            }

            _ring[_next] = s;
            _next = (_next + 1) % HistorySamples;
            if (_count < HistorySamples) _count++;

            // Steadiness compares against the previous sample, not the baseline, so a slow creep
            // under 0.5 deg per sample still counts as steady. The first sample after a reset
            // counts as steady.
            bool steady = !_hasPrev || Deviation(s, _prev) <= SteadyPoseDeg;
            _prev = s;
            _hasPrev = true;

            bool stillNow = s.LinearSpeed < StableLinearMps
                            && s.AngularSpeed < StableAngularRadPerSec && steady;
            if (stillNow)
            {
                if (_stableSince < 0d) _stableSince = s.Time;
            }
            else
            {
                _stableSince = -1d;
            }
            bool stillDwell = stillNow && _stableSince >= 0d
                              && (s.Time - _stableSince) >= StableSeconds - 1e-9;

            if (!_hasBaseline)
            {
                if (stillDwell)
                {
                    _baseline = s;
                    _hasBaseline = true;
                }
                return null;
            }

            float dev = Deviation(s, _baseline);

            if (_inEvent)
            {
                // Checked before the dwell test, so settling within 5 deg of the old baseline
                // keeps that baseline rather than adopting the new pose.
                if (dev <= RearmDeg)
                {
                    // The aircraft rebounded toward its baseline: the event
                    // closes quietly, and re-arms.
                    _inEvent = false;
                    _eventReported = false;
                    _lastReported = null;
                    return null;
                }
                if (stillDwell)
                {
                    // Settled again at a new pose: emit the summary line and
                    // make the new pose the baseline.
                    ParkedTiltReport settled = null;
                    // A summary is emitted only when the onset itself was reported; a suppressed
                    // event rebases silently.
                    if (_eventReported && _lastReported != null)
                    {
                        settled = new ParkedTiltReport
                        {
                            IsSettled = true,
                            EventNumber = _lastReported.EventNumber,
                            Kind = _lastReported.Kind,
                            Baseline = _baseline,
                            Now = s,
                            DeltaRollDeg = Wrap(s.RollDeg - _baseline.RollDeg),
                            DeltaPitchDeg = Wrap(s.PitchDeg - _baseline.PitchDeg),
                            DeltaTiltDeg = s.TiltDeg - _baseline.TiltDeg,
                            Earlier = new ParkedSample[0],
                        };
                    }
                    _baseline = s;
                    _inEvent = false;
                    _eventReported = false;
                    _lastReported = null;
                    return settled;
                }
                return null;
            }

            // Hysteresis: an event opens above 10 deg and closes at 5 deg or less, so deviations
            // between 5 and 10 neither open nor close one.
            if (dev <= ThresholdDeg) return null;

            // Threshold crossed: event onset.
            _inEvent = true;
            // Forces a fresh 2 s dwell after onset before the event can settle.
            _stableSince = -1d; // settle clock restarts after the event
            // A suppressed onset still sets _inEvent, so one excursion is counted once and cannot
            // retrigger every sample. _lastReportTime starts at negative infinity, so the first
            // onset passes the interval check.
            if (_reports >= MaxReportsPerAircraft
                || s.Time - _lastReportTime < MinReportIntervalSeconds
                || s_globalReports >= GlobalReportBudget)
            {
                _suppressed++;
                _eventReported = false;
                return null;
            }

            float dr = Wrap(s.RollDeg - _baseline.RollDeg);
            float dp = Wrap(s.PitchDeg - _baseline.PitchDeg);
            float dt = s.TiltDeg - _baseline.TiltDeg;
            // Roll is tested before pitch; when neither exceeds the threshold, the tilt difference
            // must have.
            var report = new ParkedTiltReport
            {
                EventNumber = _reports + 1,
                Kind = System.Math.Abs(dr) > ThresholdDeg ? ParkedTiltKind.Roll
                     : System.Math.Abs(dp) > ThresholdDeg ? ParkedTiltKind.Pitch
                     : ParkedTiltKind.UpTilt,
                Baseline = _baseline,
                Now = s,
                DeltaRollDeg = dr,
                DeltaPitchDeg = dp,
                DeltaTiltDeg = dt,
                SuppressedBefore = _suppressed,
                Earlier = Lookback(s.Time),
            };
            // Onset = oldest sample (walking back from the newest) that had
            // already drifted beyond the tolerance from the baseline.
            double onset = s.Time;
            for (int k = 0; k < _count; k++)
            {
                ParkedSample b = Back(k);
                // Back(0) is the current sample, which exceeds ThresholdDeg and so DriftDeg, so
                // the walk always takes at least one step. It stops at the first sample within 2
                // deg of baseline. Example: the current sample plus two before it beyond 2 deg
                // gives onset 0.4 s back at 5 Hz. The walk is bounded by the ring, so the lead is
                // at most 49 samples.
                if (!(Deviation(b, _baseline) > DriftDeg)) break;
                onset = b.Time;
            }
            report.LeadSeconds = s.Time - onset;
            _suppressed = 0;
            _reports++;
            s_globalReports++;
            _lastReportTime = s.Time;
            _eventReported = true;
            _lastReported = report;
            return report;
        }

        // Up to four lookback samples (-5/-2/-1/-0.4 s) from the ring: for
        // each target, the newest stored sample at least that old, kept only
        // when it differs from the previously kept one.
        private ParkedSample[] Lookback(double now)
        {
            double[] targets = { 5.0, 2.0, 1.0, 0.4 };
            var found = new List<ParkedSample>();
            foreach (double t in targets)
            {
                bool gotOne = false;
                ParkedSample pick = default;
                // k starts at 1 so the current sample is never a lookback. With only 1.2 s of
                // history, the 5 s and 2 s targets find nothing.
                for (int k = 1; k < _count; k++)
                {
                    ParkedSample b = Back(k);
                    if (now - b.Time >= t - 1e-9) { pick = b; gotOne = true; break; }
                }
                if (gotOne)
                {
                    // Neighbouring targets can resolve to the same sample; comparing Time drops
                    // the repeat.
                    if (found.Count == 0 || found[found.Count - 1].Time != pick.Time)
                        found.Add(pick);
                }
            }
            return found.ToArray();
        }
    }
}
