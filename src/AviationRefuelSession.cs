/*
 * Runs one timed refuel per process. TryBegin checks the start conditions, stores the sole session
 * in s_current and predicts the destination stage. Each Tick then rechecks InterruptionReason,
 * freezes the timer while paused, starts the pour sound when elapsed time reaches its computed
 * start, and calls Complete when the RefuelActionCore timer finishes. Fuel and the bottle change
 * only inside Complete, through CompleteRefuel. Every other exit goes through Cancel or Terminate,
 * which only stop the bar, the animation and the sound. PruneStale drops or cancels sessions whose
 * target has gone.
 */
using System;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// The refuel action for an aircraft fuel tank: a fixed timed pour started from the tank's
    /// interaction point, with an animation and a pour sound chosen for the predicted destination
    /// stage, and a cancel that consumes nothing.
    ///
    /// <b>Sound.</b> The clip for the predicted destination stage starts at a point derived from the
    /// countdown and the clip length. When no clip resolves for that stage, the native fermenter liquid
    /// sound is played at completion instead; refuelling is unaffected either way.
    ///
    /// <b>Authority.</b> The bottle is consumed and fuel added through
    /// <see cref="AviationController.CompleteRefuel"/> only once the timer completes and the player is
    /// still eligible.
    ///
    /// <b>Scope.</b> One action at a time, process-wide: a second attempt while another pours is refused.
    /// </summary>
    internal sealed class AviationRefuelSession
    {
        /// <summary>How far the player may drift from the start point before the action cancels.</summary>
        internal const float MoveCancelMeters = 0.4f;

        /// <summary>The moment the action is begun, the same tick often carries a residual stick
        /// deflection. Movement input is forgiven for this long after the action begins, as long as it
        /// has not been released in between; after that, moving cancels.</summary>
        internal const float MoveGraceSeconds = 0.3f;

        /// <summary>The toast shown when fuel is added. Shown from the completion path only.</summary>
        internal const string FuelAddedMessage = "Fuel added.";

        /// <summary>The single process-wide running session, or null. Only one action at a time.</summary>
        private static AviationRefuelSession s_current;

        /// <summary>Debug hook: when set, the pause test answers this instead of the real
        /// <c>Game.IsPaused</c>. Reset by <see cref="DebugReset"/>.</summary>
        internal static Func<bool> DebugPausedOverride;

        // ------------------------------------------------------------------ debug counters

        internal static int DebugStartCount { get; private set; }
        internal static int DebugCompleteCount { get; private set; }
        internal static int DebugCancelCount { get; private set; }
        internal static int DebugBusyRejectCount { get; private set; }
        /// <summary>The reason of the most recent cancel, or null.</summary>
        internal static string DebugLastCancelReason { get; private set; }
        /// <summary>A short description of the most recent action's outcome.</summary>
        internal static string DebugLastOutcome { get; private set; }
        /// <summary>
        /// Counts completions where the native fallback reported at least one started voice.
        /// </summary>
        internal static int DebugNativeFallbackCount { get; private set; }

        // ------------------------------------------------------------------ instance state

        private readonly AviationController _tank;
        /// <summary>
        /// The interaction point is kept as a Transform, so range checks measure from its live
        /// position rather than a stored one.
        /// </summary>
        private readonly Transform _point;
        private readonly IRefuelActor _actor;
        /// <summary>
        /// Captured in the constructor, so the drift limit in InterruptionReason is measured from
        /// where the player stood when the action began.
        /// </summary>
        private readonly Vector3 _startPosition;
        /// <summary>
        /// Whether the stick was already deflected at start; only then can the movement grace apply
        /// at all.
        /// </summary>
        private readonly bool _startedMoving;
        /// <summary>
        /// Leaving the ground cancels only if the player was grounded at start, so an action begun
        /// in the air is not cancelled on its first tick.
        /// </summary>
        private readonly bool _startedGrounded;
        /// <summary>
        /// Latched true the first time no movement input is seen; from then on any movement
        /// cancels, even inside the grace window.
        /// </summary>
        private bool _inputReleased;
        private readonly RefuelActionCore _core = new RefuelActionCore();
        /// <summary>
        /// Set once by Terminate; afterwards Tick, Cancel and Terminate on this session all return
        /// without doing anything.
        /// </summary>
        private bool _terminated;

        private AviationRefuelSound.Pour _pour;
        /// <summary>
        /// Set the first time elapsed time reaches _pourStartAt, so StartPour and its revalidation
        /// run at most once per session.
        /// </summary>
        private bool _pourDecided;
        /// <summary>Elapsed action time at which the pour sound starts, or infinity when no clip resolves.</summary>
        private float _pourStartAt;
        /// <summary>
        /// The last pause state pushed to the sound, so the voice is only paused or resumed when
        /// the state actually changes.
        /// </summary>
        private bool _pourPaused;
        /// <summary>
        /// True only when BeginAnimation reported that it started one; Cleanup ends the animation
        /// only in that case.
        /// </summary>
        private bool _animationOwned;
        /// <summary>The destination stage predicted at start; its clip is the one sounded.</summary>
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

        // ------------------------------------------------------------------ queries

        internal static AviationRefuelSession Current => s_current;

        /// <summary>True when ANY refuel action is running on this client.</summary>
        internal static bool IsBusy
        {
            // Reading this can cancel or drop a stale session as a side effect, through
            // PruneStale.
            get
            {
                PruneStale();
                return s_current != null && !s_current._terminated && s_current._core.IsActive;
            }
        }

        internal bool IsActive => !_terminated && _core.IsActive;
        internal bool IsTerminated => _terminated;
        internal float Progress01 => _core.Progress01;
        internal float Elapsed => _core.Elapsed;
        internal float Duration => _core.Duration;

        /// <summary>True when this session belongs to <paramref name="tank"/>.</summary>
        internal bool OwnedBy(AviationController tank) => _tank == tank;

        internal AviationRefuelSound.Pour DebugPour => _pour;
        internal bool DebugAnimationOwned => _animationOwned;
        internal int DebugPredictedStage => _predictedStage;

        private static bool IsPaused()
        {
            Func<bool> over = DebugPausedOverride;
            // The override takes precedence over the game, so pausing can be simulated without a
            // running world.
            if (over != null)
            {
                return over();
            }
            try
            {
                return Game.IsPaused();
            }
            catch (Exception)
            {
                // If the game query throws, the action is treated as running rather than paused.
                return false;
            }
        }

        // ------------------------------------------------------------------ static entry points

        /// <summary>Drop a finished/orphaned session (for example after a refuel completed, or
        /// when the owning tank or player went away without a cancel reaching us).</summary>
        private static void PruneStale()
        {
            AviationRefuelSession c = s_current;
            if (c == null)
            {
                return;
            }
            // A terminated session only needs its reference dropped, because its cleanup has
            // already run.
            if (c._terminated)
            {
                s_current = null;
                return;
            }
            // The timer stopped without this session terminating, so the cleanup runs now; this
            // path is not counted as a cancel.
            if (!c._core.IsActive)
            {
                c.Terminate();
                return;
            }

            // The owning tank or player went away without this session hearing about it. Never
            // leave an action running against a dead target.
            if (c._tank == null || c._point == null || !c._actor.IsValid)
            {
                // The reason depends on which side vanished; when both the tank and the player are
                // gone, tankGone is reported.
                c.Cancel(c._tank == null || c._point == null ? "tankGone" : "playerGone");
            }
        }

        /// <summary>
        /// Begin a new timed refuel action.
        /// Returns false (with a human-readable <paramref name="why"/>) when another action is
        /// already running or the start conditions are not met.
        /// </summary>
        internal static bool TryBegin(AviationController tank, Transform interactionPoint, IRefuelActor actor,
            out string why)
        {
            why = null;
            // Pruning first lets a finished or orphaned session stop blocking a new start.
            PruneStale();

            // A live session refuses the attempt and counts it; for example, a second interact
            // while a pour runs returns false with this message.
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
            // The game's own timed actions hold the action bar, so a refuel cannot start on top of
            // them.
            if (actor.IsNativeActionActive)
            {
                why = "a native timed action (equip/unequip/reload) is in progress and owns the"
                    + " action bar";
                DebugLastOutcome = "RejectedNativeAction";
                return false;
            }

            AviationRefuelSession session = new AviationRefuelSession(tank, interactionPoint, actor);
            // The core may refuse on its own; that reports the same busy text but leaves the
            // counters untouched. The session is not yet stored in s_current, so nothing needs
            // cleaning up.
            if (!session._core.TryBegin(AviationConfig.RefuelSeconds))
            {
                why = "an action is already running";
                return false;
            }
            s_current = session;
            DebugStartCount++;
            DebugLastOutcome = "Started";
            DebugLastCancelReason = null;

            // The stage the tank will reach after one bottle is predicted now, so the sound
            // matches the destination even though fuel is only added at completion.
            session._predictedStage = AviationMath.RefuelStageIndex(tank.FuelUnitsAfterOneBottle,
                AviationConfig.FuelCapacityUnits);
            float clipLength = AviationRefuelSound.ClipLengthFor(session._predictedStage);
            // With no clip for that stage the start time is infinity. Tick then never calls
            // StartPour, and Complete plays the native fallback instead.
            session._pourStartAt = clipLength > 0f
                ? AviationMath.RefuelPourStartSeconds(session._core.Duration, clipLength)
                : float.PositiveInfinity;

            try
            {
                // A throw leaves _animationOwned false, so Cleanup will not try to end an
                // animation that never began.
                session._animationOwned = actor.BeginAnimation();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"AVIATION_REFUEL: animation start threw (the action continues): {ex.Message}");
            }

            // The bar starts empty and is redrawn on every running or paused tick.
            AviationRefuelProgressBar.Show(0f, actor.IsNativeActionActive);

            Debug.Log($"AVIATION_REFUEL: started - {session._core.Duration:F1} s, destination stage "
                + $"{session._predictedStage}, animation "
                + $"{(session._animationOwned ? "native workbench crafting animation" : "none")}.");
            return true;
        }

        // ------------------------------------------------------------------ cancel rules

        /// <summary>The runtime cancel check, reading live state.</summary>
        private string CancelReasonNow()
        {
            // _inputReleased is passed by reference so the release latch persists across ticks.
            return InterruptionReason(_actor, _tank, _point, _startPosition, _startedMoving,
                _startedGrounded, ref _inputReleased, _core.Elapsed);
        }

        /// <summary>
        /// The client-side validity re-check, ordered so the observable cancel reason is deterministic.
        /// </summary>
        /// <param name="actor">The refuelling actor.</param>
        /// <param name="tank">The tank being refuelled.</param>
        /// <param name="point">The interaction point stored when the action began.</param>
        /// <param name="startPosition">The position stored when the action began.</param>
        /// <param name="startedMoving">Whether movement input was already deflected at start.</param>
        /// <param name="startedGrounded">Whether the actor was grounded at start.</param>
        /// <param name="inputReleased">Latched once any movement input has been observed released.</param>
        /// <param name="elapsedSeconds">Action time elapsed; movement input is forgiven only within
        /// <see cref="MoveGraceSeconds"/>.</param>
        /// <returns>The cancel reason, or null when the action may continue.</returns>
        internal static string InterruptionReason(
            IRefuelActor actor, AviationController tank, Transform point,
            Vector3 startPosition, bool startedMoving, bool startedGrounded,
            ref bool inputReleased, float elapsedSeconds)
        {
            // The checks run in a fixed order and the first match wins; for example, a dead player
            // who also moved reports playerDead, not moved.
            if (actor == null || !actor.IsValid)
            {
                return "playerGone";
            }
            if (actor.IsDead)
            {
                return "playerDead";
            }
            if (actor.IsAttached)
            {
                return "seated";
            }
            if (tank == null || point == null)
            {
                return "tankGone";
            }
            if (tank.IsDestroyed)
            {
                return "tankDestroyed";
            }
            if (!AviationConfig.FuelEnabled)
            {
                return "fuelDisabled";
            }
            if (actor.IsNativeActionActive)
            {
                return "nativeAction";
            }
            // Range is rechecked every tick against the point's current position.
            if (!AviationFuelInteractable.IsPlayerEligible(actor.Position, point.position,
                actor.IsAttached, actor.IsDead))
            {
                return "outOfRange";
            }
            if (startedGrounded && !actor.IsGrounded)
            {
                return "airborne";
            }

            // Movement input is forgiven only if it was held at start, has never been released
            // since, and no more than MoveGraceSeconds have passed. Example: the stick is held at
            // start and still held at 0.2 s, so the action continues; it is released at 0.25 s and
            // pushed again at 0.28 s, so the action cancels as moved.
            if (actor.IsMoveInput)
            {
                if (!startedMoving || inputReleased || elapsedSeconds > MoveGraceSeconds)
                {
                    return "moved";
                }
            }
            else
            {
                // Any tick without movement input sets the latch, which ends the grace for the
                // rest of the action.
                inputReleased = true;
            }

            // Distance is the final wander tolerance, independent of the input checks above.
            if ((actor.Position - startPosition).magnitude > MoveCancelMeters)
            {
                return "moved";
            }
            return null;
        }

        // ------------------------------------------------------------------ per-tick work

        /// <summary>
        /// Advance one client tick. Exceptions are contained: a broken tick cancels the action rather
        /// than escaping into the game's update loop.
        /// </summary>
        internal void Tick(float dt)
        {
            // A session that is no longer the current one ignores ticks, so only the stored
            // session can advance or complete.
            if (_terminated || !ReferenceEquals(s_current, this))
            {
                return;
            }
            // The core timer stopped outside Advance, so the session cleans up without completing.
            if (!_core.IsActive)
            {
                Terminate();
                return;
            }
            try
            {
                string reason = CancelReasonNow();
                if (reason != null)
                {
                    Cancel(reason);
                    return;
                }

                // While paused the timer is not advanced and the pour voice is paused with it, so
                // sound and progress stay in step. The bar is still redrawn at the frozen
                // progress.
                bool paused = IsPaused();
                SetPourPaused(paused);
                if (paused)
                {
                    AviationRefuelProgressBar.Show(_core.Progress01, _actor.IsNativeActionActive);
                    return;
                }

                // The pour is decided after the advance, so a tick that crosses both the pour
                // start and the end still runs StartPour's revalidation before Complete.
                bool finished = _core.Advance(dt, false);
                if (!_pourDecided && _core.Elapsed >= _pourStartAt)
                {
                    _pourDecided = true;
                    // When revalidation has cancelled the action, completion must not run in the
                    // same tick.
                    if (!StartPour())
                    {
                        return;
                    }
                }
                if (finished)
                {
                    Complete();
                    return;
                }

                AviationRefuelProgressBar.Show(_core.Progress01, _actor.IsNativeActionActive);
            }
            catch (Exception ex)
            {
                // Any throw cancels with reason error, which consumes nothing and runs the normal
                // cleanup.
                Debug.LogWarning($"AVIATION_REFUEL: the tick threw - cancelling the action: {ex.Message}");
                Cancel("error");
            }
        }

        /// <summary>Revalidates the refuel without consuming anything, then starts the pour sound for
        /// the predicted stage. Returns false when the action was cancelled.</summary>
        private bool StartPour()
        {
            bool inRange = AviationFuelInteractable.IsPlayerEligible(_actor.Position, _point.position,
                _actor.IsAttached, _actor.IsDead);

            // PeekRefuel checks the refuel without consuming anything. A refusal cancels before
            // the pour is heard, with the outcome folded into the reason, for example
            // revalidate:RejectedTankFull.
            if (!_tank.PeekRefuel(_actor.Inventory, inRange, out string msg,
                    out AviationController.RefuelOutcome outcome))
            {
                Cancel("revalidate:" + outcome, msg);
                ReportRefusal(outcome);
                return false;
            }

            try
            {
                // A null result, when no clip or SFX route resolves, leaves the action silent but
                // still running.
                _pour = AviationRefuelSound.StartStage(_predictedStage, _tank.FuelTankWorldPosition);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"AVIATION_FUEL: refuel sound dispatch threw "
                    + $"(refuelling unaffected): {ex.Message}");
            }
            return true;
        }

        private void ReportRefusal(AviationController.RefuelOutcome outcome)
        {
            // Only a full tank and a missing item get a player message; other outcomes stay silent
            // to the player.
            if (outcome == AviationController.RefuelOutcome.RejectedTankFull)
            {
                _actor.ShowMessage("Not enough room for a full bottle of spirits.");
            }
            else if (outcome == AviationController.RefuelOutcome.RejectedNoItem)
            {
                _actor.ShowMessage("You need Strong Spirits to refuel.");
            }
        }

        private void SetPourPaused(bool paused)
        {
            // Returns without a pour or when the state is unchanged, so a pause repeated on every
            // paused tick costs a single call to the sound layer.
            if (_pour == null || paused == _pourPaused)
            {
                return;
            }
            _pourPaused = paused;
            AviationRefuelSound.SetPaused(_pour, paused);
        }

        // ------------------------------------------------------------------ completion

        private void Complete()
        {
            // Eligibility is recomputed at the moment of completion and passed to CompleteRefuel,
            // which decides whether to consume.
            bool inRange = AviationFuelInteractable.IsPlayerEligible(_actor.Position, _point.position,
                _actor.IsAttached, _actor.IsDead);
            bool accepted;
            string msg;
            AviationController.RefuelOutcome outcome;
            try
            {
                accepted = _tank.CompleteRefuel(_actor.Inventory, inRange, out msg, out outcome);
            }
            catch (Exception ex)
            {
                // A throw is handled as a refusal; reporting it as RejectedNoItem also shows the
                // missing-spirits message.
                accepted = false;
                msg = "completion threw: " + ex.Message;
                outcome = AviationController.RefuelOutcome.RejectedNoItem;
                Debug.LogWarning($"AVIATION_REFUEL: {msg}");
            }
            if (!accepted)
            {
                // Same as cancel: stop the presentation, consume nothing.
                Terminate();
                DebugCancelCount++;
                DebugLastCancelReason = "completion:" + outcome;
                DebugLastOutcome = "CompletionRejected:" + outcome;
                Debug.Log($"AVIATION_REFUEL: completion refused ({outcome}: {msg}) - no fuel added,"
                    + " no item consumed.");
                ReportRefusal(outcome);
                return;
            }

            DebugCompleteCount++;
            DebugLastOutcome = "Accepted";
            // The stage actually reached is compared with the predicted one only for the log.
            int endStage = AviationMath.RefuelStageIndex(_tank.FuelUnits, AviationConfig.FuelCapacityUnits);
            if (endStage != _predictedStage)
            {
                Debug.Log($"AVIATION_REFUEL: destination stage {_predictedStage} was sounded, the tank "
                    + $"ended at stage {endStage}.");
            }

            // The predicted stage is the one whose clip was or was not sounded, so the native
            // sound fills in only when that stage had no custom clip.
            if (!AviationRefuelSound.HasCustomClip(_predictedStage))
            {
                try
                {
                    DebugNativeFallbackCount += AviationRefuelSound.PlayNativeFallback(
                        _tank.FuelTankWorldPosition) > 0 ? 1 : 0;
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"AVIATION_FUEL: refuel sound dispatch threw "
                        + $"(refuelling unaffected): {ex.Message}");
                }
            }

            // The pour keeps playing to its end; only the reference is dropped.
            _pour = null;
            Terminate();
            _actor.ShowMessage(FuelAddedMessage);
            Debug.Log($"AVIATION_REFUEL: completed - fuel now {_tank.FuelUnits:F2}/"
                + $"{AviationConfig.FuelCapacityUnits:F2}.");
        }

        // ------------------------------------------------------------------ cancel / terminate

        /// <summary>
        /// Cancel the running action: stop the sound, animation and progress bar, consuming NOTHING.
        /// <paramref name="reason"/> is the stable machine-readable reason.
        /// </summary>
        internal bool Cancel(string reason, string detail = null)
        {
            // A second cancel returns false and leaves the counters and the last reason untouched.
            if (_terminated)
            {
                return false;
            }
            // The core is told first, so it is already inactive when cleanup runs.
            _core.Cancel(reason);
            Terminate();
            DebugCancelCount++;
            DebugLastCancelReason = reason;
            DebugLastOutcome = "Cancelled:" + reason;
            Debug.Log($"AVIATION_REFUEL: cancelled ({reason}{(detail != null ? ": " + detail : "")}) -"
                + " nothing consumed.");
            return true;
        }

        /// <summary>Idempotent terminal cleanup shared by cancel and completion.</summary>
        private void Terminate()
        {
            if (_terminated)
            {
                return;
            }
            _terminated = true;
            Cleanup();
        }

        /// <summary>Stop the session's presentation. Never touches fuel or inventory.</summary>
        private void Cleanup()
        {
            AviationRefuelProgressBar.Hide();

            if (_animationOwned)
            {
                try
                {
                    _actor.EndAnimation();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"AVIATION_REFUEL: ending the animation threw (ignored): {ex.Message}");
                }
                _animationOwned = false;
            }
            if (_pour != null)
            {
                AviationRefuelSound.Stop(_pour);
                _pour = null;
            }
            // Only the current session clears the global slot, so a late cleanup of an older
            // session never drops a newer one.
            if (ReferenceEquals(s_current, this))
            {
                s_current = null;
            }
        }

        // ------------------------------------------------------------------ external bindings

        /// <summary>Cancel the running action when its tank goes away.</summary>
        internal static void CancelOwnedBy(AviationController tank, string reason)
        {
            AviationRefuelSession c = s_current;
            // Compares the tank reference; an action on any other tank keeps running.
            if (c != null && c._tank == tank)
            {
                c.Cancel(reason);
            }
        }

        /// <summary>Cancel whatever is running (debug reset, plugin unload).</summary>
        internal static void CancelAll(string reason)
        {
            AviationRefuelSession c = s_current;
            if (c != null)
            {
                c.Cancel(reason);
            }
            s_current = null;
        }

        /// <summary>
        /// No-world-fixture reset: cancels any live action, clears all session state and every debug
        /// override/counter. Never touches a world, a tank or an inventory.
        /// </summary>
        internal static void DebugReset()
        {
            CancelAll("debugReset");
            s_current = null;
            DebugPausedOverride = null;
            DebugStartCount = DebugCompleteCount = DebugCancelCount = 0;
            DebugBusyRejectCount = DebugNativeFallbackCount = 0;
            DebugLastCancelReason = null;
            DebugLastOutcome = null;
            AviationRefuelProgressBar.DebugReset();
        }
    }
}
