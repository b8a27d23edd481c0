using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAviation;

/// <summary>
/// Continuous broad-phase contact for one rotor group. Blade extents come from the actual
/// blade meshes of the rotor, and each query sweeps every blade through the requested rotor
/// angle in bounded slices, each widened by the aircraft's own movement over that slice.
///
/// What is measured, per blade (all in the rotor root's local frame, X = rotor axis):
///   - radial band [rMin,rMax]   -> distance from the hub along the blade
///   - chord        [tMin,tMax]  -> the cross-section in the plane of rotation
///   - thickness    [aMin,aMax]  -> along the shaft
/// Each slice box is oriented along its blade, so no slice straddles two blades.
/// </summary>
internal sealed class AviationRotorContact
{
    /// <summary>Largest rotor angle a single slice is planned for.</summary>
    internal const float MaxSliceDeg = 20f;
    /// <summary>Upper bound on slices per blade in one query.</summary>
    internal const int MaxQueriesPerStep = 24;
    /// <summary>
    /// Padding added to each half-extent of a slice box, in metres along the rotor axis, the radial
    /// direction and the tangent.
    /// </summary>
    internal const float AxialMargin = 0.04f;
    internal const float RadialMargin = 0.02f;
    internal const float TangentialMargin = 0.02f;

    /// <summary>
    /// This buffer is shared by all instances, so queries must not run at the same time.
    /// </summary>
    private static readonly Collider[] s_buffer = new Collider[48];
    private const int BufferSize = 48;

    private readonly Transform _root;
    private readonly Quaternion _baseLocalRotation;
    private readonly Blade[] _blades;

    /// <summary>One measured blade. All values are in the rotor's local frame:
    /// X = rotor axis, Y/Z = the plane of rotation.</summary>
    private struct Blade
    {
        public Vector3 Radial;       // unit, plane of rotation: the blade's outward direction
        public Vector3 Tangent;      // unit, plane of rotation: perpendicular to Radial
        public float RMin;           // radial reach of the blade box, hub centre = 0
        public float RMax;
        public float TMin;           // chord extent across the rotation plane
        public float TMax;
        public float AMin;           // thickness along the rotor axis
        public float AMax;
        public float OffsetDeg;      // azimuth offset from the first blade found
    }

    // ------------------------------------------------------------------
    internal int BladeCount => _blades.Length;
    internal float OuterRadius { get; private set; }      // largest measured blade reach
    internal float InnerRadius { get; private set; }

    /// <summary>Measured blade report, for the owners' diagnostic logs.</summary>
    internal string Description { get; private set; }
    /// <summary>The transform's local rotation at the instant the tracker was built.</summary>
    internal Quaternion BaseLocalRotation => _baseLocalRotation;
    /// <summary>How many query boxes the last Query ran.</summary>
    internal int DebugLastQueries { get; private set; }
    /// <summary>Rotor angle per blade when the blades are spread evenly.</summary>
    internal float MaxBladeSweepDeg => 360f / Math.Max(1, _blades.Length);

    private AviationRotorContact(Transform root, Blade[] blades, Quaternion baseLocalRotation, string description)
    {
        _root = root;
        _blades = blades;
        _baseLocalRotation = baseLocalRotation;
        Description = description;
        InnerRadius = blades.Min(b => b.RMin);
        OuterRadius = blades.Max(b => b.RMax);
    }

