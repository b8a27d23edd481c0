using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>Ignores collisions between an aircraft hull and small dandelion pickables.
    ///
    /// The hull's own solid colliders are paired with nearby dandelions and
    /// those pairs are ignored. Triggers are skipped, because
    /// Physics.IgnoreCollision does not apply to trigger colliders.
    ///
    /// The set is live: a periodic scan re-derives the pairs from the
    /// colliders that exist now and restores the pairs whose flower is gone,
    /// disabled, or out of range. Dispose restores every owned pair.</summary>
    internal sealed class AviationVegetationContacts : IDisposable
    {
        private readonly Rigidbody _body;
        private readonly Collider[] _hull;
        private float _untilScan = 0f;
        /// <summary>
        /// Holds only the pairs this instance turned off. Pairs that were already ignored elsewhere
        /// are never adopted, so they are never restored here.
        /// </summary>
        private readonly List<(Collider, Collider)> _ownedPairs = new List<(Collider, Collider)>();

        public AviationVegetationContacts(Rigidbody body)
        {
            this._body = body;
            // Includes inactive children and triggers, which are filtered out at each scan.
            this._hull = body.GetComponentsInChildren<Collider>(true);
        }

        /// <summary>A non-trigger collider without a rigidbody that belongs to a
        /// small dandelion pickable: the flower shape the ignore rule applies to.</summary>
        public static bool IsSoftVegetation(Collider other)
        {
            if (other == null || other.isTrigger || other.attachedRigidbody != null)
            {
                return false;
            }
            Pickable component = other.GetComponentInParent<Pickable>();
            if (component == null)
            {
                return false;
            }
            string name = component.name;
            // Matches both the prefab name and the spawned instance name.
            if (name != "Pickable_Dandelion" && name != "Pickable_Dandelion(Clone)")
            {
                return false;
            }
            Vector3 sz = other.bounds.size;
            // Plants whose largest bounds dimension exceeds 0.75 m still collide.
            return Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z)) <= 0.75f;
        }

        // The scan box is the hull's bounds, expanded by 2 m and grown with
        // the body's speed.
        public void Tick(float dt)
        {
            _untilScan -= dt;
            // The timer starts at 0, so the first Tick scans at once. A destroyed body stops
            // scanning without releasing any pairs.
            if (_untilScan > 0f || !_body)
            {
                return;
            }
            // The rescan runs every 0.1 s.
            _untilScan = 0.1f;
            Bounds bounds = new Bounds(_body.position, Vector3.zero);
            foreach (Collider hull in _hull)
            {
                if (hull != null && hull.enabled && !hull.isTrigger)
                {
                    bounds.Encapsulate(hull.bounds);
                }
            }
            // Expand grows the size, so each side grows by half of this amount. At rest that is 1
            // m per side; at 10 m/s it is 2*(1+1) = 4 m, or 2 m per side.
            bounds.Expand(2.0f * (1.0f + _body.linearVelocity.magnitude * 0.1f));
            // Drop the pairs whose hull or flower is gone, disabled, no longer
            // a soft plant, or out of range.
            for (int i = _ownedPairs.Count - 1; i >= 0; i--)
            {
                (Collider, Collider) pair = _ownedPairs[i];
                if (pair.Item1 == null || pair.Item2 == null || !pair.Item2.enabled || !IsSoftVegetation(pair.Item2) || !bounds.Intersects(pair.Item2.bounds))
                {
                    if (pair.Item1 != null && pair.Item2 != null)
                    {
                        Physics.IgnoreCollision(pair.Item1, pair.Item2, false);
                    }
                    _ownedPairs.RemoveAt(i);
                }
            }
            // Uses all layers and ignores triggers, so trigger colliders never enter the pair set.
            Collider[] overlaps = Physics.OverlapBox(bounds.center, bounds.extents, Quaternion.identity, -1, QueryTriggerInteraction.Ignore);
            foreach (Collider flower in overlaps)
            {
                if (IsSoftVegetation(flower))
                {
                    foreach (Collider hull in _hull)
                    {
                        // Skips hull colliders that belong to another rigidbody, such as a
                        // separately simulated child.
                        if (hull == null || !hull.enabled || hull.isTrigger || hull.attachedRigidbody != _body)
                        {
                            continue;
                        }
                        if (!Physics.GetIgnoreCollision(hull, flower))
                        {
                            bool alreadyOwned = _ownedPairs.Exists(p => p.Item1 == hull && p.Item2 == flower);
                            // This also runs for a pair that is already owned whose ignore state
                            // was reset, so the pair is ignored again.
                            Physics.IgnoreCollision(hull, flower, true);
                            // One entry per pair.
                            if (!alreadyOwned)
                            {
                                _ownedPairs.Add((hull, flower));
                            }
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            foreach ((Collider, Collider) pair in _ownedPairs)
            {
                if (pair.Item1 != null && pair.Item2 != null)
                {
                    Physics.IgnoreCollision(pair.Item1, pair.Item2, false);
                }
            }
            _ownedPairs.Clear();
        }
    }
}
