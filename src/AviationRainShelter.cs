using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// Direct roof/overhead shelter for a flying cockpit: whether the sky above sample points on
    /// the aircraft's own roofing pieces is physically blocked.  Sphere-casts go straight up from
    /// each point and their hits are inspected.  The answer is cached: the casts run on first use
    /// and then at most every CacheSteps queries.
    /// </summary>
    internal sealed class AviationRainShelter
    {
        /// <summary>
        /// The count is of TryGetExposedShare calls, not seconds. With 100 steps, the casts run on
        /// call 1, then on call 102, 203, and so on.
        /// </summary>
        internal const int CacheSteps = 100;

        internal const float CastRadiusMeters = 0.1f;

        internal const float CastDistanceMeters = 100f;

        /// <summary>
        /// Also the threshold for a full buffer in IsRoofed. A cast returning 64 hits is treated as
        /// roofed.
        /// </summary>
        private const int HitBuffer = 64;

        /// <summary>
        /// Shared by all instances. This relies on the casts running on a single thread.
        /// </summary>
        private static readonly RaycastHit[] s_hits = new RaycastHit[HitBuffer];

        private static int s_mask;
        /// <summary>
        /// Only moves from 0 to 1 or 2. Once a build shows the tag is undefined, CompareTag is
        /// never tried again.
        /// </summary>
        private static int s_leakyState; // 0 unknown, 1 tag usable, 2 no "leaky" tag defined in this build

        /// <summary>
        /// Test seam: replaces the zone-loaded check when set.  Null in the plugin.
        /// </summary>
        internal static Func<Vector3, bool> DebugZoneLoadedOverride;

        // Debug counters for the cast budget.
        internal int DebugCastCount;
        internal int DebugRefreshCount;

        internal float DebugCoveredShare
        {
            get { return 1f - _exposedShare; }
        }
        private readonly Transform _root;
        private SamplePoint[] _points;
        /// <summary>
        /// Starts at MaxValue so the first query refreshes immediately. Invalidate reuses the same
        /// value to force the next query to refresh.
        /// </summary>
        private int _stepsSince = int.MaxValue;
        private float _exposedShare;
        private bool _known;

        internal AviationRainShelter(Transform root)
        {
            _root = root;
        }

        internal void Invalidate()
        {
            _stepsSince = int.MaxValue;
        }

        /// <summary>
        /// False while shelter is unknown.  The caller keeps its own last-known value across
        /// unknown spans.
        /// </summary>
        internal bool TryGetExposedShare(out float exposedShare)
        {
            // The step counter, not the result, decides when to refresh. A failed or unknown
            // refresh also waits the full interval before retrying.
            if (_stepsSince >= CacheSteps)
            {
                Refresh();
                _stepsSince = 0;
            }
            else
            {
                _stepsSince++;
            }

            exposedShare = _exposedShare;
            return _known;
        }

        private void Refresh()
        {
            DebugRefreshCount++;
            // Reset before any early return, so an empty point set, an unloaded zone or an
            // exception all leave the state unknown, with share 1 (fully exposed).
            _known = false;
            _exposedShare = 1f;

            try
            {
                // Points are built once and then reused. They are in local space, so they follow
                // the aircraft without being rebuilt.
                if (_points == null)
                {
                    _points = BuildPoints();
                }

                if (_points.Length == 0)
                {
                    return;
                }

                // One point in an unloaded zone withholds the whole answer.
                float coveredShare = 0f;
                // All points are checked for loaded zones before any cast. This avoids spending
                // casts on an answer that would be thrown away.
                Vector3[] world = new Vector3[_points.Length];
                for (int i = 0; i < _points.Length; i++)
                {
                    // 5 cm above the piece: the cast must start in free space, never inside the
                    // collider it is checking for.
                    world[i] = _root.TransformPoint(_points[i].Local) + Vector3.up * 0.05f;
                    if (!ZoneLoaded(world[i]))
                    {
                        return; // unknown: caller holds its last value
                    }
                }

                // Weights are normalized to sum to 1, so coveredShare lands in 0..1. The clamp
                // only absorbs rounding.
                for (int i = 0; i < _points.Length; i++)
                {
                    if (IsRoofed(world[i]))
                    {
                        coveredShare += _points[i].Weight;
                    }
                }

                _exposedShare = Mathf.Clamp01(1f - coveredShare);
                _known = true;
            }
            catch (Exception)
            {
                // Rain is cosmetic: a failed probe must never throw out of Update.
                _known = false;
            }
        }

        private static bool ZoneLoaded(Vector3 p)
        {
            if (DebugZoneLoadedOverride != null)
            {
                return DebugZoneLoadedOverride(p);
            }

            ZoneSystem zones = ZoneSystem.instance;
            return zones != null && zones.IsZoneLoaded(p);
        }

        private bool IsRoofed(Vector3 origin)
        {
            if (s_mask == 0)
            {
                s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }

            DebugCastCount++;
            // Hits from a cast are unordered. The loop below therefore accepts any qualifying hit,
            // not only the nearest one.
            int hitCount = Physics.SphereCastNonAlloc(origin, CastRadiusMeters, Vector3.up, s_hits, CastDistanceMeters,
                s_mask, QueryTriggerInteraction.Ignore);

            if (hitCount >= HitBuffer)
            {
                // A full buffer means hits may have been dropped: it counts as a roof
                // (withholding the particles is the cosmetic-safe error).
                return true;
            }

            for (int i = 0; i < hitCount; i++)
            {
                Collider hit = s_hits[i].collider;
                // The aircraft's own parts, other rigidbodies (such as players or loose items) and
                // leaky-tagged pieces never count as a roof.
                if (hit == null || hit.isTrigger || hit.transform.IsChildOf(_root)
                    || hit.attachedRigidbody != null || IsLeaky(hit.gameObject))
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        private static bool IsLeaky(GameObject go)
        {
            if (s_leakyState == 2)
            {
                return false;
            }

            try
            {
                // A success marks the tag as usable. A tag that exists but is absent on this
                // object still returns false here.
                bool leaky = go.CompareTag("leaky");
                s_leakyState = 1;
                return leaky;
            }
            catch (Exception)
            {
                // CompareTag throws when the tag is undefined.
                s_leakyState = 2;
                return false;
            }
        }

        // ----- shelter points: local to the cockpit transform, weighted by zone area -----

        private struct SamplePoint
        {
            public Vector3 Local;
            public float Weight;
        }

        /// <summary>
        /// Sample points on the aircraft's roofing pieces: five rows across the wing, three across
        /// the tail, and two points between the nose post and the fuel tank frame.  With fewer than
        /// four points an even grid over the whole collider span is used instead.
        /// </summary>
        private SamplePoint[] BuildPoints()
        {
            List<SamplePoint> list = new List<SamplePoint>();

            // The lower wing is preferred. The upper wing is used only when there is no lower wing
            // collider.
            Collider lowerWing = Find(_root, "Wing_Lower_Main") ?? Find(_root, "Wing_Upper_Main");
            Collider tail = Find(_root, "Tail_Stabilizer");
            if (lowerWing != null && Bounds(lowerWing, _root, out Vector3 wMin, out Vector3 wMax))
            {
                // This is the full width × depth of the bounds, used only as a relative weight.
                // The 0.01 floor keeps a flat collider from contributing zero.
                float wingArea = Mathf.Max(0.01f, (wMax.x - wMin.x) * (wMax.z - wMin.z));
                float wz = 0.5f * (wMin.z + wMax.z);
                // All five points lie on one line along x at the mid-z, on top of the bounds. Each
                // gets one fifth of the wing weight.
                float[] wrows = { 0.05f, 0.275f, 0.5f, 0.725f, 0.95f };
                for (int i = 0; i < wrows.Length; i++)
                {
                    list.Add(new SamplePoint
                    {
                        Local = new Vector3(Mathf.Lerp(wMin.x, wMax.x, wrows[i]), wMax.y, wz),
                        Weight = wingArea / wrows.Length
                    });
                }
            }

            if (tail != null && Bounds(tail, _root, out Vector3 tMin, out Vector3 tMax))
            {
                float tailArea = Mathf.Max(0.01f, (tMax.x - tMin.x) * (tMax.z - tMin.z));
                float tz = 0.5f * (tMin.z + tMax.z);
                float[] trows = { 0.05f, 0.5f, 0.95f };
                for (int i = 0; i < trows.Length; i++)
                {
                    list.Add(new SamplePoint
                    {
                        Local = new Vector3(Mathf.Lerp(tMin.x, tMax.x, trows[i]), tMax.y, tz),
                        Weight = tailArea / trows.Length
                    });
                }
            }

            // The run between the nose post and the tail: one point over the nose post.
            Collider fuelTankFrame = Find(_root, "Frame_FuelTank_Copper");
            Collider nosePost = Find(_root, "Frame_NosePost_L");
            // Requires all three colliders. The tail supplies the far end of the z span measured
            // from the nose post.
            if (fuelTankFrame != null && nosePost != null && tail != null
                && Bounds(fuelTankFrame, _root, out Vector3 sMin, out Vector3 sMax)
                && Bounds(nosePost, _root, out Vector3 nMin, out  Vector3 nMax)
                && Bounds(tail, _root, out Vector3 tailMin, out  Vector3 tailMax))
            {
                float spanZ = Mathf.Abs(0.5f * (nMin.z + nMax.z) - 0.5f * (tailMin.z + tailMax.z));
                // At least 0.6 m wide, so a thin frame still gives this strip a real share. The
                // two points split the strip area equally.
                float spanX = Mathf.Max(0.6f, sMax.x - sMin.x);
                float area = Mathf.Max(0.01f, spanZ * spanX);
                list.Add(new SamplePoint
                {
                    Local = new Vector3(0.5f * (nMin.x + nMax.x), nMax.y, 0.5f * (nMin.z + nMax.z)),
                    Weight = area * 0.5f
                });

                // And one point centred on the fuel tank frame.
                list.Add(new SamplePoint
                {
                    Local = new Vector3(0.5f * (sMin.x + sMax.x), sMax.y, 0.5f * (sMin.z + sMax.z)),
                    Weight = area * 0.5f
                });
            }

            // Fewer than 4 points means neither the wing nor the tail was found (the wing alone
            // gives 5). In that case the grid replaces the named points entirely.
            if (list.Count < 4)
            {
                // Too sparse (tests, odd variants): cover the whole span on an even grid.
                return Grid();
            }

            // Normalization makes each point's weight its share of the total. For example, a wing
            // area of 4 and a tail area of 1 put 0.16 on each wing point and about 0.067 on each
            // tail point, before the strip is added.
            float totalWeight = 0f;
            for (int i = 0; i < list.Count; i++)
            {
                totalWeight += list[i].Weight;
            }

            for (int i = 0; i < list.Count; i++)
            {
                SamplePoint p = list[i];
                p.Weight /= totalWeight;
                list[i] = p;
            }
            return list.ToArray();
        }

        private SamplePoint[] Grid()
        {
            // A 3x3 grid over the top of all non-trigger colliders.
            bool any = false;
            Vector3 lo = default(Vector3);
            Vector3 hi = default(Vector3);
            foreach (Collider c in _root.GetComponentsInChildren<Collider>(true))
            {
                if (c == null || c.isTrigger || !Bounds(c, _root, out Vector3 a, out Vector3 b))
                {
                    continue;
                }

                if (!any)
                {
                    lo = a;
                    hi = b;
                    any = true;
                }
                else
                {
                    lo = Vector3.Min(lo, a);
                    hi = Vector3.Max(hi, b);
                }
            }

            if (!any)
            {
                // An empty set makes Refresh report unknown on every refresh.
                return new SamplePoint[0];
            }

            List<SamplePoint> grid = new List<SamplePoint>();
            foreach (float fx in new[] { 0.1f, 0.5f, 0.9f })
            {
                foreach (float fz in new[] { 0.1f, 0.5f, 0.9f })
                {
                    grid.Add(new SamplePoint
                    {
                        Local = new Vector3(Mathf.Lerp(lo.x, hi.x, fx), hi.y, Mathf.Lerp(lo.z, hi.z, fz)),
                        Weight = 1f / 9f
                    });
                }
            }

            return grid.ToArray();
        }

        private static List<Vector3> Corners(Collider c, Transform root)
        {
            List<Vector3> corners = new List<Vector3>(8);
            Vector3 center;
            Vector3 extents;
            // Box and mesh shapes use their local box, so rotation relative to the cockpit is
            // followed exactly. A mesh collider with no shared mesh falls to the AABB branch.
            if (c is BoxCollider box)
            {
                center = box.center;
                extents = box.size * 0.5f;
            }
            else if (c is MeshCollider mesh && mesh.sharedMesh != null)
            {
                center = mesh.sharedMesh.bounds.center;
                extents = mesh.sharedMesh.bounds.extents;
            }
            else
            {
                // Any other shape: its world AABB expressed in the cockpit's local frame (conservative
                // over-estimate, which can only make shelter look LARGER, never smaller).
                Bounds wb = c.bounds;
                foreach (float sx in new[] { -1f, 1f })
                {
                    foreach (float sy in new[] { -1f, 1f })
                    {
                        foreach (float sz in new[] { -1f, 1f })
                        {
                            corners.Add(root.InverseTransformPoint(wb.center
                                + Vector3.Scale(wb.extents, new Vector3(sx, sy, sz))));
                        }
                    }
                }

                return corners;
            }

            foreach (float sx in new[] { -1f, 1f })
            {
                foreach (float sy in new[] { -1f, 1f })
                {
                    foreach (float sz in new[] { -1f, 1f })
                    {
                        corners.Add(root.InverseTransformPoint(c.transform.TransformPoint(center
                            + Vector3.Scale(extents, new Vector3(sx, sy, sz)))));
                    }
                }
            }

            return corners;
        }

        private static bool Bounds(Collider c, Transform root, out Vector3 min, out Vector3 max)
        {
            min = max = default(Vector3);
            if (c == null)
            {
                return false;
            }

            List<Vector3> corners = Corners(c, root);
            if (corners.Count == 0)
            {
                return false;
            }

            // A min/max over the 8 corners in cockpit space. The results are used as the top
            // (max.y) and the span in x and z.
            min = max = corners[0];
            foreach (Vector3 k in corners)
            {
                min = Vector3.Min(min, k);
                max = Vector3.Max(max, k);
            }

            return true;
        }

        // The first non-trigger collider on a child with the given name.
        private static Collider Find(Transform root, string name)
        {
            // Includes inactive children. If several children share the name, the first one in
            // hierarchy order that has a non-trigger collider wins.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name != name)
                {
                    continue;
                }

                Collider cand = t.GetComponent<Collider>();
                if (cand != null && !cand.isTrigger)
                {
                    return cand;
                }
            }

            return null;
        }

        internal static void DebugReset()
        {
            DebugZoneLoadedOverride = null;
        }
    }
}