    // ------------------------------------------------------------------
    /// <summary>
    /// Measure the rotor under <paramref name="propellerRoot"/>.
    ///
    /// Blades are found by mesh name (Propeller_Blade_*), ordered, and their bounds are
    /// converted into the root's coordinate frame so the measurement is independent of any
    /// intermediate parent.
    ///
    /// Fails closed (returns null + a reason) on a rotor it cannot make sense of.
    /// </summary>
    internal static AviationRotorContact TryCreate(Transform propellerRoot, Quaternion baseLocalRotation, out string failure)
    {
        failure = null;
        if (propellerRoot == null)
        {
            failure = "no Propeller_Assembly_Root";
            return null;
        }

        // Ordinal name order keeps the blade order stable, which matters because blade 0 is the
        // reference for every OffsetDeg.
        MeshFilter[] blades = propellerRoot
            .GetComponentsInChildren<MeshFilter>(true)
            .Where(m => m != null && m.sharedMesh != null &&
                        m.name.StartsWith("Propeller_Blade_", StringComparison.Ordinal))
            .OrderBy(m => m.name, StringComparer.Ordinal)
            .ToArray();

        if (blades.Length == 0)
        {
            failure = "no Propeller_Blade_* meshes";
            return null;
        }

        var blade = new List<Blade>();
        foreach (MeshFilter mf in blades)
        {
            // Corners of the mesh bounds -> the rotor root's own frame.
            Bounds lb = mf.sharedMesh.bounds;
            // Each corner is taken into world space and back into the root's frame, so any scale
            // or rotation on intermediate parents is folded in.
            var corners = new List<Vector3>(8);
            for (int x = -1; x <= 1; x += 2)
            for (int y = -1; y <= 1; y += 2)
            for (int z = -1; z <= 1; z += 2)
                corners.Add(propellerRoot.InverseTransformPoint(
                    mf.transform.TransformPoint(lb.center + Vector3.Scale(lb.extents, new Vector3(x, y, z)))));

            Vector3 c = corners.Aggregate(Vector3.zero, (a, v) => a + v) / corners.Count;
            // The rotor axis is local +X, so the plane of rotation is y-z: the blade's
            // direction is its centre projected onto that plane.
            Vector3 inPlane = new Vector3(0f, c.y, c.z);
            // A centre under 5 cm from the axis has no usable outward direction, so normalising it
            // would be unstable.
            if (inPlane.magnitude < 0.05f)
            {
                // A box centred on the axis (a hub, not a blade).
                continue;
            }
            Vector3 radial = inPlane.normalized;
            // The axis crossed with a unit vector perpendicular to it is already unit length;
            // normalizing only guards rounding.
            Vector3 cross = Vector3.Cross(Vector3.right, radial);
            Vector3 tangent = cross.normalized;

            var b = new Blade
            {
                Radial = radial,
                Tangent = tangent,
                RMin = float.MaxValue, RMax = float.MinValue,
                TMin = float.MaxValue, TMax = float.MinValue,
                AMin = float.MaxValue, AMax = float.MinValue
            };
            foreach (Vector3 v in corners)
            {
                float r = Vector3.Dot(v, radial);
                float t = Vector3.Dot(v, tangent);
                float a = v.x;
                b.RMin = Mathf.Min(b.RMin, r); b.RMax = Mathf.Max(b.RMax, r);
                b.TMin = Mathf.Min(b.TMin, t); b.TMax = Mathf.Max(b.TMax, t);
                b.AMin = Mathf.Min(b.AMin, a); b.AMax = Mathf.Max(b.AMax, a);
            }
            // A box shorter than 10 cm along its own radial direction is skipped as not being a
            // blade.
            if (b.RMax - b.RMin < 0.1f)
            {
                continue; // no radial length - not a blade
            }
            if (blade.Count > 0)
            {
                // Signed about +X, so the value lies in -180..180 degrees relative to the first
                // kept blade; the first blade stays at 0.
                b.OffsetDeg = Vector3.SignedAngle(blade[0].Radial, radial, Vector3.right);
            }
            blade.Add(b);
        }

        if (blade.Count == 0)
        {
            failure = "blade meshes are degenerate";
            return null;
        }

        string report = string.Join("; ", blade.Select((b, i) =>
            $"blade{i}: r {b.RMin:F2}-{b.RMax:F2} m, chord {b.TMax - b.TMin:F2} m, thick {b.AMax - b.AMin:F2} m, at {b.OffsetDeg:F0} deg"));
        return new AviationRotorContact(propellerRoot, blade.ToArray(), baseLocalRotation, report);
    }

    // ============================================================================================
    // QUERY
    // ============================================================================================
    /// <summary>A larger move over one step is treated as a jump and not swept.</summary>
    internal const float MaxContinuousTranslation = 5f;
    /// <summary>A larger turn of the parent over one step is treated as a jump and not swept.</summary>
    internal const float MaxContinuousRotationDeg = 60f;

