/*
 * Applies the aircraft's per-physics-step aerodynamic forces, an optional storm-gust extra, wheel
 * braking and wind sampling, plus the per-frame input and presentation update. ApplyAerodynamics
 * puts lift, drag, lateral airflow, control, stability and rate-damping forces on the rigidbody
 * and stores readouts for debugging. ApplyStormGusts runs separately with the same ground fraction
 * and wind, and only acts once CacheStormWingCentres has stored both wing centres. It adds the
 * lift difference a gust makes at each wing and the tail, and fills a diagnostics array that
 * BuildStormPointsJson and DebugDescribeStormGusts read. Each applied force goes through
 * RecordForce, while non-finite values are skipped and reported through ReportInvalidState and
 * RecordInvalidForce.
 */
using System;
using System.Text;
using UnityEngine;
using ValheimAviation.BlackBox;

namespace ValheimAviation
{
    public partial class AviationController : MonoBehaviour, IDestructible
    {
        /// <summary>
        /// World-space sum of the pitch, yaw and roll stability torques computed by the latest
        /// ApplyAerodynamics call; it is zeroed at the start of each call, so an early return
        /// leaves it zero.
        /// </summary>
        public Vector3 LastBaselineStabilityTorque { get; private set; }

        /// <summary>
        /// World-space sum of the three rate-damping torques from the latest ApplyAerodynamics
        /// call; like the stability readout, it is reset to zero at the start of each call.
        /// </summary>
        public Vector3 LastBaselineDampingTorque { get; private set; }

        /// <summary>
        /// Magnitude of the last kinetic or static-hold brake force that ApplyBrake applied; a step
        /// that applies neither leaves the previous value.
        /// </summary>
        public float DebugLastBrakeForceNewtons { get; private set; }

        // ------------------------------------------------------------------
        // Storm sampling + gust aero-only extra - does NOT replace the
        // baseline ApplyAerodynamics wind path.
        // ------------------------------------------------------------------

        // Caches the port/starboard wing centres in this body's local space from the wing meshes' bounds, each wing
        // part split at the centreline. If any wing mesh can't be resolved this returns silently and
        // `_stormWingCentresValid` stays false, leaving every gust term zero.
        private void CacheStormWingCentres()
        {
            Vector3 weightedL = Vector3.zero, weightedR = Vector3.zero;
            float totalL = 0f, totalR = 0f;
            Bounds localBounds = default(Bounds);

            // Adds one side's share of a wing part, weighted by its x span. The y and z of the
            // centre come from the whole part's bounds, and x is the midpoint of the clipped
            // range. For example, a part spanning x -3..5 gives the left side span 3 at x -1.5 and
            // the right side span 5 at x 2.5. The function reads the captured localBounds, so it
            // has to be called only after the corner loop has filled it.
            void AccumulateSide(float minX, float maxX, ref Vector3 weighted, ref float total)
            {
                float span = maxX - minX;
                if (span <= 0f) return;
                Vector3 centre = localBounds.center;
                centre.x = (minX + maxX) * 0.5f;
                weighted += centre * span;
                total += span;
            }

            string[] wingNames = { "Wing_Upper_Main", "Wing_Lower_Main", "Wing_Upper_Aileron_L", "Wing_Upper_Aileron_R", "Wing_Lower_Aileron_L", "Wing_Lower_Aileron_R" };
            foreach (string name in wingNames)
            {
                // Any missing transform, MeshFilter or mesh aborts the whole cache, even when the
                // earlier parts succeeded.
                Transform t = FindByName(name);
                MeshFilter mf = t != null ? t.GetComponent<MeshFilter>() : null;
                if (mf == null || mf.sharedMesh == null) return;
                Bounds b = mf.sharedMesh.bounds;

                // The mesh bounds' eight corners, carried into this body's local space.
                localBounds = default(Bounds);
                bool first = true;
                // The three low bits of the corner index pick -1 or +1 on each axis, which covers
                // all eight corners. Each corner goes from mesh space to world space, then into
                // this body's local space. The result is a body-aligned box that encloses the
                // rotated mesh box.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 meshCorner = b.center + Vector3.Scale(b.extents, new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                    Vector3 bodyLocal = transform.InverseTransformPoint(t.TransformPoint(meshCorner));
                    // The first corner seeds a zero-size Bounds. Without this, the default Bounds
                    // would also enclose the body origin and stretch the box toward it.
                    if (first)
                    {
                        localBounds = new Bounds(bodyLocal, Vector3.zero);
                        first = false;
                    }
                    else
                    {
                        localBounds.Encapsulate(bodyLocal);
                    }
                }

                Vector3 min = localBounds.min;
                Vector3 max = localBounds.max;
                // The left side is clipped at x = 0 from above and the right side from below. A
                // part that lies wholly on one side gives the other side a span of zero or less,
                // and AccumulateSide ignores it.
                AccumulateSide(min.x, Mathf.Min(0f, max.x), ref weightedL, ref totalL);
                AccumulateSide(Mathf.Max(0f, min.x), max.x, ref weightedR, ref totalR);
            }
            // Both sides need a positive total span. If every wing part sat on one side of the
            // centreline, the centres stay invalid.
            if (totalL <= 0f || totalR <= 0f) return;
            _stormWingCentreL = weightedL / totalL;
            _stormWingCentreR = weightedR / totalR;
            _stormWingCentresValid = true;
        }

