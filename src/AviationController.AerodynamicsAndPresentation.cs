/*
 * Turns the aircraft's airflow, ground contact and pilot input into physics forces and torques,
 * and drives the visual and diagnostic side of the same controller. ApplyAerodynamics and
 * ApplyBrake push forces onto the shared rigidbody and log each one through the recorder wrappers;
 * a non-finite value is skipped, flagged and logged instead of applied. Wind and storm intensity
 * come from debug overrides first and from the world environment otherwise. Update, once per
 * frame, times the dismount hold, eases control-surface and wheel visuals, and feeds
 * ground-contact dust and prop-wash samples into the presentation object, whose results are
 * summarised in a capped number of diagnostic log windows.
 */
using System;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimAviation
{
    public partial class AviationController : MonoBehaviour, IDestructible
    {
        /// <summary>
        /// Applies lateral airflow, lift, drag, control, stability and rate-damping forces for one
        /// physics step from the air-relative velocity (wind already taken into account by the
        /// caller). groundFraction runs from 0 airborne to 1 fully grounded and fades the lateral
        /// force and rudder torque out as it rises. Each force or torque is checked for finiteness
        /// on its own, so one bad value skips only that term while the rest still apply.
        /// </summary>
        private void ApplyAerodynamics(float groundFraction, Vector3 groundNormal, Vector3 airVelocity)
        {
            // The baseline torques are cleared before either early return, so readers see zero
            // rather than the previous step's values whenever nothing is computed.
            LastBaselineStabilityTorque = Vector3.zero;
            LastBaselineDampingTorque = Vector3.zero;
            float airspeed = airVelocity.magnitude;
            LastAirspeedMps = airspeed;
            LastGroundContactFraction = groundFraction;

            // Below 0.05 m/s the airflow direction is too short to normalise reliably
            // (dragDirection divides by airspeed later), so angles are reset and no force is
            // applied; sideslip becomes null to mark it as undefined.
            if (airspeed < 0.05f)
            {
                LastAngleOfAttackDeg = 0f;
                LastSideslipDeg = null;
                _lastLiftAlongNormalNewtons = 0f;
                return;
            }

            // Unlike the low-airspeed path, this debug path leaves the last angle of attack and
            // sideslip untouched and only clears the lift reading.
            if (_debugAerodynamicsDisabled)
            {
                _lastLiftAlongNormalNewtons = 0f;
                return;
            }

            Vector3 planeForward = transform.forward;
            Vector3 planeUp = transform.up;
            Vector3 planeRight = transform.right;
            // Removing the rightward component leaves the flow in the plane spanned by forward and
            // up, so angle of attack ignores sideslip.
            Vector3 airVelocityInPitchPlane =
                airVelocity - Vector3.Dot(airVelocity, planeRight) * planeRight;
            float forwardAirVelocity = Vector3.Dot(airVelocityInPitchPlane, planeForward);
            float upwardAirVelocity = Vector3.Dot(airVelocityInPitchPlane, planeUp);
            float angleOfAttackRadians =
                AviationMath.AngleOfAttackRad(forwardAirVelocity, upwardAirVelocity);
            LastAngleOfAttackDeg = angleOfAttackRadians * Mathf.Rad2Deg;

            // Removing the upward component leaves the flow in the forward/right plane for the
            // sideslip angle.
            Vector3 airVelocityInYawPlane =
                airVelocity - Vector3.Dot(airVelocity, planeUp) * planeUp;
            float yawPlaneForwardAirVelocity = Vector3.Dot(airVelocityInYawPlane, planeForward);
            float rightwardAirVelocity = Vector3.Dot(airVelocityInYawPlane, planeRight);
            // The same angle helper is reused with the rightward component negated, so a flow
            // coming from the right gives the opposite sign to the upward case.
            float sideslipRadians =
                AviationMath.AngleOfAttackRad(yawPlaneForwardAirVelocity, -rightwardAirVelocity);
            LastSideslipDeg = sideslipRadians * Mathf.Rad2Deg;

            // Sideways force opposing the right-axis velocity, growing with airspeed and zero when
            // fully grounded. With, say, density 1.2, airspeed 10 m/s, wing area 20 m² and 2 m/s
            // rightward, the force is -0.5·1.2·10·20·2 = -240 N along the right axis.
            float rightComponentOfVelocity = Vector3.Dot(airVelocity, planeRight);
            float lateralForceMagnitude = -0.5f * AviationConfig.AirDensityKgPerCubicMeter *
                                          airspeed * AviationConfig.WingAreaSquareMeters *
                                          rightComponentOfVelocity * (1f - groundFraction);
            if (IsFinite(lateralForceMagnitude))
            {
                Vector3 lateralForce = planeRight * lateralForceMagnitude;
                _rb.AddForce(lateralForce, ForceMode.Force);
                RecordForce("lateralAirflow", false, ForceMode.Force, lateralForce);
            }
            else
            {
                ReportInvalidState("lateral airflow force");
                RecordInvalidForce("lateralAirflow", false, "non-finite lateral airflow force");
            }

            float stallAngleRadians = AviationConfig.StallAngleDeg * Mathf.Deg2Rad;
            float dynamicPressure = AviationMath.DynamicPressurePascals(
                airspeed, AviationConfig.AirDensityKgPerCubicMeter);

            float liftCoefficient = AviationMath.LiftCoefficient(
                angleOfAttackRadians, stallAngleRadians, AviationConfig.LiftSlopePerRadian);
            float dragCoefficient = AviationMath.DragCoefficient(
                liftCoefficient, AviationConfig.ZeroLiftDragCoefficient,
                AviationConfig.InducedDragFactor);

            // Lift is scaled by the world gravity relative to 9.81 m/s², so at standard gravity
            // the factor is 1 and at half gravity lift halves too, keeping lift against weight in
            // the same proportion.
            float liftMagnitude = AviationMath.AerodynamicForceNewtons(
                                     dynamicPressure, AviationConfig.WingAreaSquareMeters,
                                     liftCoefficient) *
                                 (Physics.gravity.magnitude / 9.81f);
            float dragMagnitude = AviationMath.AerodynamicForceNewtons(
                dynamicPressure, AviationConfig.WingAreaSquareMeters, dragCoefficient);
            // Ground contact adds extra drag: with a bonus fraction of 0.5 and full contact, drag
            // is multiplied by 1.5.
            dragMagnitude *= 1f + AviationConfig.GroundDragBonusFraction * groundFraction;

            Vector3 dragDirection = airVelocity / airspeed;
            // Lift is the aircraft's up axis made perpendicular to the airflow; when up is nearly
            // parallel to the flow (length at or below 0.01) the raw up axis is used instead of
            // normalising a near-zero vector.
            Vector3 liftDirection = Vector3.ProjectOnPlane(planeUp, dragDirection);
            liftDirection = liftDirection.sqrMagnitude > 0.0001f
                ? liftDirection.normalized
                : planeUp;

            if (IsFinite(liftMagnitude) && IsFinite(dragMagnitude))
            {
                Vector3 liftForce = liftDirection * liftMagnitude;
                Vector3 dragForce = -dragDirection * dragMagnitude;
                _rb.AddForce(liftForce, ForceMode.Force);
                _rb.AddForce(dragForce, ForceMode.Force);
                RecordForce("lift", false, ForceMode.Force, liftForce);
                RecordForce("drag", false, ForceMode.Force, dragForce);
                // Only the part of lift along the ground normal is kept, for code that needs how
                // much lift presses against or away from the ground.
                _lastLiftAlongNormalNewtons = Vector3.Dot(liftForce, groundNormal);
            }
            else
            {
                ReportInvalidState($"lift/drag magnitude (lift={liftMagnitude}, drag={dragMagnitude}, aoaRad={angleOfAttackRadians}, airspeed={airspeed})");
                RecordInvalidForce("lift", false, "non-finite lift magnitude");
                RecordInvalidForce("drag", false, "non-finite drag magnitude");
                _lastLiftAlongNormalNewtons = 0f;
            }

            // Control torques scale with dynamic pressure, so surfaces have little authority at
            // low speed. Roll uses the negated turn input, and only the rudder is faded out by
            // ground contact.
            float pitchControlTorque = AviationMath.ControlTorqueNewtonMeters(
                dynamicPressure, _pitchCommand, AviationConfig.ElevatorControlAuthority);
            float rollControlTorque = AviationMath.ControlTorqueNewtonMeters(
                dynamicPressure, -_turnInputRaw, AviationConfig.AileronControlAuthority);
            float yawControlTorque = AviationMath.ControlTorqueNewtonMeters(
                dynamicPressure, _rudderInputRaw, AviationConfig.RudderControlAuthority) *
                                    (1f - groundFraction);
            if (IsFinite(pitchControlTorque))
            {
                Vector3 pitchControlVector = planeRight * pitchControlTorque;
                _rb.AddTorque(pitchControlVector, ForceMode.Force);
                RecordForce("elevatorControl", true, ForceMode.Force, pitchControlVector);
            }
            else
            {
                ReportInvalidState($"elevator control torque (q={dynamicPressure}, pitchInput={_pitchInputRaw})");
                RecordInvalidForce("elevatorControl", true, "non-finite elevator control torque");
            }

            if (IsFinite(rollControlTorque))
            {
                Vector3 rollControlVector = planeForward * rollControlTorque;
                _rb.AddTorque(rollControlVector, ForceMode.Force);
                RecordForce("aileronControl", true, ForceMode.Force, rollControlVector);
            }
            else
            {
                ReportInvalidState($"aileron control torque (q={dynamicPressure}, turnInput={_turnInputRaw})");
                RecordInvalidForce("aileronControl", true, "non-finite aileron control torque");
            }

            if (IsFinite(yawControlTorque))
            {
                Vector3 yawControlVector = planeUp * yawControlTorque;
                _rb.AddTorque(yawControlVector, ForceMode.Force);
                RecordForce("rudderControl", true, ForceMode.Force, yawControlVector);
            }
            else
            {
                ReportInvalidState($"rudder control torque (q={dynamicPressure}, rudderInput={_rudderInputRaw})");
                RecordInvalidForce("rudderControl", true, "non-finite rudder control torque");
            }

            // Pitch stability pushes the angle of attack back towards the configured trim angle
            // rather than towards zero.
            float trimAngleOfAttackRadians = AviationConfig.PitchTrimAoaDeg * Mathf.Deg2Rad;
            // In local space x is the pitch rate about right, y the yaw rate about up and z the
            // roll rate about forward, matching the axes the damping torques are applied on.
            Vector3 angularVelocityLocal =
                transform.InverseTransformDirection(_rb.angularVelocity);

            float pitchStabilityTorque = AviationMath.StabilityTorqueNewtonMeters(
                dynamicPressure, -(angleOfAttackRadians - trimAngleOfAttackRadians),
                AviationConfig.PitchStabilityCoefficient);
            // Yaw and roll stability both respond to the negated sideslip, differing only in
            // coefficient and axis.
            float yawStabilityTorque = AviationMath.StabilityTorqueNewtonMeters(
                dynamicPressure, -sideslipRadians, AviationConfig.YawStabilityCoefficient);
            float rollStabilityTorque = AviationMath.StabilityTorqueNewtonMeters(
                dynamicPressure, -sideslipRadians, AviationConfig.RollStabilityCoefficient);

            Vector3 inertiaTensor = _rb.inertiaTensor;
            float smallestInertia = Mathf.Min(inertiaTensor.x,
                Mathf.Min(inertiaTensor.y, inertiaTensor.z));
            float maximumDampingCoefficient = Mathf.Max(AviationConfig.PitchDampingCoefficient,
                Mathf.Max(AviationConfig.RollDampingCoefficient,
                    AviationConfig.YawDampingCoefficient));
            // The pressure used for damping is capped at the smallest principal inertia divided by
            // step time times the largest damping coefficient. For example, inertia 50, step 0.02
            // s and coefficient 5 give a cap of 500, so a dynamic pressure of 980 is reduced to
            // 500 while 300 is used as is.
            float stabilityDampingStiffnessCap =
                Mathf.Min(dynamicPressure, smallestInertia /
                                           (Time.fixedDeltaTime * maximumDampingCoefficient));

            float pitchDampingTorque = AviationMath.RateDampingTorqueNewtonMeters(
                stabilityDampingStiffnessCap, angularVelocityLocal.x,
                AviationConfig.PitchDampingCoefficient);
            float rollDampingTorque = AviationMath.RateDampingTorqueNewtonMeters(
                stabilityDampingStiffnessCap, angularVelocityLocal.z,
                AviationConfig.RollDampingCoefficient);
            float yawDampingTorque = AviationMath.RateDampingTorqueNewtonMeters(
                stabilityDampingStiffnessCap, angularVelocityLocal.y,
                AviationConfig.YawDampingCoefficient);

            // These totals are built from the computed values before the finiteness checks below,
            // so they describe what was calculated rather than only what was applied.
            LastBaselineStabilityTorque =
                planeRight * pitchStabilityTorque + planeUp * yawStabilityTorque +
                planeForward * rollStabilityTorque;
            LastBaselineDampingTorque =
                planeRight * pitchDampingTorque + planeUp * yawDampingTorque +
                planeForward * rollDampingTorque;

            if (IsFinite(pitchStabilityTorque))
            {
                Vector3 pitchStabilityVector = planeRight * pitchStabilityTorque;
                _rb.AddTorque(pitchStabilityVector, ForceMode.Force);
                RecordForce("pitchStability", true, ForceMode.Force, pitchStabilityVector);
            }
            else
            {
                ReportInvalidState($"pitch stability torque (q={dynamicPressure}, aoaRad={angleOfAttackRadians}, trimAoaRad={trimAngleOfAttackRadians})");
                RecordInvalidForce("pitchStability", true, "non-finite pitch stability torque");
            }

            if (IsFinite(yawStabilityTorque))
            {
                Vector3 yawStabilityVector = planeUp * yawStabilityTorque;
                _rb.AddTorque(yawStabilityVector, ForceMode.Force);
                RecordForce("yawStability", true, ForceMode.Force, yawStabilityVector);
            }
            else
            {
                ReportInvalidState($"yaw stability torque (q={dynamicPressure}, sideslipRad={sideslipRadians})");
                RecordInvalidForce("yawStability", true, "non-finite yaw stability torque");
            }

            if (IsFinite(rollStabilityTorque))
            {
                Vector3 rollStabilityVector = planeForward * rollStabilityTorque;
                _rb.AddTorque(rollStabilityVector, ForceMode.Force);
                RecordForce("rollStability", true, ForceMode.Force, rollStabilityVector);
            }
            else
            {
                ReportInvalidState($"roll stability torque (q={dynamicPressure}, sideslipRad={sideslipRadians})");
                RecordInvalidForce("rollStability", true, "non-finite roll stability torque");
            }

            if (IsFinite(pitchDampingTorque))
            {
                Vector3 pitchDampingVector = planeRight * pitchDampingTorque;
                _rb.AddTorque(pitchDampingVector, ForceMode.Force);
                RecordForce("pitchDamping", true, ForceMode.Force, pitchDampingVector);
            }
            else
            {
                ReportInvalidState($"pitch damping torque (q={dynamicPressure}, angVel={angularVelocityLocal})");
                RecordInvalidForce("pitchDamping", true, "non-finite pitch damping torque");
            }

            if (IsFinite(rollDampingTorque))
            {
                Vector3 rollDampingVector = planeForward * rollDampingTorque;
                _rb.AddTorque(rollDampingVector, ForceMode.Force);
                RecordForce("rollDamping", true, ForceMode.Force, rollDampingVector);
            }
            else
            {
                ReportInvalidState($"roll damping torque (q={dynamicPressure}, angVel={angularVelocityLocal})");
                RecordInvalidForce("rollDamping", true, "non-finite roll damping torque");
            }

            if (IsFinite(yawDampingTorque))
            {
                Vector3 yawDampingVector = planeUp * yawDampingTorque;
                _rb.AddTorque(yawDampingVector, ForceMode.Force);
                RecordForce("yawDamping", true, ForceMode.Force, yawDampingVector);
            }
            else
            {
                ReportInvalidState($"yaw damping torque (q={dynamicPressure}, angVel={angularVelocityLocal})");
                RecordInvalidForce("yawDamping", true, "non-finite yaw damping torque");
            }
        }

        /// <summary>
        /// Sets the per-step invalid flag and logs a warning for each call; callers use it only for
        /// terms that are then left unapplied.
        /// </summary>
        private void ReportInvalidState(string what)
        {
            LastInvalidStateThisStep = true;
            UnityEngine.Debug.LogWarning(
                $"AVIATION_INVALID_STATE: {what} was non-finite this step - skipped applying it.");
        }

        // Records one applied force or torque with the flight recorder, guarded so a telemetry
        // failure cannot disturb the physics step.
        private void RecordForce(string name, bool isTorque, ForceMode mode, Vector3 vector)
        {
            SafeRecorderCall(() =>
            {
                _recorder?.LogForce(name, isTorque, mode, vector, true, null);
            });
        }

        // Records a skipped (non-finite) force or torque together with the reason it was skipped.
        private void RecordInvalidForce(string name, bool isTorque, string reason)
        {
            SafeRecorderCall(() =>
            {
                _recorder?.LogForce(name, isTorque, ForceMode.Force, Vector3.zero, false, reason);
            });
        }

        /// <summary>
        /// Exposes the same world wind sample to code outside this class, so exhaust effects follow
        /// the same overrides as the flight model.
        /// </summary>
        internal Vector3 SampleExhaustWind() => SampleWorldWind();

        /// <summary>
        /// Picks the wind in priority order: a full debug wind vector, then a debug direction
        /// paired with the debug raw intensity (0 when unset), then the configured world wind. Both
        /// debug paths apply even when wind is disabled in the configuration.
        /// </summary>
        private Vector3 SampleWorldWind()
        {
            if (_debugWindOverride.HasValue)
            {
                return _debugWindOverride.Value;
            }
            if (_debugStormMappingWindDirOverride.HasValue)
            {
                // A near-zero direction override falls back to world forward instead of
                // normalising a degenerate vector.
                Vector3 overrideDir = _debugStormMappingWindDirOverride.Value.sqrMagnitude > 0.0001f
                    ? _debugStormMappingWindDirOverride.Value.normalized
                    : Vector3.forward;
                float overrideRaw = _debugStormRawIntensityOverride ?? 0f;
                // The override's raw intensity goes through the same magnitude mapping as live
                // environment intensity, so both paths scale alike.
                float overrideMag = AviationMath.AppliedWindMagnitudeMps(overrideRaw,
                    AviationConfig.WindSpeedScaleMetersPerSecond,
                    AviationConfig.StormHighIntensityWindBonusMps, AviationConfig.StormExtrasEnabled);
                return overrideDir * overrideMag;
            }
            if (!AviationConfig.WindEnabled)
            {
                return Vector3.zero;
            }
            // Without an environment manager there is no wind to read, so the aircraft flies in
            // still air.
            if (EnvMan.instance == null)
            {
                return Vector3.zero;
            }
            float applied = AviationMath.AppliedWindMagnitudeMps(
                EnvMan.instance.GetWindIntensity(),
                AviationConfig.WindSpeedScaleMetersPerSecond,
                AviationConfig.StormHighIntensityWindBonusMps,
                AviationConfig.StormExtrasEnabled);
            return EnvMan.instance.GetWindDir() * applied;
        }

        /// <summary>
        /// Whether any wind source (a debug override or the configured world wind) is active.
        /// </summary>
        private bool IsWindActiveForStorm()
        {
            return _debugWindOverride.HasValue ||
                   _debugStormMappingWindDirOverride.HasValue ||
                   _debugStormRawIntensityOverride.HasValue ||
                   AviationConfig.WindEnabled;
        }

        /// <summary>
        /// The debug override takes precedence and, unlike SampleWorldWind, this does not check
        /// whether wind is enabled in the configuration.
        /// </summary>
        private float SampleStormRawIntensity()
        {
            if (_debugStormRawIntensityOverride.HasValue)
            {
                return _debugStormRawIntensityOverride.Value;
            }
            if (EnvMan.instance == null)
            {
                return 0f;
            }
            return EnvMan.instance.GetWindIntensity();
        }

        /// <summary>
        /// True only for values that are neither NaN nor positive or negative infinity; used to
        /// gate every force before it reaches the rigidbody.
        /// </summary>
        private static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        private static bool IsFinite(Vector3 v) =>
            IsFinite(v.x) && IsFinite(v.y) && IsFinite(v.z);

        /// <summary>
        /// The last brake force (Newtons) applied on the most recent brake step.
        /// </summary>
        public float DebugLastBrakeForceNewtons { get; private set; }

        /// <summary>
        /// Brakes on the ground plane in two modes: a kinetic force opposing motion while moving,
        /// otherwise a static hold that cancels the forces trying to roll the aircraft.
        /// DebugLastBrakeForceNewtons keeps its previous value when neither mode applies a force.
        /// </summary>
        private void ApplyBrake(Vector3 groundNormal, Vector3 driveForce)
        {
            // Only velocity along the ground counts, so bouncing into or off the surface does not
            // feed the brake.
            Vector3 groundVelocity =
                Vector3.ProjectOnPlane(_rb.linearVelocity, groundNormal);
            float speed = groundVelocity.magnitude;
            float brakeForce = AviationConfig.BrakeForceNewtons;
            float staticThreshold = AviationConfig.BrakeStaticThresholdMps;

            // One fixed step's velocity change under full brake force.
            float stepSpeedChange =
                brakeForce * Time.fixedDeltaTime / _rb.mass;
            // The kinetic threshold is never below one step's worth of braking speed. With 4000 N,
            // mass 800 kg and a 0.02 s step that is 0.1 m/s, so a static threshold of 0.5 m/s
            // stays 0.5.
            float kineticThreshold =
                Mathf.Max(staticThreshold, stepSpeedChange);

            float kineticForce = AviationMath.KineticBrakeForceNewtons(
                speed, kineticThreshold, brakeForce);

            // When the kinetic helper returns a positive force the aircraft is treated as rolling,
            // and the static hold is skipped for this step.
            if (kineticForce > 0f)
            {
                Vector3 kineticBrakeForce = -groundVelocity.normalized * kineticForce;
                _rb.AddForce(kineticBrakeForce, ForceMode.Force);
                RecordForce("brakeKinetic", false, ForceMode.Force, kineticBrakeForce);
                DebugLastBrakeForceNewtons = kineticForce;
                return;
            }

            // Hold demand is the in-plane part of weight plus drive force, plus the force that
            // would stop the remaining ground velocity in one step. With mass 800 kg, 0.1 m/s and
            // a 0.02 s step that extra term is 4000 N.
            Vector3 holdDemand =
                Vector3.ProjectOnPlane(Physics.gravity * _rb.mass + driveForce,
                    groundNormal) +
                groundVelocity * (_rb.mass / Time.fixedDeltaTime);
            float holdForce = AviationMath.StaticHoldForceNewtons(
                holdDemand.magnitude, brakeForce);
            if (holdForce > 0.0001f)
            {
                // The hold force points against the demand, cancelling as much of it as the helper
                // allows.
                Vector3 holdStill = -holdDemand.normalized * holdForce;
                _rb.AddForce(holdStill, ForceMode.Force);
                RecordForce("brakeStaticHold", false, ForceMode.Force, holdStill);
                DebugLastBrakeForceNewtons = holdForce;
            }
        }

        /// <summary>
        /// Unity calls this once per frame; everything here is timed with frame delta rather than
        /// the fixed physics step.
        /// </summary>
        private void Update()
        {
            if (_destroyed)
            {
                return;
            }

            // Dismount hold timing runs in Update (frame rate) so the hold duration is measured
            // in real time.
            bool inputBlocked =
                !IsPilotedByLocalPlayer() || IsUiBlockingInput();
            var (newTimer, fired) = AviationMath.UpdateDismountHold(_dismountHeld,
                inputBlocked, _dismountHoldTimer, Time.deltaTime,
                AviationConfig.DismountHoldSeconds);
            _dismountHoldTimer = newTimer;
            // Once the helper reports the hold completed, the local player is detached from the
            // aircraft.
            if (fired)
            {
                Player.m_localPlayer.AttachStop();
            }

            // Visual updates run after the dismount check and still run on the frame the player
            // detaches.
            UpdateControlSurfaceVisuals(Time.deltaTime);
            UpdateWheelVisuals(Time.deltaTime);
            UpdateGroundContactPresentation(Time.deltaTime);
        }

        /// <summary>
        /// Feeds wheel and tail-skid contact samples plus the prop-wash sample into the
        /// presentation object, and returns at once when that object does not exist.
        /// </summary>
        private void UpdateGroundContactPresentation(float dt)
        {
            if (_groundContactPresentation == null)
            {
                return;
            }

            // The dryness factor is passed on before the enabled check, so it stays current even
            // while dust is switched off.
            _groundContactPresentation.DryFactor = AviationWetness.DryFactor01;
            if (!AviationConfig.GroundDustEnabled)
            {
                // With dust disabled, the presentation still receives an empty sample set and a
                // default prop-wash sample each frame instead of being left with stale input.
                _groundContactPresentation.UpdateContacts(_groundDustNoSamples, dt);
                _groundContactPresentation.UpdatePropWash(default, dt);
                return;
            }

            try
            {
                // Slot order is left wheel, right wheel, left skid, right skid; the diagnostic
                // window pairs each slot with the emitter label at the same index.
                _groundDustSamples[0] =
                    SampleGroundContactForPresentation(_wheelColliderL, out _groundDustDiagnostics[0]);
                _groundDustSamples[1] =
                    SampleGroundContactForPresentation(_wheelColliderR, out _groundDustDiagnostics[1]);
                _groundDustSamples[2] =
                    SampleGroundContactForPresentation(_tailSkidColliderL, out _groundDustDiagnostics[2]);
                _groundDustSamples[3] =
                    SampleGroundContactForPresentation(_tailSkidColliderR, out _groundDustDiagnostics[3]);
                _groundContactPresentation.UpdateContacts(_groundDustSamples, dt);
                _groundContactPresentation.UpdatePropWash(SamplePropWash(), dt);
                UpdateGroundDustDiagnosticWindow(_groundDustSamples, _groundDustDiagnostics, dt);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning(
                    $"AVIATION_GROUND_DUST: presentation threw - disabling further dust for this step only (gameplay unaffected). {e}");
            }
        }

        /// <summary>
        /// Clamps the value into 0 to 1 before storing it, so external callers cannot set an
        /// out-of-range engine speed.
        /// </summary>
        public void DebugSetEngineRpm01(float rpm01) =>
            _engineRpm01 = Mathf.Clamp01(rpm01);

        /// <summary>
        /// Exposes the presentation-only prop-wash sample to callers outside this class.
        /// </summary>
        public PropWashSample DebugSamplePropWash() => SamplePropWash();

        /// <summary>
        /// Presentation-only prop-wash sample: one dust surface hit below the engine, skipped over
        /// water. It never applies a gameplay force or torque.
        /// </summary>
        private PropWashSample SamplePropWash()
        {
            // The engine must run above 20% RPM. The probe reaches 3 m down and the strength falls
            // off over 7 m.
            // A normal with y below 0.5 means a slope steeper than 60°, which is rejected.
            const float MinimumSurfaceNormalY = 0.5f;

            // Each early exit returns the default sample, which the presentation receives in place
            // of a real hit.
            if (!AviationConfig.PropWashEnabled || _destroyed || _rb == null)
            {
                return default;
            }
            if (_engineRpm01 <= AviationMath.PropWashMinRpm01)
            {
                return default;
            }

            // An engine below the water surface produces no wash.
            Vector3 origin = EngineAnchor.position;
            if (SampleWaterLevel(origin) > origin.y)
            {
                return default;
            }

            // The hits are not returned in order, so the loop below selects the nearest hit that
            // is not this aircraft's own rigidbody or one of its child colliders.
            int hitCount = Physics.RaycastNonAlloc(origin, Vector3.down, _propWashHits,
                PropWashMaxHeightMeters, ~0, QueryTriggerInteraction.Ignore);
            int selected = -1;
            float best = float.MaxValue;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = _propWashHits[i];
                if (hit.collider == null || hit.collider.attachedRigidbody == _rb || hit.collider.transform.IsChildOf(transform))
                {
                    continue;
                }
                if (hit.distance < best)
                {
                    best = hit.distance;
                    selected = i;
                }
            }
            if (selected < 0)
            {
                return default;
            }

            // The chosen hit is copied out before later probes reuse the same hit buffer and
            // overwrite it.
            RaycastHit centre = _propWashHits[selected];
            if (centre.normal.y < MinimumSurfaceNormalY)
            {
                return default;
            }
            if (SampleWaterLevel(centre.point) > centre.point.y)
            {
                return default;
            }

            // Aft is the aircraft's backward axis laid onto the surface; if that vanishes it falls
            // back to the horizontal backward axis, and if the aircraft points straight up or down
            // both vanish and there is no wash.
            Vector3 backward = Vector3.ProjectOnPlane(-transform.forward, centre.normal);
            if (backward.sqrMagnitude < 0.0001f)
            {
                backward = Vector3.ProjectOnPlane(-transform.forward, Vector3.up);
            }
            if (backward.sqrMagnitude < 0.0001f)
            {
                return default;
            }
            backward.Normalize();

            // The centre lobe is probed a fixed distance aft of the point under the engine; its
            // surface type drives the falloff and spread used below.
            PropWashLobe centreLobe = ProbePropWashOrigin(centre.point, centre.normal,
                backward * PropWashOriginAftMeters, out AviationMath.DustSurface surface);
            if (!centreLobe.Valid || surface == AviationMath.DustSurface.None)
            {
                return default;
            }

            // Strength falls with distance from the engine to the lobe point, not to the first hit
            // under the engine, and faint surfaces are scaled down further.
            float distance = Vector3.Distance(origin, centreLobe.Point);
            float strength = AviationMath.PropWashStrength01(_engineRpm01, distance,
                                 PropWashMaxReachMeters, AviationMath.PropWashProfile(surface).FalloffPower) *
                             (surface == AviationMath.DustSurface.Faint ? PropWashFaintSurfaceScale : 1f);
            if (strength <= 0f)
            {
                return default;
            }

            // A positive spread probes a second lobe that further distance along the aft direction
            // from the centre lobe; a zero spread reuses the centre lobe.
            float spread = AviationMath.PropWashProfile(surface).SpreadMeters;
            PropWashLobe lateralLobe = spread > 0f
                ? ValidatePropWashLobe(centreLobe.Point, centreLobe.Normal, surface,
                    Vector3.ProjectOnPlane(backward, centreLobe.Normal).normalized * spread)
                : centreLobe;
            return new PropWashSample(true, centreLobe.Point, centreLobe.Normal, strength,
                distance, surface, centreLobe, lateralLobe);
        }

        /// <summary>
        /// Probes from slightly above the centre hit along the offset; a foreign collider in the way
        /// rejects the lobe. Otherwise casts down at the offset point and returns the nearest walkable,
        /// dry dust surface there.
        /// </summary>
        private PropWashLobe ProbePropWashOrigin(Vector3 centrePoint, Vector3 centreNormal,
            Vector3 lateralOffset, out AviationMath.DustSurface surface)
        {
            // Shares the class's hit buffer with SamplePropWash, so callers must copy out any hit
            // they still need before calling this.
            const float LobeDownProbeMeters = 1.1f;
            const float MinimumSurfaceNormalY = 0.5f;

            // The out value is set to None first, so every early return reports no surface.
            surface = AviationMath.DustSurface.None;
            // The centre point is lifted along its normal so the sideways probe starts above the
            // ground instead of grazing it.
            Vector3 liftedCentre = centrePoint + centreNormal * PropWashLobeProbeLiftMeters;
            Vector3 lobePoint = liftedCentre + lateralOffset;
            Vector3 span = lobePoint - liftedCentre;
            float spanLength = span.magnitude;
            // An offset shorter than 1 cm gives no usable direction, so the lobe is rejected.
            if (spanLength < 0.01f)
            {
                return default;
            }

            int blockerCount = Physics.RaycastNonAlloc(liftedCentre, span / spanLength, _propWashHits,
                spanLength, ~0, QueryTriggerInteraction.Ignore);
            // The first hit that is not part of this aircraft means something stands between the
            // centre and the lobe point, and the lobe is rejected.
            for (int i = 0; i < blockerCount; i++)
            {
                RaycastHit blocker = _propWashHits[i];
                if (blocker.collider == null || blocker.collider.attachedRigidbody == _rb || blocker.collider.transform.IsChildOf(transform))
                {
                    continue;
                }
                return default;
            }

            // Casts down along the centre surface's normal, not world down, for at most 1.1 m from
            // the lifted lobe point.
            int hitCount = Physics.RaycastNonAlloc(lobePoint, -centreNormal, _propWashHits,
                LobeDownProbeMeters, ~0, QueryTriggerInteraction.Ignore);
            int selected = -1;
            float best = float.MaxValue;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = _propWashHits[i];
                if (hit.collider == null || hit.collider.attachedRigidbody == _rb || hit.collider.transform.IsChildOf(transform))
                {
                    continue;
                }
                if (hit.distance < best)
                {
                    best = hit.distance;
                    selected = i;
                }
            }
            if (selected < 0)
            {
                return default;
            }

            RaycastHit lobeHit = _propWashHits[selected];
            // Lobe hits are held to the same walkable-slope and above-water rules as the centre
            // hit.
            if (lobeHit.normal.y < MinimumSurfaceNormalY)
            {
                return default;
            }
            if (SampleWaterLevel(lobeHit.point) > lobeHit.point.y)
            {
                return default;
            }

            // Only the surface classification is used here; the extra output is discarded.
            surface = SampleDustSurface(lobeHit.point, lobeHit.collider, out _);
            if (surface == AviationMath.DustSurface.None)
            {
                return default;
            }
            return new PropWashLobe(true, lobeHit.point, lobeHit.normal);
        }

        /// <summary>
        /// A lateral lobe counts only when it lands on the same dust surface as the centre.
        /// </summary>
        private PropWashLobe ValidatePropWashLobe(Vector3 centrePoint, Vector3 centreNormal,
            AviationMath.DustSurface centreSurface, Vector3 offset)
        {
            // Probes from the centre lobe and rejects the result when the probe fails or lands on
            // a different surface type, returning the default lobe either way.
            PropWashLobe lobe = ProbePropWashOrigin(centrePoint, centreNormal, offset,
                out AviationMath.DustSurface lobeSurface);
            if (!lobe.Valid || lobeSurface != centreSurface)
            {
                return default;
            }
            return lobe;
        }

        /// <summary>
        /// Collects per-emitter statistics over a timed window and logs one summary line when it
        /// ends. A window opens on the very first call, or on ground contact after at least the
        /// rearm time airborne, and no more than GroundDustDiagnosticMaxWindows are ever logged.
        /// </summary>
        private void UpdateGroundDustDiagnosticWindow(GroundDustContactSample[] samples,
            GroundDustDiagnosticInfo[] diagnostics, float dt)
        {
            const int EmitterCount = 4;

            bool anyTouching = samples[0].Touching || samples[1].Touching ||
                               samples[2].Touching || samples[3].Touching;
            if (!_groundDustDiagnosticWindowActive)
            {
                // The start test reads the airborne time before this frame's update, which resets
                // it on contact or adds dt while no slot touches.
                bool shouldStart = _groundDustDiagnosticWindowsLogged == 0 ||
                                   anyTouching && _groundDustDiagnosticAirborneElapsed >= GroundDustDiagnosticRearmAirborneSeconds;
                _groundDustDiagnosticAirborneElapsed =
                    anyTouching ? 0f : _groundDustDiagnosticAirborneElapsed + dt;
                if (!shouldStart || _groundDustDiagnosticWindowsLogged >= GroundDustDiagnosticMaxWindows)
                {
                    return;
                }

                _groundDustDiagnosticWindowActive = true;
                _groundDustDiagnosticWindowElapsed = 0f;
                // Fresh accumulators per window; clearance bounds start at the infinities so the
                // first finite clearance sets both.
                _groundDustDiagnosticAccumulators = new GroundDustDiagnosticAccumulator[EmitterCount];
                for (int i = 0; i < EmitterCount; i++)
                {
                    _groundDustDiagnosticAccumulators[i].MinClearance = float.PositiveInfinity;
                    _groundDustDiagnosticAccumulators[i].MaxClearance = float.NegativeInfinity;
                }
            }

            _groundDustDiagnosticWindowElapsed += dt;
            string[] labels = GroundDustEmitterLabels;
            for (int i = 0; i < EmitterCount; i++)
            {
                // Taken by reference so the updates below change the array element itself rather
                // than a copy of the struct.
                ref GroundDustDiagnosticAccumulator accumulator = ref _groundDustDiagnosticAccumulators[i];
                GroundDustContactSample sample = samples[i];
                GroundDustDiagnosticInfo info = diagnostics[i];
                accumulator.SampleCount++;
                if (IsFinite(info.ClearanceMeters))
                {
                    accumulator.MinClearance = Mathf.Min(accumulator.MinClearance, info.ClearanceMeters);
                    accumulator.MaxClearance = Mathf.Max(accumulator.MaxClearance, info.ClearanceMeters);
                }
                // A null name or label keeps the last known value, so the report shows the most
                // recent non-null reading in the window.
                accumulator.LastHitColliderName = info.HitColliderName ?? accumulator.LastHitColliderName;
                accumulator.LastHitColliderTypeName = info.HitColliderTypeName ?? accumulator.LastHitColliderTypeName;
                accumulator.LastSurfaceLabel = info.SurfaceLabel ?? accumulator.LastSurfaceLabel;
                // NaN water levels are skipped, leaving the last real level in place.
                if (!float.IsNaN(info.WaterLevel))
                {
                    accumulator.LastWaterLevel = info.WaterLevel;
                }
                if (sample.Touching)
                {
                    accumulator.AnyTouching = true;
                    bool first = accumulator.SampleCount == 1;
                    accumulator.MinRollSpeed = first ? sample.RollSpeedMps : Mathf.Min(accumulator.MinRollSpeed, sample.RollSpeedMps);
                    accumulator.MaxRollSpeed = first ? sample.RollSpeedMps : Mathf.Max(accumulator.MaxRollSpeed, sample.RollSpeedMps);
                    accumulator.MinSlipSpeed = first ? sample.SlipSpeedMps : Mathf.Min(accumulator.MinSlipSpeed, sample.SlipSpeedMps);
                    accumulator.MaxSlipSpeed = first ? sample.SlipSpeedMps : Mathf.Max(accumulator.MaxSlipSpeed, sample.SlipSpeedMps);
                    if (sample.DustEligible)
                    {
                        accumulator.AnyEligible = true;
                    }
                }
                // Labels are looked up by slot index, matching the sample order filled in
                // UpdateGroundContactPresentation.
                if (_groundContactPresentation.DebugEmitterHasActiveDust(labels[i]))
                {
                    accumulator.AnyEmittedDust = true;
                }
                int particleCount = _groundContactPresentation.DebugEmitterParticleCount(labels[i]);
                if (particleCount > accumulator.MaxParticleCountSeen)
                {
                    accumulator.MaxParticleCountSeen = particleCount;
                }
            }

            // Statistics keep accumulating until the window has lasted
            // GroundDustDiagnosticWindowSeconds of frame time.
            if (_groundDustDiagnosticWindowElapsed < GroundDustDiagnosticWindowSeconds)
            {
                return;
            }

            _groundDustDiagnosticWindowsLogged++;
            var report = new StringBuilder(
                $"AVIATION_GROUND_DUST_DIAGNOSTIC window={_groundDustDiagnosticWindowsLogged}/{GroundDustDiagnosticMaxWindows} durationS={_groundDustDiagnosticWindowElapsed:F2} | ");
            for (int i = 0; i < EmitterCount; i++)
            {
                GroundDustDiagnosticAccumulator accumulator = _groundDustDiagnosticAccumulators[i];
                // A minimum still at positive infinity means no finite clearance was seen,
                // reported as -1 for both bounds.
                bool hasClearance = !float.IsPositiveInfinity(accumulator.MinClearance);
                float minClearance = hasClearance ? accumulator.MinClearance : -1f;
                float maxClearance = hasClearance ? accumulator.MaxClearance : -1f;
                report.Append(
                    $"{labels[i]}=[touching={accumulator.AnyTouching} clearanceM=[{minClearance:F3},{maxClearance:F3}] " +
                    $"hit={accumulator.LastHitColliderName ?? "none"}({accumulator.LastHitColliderTypeName ?? "n/a"}) " +
                    $"surface={accumulator.LastSurfaceLabel ?? "n/a"} waterLevel={accumulator.LastWaterLevel:F2} " +
                    $"eligible={accumulator.AnyEligible} rollMps=[{accumulator.MinRollSpeed:F2},{accumulator.MaxRollSpeed:F2}] " +
                    $"slipMps=[{accumulator.MinSlipSpeed:F2},{accumulator.MaxSlipSpeed:F2}] " +
                    $"activeDust={accumulator.AnyEmittedDust} maxParticleCount={accumulator.MaxParticleCountSeen}] ");
            }
            UnityEngine.Debug.Log(report.ToString());

            // Closing the window also zeroes the airborne timer, so the next window needs a full
            // rearm period airborne followed by contact.
            _groundDustDiagnosticWindowActive = false;
            _groundDustDiagnosticAirborneElapsed = 0f;
            _groundDustDiagnosticAccumulators = null;
        }

        /// <summary>
        /// Lets callers outside this class step the presentation with a chosen delta.
        /// </summary>
        public void DebugStepGroundContactPresentation(float dt) =>
            UpdateGroundContactPresentation(dt);

        /// <summary>
        /// Eases the normalised pitch, turn and rudder visuals towards the current input and turns
        /// them into hinge and stick angles; these are visual only and apply no force.
        /// </summary>
        private void UpdateControlSurfaceVisuals(float dt)
        {
            // Pitch and turn targets are clamped to -1..1 before easing, while the rudder input is
            // eased as it stands.
            float pitchTarget = Mathf.Clamp(_pitchCommand, -1f, 1f);
            float turnTarget = Mathf.Clamp(_turnInputRaw, -1f, 1f);
            // The step is normalised by the largest maximum deflection, so that surface moves at
            // the configured degrees per second. For example 120°/s, a 30° maximum and a 0.016 s
            // frame give 0.064 per frame, about a quarter second from 0 to full.
            float easeStep = dt * AviationConfig.ControlSurfaceEaseDegPerSecond /
                             Mathf.Max(ElevatorMaxDeg, AileronMaxDeg, RudderMaxDeg, StickMaxDeg);
            _pitchVisual01 = AviationMath.EaseTowards(_pitchVisual01, pitchTarget, easeStep);
            _turnVisual01 = AviationMath.EaseTowards(_turnVisual01, turnTarget, easeStep);
            _rudderVisual01 = AviationMath.EaseTowards(_rudderVisual01, _rudderInputRaw, easeStep);

            float elevatorDeg = AviationMath.ElevatorDeg(_pitchVisual01, ElevatorMaxDeg);
            // Both elevators share one angle; the ailerons pass a left/right flag to the helper so
            // each side gets its own angle from the same input.
            SetHinge(_elevatorL, Vector3.up, elevatorDeg);
            SetHinge(_elevatorR, Vector3.up, elevatorDeg);
            SetHinge(_aileronUpperL, Vector3.up, AviationMath.AileronDeg(_turnVisual01, AileronMaxDeg, true));
            SetHinge(_aileronUpperR, Vector3.up, AviationMath.AileronDeg(_turnVisual01, AileronMaxDeg, false));
            SetHinge(_aileronLowerL, Vector3.up, AviationMath.AileronDeg(_turnVisual01, AileronMaxDeg, true));
            SetHinge(_aileronLowerR, Vector3.up, AviationMath.AileronDeg(_turnVisual01, AileronMaxDeg, false));
            SetHinge(_rudderHinge, Vector3.forward, AviationMath.RudderDeg(_rudderVisual01, RudderMaxDeg));

            if (_stickPivot != null)
            {
                Quaternion stickRoll = Quaternion.AngleAxis(
                    AviationMath.StickRollDeg(_turnVisual01, StickMaxDeg), Vector3.right);
                Quaternion stickPitch = Quaternion.AngleAxis(
                    AviationMath.StickPitchDeg(_pitchVisual01, StickMaxDeg), Vector3.up);
                // The base rotation comes first, then roll, then pitch, so both stick angles are
                // applied in the pivot's rest frame.
                _stickPivot.localRotation = _stickPivotBaseLocalRotation * stickRoll * stickPitch;
            }

            // The propeller visual is only updated when a propeller root exists.
            if (_propellerRoot != null)
            {
                UpdatePropellerVisual();
            }
        }
    }
}
