/*
 * Works out the aircraft's ground-contact forces and its storm gust forces, and builds the water
 * sample points, adding all of them to the shared rigidbody _rb and logging each through
 * RecordForce. BuildWaterSampleParts reduces named colliders and ground-sample colliders to pairs
 * of corners in the root frame, each with a weight. LowestWorldPointForSample then picks the lower
 * corner of a pair using the current pose. ApplyGroundPhysics adds damping, steering, side grip, a
 * tail-down elevator bonus, rolling resistance and brakes, each scaled by groundFraction.
 * ApplyStormGusts does nothing until CacheStormWingCentres has succeeded. It then applies, at each
 * wing and tail point, the difference between lift with and without a sampled gust, and stores
 * per-point diagnostics for the debug and JSON readers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ValheimAviation.BlackBox;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimAviation
{
    public partial class AviationController : MonoBehaviour, IDestructible
    {
        /// <summary>
        /// Each sample keeps two candidate corners so the lower one can be chosen later from the
        /// current attitude. Ground points share WaterGearContactCapacityFraction equally and
        /// geometric points share the rest. For example, a capacity of 0.4 with 2 ground colliders
        /// and 5 geometric samples gives 0.2 per ground point and 0.12 per geometric point, which
        /// sums to 1. With no ground colliders, the geometric points share 1.
        /// </summary>
        private WaterSamplePart[] BuildWaterSampleParts()
        {
            // Any part that is not found is skipped, so the geometric sample count ranges from 0
            // to 5.
            Collider nose = FindByName("Frame_NosePost_L")?.GetComponent<Collider>();
            Collider tail = FindByName("Tail_Stabilizer")?.GetComponent<Collider>();
            Collider centre = FindByName("Frame_FuelTank_Copper")?.GetComponent<Collider>();
            Collider leftWing = FindByName("Wing_Lower_Main")?.GetComponent<Collider>();
            Collider rightWing = FindByName("Wing_Upper_Main")?.GetComponent<Collider>();

            var samples = new System.Collections.Generic.List<(string label, Vector3 candidateA, Vector3 candidateB)>();
            if (nose != null)
            {
                var (a, b) = LowestAndHighestRootLocalCorners(nose);
                samples.Add(("nose", a, b));
            }
            if (tail != null)
            {
                var (a, b) = LowestAndHighestRootLocalCorners(tail);
                samples.Add(("tail", a, b));
            }
            if (centre != null)
            {
                var (a, b) = LowestAndHighestRootLocalCorners(centre);
                samples.Add(("centre", a, b));
            }
            // If only one wing is found, that wing supplies both candidates for both wingtips.
            if (leftWing != null || rightWing != null)
            {
                Collider leftPreferredWing = leftWing != null ? leftWing : rightWing;
                Collider rightPreferredWing = rightWing != null ? rightWing : leftWing;
                // The left tip takes the minimum-X corner and the right tip the maximum-X corner.
                // Candidate A comes from the lower wing when present and candidate B from the
                // upper wing.
                samples.Add(("leftWingtip", ExtremeRootXCorner(leftPreferredWing, wantMaxX: false), ExtremeRootXCorner(rightPreferredWing, wantMaxX: false)));
                samples.Add(("rightWingtip", ExtremeRootXCorner(leftPreferredWing, wantMaxX: true), ExtremeRootXCorner(rightPreferredWing, wantMaxX: true)));
            }

            // When there are no ground colliders, the geometric points carry the full weight of 1.
            float groundCapacity = _groundSampleColliders.Length > 0 ? AviationConfig.WaterGearContactCapacityFraction : 0.0f;
            float weightPerGroundPoint = _groundSampleColliders.Length > 0 ? groundCapacity / _groundSampleColliders.Length : 0.0f;
            float weightPerGeometricPoint = samples.Count > 0 ? (1.0f - groundCapacity) / samples.Count : 0.0f;

            var parts = new System.Collections.Generic.List<WaterSamplePart>(samples.Count + _groundSampleColliders.Length);
            foreach (var sample in samples)
            {
                parts.Add(new WaterSamplePart(sample.label, sample.candidateA, sample.candidateB, weightPerGeometricPoint, false));
            }
            // _groundSamplePoints is indexed in parallel with _groundSampleColliders and supplies
            // each label, so it must be at least as long.
            for (int i = 0; i < _groundSampleColliders.Length; ++i)
            {
                var (a, b) = LowestAndHighestRootLocalCorners(_groundSampleColliders[i]);
                parts.Add(new WaterSamplePart(_groundSamplePoints[i].name, a, b, weightPerGroundPoint, true));
            }
            return parts.ToArray();
        }

        /// <summary>
        /// Both root-local candidates are moved to world space with the current transform, and the
        /// one with the smaller world Y is returned; a tie goes to A. A root-frame "highest" corner
        /// becomes the lowest once the body is inverted, which is why both are kept.
        /// </summary>
        private Vector3 LowestWorldPointForSample(in WaterSamplePart part)
        {
            Vector3 a = transform.TransformPoint(part.CandidateALocal);
            Vector3 b = transform.TransformPoint(part.CandidateBLocal);
            return a.y <= b.y ? a : b;
        }

        /// <summary>
        /// Maps each collider-local corner into the aircraft root frame. This is lazy, so corners
        /// are computed again every time the sequence is enumerated.
        /// </summary>
        private IEnumerable<Vector3> ColliderRootLocalCorners(Collider collider)
        {
            foreach (Vector3 local in ColliderLocalCorners(collider))
            {
                yield return transform.InverseTransformPoint(collider.transform.TransformPoint(local));
            }
        }

        // Returns the lowest and the highest root-frame corner of the collider, ties broken by X then Z.
        private (Vector3 lowest, Vector3 highest) LowestAndHighestRootLocalCorners(Collider collider)
        {
            (Vector3 corner, float x, float y, float z)[] keyed = ColliderRootLocalCorners(collider)
                .Select(c => (corner: c, x: CornerSortKey(c.x), y: CornerSortKey(c.y), z: CornerSortKey(c.z)))
                .ToArray();

            // Lowest is the smallest rounded Y, then the smallest X, then the smallest Z.
            Vector3 lowest = keyed
                .OrderBy(k => k.y).ThenBy(k => k.x).ThenBy(k => k.z)
                .First().corner;
            // Highest is the largest rounded Y, but ties still go to the smallest X, then the
            // smallest Z.
            Vector3 highest = keyed
                .OrderByDescending(k => k.y).ThenBy(k => k.x).ThenBy(k => k.z)
                .First().corner;
            return (lowest, highest);
        }

        // Ordering-only key: the coordinate rounded to the nearest millimetre, so corners that
        // differ only by float noise tie and fall to the fixed tie-break order. The unrounded
        // corner is what the callers return.
        private static float CornerSortKey(float v)
        {
            // For example, 0.12345 becomes Round(123.45) = 123, giving 0.123, and 0.12349 also
            // rounds to 0.123, so the two tie.
            return Mathf.Round(v / 0.001f) * 0.001f;
        }

        // The wingtip pick rounds the same way.
        private static float ExtremeCornerSortKey(float v)
        {
            return CornerSortKey(v);
        }

        // Returns the root-frame corner with the lowest or highest X, ties broken by Y then Z.
        private Vector3 ExtremeRootXCorner(Collider collider, bool wantMaxX)
        {
            // The sequence is enumerated once by the sort below, so the corners are transformed
            // only once for each call.
            IEnumerable<(Vector3 corner, float x, float y, float z)> keyed =
                ColliderRootLocalCorners(collider).Select(c => (corner: c, x: ExtremeCornerSortKey(c.x), y: ExtremeCornerSortKey(c.y), z: ExtremeCornerSortKey(c.z)));

            if (wantMaxX)
            {
                return keyed
                    .OrderByDescending(k => k.x).ThenBy(k => k.y).ThenBy(k => k.z)
                    .First().corner;
            }

            return keyed
                .OrderBy(k => k.x).ThenBy(k => k.y).ThenBy(k => k.z)
                .First().corner;
        }

        /// <summary>
        /// If no part has this label, Array.Find returns the default WaterSamplePart and that value
        /// is transformed. This needs _waterSampleParts to be non-null.
        /// </summary>
        public Vector3 DebugGetWaterSampleWorldPosition(string label)
        {
            WaterSamplePart part = Array.Find(_waterSampleParts, p => p.Label == label);
            return LowestWorldPointForSample(part);
        }

        public string[] DebugGetWaterSampleLabels()
        {
            return _waterSampleParts.Select(p => p.Label).ToArray();
        }

        /// <summary>
        /// Reads the details stored by the last water step. An unknown label returns -1, which
        /// cannot be a 0..1 immersion.
        /// </summary>
        public float DebugGetWaterSamplePointImmersion01(string label)
        {
            foreach (WaterSampleDetail d in _lastWaterSampleDetails)
            {
                if (d.Label == label) return d.Immersion01;
            }
            return -1f;
        }

        /// <summary>
        /// An unknown label returns 0, which looks the same as a point with no buoyancy.
        /// </summary>
        public float DebugGetWaterSamplePointBuoyancyNewtons(string label)
        {
            foreach (WaterSampleDetail d in _lastWaterSampleDetails)
            {
                if (d.Label == label) return d.BuoyancyForce.magnitude;
            }
            return 0f;
        }

        // Weight pressing along the ground normal, less the lift last measured along that normal.
        private float EffectiveNormalLoadNewtons(Vector3 groundNormal, out float weightAlongNormalNewtons)
        {
            // This is the weight component pushing into the surface. For example, a 500 kg body
            // under gravity (0, -9.81, 0) on an upward normal gives 4905 N. A normal facing away
            // from gravity is clamped to 0. A stored lift of 1000 N then leaves a load of 3905 N.
            weightAlongNormalNewtons = Mathf.Max(
                0f,
                -Vector3.Dot(Physics.gravity * _rb.mass, groundNormal));
            return Mathf.Max(0f, weightAlongNormalNewtons - _lastLiftAlongNormalNewtons);
        }

        // Ramps from 0 at rest to 1 at GroundThrustBonusRampInSpeedMps, then tapers to 0 by
        // GroundThrustBonusFadeSpeedMps. A non-positive ramp-in speed means full strength from rest.
        private static float GroundThrustBonusFadeShape(float groundSpeedAbs)
        {
            // For example, with a ramp-in of 2 m/s and a fade of 10 m/s, a speed of 1 gives 0.5 ×
            // 1 = 0.5, and a speed of 6 gives 1 × (1 − 4/8) = 0.5. If the fade speed is not above
            // the ramp-in speed, there is no taper.
            float rampIn = AviationConfig.GroundThrustBonusRampInSpeedMps > 0.0f
                ? Mathf.Clamp01(groundSpeedAbs / AviationConfig.GroundThrustBonusRampInSpeedMps)
                : 1.0f;
            float fade = AviationConfig.GroundThrustBonusFadeSpeedMps > AviationConfig.GroundThrustBonusRampInSpeedMps
                ? Mathf.Clamp01(1.0f - (groundSpeedAbs - AviationConfig.GroundThrustBonusRampInSpeedMps)
                    / (AviationConfig.GroundThrustBonusFadeSpeedMps - AviationConfig.GroundThrustBonusRampInSpeedMps))
                : 1.0f;
            return rampIn * fade;
        }

        /// <summary>
        /// groundFraction scales every effect. The brake debug value is cleared before the early
        /// return, so an airborne step reports zero brake force.
        /// </summary>
        private void ApplyGroundPhysics(bool piloted, bool controlsActive, float groundFraction, Vector3 groundNormal, Vector3 driveForce)
        {
            DebugLastBrakeForceNewtons = 0.0f;
            if (groundFraction <= 0.0f)
            {
                return;
            }

            float normalSpeed = Vector3.Dot(_rb.linearVelocity, groundNormal);
            // Opposes motion along the normal at 6 × mass newtons per m/s, capped at one g of
            // weight. For example, 500 kg moving at −1 m/s into the ground gives 3000 N pushing
            // out along the normal.
            Vector3 normalDamping = -groundNormal * Mathf.Clamp(normalSpeed * _rb.mass * 6.0f, -_rb.mass * 9.81f, _rb.mass * 9.81f) * groundFraction;
            _rb.AddForce(normalDamping, ForceMode.Force);
            RecordForce("groundContactDamping", false, ForceMode.Force, normalDamping);

            // Removes roll and pitch rates, keeping the spin about the normal, which steering
            // controls. The acceleration mode makes the 4/s rate independent of mass.
            Vector3 surfaceAngular = -Vector3.ProjectOnPlane(_rb.angularVelocity, groundNormal) * 4.0f * groundFraction;
            _rb.AddTorque(surfaceAngular, ForceMode.Acceleration);
            RecordForce("groundContactAngularDamping", true, ForceMode.Acceleration, surfaceAngular);

            // A pilot brakes only while the controls are active and the brake is held. An
            // unpiloted craft uses the parking brake.
            bool brakePressed = (piloted && controlsActive && _brakeHeld) || (!piloted && _parkingBrake);
            // Ground-plane forward direction: the body's forward vector projected onto the contact plane.
            Vector3 bodyForwardOnGround = Vector3.ProjectOnPlane(transform.forward, groundNormal);
            Vector3 groundForward = bodyForwardOnGround.normalized;
            // Unity's normalized returns zero for a near-zero vector, so checking after
            // normalising catches the degenerate case.
            if (groundForward.sqrMagnitude < 1.0e-4f)
            {
                groundForward = transform.forward;  // degenerate: body pointed straight along the ground normal
            }
            // The command moves back toward centre at 8 per second when the raw rudder input is
            // near zero, and at 3 per second otherwise. With controls inactive the target is 0.
            _steerCommand = Mathf.MoveTowards(
                _steerCommand,
                controlsActive ? _rudderInputRaw : 0.0f,
                Time.fixedDeltaTime * (Mathf.Abs(_rudderInputRaw) < 0.01f ? 8.0f : 3.0f));
            float groundSpeedAbs = Mathf.Abs(Vector3.Dot(_rb.linearVelocity, groundForward));
            // The yaw rate is zero below 0.15 m/s, fades in up to 0.5 m/s, and then falls off with
            // speed squared. At full command, 0.5 m/s gives 1.2/1.028 ≈ 1.17 rad/s and 3 m/s gives
            // 1.2/2 = 0.6 rad/s.
            float targetYawRate = _steerCommand * 1.2f
                * Mathf.Clamp01((groundSpeedAbs - 0.15f) / 0.35f)
                / (1.0f + groundSpeedAbs * groundSpeedAbs / 9.0f);
            float currentSpinRate = Vector3.Dot(_rb.angularVelocity, groundNormal);
            // The full SteerTorqueNewtonMeters is reached once the yaw-rate error is 0.125 rad/s
            // or more.
            float proportionalTorque = Mathf.Clamp((targetYawRate - currentSpinRate) * 8.0f, -1.0f, 1.0f)
                * AviationConfig.SteerTorqueNewtonMeters
                * groundFraction;
            Vector3 yawAroundNormal = groundNormal * proportionalTorque;
            _rb.AddTorque(yawAroundNormal, ForceMode.Force);
            RecordForce("groundSteerYaw", true, ForceMode.Force, yawAroundNormal);

            // The normal crossed with forward points to the body's right when the normal is up, as
            // in Unity's left-handed frame.
            Vector3 lateralAxis = Vector3.Cross(groundNormal, groundForward);
            float lateralVelocity = Vector3.Dot(_rb.linearVelocity, lateralAxis);
            float lateralGravity = Vector3.Dot(Physics.gravity * _rb.mass, lateralAxis);
            // Cancels sideways velocity at gain 4 and the slope's sideways pull of gravity. The
            // total is capped at 0.8 g of weight, so a craft can still slide on a steep slope or
            // in a fast skid.
            float lateralGrip = Mathf.Clamp(-lateralVelocity * _rb.mass * 4.0f - lateralGravity, -_rb.mass * 9.81f * 0.8f, _rb.mass * 9.81f * 0.8f) * groundFraction;
            Vector3 sideGrip = lateralAxis * lateralGrip;
            _rb.AddForce(sideGrip, ForceMode.Force);
            RecordForce("tyreLateralGrip", false, ForceMode.Force, sideGrip);

            float elevatorBonusSpeedFade = AviationConfig.GroundElevatorTorqueBonusRampInSpeedMps > 0f
                ? Mathf.Clamp01(groundSpeedAbs / AviationConfig.GroundElevatorTorqueBonusRampInSpeedMps)
                : 1.0f;
            // Each tail skid is probed every step, and the larger contact weight is used, so one
            // skid on the ground is enough.
            float tailSkidContactWeight = Mathf.Max(
                _tailSkidColliderL != null ? ProbeGroundContact(_tailSkidColliderL).Weight : 0f,
                _tailSkidColliderR != null ? ProbeGroundContact(_tailSkidColliderR).Weight : 0f);
            // Only a positive (nose-up) pitch command counts. The torque is zero whenever any
            // factor is zero, for example with the tail skid off the ground or the throttle giving
            // no power.
            float extraNoseUpTorque = AviationConfig.GroundElevatorTorqueBonusNewtonMeters
                * Mathf.Clamp01(_pitchCommand)
                * AviationMath.EnginePowerFraction(EffectiveThrottle01)
                * elevatorBonusSpeedFade
                * groundFraction
                * tailSkidContactWeight;
            if (extraNoseUpTorque != 0.0f)
            {
                Vector3 elevatorTorque = transform.right * extraNoseUpTorque;
                _rb.AddTorque(elevatorTorque, ForceMode.Force);
                RecordForce("groundElevatorTorqueBonus", true, ForceMode.Force, elevatorTorque);
            }

            // Lift recorded earlier is subtracted here, so lighter wheels roll with less
            // resistance.
            float normalLoadNewtons = EffectiveNormalLoadNewtons(groundNormal, out _);
            // The signed forward speed is passed, and the result is applied along groundForward
            // just as it is returned.
            float rollingResistance = AviationMath.RollingResistanceForceNewtons(
                Vector3.Dot(_rb.linearVelocity, groundForward),
                normalLoadNewtons,
                groundFraction,
                AviationConfig.RollingResistanceCoefficient,
                AviationConfig.RollingResistanceRampSpeedMps);
            if (rollingResistance != 0f)
            {
                Vector3 forceAlongSurface = rollingResistance * groundForward;
                _rb.AddForce(forceAlongSurface, ForceMode.Force);
                RecordForce("rollingResistance", false, ForceMode.Force, forceAlongSurface);
            }

            // Brakes need wheel contact as well as a brake request.
            if (brakePressed && _wheelBrakeContact)
            {
                ApplyBrake(groundNormal, driveForce);
            }
        }

        public Vector3 LastBaselineStabilityTorque { get; private set; }
        public Vector3 LastBaselineDampingTorque { get; private set; }

        // Per-aero-point storm internals as a compact JSON array for black-box records.
        public string BuildStormPointsJson()
        {
            // Writes one object for every diagnostics slot, including inactive default ones. Each
            // object is keyed by its slot index as "point", matching the channels used by
            // ApplyStormGusts.
            var sb = new StringBuilder("[");
            for (int i = 0; i < _lastStormPointDiagnostics.Length; ++i)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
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
        /// Reads slots 0, 1 and 2 directly as left wing, right wing and tail, so the diagnostics
        /// array must have at least three entries.
        /// </summary>
        public string DebugDescribeStormGusts()
        {
            static string One(StormPointDiagnostic d, string label)
            {
                if (!d.Active) return label + ": inactive this step";
                return $"{label}: vGust={d.VGustMps:F3}m/s lGust={d.LGustMps:F3}m/s baseSpeed={d.BaseSpeedMps:F3}m/s gustSpeed={d.GustSpeedMps:F3}m/s " +
                       $"unclampedForce={d.UnclampedForceN:F1}N appliedForce={d.AppliedForceN:F1}N clamped={d.Clamped} lever={d.Lever:F2} " +
                       $"aoa={d.BaseAoa:F3}->{d.GustAoa:F3} cl={d.BaseCl:F3}->{d.GustCl:F3} gust={d.Gust:F3} force={d.Force:F3} torque={d.Torque:F3}";
            }
            return $"windActive={IsWindActiveForStorm()} extrasEnabled={AviationConfig.StormExtrasEnabled} rawIntensity={LastStormRawIntensity01:F3} " +
                   $"totalForce={LastStormGustForce:F1} totalTorque={LastStormGustTorque:F1} stability={LastBaselineStabilityTorque:F3} " +
                   $"damping={LastBaselineDampingTorque:F3} | {One(_lastStormPointDiagnostics[0], "leftWing")} | {One(_lastStormPointDiagnostics[1], "rightWing")} | {One(_lastStormPointDiagnostics[2], "tail")}";
        }

        /// <summary>
        /// Any missing wing part or mesh returns at once and leaves _stormWingCentresValid unset.
        /// That flag stops ApplyStormGusts from running, so this must succeed first.
        /// </summary>
        private void CacheStormWingCentres()
        {
            string[] names = { "Wing_Upper_Main", "Wing_Lower_Main", "Wing_Upper_Aileron_L", "Wing_Upper_Aileron_R", "Wing_Lower_Aileron_L", "Wing_Lower_Aileron_R" };
            Vector3 leftSum = Vector3.zero, rightSum = Vector3.zero;
            float leftW = 0f, rightW = 0f;
            Bounds local = default(Bounds);
            foreach (string n in names)
            {
                Transform t = FindByName(n);
                MeshFilter mf = t != null ? t.GetComponent<MeshFilter>() : null;
                if (mf == null || mf.sharedMesh == null)
                {
                    return;
                }
                Bounds b = mf.sharedMesh.bounds;
                // local is reassigned for each part, and the nested accumulator reads this
                // captured box.
                local = new Bounds();
                bool first = true;
                for (int i = 0; i < 8; ++i)
                {
                    // The bits 0, 1 and 2 of i choose the minus or plus extent on X, Y and Z,
                    // which gives all eight mesh-bounds corners.
                    Vector3 c = b.center + Vector3.Scale(b.extents, new Vector3(((i & 1) == 0) ? -1f : 1f, ((i & 2) == 0) ? -1f : 1f, ((i & 4) == 0) ? -1f : 1f));
                    Vector3 lp = transform.InverseTransformPoint(t.TransformPoint(c));
                    if (first)
                    {
                        local = new Bounds(lp, Vector3.zero);
                        first = false;
                    }
                    else
                    {
                        local.Encapsulate(lp);
                    }
                }
                Vector3 min = local.min;
                Vector3 max = local.max;
                // Each box is split at root X = 0. A box from X = −3 to 1 adds a slab from −3 to 0
                // on the left and a slab from 0 to 1 on the right.
                AccumulateAreaWeightedBounds(min.x, Mathf.Min(0f, max.x), ref leftSum, ref leftW);
                AccumulateAreaWeightedBounds(Mathf.Max(0f, min.x), max.x, ref rightSum, ref rightW);
            }
            // Both sides need some area; otherwise the centres stay unset.
            if (leftW <= 0f || rightW <= 0f)
            {
                return;
            }
            _stormWingCentreL = leftSum / leftW;
            _stormWingCentreR = rightSum / rightW;
            _stormWingCentresValid = true;
            return;

            // The weight is slab width × box height × box depth. For example, width 3 with Y size
            // 0.2 and Z size 1.5 gives 0.9 at slab centre X −1.5. An empty or flat slab adds
            // nothing.
            void AccumulateAreaWeightedBounds(float xMinInclusive, float xMaxInclusive, ref Vector3 sum, ref float totalW)
            {
                if (xMaxInclusive <= xMinInclusive)
                {
                    return;
                }
                float w = (xMaxInclusive - xMinInclusive) * local.size.y * local.size.z;
                if (w <= 0f)
                {
                    return;
                }
                sum += new Vector3((xMinInclusive + xMaxInclusive) * 0.5f, local.center.y, local.center.z) * w;
                totalW += w;
            }
        }

        private void ApplyStormGusts(float groundFraction, Vector3 wind)
        {
            // Outputs and diagnostics are cleared first, so every early return leaves zeros for
            // the readers.
            LastStormGustForce = Vector3.zero;
            LastStormGustTorque = Vector3.zero;
            for (int i = 0; i < _lastStormPointDiagnostics.Length; ++i)
            {
                _lastStormPointDiagnostics[i] = default(StormPointDiagnostic);
            }
            bool stormActive = IsWindActiveForStorm();
            // Intensity is sampled only when wind is active, so otherwise the recorded raw
            // intensity is 0.
            LastStormRawIntensity01 = stormActive ? SampleStormRawIntensity() : 0f;
            if (!stormActive)
            {
                return;
            }
            if (!AviationConfig.StormExtrasEnabled || _debugAerodynamicsDisabled)
            {
                return;
            }
            if (LastStormRawIntensity01 <= AviationMath.StormRawIntensityThreshold)
            {
                return;
            }
            // The gate scales each gust vector, so ground contact or water immersion can weaken it
            // down to nothing.
            float gate = AviationMath.GustAirborneGate01(groundFraction, LastWaterImmersion01);
            if (gate <= 0f)
            {
                return;
            }
            if (!_stormWingCentresValid)
            {
                return;
            }
            Vector3 bodyForward = transform.forward;
            Vector3 bodyUp = transform.up;
            Vector3 bodyRight = transform.right;
            Vector3 flatWind = Vector3.ProjectOnPlane(wind, Vector3.up);
            // Gusts push up and across the horizontal wind; in calm air the crosswind axis
            // defaults to world X.
            Vector3 crossDir = flatWind.sqrMagnitude > 1e-4f ? flatWind.normalized : Vector3.forward;
            crossDir = Vector3.Cross(Vector3.up, crossDir).normalized;
            Vector3 wingCentreLeft = transform.TransformPoint(_stormWingCentreL);
            Vector3 wingCentreRight = transform.TransformPoint(_stormWingCentreR);
            Vector3 comW = _rb.worldCenterOfMass;
            float stallRad = AviationConfig.StallAngleDeg * Mathf.Deg2Rad;
            // Forces scale with the ratio of gravity's strength to 9.81.
            float gravityScale = Physics.gravity.magnitude / 9.81f;
            Vector3 totalForce = Vector3.zero;
            Vector3 totalTorque = Vector3.zero;
            void ProcessPoint(Vector3 pointPos, int channel, float areaSquareMeters)
            {
                // The gust field is sampled at each point's world X and Z and the engine clock, so
                // the wings and tail can feel different gusts.
                AviationMath.SpatialGustVelocityComponents(
                    _engineClockSeconds, StormGustSeed, pointPos.x, pointPos.z,
                    LastStormRawIntensity01,
                    AviationConfig.StormGustPeakVerticalMps,
                    AviationConfig.StormGustPeakLateralMps,
                    out float vGust, out float lGust);
                if (vGust == 0f && lGust == 0f)
                {
                    return;
                }
                Vector3 gust = (Vector3.up * vGust + crossDir * lGust) * gate;
                Vector3 r = pointPos - comW;
                // This is the local airflow relative to the point: its velocity, including
                // rotation about the centre of mass, minus the wind.
                Vector3 baseV = _rb.linearVelocity + Vector3.Cross(_rb.angularVelocity, r) - wind;
                // A gust of moving air shows up relative to the aircraft as the opposite velocity,
                // so it is subtracted.
                Vector3 gustV = baseV - gust;
                float baseSpeed = baseV.magnitude;
                float gustSpeed = gustV.magnitude;
                // Near-still airflow is skipped, which also stops LiftDirOf from dividing by a
                // tiny magnitude.
                if (baseSpeed < 0.05f || gustSpeed < 0.05f)
                {
                    return;
                }
                float aoaB = AoAOf(baseV);
                float aoaG = AoAOf(gustV);
                float clB = AviationMath.LiftCoefficient(aoaB, stallRad, AviationConfig.LiftSlopePerRadian);
                float clG = AviationMath.LiftCoefficient(aoaG, stallRad, AviationConfig.LiftSlopePerRadian);
                Vector3 liftDb = LiftDirOf(baseV) * (AviationMath.AerodynamicForceNewtons(AviationMath.DynamicPressurePascals(baseSpeed, AviationConfig.AirDensityKgPerCubicMeter), areaSquareMeters, clB) * gravityScale);
                Vector3 liftDg = LiftDirOf(gustV) * (AviationMath.AerodynamicForceNewtons(AviationMath.DynamicPressurePascals(gustSpeed, AviationConfig.AirDensityKgPerCubicMeter), areaSquareMeters, clG) * gravityScale);
                // Only the change caused by the gust is applied, so lift from the base airflow is
                // not added a second time.
                Vector3 dF = liftDg - liftDb;
                // A non-finite delta is reported and skipped rather than applied to the rigidbody.
                if (!IsFinite(dF))
                {
                    ReportInvalidState("storm gust delta force");
                    return;
                }
                // Per-point cap on the gust force delta.
                const float PerPointForceCapNewtons = 400.0f;
                // For example, a delta of 1000 N is scaled down to 400 N, while 1000 is kept as
                // the unclamped value.
                float uncappedMagnitude = dF.magnitude;
                bool clamped = uncappedMagnitude > PerPointForceCapNewtons;
                if (clamped)
                {
                    dF = dF.normalized * PerPointForceCapNewtons;
                }
                _rb.AddForceAtPosition(dF, pointPos, ForceMode.Force);
                totalForce += dF;
                // Torque is taken about the world centre of mass, using the same lever that built
                // the base velocity.
                totalTorque += Vector3.Cross(r, dF);
                _lastStormPointDiagnostics[channel] = new StormPointDiagnostic
                {
                    Active = true, VGustMps = vGust, LGustMps = lGust, BaseSpeedMps = baseSpeed, GustSpeedMps = gustSpeed,
                    UnclampedForceN = uncappedMagnitude, AppliedForceN = dF.magnitude, Clamped = clamped, Lever = r, Force = dF, Gust = gust, Torque = Vector3.Cross(r, dF),
                    BaseAoa = aoaB * Mathf.Rad2Deg, GustAoa = aoaG * Mathf.Rad2Deg, BaseCl = clB, GustCl = clG
                };
            }
            float AoAOf(Vector3 v)
            {
                // The sideways part of the airflow is removed before the pitch-plane angle is
                // taken.
                Vector3 f = v - Vector3.Dot(v, bodyRight) * bodyRight;
                return AviationMath.AngleOfAttackRad(Vector3.Dot(f, bodyForward), Vector3.Dot(f, bodyUp));
            }
            Vector3 LiftDirOf(Vector3 v)
            {
                // Lift is the body's up direction made perpendicular to the airflow. It falls back
                // to body up when the airflow runs along that axis.
                Vector3 f = v / v.magnitude;
                Vector3 lift = Vector3.ProjectOnPlane(bodyUp, f);
                return lift.sqrMagnitude > 1e-4f ? lift.normalized : bodyUp;
            }

            // Each wing point carries half the wing area, and the tail point a fixed 1 m².
            float wingHalf = AviationConfig.WingAreaSquareMeters * 0.5f;
            ProcessPoint(wingCentreLeft, 0, wingHalf);
            ProcessPoint(wingCentreRight, 1, wingHalf);
            // The tail point needs both elevators; otherwise channel 2 keeps its cleared default.
            if (_elevatorL != null && _elevatorR != null)
            {
                ProcessPoint((_elevatorL.position + _elevatorR.position) * 0.5f, 2, 1.0f);
            }
            LastStormGustForce = totalForce;
            LastStormGustTorque = totalTorque;
            // Nothing is recorded in a step where no point applied any force.
            if (totalForce != Vector3.zero || totalTorque != Vector3.zero)
            {
                RecordForce("stormGust", false, ForceMode.Force, totalForce);
                RecordForce("stormGustTorque", true, ForceMode.Force, totalTorque);
            }
        }
    }
}