        /// <summary>
        /// Serialises every diagnostics slot as a JSON object, inactive slots included; those hold
        /// default values with active false. The index written as "point" is the channel
        /// ApplyStormGusts uses: 0 left wing, 1 right wing, 2 tail. An empty array gives "[]".
        /// </summary>
        public string BuildStormPointsJson()
        {
            StringBuilder sb = new StringBuilder("[");
            for (int i = 0; i < _lastStormPointDiagnostics.Length; i++)
            {
                if (i > 0) sb.Append(',');
                StormPointDiagnostic d = _lastStormPointDiagnostics[i];
                sb.Append(new JsonObjectWriter()
                    .Field("point", i)
                    .Field("active", d.Active)
                    .Field("baseSpeedMps", d.BaseSpeedMps)
                    .Field("gustSpeedMps", d.GustSpeedMps)
                    .Field("baseAoaDeg", d.BaseAoa)
                    .Field("gustAoaDeg", d.GustAoa)
                    .Field("baseCl", d.BaseCl)
                    .Field("gustCl", d.GustCl)
                    .Field("gustX", d.Gust.x)
                    .Field("gustY", d.Gust.y)
                    .Field("gustZ", d.Gust.z)
                    .Field("forceX", d.Force.x)
                    .Field("forceY", d.Force.y)
                    .Field("forceZ", d.Force.z)
                    .Field("torqueX", d.Torque.x)
                    .Field("torqueY", d.Torque.y)
                    .Field("torqueZ", d.Torque.z)
                    .Field("leverX", d.Lever.x)
                    .Field("leverY", d.Lever.y)
                    .Field("leverZ", d.Lever.z)
                    .Field("unclampedForceN", d.UnclampedForceN)
                    .Field("clamped", d.Clamped)
                    .ToString());
            }
            return sb.Append(']').ToString();
        }

        /// <summary>
        /// Builds a one-line text summary of the last storm pass. One indexes slots 0 to 2
        /// directly, so it expects the diagnostics array to have at least three entries.
        /// </summary>
        public string DebugDescribeStormGusts()
        {
            string One(int i, string label)
            {
                StormPointDiagnostic d = _lastStormPointDiagnostics[i];
                if (!d.Active) return label + ": inactive this step";
                return string.Format(
                    "{0}: vGust={1:F3}m/s lGust={2:F3}m/s baseSpeed={3:F3}m/s gustSpeed={4:F3}m/s unclampedForce={5:F1}N appliedForce={6:F1}N clamped={7} lever={8:F2} aoa={9:F3}->{10:F3} cl={11:F3}->{12:F3} gust={13:F3} force={14:F3} torque={15:F3}",
                    label, d.VGustMps, d.LGustMps, d.BaseSpeedMps, d.GustSpeedMps, d.UnclampedForceN, d.AppliedForceN, d.Clamped, d.Lever,
                    d.BaseAoa, d.GustAoa, d.BaseCl, d.GustCl, d.Gust, d.Force, d.Torque);
            }
            // The wind-active flag and storm extras setting are read live, while the intensity,
            // totals and per-point values are whatever the latest ApplyStormGusts and
            // ApplyAerodynamics calls left.
            return string.Format(
                "windActive={0} extrasEnabled={1} rawIntensity={2:F3} totalForce={3:F1} totalTorque={4:F1} stability={5:F3} damping={6:F3} | {7} | {8} | {9}",
                IsWindActiveForStorm(), AviationConfig.StormExtrasEnabled, LastStormRawIntensity01, LastStormGustForce, LastStormGustTorque, LastBaselineStabilityTorque, LastBaselineDampingTorque,
                One(0, "leftWing"), One(1, "rightWing"), One(2, "tail"));
        }

