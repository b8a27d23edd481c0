/*
 * Runs a single host-wide pour of a carried jerrycan into an aircraft fuel tank. TryStart checks
 * references, config, eligibility, both refuel locks, the chosen can and the tank room, then
 * installs the static s_current and claims animation, sound and progress bar. A caller then drives
 * Tick each step: it re-checks the interruption gates, re-reads the can's custom data, moves fuel
 * through CanPour.Step and AddPouredFuel, and writes the matching debit back to the can. Ending a
 * session always goes through Stop, which releases what the session claimed and clears s_current.
 * Static debug overrides and counters let test sequences replace input and pause state and observe
 * outcomes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimAviation
{
    /// <summary>
    /// Host service for pouring a carried jerrycan directly into an aircraft fuel tank.
    ///
    /// Only one pour runs at a time; the host-global session serializes it across controllers.
    /// The session owns its own animation handle, its own tiered refuel sound and a progress
    /// bar, and it re-checks every interruption gate on every step.
    /// </summary>
    internal sealed class AviationCanPourSession
    {
        /// <summary>
        /// The one session the host knows about; Stop clears it when it ends, and TryStart refuses
        /// while IsBusy reports it active.
        /// </summary>
        private static AviationCanPourSession s_current;
        /// Debug hook: returns the value to use for "interact held"; null = use the real
        /// input. Lets a debug sequence exercise the hold-to-keep-pouring path.
        internal static Func<bool> DebugUseHeldOverride;
        /// <summary>
        /// When set, replaces Game.IsPaused inside IsPaused, so a debug sequence can hold the pour
        /// in its paused branch.
        /// </summary>
        internal static Func<bool> DebugPausedOverride;

        /// <summary>
        /// Shown through actor.ShowMessage when TryStart rejects a pour for the matching reason.
        /// </summary>
        internal const string TankFullMessage = "The tank is already full.";
        internal const string CanEmptyMessage = "The jerrycan is empty.";
        internal const string MisconfiguredMessage = "Fuel flow is misconfigured.";

        private readonly AviationController _tank;
        private readonly UnityEngine.Transform _point;
        private readonly IRefuelActor _actor;
        private readonly Inventory _inventory;
        private readonly ItemDrop.ItemData _item;

        /// <summary>
        /// Snapshots of the actor at start, handed to AviationRefuelSession.InterruptionReason
        /// every tick so it can compare against where and how the pour began.
        /// </summary>
        private readonly UnityEngine.Vector3 _startPosition;
        private readonly bool _startedMoving;
        private readonly bool _startedGrounded;
        private readonly bool _requireHold;
        private readonly double _rate;

        /// <summary>
        /// Fixed at construction as the can's units bounded by free tank room; for example a
        /// 30-unit can and a tank at 80 of 100 give 20. It is the denominator of Progress01 and
        /// feeds the sound stage.
        /// </summary>
        private readonly double _planned; // units the pour intends to move
        /// <summary>
        /// Used only for the sound stage at start; Tick and the labels read the live AviationConfig
        /// capacity instead.
        /// </summary>
        private readonly double _capacityAtStart;

        /// <summary>
        /// Seconds actually poured: grows only on unpaused, pourable steps and each step adds at
        /// most MaxStepSeconds, so it measures the hold grace.
        /// </summary>
        private double _elapsed;
        private double _transferred;
        private double _canUnits;
        private double _canCapacity;
        /// <summary>
        /// Passed by ref to InterruptionReason, which keeps its own release state here across
        /// ticks.
        /// </summary>
        private bool _inputReleased;
        private bool _terminated;
        /// <summary>
        /// True only when BeginAnimation returned true; Stop calls EndAnimation only in that case.
        /// </summary>
        private bool _animationOwned;
        private bool _canRemoved;
        private AviationRefuelSound.Pour _pour;

        internal static int DebugStartCount { get; private set; }
        internal static int DebugCancelCount { get; private set; }
        internal static int DebugCompleteCount { get; private set; }
        internal static string DebugLastStop { get; private set; }

        internal static AviationCanPourSession Current => s_current;
        /// <summary>
        /// Prunes first, so a session whose tank, point or actor has gone is stopped before the
        /// lock is reported.
        /// </summary>
        internal static bool IsBusy { get { PruneStale(); return s_current != null && !s_current._terminated; } }

        internal bool IsActive => !_terminated;
        internal double Transferred => _transferred;
        internal double CanUnits => _canUnits;
        internal ItemDrop.ItemData Item => _item;
        internal bool CanRemoved => _canRemoved;
        internal float Progress01
        {
            get
            {
                // The negated comparison also catches NaN, reporting full progress. Otherwise 5
                // transferred of 20 planned gives 0.25, clamped to 0..1.
                if (!(_planned > 0d)) return 1f;
                return (float)Math.Min(1d, Math.Max(0d, _transferred / _planned));
            }
        }

        internal bool OwnedBy(AviationController tank)
        {
            return _tank == tank;
        }

        internal bool DebugAnimationOwned => _animationOwned;

        private AviationCanPourSession(AviationController tank, UnityEngine.Transform point,
            IRefuelActor actor, Inventory inventory, ItemDrop.ItemData item,
            StillFuelCan.Content content, double rate, bool requireHold)
        {
            _tank = tank;
            _point = point;
            _actor = actor;
            _inventory = inventory;
            _item = item;
            _rate = rate;
            _requireHold = requireHold;
            _startPosition = actor.Position;
            _startedMoving = actor.IsMoveInput;
            _startedGrounded = actor.IsGrounded;
            _canUnits = content.Units;
            _canCapacity = content.Capacity;
            _capacityAtStart = AviationConfig.FuelCapacityUnits;
            _planned = CanPour.Planned(content.Units, tank.FuelUnits, _capacityAtStart);
        }

        private static bool IsPaused()
        {
            if (DebugPausedOverride != null) return DebugPausedOverride();
            // A throwing pause check counts as not paused, so the pour keeps running.
            try { return Game.IsPaused(); }
            catch (Exception) { return false; }
        }

        private static bool UseHeld()
        {
            if (DebugUseHeldOverride != null) return DebugUseHeldOverride();
            // A throwing input read counts as held, so an input failure never ends a hold pour as
            // "released".
            try { return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"); }
            catch (Exception) { return true; }
        }

        private static void PruneStale()
        {
            var session = s_current;
            if (session == null) return;
            if (session._terminated) { s_current = null; return; }
            // A missing tank or pour point stops with "tankGone"; otherwise an invalid actor stops
            // with "playerGone".
            if (session._tank == null || session._point == null || !session._actor.IsValid)
            {
                session.Stop(session._tank == null || session._point == null ? "tankGone" : "playerGone");
            }
        }

        internal static bool IsCan(ItemDrop.ItemData item)
        {
            // The drop prefab name is passed when there is one, null otherwise, together with the
            // shared display name.
            return item != null && item.m_shared != null
                && StillFuelCan.IsCan(item.m_dropPrefab != null ? item.m_dropPrefab.name : null,
                    item.m_shared.m_name);
        }

        /// <summary>
        /// A legacy "Strong Spirits" item in the inventory. Never converted, never pourable.
        /// </summary>
        internal static bool IsLegacyBottle(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            // The prefab name decides whenever a prefab is set; the display name is checked only
            // for items without one.
            if (item.m_dropPrefab != null) return item.m_dropPrefab.name == "AviationStrongSpirits";
            return item.m_shared != null && item.m_shared.m_name == "Strong Spirits";
        }

        internal static List<ItemDrop.ItemData> CarriedCans(Inventory inventory)
        {
            // Grid order matters because CanPour.Select breaks ties by keeping the earliest index.
            return inventory != null
                ? inventory.GetAllItemsInGridOrder().Where(IsCan).ToList()
                : new List<ItemDrop.ItemData>();
        }

        /// <summary>
        /// Validate and, on success, create the session, take the actor's animation, start the
        /// sound and show the progress bar. On any rejection the can's fuel data is untouched.
        ///
        /// requireHold = keep pouring only while interact is held, stop on release. Without it a
        /// brief tap starts a continuous pour of the jerrycan's current content. Both use the same
        /// host-wide pour lock and the same interruption rules.
        /// </summary>
        internal static CanPourStart TryStart(AviationController tank, UnityEngine.Transform point,
            IRefuelActor actor, Inventory inventory, ItemDrop.ItemData explicitItem, bool hold,
            bool eligible, bool requireHold)
        {
            // NotACan lets the caller treat the interaction as something other than a jerrycan
            // pour; Rejected means it was a pour attempt that cannot proceed.
            if (tank == null || point == null || actor == null || !actor.IsValid || inventory == null)
                return CanPourStart.NotACan;

            var cans = CarriedCans(inventory);
            // An explicit item must itself be a can; without one, at least one carried can is
            // required.
            if (explicitItem != null && !IsCan(explicitItem)) return CanPourStart.NotACan;
            if (explicitItem == null && cans.Count == 0) return CanPourStart.NotACan;

            // These rejections come only after the "not a can" checks. Note that the can pour and
            // AviationRefuelSession exclude each other.
            if (hold) return CanPourStart.Rejected;
            if (!AviationConfig.FuelEnabled || !eligible) return CanPourStart.Rejected;
            if (IsBusy || AviationRefuelSession.IsBusy) return CanPourStart.Rejected;

            // An explicit jerrycan needs no selection — the can choice applies only to the
            // implicit path.
            var item = explicitItem;
            StillFuelCan.Content content;
            if (item == null)
            {
                var contents = cans.Select(c => StillFuelCan.Read(c.m_customData)).ToList();
                int choice = CanPour.Select(contents);
                // No pourable can was found. If a legacy bottle is carried, the result is NotACan
                // with no message; otherwise the empty-can message is shown and the result is
                // Rejected.
                if (choice < 0)
                {
                    if (!inventory.GetAllItems().Any(IsLegacyBottle)) actor.ShowMessage(CanEmptyMessage);
                    if (!inventory.GetAllItems().Any(IsLegacyBottle)) return CanPourStart.Rejected;
                    return CanPourStart.NotACan;
                }
                item = cans[choice];
            }
            // Checked for both paths, because an explicit item may not belong to this inventory.
            if (!inventory.ContainsItem(item)) return CanPourStart.Rejected;

            // The chosen can is re-read here, so the content used below comes from the item
            // itself.
            content = StillFuelCan.Read(item.m_customData);
            if (!CanPour.IsPourable(content))
            {
                actor.ShowMessage(CanEmptyMessage);
                return CanPourStart.Rejected;
            }

            // For example 10 units per item over 4 seconds gives 2.5 units per second; a
            // non-positive or non-finite setting gives 0, which is rejected below.
            double rate = CanPour.RatePerSecond(AviationConfig.FuelUnitsPerItem,
                AviationConfig.RefuelSeconds);
            if (rate <= 0d) { actor.ShowMessage(MisconfiguredMessage); return CanPourStart.Rejected; }
            // A tank within 1e-5 units of capacity counts as full.
            if (CanPour.FreeRoom(tank.FuelUnits, AviationConfig.FuelCapacityUnits) <= 1e-5d)
            {
                actor.ShowMessage(TankFullMessage);
                return CanPourStart.Rejected;
            }
            // Checked last, so no message or state is produced for a pour blocked only by a
            // running native action.
            if (actor.IsNativeActionActive) return CanPourStart.Rejected;

            var session = new AviationCanPourSession(tank, point, actor, inventory, item, content,
                rate, requireHold);
            // The session is registered before animation and sound start, so a failure in either
            // still leaves it active and stoppable.
            s_current = session;
            DebugStartCount++;
            DebugLastStop = null;

            // Only now, with the native action verified idle, does the session own the animation.
            try { session._animationOwned = actor.BeginAnimation(); }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning("AVIATION_REFUEL: animation start threw (the pour continues): " + exception.Message);
            }

            session.StartSound();
            // Starts the bar at 0 with a label built from the can and tank values read at start.
            AviationRefuelProgressBar.Show(0f, actor.IsNativeActionActive,
                CanPour.BarLabel(tank.FuelUnits, AviationConfig.FuelCapacityUnits,
                    content.Units, content.Capacity));

            UnityEngine.Debug.Log(string.Format(
                "AVIATION_FUEL: jerrycan pour started - can {0:F2}/{1:F2}, tank {2:F2}/{3:F2}, {4:F3} units/s, up to {5:F2} units{6}.",
                content.Units, content.Capacity, tank.FuelUnits, AviationConfig.FuelCapacityUnits,
                rate, session._planned, requireHold ? ", hold to pour" : ""));
            return CanPourStart.Started;
        }

        private void StartSound()
        {
            try
            {
                // The stage comes from the projected final level: a tank at 80 plus 20 planned of
                // 100 passes 100 of 100. A stage with a custom clip keeps a handle in _pour for
                // Stop to end; the native fallback is played without a handle.
                int stage = AviationMath.RefuelStageIndex((float)(_tank.FuelUnits + _planned),
                    (float)_capacityAtStart);
                if (AviationRefuelSound.HasCustomClip(stage))
                {
                    _pour = AviationRefuelSound.StartStage(stage, _tank.FuelTankWorldPosition);
                }
                else
                {
                    AviationRefuelSound.PlayNativeFallback(_tank.FuelTankWorldPosition);
                }
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning("AVIATION_FUEL: pour sound dispatch threw (the pour is unaffected): " + exception.Message);
            }
        }

        /// <summary>One fixed step. Re-checks every gate, then moves fuel.</summary>
        internal void Tick(float dt)
        {
            // Calls after Stop, or on a session no longer current, do nothing.
            if (_terminated || !ReferenceEquals(s_current, this)) return;

            try
            {
                string reason = AviationRefuelSession.InterruptionReason(_actor, _tank, _point,
                    _startPosition, _startedMoving, _startedGrounded, ref _inputReleased,
                    (float)_elapsed);
                // The grace is CanPour.GraceSeconds (0.15 s). _elapsed grows only on unpaused,
                // pourable steps, so paused time does not use up the grace.
                if (reason == null && _requireHold && _elapsed > CanPour.GraceSeconds && !UseHeld()) reason = "released";
                if (reason == null && !_inventory.ContainsItem(_item)) reason = "canGone";
                if (reason != null) { Stop(reason); return; }

                // While paused the gates above still run, but no fuel moves and _elapsed stays
                // put; only the bar is refreshed.
                if (IsPaused())
                {
                    AviationRefuelProgressBar.Show(Progress01, _actor.IsNativeActionActive, Label());
                    return;
                }

                // Re-read the can every step.
                var now = StillFuelCan.Read(_item.m_customData);
                // Unknown content stops with "canInvalid", known but empty content with
                // "canEmpty".
                if (!CanPour.IsPourable(now)) { Stop(now.Known ? "canEmpty" : "canInvalid"); return; }
                _canCapacity = now.Capacity;

                // Uses the live configured capacity, so a changed capacity takes effect mid-pour.
                var step = CanPour.Step(now.Units, _tank.FuelUnits, AviationConfig.FuelCapacityUnits,
                    _rate, dt);
                _elapsed += Math.Min(Math.Max(0d, (double)dt), CanPour.MaxStepSeconds);

                if (step.Transferred > 0d)
                {
                    // The tank may accept less than requested; the can is debited by what was
                    // actually added.
                    double added = _tank.AddPouredFuel(step.Transferred);
                    bool intendedEmpty = step.Stop == CanPourStop.CanEmpty;
                    // A step meant to empty the can still writes even if the tank added nothing,
                    // so CanAfter can drop a remainder no larger than one tank ulp.
                    if (added > 0d || intendedEmpty)
                    {
                        // For example can 3.0 with an added value just under 3.0 and intendedEmpty
                        // leaves a remainder within one float ulp of the tank, which becomes 0.
                        double canAfter = CanPour.CanAfter(now.Units, added, intendedEmpty,
                            _tank.FuelUnits);
                        try
                        {
                            StillFuelCan.Write(_item.m_customData,
                                new StillFuelCan.Content { Known = true, Units = canAfter, Capacity = now.Capacity });
                        }
                        catch (Exception exception)
                        {
                            // The matching debit could not be recorded: undo the tank credit so the
                            // tank never keeps fuel that the can did not lose.
                            _tank.UndoPouredFuel(added);
                            UnityEngine.Debug.LogWarning("AVIATION_FUEL: the can could not be debited - the step was undone: " + exception.Message);
                            Stop("canError");
                            return;
                        }

                        // The running totals change only after the debit was saved.
                        _transferred += added;
                        _canUnits = canAfter;

                        if (canAfter <= 0d)
                        {
                            // A drained can is removed from the inventory; the result is kept for
                            // the summary and the log.
                            _canRemoved = _inventory.RemoveItem(_item);
                            if (!_canRemoved)
                            {
                                // Never a refund for fuel already moved: the used-up can simply
                                // stays in the inventory at 0 % and the session ends.
                                UnityEngine.Debug.LogWarning("AVIATION_FUEL: the depleted jerrycan could not be removed (it stays at 0 %).");
                            }
                            Stop("canEmpty");
                            return;
                        }
                    }
                }

                // The live free-room test also stops the pour when the tank reached capacity
                // without the step reporting TankFull.
                if (step.Stop == CanPourStop.TankFull
                    || CanPour.FreeRoom(_tank.FuelUnits, AviationConfig.FuelCapacityUnits) <= 0d)
                {
                    Stop("tankFull");
                    return;
                }

                AviationRefuelProgressBar.Show(Progress01, _actor.IsNativeActionActive, Label());
            }
            catch (Exception exception)
            {
                // Any exception inside a step ends the session with "error" rather than leaving it
                // running.
                UnityEngine.Debug.LogWarning("AVIATION_FUEL: the pour tick threw - stopping: " + exception.Message);
                Stop("error");
            }
        }

        private string Label()
        {
            return CanPour.BarLabel(_tank.FuelUnits, AviationConfig.FuelCapacityUnits,
                _canUnits, _canCapacity);
        }

        /// <summary>
        /// Ends the session exactly once. Fuel already moved is never refunded; the can is saved
        /// per step. A pour that really moved something is recorded on the tank.
        /// </summary>
        internal bool Stop(string reason)
        {
            // Guards a single shutdown: PruneStale, Tick and the cancel helpers may all reach
            // Stop, and later calls return false.
            if (_terminated) return false;
            _terminated = true;

            AviationRefuelProgressBar.Hide();
            if (_animationOwned)
            {
                try { _actor.EndAnimation(); }
                catch (Exception exception)
                {
                    UnityEngine.Debug.LogWarning("AVIATION_REFUEL: ending the animation threw (ignored): " + exception.Message);
                }
                _animationOwned = false;
            }
            if (_pour != null) { AviationRefuelSound.Stop(_pour); _pour = null; }
            // Clears the host slot only when it still holds this session.
            if (ReferenceEquals(s_current, this)) s_current = null;

            // Only "tankFull" and "canEmpty" count as completions; every other reason counts as a
            // cancellation.
            bool completed = reason == "tankFull" || reason == "canEmpty";
            if (completed) DebugCompleteCount++; else DebugCancelCount++;
            DebugLastStop = reason;

            try
            {
                // A pour that moved nothing records nothing on the tank and shows no summary.
                if (_transferred > 0d && _tank != null)
                {
                    _tank.RecordPour(_transferred, "jerrycan, stopped: " + reason);
                    string summary = CanPour.Summary(_transferred, _tank.FuelUnits,
                        AviationConfig.FuelCapacityUnits, _canUnits, _canCapacity, _canRemoved);
                    if (summary != null && _actor != null && _actor.IsValid) _actor.ShowMessage(summary);
                }
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning("AVIATION_FUEL: the pour summary threw (ignored): " + exception.Message);
            }

            UnityEngine.Debug.Log(string.Format(
                "AVIATION_FUEL: jerrycan pour {0} ({1}) - {2:F2} units moved, can {3:F2}{4}, tank {5:F2}.",
                completed ? "finished" : "stopped", reason, _transferred, _canUnits,
                _canRemoved ? " (used up and removed)" : "", _tank != null ? _tank.FuelUnits : 0f));
            return true;
        }

        internal static void CancelOwnedBy(AviationController tank, string reason)
        {
            var session = s_current;
            // Only the current session is considered, and only when it pours into this tank.
            if (session != null && session._tank == tank) session.Stop(reason);
        }

        internal static void CancelAll(string reason)
        {
            var session = s_current;
            if (session != null) session.Stop(reason);
            s_current = null;
        }

        internal static void DebugReset()
        {
            // Cancels any session, then clears the overrides and all counters, including the
            // "debugReset" stop reason that CancelAll just recorded.
            CancelAll("debugReset");
            s_current = null;
            DebugUseHeldOverride = null;
            DebugPausedOverride = null;
            DebugCompleteCount = DebugCancelCount = DebugStartCount = 0;
            DebugLastStop = null;
        }
    }
}
