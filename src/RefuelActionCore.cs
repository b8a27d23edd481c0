using System;

namespace ValheimAviation
{
    /// <summary>
    /// The pure refuel progress: a hold-to-refuel with an exactly-once lifecycle that never
    /// resumes after a cancel.
    ///
    /// Completion is reported exactly once per generation (Advance goes Active -> Completed and
    /// stops); Reset returns to Idle so a new hold can begin.
    /// </summary>
    internal sealed class RefuelActionCore
    {
        /// <summary>
        /// Cycle: Idle → Active → Completed or Cancelled. Reset returns to Idle. Only TryBegin
        /// enters Active.
        /// </summary>
        public RefuelPhase Phase { get; private set; }

        public float Duration { get; private set; }

        public float Elapsed { get; private set; }

        /// <summary>Why the action ended; carried for overlays and diagnostics.</summary>
        public string CancelReason { get; private set; }

        /// <summary>Increments at every successful TryBegin.</summary>
        public int Generation { get; private set; }

        public bool IsActive
        {
            get { return Phase == RefuelPhase.Active; }
        }

        /// <summary>0..1 for the progress indicator; 0 when there is no duration.</summary>
        public float Progress01
        {
            // Elapsed is already capped at Duration, so the clamp matters only for rounding.
            get { return Duration > 0f ? AviationMath.Clamp01(Elapsed / Duration) : 0f; }
        }

        /// <summary>Starts a hold; false while one is already Active (no overlapping actions).</summary>
        public bool TryBegin(float durationSeconds)
        {
            // A hold can begin again from Completed or Cancelled without calling Reset. Only an
            // Active hold refuses.
            if (Phase == RefuelPhase.Active)
            {
                return false;
            }

            Duration = AviationMath.SanitizeRefuelSeconds(durationSeconds);
            Elapsed = 0f;
            CancelReason = null;
            Phase = RefuelPhase.Active;
            Generation++;
            return true;
        }

        /// <summary>
        /// Advances while Active and not paused; reports completion exactly once (true on the
        /// frame the hold finishes), after which the core sits in Completed until Reset.
        /// </summary>
        public bool Advance(float dt, bool paused)
        {
            // A paused hold keeps its Elapsed value and resumes on the next unpaused call.
            if (Phase != RefuelPhase.Active || paused)
            {
                return false;
            }

            // A NaN, infinite, zero or negative dt is dropped, so Elapsed never decreases or
            // becomes NaN.
            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt <= 0f)
            {
                return false;
            }

            // Capped at Duration, so an overshooting frame ends at exactly 1.0 progress. The next
            // call then returns false because the Phase is no longer Active.
            Elapsed = Math.Min(Duration, Elapsed + dt);
            if (Elapsed < Duration)
            {
                return false;
            }

            Phase = RefuelPhase.Completed;
            return true;
        }

        /// <summary>Cancels an Active hold only: a cancelled hold never becomes a completed one.</summary>
        public bool Cancel(string reason)
        {
            if (Phase != RefuelPhase.Active)
            {
                return false;
            }

            // An empty reason is replaced by a default, so a cancelled hold always carries a
            // non-empty reason.
            CancelReason = string.IsNullOrEmpty(reason) ? "cancelled" : reason;
            Phase = RefuelPhase.Cancelled;
            return true;
        }

        /// <summary>Back to Idle for the next generation.</summary>
        public void Reset()
        {
            Phase = RefuelPhase.Idle;
            Elapsed = 0f;
            Duration = 0f;
            CancelReason = null;
        }
    }
}