        // `groundFraction`/`wind` are this step's own values from FixedUpdate, passed straight through like
        // ApplyAerodynamics'.
        private void ApplyStormGusts(float groundFraction, Vector3 wind)
        {
            // The totals and all diagnostics are cleared before any early return, so a step that
            // skips gusts reports zero force and inactive points rather than the previous step's
            // numbers.
            LastStormGustForce = Vector3.zero;
            LastStormGustTorque = Vector3.zero;
            for (int i = 0; i < _lastStormPointDiagnostics.Length; i++) _lastStormPointDiagnostics[i] = default(StormPointDiagnostic);
            bool windActive = IsWindActiveForStorm();
            // The raw intensity is sampled whenever wind is active, even if storm extras are off
            // or below threshold, so the readouts still show it.
            LastStormRawIntensity01 = windActive ? SampleStormRawIntensity() : 0f;
            if (!windActive || !AviationConfig.StormExtrasEnabled || _debugAerodynamicsDisabled) return;
            if (LastStormRawIntensity01 <= AviationMath.StormRawIntensityThreshold) return;

            // Fades the gusts out with ground contact and water immersion.
            float gate = AviationMath.GustAirborneGate01(groundFraction, LastWaterImmersion01);
            if (gate <= 0f) return;

            // If CacheStormWingCentres never succeeded, no gust force is ever applied.
            if (!_stormWingCentresValid) return;

            // Per-point pass: two wing points + the tail/elevator point, each comparing the aerodynamic force with
            // and without its own gust, and applying the difference at that point.
            Vector3 bodyForward = transform.forward;
            Vector3 bodyUp = transform.up;
            Vector3 bodyRight = transform.right;
            Vector3 windH = Vector3.ProjectOnPlane(wind, Vector3.up);
            // Horizontal wind direction; calm air falls back to world forward so the lateral axis
            // below is still defined.
            Vector3 windHat = windH.sqrMagnitude > 0.0001f ? windH.normalized : Vector3.forward;
            // Lateral gust axis = cross(worldUp, horizontal wind direction).
            Vector3 crossDir = Vector3.Cross(Vector3.up, windHat).normalized;
            Vector3 com = _rb.worldCenterOfMass;
            float stallRad = AviationConfig.StallAngleDeg * Mathf.Deg2Rad;
            // Same gravity scaling as the baseline lift, so the base and gust lift in each point's
            // difference are scaled alike.
            float gravityScale = Physics.gravity.magnitude / 9.81f;
            Vector3 totalForce = Vector3.zero, totalTorque = Vector3.zero;

            // Works out one point's gust as a vertical part plus a lateral part, scaled by the
            // airborne gate. The point's air-relative velocity is its linear velocity plus the
            // rotational part (angular velocity crossed with its lever from the centre of mass)
            // minus the wind. Lift is computed with and without the gust subtracted from that
            // velocity, and only the difference is applied, so the baseline lift is not counted
            // twice. Drag is not part of this difference.
            void ProcessPoint(Vector3 pointPos, int channel, float areaSquareMeters)
            {
                AviationMath.SpatialGustVelocityComponents(
                    _engineClockSeconds, StormGustSeed, pointPos.x, pointPos.z, LastStormRawIntensity01,
                    AviationConfig.StormGustPeakVerticalMps, AviationConfig.StormGustPeakLateralMps,
                    out float vGust, out float lGust);
                // Zero gust on both axes means no difference to apply, and the channel stays
                // inactive.
                if (vGust == 0f && lGust == 0f) return;
                Vector3 g = (Vector3.up * vGust + crossDir * lGust) * gate;
                Vector3 lever = pointPos - com;
                Vector3 baseV = _rb.linearVelocity + Vector3.Cross(_rb.angularVelocity, lever) - wind;
                Vector3 gustV = baseV - g;
                float baseSpeed = baseV.magnitude, gustSpeed = gustV.magnitude;
                if (baseSpeed < 0.05f || gustSpeed < 0.05f) return; // same floor as baseline ApplyAerodynamics

                float baseCl = AviationMath.LiftCoefficient(AoAOf(baseV), stallRad, AviationConfig.LiftSlopePerRadian);
                float gustCl = AviationMath.LiftCoefficient(AoAOf(gustV), stallRad, AviationConfig.LiftSlopePerRadian);
                Vector3 forceBase = LiftDirOf(baseV) * (AviationMath.AerodynamicForceNewtons(AviationMath.DynamicPressurePascals(baseSpeed, AviationConfig.AirDensityKgPerCubicMeter), areaSquareMeters, baseCl) * gravityScale);
                Vector3 forceGust = LiftDirOf(gustV) * (AviationMath.AerodynamicForceNewtons(AviationMath.DynamicPressurePascals(gustSpeed, AviationConfig.AirDensityKgPerCubicMeter), areaSquareMeters, gustCl) * gravityScale);
                Vector3 deltaForce = forceGust - forceBase;
                if (!IsFinite(deltaForce)) { ReportInvalidState("storm gust delta force"); return; }
                // Hard ceiling on the per-point delta - a singularity guard, not a tuning dial.
                float unclampedMag = deltaForce.magnitude;
                // For example, a 1000 N difference is scaled to 400 N in the same direction, while
                // the diagnostics keep 1000 as the unclamped magnitude.
                bool clamped = unclampedMag > 400f;
                if (clamped) deltaForce = deltaForce.normalized * 400f;
                // Applying the force at the point gives both a net force and a torque about the
                // centre of mass. The torque totalled here, lever crossed with the clamped force,
                // matches what that force produces.
                _rb.AddForceAtPosition(deltaForce, pointPos, ForceMode.Force);
                totalForce += deltaForce;
                totalTorque += Vector3.Cross(lever, deltaForce);
                _lastStormPointDiagnostics[channel] = new StormPointDiagnostic
                {
                    Active = true, VGustMps = vGust, LGustMps = lGust, BaseSpeedMps = baseSpeed, GustSpeedMps = gustSpeed,
                    UnclampedForceN = unclampedMag, AppliedForceN = deltaForce.magnitude, Clamped = clamped,
                    Lever = lever, Force = deltaForce, Gust = g, Torque = Vector3.Cross(lever, deltaForce),
                    BaseAoa = AoAOf(baseV) * Mathf.Rad2Deg, GustAoa = AoAOf(gustV) * Mathf.Rad2Deg,
                    BaseCl = baseCl, GustCl = gustCl
                };
            }

            // Same pitch-plane projection as the baseline angle of attack: the span-axis component
            // is removed before measuring against body forward and up.
            float AoAOf(Vector3 v)
            {
                Vector3 lateral = v - Vector3.Dot(v, bodyRight) * bodyRight;
                return AviationMath.AngleOfAttackRad(Vector3.Dot(lateral, bodyForward), Vector3.Dot(lateral, bodyUp));
            }
            // Direction perpendicular to the airflow, in the plane of body up. It falls back to
            // body up when the airflow is almost parallel to it. The division is only reached
            // after ProcessPoint has rejected speeds below 0.05 m/s, so the magnitude is nonzero.
            Vector3 LiftDirOf(Vector3 v)
            {
                Vector3 airDir = v / v.magnitude;
                Vector3 toPlane = Vector3.ProjectOnPlane(bodyUp, airDir);
                return toPlane.sqrMagnitude > 0.0001f ? toPlane.normalized : bodyUp;
            }

            // Port and starboard wing points each carry half the wing area; the tail point sits between the elevators.
            float wingHalfArea = AviationConfig.WingAreaSquareMeters * 0.5f;
            // The cached body-local centres are turned into world positions each step, so they
            // follow the body's current pose.
            ProcessPoint(transform.TransformPoint(_stormWingCentreL), 0, wingHalfArea);
            ProcessPoint(transform.TransformPoint(_stormWingCentreR), 1, wingHalfArea);
            // The tail point needs both elevators and uses a fixed 1 m² area. Without them,
            // channel 2 stays inactive.
            if (_elevatorL != null && _elevatorR != null)
                ProcessPoint((_elevatorL.position + _elevatorR.position) * 0.5f, 2, 1f);

            LastStormGustForce = totalForce;
            LastStormGustTorque = totalTorque;
            // Both totals are recorded together, and only when at least one is nonzero.
            if (totalForce != Vector3.zero || totalTorque != Vector3.zero)
            {
                RecordForce("stormGust", isTorque: false, ForceMode.Force, totalForce);
                RecordForce("stormGustTorque", isTorque: true, ForceMode.Force, totalTorque);
            }
        }

