/*
 * Runs one timed refuel at a time through the static s_current slot. TryBegin prunes stale
 * sessions, checks the actor and tank, starts a RefuelActionCore for the configured seconds,
 * predicts the tank stage after one bottle and schedules when the pour sound should start. Tick,
 * called each frame, checks cancel conditions, honours pause, advances the core, starts the pour
 * once through StartPour's revalidation and calls Complete when the core reports the cycle done.
 * Every exit, whether completion, refused completion, cancel or stale pruning, goes through
 * Terminate and Cleanup, which hide the progress bar, end an owned animation, stop a live pour and
 * release s_current.
 */
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// The player-local refuelling session. One at a time - a second attempt
    /// while busy is rejected. Begin → tick → (complete | cancel) → terminal,
    /// stale cleanup otherwise. The pour sound starts once, after revalidation,
    /// at the moment its clip lines up with the end of the action; fuel is
    /// added and the bottle consumed only at completion.
    /// </summary>
    internal sealed class AviationRefuelSession
    {
        /// <summary>Cancel threshold: the player must travel at least this far.</summary>
        internal const float MoveCancelMeters = 0.4f;
        /// <summary>Grace after the start during which move input still held from the press does not cancel.</summary>
        internal const float MoveGraceSeconds = 0.3f;

        /// <summary>The completion notice.</summary>
        internal const string FuelAddedMessage = "Fuel added.";

        /// <summary>
        /// The only live session. IsBusy, TryBegin and Tick all compare against it, and Cleanup
        /// clears it only while it still points at the session being cleaned up.
        /// </summary>
        private static AviationRefuelSession s_current;

        /// <summary>Test global: pause state read while ticking (set null to restore Game.IsPaused()).</summary>
        internal static System.Func<bool> DebugPausedOverride;
        internal static int DebugStartCount { get; private set; }
        internal static int DebugCompleteCount { get; private set; }
        internal static int DebugCancelCount { get; private set; }
        internal static int DebugBusyRejectCount { get; private set; }
        internal static string DebugLastCancelReason { get; private set; }
        internal static string DebugLastOutcome { get; private set; }
        internal static int DebugNativeFallbackCount { get; private set; }

        /// <summary>
        /// Owns the timing: TryBegin starts it, Tick advances it and Cancel cancels it. Once its
        /// IsActive goes false, the next prune or tick terminates the session.
        /// </summary>
        private readonly RefuelActionCore _core = new RefuelActionCore();
        private readonly AviationController _tank;
        private readonly Transform _point;
        private readonly IRefuelActor _actor;
        /// <summary>
        /// These values are captured at construction and are the baselines CancelReasonNow measures
        /// against: the distance moved, whether movement was already held at the press, and whether
        /// leaving the ground counts.
        /// </summary>
        private readonly Vector3 _startPosition;
        private readonly bool _startedMoving;
        private readonly bool _startedGrounded;
        /// <summary>
        /// Set once the actor is seen with no move input. From then on any move input cancels, even
        /// inside the grace window.
        /// </summary>
        private bool _inputReleased;
        private bool _terminated;
        private AviationRefuelSound.Pour _pour;
        /// <summary>
        /// Guards StartPour so the revalidation and the sound start happen at most once per
        /// session.
        /// </summary>
        private bool _pourDecided;
        /// <summary>
        /// Elapsed time at which the pour starts. It is positive infinity when no clip resolved, so
        /// Tick's check never passes and only the native fallback at completion is heard.
        /// </summary>
        private float _pourStartAt;
        private bool _pourPaused;
        /// <summary>
        /// Cleanup calls EndAnimation only when this is true, so a failed or declined
        /// BeginAnimation is never undone.
        /// </summary>
        private bool _animationOwned;
        private int _predictedStage;

        private AviationRefuelSession(AviationController tank, Transform point, IRefuelActor actor)
        {
            _tank = tank;
            _point = point;
            _actor = actor;
            _startPosition = actor.Position;
            _startedMoving = actor.IsMoveInput;
            _startedGrounded = actor.IsGrounded;
        }

        internal static AviationRefuelSession Current { get { return s_current; } }

        /// <summary>True while a live (non-terminal) session exists.</summary>
        internal static bool IsBusy
        {
            // Reading this property can cancel or clear the current session as a side effect,
            // because PruneStale runs first.
            get { PruneStale(); return s_current != null && !s_current._terminated && s_current._core.IsActive; }
        }

        internal bool IsActive { get { return !_terminated && _core.IsActive; } }
        internal bool IsTerminated { get { return _terminated; } }
        internal float Progress01 { get { return _core.Progress01; } }
        internal float Elapsed { get { return _core.Elapsed; } }
        internal float Duration { get { return _core.Duration; } }
        internal bool OwnedBy(AviationController tank) { return _tank == tank; }
        internal AviationRefuelSound.Pour DebugPour { get { return _pour; } }
        /// <summary>True when the actor's crafting animation was started for this action.</summary>
        internal bool DebugAnimationOwned { get { return _animationOwned; } }
        /// <summary>Destination stage predicted at start (the tank after one bottle).</summary>
        internal int DebugPredictedStage { get { return _predictedStage; } }

        private static bool IsPaused()
        {
            if (DebugPausedOverride != null)
            {
                return DebugPausedOverride();
            }
            // A failure reading the game's pause state counts as not paused, so the action keeps
            // running rather than freezing.
            try { return Game.IsPaused(); }
            catch (System.Exception) { return false; }
        }

        /// <summary>Drop terminal/dead sessions so a fresh attempt can start. Tank/point/actor gone → cancel.</summary>
        private static void PruneStale()
        {
            var current = s_current;
            if (current == null)
            {
                return;
            }
            // A terminated session has already been cleaned up, so only the slot needs clearing.
            if (current._terminated)
            {
                s_current = null;
                return;
            }
            // The core stopped on its own. Terminate cleans up without counting a cancel.
            if (!current._core.IsActive)
            {
                current.Terminate();
                return;
            }
            // For the Transform, Unity's overloaded null comparison also treats a destroyed object
            // as null, so a destroyed interaction point is caught here.
            if (current._tank == null || current._point == null || !current._actor.IsValid)
            {
                current.Cancel(current._tank == null || current._point == null
                    ? "tankGone"
                    : "playerGone");
            }
        }

        /// <summary>
        /// Start a session. Returns false with a reason when one is already
        /// running, the tank or player is invalid, or a native timed action is in
        /// progress. Starts the animation and the progress bar and schedules the
        /// pour sound.
        /// </summary>
        internal static bool TryBegin(AviationController tank, Transform interactionPoint, IRefuelActor actor,
            out string why)
        {
            why = null;
            PruneStale();
            // After pruning, a slot that is still held means a live session. This repeats IsBusy's
            // test without pruning a second time.
            if (s_current != null && !s_current._terminated && s_current._core.IsActive)
            {
                DebugBusyRejectCount++;
                why = "an action is already running";
                DebugLastOutcome = "RejectedBusy";
                return false;
            }
            if (tank == null || interactionPoint == null || actor == null || !actor.IsValid)
            {
                why = "no valid tank or player";
                return false;
            }
            if (actor.IsNativeActionActive)
            {
                why = "a native timed action (equip/unequip/reload) is in progress and owns the action bar";
                DebugLastOutcome = "RejectedNativeAction";
                return false;
            }
            var session = new AviationRefuelSession(tank, interactionPoint, actor);
            // If the core refuses to start, the new session is dropped without ever being stored
            // in s_current.
            if (!session._core.TryBegin(AviationConfig.RefuelSeconds))
            {
                why = "an action is already running";
                return false;
            }
            s_current = session;
            DebugStartCount++;
            DebugLastOutcome = "Started";
            DebugLastCancelReason = null;
            // The stage is predicted from the fuel level one bottle would give, so the sound
            // chosen matches where the tank is heading, not where it is now.
            session._predictedStage = AviationMath.RefuelStageIndex(tank.FuelUnitsAfterOneBottle,
                AviationConfig.FuelCapacityUnits);
            // The pour starts where its clip lines up with the action's end; no
            // clip means no custom pour (the native fallback plays at completion).
            float clipLength = AviationRefuelSound.ClipLengthFor(session._predictedStage);
            session._pourStartAt = clipLength > 0f
                ? AviationMath.RefuelPourStartSeconds(session._core.Duration, clipLength)
                : float.PositiveInfinity;
            // If BeginAnimation throws, _animationOwned stays false and the refuel continues
            // without the animation.
            try { session._animationOwned = actor.BeginAnimation(); }
            catch (System.Exception e)
            {
                Debug.LogWarning("AVIATION_REFUEL: animation start threw (the action continues): " + e.Message);
            }
            // Draws the bar at zero straight away instead of waiting for the first tick.
            AviationRefuelProgressBar.Show(0f, actor.IsNativeActionActive);
            Debug.Log(string.Format("AVIATION_REFUEL: started - {0:F1} s, destination stage {1}, animation {2}.",
                session._core.Duration, session._predictedStage,
                session._animationOwned ? "native workbench crafting animation" : "none"));
            return true;
        }

        /// <summary>Evaluate every cancel condition now; null when none applies.</summary>
        private string CancelReasonNow()
        {
            // The checks run in a fixed order and the first hit names the reason, so a dead player
            // reports playerDead rather than outOfRange. The actor checks also come before
            // anything reads _actor.Position.
            if (_actor == null || !_actor.IsValid)
            {
                return "playerGone";
            }
            if (_actor.IsDead)
            {
                return "playerDead";
            }
            if (_actor.IsAttached)
            {
                return "seated";
            }
            // Tank and point are tested here, before IsDestroyed and _point.position are read.
            if (_tank == null || _point == null)
            {
                return "tankGone";
            }
            if (_tank.IsDestroyed)
            {
                return "tankDestroyed";
            }
            if (!AviationConfig.FuelEnabled)
            {
                return "fuelDisabled";
            }
            if (_actor.IsNativeActionActive)
            {
                return "nativeAction";
            }
            if (!AviationFuelInteractable.IsPlayerEligible(_actor.Position, _point.position, _actor.IsAttached, _actor.IsDead))
            {
                return "outOfRange";
            }
            // Only a session that started on the ground cancels on leaving it. A session started
            // airborne is not cancelled for staying airborne.
            if (_startedGrounded && !_actor.IsGrounded)
            {
                return "airborne";
            }
            if (_actor.IsMoveInput)
            {
                // Movement pressed after the start, or after a release, or past
                // the grace window cancels.
                if (!_startedMoving || _inputReleased || _core.Elapsed > MoveGraceSeconds)
                {
                    return "moved";
                }
            }
            else
            {
                // This write is the check's only side effect. It depends on the check running
                // every tick, which it does, before the pause test.
                _inputReleased = true;
            }
            // This is independent of input: drifting more than 0.4 m from the start position, for
            // example by being pushed, also cancels as moved.
            if ((_actor.Position - _startPosition).magnitude > MoveCancelMeters)
            {
                return "moved";
            }
            return null;
        }

        /// <summary>Per-frame tick: pause freezes the action, otherwise advance the timeline, start the pour when due and complete at the end.</summary>
        internal void Tick(float dt)
        {
            // A session that has been replaced in or cleared from s_current stops ticking, even if
            // a caller still holds a reference to it.
            if (_terminated || (object)s_current != (object)this)
            {
                return;
            }
            if (!_core.IsActive)
            {
                Terminate();
                return;
            }
            try
            {
                var cancel = CancelReasonNow();
                if (cancel != null)
                {
                    Cancel(cancel);
                    return;
                }
                // While paused, the core is not advanced and the bar is redrawn at the frozen
                // fraction. The pour voice is paused or resumed only when the paused state
                // changes.
                bool paused = IsPaused();
                SetPourPaused(paused);
                if (paused)
                {
                    AviationRefuelProgressBar.Show(_core.Progress01, _actor.IsNativeActionActive);
                    return;
                }
                // The pour check runs after advancing and before completion. A pour that comes due
                // on the final frame is therefore still revalidated, and a refused revalidation
                // returns before Complete.
                bool cycleComplete = _core.Advance(dt, false);
                if (!_pourDecided && _core.Elapsed >= _pourStartAt)
                {
                    _pourDecided = true;
                    if (!StartPour())
                    {
                        return;
                    }
                }
                if (cycleComplete)
                {
                    Complete();
                    return;
                }
                AviationRefuelProgressBar.Show(_core.Progress01, _actor.IsNativeActionActive);
            }
            catch (System.Exception e)
            {
                // Any exception in a tick ends the session as a cancel with reason "error", which
                // also runs cleanup.
                Debug.LogWarning("AVIATION_REFUEL: the tick threw - cancelling the action: " + e.Message);
                Cancel("error");
            }
        }

        /// <summary>Revalidate the refuel, then start the pour sound. Returns false when the session was cancelled.</summary>
        private bool StartPour()
        {
            bool inRange = AviationFuelInteractable.IsPlayerEligible(_actor.Position, _point.position, _actor.IsAttached, _actor.IsDead);
            string detail;
            AviationController.RefuelOutcome outcome;
            // Revalidates against the actor's inventory and current range before the sound starts.
            // On refusal, the session is cancelled and the player gets the matching message.
            if (!_tank.PeekRefuel(_actor.Inventory, inRange, out detail, out outcome))
            {
                Cancel("revalidate:" + outcome, detail);
                ReportRefusal(outcome);
                return false;
            }
            try
            {
                // If the sound start throws, _pour stays null but the method still returns true,
                // so the refuel continues without the pour.
                _pour = AviationRefuelSound.StartStage(_predictedStage, _tank.FuelTankWorldPosition);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("AVIATION_FUEL: refuel sound dispatch threw (refuelling unaffected): " + e.Message);
            }
            return true;
        }

        private void ReportRefusal(AviationController.RefuelOutcome outcome)
        {
            // Only the tank-full and no-item outcomes produce a player message. Any other refusal
            // is silent.
            if (outcome == AviationController.RefuelOutcome.RejectedTankFull)
            {
                _actor.ShowMessage("Not enough room for a full bottle of spirits.");
                return;
            }
            if (outcome == AviationController.RefuelOutcome.RejectedNoItem)
            {
                _actor.ShowMessage("You need Strong Spirits to refuel.");
            }
        }

        private void SetPourPaused(bool paused)
        {
            if (_pour == null || paused == _pourPaused)
            {
                return;
            }
            _pourPaused = paused;
            AviationRefuelSound.SetPaused(_pour, paused);
        }

        private void Complete()
        {
            // Range is recomputed at completion, so stepping out of range at the last moment is
            // passed on to CompleteRefuel.
            bool inRange = AviationFuelInteractable.IsPlayerEligible(_actor.Position, _point.position, _actor.IsAttached, _actor.IsDead);
            string detail;
            AviationController.RefuelOutcome outcome;
            bool accepted;
            try
            {
                accepted = _tank.CompleteRefuel(_actor.Inventory, inRange, out detail, out outcome);
            }
            catch (System.Exception e)
            {
                // A throw is treated as a refusal with the no-item outcome. The player sees the
                // Strong Spirits message and no fuel is reported as added.
                accepted = false;
                detail = "completion threw: " + e.Message;
                outcome = AviationController.RefuelOutcome.RejectedNoItem;
                Debug.LogWarning("AVIATION_REFUEL: " + detail);
            }
            if (!accepted)
            {
                // A refused completion terminates without calling the core's Cancel, but it is
                // still counted as a cancel with a completion-prefixed reason.
                Terminate();
                DebugCancelCount++;
                DebugLastCancelReason = "completion:" + outcome;
                DebugLastOutcome = "CompletionRejected:" + outcome;
                Debug.Log(string.Format("AVIATION_REFUEL: completion refused ({0}: {1}) - no fuel added, no item consumed.", outcome, detail));
                ReportRefusal(outcome);
                return;
            }
            DebugCompleteCount++;
            DebugLastOutcome = "Accepted";
            int finalStage = AviationMath.RefuelStageIndex(_tank.FuelUnits, AviationConfig.FuelCapacityUnits);
            // The mismatch is only logged; the sound already played for the predicted stage is not
            // changed.
            if (finalStage != _predictedStage)
            {
                Debug.Log(string.Format("AVIATION_REFUEL: destination stage {0} was sounded, the tank ended at stage {1}.", _predictedStage, finalStage));
            }
            // The native sound is reserved for a predicted stage with no custom clip, which is
            // also the case where TryBegin scheduled no pour.
            if (!AviationRefuelSound.HasCustomClip(_predictedStage))
            {
                try
                {
                    DebugNativeFallbackCount += AviationRefuelSound.PlayNativeFallback(_tank.FuelTankWorldPosition) > 0 ? 1 : 0;
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning("AVIATION_FUEL: refuel sound dispatch threw (refuelling unaffected): " + e.Message);
                }
            }
            // The pour plays out on its own after completion.
            _pour = null;
            // Because _pour was just cleared, Cleanup does not stop the voice. It finishes on its
            // own, ended by the delayed destroy set when the voice was started.
            Terminate();
            _actor.ShowMessage(FuelAddedMessage);
            Debug.Log(string.Format("AVIATION_REFUEL: completed - fuel now {0:F2}/{1:F2}.", _tank.FuelUnits, AviationConfig.FuelCapacityUnits));
        }

        internal bool Cancel(string reason, string detail = null)
        {
            // Returns false for a session that has already ended, so repeated cancels from several
            // callers count only once.
            if (_terminated)
            {
                return false;
            }
            // The core is cancelled before Terminate, so its IsActive is already false when
            // Cleanup runs.
            _core.Cancel(reason);
            Terminate();
            DebugCancelCount++;
            DebugLastCancelReason = reason;
            DebugLastOutcome = "Cancelled:" + reason;
            Debug.Log("AVIATION_REFUEL: cancelled (" + reason + (detail != null ? ": " + detail : "") + ") - nothing consumed.");
            return true;
        }

        private void Terminate()
        {
            // Makes cleanup run exactly once, however many exit paths reach it.
            if (_terminated)
            {
                return;
            }
            _terminated = true;
            Cleanup();
        }

        private void Cleanup()
        {
            // Hide is called unconditionally; it returns early when no bar is shown.
            AviationRefuelProgressBar.Hide();
            if (_animationOwned)
            {
                try
                {
                    _actor.EndAnimation();
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning("AVIATION_REFUEL: ending the animation threw (ignored): " + e.Message);
                }
                _animationOwned = false;
            }
            if (_pour != null)
            {
                AviationRefuelSound.Stop(_pour);
                _pour = null;
            }
            // The reference test keeps a finishing session from clearing a newer session that has
            // taken the slot.
            if ((object)s_current == (object)this)
            {
                s_current = null;
            }
        }

        internal static void CancelOwnedBy(AviationController tank, string reason)
        {
            // Only a session whose tank matches is cancelled; a refuel on another aircraft keeps
            // running.
            var current = s_current;
            if (current != null && current._tank == tank)
            {
                current.Cancel(reason);
            }
        }

        internal static void CancelAll(string reason)
        {
            var current = s_current;
            if (current != null)
            {
                current.Cancel(reason);
            }
            // The slot is cleared even when Cancel returned false for an already terminated
            // session, so it is always empty afterwards.
            s_current = null;
        }

        /// <summary>Test hygiene: cancel any session and reset counters and the progress bar.</summary>
        internal static void DebugReset()
        {
            CancelAll("debugReset");
            s_current = null;
            DebugPausedOverride = null;
            DebugNativeFallbackCount = 0;
            DebugBusyRejectCount = 0;
            DebugCancelCount = 0;
            DebugCompleteCount = 0;
            DebugStartCount = 0;
            DebugLastCancelReason = null;
            DebugLastOutcome = null;
            // Also resets the progress bar's counters and its template override.
            AviationRefuelProgressBar.DebugReset();
        }
    }
}
