using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// One rotor disc as a set of sweeping boxes: the contact surface of the
    /// propeller. Each blade is modelled as its own oriented box, taken from
    /// that blade's mesh bounds (or its sweep gauge) and described in a
    /// radial / tangential / axial frame about the spin axis. Every step the
    /// boxes are swept over the turned arc in slices, and each slice is one
    /// overlap query per blade.
    /// </summary>
    internal sealed class AviationRotorContact
    {
        /// <summary>Hard cap of one slice (degrees). It keeps a hard frame drop
        /// from sweeping the whole arc
        /// in one leap.</summary>
        internal const float MaxSliceDeg = 20f;

        /// <summary>Belt and braces: worst slice count per step, however many
        /// the arc needs.</summary>
        internal const int MaxQueriesPerStep = 24;

        /// <summary>Extra half-extent along the spin axis (metres).</summary>
        internal const float AxialMargin = 0.04f;

        /// <summary>Extra half-extent along the blade (metres).</summary>
        internal const float RadialMargin = 0.02f;

        /// <summary>Extra half-extent across the blade chord (metres).</summary>
        internal const float TangentialMargin = 0.02f;

        /// <summary>Buffer capacity of one overlap query.
        /// </summary>
        private const int BufferSize = 48;
        /// <summary>
        /// One buffer shared by every instance and every query. Each query's hits are copied into
        /// `results` before the next query overwrites it. A box touching more than 48 colliders
        /// reports only the first 48.
        /// </summary>
        private static readonly Collider[] s_buffer = new Collider[BufferSize];

        /// <summary>
        /// Gauge names are sorted ordinally, so "…_10" sorts before "…_2". Blade 0, the reference
        /// for every OffsetDeg, is the first name in that order.
        /// </summary>
        internal const string SweepGaugePrefix = "PropellerSweep_Blade_";

        /// <summary>Centre travel per step (metres) above which the step is
        /// treated as a discontinuity.</summary>
        internal const float MaxContinuousTranslation = 5f;

        /// <summary>Parent turn per step (degrees) above which the step is
        /// treated as a discontinuity.</summary>
        internal const float MaxContinuousRotationDeg = 60f;

        internal int BladeCount => _blades.Length;

        internal float OuterRadius { get; private set; }

        internal float InnerRadius { get; private set; }

        internal string Description { get; private set; }

        /// <summary>Widest arc one blade has to cover before the next blade
        /// takes its place (degrees).</summary>
        internal float MaxBladeSweepDeg
        {
            // Math.Max keeps this from dividing by zero. With three blades each covers 120
            // degrees.
            get { return 360f / Math.Max(1, _blades.Length); }
        }

        /// <summary>
        /// The transforms and local bounds each blade box is built from. The
        /// sweep gauges under the propeller win when present (unit bounds in
        /// their own frame); otherwise every rendered blade mesh is used.
        /// </summary>
        internal static System.Collections.Generic.List
            <System.Collections.Generic.KeyValuePair<Transform, Bounds>>
            BladeBoundsSources(Transform propellerRoot, out bool fromGauges)
        {
            var sources =
                new System.Collections.Generic.List<
                    System.Collections.Generic.KeyValuePair<Transform,
                    Bounds>>();
            fromGauges = false;
            if (propellerRoot == null)
            {
                return sources;
            }

            // The prop's own measured gauges win when present.
            var gauges = propellerRoot.GetComponentsInChildren<Transform>(true)
                .Where(t => t != propellerRoot && t.name.StartsWith(
                    SweepGaugePrefix, StringComparison.Ordinal))
                .OrderBy(t => t.name, StringComparer.Ordinal)
                .ToArray();
            // Even a single gauge replaces all mesh sources. Gauges and meshes are never mixed.
            if (gauges.Length > 0)
            {
                fromGauges = true;
                for (int i = 0; i < gauges.Length; i++) {
                    // A unit box at the origin puts the corners at ±0.5 in the gauge's own frame,
                    // so the gauge transform's position, rotation and scale alone define the blade
                    // box.
                    Bounds unitBounds = new Bounds(Vector3.zero, Vector3.one);
                    sources.Add(
                        new System.Collections.Generic.KeyValuePair<
                            Transform, Bounds>(gauges[i], unitBounds));
                }
                return sources;
            }

            // No gauges: one source per rendered blade mesh. Bounds stay in
            // each blade's own local frame.
            var meshes = propellerRoot.GetComponentsInChildren<MeshFilter>(true)
                .Where(m => m != null && m.sharedMesh != null &&
                       m.name.StartsWith("Propeller_Blade_", StringComparison.Ordinal))
                .OrderBy(m => m.name, StringComparer.Ordinal)
                .ToArray();
            foreach (MeshFilter mf in meshes)
            {
                sources.Add(
                    new System.Collections.Generic.KeyValuePair<
                        Transform, Bounds>(mf.transform, mf.sharedMesh.bounds));
            }
            return sources;
        }

        internal UnityEngine.Quaternion BaseLocalRotation
        {
            get
            {
                return _baseLocalRotation;
            }
        }

        /// <summary>Boxes actually queried on the LAST step (OverlapBoxNonAlloc
        /// calls). Zero before the first query and on a step without a
        /// root.</summary>
        internal int DebugLastQueries { get; private set; }

        private readonly Transform _root;
        private readonly Quaternion _baseLocalRotation;
        private readonly Blade[] _blades;

        private AviationRotorContact(
            Transform root,
            Blade[] blades,
            Quaternion baseLocalRotation,
            string description)
        {
            _root = root;
            _blades = blades;
            _baseLocalRotation = baseLocalRotation;
            Description = description;
            // Min and Max throw on an empty array. TryCreate only constructs with at least one
            // blade.
            InnerRadius = blades.Min(b => b.RMin);
            OuterRadius = blades.Max(b => b.RMax);
        }

        internal static AviationRotorContact TryCreate(
            Transform propellerRoot,
            Quaternion baseLocalRotation,
            out string failure)
        {
            failure = null;
            if (propellerRoot == null)
            {
                failure = "no Propeller_Assembly_Root";
                return null;
            }

            bool fromGauges;
            var sources = BladeBoundsSources(propellerRoot, out fromGauges);
            if (sources.Count == 0)
            {
                failure = "no Propeller_Blade_* meshes";
                return null;
            }

            var blades = new System.Collections.Generic.List<Blade>();
            foreach (var source in sources)
            {
                Bounds bounds = source.Value;
                // The eight bounds corners, in the propeller root's frame.
                var corners = new System.Collections.Generic.List<Vector3>(8);
                foreach (float sx in new float[] { -1f, 1f })
                {
                    foreach (float sy in new float[] { -1f, 1f })
                    {
                        foreach (float sz in new float[] { -1f, 1f })
                        {
                            // Each corner goes blade-local to world to root-local, so the blade's
                            // own transform and any transforms between it and the root are baked
                            // into the box.
                            corners.Add(propellerRoot.InverseTransformPoint(
                                source.Key.TransformPoint(bounds.center +
                                    Vector3.Scale(bounds.extents,
                                        new Vector3(sx, sy, sz)))));
                        }
                    }
                }
                Vector3 centroid = corners.Aggregate(
                    Vector3.zero, (sum, c) => sum + c) / corners.Count;

                // The spin axis is local x; the blade points along the
                // centroid's offset from it.
                Vector3 offAxis = new Vector3(0f, centroid.y, centroid.z);
                // A centroid within 0.05 m of the spin axis gives no usable radial direction, so
                // that source is skipped.
                if (offAxis.magnitude < 0.05f)
                {
                    continue;
                }
                Vector3 radial = offAxis.normalized;
                // Radial is perpendicular to x, so axis, radial and tangent form an orthonormal
                // frame with tangent = axis × radial.
                Vector3 tangent = Vector3.Cross(Vector3.right, radial).normalized;
                // The Min fields start at MaxValue and the Max fields at MinValue, so the first
                // corner sets both ends of each range.
                var blade = new Blade
                {
                    Radial = radial,
                    Tangent = tangent,
                    RMin = float.MaxValue,
                    RMax = float.MinValue,
                    TMin = float.MaxValue,
                    TMax = float.MinValue,
                    AMin = float.MaxValue,
                    AMax = float.MinValue
                };
                foreach (Vector3 corner in corners)
                {
                    float r = Vector3.Dot(corner, radial);
                    float t = Vector3.Dot(corner, tangent);
                    float a = corner.x;
                    blade.RMin = Mathf.Min(blade.RMin, r);
                    blade.RMax = Mathf.Max(blade.RMax, r);
                    blade.TMin = Mathf.Min(blade.TMin, t);
                    blade.TMax = Mathf.Max(blade.TMax, t);
                    blade.AMin = Mathf.Min(blade.AMin, a);
                    blade.AMax = Mathf.Max(blade.AMax, a);
                }
                // A blade shorter than 0.1 m along its radius is dropped as degenerate.
                if (blade.RMax - blade.RMin < 0.1f)
                {
                    continue;
                }
                // The first kept blade keeps OffsetDeg 0. Later blades store their signed angle
                // from it about +x.
                if (blades.Count > 0)
                {
                    blade.OffsetDeg = Vector3.SignedAngle(
                        blades[0].Radial, radial, Vector3.right);
                }
                blades.Add(blade);
            }

            if (blades.Count == 0)
            {
                failure = "blade meshes are degenerate";
                return null;
            }

            string description = string.Join("; ", blades.Select(
                (b, i) => string.Format(
                    "blade{0}: r {1:F2}-{2:F2} m, chord {3:F2} m, " +
                    "thick {4:F2} m, at {5:F0} deg",
                    i, b.RMin, b.RMax, b.TMax - b.TMin, b.AMax - b.AMin,
                    b.OffsetDeg)));
            return new AviationRotorContact(
                propellerRoot, blades.ToArray(), baseLocalRotation, description);
        }

        /// <summary>Box queries for a sweep of `sweepDeg` (signed) from
        /// `startDeg`: every blade box is posed at each slice of the arc and
        /// widened by the slice's arc, the parent's turn and the centre's
        /// travel during that slice.
        ///
        /// Caller contract: `prevOrigin` is the rotor centre before this
        /// step, `prevParentRotation` the parent's rotation before it.
        /// Centre travel above MaxContinuousTranslation or a parent turn
        /// above MaxContinuousRotationDeg make the step a discontinuity, so
        /// it is treated as an arrival (no inferred travel). An unset
        /// `prevParentRotation` means no parent turn.
        /// </summary>
        internal int Query(double startDeg, double sweepDeg, Vector3 prevOrigin,
            int layerMask,
            System.Collections.Generic.List<Collider> results,
            Quaternion? prevParentRotation = null)
        {
            results.Clear();
            DebugLastQueries = 0;
            if (_root == null)
            {
                return 0;
            }

            Vector3 currentOrigin = _root.position;
            Quaternion currentParentRotation = _root.parent != null
                ? _root.parent.rotation : Quaternion.identity;
            // With no previous rotation given, previous equals current, so the parent turn is
            // zero.
            Quaternion previousParentRotation = prevParentRotation ?? currentParentRotation;
            Vector3 centreDelta = currentOrigin - prevOrigin;
            float rawRotationDeg = Quaternion.Angle(
                previousParentRotation,
                currentParentRotation);
            // A squared norm under 0.5 catches an unset or zero quaternion passed in as the
            // previous rotation. Angle on such a value cannot be trusted.
            bool discontinuous =
                !IsFinite(centreDelta)
                || !IsFinite(prevOrigin)
                || float.IsNaN(rawRotationDeg)
                || float.IsInfinity(rawRotationDeg)
                || (previousParentRotation.x * previousParentRotation.x +
                    previousParentRotation.y * previousParentRotation.y +
                    previousParentRotation.z * previousParentRotation.z +
                    previousParentRotation.w * previousParentRotation.w) < 0.5f
                || centreDelta.sqrMagnitude > MaxContinuousTranslation *
                    MaxContinuousTranslation
                || rawRotationDeg > MaxContinuousRotationDeg;
            // A discontinuity is treated as arriving at the current pose: no centre travel and no
            // parent turn widen the boxes.
            if (discontinuous)
            {
                prevOrigin = currentOrigin;
                previousParentRotation = currentParentRotation;
                centreDelta = Vector3.zero;
                rawRotationDeg = 0f;
            }
            // Radians, so OuterRadius times this angle is an arc length in metres.
            float totalParentAngleRad =
                Mathf.Deg2Rad * rawRotationDeg;

            // Split the arc into slices of at most MaxSliceDeg, capped by
            // MaxQueriesPerStep.
            int count;
            float remainder;
            AviationMath.PropellerSweepPlan(
                sweepDeg, _blades.Length, MaxSliceDeg, MaxQueriesPerStep,
                out count, out remainder);

            double direction = sweepDeg < 0 ? -1.0 : 1.0;
            // sliceArc is zero when the plan gives no slices or no covered arc. Then every slice
            // sits at startDeg with no arc widening.
            float sliceArc = count > 0 && remainder > 0f
                ? remainder / count : 0f;
            // The plan covered less than the requested sweep (more than 0.01 degree short). Slices
            // then no longer map to points in time, so each takes the whole step (0..1) for travel
            // and parent turn.
            bool sweepCapped = remainder > 0f &&
                Math.Abs(sweepDeg) > remainder + 1e-2;

            var hits = new System.Collections.Generic.HashSet<Collider>();
            for (int bladeIndex = 0; bladeIndex < _blades.Length; bladeIndex++)
            {
                Blade blade = _blades[bladeIndex];
                for (int i = 0; i < count; i++)
                {
                    // Each slice is posed at its middle. Example: remainder 40, count 2 gives
                    // sliceArc 20, with slices centred 10 and 30 degrees from startDeg in the
                    // sweep direction.
                    double sliceMidDeg = startDeg +
                        direction * (sliceArc * (i + 0.5));
                    if (sliceArc <= 0f)
                    {
                        sliceMidDeg = startDeg;
                    }

                    // Where in the step this slice is: its origin and its
                    // parent orientation along the step.
                    float fracLow = 0f, fracHigh = 1f;
                    if (!sweepCapped && count > 1)
                    {
                        // Example: count 4, i 1 gives fractions 0.25 to 0.5, mid 0.375, width
                        // 0.25.
                        fracLow = (float)i / count;
                        fracHigh = (float)(i + 1) / count;
                    }
                    float mid = 0.5f * (fracLow + fracHigh);
                    float fracWidth = fracHigh - fracLow;

                    Vector3 sliceOrigin = prevOrigin + centreDelta * mid;
                    Quaternion sliceParent = Quaternion.Slerp(
                        previousParentRotation, currentParentRotation, mid);
                    // Order matters: parent turn, then the rotor's base rotation, then the spin
                    // about local x.
                    Quaternion sliceRotation = sliceParent * _baseLocalRotation *
                        Quaternion.AngleAxis((float)(sliceMidDeg % 360.0), Vector3.right);
                    Vector3 worldAxis = sliceRotation * Vector3.right;
                    Vector3 worldRadial = sliceRotation * blade.Radial;
                    Vector3 worldTangent = sliceRotation * blade.Tangent;
                    // Half the chord swept at the tip over one slice, because the box sits at the
                    // slice middle. Example: R 1.5 m, slice 20 degrees gives 1.5 × sin 10° ≈ 0.26
                    // m. The 90 cap limits the half-angle to 45 degrees.
                    float arcDisplacement = sliceArc > 0f
                        ? OuterRadius * Mathf.Sin(
                            Mathf.Deg2Rad * Mathf.Min(sliceArc, 90f) * 0.5f)
                        : 0f;
                    // Tip arc length of the parent turn within this slice, halved for a centred
                    // box. Example: R 1.5, turn 10° (0.175 rad), width 0.25 gives ≈ 0.033 m on
                    // every axis.
                    float parentTurnDisplacement =
                        OuterRadius * totalParentAngleRad * fracWidth * 0.5f;
                    // Component order is x tangential, y axial, z radial. It must match
                    // LookRotation(radial, axis), whose right vector is axis × radial, the
                    // tangent.
                    Vector3 halfExtents = new Vector3(
                        (blade.TMax - blade.TMin) * 0.5f + TangentialMargin +
                            arcDisplacement + parentTurnDisplacement +
                            Mathf.Abs(Vector3.Dot(centreDelta,
                                worldTangent)) * fracWidth * 0.5f,
                        (blade.AMax - blade.AMin) * 0.5f + AxialMargin +
                            parentTurnDisplacement +
                            Mathf.Abs(Vector3.Dot(centreDelta,
                                worldAxis)) * fracWidth * 0.5f,
                        (blade.RMax - blade.RMin) * 0.5f + RadialMargin +
                            parentTurnDisplacement +
                            Mathf.Abs(Vector3.Dot(centreDelta,
                                worldRadial)) * fracWidth * 0.5f);
                    // Box centre: the middle of the blade's R, T and A ranges, turned into the
                    // slice pose and placed at the slice origin.
                    Vector3 boxCentre = sliceOrigin + sliceRotation *
                        (Vector3.right * ((blade.AMin + blade.AMax) * 0.5f) +
                         blade.Radial * ((blade.RMin + blade.RMax) * 0.5f) +
                         blade.Tangent * ((blade.TMin + blade.TMax) * 0.5f));
                    Quaternion boxOrientation = Quaternion.LookRotation(
                        worldRadial, worldAxis);
                    // Trigger colliders are never reported.
                    int found = Physics.OverlapBoxNonAlloc(
                        boxCentre,
                        halfExtents,
                        s_buffer,
                        boxOrientation,
                        layerMask,
                        QueryTriggerInteraction.Ignore);
                    DebugLastQueries++;
                    for (int k = 0; k < found; k++)
                    {
                        Collider collider = s_buffer[k];
                        // A collider hit by several slices or blades is listed once, in first-hit
                        // order.
                        if (collider != null && hits.Add(collider))
                        {
                            results.Add(collider);
                        }
                    }
                }
            }
            return results.Count;
        }

        private static bool IsFinite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) &&
                !float.IsNaN(v.z) && !float.IsInfinity(v.x) &&
                !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        /// <summary>Decomposes `worldPoint` against the CURRENT spin axis
        /// (tests and diagnostics):
        /// radial distance from the axis through the rotor centre, and
        /// signed distance along it.</summary>
        internal void AxisFrame(Vector3 worldPoint, out float radial,
            out float axial)
        {
            Quaternion parentRotation = _root.parent != null
                ? _root.parent.rotation : Quaternion.identity;
            // The current pose only, without the spin angle or any interpolation within a step.
            Vector3 axis = parentRotation * _baseLocalRotation * Vector3.right;
            Vector3 relative = worldPoint - _root.position;
            axial = Vector3.Dot(relative, axis);
            // Subtracting the axial component leaves the perpendicular offset from the axis.
            radial = (relative - axis * axial).magnitude;
        }

        /// <summary>One blade box in the propeller root's frame: its radial
        /// and tangential directions and its extents along radial (R),
        /// tangential (T) and axial (A) directions.</summary>
        private struct Blade
        {
            public Vector3 Radial;
            public Vector3 Tangent;
            public float RMin;
            public float RMax;
            public float TMin;
            public float TMax;
            public float AMin;
            public float AMax;
            public float OffsetDeg;
        }
    }
}