        /// <summary>
        /// airVelocity is the body's velocity relative to the air. The result is applied straight
        /// to the rigidbody: lateral airflow, lift, drag, three control torques, three stability
        /// torques and three damping torques. Each one is checked for being finite on its own, so
        /// one bad value skips only that part.
        /// </summary>
        private void ApplyAerodynamics(float groundFraction, Vector3 groundNormal, Vector3 airVelocity)
        {
            LastBaselineStabilityTorque = Vector3.zero;
            LastBaselineDampingTorque = Vector3.zero;
            float airspeed = airVelocity.magnitude;
            LastAirspeedMps = airspeed;
            LastGroundContactFraction = groundFraction;
            // Below 0.05 m/s no force is computed: AoA reads zero, sideslip becomes null and the
            // lift readout is cleared. This also protects the airVelocity / airspeed division
            // further down.
            if (airspeed < 0.05f) { LastAngleOfAttackDeg = 0f; LastSideslipDeg = null; _lastLiftAlongNormalNewtons = 0f; return; }
            if (_debugAerodynamicsDisabled) { _lastLiftAlongNormalNewtons = 0f; return; }

            Vector3 bodyForward = transform.forward;
            Vector3 bodyUp = transform.up;
            Vector3 bodyRight = transform.right;

            // Angle of attack is measured only within the pitch plane (the relative wind projected onto the plane normal
            // to the wingspan axis), so pure yaw drift or sideslip doesn't read as a pitch-axis AoA.
            Vector3 relativeWindInPitchPlane = airVelocity - Vector3.Dot(airVelocity, bodyRight) * bodyRight;
            float forwardComponent = Vector3.Dot(relativeWindInPitchPlane, bodyForward);
            float dominantComponent = Vector3.Dot(relativeWindInPitchPlane, bodyUp);
            float aoaRad = AviationMath.AngleOfAttackRad(forwardComponent, dominantComponent);
            LastAngleOfAttackDeg = aoaRad * Mathf.Rad2Deg;

            // Same idea for sideslip, in the complementary yaw plane.
            Vector3 relativeWindInYawPlane = airVelocity - Vector3.Dot(airVelocity, bodyUp) * bodyUp;
            float sideslipForward = Vector3.Dot(relativeWindInYawPlane, bodyForward);
            float sideslipRight = Vector3.Dot(relativeWindInYawPlane, bodyRight);
            // The sideways component is negated, so drift toward body right gives a sideslip angle
            // of the opposite sign from the raw right component.
            float sideslipRad = AviationMath.AngleOfAttackRad(sideslipForward, -sideslipRight);
            LastSideslipDeg = sideslipRad * Mathf.Rad2Deg;

            // Lateral airflow: opposes the sideways component of the relative wind, fading out with ground contact.
            float lateralAirspeed = Vector3.Dot(airVelocity, bodyRight);
            // This is proportional to airspeed times the sideways speed. For example, with density
            // 1.2, wing area 20, airspeed 20, lateral speed 5 and no ground contact,
            // -0.5·1.2·20·20·5 = -1200 N along body right, pushing against the drift. At full
            // ground contact it is zero.
            float lateralForce = -0.5f * AviationConfig.AirDensityKgPerCubicMeter * airspeed * AviationConfig.WingAreaSquareMeters * lateralAirspeed * (1f - groundFraction);
            if (IsFinite(lateralForce))
            {
                Vector3 cancelForce = bodyRight * lateralForce;
                _rb.AddForce(cancelForce, ForceMode.Force);
                RecordForce("lateralAirflow", isTorque: false, ForceMode.Force, cancelForce);
            }
            else { ReportInvalidState("lateral airflow force"); RecordInvalidForce("lateralAirflow", isTorque: false, "non-finite lateral airflow force"); }

            float stallRad = AviationConfig.StallAngleDeg * Mathf.Deg2Rad;
            float dynamicPressure = AviationMath.DynamicPressurePascals(airspeed, AviationConfig.AirDensityKgPerCubicMeter);
            float cl = AviationMath.LiftCoefficient(aoaRad, stallRad, AviationConfig.LiftSlopePerRadian);
            float cd = AviationMath.DragCoefficient(cl, AviationConfig.ZeroLiftDragCoefficient, AviationConfig.InducedDragFactor);

            // Lift scales with the world's gravity relative to standard gravity; drag does not.
            float gravityScale = Physics.gravity.magnitude / 9.81f;
            float liftMag = AviationMath.AerodynamicForceNewtons(dynamicPressure, AviationConfig.WingAreaSquareMeters, cl) * gravityScale;
            float dragMag = AviationMath.AerodynamicForceNewtons(dynamicPressure, AviationConfig.WingAreaSquareMeters, cd);
            // Bonus drag from ground contact (ramps with groundFraction) - on top of, not a replacement for, this step's drag.
            dragMag *= 1f + AviationConfig.GroundDragBonusFraction * groundFraction;

            // Lift is perpendicular to the relative airflow, in the plane of the body's up axis.
            Vector3 airDir = airVelocity / airspeed;
            Vector3 liftDir = Vector3.ProjectOnPlane(bodyUp, airDir);
            // If the airflow runs along body up, for instance when dropping flat, the projection
            // vanishes and lift falls back to body up.
            liftDir = liftDir.sqrMagnitude > 0.0001f ? liftDir.normalized : bodyUp;

            if (IsFinite(liftMag) && IsFinite(dragMag))
            {
                Vector3 liftForce = liftDir * liftMag;
                Vector3 dragForce = -airDir * dragMag;
                _rb.AddForce(liftForce, ForceMode.Force);
                _rb.AddForce(dragForce, ForceMode.Force);
                RecordForce("lift", isTorque: false, ForceMode.Force, liftForce);
                RecordForce("drag", isTorque: false, ForceMode.Force, dragForce);
                // Stores the part of the lift that lies along the ground normal; both the invalid
                // branch and the early returns clear it to zero.
                _lastLiftAlongNormalNewtons = Vector3.Dot(liftForce, groundNormal);
            }
            else
            {
                ReportInvalidState("lift/drag magnitude (lift=" + liftMag + ", drag=" + dragMag + ", aoaRad=" + aoaRad + ", airspeed=" + airspeed + ")");
                RecordInvalidForce("lift", isTorque: false, "non-finite lift magnitude");
                RecordInvalidForce("drag", isTorque: false, "non-finite drag magnitude");
                _lastLiftAlongNormalNewtons = 0f;
            }

            float pitchTorque = AviationMath.ControlTorqueNewtonMeters(dynamicPressure, _pitchCommand, AviationConfig.ElevatorControlAuthority);
            // The turn input is negated before it becomes roll torque about body forward.
            float rollTorque = AviationMath.ControlTorqueNewtonMeters(dynamicPressure, -_turnInputRaw, AviationConfig.AileronControlAuthority);
            // Rudder authority fades out with ground contact.
            float yawTorque = AviationMath.ControlTorqueNewtonMeters(dynamicPressure, _rudderInputRaw, AviationConfig.RudderControlAuthority) * (1f - groundFraction);

            if (IsFinite(pitchTorque))
            {
                Vector3 elevatorTorque = bodyRight * pitchTorque;
                _rb.AddTorque(elevatorTorque, ForceMode.Force);
                RecordForce("elevatorControl", isTorque: true, ForceMode.Force, elevatorTorque);
            }
            else { ReportInvalidState("elevator control torque (q=" + dynamicPressure + ", pitchInput=" + _pitchInputRaw + ")"); RecordInvalidForce("elevatorControl", isTorque: true, "non-finite elevator control torque"); }
            if (IsFinite(rollTorque))
            {
                Vector3 aileronTorque = bodyForward * rollTorque;
                _rb.AddTorque(aileronTorque, ForceMode.Force);
                RecordForce("aileronControl", isTorque: true, ForceMode.Force, aileronTorque);
            }
            else { ReportInvalidState("aileron control torque (q=" + dynamicPressure + ", turnInput=" + _turnInputRaw + ")"); RecordInvalidForce("aileronControl", isTorque: true, "non-finite aileron control torque"); }
            if (IsFinite(yawTorque))
            {
                Vector3 rudderTorque = bodyUp * yawTorque;
                _rb.AddTorque(rudderTorque, ForceMode.Force);
                RecordForce("rudderControl", isTorque: true, ForceMode.Force, rudderTorque);
            }
            else { ReportInvalidState("rudder control torque (q=" + dynamicPressure + ", rudderInput=" + _rudderInputRaw + ")"); RecordInvalidForce("rudderControl", isTorque: true, "non-finite rudder control torque"); }

            // Pitch stability is offset against a trim target rather than bare level flight
            // (see PitchTrimAoaDeg in AviationConfig).
            float trimAoaRad = AviationConfig.PitchTrimAoaDeg * Mathf.Deg2Rad;
            // Body-local angular velocity: x is pitch about body right, y is yaw about body up, z
            // is roll about body forward. The damping terms below use these axes in that pairing.
            Vector3 angularVelocity = transform.InverseTransformDirection(_rb.angularVelocity);
            // The error is measured from the trim AoA, so the restoring torque is zero at trim
            // rather than at zero AoA. Yaw and roll stability both use sideslip, each with its own
            // coefficient.
            float pitchStabilityTorque = AviationMath.StabilityTorqueNewtonMeters(dynamicPressure, -(aoaRad - trimAoaRad), AviationConfig.PitchStabilityCoefficient);
            float yawStabilityTorque = AviationMath.StabilityTorqueNewtonMeters(dynamicPressure, -sideslipRad, AviationConfig.YawStabilityCoefficient);
            float rollStabilityTorque = AviationMath.StabilityTorqueNewtonMeters(dynamicPressure, -sideslipRad, AviationConfig.RollStabilityCoefficient);

            // Rate damping uses a pressure capped so one fixed step's damping can't exceed what the smallest principal
            // moment of inertia allows at the largest damping coefficient.
            Vector3 inertia = _rb.inertiaTensor;
            float maxDampingCoefficient = Mathf.Max(AviationConfig.PitchDampingCoefficient, Mathf.Max(AviationConfig.RollDampingCoefficient, AviationConfig.YawDampingCoefficient));
            float smallestInertia = Mathf.Min(inertia.x, Mathf.Min(inertia.y, inertia.z));
            // For example, with smallest inertia 500, fixed step 0.02 and largest damping
            // coefficient 5, the cap is 500 / (0.02·5) = 5000 Pa. At dynamic pressure 8000 damping
            // uses 5000, while at 3000 it uses 3000.
            float dampingPressure = Mathf.Min(dynamicPressure, smallestInertia / (Time.fixedDeltaTime * maxDampingCoefficient));
            float pitchDampingTorque = AviationMath.RateDampingTorqueNewtonMeters(dampingPressure, angularVelocity.x, AviationConfig.PitchDampingCoefficient);
            float rollDampingTorque = AviationMath.RateDampingTorqueNewtonMeters(dampingPressure, angularVelocity.z, AviationConfig.RollDampingCoefficient);
            float yawDampingTorque = AviationMath.RateDampingTorqueNewtonMeters(dampingPressure, angularVelocity.y, AviationConfig.YawDampingCoefficient);

            // These readouts are built from the raw values before the finite checks, so they show
            // what was computed whether or not each torque was then applied.
            LastBaselineStabilityTorque = bodyRight * pitchStabilityTorque + bodyUp * yawStabilityTorque + bodyForward * rollStabilityTorque;
            LastBaselineDampingTorque = bodyRight * pitchDampingTorque + bodyUp * yawDampingTorque + bodyForward * rollDampingTorque;

            if (IsFinite(pitchStabilityTorque))
            {
                Vector3 torque = bodyRight * pitchStabilityTorque;
                _rb.AddTorque(torque, ForceMode.Force);
                RecordForce("pitchStability", isTorque: true, ForceMode.Force, torque);
            }
            else { ReportInvalidState("pitch stability torque (q=" + dynamicPressure + ", aoaRad=" + aoaRad + ", trimAoaRad=" + trimAoaRad + ")"); RecordInvalidForce("pitchStability", isTorque: true, "non-finite pitch stability torque"); }

            if (IsFinite(yawStabilityTorque))
            {
                Vector3 torque = bodyUp * yawStabilityTorque;
                _rb.AddTorque(torque, ForceMode.Force);
                RecordForce("yawStability", isTorque: true, ForceMode.Force, torque);
            }
            else { ReportInvalidState("yaw stability torque (q=" + dynamicPressure + ", sideslipRad=" + sideslipRad + ")"); RecordInvalidForce("yawStability", isTorque: true, "non-finite yaw stability torque"); }
            if (IsFinite(rollStabilityTorque))
            {
                Vector3 torque = bodyForward * rollStabilityTorque;
                _rb.AddTorque(torque, ForceMode.Force);
                RecordForce("rollStability", isTorque: true, ForceMode.Force, torque);
            }
            else { ReportInvalidState("roll stability torque (q=" + dynamicPressure + ", sideslipRad=" + sideslipRad + ")"); RecordInvalidForce("rollStability", isTorque: true, "non-finite roll stability torque"); }

            if (IsFinite(pitchDampingTorque))
            {
                Vector3 torque = bodyRight * pitchDampingTorque;
                _rb.AddTorque(torque, ForceMode.Force);
                RecordForce("pitchDamping", isTorque: true, ForceMode.Force, torque);
            }
            else { ReportInvalidState(string.Format("pitch damping torque (q={0}, angVel={1})", dynamicPressure, angularVelocity)); RecordInvalidForce("pitchDamping", isTorque: true, "non-finite pitch damping torque"); }
            if (IsFinite(rollDampingTorque))
            {
                Vector3 torque = bodyForward * rollDampingTorque;
                _rb.AddTorque(torque, ForceMode.Force);
                RecordForce("rollDamping", isTorque: true, ForceMode.Force, torque);
            }
            else { ReportInvalidState(string.Format("roll damping torque (q={0}, angVel={1})", dynamicPressure, angularVelocity)); RecordInvalidForce("rollDamping", isTorque: true, "non-finite roll damping torque"); }
            if (IsFinite(yawDampingTorque))
            {
                Vector3 torque = bodyUp * yawDampingTorque;
                _rb.AddTorque(torque, ForceMode.Force);
                RecordForce("yawDamping", isTorque: true, ForceMode.Force, torque);
            }
            else { ReportInvalidState(string.Format("yaw damping torque (q={0}, angVel={1})", dynamicPressure, angularVelocity)); RecordInvalidForce("yawDamping", isTorque: true, "non-finite yaw damping torque"); }
        }

