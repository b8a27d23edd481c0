/*
 * Runs the aircraft's fixed-rate update and records the flight to a black-box recorder. Each
 * physics tick, FixedUpdate works out whether the local player is piloting, reads input or parks
 * the aircraft, and starts or closes a recording when piloting begins or ends. It then runs the
 * physics step through a wrapper that brackets it with recorder calls and writes one sample.
 * Collision callbacks and exit attempts add events to the same recording, using its elapsed time
 * and a per-collider stay summary. Any recorder exception is caught and drops the recorder for
 * that flight, so recording faults stay out of the physics path.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using ValheimAviation.BlackBox;
using UnityEngine;

namespace ValheimAviation
{
    public partial class AviationController : MonoBehaviour, IDestructible
    {
        // Puts the aircraft into its parked state: no throttle, parking brake set,
        // all control inputs centred and no dismount hold in progress.
        public void EnterUnattendedSafeState()
        {
            _throttle01 = 0f;
            _parkingBrake = true;
            _pitchCommand = _pitchInputRaw = _turnInputRaw = _rudderInputRaw = 0f;
            _brakeHeld = false;
            _dismountHeld = false;
            // Zeroing the timer means a later dismount hold starts its progress from nothing
            // rather than from where an earlier hold stopped.
            _dismountHoldTimer = 0f;
        }

        /// <summary>
        /// Called once per physics tick. Each step runs input, then piloting transitions, then the
        /// recorded physics step, then the optional trace log, and that order matters because the
        /// recorder must exist before the step it records.
        /// </summary>
        private void FixedUpdate()
        {
            if (_destroyed) return;
            // The index goes up before the unloaded-world hold can return early, so held ticks
            // still use up step numbers and recorded step indices can skip.
            _stepIndex++;
            bool piloted = IsPilotedByLocalPlayer();
            // When the hold reports true, the rest of the tick is skipped: no input, no recorder
            // transitions and no physics step.
            if (ApplyUnloadedWorldHold(piloted)) return;

            bool uiBlockedNow = false;
            if (piloted)
            {
                // The UI-blocked state is read once per tick and reused for input, physics control
                // and the recorder, so all three agree about the same tick.
                uiBlockedNow = IsUiBlockingInput();
                ReadInputs(uiBlockedNow);
                // A pilot present releases the parking brake on every tick, whatever state was
                // left by an earlier unattended tick.
                _parkingBrake = false;
            }
            else
            {
                // Without a local pilot the safe state is applied again on every tick, so inputs
                // left over from the last pilot can never drive the aircraft.
                EnterUnattendedSafeState();
            }

            // Edge detection on piloting: a recording opens on the first piloted tick and closes
            // on the first tick without a pilot, never on ticks in between.
            if (piloted && !_wasPilotedLastFixedUpdate)
            {
                StartRecorder();
            }
            else if (!piloted && _wasPilotedLastFixedUpdate)
            {
                CloseRecorder("pilotDetached");
            }
            // This must be stored after the checks above, or each tick would compare against
            // itself and no transition would ever be seen.
            _wasPilotedLastFixedUpdate = piloted;

            // Physics runs even when unpiloted. Control authority is passed only when the pilot is
            // present and no UI is blocking input.
            RunOneRecordedPhysicsStep(piloted, uiBlockedNow);

            // Throttled to one line per second of game time. While UI blocks input the deadline
            // does not move, so the first unblocked tick logs at once if the second has already
            // passed.
            if (piloted && !uiBlockedNow && Time.time >= _nextFlightTrace)
            {
                _nextFlightTrace = Time.time + 1f;
                Debug.Log(string.Format(
                    "AVIATION_FLIGHT_TRACE throttle={0:F2} speed={1:F2} air={2:F2} aoa={3:F1} support={4:F2} pitchInput={5:F2} rollInput={6:F2} rudderInput={7:F2} velocity={8:F2} forward={9:F3} up={10:F3} angularVelocity={11:F3} wind={12:F2} dt={13:F4} brake={14} gravity={15:F2} mass={16:F1} pos={17:F2}",
                    _throttle01, _rb.linearVelocity.magnitude, LastAirspeedMps, LastAngleOfAttackDeg,
                    LastGroundContactFraction, _pitchInputRaw, _turnInputRaw, _rudderInputRaw, _rb.linearVelocity,
                    transform.forward, transform.up, _rb.angularVelocity, SampleWorldWind(), Time.fixedDeltaTime,
                    _brakeHeld, Physics.gravity.y, _rb.mass, _rb.position));
            }
        }

        // Runs one physics step with every recorder call wrapped, so a recorder bug disables only
        // this flight's recorder output and never breaks flight physics.
        private void RunOneRecordedPhysicsStep(bool piloted, bool uiBlocked)
        {
            // Toggling before BeginStep means a recorder started by the toggle gets this tick's
            // BeginStep, and one closed by it gets none, because the later calls go through a null
            // reference.
            HandleRecorderEnabledToggle(piloted);
            SafeRecorderCall(() => _recorder?.BeginStep(_stepIndex));
            RunPhysicsStep(piloted, piloted && !uiBlocked);
            if (_recorder != null)
            {
                // Elapsed time grows only while a recorder exists, by one fixed delta per tick.
                // For example, at 0.02 s per tick, 50 ticks give 1.0 s. StartRecorder resets it to
                // zero.
                _recorderElapsedSeconds += Time.fixedDeltaTime;
                // A local copy is captured so EndStep and the sample see the same elapsed value
                // inside their lambdas.
                double elapsed = _recorderElapsedSeconds;
                // Each call is wrapped on its own. If EndStep throws, the recorder becomes null,
                // the sample returns early and Tick turns into a no-op through the
                // null-conditional.
                SafeRecorderCall(() => _recorder?.EndStep(elapsed));
                SafeRecorderCall(() => RecordRegularSample(elapsed, uiBlocked));
                SafeRecorderCall(() => _recorder?.Tick(Time.fixedDeltaTime));
            }
        }

        // Any unexpected recorder exception disables recording for this flight only.
        private void SafeRecorderCall(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogWarning("AVIATION_BLACKBOX_ERROR: recorder integration threw an unexpected exception - disabling recorder for this flight (gameplay unaffected). " + e);
                // The reference is dropped without calling Close. Later recorder calls see null
                // and skip, and a new recording starts only on the next piloting or enable-toggle
                // edge.
                _recorder = null;
            }
        }

        /// <summary>
        /// The recorder has no I/O thread of its own: every record and flush is written
        /// synchronously on the thread that steps the aircraft. This names that thread.
        /// </summary>
        private static string RecorderIoThreadLabel
        {
            get
            {
                System.Threading.Thread thread = System.Threading.Thread.CurrentThread;
                // Unnamed threads get a label built from their managed id, such as "thread-1".
                return string.IsNullOrEmpty(thread.Name) ? "thread-" + thread.ManagedThreadId : thread.Name;
            }
        }

        // Disabling the recorder mid-flight closes the file with `disabledByConfig`; enabling it
        // while piloted starts a new recording.
        private void HandleRecorderEnabledToggle(bool piloted)
        {
            // This is compared with last tick's value, so only a change of the setting acts, not
            // its steady state.
            bool enabled = EffectiveFlightRecorderEnabled;
            // Closing happens only on an enabled-to-disabled change while a recording is open.
            if (!enabled && _recorderEnabledLastFixedUpdate && _recorder != null)
            {
                SafeRecorderCall(() => CloseRecorder("disabledByConfig"));
            }
            else if (enabled && !_recorderEnabledLastFixedUpdate && piloted && _recorder == null)
            {
                SafeRecorderCall(StartRecorder);
            }
            // StartRecorder also sets this flag, so a recording begun by FixedUpdate in the same
            // tick is not seen as a toggle and started twice.
            _recorderEnabledLastFixedUpdate = enabled;
        }

        /// <summary>
        /// A non-null debug override wins over the config value. An override of false turns
        /// recording off even when the config enables it.
        /// </summary>
        private static bool EffectiveFlightRecorderEnabled => DebugFlightRecorderEnabledOverride ?? AviationConfig.FlightRecorderEnabled;

        /// <summary>
        /// Builds one full sample from the rigidbody, derived attitude, environment and aircraft
        /// state. Before building it, the method fires transition events by comparing this tick's
        /// flags with the values stored on the previous sample.
        /// </summary>
        private void RecordRegularSample(double elapsed, bool uiBlocked)
        {
            if (_recorder == null) return;
            Vector3 forward = transform.forward;
            Vector3 up = transform.up;
            Vector3 velocity = _rb.linearVelocity;
            Vector3 angularVelocity = _rb.angularVelocity;
            float dt = Time.fixedDeltaTime;
            // Accelerations come from the change in velocity over one fixed delta. The first
            // sample after StartRecorder has no previous velocity and reports zero.
            Vector3 accelWorld = _hasLastVelocityForAccel
                ? new Vector3(FlightRecorderMath.RateOfChange(_lastVelocityForAccel.x, velocity.x, dt), FlightRecorderMath.RateOfChange(_lastVelocityForAccel.y, velocity.y, dt), FlightRecorderMath.RateOfChange(_lastVelocityForAccel.z, velocity.z, dt))
                : Vector3.zero;
            Vector3 angularAccelWorld = _hasLastVelocityForAccel
                ? new Vector3(FlightRecorderMath.RateOfChange(_lastAngularVelocityForAccel.x, angularVelocity.x, dt), FlightRecorderMath.RateOfChange(_lastAngularVelocityForAccel.y, angularVelocity.y, dt), FlightRecorderMath.RateOfChange(_lastAngularVelocityForAccel.z, angularVelocity.z, dt))
                : Vector3.zero;
            // Stored after use, so the next sample differences against this tick's velocities.
            _lastVelocityForAccel = velocity;
            _lastAngularVelocityForAccel = angularVelocity;
            _hasLastVelocityForAccel = true;

            // World up projected onto the plane at right angles to forward shrinks to near zero
            // when the nose points straight up or down. There heading and bank are undefined, and
            // both are recorded as null.
            Vector3 worldUpOnPlane = Vector3.ProjectOnPlane(Vector3.up, forward);
            bool bankHeadingDefined = FlightRecorderMath.IsBankHeadingDefined(worldUpOnPlane.sqrMagnitude);
            // Heading is measured clockwise from +Z toward +X and wrapped into 0 to 360. Forward
            // (1,0,0) gives 90, (0,0,-1) gives 180 and (-1,0,0) gives -90, which becomes 270.
            float? headingDeg = bankHeadingDefined ? Mathf.Repeat(Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, 360f) : (float?)null;
            // The clamp keeps float drift just past ±1 from making Asin return NaN. For example,
            // forward.y of 0.5 gives a pitch of 30 degrees.
            float pitchDeg = Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f)) * Mathf.Rad2Deg;
            float? bankDeg = null;
            if (bankHeadingDefined)
            {
                Vector3 reference = worldUpOnPlane.normalized;
                bankDeg = FlightRecorderMath.BankDegSigned(reference.x, reference.y, reference.z, up.x, up.y, up.z, forward.x, forward.y, forward.z);
            }
            // Ground speed uses only the horizontal velocity components. Below 0.1 m/s the
            // direction of travel is left null, since a near-zero vector has no meaningful
            // heading.
            float groundSpeedMps = new Vector2(velocity.x, velocity.z).magnitude;
            float? velocityHeadingDeg = groundSpeedMps > 0.1f ? Mathf.Repeat(Mathf.Atan2(velocity.x, velocity.z) * Mathf.Rad2Deg, 360f) : (float?)null;

            // Grounded means at least half of ground contact. Because the stored value starts as
            // null, the first sample only seeds it and a real change fires groundContact or
            // airborne.
            bool grounded = LastGroundContactFraction >= 0.5f;
            if (_lastGroundedForRecorder.HasValue && _lastGroundedForRecorder.Value != grounded) _recorder.RecordEvent(grounded ? "groundContact" : "airborne", elapsed);
            _lastGroundedForRecorder = grounded;

            // Stall is symmetric in angle of attack. A value exactly at the configured angle
            // counts as not stalled.
            bool stalled = LastAngleOfAttackDeg > AviationConfig.StallAngleDeg || LastAngleOfAttackDeg < -AviationConfig.StallAngleDeg;
            if (_lastStalledForRecorder.HasValue && _lastStalledForRecorder.Value != stalled) _recorder.RecordEvent(stalled ? "stallEnter" : "stallExit", elapsed);
            _lastStalledForRecorder = stalled;

            float? waterLevel = _recorder.CachedWaterLevel;
            // Submerged compares the recorder's cached water level with the rigidbody height. With
            // no cached level it is never submerged, and only the dry-to-wet change fires an
            // event.
            bool submerged = waterLevel.HasValue && waterLevel.Value > _rb.position.y;
            if (_lastSubmergedForRecorder.HasValue && !_lastSubmergedForRecorder.Value && submerged) _recorder.RecordEvent("waterEntry", elapsed, w => w.Field("waterLevel", waterLevel));
            _lastSubmergedForRecorder = submerged;

            // Unlike the other flags, a missing previous value counts as false, so an invalid
            // state on the very first sample still fires the event.
            bool lastInvalid = _lastInvalidForRecorder ?? false;
            if (LastInvalidStateThisStep && !lastInvalid) _recorder.RecordEvent("invalidState", elapsed);
            _lastInvalidForRecorder = LastInvalidStateThisStep;

            RecordControlEdgeEventIfChanged(elapsed, uiBlocked);

            Vector3? ambientWindDir = null;
            float? ambientWindIntensity = null;
            // Ambient wind is read only when the environment manager exists, and is otherwise
            // recorded as null.
            if (EnvMan.instance != null)
            {
                ambientWindDir = EnvMan.instance.GetWindDir();
                ambientWindIntensity = EnvMan.instance.GetWindIntensity();
            }
            string gearProbesJson = BuildGearProbesJson();
            // Raw inputs come from the true-raw fields and applied inputs from the commands after
            // processing, so the two can be compared in the recording. Roll applied is taken from
            // the turn input.
            FlightRecorder.SampleInput input = new FlightRecorder.SampleInput
            {
                Position = transform.position,
                RbPosition = _rb.position,
                Rotation = _rb.rotation,
                InertiaTensorRotation = _rb.inertiaTensorRotation,
                Forward = forward,
                Up = up,
                HeadingDeg = headingDeg,
                PitchDeg = pitchDeg,
                BankDeg = bankDeg,
                VelocityWorld = velocity,
                VelocityLocal = transform.InverseTransformDirection(velocity),
                AngularVelocityWorld = angularVelocity,
                AngularVelocityLocal = transform.InverseTransformDirection(angularVelocity),
                AccelWorld = accelWorld,
                AngularAccelWorld = angularAccelWorld,
                GroundSpeedMps = groundSpeedMps,
                AirspeedMps = LastAirspeedMps,
                VerticalSpeedMps = velocity.y,
                VelocityHeadingDeg = velocityHeadingDeg,
                AoaDeg = LastAngleOfAttackDeg,
                SideslipDeg = LastSideslipDeg,
                PitchInputRaw = _pitchTrueRaw,
                PitchInputApplied = _pitchCommand,
                RollInputRaw = _rollTrueRaw,
                RollInputApplied = _turnInputRaw,
                RudderInputRaw = _rudderTrueRaw,
                RudderInputApplied = _rudderInputRaw,
                GasHeldRaw = _gasTrueRaw,
                BrakeHeld = _brakeHeld,
                Throttle01 = _throttle01,
                DismountHoldProgress01 = DismountHoldProgress01,
                UiBlocked = uiBlocked,
                WindVelocity = LastWindVelocity,
                WindSource = _debugWindOverride.HasValue ? "debugOverride" : (AviationConfig.WindEnabled ? "live" : "disabled"),
                WindEnabled = AviationConfig.WindEnabled,
                AmbientWindDir = ambientWindDir,
                AmbientWindIntensityRaw = ambientWindIntensity,
                PropellerVisualDegPerSec = PropellerVisualDegPerSec,
                GroundContactFraction = LastGroundContactFraction,
                WheelGroundContact = _wheelGroundContact,
                GearProbesJson = gearProbesJson,
                GravityY = Physics.gravity.y,
                GravityApplied = _rb.useGravity,
                RbLinearDamping = _rb.linearDamping,
                RbAngularDamping = _rb.angularDamping,
                InertiaTensor = _rb.inertiaTensor,
                WaterImmersion01 = LastWaterImmersion01,
                WaterFloodedFraction01 = _floodedFraction,
                EngineDrowned = _engineDrowned,
                EngineState = (int)_engineState,
                EngineRpm01 = _engineRpm01,
                StormExtrasEnabled = AviationConfig.StormExtrasEnabled,
                StormRawIntensity01 = LastStormRawIntensity01,
                StormGustForce = LastStormGustForce,
                StormGustTorque = LastStormGustTorque,
                StormPointsJson = BuildStormPointsJson(),
                WeatherPreset = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment()?.m_name : null,
                DebugWindActive = EnvMan.instance != null ? EnvMan.instance.m_debugWind : (bool?)null,
                FuelEnabled = AviationConfig.FuelEnabled,
                FuelUnits = _fuelUnits,
                FuelCapacityUnits = AviationConfig.FuelCapacityUnits,
                FuelBurnRateUnitsPerSecond = _lastFuelBurnUnitsPerSecond,
                DamageEnabled = AviationConfig.DamageEnabled,
                Health = _health,
                MaxHealth = AviationConfig.MaxHealth
            };
            // The elapsed time passed here is the same value EndStep received in this tick.
            _recorder.TryRecordSample(elapsed, input);
        }

        // Writes a controlChange event when any raw control input or the UI-blocked state
        // changed since the previous sample.
        private void RecordControlEdgeEventIfChanged(double elapsed, bool uiBlocked)
        {
            // Float inputs use an approximate compare so tiny float noise does not fire events.
            // Booleans compare exactly. Until the first call after StartRecorder the flag is
            // false, so that call only seeds the stored state.
            if (_hasLastControlStateForRecorder &&
                (!Mathf.Approximately(_lastPitchTrueRawForRecorder, _pitchTrueRaw) ||
                 !Mathf.Approximately(_lastRollTrueRawForRecorder, _rollTrueRaw) ||
                 !Mathf.Approximately(_lastRudderTrueRawForRecorder, _rudderTrueRaw) ||
                 _lastBrakeTrueRawForRecorder != _brakeTrueRaw ||
                 _lastGasTrueRawForRecorder != _gasTrueRaw ||
                 _lastUiBlockedForRecorder != uiBlocked))
            {
                // The event also carries the applied values, so a change in raw input can be
                // matched to what the controls actually did.
                _recorder.RecordEvent("controlChange", elapsed, w => w
                    .Field("pitchRaw", _pitchTrueRaw)
                    .Field("rollRaw", _rollTrueRaw)
                    .Field("rudderRaw", _rudderTrueRaw)
                    .Field("brakeRaw", _brakeTrueRaw)
                    .Field("gasRaw", _gasTrueRaw)
                    .Field("pitchApplied", _pitchCommand)
                    .Field("rollApplied", _turnInputRaw)
                    .Field("rudderApplied", _rudderInputRaw)
                    .Field("uiBlocked", uiBlocked));
            }
            // The snapshot is updated on every call, whether or not an event fired, so each
            // comparison is against the previous tick only.
            _lastPitchTrueRawForRecorder = _pitchTrueRaw;
            _lastRollTrueRawForRecorder = _rollTrueRaw;
            _lastRudderTrueRawForRecorder = _rudderTrueRaw;
            _lastBrakeTrueRawForRecorder = _brakeTrueRaw;
            _lastGasTrueRawForRecorder = _gasTrueRaw;
            _lastUiBlockedForRecorder = uiBlocked;
            _hasLastControlStateForRecorder = true;
        }

        /// <summary>
        /// Turns the per-probe gear detail into a JSON array of objects, such as "[{...},{...}]"
        /// for two probes. It returns null when there are no probes, and a probe without a hit
        /// normal writes null normal components.
        /// </summary>
        private string BuildGearProbesJson()
        {
            if (_gearProbeDetailForRecorder.Count == 0) return null;
            StringBuilder sb = new StringBuilder();
            sb.Append('[');
            for (int i = 0; i < _gearProbeDetailForRecorder.Count; i++)
            {
                // A comma goes before every element except the first, so no trailing separator is
                // written.
                if (i > 0) sb.Append(',');
                GearProbeDetail probe = _gearProbeDetailForRecorder[i];
                JsonObjectWriter w = new JsonObjectWriter()
                    .Field("name", probe.Name)
                    .Field("hit", probe.Hit)
                    .Field("clearanceMeters", probe.ClearanceMeters)
                    .Field("weight", probe.Weight)
                    .Field("hitColliderName", probe.HitColliderName)
                    .Field("hitLayerName", probe.HitLayerName)
                    .Field("normalX", probe.HitNormal.HasValue ? probe.HitNormal.Value.x : (float?)null)
                    .Field("normalY", probe.HitNormal.HasValue ? probe.HitNormal.Value.y : (float?)null)
                    .Field("normalZ", probe.HitNormal.HasValue ? probe.HitNormal.Value.z : (float?)null);
                sb.Append(w.ToString());
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Per-flight tracking state is reset before the enabled check, so even when recording is
        /// off the next enabled start begins with fresh edge detection.
        /// </summary>
        private void StartRecorder()
        {
            _flightRealtimeStart = Time.realtimeSinceStartupAsDouble;
            _recorderElapsedSeconds = 0.0;
            _lastGroundedForRecorder = null;
            _lastStalledForRecorder = null;
            _lastSubmergedForRecorder = null;
            _lastInvalidForRecorder = null;
            _hasLastVelocityForAccel = false;
            _hasLastControlStateForRecorder = false;
            _collisionStays.Clear();
            _recorderEnabledLastFixedUpdate = EffectiveFlightRecorderEnabled;
            if (!EffectiveFlightRecorderEnabled)
            {
                _recorder = null;
                return;
            }
            FlightRecorder.HeaderInfo header = new FlightRecorder.HeaderInfo
            {
                RunSessionId = RunSessionId,
                AircraftId = _aircraftId,
                UtcStartIso = DateTime.UtcNow.ToString("o"),
                MonotonicStartSeconds = _flightRealtimeStart,
                Sequence = _nextFlightSequence++,
                PluginVersion = ValheimAviationPlugin.PluginVersion,
                BuildFingerprint = FlightRecorder.TryComputeFileFingerprint(typeof(AviationController).Assembly.Location),
                BundleFingerprint = FlightRecorder.TryComputeFileFingerprint(ValheimAviationPlugin.LastLoadedBundlePath),
                GameVersion = global::Version.GetVersionString(false),
                UnityVersion = Application.unityVersion,
                GravityY = Physics.gravity.y,
                FixedDeltaTime = Time.fixedDeltaTime,
                SolverIterations = _rb.solverIterations,
                SolverVelocityIterations = _rb.solverVelocityIterations,
                SampleHz = AviationConfig.FlightRecorderSampleHz,
                TerrainPollHz = AviationConfig.FlightRecorderTerrainPollHz,
                MaxBytesPerFlight = AviationConfig.FlightRecorderMaxBytesPerFlight,
                MaxTotalBytes = AviationConfig.FlightRecorderMaxTotalBytes,
                ConfigSnapshotJson = AviationConfig.DumpJsonForRecorder()
            };
            // TryStart may return null, which the null-conditionals below allow for. In that case
            // no mount event is written and the path shown is null.
            _recorder = FlightRecorder.TryStart(header, AviationConfig.FlightRecorderSampleHz, AviationConfig.FlightRecorderTerrainPollHz, AviationConfig.FlightRecorderFlushIntervalSeconds, AviationConfig.FlightRecorderMaxBytesPerFlight, AviationConfig.FlightRecorderMaxTotalBytes);
            DebugLastRecorderFilePath = _recorder?.FilePath;
            _recorder?.RecordEvent("mount", 0.0);
            FlushPendingFuelEvents();
            FlushPendingDamageEvents();
        }

        private void CloseRecorder(string reason)
        {
            // Closing with no open recording does nothing. Clearing the stay summaries means
            // collision callbacks from a closed flight find nothing to report.
            if (_recorder == null) return;
            _recorder.Close(reason, _recorderElapsedSeconds);
            _recorder = null;
            _collisionStays.Clear();
        }

        /// <summary>
        /// Opens a stay summary keyed by the partner collider's instance id and writes a
        /// collisionEnter event. Entering the same collider again replaces its earlier summary and
        /// restarts its start time.
        /// </summary>
        internal void RecordCollisionEnter(Collision collision)
        {
            SafeRecorderCall(() =>
            {
                if (_recorder == null) return;
                double elapsed = _recorderElapsedSeconds;
                string otherName = collision.collider != null ? collision.collider.name : null;
                string otherLayer = collision.collider != null ? LayerMask.LayerToName(collision.collider.gameObject.layer) : null;
                _collisionStays[collision.collider.GetInstanceID()] = new CollisionStaySummary { StartElapsed = elapsed, LastFlushElapsed = elapsed, StayCount = 0, OtherName = otherName, OtherLayer = otherLayer };
                // Only the first contact point is reported. With no contacts, point and normal
                // fields are null.
                ContactPoint contact = collision.contactCount > 0 ? collision.GetContact(0) : default;
                Collider other = collision.collider;
                Rigidbody otherBody = other != null ? other.attachedRigidbody : null;
                ItemDrop droppedItem = other != null ? other.GetComponentInParent<ItemDrop>() : null;
                // Picks whichever side of the first contact belongs to this aircraft's rigidbody:
                // the contact's own collider if it is attached to it, and otherwise the other
                // collider.
                Collider own = collision.contactCount > 0 ? (contact.thisCollider != null && contact.thisCollider.attachedRigidbody == _rb ? contact.thisCollider : contact.otherCollider) : null;
                _recorder.RecordEvent("collisionEnter", elapsed, w => w
                    .Field("otherName", otherName)
                    .Field("otherHierarchy", CollisionHierarchy(other != null ? other.transform : null))
                    .Field("ownCollider", own != null ? own.name : null)
                    .Field("otherItemRoot", droppedItem != null ? droppedItem.name : null)
                    .Field("otherBodyName", otherBody != null ? otherBody.name : null)
                    .Field("otherBodyMassKg", otherBody != null ? otherBody.mass : (float?)null)
                    .Field("otherBodyKinematic", otherBody != null && otherBody.isKinematic)
                    .Field("otherSizeX", other != null ? other.bounds.size.x : (float?)null)
                    .Field("otherSizeY", other != null ? other.bounds.size.y : (float?)null)
                    .Field("otherSizeZ", other != null ? other.bounds.size.z : (float?)null)
                    .Field("otherType", collision.collider != null ? collision.collider.GetType().Name : null)
                    .Field("otherLayer", otherLayer)
                    .Field("contactCount", collision.contactCount)
                    .Field("pointX", collision.contactCount > 0 ? contact.point.x : (float?)null)
                    .Field("pointY", collision.contactCount > 0 ? contact.point.y : (float?)null)
                    .Field("pointZ", collision.contactCount > 0 ? contact.point.z : (float?)null)
                    .Field("normalX", collision.contactCount > 0 ? contact.normal.x : (float?)null)
                    .Field("normalY", collision.contactCount > 0 ? contact.normal.y : (float?)null)
                    .Field("normalZ", collision.contactCount > 0 ? contact.normal.z : (float?)null)
                    .Field("relativeVelocityMps", collision.relativeVelocity.magnitude)
                    .Field("impulseNs", collision.impulse.magnitude));
            });
        }

        // Builds the name path of a collision partner and up to five of its ancestors,
        // keeping only the trailing part when it grows too long.
        private static string CollisionHierarchy(Transform node)
        {
            if (node == null) return null;
            string path = node.name;
            const int maxDepth = 5;
            const int maxPathLength = 384;
            // At most five ancestors are added, so the path holds up to six names, such as
            // "B/A/Rock" for a node "Rock" under A under B.
            for (int depth = 0; depth < maxDepth && node.parent != null; depth++)
            {
                node = node.parent;
                path = node.name + "/" + path;
            }
            // Trimming keeps the last 384 characters, which can cut the first name in the path
            // partway through.
            return path.Length <= maxPathLength
                ? path
                : path.Substring(path.Length - maxPathLength);
        }

        /// <summary>
        /// Counts stay callbacks for colliders that have a summary, meaning ones entered while
        /// recording. It emits a collisionStay event once the configured interval has passed since
        /// the last flush, then resets the count.
        /// </summary>
        internal void RecordCollisionStay(Collision collision)
        {
            SafeRecorderCall(() =>
            {
                if (_recorder == null) return;
                int key = collision.collider.GetInstanceID();
                if (!_collisionStays.TryGetValue(key, out CollisionStaySummary summary)) return;
                summary.StayCount++;
                double elapsed = _recorderElapsedSeconds;
                // For example, with a 1 s interval, the first stay callback at least 1 s after the
                // last flush writes the event with the step count gathered since then.
                if (elapsed - summary.LastFlushElapsed >= CollisionStaySummaryIntervalSeconds)
                {
                    _recorder.RecordEvent("collisionStay", elapsed, w => w
                        .Field("otherName", summary.OtherName)
                        .Field("otherLayer", summary.OtherLayer)
                        .Field("intervalSeconds", elapsed - summary.LastFlushElapsed)
                        .Field("stayStepCount", summary.StayCount)
                        .Field("relativeVelocityMps", collision.relativeVelocity.magnitude)
                        .Field("impulseNs", collision.impulse.magnitude));
                    summary.LastFlushElapsed = elapsed;
                    summary.StayCount = 0;
                }
                // The updated summary is stored back under its key, so the count and flush time
                // carry over to the next callback.
                _collisionStays[key] = summary;
            });
        }

        /// <summary>
        /// Removes the collider's summary and reports how long the contact lasted and how many stay
        /// steps followed the last flush.
        /// </summary>
        internal void RecordCollisionExit(Collision collision)
        {
            SafeRecorderCall(() =>
            {
                if (_recorder == null) return;
                double elapsed = _recorderElapsedSeconds;
                int key = collision.collider.GetInstanceID();
                _collisionStays.TryGetValue(key, out CollisionStaySummary summary);
                _collisionStays.Remove(key);
                _recorder.RecordEvent("collisionExit", elapsed, w => w
                    .Field("otherName", collision.collider != null ? collision.collider.name : summary.OtherName)
                    .Field("otherLayer", summary.OtherLayer)
                    .Field("durationSeconds", elapsed - summary.StartElapsed)
                    .Field("stayStepCount", summary.StayCount));
            });
        }

        // Records an exit attempt together with the values it was judged on.
        public void RecordExitAttemptEvent(string outcome, string rejection, float speedMps, float angularSpeedRadPerSec, float tiltFromUpDeg, bool submerged, string blockingDescription)
        {
            // Wrapped like the collision callbacks. It writes nothing while no recording is open,
            // and uses the current elapsed time.
            SafeRecorderCall(() =>
            {
                if (_recorder == null) return;
                double elapsed = _recorderElapsedSeconds;
                _recorder.RecordEvent("exitAttempt", elapsed, w => w
                    .Field("outcome", outcome)
                    .Field("rejection", rejection)
                    .Field("speedMps", speedMps)
                    .Field("angularSpeedRadPerSec", angularSpeedRadPerSec)
                    .Field("tiltFromUpDeg", tiltFromUpDeg)
                    .Field("submerged", submerged)
                    .Field("blockingDescription", blockingDescription));
            });
        }

        internal AviationParkedTiltMonitor DebugParkedTilt => _parkedTilt;
    }
}
