/*
 * Samples gear and tail-skid contact with the ground for dust effects and names the touched
 * surface from terrain paint or building material. It also exposes test-only readouts of mass,
 * probes and a force/torque budget rebuilt from the current state, and steps the engine, fuel and
 * ignition each tick. SampleGroundContactForPresentation probes one collider and rejects anything
 * more than 0.05 m away. It then resolves the relative velocity into a ground frame and asks
 * SampleDustSurface, whose debug overrides outrank ClassifyDustSurface. StepEngineLifecycle
 * advances _engineClockSeconds, which RequestIgnitionToggle also uses to debounce. Fuel-out,
 * drowning and ignition-off shutdowns all go through BeginEngineStopping.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ValheimAviation
{
    public partial class AviationController : MonoBehaviour, IDestructible
    {
        /// <summary>Last sampled fuel burn rate (units/s).</summary>
        public float LastFuelBurnUnitsPerSecond => _lastFuelBurnUnitsPerSecond;

        /// <summary>
        /// Records whether an ignition switch part is fitted. While this is false, IgnitionEnabled
        /// reports true whatever _ignitionOn holds.
        /// </summary>
        internal void SetIgnitionSwitchPresent(bool present)
        {
            _hasIgnitionSwitch = present;
        }

        /// <summary>
        /// Every early exit returns a default sample (no contact) and still fills the diagnostic,
        /// so the caller can see why nothing was produced. The reason is "no-probe-collider",
        /// "no-hit" or "not-touching", and the clearance is infinity when nothing was hit.
        /// </summary>
        private GroundDustContactSample SampleGroundContactForPresentation(Collider probeCollider, out GroundDustDiagnosticInfo diagnostic)
        {
            if (probeCollider == null)
            {
                diagnostic = new GroundDustDiagnosticInfo(float.PositiveInfinity, null, null, "no-probe-collider", float.NaN);
                return default;
            }

            ProbeHitResult probeResult = ProbeGroundContact(probeCollider);

            // The collider name and type are taken only from a real hit, so a miss leaves both
            // null in the diagnostic.
            string hitColliderName = probeResult.Hit && probeResult.Collider != null ? probeResult.Collider.name : null;
            string hitColliderTypeName = probeResult.Hit && probeResult.Collider != null ? probeResult.Collider.GetType().Name : null;

            // A hit counts as touching only within 0.05 m. For example, clearance 0.03 goes on to
            // sampling, while 0.08 is reported as "not-touching" with that clearance.
            if (!probeResult.Hit || probeResult.ClearanceMeters > 0.05f)
            {
                diagnostic = new GroundDustDiagnosticInfo(
                    probeResult.Hit ? probeResult.ClearanceMeters : float.PositiveInfinity,
                    hitColliderName,
                    hitColliderTypeName,
                    probeResult.Hit ? "not-touching" : "no-hit",
                    float.NaN);
                return default;
            }

            // The point velocity at the probe includes spin about the centre of mass, so a wheel
            // swinging through a turn moves faster than the body does.
            Vector3 horizontalVelocity = _rb.GetPointVelocity(probeCollider.transform.position);
            Rigidbody groundRb = probeResult.Collider != null ? probeResult.Collider.attachedRigidbody : null;
            // Subtracting the velocity of a rigidbody under the contact makes speeds relative to a
            // moving support. Static ground has no attached rigidbody and counts as zero.
            Vector3 groundVelocity = groundRb != null ? groundRb.GetPointVelocity(probeResult.Point) : Vector3.zero;
            Vector3 relativeVelocity = horizontalVelocity - groundVelocity;

            // Projecting the nose onto the contact plane gives the rolling direction on a slope.
            // If the nose points almost along the normal the projection collapses, and the raw
            // forward vector is used instead.
            Vector3 alongGroundForward = Vector3.ProjectOnPlane(transform.forward, probeResult.Normal).normalized;
            if (alongGroundForward.sqrMagnitude < 0.0001f)
            {
                alongGroundForward = transform.forward;
            }
            // Normal crossed with forward gives the ground's right-hand axis in Unity's
            // left-handed frame, so the side-slip below is positive when sliding to the right.
            Vector3 groundRight = Vector3.Cross(probeResult.Normal, alongGroundForward);

            float speedAlongGround = Vector3.Dot(relativeVelocity, alongGroundForward);
            float sideSlipSpeedAlongGround = Vector3.Dot(relativeVelocity, groundRight);
            // Only motion into the surface counts as penetration. A probe moving away along the
            // normal gives a positive dot product, which becomes zero here.
            float penetration = Mathf.Max(0f, -Vector3.Dot(relativeVelocity, probeResult.Normal));

            float waterLevel = SampleWaterLevel(probeResult.Point);
            // Water above the contact point marks the point as submerged. The diagnostic label
            // then becomes "submerged" instead of the surface label.
            bool submergedInLiquid = waterLevel > probeResult.Point.y;

            AviationMath.DustSurface dustSurface = SampleDustSurface(probeResult.Point, probeResult.Collider, out string dustSurfaceLabel);
            if (submergedInLiquid)
            {
                dustSurface = AviationMath.DustSurface.None; // a gear point below the water line is wading/skimming the surface, not kicking up ground dust
            }

            diagnostic = new GroundDustDiagnosticInfo(probeResult.ClearanceMeters, hitColliderName, hitColliderTypeName, submergedInLiquid ? "submerged" : dustSurfaceLabel, waterLevel);

            return new GroundDustContactSample(
                true,
                dustSurface,
                probeResult.Point,
                probeResult.Normal,
                speedAlongGround,
                sideSlipSpeedAlongGround,
                penetration);
        }

        public void DebugSetGroundMaterialQueryOverride(GroundMaterialQuery query)
        {
            _debugGroundMaterialQueryOverride = query;
        }

        public void DebugSetGroundSurfaceQueryOverride(Func<Vector3, int> query)
        {
            _debugGroundSurfaceQueryOverride = query;
        }

        /// <summary>
        /// Chooses the surface in priority order: the integer surface override, then the boolean
        /// material override, then real classification from the hit collider.
        /// </summary>
        private AviationMath.DustSurface SampleDustSurface(Vector3 worldPosition, Collider hitCollider, out string label)
        {
            // Highest-priority surface source: lets a test harness drive every dust
            // surface deterministically.
            Func<Vector3, int> surfaceOverride = _debugGroundSurfaceQueryOverride;
            if (surfaceOverride != null)
            {
                int surface = surfaceOverride(worldPosition);
                label = "surface-override";
                // Any integer the override returns is clamped into 0..4, so 7 becomes 4 and -1
                // becomes 0 before the cast to DustSurface.
                return (AviationMath.DustSurface)Mathf.Clamp(surface, 0, 4);
            }

            GroundMaterialQuery materialOverride = _debugGroundMaterialQueryOverride;
            if (materialOverride != null)
            {
                label = "material-override";
                // The boolean override can only produce Ground or None, never the finer surfaces.
                return materialOverride(worldPosition) ? AviationMath.DustSurface.Ground : AviationMath.DustSurface.None;
            }

            return ClassifyDustSurface(worldPosition, hitCollider, out label);
        }

        /// <summary>
        /// A terrain heightmap on the hit collider is checked first. Otherwise a WearNTear on the
        /// collider or its parents is used. Anything else gives None labelled "no-heightmap".
        /// </summary>
        private static AviationMath.DustSurface ClassifyDustSurface(Vector3 worldPosition, Collider hitCollider, out string label)
        {
            Heightmap heightmap = hitCollider != null ? hitCollider.GetComponent<Heightmap>() : null;
            if (heightmap != null)
            {
                // The paint mask sampled at the contact point supplies the r, g and b weights that
                // ClassifyTerrainPaint turns into a surface.
                Color paintMask = heightmap.GetPaintMask(worldPosition);
                AviationMath.DustSurface surface = AviationMath.ClassifyTerrainPaint(paintMask.r, paintMask.g, paintMask.b);
                // Dirt, Paved and None get their own labels; every other terrain result shares the
                // "grass-cultivated-terrain" label.
                label = surface == AviationMath.DustSurface.Dirt ? "dirt-terrain"
                    : surface == AviationMath.DustSurface.Paved ? "paved-terrain"
                    : surface == AviationMath.DustSurface.None ? "deep-snow" : "grass-cultivated-terrain";
                return surface;
            }

            // GetComponentInParent lets a child collider of a building piece still find the
            // piece's WearNTear.
            WearNTear structure = hitCollider != null ? hitCollider.GetComponentInParent<WearNTear>() : null;
            if (structure != null)
            {
                string matLabel = structure.m_materialType.ToString();
                AviationMath.DustSurface surface = AviationMath.ClassifyBuiltMaterialDust(matLabel);
                // A Faint result is labelled "built-stone"; any other result carries the material
                // enum's name, such as "built-" followed by that name.
                label = surface == AviationMath.DustSurface.Faint ? "built-stone" : "built-" + matLabel;
                return surface;
            }

            label = "no-heightmap";
            return AviationMath.DustSurface.None;
        }

        /// <summary>
        /// Test-only: runs the ground-contact sampling on a specific one of the aircraft's
        /// own gear/skid colliders.
        /// </summary>
        public GroundDustContactSample DebugSampleGroundContact(string which)
        {
            // Unknown names throw from ResolveGroundDustProbeCollider. A known name whose collider
            // field is null reaches the sampler, which reports "no-probe-collider".
            Collider probeCollider = ResolveGroundDustProbeCollider(which);
            return SampleGroundContactForPresentation(probeCollider);
        }

        private Collider ResolveGroundDustProbeCollider(string which)
        {
            switch (which)
            {
                case "WheelL": return _wheelColliderL;
                case "WheelR": return _wheelColliderR;
                case "SkidL": return _tailSkidColliderL;
                case "SkidR": return _tailSkidColliderR;
                // Only these four exact, case-sensitive names are accepted; anything else,
                // including null, throws.
                default: throw new ArgumentException("which must be \"WheelL\"/\"WheelR\"/\"SkidL\"/\"SkidR\", got \"" + which + "\".");
            }
        }

        public string DebugDescribeMassGeometry()
        {
            StringBuilder sb = new StringBuilder();
            // Reports mass, world and local centre of mass, and the principal inertia tensor from
            // the rigidbody as it is now.
            sb.Append(string.Format("massKg={0:F2} comWorld=({1:F3},{2:F3},{3:F3}) comLocal=({4:F3},{5:F3},{6:F3}) inertiaTensor=({7:F1},{8:F1},{9:F1})",
                _rb.mass, _rb.worldCenterOfMass.x, _rb.worldCenterOfMass.y, _rb.worldCenterOfMass.z,
                _rb.centerOfMass.x, _rb.centerOfMass.y, _rb.centerOfMass.z,
                _rb.inertiaTensor.x, _rb.inertiaTensor.y, _rb.inertiaTensor.z));
            // Appends the world position of each ground sample point under its transform name, in
            // list order.
            foreach (Transform point in _groundSamplePoints)
            {
                sb.Append(string.Format(" | {0}=({1:F3},{2:F3},{3:F3})", point.name, point.position.x, point.position.y, point.position.z));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Test-only diagnostic: per-gear raw ground probe state (distance to nearest real ground,
        /// hit normal, weight) + overall grounded fraction + composite normal tilt. Changes no
        /// simulation state.
        /// </summary>
        public string DebugDescribeGroundProbes()
        {
            List<GearProbeDetail> detail = new List<GearProbeDetail>();
            // GroundContactFraction fills the detail list with one entry per gear probe while
            // computing the fraction and the composite normal.
            float fraction = GroundContactFraction(out Vector3 groundNormal, detail);
            StringBuilder sb = new StringBuilder();
            // The tilt is the angle between the averaged ground normal and world up, so flat
            // ground reads 0.
            sb.Append($"fraction={fraction:F3} avgNormalTiltFromUp={Vector3.Angle(groundNormal, Vector3.up):F2}deg");
            foreach (GearProbeDetail d in detail)
            {
                // Clearance and hit-normal tilt are optional per probe and print as "n/a" when the
                // probe has no value.
                sb.Append($" | {d.Name}: hit={d.Hit} clearance={(d.ClearanceMeters.HasValue ? d.ClearanceMeters.Value.ToString("F4") : "n/a")}m weight={d.Weight:F3} hitNormalTilt={(d.HitNormal.HasValue ? Vector3.Angle(d.HitNormal.Value, Vector3.up).ToString("F2") : "n/a")}deg");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Test-only: single-line, pipe-delimited record of every driving/damping force and torque
        /// component at the CURRENT state. Changes no simulation state. The *Net sums let one glance
        /// per pose show whether the components back the observed behavior.
        /// </summary>
        public string DebugDescribeForceTorqueBudget()
        {
            // Rebuilds the whole budget from live rigidbody and control state on each call, so two
            // calls in the same frame agree only if nothing moved in between.
            var b = ComputeForceTorqueBudget();
            return string.Format(
                "groundSpeed={0:F3}m/s airspeed={1:F3}m/s AoA={2:F2}deg groundFraction={3:F3} q={4:F2}Pa | "
                + "ALONG-TRACK(N, signed - positive accelerates forward): thrust={5:F1} dragAlongTrack={6:F1} liftAlongTrack={7:F1} gravityAlongTrack={8:F1} rollingResistance={9:F1} NET={10:F1} | "
                + "ALONG-NORMAL(N, signed - positive lifts away from the ground): thrust={11:F1} liftAlongNormal={12:F1} gravityAlongNormal={13:F1} NET(excl. contact reaction)={14:F1} weightNewtons={15:F1} effectiveNormalLoadNewtons={16:F1} "
                + "(weightNewtons is gravity projected onto the CURRENT groundNormal, not a flat world-Y scalar; effectiveNormalLoadNewtons is what rollingResistance above was actually charged against - weightNewtons minus last step's own real liftAlongNormal, clamped >=0, one physics step stale - see EffectiveNormalLoadNewtons' own docstring; liftAlongNormal is the actual portion of THIS step's lift unloading the gear - NOT the same as total lift magnitude once the aircraft/ground is tilted) | "
                + "PITCH-TORQUE(Nm, signed - positive reduces AoA/raises tail): elevatorControl={17:F2} pitchStability={18:F2} pitchDamping={19:F2} groundElevatorBonus={20:F2} NET={21:F2} | "
                + "contactAngularDampingPitch={22:F3}rad/s^2 (ForceMode.Acceleration - a SEPARATE unit, never summed into the Nm figure above) | "
                + "lift={23:F1}N thrustMag={24:F1}N throttle={25:F2} pitchCommand={26:F2}. "
                + "This budget now sums every scripted along-track force including liftAlongTrack. It still excludes PhysX's own built-in gear contact reaction - compare against a real measured velocity-change (F=ma) across an actual physics step to capture the SIZE of that residual completely; do not assume its CAUSE without further isolation.",
                b.GroundSpeed, b.AirSpeed, b.AoARad * Mathf.Rad2Deg, b.GroundFraction, b.DynamicPressure, b.ThrustAlongTrack, b.DragAlongTrack, b.LiftAlongTrack, b.GravityAlongTrack, b.RollingResistanceAlongTrack, b.NetAlongTrack, b.ThrustAlongNormal, b.LiftAlongNormal, b.GravityAlongNormal, b.NetAlongNormalExcludingContactReaction, b.WeightNewtons, b.EffectiveNormalLoadNewtons, b.ElevatorControl, b.PitchStability, b.PitchDamping, b.GroundElevatorBonus, b.NetPitchTorque, b.ContactAngularDampingPitch, b.LiftMagnitude, b.ThrustMagnitude, _throttle01, _pitchCommand);
        }

        /// <summary>
        /// Test-only: compact CSV record of the same live numbers <see cref="ComputeForceTorqueBudget"/>
        /// produces, in the order: netAlongTrack, netAlongNormal, netPitchTorque, groundFraction,
        /// groundSpeed, alongGroundForward x/y/z, groundNormal x/y/z. Changes no simulation state.
        /// </summary>
        public string DebugGetForceTorqueNetsCsv()
        {
            var b = ComputeForceTorqueBudget();
            // The first five fields use four decimals and the six direction components use six,
            // with a trailing comma joining the two halves.
            return string.Format("{0:F4},{1:F4},{2:F4},{3:F4},{4:F4},", b.NetAlongTrack, b.NetAlongNormalExcludingContactReaction, b.NetPitchTorque, b.GroundFraction, b.GroundSpeed)
                   + string.Format("{0:F6},{1:F6},{2:F6},{3:F6},{4:F6},{5:F6}", b.AlongGroundForward.x, b.AlongGroundForward.y, b.AlongGroundForward.z, b.GroundNormal.x, b.GroundNormal.y, b.GroundNormal.z);
        }

        /// <summary>
        /// Test-only: the effective normal load the rolling resistance is charged against at the
        /// current state. Changes no simulation state.
        /// </summary>
        public float DebugGetEffectiveNormalLoadNewtons()
        {
            return ComputeForceTorqueBudget().EffectiveNormalLoadNewtons;
        }

        /// <summary>
        /// Test-only: gravity projected onto the current ground normal. Changes no simulation state.
        /// </summary>
        public float DebugGetWeightAlongNormalNewtons()
        {
            return ComputeForceTorqueBudget().WeightNewtons;
        }

        /// <summary>
        /// Test-only, one shared source of truth for both the CSV and the description string:
        /// every driving/damping force/torque component at the current state, plus the ground
        /// frame it was resolved in.
        /// </summary>
        private (float GroundFraction, float GroundSpeed, float AirSpeed, float AoARad, float DynamicPressure, float ThrustMagnitude, float ThrustAlongTrack, float ThrustAlongNormal, float DragAlongTrack, float LiftMagnitude, float LiftAlongTrack, float LiftAlongNormal, float GravityAlongTrack, float GravityAlongNormal, float RollingResistanceAlongTrack, float WeightNewtons, float EffectiveNormalLoadNewtons, float ElevatorControl, float PitchStability, float PitchDamping, float GroundElevatorBonus, float ContactAngularDampingPitch, Vector3 AlongGroundForward, Vector3 GroundNormal, float NetAlongTrack, float NetAlongNormalExcludingContactReaction, float NetPitchTorque) ComputeForceTorqueBudget()
        {
            // The ground fraction and averaged normal define the frame. alongGroundForward is the
            // nose flattened onto that plane, falling back to the raw nose when the projection
            // degenerates.
            float groundFraction = GroundContactFraction(out Vector3 groundNormal);
            Vector3 alongGroundForward = Vector3.ProjectOnPlane(transform.forward, groundNormal).normalized;
            if (alongGroundForward.sqrMagnitude < 0.0001f) { alongGroundForward = transform.forward; }
            Vector3 windVector = SampleWorldWind();
            // Aerodynamics work on airflow relative to the wind, so a tailwind equal to ground
            // speed gives zero airspeed.
            Vector3 airVelocity = _rb.linearVelocity - windVector;
            LastBaselineStabilityTorque = Vector3.zero;
            LastBaselineDampingTorque = Vector3.zero;
            float airSpeed = airVelocity.magnitude;
            // The effective normal load is what rolling resistance is charged against, and
            // weightNewtons comes out alongside it from the same ground normal.
            float effectiveNormalLoad = EffectiveNormalLoadNewtons(groundNormal, out float weightNewtons);
            float thrustMag = 0f;
            float driveAlongTrack = 0f;
            float driveAlongNormal = 0f;
            // Thrust exists only while the engine is Running, not drowned and not structurally
            // disabled. In any other state both drive terms stay zero.
            if (_engineState == AviationMath.EngineLifecycleState.Running && !_engineDrowned && !IsStructurallyDisabled)
            {
                // The takeoff bonus shape is fed the unsigned speed along the ground track, so
                // rolling backwards shapes it the same as rolling forwards.
                float takeoffLaunchShape = GroundThrustBonusFadeShape(Mathf.Abs(Vector3.Dot(_rb.linearVelocity, alongGroundForward)));
                // Total thrust is the speed-dependent propulsive thrust times the low-speed
                // efficiency. A ground-only bonus is added, scaled by ground fraction, engine
                // power fraction and the launch shape.
                thrustMag = AviationMath.ThrustNewtons(AviationMath.PropulsionPowerFraction(EffectiveThrottle01, groundFraction, true), airSpeed, AviationConfig.MaxThrustNewtons, AviationConfig.ThrustFalloffSpeedMps) * AviationMath.LowSpeedThrustEfficiency01(airSpeed, AviationConfig.LowSpeedThrustEfficiencyFloor, AviationConfig.LowSpeedThrustEfficiencyDipStartSpeedMps, AviationConfig.LowSpeedThrustEfficiencyDipEndSpeedMps) + AviationConfig.GroundThrustBonusNewtons * groundFraction * AviationMath.EnginePowerFraction(EffectiveThrottle01) * takeoffLaunchShape;
                // With a positive exponent, a fully grounded aircraft (fraction 1) pushes along
                // the ground plane and an airborne one (fraction 0) pushes along the nose. In
                // between, the direction slerps.
                float alignment = Mathf.Pow(Mathf.Clamp01(groundFraction), AviationConfig.GroundThrustAlignmentExponent);
                Vector3 thrustDirection = Vector3.Slerp(transform.forward, alongGroundForward, alignment);
                if (thrustDirection.sqrMagnitude < 0.0001f) { thrustDirection = transform.forward; }
                Vector3 thrustVector = thrustDirection.normalized * thrustMag;
                driveAlongTrack = Vector3.Dot(thrustVector, alongGroundForward);
                driveAlongNormal = Vector3.Dot(thrustVector, groundNormal);
            }
            // Signed forward speed along the track; it feeds rolling resistance here and is
            // reported as groundSpeed.
            float forwardVelocity = Vector3.Dot(_rb.linearVelocity, alongGroundForward);
            float rollingResistance = AviationMath.RollingResistanceForceNewtons(forwardVelocity, effectiveNormalLoad, groundFraction, AviationConfig.RollingResistanceCoefficient, AviationConfig.RollingResistanceRampSpeedMps);
            // The gravity force vector is then split into the along-track and along-normal
            // components used by the net sums.
            Vector3 gravityVector = Physics.gravity * _rb.mass;
            float gravityAlongTrack = Vector3.Dot(gravityVector, alongGroundForward);
            float gravityAlongNormal = Vector3.Dot(gravityVector, groundNormal);
            float aoaRad = 0f, dragAlongTrack = 0f, liftAlongTrack = 0f, liftAlongNormal = 0f, liftMag = 0f, qPa = 0f;
            float pitchCtrl = 0f, pitchStab = 0f, pitchDamp = 0f;
            // Below 0.05 m/s airspeed all aerodynamic terms stay zero, which also avoids dividing
            // by a near-zero airspeed when airDir is formed.
            if (airSpeed >= 0.05f)
            {
                Vector3 noseDir = transform.forward;
                Vector3 upDir = transform.up;
                Vector3 rightDir = transform.right;
                // The sideways wind component is removed first, so the angle of attack is measured
                // purely in the pitch plane.
                Vector3 airInPlane = airVelocity - Vector3.Dot(airVelocity, rightDir) * rightDir;
                aoaRad = AviationMath.AngleOfAttackRad(Vector3.Dot(airInPlane, noseDir), Vector3.Dot(airInPlane, upDir));
                float stallAngleRad = AviationConfig.StallAngleDeg * Mathf.Deg2Rad;
                qPa = AviationMath.DynamicPressurePascals(airSpeed, AviationConfig.AirDensityKgPerCubicMeter);
                float cL = AviationMath.LiftCoefficient(aoaRad, stallAngleRad, AviationConfig.LiftSlopePerRadian);
                float cD = AviationMath.DragCoefficient(cL, AviationConfig.ZeroLiftDragCoefficient, AviationConfig.InducedDragFactor);
                float baseLiftN = AviationMath.AerodynamicForceNewtons(qPa, AviationConfig.WingAreaSquareMeters, cL);
                // Lift scales with the ratio of current gravity to 9.81, so halving gravity halves
                // lift. Drag is not scaled this way.
                float gravityMult = Physics.gravity.magnitude / 9.81f;
                liftMag = baseLiftN * gravityMult;
                float baseDragN = AviationMath.AerodynamicForceNewtons(qPa, AviationConfig.WingAreaSquareMeters, cD);
                // Ground contact adds drag in proportion to groundFraction: with a bonus fraction
                // of 0.5, a fully grounded aircraft sees 1.5 times the base drag.
                float dragN = baseDragN * (1f + AviationConfig.GroundDragBonusFraction * groundFraction);
                Vector3 airDir = airVelocity / airSpeed;
                // Wing lift is perpendicular to the ACTUAL relative-wind direction, not to
                // world up - AoA already baked into airDir.
                Vector3 liftDir = Vector3.ProjectOnPlane(upDir, airDir);
                // When the body's up axis lies almost along the airflow, the projection vanishes
                // and the body up is used as the lift direction.
                liftDir = liftDir.sqrMagnitude > 0.0001f ? liftDir.normalized : upDir;
                Vector3 liftVector = liftDir * liftMag;
                Vector3 dragVector = (-airDir) * dragN;
                liftAlongTrack = Vector3.Dot(liftVector, alongGroundForward);
                liftAlongNormal = Vector3.Dot(liftVector, groundNormal);
                dragAlongTrack = Vector3.Dot(dragVector, alongGroundForward);
                pitchCtrl = AviationMath.ControlTorqueNewtonMeters(qPa, _pitchCommand, AviationConfig.ElevatorControlAuthority);
                float trimAoaRad = AviationConfig.PitchTrimAoaDeg * Mathf.Deg2Rad;
                // The stability torque acts on the angle of attack's deviation from trim, with its
                // sign flipped. Sitting exactly at the trim angle gives zero.
                pitchStab = AviationMath.StabilityTorqueNewtonMeters(qPa, -(aoaRad - trimAoaRad), AviationConfig.PitchStabilityCoefficient);
                Vector3 localAngularVelocity = transform.InverseTransformDirection(_rb.angularVelocity);
                // The pitch rate is the body-local x component of angular velocity, so the damping
                // opposes rotation about the wing axis.
                pitchDamp = AviationMath.RateDampingTorqueNewtonMeters(qPa, localAngularVelocity.x, AviationConfig.PitchDampingCoefficient);
            }
            // Contact damping removes the spin component lying in the ground plane, leaving yaw
            // about the normal untouched. It is scaled by 4 and by groundFraction, and only its
            // pitch part is reported.
            Vector3 contactAngularDamping = -Vector3.ProjectOnPlane(_rb.angularVelocity, groundNormal) * 4f * groundFraction;
            float contactAngularDampingPitch = Vector3.Dot(contactAngularDamping, transform.right);
            // Ramps the ground elevator bonus in with speed. A ramp speed of zero or less disables
            // the ramp, so the bonus applies at full strength even at rest.
            float speedFactorForBonus = AviationConfig.GroundElevatorTorqueBonusRampInSpeedMps > 0f ? Mathf.Clamp01(Mathf.Abs(forwardVelocity) / AviationConfig.GroundElevatorTorqueBonusRampInSpeedMps) : 1f;
            // Gated on tail-skid contact only, not the wheels.
            float groundContactResult = Mathf.Max(_tailSkidColliderL != null ? ProbeGroundContact(_tailSkidColliderL).Weight : 0f, _tailSkidColliderR != null ? ProbeGroundContact(_tailSkidColliderR).Weight : 0f);
            // Only nose-up commands count, because the command is clamped to 0..1. The bonus
            // vanishes if the throttle gives no power, the aircraft is airborne, or neither tail
            // skid touches.
            float groundElevBonus = AviationConfig.GroundElevatorTorqueBonusNewtonMeters * Mathf.Clamp01(_pitchCommand) * AviationMath.EnginePowerFraction(EffectiveThrottle01) * speedFactorForBonus * groundFraction * groundContactResult;
            // Net along-track adds every scripted force; rolling resistance is added as returned,
            // so its own sign carries its direction.
            float netAlongTrack = driveAlongTrack + dragAlongTrack + liftAlongTrack + gravityAlongTrack + rollingResistance;
            float netAlongNormal = driveAlongNormal + liftAlongNormal + gravityAlongNormal;
            float netTorque = pitchCtrl + pitchStab + pitchDamp + groundElevBonus;
            return (groundFraction, forwardVelocity, airSpeed, aoaRad, qPa, thrustMag, driveAlongTrack, driveAlongNormal, dragAlongTrack, liftMag, liftAlongTrack, liftAlongNormal, gravityAlongTrack, gravityAlongNormal, rollingResistance, weightNewtons, effectiveNormalLoad, pitchCtrl, pitchStab, pitchDamp, groundElevBonus, contactAngularDampingPitch, alongGroundForward, groundNormal, netAlongTrack, netAlongNormal, netTorque);
        }

        /// <summary>
        /// Flattens the nose onto world horizontal; when the nose points straight up or down, the
        /// unflattened forward is returned.
        /// </summary>
        private Vector3 GroundPlaneForward()
        {
            Vector3 local = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            return local.sqrMagnitude > 0.0001f ? local.normalized : transform.forward;
        }

        /// <summary>
        /// True when the aircraft is grounded and its linear and angular speeds are below the
        /// configured safe-dismount limits.
        /// </summary>
        public bool IsSafeToDismount()
        {
            // Safety needs ground contact plus total linear and angular speed magnitudes under the
            // configured limits, so spinning in place on the ground still counts as unsafe.
            return AviationMath.IsSafeToDismount(
                IsGrounded(),
                _rb.linearVelocity.magnitude,
                _rb.angularVelocity.magnitude,
                AviationConfig.SafeDismountSpeedMps,
                AviationConfig.SafeDismountAngularSpeedRadPerSec);
        }

        private void StepEngineLifecycle(float dt)
        {
            // This clock also timestamps ignition toggles, so the debounce below depends on this
            // method being stepped.
            _engineClockSeconds += dt;

            // Drowning is checked before switching on the current state so it always wins
            // over an in-progress Starting/Running phase this tick.
            if (_engineDrowned)
            {
                // A drowned engine that is Running or Starting is moved to Stopping before the
                // switch, so the same tick already runs the Stopping decay.
                if (_engineState == AviationMath.EngineLifecycleState.Running || _engineState == AviationMath.EngineLifecycleState.Starting)
                {
                    BeginEngineStopping("engineDrowned", "engine submerged - shutdown, restart needs a respawn");
                }
            }

            switch (_engineState)
            {
                case AviationMath.EngineLifecycleState.Starting:
                    _engineStateTimer += dt;
                    // While Starting, rpm follows a ramp over 2.5 s, with 0.12 passed as its idle
                    // level. After 2.5 s the state becomes Running and the timer resets.
                    _engineRpm01 = AviationMath.StartingRpm01(_engineStateTimer, 2.5f, 0.12f);
                    if (_engineStateTimer >= 2.5f)
                    {
                        _engineState = AviationMath.EngineLifecycleState.Running;
                        _engineStateTimer = 0f;
                        LogEngineTransition("engineRunning", "start sequence complete, idling");
                    }
                    break;
                case AviationMath.EngineLifecycleState.Running:
                    // Running rpm follows the throttle, using the same 0.12 value passed to the
                    // start ramp and to fuel burn.
                    _engineRpm01 = AviationMath.RunningRpm01(_throttle01, 0.12f);
                    break;
                case AviationMath.EngineLifecycleState.Stopping:
                    // Stopping decays the current rpm with a 3 s parameter. Once it reaches zero
                    // or below, rpm is pinned to 0 and the engine is Stopped.
                    _engineRpm01 = AviationMath.StoppingRpm01(_engineRpm01, 3f, dt);
                    if (_engineRpm01 <= 0f)
                    {
                        _engineRpm01 = 0f;
                        _engineState = AviationMath.EngineLifecycleState.Stopped;
                        _engineStateTimer = 0f;
                        LogEngineTransition("engineStopped", "coasted to a stop");
                    }
                    break;
                default:
                    // Stopped, and any other state, holds rpm at exactly zero.
                    _engineRpm01 = 0f;
                    break;
            }

            // Propeller speed eases toward rpm each tick, so it keeps turning briefly after rpm
            // has dropped.
            _propellerSpeed01 = AviationMath.StepPropellerSpeed01(_propellerSpeed01, _engineRpm01, dt);

            if (AviationConfig.FuelEnabled)
            {
                // With fuel disabled, StepFuel never runs and _lastFuelBurnUnitsPerSecond keeps
                // its last value.
                StepFuel(dt);
            }
        }

        private void StepFuel(float dt)
        {
            // A drowned or stopped/stopping engine reports zero burn and leaves the tank
            // untouched.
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
            // The burn rate comes from the state and rpm, between the idle and full consumption
            // settings.
            float burn = AviationMath.FuelBurnUnitsPerSecond(_engineState, _engineRpm01, 0.12f, AviationConfig.FuelConsumptionIdlePerMinute, AviationConfig.FuelConsumptionFullPerMinute);
            _lastFuelBurnUnitsPerSecond = burn;
            if (burn <= 0f)
            {
                return;
            }
            // hadFuel is read before subtracting, so shutdown fires only on the tick that drains
            // the tank. For example, 0.01 units at 0.5 units/s over 0.02 s reaches 0 and stops the
            // engine. An already empty tank returns early without repeating the shutdown.
            bool hadFuel = _fuelUnits > 0f;
            _fuelUnits = Mathf.Max(0f, _fuelUnits - (burn * dt));
            if (!hadFuel || _fuelUnits > 0f)
            {
                return;
            }
            if (_engineState == AviationMath.EngineLifecycleState.Running || _engineState == AviationMath.EngineLifecycleState.Starting)
            {
                // Distinct kind/detail so logs can tell an empty tank apart from a
                // player-initiated shutdown at a glance.
                BeginEngineStopping("engineFuelDepleted", "fuel tank empty - shutdown");
            }
        }

        public void DebugSetFuelUnits(float units)
        {
            // The value is clamped into 0..capacity, so a negative argument empties the tank.
            _fuelUnits = Mathf.Clamp(units, 0f, AviationConfig.FuelCapacityUnits);
        }

        private void BeginEngineStopping(string kind, string detail)
        {
            // The throttle is kept when drowned and zeroed for every other shutdown cause.
            if (!_engineDrowned)
            {
                _throttle01 = 0f;
            }
            // Resetting the timer and logging happen on each call, even if the state was already
            // Stopping.
            _engineState = AviationMath.EngineLifecycleState.Stopping;
            _engineStateTimer = 0f;
            LogEngineTransition(kind, detail);
        }

        public bool IgnitionOn => _ignitionOn;
        public bool HasIgnitionSwitch => _hasIgnitionSwitch;

        /// <summary>
        /// True when the ignition switch part is fitted and toggled on, OR when no switch part is
        /// fitted at all.
        /// </summary>
        public bool IgnitionEnabled => _ignitionOn || !_hasIgnitionSwitch;
        /// <summary>
        /// These read-only views pass the live hand-crank attempt's count, timing and progress
        /// straight through from _handCrank.
        /// </summary>
        public int CrankFailCount => _handCrank.Count;
        public float CrankFailRemaining => _handCrank.RemainingSeconds;
        public bool HandCrankActive => _handCrank.Active;
        public float HandCrankDegPerSec => _handCrank.DegPerSecond;
        public double HandCrankTurnedDegrees => _handCrank.TurnedDegrees;
        public float CrankFailProgress01 => _handCrank.Progress01;

        public void DebugSetIgnition(bool on)
        {
            // Changing the ignition cancels any live cranking attempt.
            _ignitionOn = on;
            _handCrank.Cancel();
        }

        /// <summary>Test-only: clear any live cranking attempt, as if the player stopped.</summary>
        public void DebugCancelHandCrank()
        {
            _handCrank.Cancel();
        }

        public void DebugSetIgnitionSwitchPresent(bool present)
        {
            _hasIgnitionSwitch = present;
        }

        /// <summary>
        /// Checks run in order: destroyed, then player eligibility, then the 0.5 s repeat/hold
        /// debounce on the engine clock. Only after all three pass does the ignition state flip.
        /// </summary>
        public bool RequestIgnitionToggle(bool hold, bool playerEligible, out string result, out IgnitionToggleOutcome outcome)
        {
            if (_destroyed)
            {
                result = AircraftDisabledStartMessage;
                outcome = IgnitionToggleOutcome.RejectedDisabled;
                return false;
            }

            if (!playerEligible)
            {
                result = "not eligible (too far / wrong player state)";
                outcome = IgnitionToggleOutcome.RejectedIneligible;
                return false;
            }
            if (!AviationMath.InteractionAccepted(hold, _engineClockSeconds, _lastIgnitionToggleAccepted, 0.5))
            {
                result = hold ? "held interaction ignored" : "repeat too soon";
                outcome = IgnitionToggleOutcome.RejectedHeldOrRepeat;
                return false;
            }
            // The timestamp is updated only after acceptance, so rejected presses do not extend
            // the debounce window.
            _lastIgnitionToggleAccepted = _engineClockSeconds;

            if (_ignitionOn)
            {
                _ignitionOn = false;
                // Switching off stops a Running or Starting engine; switching on only arms the
                // ignition and does not start the engine.
                if (_engineState == AviationMath.EngineLifecycleState.Running || _engineState == AviationMath.EngineLifecycleState.Starting)
                {
                    BeginEngineStopping("engineStopping", "ignition switched off");
                }
                result = "ignition off";
                outcome = IgnitionToggleOutcome.SwitchedOff;
            }
            else
            {
                _ignitionOn = true;
                result = "ignition on";
                outcome = IgnitionToggleOutcome.SwitchedOn;
            }

            return true;
        }

        public bool RequestEngineToggle(bool hold, bool playerEligible, out string result, out EngineToggleOutcome outcome)
        {
            // All three engine requests go through RequestEngine and differ only in the intent
            // they pass.
            return RequestEngine(AviationMath.EngineRequestIntent.Toggle, hold, playerEligible, out result, out outcome);
        }

        public bool RequestEngineStart(bool hold, bool playerEligible, out string result, out EngineToggleOutcome outcome)
        {
            return RequestEngine(AviationMath.EngineRequestIntent.StartOnly, hold, playerEligible, out result, out outcome);
        }

        public bool RequestEngineStop(bool hold, bool playerEligible, out string result, out EngineToggleOutcome outcome)
        {
            return RequestEngine(AviationMath.EngineRequestIntent.StopOnly, hold, playerEligible, out result, out outcome);
        }

    }
}