        /// <summary>
        /// Marks this step as having had a non-finite value and logs a warning. The caller is the
        /// one that skips applying the value.
        /// </summary>
        private void ReportInvalidState(string what)
        {
            LastInvalidStateThisStep = true;
            Debug.LogWarning("AVIATION_INVALID_STATE: " + what + " was non-finite this step - skipped applying it.");
        }

        /// <summary>
        /// Logs an applied force or torque to the recorder through SafeRecorderCall. If there is no
        /// recorder, the conditional call does nothing.
        /// </summary>
        private void RecordForce(string name, bool isTorque, ForceMode mode, Vector3 vector)
        {
            SafeRecorderCall(() => _recorder?.LogForce(name, isTorque, mode, vector, true, null));
        }

        /// <summary>
        /// Logs a skipped force as a zero vector marked not applied, together with the reason.
        /// </summary>
        private void RecordInvalidForce(string name, bool isTorque, string reason)
        {
            SafeRecorderCall(() => _recorder?.LogForce(name, isTorque, ForceMode.Force, Vector3.zero, false, reason));
        }

        /// <summary>
        /// Gives callers outside this class the same wind vector that the aerodynamics use.
        /// </summary>
        internal Vector3 SampleExhaustWind()
        {
            return SampleWorldWind();
        }