    /// <summary>
    /// Sweep the rotor from <paramref name="startDeg"/> by <paramref name="sweepDeg"/>
    /// (negative sweeps turn the other way) and collect every distinct collider any blade
    /// slice overlaps. The slices also cover the aircraft's own displacement and turn since
    /// <paramref name="prevOrigin"/> / <paramref name="prevParentRotation"/>.
    /// </summary>
    internal int Query(double startDeg, double sweepDeg, Vector3 prevOrigin, int layerMask, List<Collider> results,
                       Quaternion? prevParentRotation = default)
    {
        // The results list is cleared even when the method returns early, so a caller never sees
        // stale colliders.
        results.Clear();
        DebugLastQueries = 0;
        if (_root == null)
        {
            return 0;
        }

        Vector3 origin = _root.position;
        // Only the parent's rotation is used; the rotor's own spin comes from the angle arguments
        // on top of the rotation captured when the tracker was built.
        Quaternion parentRot = _root.parent != null ? _root.parent.rotation : Quaternion.identity;

        // The aircraft's own displacement over the sweep: the swept volume the overlap test
        // must also cover.
        Quaternion prevRot = prevParentRotation ?? parentRot;
        Vector3 totalDisplacement = origin - prevOrigin;
        float totalRotationDeg = Quaternion.Angle(prevRot, parentRot);
        bool nonFiniteMovement = !IsFinite(totalDisplacement) || !IsFinite(prevOrigin) ||
                                 float.IsNaN(totalRotationDeg) || float.IsInfinity(totalRotationDeg);
        // A quaternion of squared length under 0.5 is treated as unusable, e.g. a default all-zero
        // value, so that Slerp and Angle are not fed a non-rotation.
        bool degenerateRotation = (prevRot.x * prevRot.x + prevRot.y * prevRot.y +
                                   prevRot.z * prevRot.z + prevRot.w * prevRot.w) < 0.5f;
        // Dropped, not clamped: a sweep that does not match the real movement would box the
        // wrong region of space.
        if (nonFiniteMovement || degenerateRotation ||
            totalDisplacement.sqrMagnitude > MaxContinuousTranslation * MaxContinuousTranslation ||
            totalRotationDeg > MaxContinuousRotationDeg)
        {
            // On a jump the sweep collapses to the current pose, so every slice below is boxed at
            // the current origin and rotation with no movement widening.
            prevOrigin = origin;
            prevRot = parentRot;
            totalDisplacement = Vector3.zero;
            totalRotationDeg = 0f;
        }

        int sliceCount;
        float effectiveSweepDeg;
        AviationMath.PropellerSweepPlan(sweepDeg, _blades.Length, MaxSliceDeg, MaxQueriesPerStep,
                                        out sliceCount, out effectiveSweepDeg);
        double signedSweep = sweepDeg < 0d ? -1d : 1d;
        float sliceStep = sliceCount > 0 && effectiveSweepDeg > 0f ? effectiveSweepDeg / sliceCount : 0f;
        // True when the plan covered less rotor angle than was asked for; the 0.01 degree slack
        // keeps float rounding from marking a full sweep as capped.
        bool capped = effectiveSweepDeg > 0f && Math.Abs(sweepDeg) > effectiveSweepDeg + 0.01;

        var found = new HashSet<Collider>();
        for (int blade = 0; blade < _blades.Length; blade++)
        {
            Blade b = _blades[blade];
            for (int i = 0; i < sliceCount; i++)
            {
                double a = startDeg + signedSweep * (sliceStep * (i + 0.5));
                // A zero slice step means no rotor angle is swept, so every slice sits at the
                // start angle instead of being offset by half a slice.
                if (sliceStep <= 0f)
                {
                    a = startDeg;
                }

                // Fraction of this step the slice represents; a capped sweep spans it whole.
                float frameStart = 0f, frameEnd = 1f;
                // A capped sweep no longer maps slices to sub-intervals of the step, so each slice
                // is widened by the whole step's movement instead of its own share.
                if (!capped && sliceCount > 1)
                {
                    // With 4 slices, slice 1 covers the fraction 0.25 to 0.5 of the step, and its
                    // pose is taken at 0.375.
                    frameStart = (float)i / sliceCount;
                    frameEnd = (float)(i + 1) / sliceCount;
                }
                float frameMid = 0.5f * (frameStart + frameEnd);
                float frameWidth = frameEnd - frameStart;

                // Interpolate the aircraft's pose as well as the rotor angle.
                Vector3 previousOrigin = prevOrigin + totalDisplacement * frameMid;
                Quaternion parentPose = Quaternion.Slerp(prevRot, parentRot, frameMid);
                // The modulo keeps the angle small before the cast to float, so precision is not
                // lost on a long-running accumulated angle; the rotation is about local +X, the
                // rotor axis.
                Quaternion globalRot = parentPose * _baseLocalRotation * Quaternion.AngleAxis((float)(a % 360.0), Vector3.right);
                Vector3 axisDir = globalRot * Vector3.right;
                Vector3 radialDir = globalRot * b.Radial;
                Vector3 tangentDir = globalRot * b.Tangent;

                // Half-extents: the blade's own box plus margins, the chord a slice's rotor
                // angle sweeps, the parent's turn and the displacement over this slice.
                float chordMargin = (b.TMax - b.TMin) * 0.5f;
                // The chord a point at the outer radius moves through in half a slice, e.g. a 20
                // degree slice at 2 m gives 2 * sin(10 deg), about 0.35 m. The angle is capped at
                // 90 degrees, where sin stops growing.
                float tangentialSpan = sliceStep > 0f
                    ? OuterRadius * Mathf.Sin(Mathf.Deg2Rad * Mathf.Min(sliceStep, 90f) * 0.5f)
                    : 0f;
                // The arc the blade tip travels through while the parent turns during this slice,
                // halved because the box is centred mid-slice; e.g. 10 degrees at 2 m over the
                // full step gives about 0.17 m.
                float angularSpan = OuterRadius * Mathf.Deg2Rad * totalRotationDeg * frameWidth * 0.5f;
                // The half-extents are ordered tangent, axis, radial to match the box axes set by
                // LookRotation below, with each share of movement projected onto its own axis.
                Vector3 size = new Vector3(
                    chordMargin + TangentialMargin + tangentialSpan + angularSpan +
                    Mathf.Abs(Vector3.Dot(totalDisplacement, tangentDir)) * frameWidth * 0.5f,
                    (b.AMax - b.AMin) * 0.5f + AxialMargin + angularSpan +
                    Mathf.Abs(Vector3.Dot(totalDisplacement, axisDir)) * frameWidth * 0.5f,
                    (b.RMax - b.RMin) * 0.5f + RadialMargin + angularSpan +
                    Mathf.Abs(Vector3.Dot(totalDisplacement, radialDir)) * frameWidth * 0.5f);

                // Centre: the blade's own measured geometric centre at this azimuth.
                Vector3 boxCentre = previousOrigin + globalRot * (Vector3.right * ((b.AMin + b.AMax) * 0.5f) +
                                                                   b.Radial * ((b.RMin + b.RMax) * 0.5f) +
                                                                   b.Tangent * ((b.TMin + b.TMax) * 0.5f));
                // Box axes: x along the tangent, y along the rotor axis, z along the blade.
                Quaternion boxRot = Quaternion.LookRotation(radialDir, axisDir);
                // The buffer is shared and static, so this is not reentrant, and only the first 48
                // overlaps of each box are seen.
                int hit = Physics.OverlapBoxNonAlloc(boxCentre, size, s_buffer, boxRot, layerMask, QueryTriggerInteraction.Ignore);
                DebugLastQueries++;
                for (int k = 0; k < hit; k++)
                {
                    // Entries beyond the hit count are stale from earlier calls and are never
                    // read; the null check guards colliders destroyed since.
                    Collider col = s_buffer[k];
                    if (col == null)
                    {
                        continue;
                    }
                    // Each collider once, not once per blade/slice.
                    if (found.Add(col))
                    {
                        results.Add(col);
                    }
                }
            }
        }
        return results.Count;
    }

    private static bool IsFinite(Vector3 v)
    {
        return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
               !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
    }

    /// <summary>
    /// Where a point sits relative to the rotor's axis: the distance from the axis and the
    /// signed offset along it.
    /// </summary>
    internal void AxisFrame(Vector3 worldPoint, out float radial, out float axial)
    {
        // This uses the base rotation and not the live spin, which is enough because spin about X
        // never moves the axis.
        Quaternion parentRot = _root.parent != null ? _root.parent.rotation : Quaternion.identity;
        Quaternion globalRot = parentRot * _baseLocalRotation;
        Vector3 axisDir = globalRot * Vector3.right;
        Vector3 delta = worldPoint - _root.position;
        axial = Vector3.Dot(delta, axisDir);
        // The radial distance is the length of the perpendicular part, e.g. for a delta of (3,4,0)
        // along the X axis: axial 3, radial 4.
        radial = (delta - axisDir * axial).magnitude;
    }
}
