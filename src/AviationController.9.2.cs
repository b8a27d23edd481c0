/*
 * Part of the aircraft controller that holds per-instance state and helper structs, and turns the
 * simulated aircraft into visible feedback: prop-wash dust points, a ground-dust diagnostic log,
 * control-surface and wheel animation, and a pilot text HUD. SamplePropWash casts down from the
 * engine anchor to find the ground. It then calls ProbePropWashOrigin, directly and through
 * ValidatePropWashLobe, to place up to two dust lobes behind the aircraft; all of these share the
 * _propWashHits buffer. UpdateGroundDustDiagnosticWindow gathers per-emitter contact statistics
 * over three-second windows and logs at most three of them. The visual updates ease the pilot
 * inputs and write hinge rotations, and OnGUI draws text only for the local pilot.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ValheimAviation
{
    public partial class AviationController : MonoBehaviour, IDestructible
    {
        private static readonly List<AviationController> s_instances = new List<AviationController>();
        /// <summary>
        /// Created once per process when the type initialises; the "N" format gives 32 hex digits
        /// with no hyphens.
        /// </summary>
        private static readonly string RunSessionId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Index order here matches indices 0 to 3 of the ground-dust sample, no-sample and
        /// diagnostic arrays, whose loops hard-code a count of four.
        /// </summary>
        private static readonly string[] GroundDustEmitterLabels = new string[] { "WheelL", "WheelR", "SkidL", "SkidR" };

        private Quaternion _stickPivotBaseLocalRotation = Quaternion.identity;
        private WaterSampleDetail[] _lastWaterSampleDetails = Array.Empty<WaterSampleDetail>();
        /// <summary>
        /// Negative infinity as a start value means any finite time minus it is positive infinity.
        /// </summary>
        private double _waterDetailLastFlushElapsed = double.NegativeInfinity;
        private float _settleDiagnosticInitialTiltFromUpDeg = float.NaN;
        private double _lastEngineInteractionAccepted = double.NegativeInfinity;
        private double _lastFuelInteractionAccepted = double.NegativeInfinity;
        /// <summary>
        /// Keyed by the episode object itself; ImpactEpisodeState does not override equality, so
        /// lookups go by reference.
        /// </summary>
        private readonly Dictionary<ImpactEpisodeState, PendingImpactCandidate> _pendingImpactCandidatesThisStep = new Dictionary<ImpactEpisodeState, PendingImpactCandidate>();

        public double LastDamagedRealtime { get; private set; } = double.NegativeInfinity;

        /// <summary>
        /// -1 before any step has been counted.
        /// </summary>
        private long _stepIndex = -1L;
        private readonly Dictionary<int, CollisionStaySummary> _collisionStays = new Dictionary<int, CollisionStaySummary>();
        private bool _recorderEnabledLastFixedUpdate = true;
        private readonly Dictionary<object, ImpactEpisodeState> _impactEpisodes = new Dictionary<object, ImpactEpisodeState>();
        private int _lastLoggedNoiseEligible = -1;
        private int _lastLoggedNoiseReacting = -1;
        private readonly List<(string, string, float, float, float, float)> _pendingDamageEventsForNextFlight = new List<(string, string, float, float, float, float)>();
        private readonly WreckDecayTracker _wreckDecay = new WreckDecayTracker();

        internal float DebugRainExposedShare { get; private set; } = 1f;

        private readonly List<(string, string, float)> _pendingFuelEventsForNextFlight = new List<(string, string, float)>();
        private readonly List<GearProbeDetail> _gearProbeDetailForRecorder = new List<GearProbeDetail>();
        private Quaternion _propellerBaseLocalRotation = Quaternion.identity;
        private Quaternion _rotorPrevParentRot = Quaternion.identity;
        private readonly Dictionary<int, double> _rotorLastHitAt = new Dictionary<int, double>();
        private readonly List<Collider> _rotorHits = new List<Collider>();

        public string DebugLastRotorTarget { get; private set; } = "";

        /// <summary>
        /// Fixed-size arrays; the ground-dust arrays hold one entry per label in
        /// GroundDustEmitterLabels.
        /// </summary>
        private readonly StormPointDiagnostic[] _lastStormPointDiagnostics = new StormPointDiagnostic[3];
        private readonly GroundDustContactSample[] _groundDustSamples = new GroundDustContactSample[4];
        private readonly GroundDustContactSample[] _groundDustNoSamples = new GroundDustContactSample[4];
        private readonly GroundDustDiagnosticInfo[] _groundDustDiagnostics = new GroundDustDiagnosticInfo[4];
        /// <summary>
        /// Scratch buffer reused by every prop-wash raycast; RaycastNonAlloc stores at most 16
        /// hits, and any hits beyond that are not returned.
        /// </summary>
        private readonly RaycastHit[] _propWashHits = new RaycastHit[16];

        /// <summary>
        /// Snaps to 0.001 steps, e.g. 1.23456 becomes 1234.56, rounds to 1235, and gives about
        /// 1.235.
        /// </summary>
        internal static float QuantizeDistance(float v)
        {
            return Mathf.Round(v / 0.001f) * 0.001f;
        }

        internal static float QuantizeScalar(float v)
        {
            return Mathf.Round(v / 0.001f) * 0.001f;
        }

        // Adds the strip [lo, hi] of a panel's local bounds to an area-weighted centroid sum.
        private static void AccumulateSpanCentroid(float lo, float hi, ref Vector3 sum, ref float area, ref BoundsPanel panel)
        {
            // An empty or inverted span adds nothing, so callers can pass clipped spans without
            // checking them first.
            if (hi <= lo)
            {
                return;
            }
            // Strip area is the x-span times the panel depth in z; with lo=0, hi=2 and size.z=0.5
            // the area is 1 and the strip centroid sits at x=1, at the panel's centre y and z.
            float stripArea = (hi - lo) * panel.localBounds.size.z;
            sum = sum + new Vector3((lo + hi) * 0.5f, panel.localBounds.center.y, panel.localBounds.center.z) * stripArea;
            area = area + stripArea;
        }

        /// <summary>
        /// Result of a ground probe under a collider; the wheel visual treats Weight above 0.05 as
        /// real contact.
        /// </summary>
        private readonly struct ProbeHitResult
        {
            public readonly bool Hit;
            public readonly float ClearanceMeters;
            public readonly float Weight;
            public readonly Vector3 Point;
            public readonly Vector3 Normal;
            public readonly Collider Collider;

            public ProbeHitResult(bool hit, float clearanceMeters, float weight, Vector3 point, Vector3 normal, Collider collider)
            {
                Hit = hit;
                ClearanceMeters = clearanceMeters;
                Weight = weight;
                Point = point;
                Normal = normal;
                Collider = collider;
            }
        }

        public readonly struct GroundDustContactSample
        {
            public readonly bool Touching;
            public readonly bool DustEligible;
            public readonly Vector3 Point;
            public readonly Vector3 Normal;
            public readonly float RollSpeedMps;
            public readonly float SlipSpeedMps;
            public readonly float ClosingSpeedMps;
            public readonly AviationMath.DustSurface Surface;

            /// <summary>
            /// Maps the bool onto a surface: true gives Full and false gives None. Routing through
            /// the other constructor keeps DustEligible consistent with Surface.
            /// </summary>
            public GroundDustContactSample(bool touching, bool dustEligible, Vector3 point, Vector3 normal, float rollSpeedMps, float slipSpeedMps, float closingSpeedMps)
                : this(touching, dustEligible ? AviationMath.DustSurface.Full : AviationMath.DustSurface.None, point, normal, rollSpeedMps, slipSpeedMps, closingSpeedMps)
            {
            }

            public GroundDustContactSample(bool touching, AviationMath.DustSurface surface, Vector3 point, Vector3 normal, float rollSpeedMps, float slipSpeedMps, float closingSpeedMps)
            {
                Touching = touching;
                Surface = surface;
                // DustEligible is derived from Surface, so either constructor leaves the two
                // fields in agreement.
                DustEligible = surface != AviationMath.DustSurface.None;
                Point = point;
                Normal = normal;
                RollSpeedMps = rollSpeedMps;
                SlipSpeedMps = slipSpeedMps;
                ClosingSpeedMps = closingSpeedMps;
            }
        }

        /// <summary>
        /// Per-emitter probe details for the diagnostic log; a NaN number or a null string means no
        /// data, and the accumulator then keeps its previous value.
        /// </summary>
        private readonly struct GroundDustDiagnosticInfo
        {
            public readonly float ClearanceMeters;
            public readonly string HitColliderName;
            public readonly string HitColliderTypeName;
            public readonly string SurfaceLabel;
            public readonly float WaterLevel;

            public GroundDustDiagnosticInfo(float clearanceMeters, string hitColliderName, string hitColliderTypeName, string surfaceLabel, float waterLevel)
            {
                ClearanceMeters = clearanceMeters;
                HitColliderName = hitColliderName;
                HitColliderTypeName = hitColliderTypeName;
                SurfaceLabel = surfaceLabel;
                WaterLevel = waterLevel;
            }
        }

        /// <summary>
        /// A class rather than a struct so that one shared instance can be updated in place and
        /// used as a dictionary key by reference.
        /// </summary>
        private sealed class ImpactEpisodeState
        {
            public int ActiveContactCount;
            public float ChargedNormalSpeedMps;
            public int LastActiveStep;
        }

        private readonly struct WaterSampleDetail
        {
            internal readonly string Label;
            internal readonly Vector3 Position;
            internal readonly float WaterLevel;
            internal readonly float Immersion01;
            internal readonly Vector3 BuoyancyForce;
            internal readonly float CapacityFraction;
            internal readonly bool IsGearContact;

            internal WaterSampleDetail(string label, Vector3 position, float waterLevel, float immersion01, Vector3 buoyancyForce, float capacityFraction, bool isGearContact)
            {
                Label = label;
                Position = position;
                WaterLevel = waterLevel;
                Immersion01 = immersion01;
                BuoyancyForce = buoyancyForce;
                CapacityFraction = capacityFraction;
                IsGearContact = isGearContact;
            }
        }

        private readonly struct WaterSamplePart
        {
            internal readonly string Label;
            internal readonly Vector3 CandidateALocal;
            internal readonly Vector3 CandidateBLocal;
            internal readonly float CapacityFraction;
            internal readonly bool IsGearContact;

            internal WaterSamplePart(string label, Vector3 candidateALocal, Vector3 candidateBLocal, float capacityFraction, bool isGearContact)
            {
                Label = label;
                CandidateALocal = candidateALocal;
                CandidateBLocal = candidateBLocal;
                CapacityFraction = capacityFraction;
                IsGearContact = isGearContact;
            }
        }

        /// <summary>
        /// default(PropWashSample) has Active false and is returned for every case where there is
        /// no wash.
        /// </summary>
        public readonly struct PropWashSample
        {
            public readonly bool Active;
            public readonly Vector3 Point;
            public readonly Vector3 Normal;
            public readonly float Strength01;
            public readonly float DistanceMeters;
            public readonly AviationMath.DustSurface Surface;
            public readonly PropWashLobe Lobe0;
            public readonly PropWashLobe Lobe1;

            public PropWashSample(bool active, Vector3 point, Vector3 normal, float strength01, float distanceMeters, AviationMath.DustSurface surface, PropWashLobe lobe0, PropWashLobe lobe1)
            {
                Active = active;
                Point = point;
                Normal = normal;
                Strength01 = strength01;
                DistanceMeters = distanceMeters;
                Surface = surface;
                Lobe0 = lobe0;
                Lobe1 = lobe1;
            }
        }

        /// <summary>
        /// default(PropWashLobe) has Valid false and marks a lobe that failed a check.
        /// </summary>
        public readonly struct PropWashLobe
        {
            public readonly bool Valid;
            public readonly Vector3 Point;
            public readonly Vector3 Normal;

            public PropWashLobe(bool valid, Vector3 point, Vector3 normal)
            {
                Valid = valid;
                Point = point;
                Normal = normal;
            }
        }

        private PropWashSample SamplePropWash()
        {
            // Returns no wash when the feature is off, the aircraft is destroyed or has no
            // rigidbody.
            if (!AviationConfig.PropWashEnabled || _destroyed || _rb == null)
            {
                return default(PropWashSample);
            }
            const float speedThreshold = 0.2f;
            const float propWashProbeMeters = 3f;
            const float propWashWorldCapMeters = 7f;
            // At 20% engine RPM or less there is no wash.
            if (_engineRpm01 <= speedThreshold)
            {
                return default(PropWashSample);
            }

            // The propeller is under water, so no wash.
            Vector3 propPoint = EngineAnchor.position;
            if (SampleWaterLevel(propPoint) > propPoint.y)
            {
                return default(PropWashSample);
            }

            // Casts 3 m straight down on all layers and ignores triggers. Hits come back in no
            // guaranteed order, so the loop keeps the nearest one that does not belong to this
            // aircraft.
            int count = Physics.RaycastNonAlloc(propPoint, Vector3.down, _propWashHits, propWashProbeMeters, ~0, QueryTriggerInteraction.Ignore);
            int idx = -1;
            float dist = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                RaycastHit candidate = _propWashHits[i];
                if (candidate.collider == null)
                {
                    continue;
                }
                if (candidate.collider.attachedRigidbody == _rb || candidate.collider.transform.IsChildOf(transform))
                {
                    continue;
                }
                if (candidate.distance < dist)
                {
                    dist = candidate.distance;
                    idx = i;
                }
            }
            if (idx < 0)
            {
                return default(PropWashSample);
            }

            RaycastHit hit = _propWashHits[idx];
            // A normal with y below 0.5 is more than 60 degrees from vertical, so walls and steep
            // slopes give no dust.
            if (hit.normal.y < 0.5f)
            {
                return default(PropWashSample);
            }
            // Water surface above the contact point: no dust on water.
            if (SampleWaterLevel(hit.point) > hit.point.y)
            {
                return default(PropWashSample);
            }

            // Negative forward projected onto the ground plane points rearward along the ground.
            // If it is parallel to the normal, the world horizontal plane is tried next; a nose
            // pointing straight up or down still leaves nothing and returns no wash.
            Vector3 projAhead = Vector3.ProjectOnPlane(-transform.forward, hit.normal);
            if (projAhead.sqrMagnitude < 0.0001f)
            {
                projAhead = Vector3.ProjectOnPlane(-transform.forward, Vector3.up);
            }
            if (projAhead.sqrMagnitude < 0.0001f)
            {
                return default(PropWashSample);
            }
            projAhead.Normalize();

            const float rearwardMeters = 1f;
            // hit was copied out of _propWashHits above, which matters because this call
            // overwrites that buffer. The first lobe sits 1 m rearward of the point under the
            // propeller.
            PropWashLobe lobe0 = ProbePropWashOrigin(hit.point, hit.normal, projAhead * rearwardMeters, out AviationMath.DustSurface lobe0Surface);
            if (!lobe0.Valid)
            {
                return default(PropWashSample);
            }
            if (lobe0Surface == AviationMath.DustSurface.None)
            {
                return default(PropWashSample);
            }

            // Distance is measured from the propeller to the lobe point, not to the first hit.
            // AviationMath scales it against the 7 m cap and applies the surface's falloff power.
            float distance = Vector3.Distance(propPoint, lobe0.Point);
            float power01 = AviationMath.PropWashStrength01(_engineRpm01, distance, propWashWorldCapMeters, AviationMath.PropWashProfile(lobe0Surface).FalloffPower);
            // A Faint surface halves the strength, e.g. a power of 0.8 becomes 0.4.
            float strength01 = power01 * (lobe0Surface == AviationMath.DustSurface.Faint ? 0.5f : 1f);
            if (strength01 <= 0f)
            {
                return default(PropWashSample);
            }

            float spread = AviationMath.PropWashProfile(lobe0Surface).SpreadMeters;
            // The second lobe is pushed a further spread metres rearward from the first. If its
            // surface differs it comes back invalid, while the sample stays Active. A zero spread
            // reuses lobe0 because a zero offset would always fail the length check in
            // ProbePropWashOrigin.
            PropWashLobe lobe1 = spread > 0f
                ? ValidatePropWashLobe(lobe0.Point, lobe0.Normal, lobe0Surface, Vector3.ProjectOnPlane(projAhead, lobe0.Normal).normalized * spread)
                : lobe0;
            return new PropWashSample(true, lobe0.Point, lobe0.Normal, strength01, distance, lobe0Surface, lobe0, lobe1);
        }

        private PropWashLobe ProbePropWashOrigin(Vector3 centrePoint, Vector3 centreNormal, Vector3 lateralOffset, out AviationMath.DustSurface surface)
        {
            surface = AviationMath.DustSurface.None;
            const float propWashProbeLiftMeters = 0.6f;
            const float propWashHullClearanceMeters = 0.5f;

            // Lifts the start 0.6 m off the surface along its normal so the sideways cast clears
            // small bumps.
            Vector3 origin = centrePoint + (centreNormal * propWashProbeLiftMeters);
            Vector3 lobe = origin + lateralOffset;
            Vector3 delta = lobe - origin;
            float length = delta.magnitude;
            // An offset shorter than 1 cm gives no direction to cast along and yields an invalid
            // lobe.
            if (length < 0.01f)
            {
                return default(PropWashLobe);
            }
            int count = Physics.RaycastNonAlloc(origin, delta / length, _propWashHits, length, ~0, QueryTriggerInteraction.Ignore);
            // Any foreign collider between the lifted start and the lobe point, such as a wall,
            // blocks the lobe entirely.
            for (int i = 0; i < count; i++)
            {
                RaycastHit candidate = _propWashHits[i];
                if (candidate.collider == null || candidate.collider.attachedRigidbody == _rb || candidate.collider.transform.IsChildOf(transform))
                {
                    continue;
                }
                return default(PropWashLobe);
            }

            // Casts back down along the surface normal for 0.6 + 0.5 = 1.1 m from the lifted lobe
            // point. Ground up to 0.5 m below the centre plane is therefore still found.
            count = Physics.RaycastNonAlloc(lobe, -centreNormal, _propWashHits, propWashProbeLiftMeters + propWashHullClearanceMeters, ~0, QueryTriggerInteraction.Ignore);
            int idx = -1;
            float dist = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                RaycastHit candidate = _propWashHits[i];
                if (candidate.collider == null || candidate.collider.attachedRigidbody == _rb || candidate.collider.transform.IsChildOf(transform))
                {
                    continue;
                }
                if (candidate.distance < dist)
                {
                    dist = candidate.distance;
                    idx = i;
                }
            }
            if (idx < 0)
            {
                return default(PropWashLobe);
            }
            RaycastHit hit = _propWashHits[idx];
            // Applies the same slope and water rejections as the first cast in SamplePropWash.
            if (hit.normal.y < 0.5f)
            {
                return default(PropWashLobe);
            }
            if (SampleWaterLevel(hit.point) > hit.point.y)
            {
                return default(PropWashLobe);
            }
            // Surface type decides validity: a None surface gives an invalid lobe even after a
            // good hit.
            surface = SampleDustSurface(hit.point, hit.collider, out _);
            return surface == AviationMath.DustSurface.None ? default(PropWashLobe) : new PropWashLobe(true, hit.point, hit.normal);
        }

        private PropWashLobe ValidatePropWashLobe(Vector3 centrePoint, Vector3 centreNormal, AviationMath.DustSurface centreSurface, Vector3 offset)
        {
            PropWashLobe lobe = ProbePropWashOrigin(centrePoint, centreNormal, offset, out AviationMath.DustSurface lobeSurface);
            // The lobe must also match the centre's surface type, so both lobes always show the
            // same kind of dust.
            return lobe.Valid && lobeSurface == centreSurface ? lobe : default(PropWashLobe);
        }

        private void UpdateGroundDustDiagnosticWindow(GroundDustContactSample[] samples, GroundDustDiagnosticInfo[] diagnostics, float dt)
        {
            const int maxWindows = 3;
            const float windowSeconds = 3f;
            // The aircraft counts as airborne only when none of the four contact samples is
            // touching.
            bool anyTouching = samples[0].Touching || samples[1].Touching || samples[2].Touching || samples[3].Touching;
            if (!_groundDustDiagnosticWindowActive)
            {
                // The first window opens at once. Later ones open only on a touchdown after at
                // least one second with no contact.
                bool shouldStart = _groundDustDiagnosticWindowsLogged == 0 || (anyTouching && _groundDustDiagnosticAirborneElapsed >= 1f);
                // The airborne timer resets on any contact and only advances while no window is
                // open.
                _groundDustDiagnosticAirborneElapsed = anyTouching ? 0f : _groundDustDiagnosticAirborneElapsed + dt;
                if (!shouldStart || _groundDustDiagnosticWindowsLogged >= maxWindows)
                {
                    return;
                }
                _groundDustDiagnosticWindowActive = true;
                _groundDustDiagnosticWindowElapsed = 0f;
                // Fresh accumulators start with +infinity as minimum and -infinity as maximum
                // clearance, so the first finite clearance sets both bounds.
                _groundDustDiagnosticAccumulators = new GroundDustDiagnosticAccumulator[4];
                for (int i = 0; i < 4; i++)
                {
                    _groundDustDiagnosticAccumulators[i].MinClearance = float.PositiveInfinity;
                    _groundDustDiagnosticAccumulators[i].MaxClearance = float.NegativeInfinity;
                }
            }

            _groundDustDiagnosticWindowElapsed += dt;
            string[] labels = GroundDustEmitterLabels;
            for (int i = 0; i < 4; i++)
            {
                ref GroundDustDiagnosticAccumulator acc = ref _groundDustDiagnosticAccumulators[i];
                GroundDustContactSample sample = samples[i];
                GroundDustDiagnosticInfo info = diagnostics[i];
                acc.SampleCount++;
                // NaN or infinite clearances, which mean no probe hit, leave the bounds unchanged.
                if (!float.IsNaN(info.ClearanceMeters) && !float.IsInfinity(info.ClearanceMeters))
                {
                    acc.MinClearance = Mathf.Min(acc.MinClearance, info.ClearanceMeters);
                    acc.MaxClearance = Mathf.Max(acc.MaxClearance, info.ClearanceMeters);
                }
                // A null field keeps the last value seen rather than erasing it.
                acc.LastHitColliderName = info.HitColliderName ?? acc.LastHitColliderName;
                acc.LastHitColliderTypeName = info.HitColliderTypeName ?? acc.LastHitColliderTypeName;
                acc.LastSurfaceLabel = info.SurfaceLabel ?? acc.LastSurfaceLabel;
                if (!float.IsNaN(info.WaterLevel))
                {
                    acc.LastWaterLevel = info.WaterLevel;
                }
                if (sample.Touching)
                {
                    bool firstTouch = !acc.AnyTouching;
                    acc.AnyTouching = true;
                    // Speed ranges cover only touching samples and are seeded by the first touch.
                    // Otherwise the zero-initialised minimum would hide real speeds.
                    acc.MinRollSpeed = firstTouch ? sample.RollSpeedMps : Mathf.Min(acc.MinRollSpeed, sample.RollSpeedMps);
                    acc.MaxRollSpeed = firstTouch ? sample.RollSpeedMps : Mathf.Max(acc.MaxRollSpeed, sample.RollSpeedMps);
                    acc.MinSlipSpeed = firstTouch ? sample.SlipSpeedMps : Mathf.Min(acc.MinSlipSpeed, sample.SlipSpeedMps);
                    acc.MaxSlipSpeed = firstTouch ? sample.SlipSpeedMps : Mathf.Max(acc.MaxSlipSpeed, sample.SlipSpeedMps);
                    if (sample.DustEligible)
                    {
                        acc.AnyEligible = true;
                    }
                }
                if (_groundContactPresentation.DebugEmitterHasActiveDust(labels[i]))
                {
                    acc.AnyEmittedDust = true;
                }
                int particleCount = _groundContactPresentation.DebugEmitterParticleCount(labels[i]);
                if (particleCount > acc.MaxParticleCountSeen)
                {
                    acc.MaxParticleCountSeen = particleCount;
                }
            }

            // The window closes once three seconds have built up, e.g. 150 steps at dt = 0.02 s.
            if (_groundDustDiagnosticWindowElapsed < windowSeconds)
            {
                return;
            }

            _groundDustDiagnosticWindowsLogged++;
            StringBuilder builder = new StringBuilder(string.Format("AVIATION_GROUND_DUST_DIAGNOSTIC window={0}/{1} durationS={2:F2} | ", _groundDustDiagnosticWindowsLogged, maxWindows, _groundDustDiagnosticWindowElapsed));
            for (int i = 0; i < 4; i++)
            {
                GroundDustDiagnosticAccumulator acc = _groundDustDiagnosticAccumulators[i];
                // A window with no finite clearance prints -1 for both bounds.
                bool hasClearance = !float.IsPositiveInfinity(acc.MinClearance);
                builder.Append(string.Format(
                    "{0}=[touching={1} clearanceM=[{2:F3},{3:F3}] hit={4}({5}) surface={6} waterLevel={7:F2} eligible={8} rollMps=[{9:F2},{10:F2}] slipMps=[{11:F2},{12:F2}] activeDust={13} maxParticleCount={14}] ",
                    new object[]
                    {
                        labels[i],
                        acc.AnyTouching,
                        hasClearance ? acc.MinClearance : -1f,
                        hasClearance ? acc.MaxClearance : -1f,
                        acc.LastHitColliderName ?? "none",
                        acc.LastHitColliderTypeName ?? "n/a",
                        acc.LastSurfaceLabel ?? "n/a",
                        acc.LastWaterLevel,
                        acc.AnyEligible,
                        acc.MinRollSpeed,
                        acc.MaxRollSpeed,
                        acc.MinSlipSpeed,
                        acc.MaxSlipSpeed,
                        acc.AnyEmittedDust,
                        acc.MaxParticleCountSeen
                    }));
            }
            Debug.Log(builder.ToString());
            // Resetting the airborne timer means the next window needs another full second without
            // contact followed by a touchdown.
            _groundDustDiagnosticWindowActive = false;
            _groundDustDiagnosticAirborneElapsed = 0f;
            _groundDustDiagnosticAccumulators = null;
        }

        /// <summary>
        /// Runs one ground-contact presentation update with a caller-chosen time step.
        /// </summary>
        public void DebugStepGroundContactPresentation(float dt)
        {
            UpdateGroundContactPresentation(dt);
        }

        private void UpdateControlSurfaceVisuals(float dt)
        {
            float targetPitch = Mathf.Clamp(_pitchCommand, -1f, 1f);
            float targetTurn = Mathf.Clamp(_turnInputRaw, -1f, 1f);
            // The array maximum is 25, so one step covers dt times the rate over a 25-degree full
            // deflection. For example, 100 deg/s at dt = 0.02 gives 0.08 of full travel per step.
            float easeStep = (dt * AviationConfig.ControlSurfaceEaseDegPerSecond) / Mathf.Max(new[] { 25f, 25f, 25f, 6f });
            _pitchVisual01 = AviationMath.EaseTowards(_pitchVisual01, targetPitch, easeStep);
            _turnVisual01 = AviationMath.EaseTowards(_turnVisual01, targetTurn, easeStep);
            _rudderVisual01 = AviationMath.EaseTowards(_rudderVisual01, _rudderInputRaw, easeStep);

            float elevDeg = AviationMath.ElevatorDeg(_pitchVisual01, 25f);
            // Both elevators share one angle about their local up axis.
            SetHinge(_elevatorL, Vector3.up, elevDeg);
            SetHinge(_elevatorR, Vector3.up, elevDeg);

            // The boolean flips the sign between sides; the upper and lower pairs get identical
            // angles.
            SetHinge(_aileronUpperL, Vector3.up, AviationMath.AileronDeg(_turnVisual01, 25f, true));
            SetHinge(_aileronUpperR, Vector3.up, AviationMath.AileronDeg(_turnVisual01, 25f, false));
            SetHinge(_aileronLowerL, Vector3.up, AviationMath.AileronDeg(_turnVisual01, 25f, true));
            SetHinge(_aileronLowerR, Vector3.up, AviationMath.AileronDeg(_turnVisual01, 25f, false));

            SetHinge(_rudderHinge, Vector3.forward, AviationMath.RudderDeg(_rudderVisual01, 25f));

            if (_stickPivot != null)
            {
                Quaternion rollRot = Quaternion.AngleAxis(AviationMath.StickRollDeg(_turnVisual01, 6f), Vector3.right);
                Quaternion pitchRot = Quaternion.AngleAxis(AviationMath.StickPitchDeg(_pitchVisual01, 6f), Vector3.up);
                // Composed onto the rest rotation, so zero input returns the stick to its base
                // pose; each axis moves at most 6 degrees.
                _stickPivot.localRotation = _stickPivotBaseLocalRotation * rollRot * pitchRot;
            }

            if (_propellerRoot != null)
            {
                UpdatePropellerVisual();
            }
        }

        private void UpdateWheelVisuals(float dt)
        {
            // Returns early only when both visuals are missing; each wheel is checked on its own
            // in UpdateOneWheelVisual.
            if (_wheelVisualL == null && _wheelVisualR == null)
            {
                return;
            }
            UpdateOneWheelVisual(_wheelRootL, _wheelVisualL, _wheelColliderL, _wheelRadiusL, dt, ref _wheelAngularSpeedRadL);
            UpdateOneWheelVisual(_wheelRootR, _wheelVisualR, _wheelColliderR, _wheelRadiusR, dt, ref _wheelAngularSpeedRadR);
        }

        // Rolls the wheel from its ground-relative speed while in contact; otherwise it spins down.
        private void UpdateOneWheelVisual(Transform wheelRoot, Transform wheelVisual, Collider wheelCollider, float radius, float dt, ref float angularSpeedRad)
        {
            if (wheelVisual == null || wheelRoot == null || wheelCollider == null || radius <= 0f)
            {
                return;
            }
            // Contact needs a probe hit with more than 0.05 weight, so a barely touching wheel
            // behaves as airborne.
            ProbeHitResult contact = ProbeGroundContact(wheelCollider);
            if (contact.Hit && contact.Weight > 0.05f)
            {
                // The rolling direction is the aircraft's forward projected onto the contact
                // surface, with plain forward as a fallback when the projection degenerates.
                Vector3 rollDir = Vector3.ProjectOnPlane(transform.forward, contact.Normal).normalized;
                if (rollDir.sqrMagnitude < 0.0001f)
                {
                    rollDir = transform.forward;
                }
                Vector3 wheelVelocity = _rb.GetPointVelocity(wheelRoot.position);
                Rigidbody groundBody = contact.Collider != null ? contact.Collider.attachedRigidbody : null;
                // The ground body's point velocity is subtracted, so a wheel resting on a moving
                // rigidbody rolls relative to it.
                Vector3 groundVelocity = groundBody != null ? groundBody.GetPointVelocity(contact.Point) : Vector3.zero;
                float rollSpeed = Vector3.Dot(wheelVelocity - groundVelocity, rollDir);
                // Angular speed is v / r, e.g. 5 m/s on a 0.25 m wheel gives 20 rad/s.
                angularSpeedRad = rollSpeed / radius;
            }
            else
            {
                // Spins down at a constant rate; MoveTowards stops exactly at zero without
                // reversing.
                angularSpeedRad = Mathf.MoveTowards(angularSpeedRad, 0f, AirborneWheelSpinDownRadPerSecondSquared * dt);
            }
            // Converts radians per second to degrees for this frame and turns about the wheel's
            // local forward axis.
            wheelVisual.Rotate(Vector3.forward, angularSpeedRad * Mathf.Rad2Deg * dt, Space.Self);
        }

        private static void SetHinge(Transform hinge, Vector3 localAxis, float deg)
        {
            if (hinge == null)
            {
                return;
            }
            // Overwrites the whole local rotation, so a hinge's rest pose is the identity in its
            // parent's space.
            hinge.localRotation = Quaternion.AngleAxis(deg, localAxis);
        }

        private void OnGUI()
        {
            // Draws nothing unless the local player is piloting this aircraft.
            if (!IsPilotedByLocalPlayer())
            {
                return;
            }
            // Pilot-only flight readouts: exit-hold progress, optional throttle readout, and stall warning.
            GUIStyle style = new GUIStyle(GUI.skin.label) { fontSize = 16, normal = { textColor = Color.white } };
            // The near-stall warning fires at 87.5% of the stall angle, e.g. 14 degrees when the
            // stall angle is 16.
            const float OnGuiStallWarnRatio = 0.875f;

            string hudText = AviationConfig.ShowPilotDiagnostics ? string.Format("Throttle {0:F0}%", Throttle01 * 100f) : string.Empty;
            if (_dismountHeld && DismountHoldProgress01 > 0f)
            {
                // Shows the bound key name, and falls back to fixed text when no input manager
                // exists or the binding string is empty.
                string dismountKey = ZInput.instance != null ? ZInput.instance.GetBoundKeyString(AviationInput.Name("Dismount"), true) : null;
                if (string.IsNullOrEmpty(dismountKey))
                {
                    dismountKey = "Aircraft exit";
                }
                hudText += string.Format("    Hold [{0}] to exit: {1:F0}%", dismountKey, DismountHoldProgress01 * 100f);
            }
            // Stall warnings need diagnostics on, under 10% ground contact and more than 2 m/s
            // airspeed, so a parked or taxiing aircraft stays quiet.
            if (AviationConfig.ShowPilotDiagnostics && LastGroundContactFraction < 0.1f && LastAirspeedMps > 2f)
            {
                if (Mathf.Abs(LastAngleOfAttackDeg) >= AviationConfig.StallAngleDeg)
                {
                    hudText += "    STALL - ease pitch toward level flight";
                }
                else if (Mathf.Abs(LastAngleOfAttackDeg) >= AviationConfig.StallAngleDeg * OnGuiStallWarnRatio)
                {
                    hudText += "    Near stall - ease pitch input";
                }
            }
            // A single line pinned 50 px above the bottom-left of the screen, 900 px wide.
            GUI.Label(new Rect(20f, Screen.height - 50f, 900f, 30f), hudText, style);
        }
    }
}