        // Dev overrides (the wind/storm console commands) take precedence over the game's own wind.
        private Vector3 SampleWorldWind()
        {
            // A full wind override vector is returned as it is. A direction override comes next;
            // it takes its intensity from the intensity override, or 0 when that is unset, and is
            // normalised with a forward fallback.
            if (_debugWindOverride.HasValue) return _debugWindOverride.Value;
            if (_debugStormMappingWindDirOverride.HasValue)
            {
                Vector3 dir = _debugStormMappingWindDirOverride.Value.sqrMagnitude > 0.0001f ? _debugStormMappingWindDirOverride.Value.normalized : Vector3.forward;
                float intensity = _debugStormRawIntensityOverride.GetValueOrDefault();
                return dir * AviationMath.AppliedWindMagnitudeMps(intensity, AviationConfig.WindSpeedScaleMetersPerSecond, AviationConfig.StormHighIntensityWindBonusMps, AviationConfig.StormExtrasEnabled);
            }
            // Without overrides, the game's wind applies only when wind is enabled in config and
            // the environment manager exists; otherwise the result is zero.
            if (!AviationConfig.WindEnabled) return Vector3.zero;
            if (EnvMan.instance == null) return Vector3.zero;
            float magnitude = AviationMath.AppliedWindMagnitudeMps(EnvMan.instance.GetWindIntensity(), AviationConfig.WindSpeedScaleMetersPerSecond, AviationConfig.StormHighIntensityWindBonusMps, AviationConfig.StormExtrasEnabled);
            return EnvMan.instance.GetWindDir() * magnitude;
        }

