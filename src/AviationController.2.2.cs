/*
 * Works out what kind of dust surface lies under the aircraft, runs the engine, fuel, damage and
 * destruction logic, and adds debug probes that report physics state as text. Dust sampling checks
 * two optional debug overrides first, then falls back to the heightmap paint mask or the material
 * of a built piece. ComputeForceTorqueBudget recomputes the scripted forces from the current
 * rigidbody state so several debug methods can print or export the balance without applying
 * anything. StepEngineLifecycle advances the engine states each step and burns fuel, while
 * RequestEngineToggle decides whether a player may start or stop the engine. Damage lowers
 * _health; reaching zero calls BeginDestruction, which sets _removalPending so LateUpdate removes
 * the hull once the pilot release has succeeded or has been seen to clear.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAviation
{
    public partial class AviationController : MonoBehaviour, IDestructible
    {
        /// <summary>
        /// Installs a test hook that SampleDustSurface consults; passing null removes it. It only
        /// takes effect when no surface override is set, because the surface override is checked
        /// first.
        /// </summary>
        public void DebugSetGroundMaterialQueryOverride(GroundMaterialQuery query)
        {
            _debugGroundMaterialQueryOverride = query;
        }

        /// <summary>
        /// The int this hook returns is clamped to 0..4 before the cast to DustSurface, so 7
        /// becomes 4 and -2 becomes 0.
        /// </summary>
        public void DebugSetGroundSurfaceQueryOverride(Func<Vector3, int> query)
        {
            _debugGroundSurfaceQueryOverride = query;
        }

        /// <summary>
        /// Returns the dust surface at a contact point, plus an out label naming how it was chosen.
        /// Precedence is surface override, then material override (true maps to Ground, false to
        /// None), then the real classification.
        /// </summary>
        private AviationMath.DustSurface SampleDustSurface(Vector3 worldPosition, Collider hitCollider, out string label)
        {
            if (_debugGroundSurfaceQueryOverride != null)
            {
                int forced = _debugGroundSurfaceQueryOverride(worldPosition);
                label = "surface-override";
                return (AviationMath.DustSurface)Mathf.Clamp(forced, 0, 4);
            }
            if (_debugGroundMaterialQueryOverride != null)
            {
                label = "material-override";
                return _debugGroundMaterialQueryOverride(worldPosition) ? AviationMath.DustSurface.Ground : AviationMath.DustSurface.None;
            }
            return ClassifyDustSurface(worldPosition, hitCollider, out label);
        }

        /// <summary>
        /// Uses only the collider. Terrain that has a Heightmap is judged by the red, green and
        /// blue channels of its paint mask at the point. Otherwise a WearNTear on the collider or
        /// one of its parents is judged by its material type name. A null collider, or one with
        /// neither component, gives None labelled no-heightmap.
        /// </summary>
        private static AviationMath.DustSurface ClassifyDustSurface(Vector3 worldPosition, Collider hitCollider, out string label)
        {
            Heightmap heightmap = hitCollider != null ? hitCollider.GetComponent<Heightmap>() : null;
            if (heightmap != null)
            {
                Color paint = heightmap.GetPaintMask(worldPosition);
                AviationMath.DustSurface terrainSurface = AviationMath.ClassifyTerrainPaint(paint.r, paint.g, paint.b);
                // Turns the terrain result back into a label: Dirt and Paved get their own labels,
                // None is labelled deep-snow, and every other result falls to the grass/cultivated
                // label.
                label = terrainSurface == AviationMath.DustSurface.Dirt ? "dirt-terrain" : terrainSurface == AviationMath.DustSurface.Paved ? "paved-terrain" : terrainSurface == AviationMath.DustSurface.None ? "deep-snow" : "grass-cultivated-terrain";
                return terrainSurface;
            }
            WearNTear material = hitCollider != null ? hitCollider.GetComponentInParent<WearNTear>() : null;
            if (material != null)
            {
                // The enum name string is both the input ClassifyBuiltMaterialDust matches against
                // and part of the label. A Faint result is always labelled built-stone whatever
                // the name; any other result is labelled built- followed by the name.
                string name = material.m_materialType.ToString();
                AviationMath.DustSurface surface = AviationMath.ClassifyBuiltMaterialDust(name);
                label = surface == AviationMath.DustSurface.Faint ? "built-stone" : "built-" + name;
                return surface;
            }
            label = "no-heightmap";
            return AviationMath.DustSurface.None;
        }

        /// <summary>
        /// Runs the same contact sampling the dust presentation uses, but on one named probe
        /// collider. An unrecognised name throws before any sampling happens.
        /// </summary>
        public GroundDustContactSample DebugSampleGroundContact(string which)
        {
            Collider probeCollider = ResolveGroundDustProbeCollider(which);
            return SampleGroundContactForPresentation(probeCollider);
        }

        /// <summary>
        /// Maps exactly four case-sensitive names to the wheel and tail-skid collider fields and
        /// returns whatever the field holds; only an unrecognised name throws.
        /// </summary>
        private Collider ResolveGroundDustProbeCollider(string which)
        {
            switch (which)
            {
                case "WheelL": return _wheelColliderL;
                case "WheelR": return _wheelColliderR;
                case "SkidL": return _tailSkidColliderL;
                case "SkidR": return _tailSkidColliderR;
                default: throw new ArgumentException("which must be \"WheelL\"/\"WheelR\"/\"SkidL\"/\"SkidR\", got \"" + which + "\".");
            }
        }

        /// <summary>
        /// Builds one pipe-separated line: mass, centre of mass in world and local space, the
        /// diagonal inertia tensor, then the world position of each ground sample point.
        /// string.Format is called without a culture, so decimals follow the current culture's
        /// separator.
        /// </summary>
        public string DebugDescribeMassGeometry()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(string.Format("massKg={0:F2} comWorld=({1:F3},{2:F3},{3:F3}) comLocal=({4:F3},{5:F3},{6:F3}) inertiaTensor=({7:F1},{8:F1},{9:F1})", _rb.mass, _rb.worldCenterOfMass.x, _rb.worldCenterOfMass.y, _rb.worldCenterOfMass.z, _rb.centerOfMass.x, _rb.centerOfMass.y, _rb.centerOfMass.z, _rb.inertiaTensor.x, _rb.inertiaTensor.y, _rb.inertiaTensor.z));
            foreach (Transform point in _groundSamplePoints)
            {
                sb.Append(string.Format(" | {0}=({1:F3},{2:F3},{3:F3})", point.name, point.position.x, point.position.y, point.position.z));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Passes a details list to GroundContactFraction so each gear probe's hit, clearance,
        /// weight and normal tilt can be printed after the overall fraction. A missing clearance or
        /// hit normal prints n/a.
        /// </summary>
        public string DebugDescribeGroundProbes()
        {
            List<GearProbeDetail> details = new List<GearProbeDetail>();
            float fraction = GroundContactFraction(out Vector3 averageUp, details);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Tilt is the angle in degrees between the averaged contact normal and world up; on
            // level ground it reads 0.
            sb.Append(string.Format("fraction={0:F3} avgNormalTiltFromUp={1:F2}deg", fraction, Vector3.Angle(averageUp, Vector3.up)));
            foreach (GearProbeDetail detail in details)
            {
                sb.Append(string.Format(" | {0}: hit={1} clearance={2}m weight={3:F3} hitNormalTilt={4}deg", detail.Name, detail.Hit, detail.ClearanceMeters.HasValue ? detail.ClearanceMeters.Value.ToString("F4") : "n/a", detail.Weight, detail.HitNormal.HasValue ? Vector3.Angle(detail.HitNormal.Value, Vector3.up).ToString("F2") : "n/a"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Formats every ComputeForceTorqueBudget term into one readable line, grouped into
        /// along-track force, along-normal force and pitch torque, each with its own NET. Nothing
        /// is applied to the rigidbody; every call is a fresh recomputation.
        /// </summary>
        public string DebugDescribeForceTorqueBudget()
        {
            (float groundFraction, float groundSpeedMps, float airspeed, float angleOfAttackRad, float dynamicPressurePa, float thrustTotal, float thrustAlongTrack, float thrustAlongNormal, float dragAlongTrack, float liftForceN, float liftAlongTrack, float liftAlongNormal, float gravityAlongTrack, float gravityAlongNormal, float resistance, float weightNewtons, float effectiveNormalLoadNewtons, float elevatorControl, float stability, float damping, float groundBonus, float contactDampingPitch, Vector3 trackDirection, Vector3 groundNormal, float net, float netAlongNormal, float netPitch) = ComputeForceTorqueBudget();
            return string.Format("groundSpeed={0:F3}m/s airspeed={1:F3}m/s AoA={2:F2}deg groundFraction={3:F3} q={4:F2}Pa | ", groundSpeedMps, airspeed, angleOfAttackRad * Mathf.Rad2Deg, groundFraction, dynamicPressurePa)
                + string.Format("ALONG-TRACK(N, signed - positive accelerates forward): thrust={0:F1} dragAlongTrack={1:F1} liftAlongTrack={2:F1} gravityAlongTrack={3:F1} rollingResistance={4:F1} NET={5:F1} | ", thrustAlongTrack, dragAlongTrack, liftAlongTrack, gravityAlongTrack, resistance, net)
                + string.Format("ALONG-NORMAL(N, signed - positive lifts away from the ground): thrust={0:F1} liftAlongNormal={1:F1} gravityAlongNormal={2:F1} NET(excl. contact reaction)={3:F1} weightNewtons={4:F1} effectiveNormalLoadNewtons={5:F1} ", thrustAlongNormal, liftAlongNormal, gravityAlongNormal, netAlongNormal, weightNewtons, effectiveNormalLoadNewtons)
                + "(weightNewtons is gravity projected onto the CURRENT groundNormal, not a flat world-Y scalar; effectiveNormalLoadNewtons is what rollingResistance above was actually charged against - weightNewtons minus last step's own real liftAlongNormal, clamped >=0, one physics step stale - see EffectiveNormalLoadNewtons' own docstring; liftAlongNormal is the actual portion of THIS step's lift unloading the gear - NOT the same as total lift magnitude once the aircraft/ground is tilted) | "
                + string.Format("PITCH-TORQUE(Nm, signed - positive reduces AoA/raises tail): elevatorControl={0:F2} pitchStability={1:F2} pitchDamping={2:F2} groundElevatorBonus={3:F2} NET={4:F2} | ", elevatorControl, stability, damping, groundBonus, netPitch)
                + string.Format("contactAngularDampingPitch={0:F3}rad/s^2 (ForceMode.Acceleration - a SEPARATE unit, never summed into the Nm figure above) | ", contactDampingPitch)
                + string.Format("lift={0:F1}N thrustMag={1:F1}N throttle={2:F2} pitchCommand={3:F2}. ", liftForceN, thrustTotal, _throttle01, _pitchCommand)
                + "This budget now sums every scripted along-track force including liftAlongTrack. It still excludes PhysX's own built-in gear contact reaction - compare against a real measured velocity-change (F=ma) across an actual physics step to capture the SIZE of that residual completely; do not assume its CAUSE without further isolation.";
        }

        /// <summary>
        /// Writes one CSV row in a fixed order: net along-track force, net along-normal force, net
        /// pitch torque, ground fraction and signed ground speed (four decimals), then the track
        /// direction and ground normal components (six decimals). No header or newline is added, so
        /// the caller owns the column layout and the line breaks.
        /// </summary>
        public string DebugGetForceTorqueNetsCsv()
        {
            (float groundFraction, float groundSpeedMps, float airspeed, float angleOfAttackRad, float dynamicPressurePa, float thrustTotal, float thrustAlongTrack, float thrustAlongNormal, float dragAlongTrack, float liftForceN, float liftAlongTrack, float liftAlongNormal, float gravityAlongTrack, float gravityAlongNormal, float resistance, float weightNewtons, float effectiveNormalLoadNewtons, float elevatorControl, float stability, float damping, float groundBonus, float contactDampingPitch, Vector3 trackDirection, Vector3 groundNormal, float net, float netAlongNormal, float netPitch) = ComputeForceTorqueBudget();
            return string.Format("{0:F4},{1:F4},{2:F4},{3:F4},{4:F4},", net, netAlongNormal, netPitch, groundFraction, groundSpeedMps) +
                string.Format("{0:F6},{1:F6},{2:F6},{3:F6},{4:F6},{5:F6}", trackDirection.x, trackDirection.y, trackDirection.z, groundNormal.x, groundNormal.y, groundNormal.z);
        }

        /// <summary>
        /// Each of these two getters runs the full budget just to read one field, so calling both
        /// costs two complete recomputations.
        /// </summary>
        public float DebugGetEffectiveNormalLoadNewtons()
        {
            return ComputeForceTorqueBudget().EffectiveNormalLoadNewtons;
        }

        public float DebugGetWeightAlongNormalNewtons()
        {
            return ComputeForceTorqueBudget().WeightNewtons;
        }

        // Recomputes the scripted force/torque budget from current state so the net force and torque can be observed and decomposed. Every torque value here is in Newton-METERS (signed scripted authority/stability/damping terms); the contact angular-RATE damping is a DIFFERENT unit (acceleration, ForceMode.Acceleration) and is reported distinctly, never summed into the Nm torque figure.
        // Every scripted ALONG-TRACK component -- thrust, drag, lift, gravity, and rolling resistance -- is SIGNED along the same ground-plane track direction before being summed (positive = the same forward sense thrust takes), so NetForceN is a full along-track force balance. Rolling resistance is charged against EffectiveNormalLoadNewtons, not plain weight along the ground normal.
        private (float GroundFraction, float GroundSpeedMps, float AirspeedMps, float AngleOfAttackRad, float DynamicPressurePa, float ThrustTotalN, float ThrustAlongTrackN, float ThrustAlongNormalN, float DragAlongTrackN, float LiftForceN, float LiftAlongTrackN, float LiftAlongNormalN, float GravityAlongTrackN, float GravityAlongNormalN, float RollingResistanceN, float WeightNewtons, float EffectiveNormalLoadNewtons, float ElevatorControlNm, float PitchStabilityNm, float PitchDampingNm, float GroundElevatorBonusNm, float ContactDampingPitch, Vector3 TrackDirection, Vector3 GroundNormal, float NetForceN, float NetAlongNormalN, float NetPitchNm) ComputeForceTorqueBudget()
        {
            // The track direction is the nose projected onto the averaged contact plane, so
            // along-track terms measure motion along the surface and not along world horizontal.
            float groundFraction = GroundContactFraction(out Vector3 avgUp);
            Vector3 projectedForward = Vector3.ProjectOnPlane(transform.forward, avgUp);
            Vector3 trackDirection = projectedForward.normalized;
            // If the nose points along avgUp, the projection is near zero and normalized yields a
            // zero vector, which would zero every along-track dot product below. The raw forward
            // vector is used instead.
            if (trackDirection.sqrMagnitude < 0.0001f)
            {
                trackDirection = transform.forward;
            }
            Vector3 wind = SampleWorldWind();
            // Aerodynamics use velocity relative to the sampled wind, so a headwind raises
            // airspeed while the ground-track terms are unchanged.
            Vector3 airVelocity = _rb.linearVelocity - wind;
            LastBaselineStabilityTorque = Vector3.zero;
            LastBaselineDampingTorque = Vector3.zero;
            float airspeed = airVelocity.magnitude;
            // The out value is the weight component along avgUp, reported as WeightNewtons. Only
            // the returned effective load is passed to rolling resistance.
            float effectiveNormalLoad = EffectiveNormalLoadNewtons(avgUp, out float weightAlongNormalN);
            float thrustTotal = 0f;
            float thrustAlongTrack = 0f;
            float thrustAlongNormal = 0f;
            // Thrust stays zero unless the engine is Running, not drowned and not structurally
            // disabled, so the Starting state adds no thrust to this budget.
            if (_engineState == AviationMath.EngineLifecycleState.Running && !_engineDrowned && !IsStructurallyDisabled)
            {
                // The ground-bonus fade is driven by the absolute along-track speed, so rolling
                // backwards fades the bonus the same as rolling forwards.
                float groundBonusFade = GroundThrustBonusFadeShape(Mathf.Abs(Vector3.Dot(_rb.linearVelocity, trackDirection)));
                // Total thrust is the air thrust (a power fraction from effective throttle and
                // ground fraction, reduced with airspeed, times a low-speed efficiency factor)
                // plus a ground bonus. The bonus is multiplied by ground fraction, engine power
                // fraction and the fade, so with groundFraction 0 it vanishes.
                thrustTotal = AviationMath.ThrustNewtons(AviationMath.PropulsionPowerFraction(EffectiveThrottle01, groundFraction, electric: true), airspeed, AviationConfig.MaxThrustNewtons, AviationConfig.ThrustFalloffSpeedMps) * AviationMath.LowSpeedThrustEfficiency01(airspeed, AviationConfig.LowSpeedThrustEfficiencyFloor, AviationConfig.LowSpeedThrustEfficiencyDipStartSpeedMps, AviationConfig.LowSpeedThrustEfficiencyDipEndSpeedMps) + AviationConfig.GroundThrustBonusNewtons * groundFraction * AviationMath.EnginePowerFraction(EffectiveThrottle01) * groundBonusFade;
                // alignment sets how far thrust turns from the nose toward the track direction: 0
                // keeps pure nose thrust in the air, 1 thrusts along the surface. With an exponent
                // of 2 and a fraction of 0.5, alignment is 0.25, a quarter of the way through the
                // slerp.
                float alignment = Mathf.Pow(Mathf.Clamp01(groundFraction), AviationConfig.GroundThrustAlignmentExponent);
                Vector3 blendedDirection = Vector3.Slerp(transform.forward, trackDirection, alignment);
                if (blendedDirection.sqrMagnitude < 0.0001f)
                {
                    blendedDirection = transform.forward;
                }
                Vector3 thrustDir = blendedDirection.normalized;
                Vector3 thrustVector = thrustDir * thrustTotal;
                // Splitting thrust onto the track and the ground normal means a nose tilted up
                // from the track sends part of the thrust into netAlongNormal instead of net.
                thrustAlongTrack = Vector3.Dot(thrustVector, trackDirection);
                thrustAlongNormal = Vector3.Dot(thrustVector, avgUp);
            }
            // Signed ground speed along the track, negative when rolling backwards. It feeds
            // rolling resistance, the GroundSpeedMps output and the elevator-bonus ramp.
            float velocityAgainstForward = Vector3.Dot(_rb.linearVelocity, trackDirection);
            // resistance is added into net with no sign change, so its direction against motion
            // comes from RollingResistanceForceNewtons itself.
            float resistance = AviationMath.RollingResistanceForceNewtons(velocityAgainstForward, effectiveNormalLoad, groundFraction, AviationConfig.RollingResistanceCoefficient, AviationConfig.RollingResistanceRampSpeedMps);
            // Gravity is world Physics.gravity times mass. On a slope gravityAlongTrack is nonzero
            // and pushes along or against the track depending on which way the nose faces
            // downhill.
            Vector3 gravGround = Physics.gravity * _rb.mass;
            float gravityAlongTrack = Vector3.Dot(gravGround, trackDirection);
            float gravityAlongNormal = Vector3.Dot(gravGround, avgUp);
            float angleOfAttackRad = 0f;
            float dragAlongTrack = 0f;
            float liftAlongTrack = 0f;
            float liftAlongNormal = 0f;
            float liftForceN = 0f;
            float dynamicPressurePa = 0f;
            float pitchControlTorqueNm = 0f;
            float pitchStabilityTorqueNm = 0f;
            float pitchDampingTorqueNm = 0f;
            // Below 0.05 m/s of airspeed the angle of attack, aerodynamic forces and pitch torques
            // all stay zero. This also keeps the later division by airspeed away from a near-zero
            // divisor.
            if (airspeed >= 0.05f)
            {
                Vector3 forward = transform.forward;
                Vector3 up = transform.up;
                Vector3 right = transform.right;
                // Removing the sideways part of the airflow leaves the flow in the aircraft's
                // symmetry plane, so sideslip does not change the angle of attack computed from
                // its forward and up parts.
                Vector3 velocityAlongSurge = airVelocity - Vector3.Dot(airVelocity, right) * right;
                angleOfAttackRad = AviationMath.AngleOfAttackRad(Vector3.Dot(velocityAlongSurge, forward), Vector3.Dot(velocityAlongSurge, up));
                float stallRad = AviationConfig.StallAngleDeg * Mathf.Deg2Rad;
                dynamicPressurePa = AviationMath.DynamicPressurePascals(airspeed, AviationConfig.AirDensityKgPerCubicMeter);
                float liftCoefficient = AviationMath.LiftCoefficient(angleOfAttackRad, stallRad, AviationConfig.LiftSlopePerRadian);
                float dragCoefficient = AviationMath.DragCoefficient(liftCoefficient, AviationConfig.ZeroLiftDragCoefficient, AviationConfig.InducedDragFactor);
                float forceMagnitude = AviationMath.AerodynamicForceNewtons(dynamicPressurePa, AviationConfig.WingAreaSquareMeters, liftCoefficient);
                // Lift is multiplied by gravity magnitude over 9.81. At 9.81 the factor is 1;
                // halving gravity halves lift, so lift and weight (mass times gravity) keep the
                // same ratio.
                liftForceN = forceMagnitude * (Physics.gravity.magnitude / 9.81f);
                // Drag grows with ground contact. For example, a bonus fraction of 0.5 at full
                // contact multiplies drag by 1.5, and the bonus has no effect in the air. Unlike
                // lift, drag is not scaled by gravity.
                float dragForceN = AviationMath.AerodynamicForceNewtons(dynamicPressurePa, AviationConfig.WingAreaSquareMeters, dragCoefficient) * (1f + AviationConfig.GroundDragBonusFraction * groundFraction);
                Vector3 airflowDirection = airVelocity / airspeed;
                // Lift acts at right angles to the airflow: it is the body up axis with its
                // along-flow part removed. If up lies almost along the flow, the raw up axis is
                // used instead.
                Vector3 liftDirection = Vector3.ProjectOnPlane(up, airflowDirection);
                liftDirection = ((liftDirection.sqrMagnitude > 0.0001f) ? liftDirection.normalized : up);
                Vector3 liftVector = liftDirection * liftForceN;
                Vector3 dragVector = -airflowDirection * dragForceN;
                liftAlongTrack = Vector3.Dot(liftVector, trackDirection);
                liftAlongNormal = Vector3.Dot(liftVector, avgUp);
                dragAlongTrack = Vector3.Dot(dragVector, trackDirection);
                // All three pitch torques are given the dynamic pressure. The elevator term uses
                // the pitch command, the stability term gets the AoA error from trim negated, and
                // the damping term uses the local x (pitch) angular rate.
                pitchControlTorqueNm = AviationMath.ControlTorqueNewtonMeters(dynamicPressurePa, _pitchCommand, AviationConfig.ElevatorControlAuthority);
                float trimRad = AviationConfig.PitchTrimAoaDeg * Mathf.Deg2Rad;
                pitchStabilityTorqueNm = AviationMath.StabilityTorqueNewtonMeters(dynamicPressurePa, 0f - (angleOfAttackRad - trimRad), AviationConfig.PitchStabilityCoefficient);
                Vector3 localAngularVelocity = transform.InverseTransformDirection(_rb.angularVelocity);
                pitchDampingTorqueNm = AviationMath.RateDampingTorqueNewtonMeters(dynamicPressurePa, localAngularVelocity.x, AviationConfig.PitchDampingCoefficient);
            }
            // Projecting angular velocity onto the ground plane removes spin about the ground
            // normal and keeps the pitch and roll rates. Reading the damped vector on the right
            // axis gives the pitch part. For example, a 0.5 rad/s pitch rate at full contact, with
            // right lying in the ground plane, reports -2 rad/s^2.
            Vector3 correction = Vector3.ProjectOnPlane(_rb.angularVelocity, avgUp);
            float contactDampingPitch = Vector3.Dot(-correction * 4f * groundFraction, transform.right);
            // The ground elevator bonus ramps linearly up to full as forward ground speed reaches
            // the ramp speed; a 4 m/s ramp at 2 m/s gives 0.5. A ramp speed of zero or less skips
            // the ramp and uses full strength.
            float groundBonusRamp = ((AviationConfig.GroundElevatorTorqueBonusRampInSpeedMps > 0f) ? Mathf.Clamp01(Mathf.Abs(velocityAgainstForward) / AviationConfig.GroundElevatorTorqueBonusRampInSpeedMps) : 1f);
            // The bonus also needs tail-skid contact. It uses the larger of the two skid probe
            // weights, and a missing collider counts as 0, so with both skids off the ground the
            // bonus is zero.
            float groundContactSideWeight = Mathf.Max(_tailSkidColliderL != null ? ProbeGroundContact(_tailSkidColliderL).Weight : 0f, _tailSkidColliderR != null ? ProbeGroundContact(_tailSkidColliderR).Weight : 0f);
            // Clamp01 turns a negative pitch command into zero, so this bonus only ever adds
            // torque for positive commands.
            float groundElevatorBonus = AviationConfig.GroundElevatorTorqueBonusNewtonMeters * Mathf.Clamp01(_pitchCommand) * AviationMath.EnginePowerFraction(EffectiveThrottle01) * groundBonusRamp * groundFraction * groundContactSideWeight;
            // netAlongNormal leaves out both the contact reaction and rolling resistance, and
            // netPitch leaves out contactDampingPitch because that value is in different units.
            float net = thrustAlongTrack + dragAlongTrack + liftAlongTrack + gravityAlongTrack + resistance;
            float netAlongNormal = thrustAlongNormal + liftAlongNormal + gravityAlongNormal;
            float netPitch = pitchControlTorqueNm + pitchStabilityTorqueNm + pitchDampingTorqueNm + groundElevatorBonus;
            return (groundFraction, velocityAgainstForward, airspeed, angleOfAttackRad, dynamicPressurePa, thrustTotal, thrustAlongTrack, thrustAlongNormal, dragAlongTrack, liftForceN, liftAlongTrack, liftAlongNormal, gravityAlongTrack, gravityAlongNormal, resistance, weightAlongNormalN, effectiveNormalLoad, pitchControlTorqueNm, pitchStabilityTorqueNm, pitchDampingTorqueNm, groundElevatorBonus, contactDampingPitch, trackDirection, avgUp, net, netAlongNormal, netPitch);
        }

        /// <summary>
        /// Flattens the nose onto world horizontal, not onto the contact plane. The negated
        /// comparison sends both a tiny vector (nose straight up or down) and a NaN magnitude to
        /// the raw-forward fallback.
        /// </summary>
        private Vector3 GroundPlaneForward()
        {
            Vector3 flattened = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            if (!(flattened.sqrMagnitude > 0.0001f))
            {
                return transform.forward;
            }
            return flattened.normalized;
        }

        /// <summary>
        /// Whether the pilot may dismount is decided by AviationMath from the grounded state and
        /// the linear and angular speed magnitudes, checked against the configured limits.
        /// </summary>
        public bool IsSafeToDismount()
        {
            return AviationMath.IsSafeToDismount(IsGrounded(), _rb.linearVelocity.magnitude, _rb.angularVelocity.magnitude, AviationConfig.SafeDismountSpeedMps, AviationConfig.SafeDismountAngularSpeedRadPerSec);
        }

        /// <summary>
        /// Called each step with that step's dt. The engine clock it advances is the same clock
        /// RequestEngineToggle uses for its repeat-press gate.
        /// </summary>
        private void StepEngineLifecycle(float dt)
        {
            _engineClockSeconds += dt;
            // The drowning check runs before the switch, so a drowned engine that was Running or
            // Starting already takes the Stopping branch in this same step.
            if (_engineDrowned && (_engineState == AviationMath.EngineLifecycleState.Running || _engineState == AviationMath.EngineLifecycleState.Starting))
            {
                BeginEngineStopping("engineDrowned", "engine submerged - shutdown, restart needs a respawn");
            }
            switch (_engineState)
            {
                case AviationMath.EngineLifecycleState.Starting:
                    _engineStateTimer += dt;
                    // Starting lasts until the accumulated dt reaches 2.5; with a dt of 0.02 that
                    // takes 125 steps. Then the state becomes Running and the timer resets.
                    _engineRpm01 = AviationMath.StartingRpm01(_engineStateTimer, 2.5f, 0.12f);
                    if (_engineStateTimer >= 2.5f)
                    {
                        _engineState = AviationMath.EngineLifecycleState.Running;
                        _engineStateTimer = 0f;
                        LogEngineTransition("engineRunning", "start sequence complete, idling");
                    }
                    break;
                case AviationMath.EngineLifecycleState.Running:
                    // While running, RPM is recomputed from the throttle every step.
                    _engineRpm01 = AviationMath.RunningRpm01(_throttle01, 0.12f);
                    break;
                case AviationMath.EngineLifecycleState.Stopping:
                    // Stopping lowers RPM from its current value each step. At zero it is pinned
                    // to 0 and the state becomes Stopped.
                    _engineRpm01 = AviationMath.StoppingRpm01(_engineRpm01, 3f, dt);
                    if (_engineRpm01 <= 0f)
                    {
                        _engineRpm01 = 0f;
                        _engineState = AviationMath.EngineLifecycleState.Stopped;
                        _engineStateTimer = 0f;
                        LogEngineTransition("engineStopped", "coasted to a stop");
                    }
                    break;
                // Stopped, and any state without its own case, holds RPM at zero.
                default:
                    _engineRpm01 = 0f;
                    break;
            }
            // Propeller speed is stepped from its previous value and this step's RPM, after the
            // state switch, so it sees any transition made above.
            _propellerSpeed01 = AviationMath.StepPropellerSpeed01(_propellerSpeed01, _engineRpm01, dt);
            // Fuel is burned after the lifecycle update. A tank that empties here moves the engine
            // to Stopping, and RPM starts falling on the next step.
            if (AviationConfig.FuelEnabled)
            {
                StepFuel(dt);
            }
        }

        /// <summary>
        /// Burn rate from the latest fuel step: zero while drowned, stopped or stopping. When fuel
        /// is disabled StepFuel is not called, so this keeps its last value.
        /// </summary>
        public float LastFuelBurnUnitsPerSecond => _lastFuelBurnUnitsPerSecond;

        private void StepFuel(float dt)
        {
            if (_engineDrowned)
            {
                _lastFuelBurnUnitsPerSecond = 0f;
                return;
            }
            if (_engineState == AviationMath.EngineLifecycleState.Stopped || _engineState == AviationMath.EngineLifecycleState.Stopping)
            {
                _lastFuelBurnUnitsPerSecond = 0f;
                return;
            }
            // The burn rate comes from current RPM and the per-minute idle and full consumption
            // figures. It is stored even when it is zero.
            float burnRate = AviationMath.FuelBurnUnitsPerSecond(_engineState, _engineRpm01, 0.12f, AviationConfig.FuelConsumptionIdlePerMinute, AviationConfig.FuelConsumptionFullPerMinute);
            _lastFuelBurnUnitsPerSecond = burnRate;
            if (burnRate <= 0f)
            {
                return;
            }
            // hadFuel makes the empty-tank shutdown fire only on the step the tank reaches zero.
            // For example, 0.1 units burned at 1 per second with dt 0.2 gives max(0, -0.1) = 0,
            // and the shutdown triggers.
            bool hadFuel = _fuelUnits > 0f;
            _fuelUnits = Mathf.Max(0f, _fuelUnits - burnRate * dt);
            if (_fuelUnits <= 0f && hadFuel && (_engineState == AviationMath.EngineLifecycleState.Running || _engineState == AviationMath.EngineLifecycleState.Starting))
            {
                BeginEngineStopping("engineFuelDepleted", "fuel tank empty - shutdown");
            }
        }

        /// <summary>
        /// Clamped to 0..capacity. Setting 0 here does not stop a running engine, because the
        /// depletion shutdown needs the tank to hold fuel at the start of a burn step.
        /// </summary>
        public void DebugSetFuelUnits(float units)
        {
            _fuelUnits = Mathf.Clamp(units, 0f, AviationConfig.FuelCapacityUnits);
        }

        /// <summary>
        /// The single path into Stopping, used for manual, drowning, empty-tank and destruction
        /// stops. Throttle is zeroed unless drowned, and the reason is logged.
        /// </summary>
        private void BeginEngineStopping(string kind, string detail)
        {
            if (!_engineDrowned)
            {
                _throttle01 = 0f;
            }
            _engineState = AviationMath.EngineLifecycleState.Stopping;
            _engineStateTimer = 0f;
            LogEngineTransition(kind, detail);
        }

        /// <summary>
        /// Checks a player's engine interaction in order: destroyed, ineligible, held or repeated
        /// too soon, then either a start or a stop. A start must also pass the structural,
        /// blocked-propeller and fuel checks. result carries the message and outcome carries the
        /// category.
        /// </summary>
        public bool RequestEngineToggle(bool hold, bool playerEligible, out string result, out EngineToggleOutcome outcome)
        {
            if (_destroyed)
            {
                result = AircraftDisabledStartMessage;
                outcome = EngineToggleOutcome.RejectedDisabled;
                return false;
            }
            if (!playerEligible)
            {
                result = "not eligible (too far / wrong player state)";
                outcome = EngineToggleOutcome.RejectedIneligible;
                return false;
            }
            if (!AviationMath.InteractionAccepted(hold, _engineClockSeconds, _lastEngineInteractionAccepted, 0.5))
            {
                result = hold ? "held interaction ignored" : "repeat too soon";
                outcome = EngineToggleOutcome.RejectedHeldOrRepeat;
                return false;
            }
            if (AviationMath.CanStartEngine(_engineState, _engineDrowned))
            {
                if (IsStructurallyDisabled)
                {
                    result = AircraftDisabledStartMessage;
                    outcome = EngineToggleOutcome.RejectedDisabled;
                    return false;
                }
                if (IsRotorBlockedNow(out string blockName))
                {
                    DebugRotorStartDenials++;
                    RotorLog("AVIATION_PROPELLER: engine start DENIED - blades blocked by '" + blockName + "'.", false);
                    result = PropellerBlockedStartMessage;
                    outcome = EngineToggleOutcome.RejectedPropellerBlocked;
                    return false;
                }
                if (AviationConfig.FuelEnabled && _fuelUnits <= 0f)
                {
                    result = EmptyTankStartMessage;
                    outcome = EngineToggleOutcome.RejectedNoFuel;
                    return false;
                }
                // Only accepted starts and stops record the interaction time, so rejected presses
                // do not move the repeat gate. A start also zeroes throttle and the state timer,
                // so the spin-up curve begins at zero.
                _lastEngineInteractionAccepted = _engineClockSeconds;
                _engineState = AviationMath.EngineLifecycleState.Starting;
                _engineStateTimer = 0f;
                _throttle01 = 0f;
                LogEngineTransition("engineStarting", "manual kickstart");
                result = "starting";
                outcome = EngineToggleOutcome.Started;
                return true;
            }
            if (AviationMath.CanStopEngine(_engineState))
            {
                _lastEngineInteractionAccepted = _engineClockSeconds;
                BeginEngineStopping("engineStopping", "manual shutdown");
                result = "stopping";
                outcome = EngineToggleOutcome.Stopped;
                return true;
            }
            // Reached when the current state allows neither a start nor a stop, for example while
            // already Stopping or when drowned.
            result = _engineDrowned ? "drowned - respawn required" : "engine busy";
            outcome = EngineToggleOutcome.RejectedBusyOrDrowned;
            return false;
        }

        private static bool IsFiniteNumber(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Entry point for game damage. The damage of every type is summed into one amount, and the
        /// hit normal passed on is the reverse of the hit direction.
        /// </summary>
        public void Damage(HitData hit)
        {
            if (!AviationConfig.DamageEnabled || hit == null)
            {
                return;
            }
            float amount = hit.m_damage.GetTotalDamage();
            ApplyDamage(amount, source: "attack", detail: hit.m_hitType.ToString(), hitPoint: hit.m_point, hitNormal: -hit.m_dir);
        }

        public DestructibleType GetDestructibleType()
        {
            return DestructibleType.Default;
        }

        /// <summary>
        /// Returns without any effect when damage is off, the aircraft is already destroyed, the
        /// amount is NaN, infinite, zero or negative, or health is already at zero.
        /// </summary>
        private void ApplyDamage(float amount, string source, string detail, Vector3? hitPoint = default, Vector3? hitNormal = default)
        {
            if (!AviationConfig.DamageEnabled)
            {
                return;
            }
            if (_destroyed)
            {
                return;
            }
            if (!IsFiniteNumber(amount) || amount <= 0f)
            {
                return;
            }
            float healthBefore = _health;
            if (healthBefore <= 0f)
            {
                return;
            }
            // Clamping means overkill is not counted: 30 damage on 10 health leaves 0, and the log
            // shows 10 applied next to the 30 requested.
            _health = Mathf.Clamp(healthBefore - amount, 0f, AviationConfig.MaxHealth);
            float actuallyApplied = healthBefore - _health;
            if (actuallyApplied > 0f)
            {
                LastDamagedRealtime = Time.realtimeSinceStartupAsDouble;
            }
            bool zeroReached = _health <= 0f;
            LogDamageEvent("aircraftDamaged", source + ":" + detail, actuallyApplied, amount, healthBefore, _health, zeroReached);
            // Logging and feedback happen before destruction, so the killing hit is still recorded
            // and shown.
            TriggerDamageFeedbackSafely(actuallyApplied, hitPoint, hitNormal);
            if (zeroReached)
            {
                BeginDestruction(source + ":" + detail);
            }
        }

        /// <summary>
        /// Runs only once, because _destroyed is set first and re-entry returns. The engine/noise
        /// shutdown, effect spawn and recorder close are each wrapped, so one throwing does not
        /// skip the others. Actual removal is deferred to LateUpdate through _removalPending.
        /// </summary>
        private void BeginDestruction(string source)
        {
            if (_destroyed)
            {
                return;
            }
            _destroyed = true;
            if (_rb != null)
            {
                _breakupLinearVelocity = _rb.linearVelocity;
                _breakupAngularVelocity = _rb.angularVelocity;
                // DebugBreakupClock, when set, supplies the capture time in place of Time.time.
                _breakupCapturedAt = DebugBreakupClock != null ? DebugBreakupClock() : Time.time;
            }
            DebugDestructionCount++;
            // Persistence removal is recorded before the guarded shutdown steps run.
            AviationPersistenceRuntime.RecordRemoval(PersistentId, "destroyed at zero health");
            DebugDestructionSource = source;
            Debug.Log("AVIATION_DESTRUCTION: aircraft '" + base.name + "' destroyed at zero health (source=" + source + ").");
            try
            {
                if (_engineState == AviationMath.EngineLifecycleState.Running || _engineState == AviationMath.EngineLifecycleState.Starting)
                {
                    BeginEngineStopping("aircraftDestroyed", "structural failure - aircraft destroyed");
                }
                EnterUnattendedSafeState();
                if (_noiseStaticTarget != null)
                {
                    _noiseStaticTarget.m_primaryTarget = false;
                    _noiseStaticTarget.m_randomTarget = false;
                }
                DebugLastNoisePulseRadiusMeters = 0f;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("AVIATION_DESTRUCTION: engine/noise shutdown step threw (continuing destruction): " + ex.Message);
            }
            // Pilot release and the hull freeze run outside any try block. The release outcome
            // later decides in ProcessPendingRemoval whether the hull may be removed.
            TryReleasePilot();
            FreezeHullForRemoval();
            try
            {
                // Effects spawn at the centre of mass when a rigidbody exists. A count of zero is
                // only logged, and removal still goes ahead.
                Vector3 cosmeticPosition = _rb != null ? _rb.worldCenterOfMass : transform.position;
                DebugNativeDestructionEffectInstances = AviationNativeEffects.SpawnDestruction(cosmeticPosition, Quaternion.identity);
                if (DebugNativeDestructionEffectInstances == 0)
                {
                    Debug.Log("AVIATION_DESTRUCTION: native destruction effects unavailable/capped - aircraft is still removed (cosmetic only).");
                }
            }
            catch (Exception ex2)
            {
                Debug.LogWarning("AVIATION_DESTRUCTION: native effect step threw (continuing destruction): " + ex2.Message);
            }
            try
            {
                CloseRecorder("destroyed");
            }
            catch (Exception ex3)
            {
                Debug.LogWarning("AVIATION_DESTRUCTION: recorder close threw: " + ex3.Message);
            }
            _removalPending = true;
        }

        private void LateUpdate()
        {
            ProcessPendingRemoval();
        }

        /// <summary>
        /// After a failed release, it retries once per frame while DebugPilotReleaseAttempts is
        /// below 4, returning each time the release still fails. A retry that succeeds falls
        /// through to removal in the same frame. If attempts run out, it logs one error and from
        /// then on removes the hull only after ObserveAttachmentCleared reports the pilot gone. Any
        /// other outcome removes the hull at once.
        /// </summary>
        private void ProcessPendingRemoval()
        {
            if (!_removalPending)
            {
                return;
            }
            if (_pilotReleaseOutcome == AviationPilotRelease.Outcome.Failed)
            {
                if (!_releaseGaveUp)
                {
                    if (DebugPilotReleaseAttempts < 4)
                    {
                        TryReleasePilot();
                        if (_pilotReleaseOutcome == AviationPilotRelease.Outcome.Failed && DebugPilotReleaseAttempts < 4)
                        {
                            return;
                        }
                    }
                    if (_pilotReleaseOutcome == AviationPilotRelease.Outcome.Failed)
                    {
                        _releaseGaveUp = true;
                        DebugPilotReleaseExhausted = true;
                        Debug.LogError($"AVIATION_DESTRUCTION: pilot release FAILED after {DebugPilotReleaseAttempts} attempt(s) ({DebugPilotReleaseDetail}) - FAILING CLOSED: the destroyed hull/seat is kept inert and is NOT removed while the pilot is attached; it will be removed only after the attachment is observed cleared (ordinary detach/death/aviation_remove).");
                        return;
                    }
                }
                else
                {
                    if (!ObserveAttachmentCleared())
                    {
                        return;
                    }
                    CompleteLateRelease();
                }
            }
            RemoveDestroyedAircraft();
        }

        /// <summary>
        /// Uses the last captured attachment, else the debug one, else a fresh one built from the
        /// rigidbody. No attachment, or no IsAttached callback, counts as cleared. Any exception
        /// counts as not cleared, so the hull is kept for another frame.
        /// </summary>
        private bool ObserveAttachmentCleared()
        {
            DebugRetainedObservationCount++;
            try
            {
                AviationPilotRelease.Attachment attachment = _lastAttachment ?? _debugAttachment ?? AviationPatches.CreateDestructionAttachment(_rb);
                return attachment == null || attachment.IsAttached == null || !attachment.IsAttached();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Cleanup runs only for a captured attachment, and a null result means it succeeded. The
        /// outcome becomes Released either way, so a cleanup failure is flagged and logged but
        /// removal still proceeds.
        /// </summary>
        private void CompleteLateRelease()
        {
            string cleanupFailure = _lastAttachment != null ? AviationPilotRelease.RunCleanup(_lastAttachment) : null;
            _pilotReleaseOutcome = AviationPilotRelease.Outcome.Released;
            DebugPilotReleaseDetail = "attachment observed cleared after retry exhaustion (ordinary detach/death/removal); " + (cleanupFailure ?? "cleanup ok");
            if (cleanupFailure != null)
            {
                DebugPilotCleanupFailed = true;
                Debug.LogError("AVIATION_DESTRUCTION: late release cleanup FAILED - camera/control recovery is NOT confirmed: " + cleanupFailure);
            }
            else
            {
                Debug.Log("AVIATION_DESTRUCTION: " + DebugPilotReleaseDetail + " - removing the retained hull.");
            }
        }
    }
}
