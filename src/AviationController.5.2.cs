/*
 * Writes the aircraft's flight black-box log and runs one fixed physics step, along with two
 * one-shot diagnostics that log how the hull settles after spawning and how the pilot gets clear
 * after leaving it in water. StartRecorder resets per-flight state and opens a recorder, and
 * CloseRecorder ends it. While the recorder is active, collision callbacks, control changes and
 * exit attempts become events timed by _recorderElapsedSeconds. Collision enter, stay and exit
 * share the _collisionStays dictionary, keyed by collider instance id, so stay and exit events can
 * report counts and durations. RunPhysicsStep calls the force stages in a fixed order, returns
 * early once _destroyed is set, and then advances both diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using ValheimAviation.BlackBox;

namespace ValheimAviation;

public partial class AviationController : MonoBehaviour, IDestructible
{
    /// <summary>
    /// Logs a controlChange event only when a raw input differs from the last snapshot. Raw pitch,
    /// roll and rudder use Mathf.Approximately, and brake, gas and uiBlocked are compared exactly.
    /// The applied values are logged but play no part in the test, so a change in them alone writes
    /// nothing.
    /// </summary>
    private void RecordControlEdgeEventIfChanged(double elapsed, bool uiBlocked)
    {
        if (!_hasLastControlStateForRecorder
            || !Mathf.Approximately(_lastPitchTrueRawForRecorder, _pitchTrueRaw)
            || !Mathf.Approximately(_lastRollTrueRawForRecorder, _rollTrueRaw)
            || !Mathf.Approximately(_lastRudderTrueRawForRecorder, _rudderTrueRaw)
            || _lastBrakeTrueRawForRecorder != _brakeTrueRaw
            || _lastGasTrueRawForRecorder != _gasTrueRaw
            || _lastUiBlockedForRecorder != uiBlocked)
        {
            // The first call after StartRecorder clears the flag only primes the baseline, so a
            // flight does not open with a spurious change event.
            if (_hasLastControlStateForRecorder)
            {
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
        }

        // The snapshot is refreshed on every call, changed or not, so each later comparison is
        // against the previous call and not against the last logged event.
        _lastPitchTrueRawForRecorder = _pitchTrueRaw;
        _lastRollTrueRawForRecorder = _rollTrueRaw;
        _lastRudderTrueRawForRecorder = _rudderTrueRaw;
        _lastBrakeTrueRawForRecorder = _brakeTrueRaw;
        _lastGasTrueRawForRecorder = _gasTrueRaw;
        _lastUiBlockedForRecorder = uiBlocked;
        _hasLastControlStateForRecorder = true;
    }

    /// <summary>
    /// Returns a JSON array with one object per gear probe from the last ground-contact pass, or
    /// null when that list is empty. For example, two probes give "[{...},{...}]" with a comma only
    /// before the second.
    /// </summary>
    private string BuildGearProbesJson()
    {
        if (_gearProbeDetailForRecorder.Count == 0) return null;
        var sb = new StringBuilder();
        sb.Append('[');
        for (var i = 0; i < _gearProbeDetailForRecorder.Count; i++)
        {
            if (i > 0) sb.Append(',');
            var p = _gearProbeDetailForRecorder[i];
            // When a probe has no HitNormal, the ?. operator turns all three normal components
            // into null values.
            var writer = new JsonObjectWriter()
                .Field("name", p.Name)
                .Field("hit", p.Hit)
                .Field("clearanceMeters", p.ClearanceMeters)
                .Field("weight", p.Weight)
                .Field("hitColliderName", p.HitColliderName)
                .Field("hitLayerName", p.HitLayerName)
                .Field("normalX", p.HitNormal?.x)
                .Field("normalY", p.HitNormal?.y)
                .Field("normalZ", p.HitNormal?.z);
            // StringBuilder.Append(object) appends the writer's ToString() text, which here is the
            // finished object.
            sb.Append(writer);
        }
        sb.Append(']');
        return sb.ToString();
    }

    private void StartRecorder()
    {
        // All per-flight state is reset before the enabled check, so a flight with recording off
        // still starts clean and cannot inherit stale edges, collision summaries or acceleration
        // history.
        _flightRealtimeStart = Time.realtimeSinceStartupAsDouble;
        _recorderElapsedSeconds = 0.0;
        _lastGroundedForRecorder = null;
        _lastStalledForRecorder = null;
        _lastSubmergedForRecorder = null;
        _lastInvalidForRecorder = null;
        _hasLastVelocityForAccel = false;
        _hasLastControlStateForRecorder = false;
        _collisionStays.Clear();
        // Stores the setting in force at start, to compare with its value on later steps.
        _recorderEnabledLastFixedUpdate = EffectiveFlightRecorderEnabled;

        if (!EffectiveFlightRecorderEnabled)
        {
            _recorder = null;
            return;
        }

        // The flight sequence number is taken and incremented inside this initializer, so it
        // advances only for flights that try to record.
        var header = new FlightRecorder.HeaderInfo
        {
            RunSessionId = RunSessionId,
            AircraftId = _aircraftId,
            UtcStartIso = DateTime.UtcNow.ToString("o"),
            MonotonicStartSeconds = _flightRealtimeStart,
            Sequence = _nextFlightSequence++,
            PluginVersion = "0.1.2",
            BuildFingerprint = FlightRecorder.TryComputeFileFingerprint(typeof(AviationController).Assembly.Location),
            BundleFingerprint = FlightRecorder.TryComputeFileFingerprint(ValheimAviationPlugin.LastLoadedBundlePath),
            GameVersion = global::Version.GetVersionString(),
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

        // TryStart's result can be null. The null-conditional calls below then skip the file path
        // and the mount event.
        _recorder = FlightRecorder.TryStart(
            header,
            AviationConfig.FlightRecorderSampleHz,
            AviationConfig.FlightRecorderTerrainPollHz,
            AviationConfig.FlightRecorderFlushIntervalSeconds,
            AviationConfig.FlightRecorderMaxBytesPerFlight,
            AviationConfig.FlightRecorderMaxTotalBytes);

        DebugLastRecorderFilePath = _recorder?.FilePath;
        // mount is written at elapsed 0.0 so that it comes first among this flight's events.
        _recorder?.RecordEvent("mount", 0.0);
        // These run after the mount event, so any event they write lands after it in the log.
        FlushPendingFuelEvents();
        FlushPendingDamageEvents();
    }

    /// <summary>
    /// Does nothing when no recorder is open, so a second call, or a call on a flight that was
    /// never recorded, does nothing. Clearing the stay summaries stops entries from one flight
    /// feeding stay or exit events in the next.
    /// </summary>
    private void CloseRecorder(string reason)
    {
        if (_recorder == null) return;
        _recorder.Close(reason, _recorderElapsedSeconds);
        _recorder = null;
        _collisionStays.Clear();
    }

    internal void RecordCollisionEnter(Collision collision)
    {
        SafeRecorderCall(() =>
        {
            if (_recorder == null) return;
            var elapsed = _recorderElapsedSeconds;
            var otherName = collision.collider != null ? collision.collider.name : null;
            var otherLayer = collision.collider != null
                ? LayerMask.LayerToName(collision.collider.gameObject.layer) : null;
            // A new enter for the same collider replaces its summary, so duration and stay count
            // restart from this contact.
            _collisionStays[collision.collider.GetInstanceID()] = new CollisionStaySummary
            {
                StartElapsed = elapsed,
                LastFlushElapsed = elapsed,
                StayCount = 0,
                OtherName = otherName,
                OtherLayer = otherLayer
            };
            // With no contacts, contact is the default struct, and every point and normal field
            // below is written as null rather than a zero vector.
            var contact = collision.contactCount > 0 ? collision.GetContact(0) : default;
            var other = collision.collider;
            var otherBody = other != null ? other.attachedRigidbody : null;
            var droppedItem = other != null ? other.GetComponentInParent<ItemDrop>() : null;
            // Picks whichever collider of the first contact belongs to this aircraft's rigidbody.
            // If thisCollider is not attached to _rb, otherCollider is taken as the aircraft's
            // own.
            var own = collision.contactCount > 0
                ? (contact.thisCollider != null && contact.thisCollider.attachedRigidbody == _rb
                    ? contact.thisCollider : contact.otherCollider)
                : null;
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

    /// <summary>
    /// Builds a slash path from the node up through at most five parents, so at most six names,
    /// e.g. "Root/Branch/Leaf". Anything over 384 characters keeps the last 384, so the leaf names
    /// survive.
    /// </summary>
    private static string CollisionHierarchy(Transform node)
    {
        if (node == null) return null;
        var path = node.name;
        for (var i = 0; i < 5 && node.parent != null; i++)
        {
            node = node.parent;
            path = node.name + "/" + path;
        }
        return path.Length > 384 ? path.Substring(path.Length - 384) : path;
    }

    /// <summary>
    /// Counts physics steps of ongoing contact and emits a collisionStay event at most once per two
    /// seconds of recorder time per collider. Colliders with no enter summary are ignored,
    /// including contacts that began before this recorder opened.
    /// </summary>
    internal void RecordCollisionStay(Collision collision)
    {
        SafeRecorderCall(() =>
        {
            if (_recorder == null) return;
            var id = collision.collider.GetInstanceID();
            if (!_collisionStays.TryGetValue(id, out var summary)) return;
            summary.StayCount++;
            var elapsed = _recorderElapsedSeconds;
            // Example: a summary flushed at 1.0s with one stay per step emits at 3.0s or later
            // with intervalSeconds near 2.0 and the step count since then. It then restarts the
            // interval and zeroes the count. Velocity and impulse describe only the current step.
            if (elapsed - summary.LastFlushElapsed >= 2.0)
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
            // The updated summary is stored back, so the count and flush time carry into the next
            // stay call.
            _collisionStays[id] = summary;
        });
    }

    internal void RecordCollisionExit(Collision collision)
    {
        SafeRecorderCall(() =>
        {
            if (_recorder == null) return;
            var elapsed = _recorderElapsedSeconds;
            var id = collision.collider.GetInstanceID();
            // The entry is removed before logging, so further stay callbacks for this collider are
            // ignored until a new enter creates one.
            _collisionStays.TryGetValue(id, out var summary);
            _collisionStays.Remove(id);
            _recorder.RecordEvent("collisionExit", elapsed, w => w
                .Field("otherName", collision.collider != null ? collision.collider.name : summary.OtherName)
                .Field("otherLayer", summary.OtherLayer)
                .Field("durationSeconds", elapsed - summary.StartElapsed)
                .Field("stayStepCount", summary.StayCount));
        });
    }

    /// <summary>
    /// Records an exit attempt's outcome as a structured black-box event.
    /// </summary>
    public void RecordExitAttemptEvent(string outcome, string rejection, float speedMps, float angularSpeedRadPerSec, float tiltFromUpDeg, bool submerged, string blockingDescription)
    {
        SafeRecorderCall(() =>
        {
            if (_recorder == null) return;
            var elapsed = _recorderElapsedSeconds;
            // The time stamp is the current recorder elapsed time, so this event sorts with the
            // others from the same flight.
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

    /// <summary>
    /// Order matters. Damage comes first and may destroy the aircraft. Water and rotor stages are
    /// each followed by another _destroyed check before later stages touch the rigidbody.
    /// Propulsion runs before ground physics because its forward thrust is fed in there.
    /// </summary>
    private void RunPhysicsStep(bool piloted, bool controlsActive)
    {
        if (AviationConfig.DamageEnabled)
        {
            ApplyPendingImpactDamage(Time.fixedDeltaTime);
        }

        // The damage applied above can destroy this aircraft - bail out before any later
        // code assumes it still exists.
        if (_destroyed)
        {
            return;
        }

        if (AviationConfig.NoiseEnabled)
        {
            UpdateEngineNoiseAndAttackEligibility(Time.fixedDeltaTime);
        }

        _vegetationContacts?.Tick(Time.fixedDeltaTime);

        // Pitch command slews toward the raw input at 2.5 units per second. At a 0.02s fixed step
        // that is 0.05 per step, so going from 0 to 1 takes 0.4s. It snaps to 0 while controls are
        // inactive.
        _pitchCommand = controlsActive
            ? Mathf.MoveTowards(_pitchCommand, _pitchInputRaw, 2.5f * Time.fixedDeltaTime)
            : 0.0f;
        // Cleared each step so that later stages in this step can set it afresh.
        LastInvalidStateThisStep = false;

        var recordStepGeometry = _recorder != null && _recorder.IsActive;
        // Per-probe detail is gathered only while a recorder is active. Passing null otherwise
        // skips that bookkeeping.
        var groundFraction = GroundContactFraction(out var toSurface, recordStepGeometry ? _gearProbeDetailForRecorder : null);
        _decayGroundFraction = groundFraction;
        _decayStepPiloted = piloted;
        var wind = SampleWorldWind();
        LastWindVelocity = wind;
        // Air-relative velocity. For example, moving 20 m/s north into a 5 m/s northward wind
        // gives 15 m/s through the air, which propulsion and aerodynamics use.
        var velocity = _rb.linearVelocity - wind;

        if (_rb.useGravity)
        {
            RecordForce("gravity", false, ForceMode.Acceleration, Physics.gravity);
        }
        else
        {
            // A zero gravity entry with an explanation is still logged, so the force log states
            // that gravity was absent instead of leaving a gap.
            SafeRecorderCall(() => _recorder?.LogForce("gravity", false, ForceMode.Acceleration, Vector3.zero,
                false, "Rigidbody.useGravity is false this step - PhysX applied no automatic gravity"));
        }

        ApplyWaterPhysics();
        if (_destroyed) return;
        StepEngineLifecycle(Time.fixedDeltaTime);
        StepRotor(Time.fixedDeltaTime);
        if (_destroyed) return;
        var thrustForward = ApplyPropulsion(controlsActive, groundFraction, toSurface, velocity.magnitude);
        ApplyGroundPhysics(piloted, controlsActive, groundFraction, toSurface, thrustForward);
        ApplyAerodynamics(groundFraction, toSurface, velocity);
        ApplyStormGusts(groundFraction, wind);

        // The spawn-settle diagnostic only advances while nobody is flying the aircraft.
        if (!piloted)
        {
            UpdateSpawnSettleDiagnostic(groundFraction);
        }

        UpdateWaterEscapeDiagnostic();
    }

    /// <summary>
    /// One-shot. After it is started it accumulates physics time and logs once, when the hull has
    /// stayed still for 25 consecutive steps (0.5s at a 0.02s step) or when 15 seconds pass,
    /// whichever comes first.
    /// </summary>
    private void UpdateSpawnSettleDiagnostic(float groundFraction)
    {
        if (_settleDiagnosticLogged || !_settleDiagnosticStarted) return;

        _settleDiagnosticElapsedSeconds += Time.fixedDeltaTime;
        var elapsed = _settleDiagnosticElapsedSeconds;
        var speed = _rb.linearVelocity.magnitude;
        var angularSpeed = _rb.angularVelocity.magnitude;
        _settleDiagnosticMaxSpeed = Mathf.Max(_settleDiagnosticMaxSpeed, speed);
        _settleDiagnosticMaxAngularSpeed = Mathf.Max(_settleDiagnosticMaxAngularSpeed, angularSpeed);
        // Both linear and angular speed must be under 0.05 in the same step. Any step above either
        // threshold resets the streak to zero.
        _settleDiagnosticSettledStreak = speed < 0.05f && angularSpeed < 0.05f
            ? _settleDiagnosticSettledStreak + 1
            : 0;

        var settled = _settleDiagnosticSettledStreak >= 25;
        var timedOut = elapsed >= 15.0f;
        if (!settled && !timedOut) return;

        var finalTiltFromUpDeg = Vector3.Angle(transform.up, Vector3.up);
        var supported = AviationExitPlacement.HasNearbyHullSupport(_rb, AviationConfig.GroundedRayLengthMeters, out var nearestHullClearance);
        // The support check counts only when the hull settled. A timeout reports n/a even though
        // the probe has already run.
        var supportState = !settled
            ? "n/a (never settled)"
            : supported
                ? "resting (hull/gear proximity detected)"
                : "UNSUPPORTED (settled at low speed with no nearby hull/gear contact detected - precarious balance or measurement gap)";

        // An infinite nearestHullClearance means the support probe found no hull within range, and
        // it is printed as none-found.
        Debug.Log(
            $"AVIATION_SPAWN_SETTLE: {(settled ? "settled" : "TIMEOUT-not-settled")} after {elapsed:F2}s (accumulated physics time), " +
            $"initialTiltFromUp={_settleDiagnosticInitialTiltFromUpDeg:F1}deg, finalTiltFromUp={finalTiltFromUpDeg:F1}deg, " +
            $"maxSpeed={_settleDiagnosticMaxSpeed:F2}m/s, maxAngularSpeed={_settleDiagnosticMaxAngularSpeed:F3}rad/s, " +
            $"finalGroundContactFraction={groundFraction:F2}, finalSpeed={speed:F3}m/s, finalAngularSpeed={angularSpeed:F3}rad/s, " +
            $"supportState={supportState}, measuredHullClearance=" +
            (float.IsInfinity(nearestHullClearance) ? "none-found" : nearestHullClearance.ToString("F2") + "m") + ".");
        // Setting this flag makes every later call return at the first line.
        _settleDiagnosticLogged = true;
    }

    /// <summary>
    /// Arms the one-shot observation window handled by <see cref="UpdateWaterEscapeDiagnostic"/>.
    /// </summary>
    public void StartWaterEscapeDiagnostic(Vector3 selectedExitPoint, Transform playerTransform, float waterSurfaceY)
    {
        // Minimum clearance starts at +infinity so the first measurement always replaces it. Hull
        // position and velocity are captured at detach time for the logs that follow.
        _waterEscapeDiagnosticActive = true;
        _waterEscapeDiagnosticLogged = false;
        _waterEscapeImmediateLogged = false;
        _waterEscapeDiagnosticElapsedSeconds = 0.0f;
        _waterEscapeSelectedPoint = selectedExitPoint;
        _waterEscapeSurfaceY = waterSurfaceY;
        _waterEscapePlayerTransform = playerTransform;
        _waterEscapeMinCapsuleClearanceToHull = float.PositiveInfinity;
        _waterEscapeMinClearanceBlocker = null;
        _waterEscapeHullVelocityAtDetach = _rb.linearVelocity;
        _waterEscapeHullPositionAtDetach = _rb.position;
    }

    /// <summary>
    /// Runs once per physics step while armed. It ends the window with a single log line when the
    /// local player remounts, when the player transform is gone, or after 3 seconds of accumulated
    /// physics time, checked in that order.
    /// </summary>
    private void UpdateWaterEscapeDiagnostic()
    {
        if (!_waterEscapeDiagnosticActive || _waterEscapeDiagnosticLogged)
        {
            return;
        }

        // The local player re-mounting this aircraft ends the observation window.
        if (IsPilotedByLocalPlayer())
        {
            Debug.Log(
                $"AVIATION_WATER_ESCAPE: interrupted-remount after {_waterEscapeDiagnosticElapsedSeconds:F2}s - " +
                $"the local player re-attached to THIS aircraft before the observation window completed; " +
                $"swim/surface outcome unverified from this point. " +
                $"selectedPoint={_waterEscapeSelectedPoint:F2}, " +
                $"minCapsuleClearanceSoFar={_waterEscapeMinCapsuleClearanceToHull:F2}m.");
            _waterEscapeDiagnosticActive = false;
            _waterEscapeDiagnosticLogged = true;
            return;
        }

        // Unity's overloaded == reports a destroyed Transform as null, so this also catches a
        // despawned player object.
        if (_waterEscapePlayerTransform == null)
        {
            Debug.Log(
                $"AVIATION_WATER_ESCAPE: interrupted-destroyed after {_waterEscapeDiagnosticElapsedSeconds:F2}s - " +
                $"selectedPoint={_waterEscapeSelectedPoint:F2}, " +
                $"hullPositionAtDetach={_waterEscapeHullPositionAtDetach:F2}, " +
                $"hullVelocityAtDetach={_waterEscapeHullVelocityAtDetach:F2} " +
                $"({_waterEscapeHullVelocityAtDetach.magnitude:F2}m/s), " +
                $"minCapsuleClearanceSoFar={_waterEscapeMinCapsuleClearanceToHull:F2}m. " +
                "Player transform became unavailable before the observation window completed - " +
                "swim/surface outcome unverified.");
            _waterEscapeDiagnosticActive = false;
            _waterEscapeDiagnosticLogged = true;
            return;
        }

        // The immediate sample is logged once, on the first step this diagnostic observes, before
        // any time is accumulated. It gives a baseline to compare with the window-end line.
        if (!_waterEscapeImmediateLogged)
        {
            _waterEscapeImmediateLogged = true;
            var immediatePos = _waterEscapePlayerTransform.position;
            var immediateRb = _waterEscapePlayerTransform.GetComponent<Rigidbody>();
            var immediateCapsuleClearance = ClosestCapsuleDistanceToHull(
                _waterEscapePlayerTransform, out var immediateCapsuleRadius, out var capsuleCenterStr, out var immediateBlocker);
            Debug.Log(
                $"AVIATION_WATER_ESCAPE_IMMEDIATE: selectedPoint={_waterEscapeSelectedPoint:F2}, " +
                $"actualTransformPos={immediatePos:F2}, actualRigidbodyPos=" +
                (immediateRb != null ? immediateRb.position.ToString("F2") : "no-rigidbody-found") +
                $", transformRigidbodyDeltaMeters=" + (immediateRb != null ? Vector3.Distance(immediatePos, immediateRb.position).ToString("F3") : "n/a") +
                $", avatarCapsule=[{capsuleCenterStr}, radius={immediateCapsuleRadius:F2}m], " +
                $"immediateCapsuleClearance={immediateCapsuleClearance:F2}m, " +
                $"immediateBlocker={immediateBlocker ?? "none"}, " +
                $"likelyAlreadyTouchingHull={immediateCapsuleClearance <= 0.05f}. " +
                "NOTE: sampled on the first physics step this diagnostic observed after detach - " +
                "compare against the AVIATION_WATER_ESCAPE window-end line below to distinguish " +
                "'never placed clear' from 'placed clear, then pulled back'.");
        }

        _waterEscapeDiagnosticElapsedSeconds += Time.fixedDeltaTime;
        var avatarPos = _waterEscapePlayerTransform.position;
        var captureCapsuleClearance = ClosestCapsuleDistanceToHull(
            _waterEscapePlayerTransform, out var capsuleRadius, out var windowEndCapsuleCenterStr, out var windowEndBlocker);
        // The nearest blocker is remembered together with the smallest clearance, so the final log
        // names the collider behind the minimum and not the one at window end.
        if (captureCapsuleClearance < _waterEscapeMinCapsuleClearanceToHull)
        {
            _waterEscapeMinCapsuleClearanceToHull = captureCapsuleClearance;
            _waterEscapeMinClearanceBlocker = windowEndBlocker;
        }

        // The window closes once accumulated fixed steps reach 3.0s. For example, at 0.02s per
        // step that is 150 observed steps after the immediate sample.
        if (_waterEscapeDiagnosticElapsedSeconds < 3.0f)
        {
            return;
        }

        // Separation needs the minimum clearance over the whole window to be at least 1 m. One
        // close step anywhere in the window marks it unconfirmed.
        var separated = _waterEscapeMinCapsuleClearanceToHull >= 1.0f;
        Debug.Log(
            $"AVIATION_WATER_ESCAPE: " +
            $"{(separated ? "observed-separated-from-hull" : "UNCONFIRMED-still-near-hull")} after " +
            $"{_waterEscapeDiagnosticElapsedSeconds:F2}s (accumulated physics time), " +
            $"selectedPoint={_waterEscapeSelectedPoint:F2}, actualAvatarPos={avatarPos:F2}, " +
            $"waterSurfaceY={_waterEscapeSurfaceY:F2}, avatarDepthBelowSurface={(_waterEscapeSurfaceY - avatarPos.y):F2}m, " +
            $"avatarCapsule=[{windowEndCapsuleCenterStr}, radius={capsuleRadius:F2}m], " +
            $"hullPositionAtDetach={_waterEscapeHullPositionAtDetach:F2}, " +
            $"hullVelocityAtDetach={_waterEscapeHullVelocityAtDetach:F2} " +
            $"({_waterEscapeHullVelocityAtDetach.magnitude:F2}m/s), " +
            $"minCapsuleClearanceDuringWindow={_waterEscapeMinCapsuleClearanceToHull:F2}m, " +
            $"closestBlocker={_waterEscapeMinClearanceBlocker ?? "none"}, " +
            $"likelyStillTouchingHull={_waterEscapeMinCapsuleClearanceToHull <= 0.05f}. " +
            "NOTE: measures approximate avatar-capsule proximity to this aircraft's own hull colliders " +
            "ONLY - it does NOT verify the swim route to the surface stayed clear, that the surface was " +
            "actually reached, or the live Player's own real collision/attachment state; treat this as " +
            "supporting evidence, not confirmation of a successful escape.");
        _waterEscapeDiagnosticActive = false;
        _waterEscapeDiagnosticLogged = true;
    }

    /// <summary>
    /// Convenience overload that discards the collider name.
    /// </summary>
    private float ClosestDistanceToHull(Vector3 point)
    {
        return ClosestDistanceToHull(point, out _);
    }

    /// <summary>
    /// Same as <see cref="ClosestDistanceToHull(Vector3)"/> but also reports which collider was nearest.
    /// </summary>
    private float ClosestDistanceToHull(Vector3 point, out string closestColliderName)
    {
        // Returns +infinity when the aircraft has no non-trigger colliders. Equal distances keep
        // the first collider found.
        var best = float.PositiveInfinity;
        closestColliderName = null;
        // Trigger volumes are skipped; only solid hull geometry counts.
        foreach (var collider in GetComponentsInChildren<Collider>())
        {
            if (collider.isTrigger)
            {
                continue;
            }

            // Collider.ClosestPoint returns the query point itself when the point lies inside the
            // collider, so the distance then comes out as 0.
            var closest = collider.ClosestPoint(point);
            var distance = Vector3.Distance(point, closest);
            if (distance < best)
            {
                best = distance;
                closestColliderName = collider.name;
            }
        }

        return best;
    }
}