        /// <summary>
        /// Any one of the three debug overrides counts as active wind for storms, even when wind is
        /// disabled in config.
        /// </summary>
        private bool IsWindActiveForStorm()
        {
            return _debugWindOverride.HasValue || _debugStormMappingWindDirOverride.HasValue || _debugStormRawIntensityOverride.HasValue || AviationConfig.WindEnabled;
        }

        /// <summary>
        /// The intensity override comes first, then the environment's wind intensity, then 0 when
        /// there is no environment manager.
        /// </summary>
        private float SampleStormRawIntensity()
        {
            float? overrideIntensity = _debugStormRawIntensityOverride;
            if (overrideIntensity.HasValue) return overrideIntensity.Value;
            return EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f;
        }

        /// <summary>
        /// Rejects NaN and both infinities, so every force above is checked before it reaches the
        /// rigidbody.
        /// </summary>
        private static bool IsFinite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        private static bool IsFinite(Vector3 v)
        {
            return IsFinite(v.x) && IsFinite(v.y) && IsFinite(v.z);
        }

        // Kinetic braking while the aircraft is moving along the ground; once it is slow enough, a static hold that
        // cancels gravity along the slope plus the drive force.
        private void ApplyBrake(Vector3 groundNormal, Vector3 driveForce)
        {
            // Only velocity along the ground plane is braked; motion along the normal is left
            // alone.
            Vector3 planarVelocity = Vector3.ProjectOnPlane(_rb.linearVelocity, groundNormal);
            float speed = planarVelocity.magnitude;
            float brakeForce = AviationConfig.BrakeForceNewtons;
            float staticThreshold = AviationConfig.BrakeStaticThresholdMps;
            float stepSpeedChange = brakeForce * Time.fixedDeltaTime / _rb.mass;
            // Kinetic braking stays on only above the larger of the configured static threshold
            // and the speed one full-force step would remove. For example, 4000 N over 0.02 s on
            // 800 kg is 0.1 m/s, so a 0.5 m/s threshold wins. Below that, a full braking step
            // would take off more speed than is left and reverse the motion.
            float kineticThreshold = Mathf.Max(staticThreshold, stepSpeedChange);
            float kineticForce = AviationMath.KineticBrakeForceNewtons(speed, kineticThreshold, brakeForce);
            // When the kinetic force comes back as zero, control falls through to the static hold.
            if (kineticForce > 0f)
            {
                Vector3 force = -planarVelocity.normalized * kineticForce;
                _rb.AddForce(force, ForceMode.Force);
                RecordForce("brakeKinetic", isTorque: false, ForceMode.Force, force);
                DebugLastBrakeForceNewtons = kineticForce;
                return;
            }

            // The hold has to cancel gravity and drive force along the slope, plus the force that
            // would stop the remaining planar velocity in one step (mass·v/dt). It pushes opposite
            // to that total demand, with a magnitude from StaticHoldForceNewtons given the brake
            // force.
            Vector3 holdDemand = Vector3.ProjectOnPlane(Physics.gravity * _rb.mass + driveForce, groundNormal) + planarVelocity * (_rb.mass / Time.fixedDeltaTime);
            float holdForce = AviationMath.StaticHoldForceNewtons(holdDemand.magnitude, brakeForce);
            if (holdForce > 0.0001f)
            {
                Vector3 force = -holdDemand.normalized * holdForce;
                _rb.AddForce(force, ForceMode.Force);
                RecordForce("brakeStaticHold", isTorque: false, ForceMode.Force, force);
                DebugLastBrakeForceNewtons = holdForce;
            }
        }

