/*
 * Runs one physics step for the aircraft and the diagnostics that watch it. RunPhysicsStep applies
 * queued damage first. It then does noise, pitch smoothing, one ground-contact sample, wind and
 * water, then the engine lifecycle and rotor, and finally propulsion, ground physics, aerodynamics
 * and gusts. It returns as soon as _destroyed becomes set. ReadInputs turns held keys into raw
 * axes and throttle, and RunPhysicsStep slews those toward the commands it uses. StepRotor
 * advances the propeller angle and sweeps the blade geometry for hits, while the parked-tilt,
 * spawn-settle and water-escape diagnostics only write log lines. The public Debug members read or
 * override the same private fields the step uses.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Utils;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimAviation
{
    public partial class AviationController : MonoBehaviour, IDestructible

    {

        /// <summary>
        /// Samples the pose of an unpiloted aircraft at the rate _parkedTilt chooses and logs any
        /// report it returns. Every exception is caught here. Only the first one per aircraft logs
        /// a warning, and later failures pass silently, so the diagnostic can never break the
        /// physics step.
        /// </summary>
        private void TrackParkedTilt(bool piloted, float groundFraction)
        {
            try
            {
                if (piloted)
                {
                    // A piloted aircraft is not parked: drop the baseline instead of sampling.
                    _parkedTilt.Reset();
                    return;
                }
                float dt = Time.fixedDeltaTime;
                // The clock advances only on unpiloted steps and is not reset when a pilot boards,
                // so sample times keep rising across separate parked periods.
                _parkedClock += dt;
                // ShouldSample decides from dt whether this step is sampled. Steps it declines
                // still count toward _parkedClock.
                if (!_parkedTilt.ShouldSample(dt))
                {
                    return;
                }
                Transform t = transform;
                Vector3 forward = t.forward;
                Vector3 right = t.right;
                // Position comes from the rigidbody, the pose physics integrates, and not from the
                // transform.
                Vector3 position = _rb.position;
                // Roll and pitch clamp the vector's y component first because Asin of a value even
                // slightly beyond ±1 is NaN. For example, right.y = 0.5 gives asin(0.5) = 30°.
                // TiltDeg is 0 when level and 180 when upside down.
                var sample = new ParkedSample
                {
                    Time = _parkedClock,
                    // Gimbal-lock-free: asin of the component that actually measures forward/
                    // sideways tilt, unlike Euler(x)/Euler(z).
                    RollDeg = Mathf.Asin(Mathf.Clamp(right.y, -1f, 1f)) * Mathf.Rad2Deg,
                    PitchDeg = Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f)) * Mathf.Rad2Deg,
                    TiltDeg = Vector3.Angle(t.up, Vector3.up),
                    X = position.x, Y = position.y, Z = position.z,
                    LinearSpeed = _rb.linearVelocity.magnitude,
                    AngularSpeed = _rb.angularVelocity.magnitude,
                    GroundFraction = groundFraction,
                    Piloted = false,
                };
                // A null report means this sample produced nothing to log. A non-null one is
                // either a change event or a settled notice.
                ParkedTiltReport report = _parkedTilt.Feed(sample);
                if (report != null)
                {
                    WriteParkedTiltLine(report);
                }
            }
            catch (Exception ex)
            {
                // The flag is per instance, so each aircraft may log one such warning.
                if (!_parkedTiltFailureLogged)
                {
                    _parkedTiltFailureLogged = true;
                    Debug.LogWarning("AVIATION_PARKED_TILT: the diagnostic failed once and is skipped from now on for this aircraft's log lines ("
                        + ex.GetType().Name + ": " + ex.Message + "); physics is unaffected.");
                }
            }
        }

        /// <summary>
        /// Formats a sample on one line, with positions to 2 decimals, angles to 1 decimal and
        /// speeds to 3.
        /// </summary>
        private static string PoseText(ParkedSample s)
        {
            return string.Format(
                "pos=({0:F2},{1:F2},{2:F2}) roll={3:F1} pitch={4:F1} tilt={5:F1} lin={6:F3} ang={7:F3} gf={8:F2}",
                s.X, s.Y, s.Z, s.RollDeg, s.PitchDeg, s.TiltDeg, s.LinearSpeed, s.AngularSpeed, s.GroundFraction);
        }

        /// <summary>
        /// Writes one of two line forms. A settled report gets the header plus a short note. A
        /// change report also gets the lead time, the suppressed count, engine and wind state, the
        /// current gear-probe support and the earlier samples the report carries.
        /// </summary>
        private void WriteParkedTiltLine(ParkedTiltReport r)
        {
            // An aircraft with a null or empty PersistentId is labelled "unsaved" so the line
            // still identifies something.
            string aircraftId = string.IsNullOrEmpty(PersistentId) ? "unsaved" : PersistentId;
            string header = string.Format(
                "AVIATION_PARKED_TILT{0}: aircraft={1} event={2} kind={3} dRoll={4:F1} dPitch={5:F1} dTilt={6:F1}",
                r.IsSettled ? "_SETTLED" : "", aircraftId, r.EventNumber, r.Kind,
                r.DeltaRollDeg, r.DeltaPitchDeg, r.DeltaTiltDeg)
                + (r.IsSettled ? "" : string.Format(" leadS={0:F1} suppressedBefore={1}", r.LeadSeconds, r.SuppressedBefore))
                + " | pre[" + PoseText(r.Baseline) + "] post[" + PoseText(r.Now) + "]";
            // Settled lines stop here. The costlier environment, support and history context is
            // only gathered for change events.
            if (r.IsSettled)
            {
                Emit(header + string.Format(
                    " | stable again after the change (settled pose is the new baseline), t={0:F1}s", r.Now.Time));
                return;
            }
            // Context read on demand, because this is a sparse event, not a per-step cost.
            float windIntensity = EnvMan.instance != null
                ? EnvMan.instance.GetWindIntensity() : -1f;
            // A missing EnvMan gives wind intensity -1 and an environment of null, which is
            // printed as "?".
            string env = EnvMan.instance != null
                ? EnvMan.instance.GetCurrentEnvironment()?.m_name : null;
            // Read through a wrapper so a throwing wetness check turns into "?" instead of
            // aborting the line.
            string rain = AviationRainWeatherSafe();
            Vector3 wind = LastWindVelocity;
            var support = new System.Text.StringBuilder();
            // The shared detail list is cleared so it only holds this call's probes.
            // GroundContactFraction runs again here just to fill it, and its fraction and ground
            // point are discarded.
            _parkedSupportDetail.Clear();
            GroundContactFraction(out _, _parkedSupportDetail);
            foreach (GearProbeDetail d in _parkedSupportDetail)
            {
                // Each probe prints as name:collider/layer with its clearance and weight, or as
                // name:no-hit. A missing clearance prints "n/a".
                support.Append(d.Name).Append(d.Hit
                    ? string.Format(":{0}/{1} clr={2} w={3:F2}",
                        d.HitColliderName ?? "?",
                        d.HitLayerName ?? "?",
                        d.ClearanceMeters.HasValue ? d.ClearanceMeters.Value.ToString("F2") : "n/a",
                        d.Weight)
                    : ":no-hit")
                  .Append(' ');
            }
            var history = new System.Text.StringBuilder();
            // Each earlier sample is labelled by how long before the current one it was taken. For
            // example, Now.Time 12.0 and s.Time 10.5 print "-1.5s".
            foreach (ParkedSample s in r.Earlier)
            {
                history.Append(string.Format("[-{0:F1}s roll={1:F1} pitch={2:F1} tilt={3:F1} lin={4:F2} ang={5:F2}]",
                    r.Now.Time - s.Time, s.RollDeg, s.PitchDeg, s.TiltDeg, s.LinearSpeed, s.AngularSpeed));
            }
            // A negative timestamp marks "never restored" or an unknown spawn time. Otherwise the
            // age is measured in unscaled real time since startup.
            string sinceRestore = _restoredRealtime >= 0f
                ? (Time.realtimeSinceStartup - _restoredRealtime).ToString("F1") + "s"
                : "never";
            string sinceSpawn = _spawnRealtime >= 0f
                ? (Time.realtimeSinceStartup - _spawnRealtime).ToString("F1") + "s"
                : "?";
            // piloted is written as a literal false because TrackParkedTilt returns before
            // sampling whenever the aircraft is piloted.
            Emit(header
                + string.Format(" | linVel={0} angVel={1} engine={2} piloted={3} ignitionOn={4} brake={5} health={6:F0}",
                    _rb.linearVelocity, _rb.angularVelocity, _engineState, false, _ignitionOn, _parkingBrake, _health)
                + string.Format(" | wind={0} windSpeed={1:F2} rawIntensity={2:F2} env={3} wet={4} windEnabled={5} stormExtras={6}",
                    wind, wind.magnitude, windIntensity, env ?? "?", rain, AviationConfig.WindEnabled, AviationConfig.StormExtrasEnabled)
                + string.Format(" | sinceRestore={0} sinceSpawn={1} | support: {2}| earlier: {3}",
                    sinceRestore, sinceSpawn, support, history));
        }

        /// <summary>
        /// Converts the rain flag to text. Any exception becomes "?" so the log line is still
        /// written.
        /// </summary>
        private static string AviationRainWeatherSafe()
        {
            try
            {
                return AviationWetness.Raining ? "True" : "False";
            }
            catch (Exception)
            {
                return "?";
            }
        }

        /// <summary>
        /// Keeps the newest 20 lines in DebugParkedTiltLines. Adding a 21st removes the oldest,
        /// then the line also goes to the Unity log.
        /// </summary>
        private void Emit(string line)
        {
            DebugParkedTiltLines.Add(line);
            if (DebugParkedTiltLines.Count > 20)
            {
                DebugParkedTiltLines.RemoveAt(0);
            }
            Debug.Log(line);
        }

        private void RunPhysicsStep(bool piloted, bool controlsActive)
        {
            // React to contact damage queued since the last step BEFORE anything else this step
            // reads state - so a blade killing the engine is seen at once instead of a whole
            // physics step late.
            if (AviationConfig.DamageEnabled)
            {
                ApplyPendingImpactDamage(Time.fixedDeltaTime);
            }
            // Queued damage may have destroyed the aircraft, and nothing after this point may run
            // on a destroyed hull.
            if (_destroyed)
            {
                return;
            }
            // Engine noise: skipped entirely when AviationConfig.NoiseEnabled is off.
            if (AviationConfig.NoiseEnabled)
            {
                UpdateEngineNoiseAndAttackEligibility(Time.fixedDeltaTime);
            }
            // The vegetation tracker is optional, so it is ticked only when present.
            _vegetationContacts?.Tick(Time.fixedDeltaTime);
            // The pitch command slews toward the raw input at 2.5 units per second. At a 0.02 s
            // step it moves 0.05 per step, so going from 0 to 1 takes 20 steps (0.4 s). With
            // controls inactive it drops straight to 0.
            _pitchCommand = controlsActive
                ? Mathf.MoveTowards(_pitchCommand, _pitchInputRaw, 2.5f * Time.fixedDeltaTime)
                : 0f;
            // Cleared at the start of each step so the flag only describes this step.
            LastInvalidStateThisStep = false;
            // One ground-contact sample feeds propulsion, ground physics and aerodynamics this step.
            float groundedFraction = GroundContactFraction(out Vector3 groundPoint,
                _recorder != null && _recorder.IsActive ? _gearProbeDetailForRecorder : null);
            // Saved to fields so other members can read this step's ground fraction and piloted
            // state.
            _decayGroundFraction = groundedFraction;
            _decayStepPiloted = piloted;
            Vector3 windVelocity = SampleWorldWind();
            LastWindVelocity = windVelocity;
            // Air-relative velocity is ground velocity minus wind. Flying 20 m/s north against a
            // wind blowing 5 m/s south gives 20 - (-5) = 25 m/s of airspeed.
            Vector3 airVelocity = _rb.linearVelocity - windVelocity;
            // Detail recorder taps. Gravity is NEVER force-applied here - PhysX applies it
            // automatically while Rigidbody.useGravity is true; the recorder only notes whether
            // that is the case.
            if (_rb.useGravity)
            {
                RecordForce("gravity", false, ForceMode.Acceleration, Physics.gravity);
            }
            else
            {
                SafeRecorderCall(() => _recorder?.LogForce(
                    "gravity", false, ForceMode.Acceleration, Vector3.zero, false,
                    "Rigidbody.useGravity is false this step - PhysX applied no automatic gravity"));
            }
            // Water handling can end the aircraft, hence the check right after it.
            ApplyWaterPhysics();
            if (_destroyed)
            {
                return;
            }
            StepEngineLifecycle(Time.fixedDeltaTime);
            StepRotor(Time.fixedDeltaTime);
            // The engine and rotor steps above can end the aircraft; everything below assumes a
            // live hull.
            if (_destroyed)
            {
                return;
            }
            // Propulsion returns the control force it allocated, and ground physics receives it.
            // So propulsion must run before ground physics.
            Vector3 allocatedControlForce = ApplyPropulsion(controlsActive, groundedFraction, groundPoint, airVelocity.magnitude);
            ApplyGroundPhysics(piloted, controlsActive, groundedFraction, groundPoint, allocatedControlForce);
            ApplyAerodynamics(groundedFraction, groundPoint, airVelocity);
            ApplyStormGusts(groundedFraction, windVelocity);
            // Parked-tilt diagnostic: AVIATION_PARKED_TILT[_SETTLED] lines for an unpiloted aircraft.
            TrackParkedTilt(piloted, groundedFraction);
            // Spawn-settle diagnostic: measures how long an unpiloted aircraft takes to come to rest
            // after spawn and whether it is supported when it does.
            if (!piloted)
            {
                UpdateSpawnSettleDiagnostic(groundedFraction);
            }
            UpdateWaterEscapeDiagnostic();
        }

        // Spawn-settle diagnostic: logs ONCE per spawn, after the body has come to rest
        // (25 consecutive physics steps under both 0.05 m/s linear and 0.05 rad/s angular) or after
        // a 15s timeout - whichever comes first. Reports initial-vs-final tilt, elapsed physics time,
        // worst speeds observed and whether the settled aircraft has nearby hull support.
        private void UpdateSpawnSettleDiagnostic(float groundFraction)
        {
            // Does nothing until the diagnostic is started, and nothing after it has logged its
            // one line.
            if (_settleDiagnosticLogged || !_settleDiagnosticStarted)
            {
                return;
            }
            _settleDiagnosticElapsedSeconds += Time.fixedDeltaTime;
            float elapsed = _settleDiagnosticElapsedSeconds;
            float linear = _rb.linearVelocity.magnitude;
            float angular = _rb.angularVelocity.magnitude;
            _settleDiagnosticMaxSpeed = Mathf.Max(_settleDiagnosticMaxSpeed, linear);
            _settleDiagnosticMaxAngularSpeed = Mathf.Max(_settleDiagnosticMaxAngularSpeed, angular);
            // Both speeds must stay under 0.05 for 25 steps in a row. One faster step resets the
            // streak: 24 slow steps followed by one at 0.06 m/s start the count again from 0. At a
            // 0.02 s step, 25 steps is 0.5 s.
            bool nowSettled = linear < 0.05f && angular < 0.05f;
            _settleDiagnosticSettledStreak = nowSettled ? _settleDiagnosticSettledStreak + 1 : 0;
            bool settled = _settleDiagnosticSettledStreak >= 25;
            // Returns while unsettled and under 15 s of accumulated physics time. Reaching 15 s
            // forces a TIMEOUT line even when the body never settled.
            if (!settled && elapsed < 15f)
            {
                return;
            }
            float finalTilt = Vector3.Angle(transform.up, Vector3.up);
            // The support check runs only once, at log time. An infinite clearance means no hull
            // support was found and is printed as "none-found".
            bool supported = AviationExitPlacement.HasNearbyHullSupport(_rb, AviationConfig.GroundedRayLengthMeters, out float nearestHullClearance);
            string supportVerdict = !settled
                ? "n/a (never settled)"
                : supported
                    ? "resting (hull/gear proximity detected)"
                    : "UNSUPPORTED (settled at low speed with no nearby hull/gear contact detected - precarious balance or measurement gap)";
            Debug.Log("AVIATION_SPAWN_SETTLE: " + (settled ? "settled" : "TIMEOUT-not-settled")
                + $" after {elapsed:F2}s (accumulated physics time), "
                + $"initialTiltFromUp={_settleDiagnosticInitialTiltFromUpDeg:F1}deg, finalTiltFromUp={finalTilt:F1}deg, "
                + $"maxSpeed={_settleDiagnosticMaxSpeed:F2}m/s, maxAngularSpeed={_settleDiagnosticMaxAngularSpeed:F3}rad/s, "
                + $"finalGroundContactFraction={groundFraction:F2}, finalSpeed={linear:F3}m/s, finalAngularSpeed={angular:F3}rad/s, "
                + "supportState=" + supportVerdict + ", "
                + "measuredHullClearance=" + (float.IsInfinity(nearestHullClearance) ? "none-found" : nearestHullClearance.ToString("F2") + "m") + ".");
            // Set after logging so the line is written once per start of the diagnostic.
            _settleDiagnosticLogged = true;
        }

        // ---- Confirmation diagnostic: does swimming actually LEAVE a landed wet aircraft?
        // Armed with the selected exit point; samples the avatar capsule's clearance to this
        // aircraft's own hull colliders once per physics step for an observation window, then logs
        // a single verdict line.

        public void StartWaterEscapeDiagnostic(Vector3 selectedExitPoint, Transform playerTransform, float waterSurfaceY)
        {
            // Resets every window field, so calling this again restarts the observation even
            // mid-window. The minimum clearance starts at infinity so the first sample always
            // replaces it. Hull position and velocity are snapshotted now, as the state at detach.
            _waterEscapeDiagnosticActive = true;
            _waterEscapeDiagnosticLogged = false;
            _waterEscapeImmediateLogged = false;
            _waterEscapeDiagnosticElapsedSeconds = 0f;
            _waterEscapeSelectedPoint = selectedExitPoint;
            _waterEscapeSurfaceY = waterSurfaceY;
            _waterEscapePlayerTransform = playerTransform;
            _waterEscapeMinCapsuleClearanceToHull = float.PositiveInfinity;
            _waterEscapeMinClearanceBlocker = null;
            _waterEscapeHullVelocityAtDetach = _rb.linearVelocity;
            _waterEscapeHullPositionAtDetach = _rb.position;
        }

        // Runs once per physics step while the diagnostic is active: logs one immediate reading on
        // the first step, then a verdict after 3 s of physics time. A remount onto this aircraft or
        // a lost player transform ends the window early with an "interrupted" line.
        private void UpdateWaterEscapeDiagnostic()
        {
            if (!_waterEscapeDiagnosticActive || _waterEscapeDiagnosticLogged)
            {
                return;
            }
            // A remount is checked before anything else. Once the local player pilots this
            // aircraft again, the window ends with an interrupted line and is marked logged.
            if (IsPilotedByLocalPlayer())
            {
                Debug.Log($"AVIATION_WATER_ESCAPE: interrupted-remount after {_waterEscapeDiagnosticElapsedSeconds:F2}s - the local player re-attached to THIS aircraft before the observation window completed; " +
                    $"swim/surface outcome unverified from this point. selectedPoint={_waterEscapeSelectedPoint:F2}, minCapsuleClearanceSoFar={_waterEscapeMinCapsuleClearanceToHull:F2}m.");
                _waterEscapeDiagnosticActive = false;
                _waterEscapeDiagnosticLogged = true;
                return;
            }
            // Unity's == null is also true for a destroyed object, so a despawned player ends the
            // window here instead of throwing on the transform.
            if (_waterEscapePlayerTransform == null)
            {
                Debug.Log($"AVIATION_WATER_ESCAPE: interrupted-destroyed after {_waterEscapeDiagnosticElapsedSeconds:F2}s - selectedPoint={_waterEscapeSelectedPoint:F2}, " +
                    $"hullPositionAtDetach={_waterEscapeHullPositionAtDetach:F2}, hullVelocityAtDetach={_waterEscapeHullVelocityAtDetach:F2} ({_waterEscapeHullVelocityAtDetach.magnitude:F2}m/s), minCapsuleClearanceSoFar={_waterEscapeMinCapsuleClearanceToHull:F2}m. " +
                    $"Player transform became unavailable before the observation window completed - swim/surface outcome unverified.");
                _waterEscapeDiagnosticActive = false;
                _waterEscapeDiagnosticLogged = true;
                return;
            }
            // The immediate reading happens once per window, before elapsed time is advanced, so
            // it describes the state at elapsed 0.
            if (!_waterEscapeImmediateLogged)
            {
                _waterEscapeImmediateLogged = true;
                Vector3 playerPositionNow = _waterEscapePlayerTransform.position;
                var playerRb = _waterEscapePlayerTransform.GetComponent<Rigidbody>();
                float immediateCapsuleClearance = ClosestCapsuleDistanceToHull(_waterEscapePlayerTransform, out float immediateCapsuleRadius, out string immediateCapsuleSource, out string immediateBlocker);
                // A clearance of 0.05 m or less counts as likely already touching the hull.
                bool immediatelyBlocked = immediateCapsuleClearance <= 0.05f;
                Debug.Log($"AVIATION_WATER_ESCAPE_IMMEDIATE: selectedPoint={_waterEscapeSelectedPoint:F2}, " +
                    $"actualTransformPos={playerPositionNow:F2}, actualRigidbodyPos={(playerRb != null ? playerRb.position.ToString("F2") : "no-rigidbody-found")}, " +
                    $"transformRigidbodyDeltaMeters={(playerRb != null ? Vector3.Distance(playerPositionNow, playerRb.position).ToString("F3") : "n/a")}, " +
                    $"avatarCapsule=[{immediateCapsuleSource}, radius={immediateCapsuleRadius:F2}m], immediateCapsuleClearance={immediateCapsuleClearance:F2}m, " +
                    $"immediateBlocker={immediateBlocker ?? "none"}, likelyAlreadyTouchingHull={immediatelyBlocked}. " +
                    $"NOTE: sampled on the first physics step this diagnostic observed after detach - compare against the AVIATION_WATER_ESCAPE window-end line below to distinguish 'never placed clear' from 'placed clear, then pulled back'.");
            }
            _waterEscapeDiagnosticElapsedSeconds += Time.fixedDeltaTime;
            Vector3 playerPosition = _waterEscapePlayerTransform.position;
            float capsuleClearance = ClosestCapsuleDistanceToHull(_waterEscapePlayerTransform, out float capsuleRadius, out string capsuleSource, out string bestBlockerName);
            // Keeps the smallest clearance seen in the window together with the collider that
            // produced it.
            if (capsuleClearance < _waterEscapeMinCapsuleClearanceToHull)
            {
                _waterEscapeMinCapsuleClearanceToHull = capsuleClearance;
                _waterEscapeMinClearanceBlocker = bestBlockerName;
            }
            // The window lasts 3 s of summed fixedDeltaTime, which is 150 samples at a 0.02 s
            // step.
            if (_waterEscapeDiagnosticElapsedSeconds < 3.0f)
            {
                return;
            }
            // "Separated" needs the minimum clearance over the whole window to be at least 1 m. A
            // single close sample makes the verdict UNCONFIRMED.
            bool observedSeparated = _waterEscapeMinCapsuleClearanceToHull >= 1.0f;
            Debug.Log($"AVIATION_WATER_ESCAPE: {(observedSeparated ? "observed-separated-from-hull" : "UNCONFIRMED-still-near-hull")} after {_waterEscapeDiagnosticElapsedSeconds:F2}s (accumulated physics time), " +
                $"selectedPoint={_waterEscapeSelectedPoint:F2}, actualAvatarPos={playerPosition:F2}, " +
                $"waterSurfaceY={_waterEscapeSurfaceY:F2}, avatarDepthBelowSurface={_waterEscapeSurfaceY - playerPosition.y:F2}m, " +
                $"avatarCapsule=[{capsuleSource}, radius={capsuleRadius:F2}m], hullPositionAtDetach={_waterEscapeHullPositionAtDetach:F2}, " +
                $"hullVelocityAtDetach={_waterEscapeHullVelocityAtDetach:F2} ({_waterEscapeHullVelocityAtDetach.magnitude:F2}m/s), " +
                $"minCapsuleClearanceDuringWindow={_waterEscapeMinCapsuleClearanceToHull:F2}m, closestBlocker={_waterEscapeMinClearanceBlocker ?? "none"}, " +
                $"likelyStillTouchingHull={_waterEscapeMinCapsuleClearanceToHull <= 0.05f}. " +
                $"NOTE: measures approximate avatar-capsule proximity to this aircraft's own hull colliders ONLY - it does NOT verify the swim route to the surface stayed clear, that the surface was actually reached, or the live Player's own real collision/attachment state; treat this as supporting evidence, not confirmation of a successful escape.");
            _waterEscapeDiagnosticActive = false;
            _waterEscapeDiagnosticLogged = true;
        }

        /// <summary>
        /// Overload for callers that do not need the collider name.
        /// </summary>
        private float ClosestDistanceToHull(Vector3 point)
        {
            return ClosestDistanceToHull(point, out _);
        }

        // Distance from a point to the nearest non-trigger collider of this aircraft.
        private float ClosestDistanceToHull(Vector3 point, out string closestColliderName)
        {
            // Returns positive infinity with a null name when the aircraft has no non-trigger
            // colliders. GetComponentsInChildren also includes colliders on this object itself.
            float best = float.PositiveInfinity;
            closestColliderName = null;
            foreach (Collider hullCollider in GetComponentsInChildren<Collider>())
            {
                if (hullCollider.isTrigger)
                {
                    continue;
                }
                float distance = Vector3.Distance(point, hullCollider.ClosestPoint(point));
                if (distance < best)
                {
                    best = distance;
                    closestColliderName = hullCollider.name;
                }
            }
            return best;
        }

        // Clearance from the avatar's capsule (lower, middle and upper sample points) to this
        // aircraft's own hull colliders. Uses the avatar's CapsuleCollider when it has one, else
        // fallback dimensions.
        private float ClosestCapsuleDistanceToHull(Transform avatarTransform, out float capsuleRadius, out string sourceDescription, out string closestBlockerName)
        {
            // With a real capsule, the radius is scaled by the larger horizontal lossy scale. The
            // sphere centres sit half the straight segment above and below the world centre. For
            // example, height 1.8 and radius 0.3 at unit scale give a half segment of 0.6.
            var avatarCapsuleCollider = avatarTransform.GetComponent<CapsuleCollider>();
            Vector3 lowerSphere;
            Vector3 upperSphere;
            if (avatarCapsuleCollider != null)
            {
                capsuleRadius = avatarCapsuleCollider.radius * Mathf.Max(
                    Mathf.Abs(avatarTransform.lossyScale.x),
                    Mathf.Abs(avatarTransform.lossyScale.z));
                sourceDescription = $"real CapsuleCollider height={avatarCapsuleCollider.height:F2}m";
                Vector3 worldCapsuleCenter = avatarTransform.TransformPoint(avatarCapsuleCollider.center);
                // The half segment is clamped at 0, so a capsule no taller than its diameter
                // collapses to a single sphere.
                float halfSegment = Mathf.Max(0f, avatarCapsuleCollider.height / 2f - avatarCapsuleCollider.radius)
                    * Mathf.Abs(avatarTransform.lossyScale.y);
                lowerSphere = worldCapsuleCenter - avatarTransform.up * halfSegment;
                upperSphere = worldCapsuleCenter + avatarTransform.up * halfSegment;
            }
            else
            {
                capsuleRadius = FallbackAvatarCapsuleRadiusMeters;
                // Fallback sample points are offset along world up from the avatar's position, not
                // along the avatar's own up axis.
                lowerSphere = avatarTransform.position + Vector3.up * FallbackAvatarCapsuleBaseOffsetMeters;
                upperSphere = avatarTransform.position + Vector3.up * FallbackAvatarCapsuleTopOffsetMeters;
                sourceDescription = "fallback dimensions (no CapsuleCollider found)";
            }
            // Only three points are sampled: the two sphere centres and their midpoint.
            Vector3 mid = Vector3.Lerp(lowerSphere, upperSphere, 0.5f);
            float lowerDistance = ClosestDistanceToHull(lowerSphere, out string lowerName);
            float midDistance = ClosestDistanceToHull(mid, out string midName);
            float upperDistance = ClosestDistanceToHull(upperSphere, out string upperName);
            float bestPointDistance = lowerDistance;
            closestBlockerName = lowerName;
            if (midDistance < bestPointDistance)
            {
                bestPointDistance = midDistance;
                closestBlockerName = midName;
            }
            if (upperDistance < bestPointDistance)
            {
                bestPointDistance = upperDistance;
                closestBlockerName = upperName;
            }
            // Subtract capsule radius: a small remaining value means the hull is within the
            // avatar's own body volume, not literally at its exact centreline segment.
            return Mathf.Max(0f, bestPointDistance - capsuleRadius);
        }

        private void ReadInputs(bool uiBlocked)
        {
            // Opposite keys cancel: holding both PitchDown and PitchUp gives 0. PitchDown is +1
            // and PitchUp is -1.
            _pitchTrueRaw = 0f;
            if (AviationInput.Held("PitchDown"))
            {
                _pitchTrueRaw += 1f;
            }
            if (AviationInput.Held("PitchUp"))
            {
                _pitchTrueRaw -= 1f;
            }
            _rollTrueRaw = 0f;
            if (AviationInput.Held("RollRight"))
            {
                _rollTrueRaw += 1f;
            }
            if (AviationInput.Held("RollLeft"))
            {
                _rollTrueRaw -= 1f;
            }
            bool rudderLeft = AviationInput.Held("RudderLeft");
            bool rudderRight = AviationInput.Held("RudderRight");
            // Gives +1 for right only, -1 for left only, and 0 for both or neither.
            _rudderTrueRaw = rudderLeft || rudderRight
                ? (rudderRight ? 1f : 0f) - (rudderLeft ? 1f : 0f)
                : 0f;
            _brakeTrueRaw = AviationInput.Held("Brake");
            _gasTrueRaw = AviationInput.Held("Throttle");
            // The True fields are written before this check, so they keep the physical key state
            // even while the controls are released.
            if (uiBlocked)
            {
                // Menus or chat own the keyboard: release every control.
                _pitchCommand = _pitchInputRaw = _turnInputRaw = _rudderInputRaw = 0f;
                _brakeHeld = false;
                // Gas is updated with false, not skipped, so the throttle keeps running down while
                // a menu is open.
                UpdateGas(false);
                _dismountHeld = false;
                return;
            }
            _pitchInputRaw = _pitchTrueRaw;
            _turnInputRaw = _rollTrueRaw;
            _rudderInputRaw = _rudderTrueRaw;
            UpdateGas(_gasTrueRaw);
            _brakeHeld = _brakeTrueRaw;
            _dismountHeld = AviationInput.Held("Dismount");
        }

        private void UpdateGas(bool held)
        {
            // Gas only opens the throttle on a running, undrowned engine; otherwise it runs down.
            bool opening = held && !_engineDrowned && _engineState == AviationMath.EngineLifecycleState.Running;
            // The closing rate is 100 / EngineRundownSeconds percent per second. A 4 s rundown
            // gives 25 %/s, so full throttle falls to zero in 4 s. Opening uses the configured
            // ramp rate.
            float ratePercentPerSecond = opening
                ? AviationConfig.ThrottleRampPercentPerSecond
                : 100f / AviationConfig.EngineRundownSeconds;
            _throttle01 = AviationMath.ApplyGas(_throttle01, opening, ratePercentPerSecond, Time.fixedDeltaTime);
        }

        public void DebugUpdateGas(bool held)
        {
            UpdateGas(held);
        }

        public void DebugSetThrottle01(float throttle01)
        {
            _throttle01 = Mathf.Clamp01(throttle01);
        }

        public void DebugSetControls(float pitch01, float turn01, bool brakeHeld)
        {
            // A single turn value drives both roll and rudder. Raw and True fields are set alike,
            // but a later ReadInputs overwrites them from the keys.
            _pitchInputRaw = pitch01;
            _turnInputRaw = turn01;
            _rudderInputRaw = turn01;
            _brakeHeld = brakeHeld;
            _pitchTrueRaw = pitch01;
            _rollTrueRaw = turn01;
            _rudderTrueRaw = turn01;
            _brakeTrueRaw = brakeHeld;
        }

        public void DebugSetFlightControls(float pitch01, float roll01, float rudder01, bool brakeHeld)
        {
            _pitchInputRaw = pitch01;
            _turnInputRaw = roll01;
            _rudderInputRaw = rudder01;
            _brakeHeld = brakeHeld;
            _pitchTrueRaw = pitch01;
            _rollTrueRaw = roll01;
            _rudderTrueRaw = rudder01;
            _brakeTrueRaw = brakeHeld;
        }

        public void DebugSetGasHeldRaw(bool held)
        {
            // Sets only the True gas flag. The throttle changes only when UpdateGas later runs
            // with it, as ReadInputs does.
            _gasTrueRaw = held;
        }

        public void DebugSetParkingBrake(bool parked)
        {
            _parkingBrake = parked;
        }

        /// <summary>
        /// The side must be exactly "L" or "R" (case-sensitive). Returns null when that wheel
        /// visual is absent, and otherwise the local z Euler angle, which Unity reports in the 0 to
        /// 360 range.
        /// </summary>
        public float? DebugGetWheelVisualRotationDeg(string side)
        {
            Transform wheel;
            switch (side)
            {
                case "L":
                    wheel = _wheelVisualL;
                    break;
                case "R":
                    wheel = _wheelVisualR;
                    break;
                default:
                    throw new ArgumentException("side must be \"L\" or \"R\", got \"" + side + "\".");
            }
            if (wheel == null)
            {
                return null;
            }
            return wheel.localRotation.eulerAngles.z;
        }

        public float DebugGetWheelAngularSpeedRad(string side)
        {
            switch (side)
            {
                case "L":
                    return _wheelAngularSpeedRadL;
                case "R":
                    return _wheelAngularSpeedRadR;
                default:
                    throw new ArgumentException("side must be \"L\" or \"R\", got \"" + side + "\".");
            }
        }

        public float DebugGetWheelRadius(string side)
        {
            switch (side)
            {
                case "L":
                    return _wheelRadiusL;
                case "R":
                    return _wheelRadiusR;
                default:
                    throw new ArgumentException("side must be \"L\" or \"R\", got \"" + side + "\".");
            }
        }

        public void DebugStepWheelVisuals(float dt)
        {
            UpdateWheelVisuals(dt);
        }

        /// <summary>
        /// A null argument stores no override.
        /// </summary>
        public void DebugSetWindOverride(Vector3? windVelocity)
        {
            _debugWindOverride = windVelocity;
        }

        public void DebugSetStormRawIntensityOverride(float? rawIntensity)
        {
            _debugStormRawIntensityOverride = rawIntensity;
        }

        public void DebugSetStormMappingWindDirOverride(Vector3? direction)
        {
            _debugStormMappingWindDirOverride = direction;
        }

        public Vector3 LastStormGustForce { get; private set; }

        public Vector3 LastStormGustTorque { get; private set; }

        public float LastStormRawIntensity01 { get; private set; }

        /// <summary>
        /// Stored inverted, so the field defaults to aerodynamics on.
        /// </summary>
        public void DebugSetAerodynamicsEnabled(bool enabled)
        {
            _debugAerodynamicsDisabled = !enabled;
        }

        public float LastAirspeedMps { get; private set; }

        public float LastAngleOfAttackDeg { get; private set; }

        public float LastGroundContactFraction { get; private set; }

        public bool LastWheelGroundContact => _wheelGroundContact;

        public int DebugRotorStrikes { get; private set; }

        public int DebugRotorBlocks { get; private set; }

        public int DebugRotorStartDenials { get; private set; }

        public float DebugLastRotorTargetDamage { get; private set; }

        public float DebugLastRotorAirframeDamage { get; private set; }

        /// <summary>
        /// Reports 0 when no rotor geometry has been built.
        /// </summary>
        public int DebugLastRotorQueries => _rotor == null ? 0 : _rotor.DebugLastQueries;

        public double DebugRotorAngleDeg => _rotorAngleDeg;

        public bool DebugRotorBlocked => _rotorBlocked;

        /// <summary>
        /// Reading this builds the rotor geometry on first access and may log the
        /// AVIATION_PROPELLER build line.
        /// </summary>
        internal AviationRotorContact DebugRotor
        {
            get
            {
                EnsureRotor();
                return _rotor;
            }
        }

        public void DebugSetRotorSpeed01(float value)
        {
            _propellerSpeed01 = Mathf.Clamp01(value);
        }

        /// <summary>
        /// Cancels any crank and zeroes the angle. It forgets the previous-step pose so the next
        /// sweep starts from the current one, and clears the blockage, its re-check counter and the
        /// per-target hit times.
        /// </summary>
        public void DebugResetRotor()
        {
            _handCrank.Cancel();
            _rotorAngleDeg = 0d;
            _rotorHasPrev = false;
            _rotorBlocked = false;
            _rotorClearCheckSteps = 0;
            _rotorLastHitAt.Clear();
        }

        public void DebugUpdatePropellerVisual()
        {
            UpdatePropellerVisual();
        }

        public float DebugPropellerSpeed01 => _propellerSpeed01;

        /// <summary>
        /// All four must hold: damage on, propeller contact on, aircraft alive, and a propeller
        /// transform present.
        /// </summary>
        private bool RotorContactActive =>
            AviationConfig.DamageEnabled
            && AviationConfig.PropellerContactEnabled
            && !_destroyed
            && _propellerRoot != null;

        // Builds the swept-blade geometry once, from the real propeller model.
        private void EnsureRotor()
        {
            // Only one build is attempted, success or failure, so a model without usable blades
            // logs its warning once and is never retried.
            if (_rotorInitTried)
            {
                return;
            }
            _rotorInitTried = true;
            _rotor = AviationRotorContact.TryCreate(_propellerRoot, _propellerBaseLocalRotation, out string reason);
            if (_rotor == null)
            {
                Debug.LogWarning("AVIATION_PROPELLER: no swept-blade geometry (" + reason + ") - propeller contacts are off for this aircraft.");
                return;
            }
            Debug.Log("AVIATION_PROPELLER: swept-blade geometry from the real model - " + _rotor.BladeCount + " blades, "
                + _rotor.Description + "; at most " + AviationRotorContact.MaxQueriesPerStep + " box queries per physics step.");
        }

        private static int RotorMask()
        {
            // A value of 0 means "not built yet". The mask is built once and shared by every
            // aircraft, and it covers every layer except the listed water, effect and ghost ones.
            if (s_rotorMask == 0)
            {
                s_rotorMask = ~LayerMask.GetMask("Water", "WaterVolume", "effect", "ghost", "character_ghost");
            }
            return s_rotorMask;
        }

        private static void RotorLog(string message, bool warning = false)
        {
            // The counter is static, so the cap is shared by every aircraft. Post-increment lets
            // exactly 24 lines through.
            if (s_rotorLogs++ >= 24)
            {
                return;
            }
            // The warning flag only selects the log level. Both kinds count toward the same cap.
            if (warning)
            {
                Debug.LogWarning(message);
            }
            else
            {
                Debug.Log(message);
            }
        }

        private void StepRotor(float dt)
        {
            // A hand crank only turns a stopped engine on an intact aircraft.
            if (_handCrank.Active && (_destroyed || _engineState != AviationMath.EngineLifecycleState.Stopped))
            {
                _handCrank.Cancel();
            }
            // The crank contributes extra degrees on top of the engine-driven spin this step.
            double crankDeg = _handCrank.Step(dt);
            if (_propellerRoot == null)
            {
                return;
            }
            float baseDegPerSec = PropellerBaseDegPerSec;
            double startAngleDeg = _rotorAngleDeg;
            // Sweep is base rate times dt plus crank degrees. With 1800°/s, dt 0.02 and a 5°
            // crank, that is 36 + 5 = 41°, or 2050°/s. rpm is degrees per second divided by 6
            // (360° per turn, 60 s per minute), so about 341.7.
            double sweepDeg = (double)baseDegPerSec * dt + crankDeg;
            float degPerSec = dt > 0f ? (float)(sweepDeg / dt) : baseDegPerSec;
            _rotorAngleDeg += sweepDeg;
            // The angle is wrapped to modulo 360 only past 1e9, so long sessions keep double
            // precision without changing where the blades point.
            if (_rotorAngleDeg > 1e9)
            {
                _rotorAngleDeg %= 360d;
            }
            try
            {
                if (!RotorContactActive)
                {
                    // Forgetting the previous pose means the first step after contacts come back
                    // on sweeps from the current pose only, instead of stretching back to a stale
                    // one.
                    _rotorHasPrev = false;
                    return;
                }
                EnsureRotor();
                if (_rotor == null)
                {
                    return;
                }
                Vector3 origin = _propellerRoot.position;
                Quaternion parentRotation = _propellerRoot.parent != null ? _propellerRoot.parent.rotation : Quaternion.identity;
                // On the first active step the previous pose equals the current one, so the sweep
                // has no travel of its own.
                Vector3 previousOrigin = _rotorHasPrev ? _rotorPrevOrigin : origin;
                Quaternion previousParentRotation = _rotorHasPrev ? _rotorPrevParentRot : parentRotation;
                _rotorPrevOrigin = origin;
                _rotorPrevParentRot = parentRotation;
                _rotorHasPrev = true;
                float rpm = degPerSec / 6f;
                // While blocked and nearly still, re-check the blockage every 25 steps.
                if (_rotorBlocked && rpm <= AviationMath.PropellerContactStoppedRpm && ++_rotorClearCheckSteps >= 25)
                {
                    _rotorClearCheckSteps = 0;
                    if (!IsRotorBlockedNow(out _))
                    {
                        _rotorBlocked = false;
                        RotorLog("AVIATION_PROPELLER: blockage cleared - the engine stays OFF until it is started manually.");
                    }
                }
                // Below the stopped-rpm threshold, with no crank turning the blades, no query
                // runs.
                if (rpm <= AviationMath.PropellerContactStoppedRpm && crankDeg <= 0d)
                {
                    return;
                }
                // The query covers the arc from the start angle through the sweep, posed from the
                // previous step's origin and parent rotation.
                _rotor.Query(startAngleDeg, sweepDeg, previousOrigin, RotorMask(), _rotorHits, previousParentRotation);
                if (_rotorHits.Count > 0)
                {
                    ProcessRotorHits(startAngleDeg, rpm, crankDeg > 0d);
                }
            }
            catch (Exception ex)
            {
                RotorLog("AVIATION_PROPELLER: contact step threw (flight unaffected): " + ex.Message, true);
            }
        }

        /// <summary>
        /// Ignores null and trigger colliders, anything under this aircraft or on its own
        /// rigidbody, the local player while seated, and soft vegetation. Any other collider counts
        /// as a blade contact.
        /// </summary>
        private bool RotorIgnores(Collider c, bool seated, Player local)
        {
            if (c == null || c.isTrigger)
            {
                return true;
            }
            if (c.transform.IsChildOf(transform) || (_rb != null && c.attachedRigidbody == _rb))
            {
                return true;
            }
            if (seated && local != null && c.GetComponentInParent<Player>() == local)
            {
                return true;
            }
            return AviationVegetationContacts.IsSoftVegetation(c);
        }
    }
}
