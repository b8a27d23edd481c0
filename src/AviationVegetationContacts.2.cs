/*
 * Keeps small dandelion pickable colliders from colliding with a rigidbody's own solid colliders.
 * Tick counts down and rescans every 0.10 s: it builds a world-space box around the hull
 * colliders, padded more at higher speed. It then turns collisions back on for recorded pairs that
 * no longer qualify and turns them off for qualifying flowers found in the box. Only pairs this
 * instance disabled are recorded, so only those are restored, either by Tick or when Dispose runs.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// Prevents tiny non-ridable meadow flowers from acting as wing/hull snag anchors.
    /// </summary>
    internal sealed class AviationVegetationContacts : IDisposable
    {
        private readonly Rigidbody _body;
        private readonly Collider[] _hull;
        private float _untilScan;
        /// <summary>
        /// Pairs whose collision this instance turned off; the only pairs it will ever turn back
        /// on.
        /// </summary>
        private readonly List<(Collider hull, Collider flower)> _ownedPairs = new List<(Collider hull, Collider flower)>();

        public AviationVegetationContacts(Rigidbody body)
        {
            _body = body;
            // Collected once, including inactive children, so colliders added to the body later
            // are never handled.
            _hull = body.GetComponentsInChildren<Collider>(true);
        }

        public static bool IsSoftVegetation(Collider other)
        {
            // Only static, solid colliders qualify: triggers and anything carried by a rigidbody
            // are rejected.
            if (other == null || other.isTrigger || other.attachedRigidbody != null)
            {
                return false;
            }

            Pickable pickable = other.GetComponentInParent<Pickable>();
            if (pickable == null)
            {
                return false;
            }

            string name = pickable.name;
            if (name != "Pickable_Dandelion" && name != "Pickable_Dandelion(Clone)")
            {
                return false;
            }

            Vector3 size = other.bounds.size;
            // The largest bounds dimension decides: a 0.3 × 0.8 × 0.3 m flower has a maximum of
            // 0.8, which is over 0.75, so it still collides.
            return Mathf.Max(size.x, Mathf.Max(size.y, size.z)) <= 0.75f;
        }

        public void Tick(float dt)
        {
            _untilScan -= dt;
            // The timer starts at zero, so the first call scans at once.
            if (_untilScan > 0f || _body == null)
            {
                return;
            }

            _untilScan = 0.10f;
            // Starting as a zero-size box at the body position keeps the body inside the box even
            // when no hull collider qualifies.
            Bounds box = new Bounds(_body.position, Vector3.zero);
            foreach (Collider hull in _hull)
            {
                if (hull != null && hull.enabled && !hull.isTrigger)
                {
                    box.Encapsulate(hull.bounds);
                }
            }

            // Expand grows the size by this amount, so each side gains half of it: 1 m at rest,
            // and 3 m at 20 m/s, since 2 × (1 + 2) = 6.
            box.Expand(2f * (1f + _body.linearVelocity.magnitude * 0.1f));
            // Iterates backwards so RemoveAt does not skip the following entry.
            for (int i = _ownedPairs.Count - 1; i >= 0; i--)
            {
                var pair = _ownedPairs[i];
                if (pair.hull == null || pair.flower == null || !pair.flower.enabled ||
                    !IsSoftVegetation(pair.flower) || !box.Intersects(pair.flower.bounds))
                {
                    // Destroyed colliders are only dropped from the list, because there is no pair
                    // left to restore.
                    if (pair.hull != null && pair.flower != null)
                    {
                        Physics.IgnoreCollision(pair.hull, pair.flower, false);
                    }
                    _ownedPairs.RemoveAt(i);
                }
            }

            // Identity rotation and the box's half-extents match the axis-aligned box exactly; ~0
            // searches every layer.
            Collider[] nearby = Physics.OverlapBox(box.center, box.extents, Quaternion.identity, ~0,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < nearby.Length; i++)
            {
                Collider flower = nearby[i];
                if (!IsSoftVegetation(flower))
                {
                    continue;
                }

                foreach (Collider hull in _hull)
                {
                    // Pairs already ignored are skipped, so pairs that other code disabled are
                    // never recorded or later re-enabled.
                    if (hull == null || !hull.enabled || hull.isTrigger || hull.attachedRigidbody != _body ||
                        Physics.GetIgnoreCollision(hull, flower))
                    {
                        continue;
                    }

                    bool owned = _ownedPairs.Exists(p => p.hull == hull && p.flower == flower);
                    Physics.IgnoreCollision(hull, flower);
                    if (!owned)
                    {
                        _ownedPairs.Add((hull, flower));
                    }
                }
            }
        }

        public void Dispose()
        {
            // Restores every recorded pair whose colliders still exist and then empties the list,
            // so a second call does nothing.
            foreach (var pair in _ownedPairs)
            {
                if (pair.hull != null && pair.flower != null)
                {
                    Physics.IgnoreCollision(pair.hull, pair.flower, false);
                }
            }
            _ownedPairs.Clear();
        }
    }
}