        /// <summary>
        /// Per-frame work that does not touch physics forces: the dismount-hold timer and the
        /// visual updates. It is skipped entirely once the aircraft is destroyed.
        /// </summary>
        private void Update()
        {
            if (_destroyed) return;
            bool inputBlocked = !IsPilotedByLocalPlayer() || IsUiBlockingInput();
            // Returns the new hold timer and whether the hold completed. Blocked input, when not
            // piloted locally or when UI has focus, is passed in so the helper can handle it; a
            // completed hold detaches the local player.
            var dismount = AviationMath.UpdateDismountHold(_dismountHeld, inputBlocked, _dismountHoldTimer, Time.deltaTime, AviationConfig.DismountHoldSeconds);
            _dismountHoldTimer = dismount.Item1;
            if (dismount.Item2) Player.m_localPlayer.AttachStop();
            UpdateControlSurfaceVisuals(Time.deltaTime);
            UpdateWheelVisuals(Time.deltaTime);
            UpdateGroundContactPresentation(Time.deltaTime);
        }

        // Cosmetic only - never feeds the force pass.
        private void UpdateGroundContactPresentation(float dt)
        {
            if (_groundContactPresentation == null) return;
            _groundContactPresentation.DryFactor = AviationWetness.DryFactor01;
            // With dust disabled, the presentation is still updated, but with no contact samples
            // and a default prop-wash sample.
            if (!AviationConfig.GroundDustEnabled)
            {
                _groundContactPresentation.UpdateContacts(_groundDustNoSamples, dt);
                _groundContactPresentation.UpdatePropWash(default(PropWashSample), dt);
                return;
            }
            try
            {
                // Slots 0 to 3 are the left wheel, right wheel, left tail skid and right tail
                // skid. The diagnostics array is filled in the same order, and the diagnostic
                // window reads both arrays together.
                _groundDustSamples[0] = SampleGroundContactForPresentation(_wheelColliderL, out _groundDustDiagnostics[0]);
                _groundDustSamples[1] = SampleGroundContactForPresentation(_wheelColliderR, out _groundDustDiagnostics[1]);
                _groundDustSamples[2] = SampleGroundContactForPresentation(_tailSkidColliderL, out _groundDustDiagnostics[2]);
                _groundDustSamples[3] = SampleGroundContactForPresentation(_tailSkidColliderR, out _groundDustDiagnostics[3]);
                _groundContactPresentation.UpdateContacts(_groundDustSamples, dt);
                _groundContactPresentation.UpdatePropWash(SamplePropWash(), dt);
                UpdateGroundDustDiagnosticWindow(_groundDustSamples, _groundDustDiagnostics, dt);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("AVIATION_GROUND_DUST: presentation threw - disabling further dust for this step only (gameplay unaffected). " + ex);
            }
        }

        /// <summary>
        /// Debug setter; the value is clamped to 0..1, so 1.4 becomes 1 and -0.2 becomes 0.
        /// </summary>
        public void DebugSetEngineRpm01(float rpm01)
        {
            _engineRpm01 = Mathf.Clamp01(rpm01);
        }

        public PropWashSample DebugSamplePropWash()
        {
            return SamplePropWash();
        }
    }
}
