/*
 * A static target that counts as a priority or random target only for the AI currently asking, and
 * only while that AI holds an unexpired eligibility window. MarkEligible stores an expiry time for
 * each AI. IsListenerEligible checks that expiry, drops lapsed entries, and then asks the sibling
 * AviationController to confirm. Both overrides read the asker from AviationNoiseCallerContext.
 * Without a pushed caller they return false.
 */
using UnityEngine;

namespace ValheimAviation
{
    public class AviationNoiseStaticTarget : StaticTarget
    {

        /// <summary>
        /// Once this many AIs are tracked, adding a new one first evicts the entry with the
        /// earliest expiry.
        /// </summary>
        private const int MaxTrackedListeners = 32;

        private AviationController _owner;

        private readonly System.Collections.Generic.Dictionary<BaseAI, double> _eligibleUntil = new System.Collections.Generic.Dictionary<BaseAI, double>();


        /// <summary>
        /// When set, this replaces the real-time clock in every expiry calculation.
        /// </summary>
        public double? DebugRealtimeOverride;

        private double CurrentRealtime()
        {
            return DebugRealtimeOverride ?? Time.realtimeSinceStartupAsDouble;
        }

        public int DebugListenerCount => _eligibleUntil.Count;

        private void Awake()
        {
            _owner = GetComponent<AviationController>();
        }

        public void MarkEligible(BaseAI ai, float durationSeconds)
        {
            if (ai == null)
            {
                return;
            }

            // Only a new AI triggers eviction. An AI already tracked just has its expiry
            // overwritten, even at the cap.
            if (!_eligibleUntil.ContainsKey(ai) && _eligibleUntil.Count >= MaxTrackedListeners)
            {

                PruneOldestExpiring();
            }

            // For example, a time of 100.0 and a duration of 5 give an expiry of 105.0.
            _eligibleUntil[ai] = CurrentRealtime() + durationSeconds;
        }

        public bool IsListenerEligible(BaseAI ai)
        {
            if (ai == null)
            {
                return false;
            }

            if (!_eligibleUntil.TryGetValue(ai, out var expiry))
            {
                return false;
            }

            if (!AviationMath.IsListenerCurrentlyEligible(CurrentRealtime(), expiry))
            {

                // Expired entries are removed lazily, on the first lookup after they lapse.
                _eligibleUntil.Remove(ai);
                return false;
            }

            // If no controller is found, eligibility rests on the expiry alone.
            AviationController owner = _owner != null ? _owner : (_owner = GetComponent<AviationController>());
            if (owner != null && !owner.RecheckNoiseEligibilityNow(ai))
            {
                return false;
            }

            return true;
        }

        public override bool IsPriorityTarget()
        {
            if (!base.IsPriorityTarget())
            {
                return false;
            }

            var caller = AviationNoiseCallerContext.Current;
            return caller != null && IsListenerEligible(caller);
        }

        public override bool IsRandomTarget()
        {
            if (!base.IsRandomTarget())
            {
                return false;
            }

            var caller = AviationNoiseCallerContext.Current;
            return caller != null && IsListenerEligible(caller);
        }

        public void PruneExpired()
        {
            if (_eligibleUntil.Count == 0)
            {
                return;
            }

            double now = CurrentRealtime();
            // Removal is deferred because the dictionary cannot change while it is being
            // enumerated. The list is only allocated if something is stale.
            System.Collections.Generic.List<BaseAI> stale = null;
            foreach (var kvp in _eligibleUntil)
            {
                if (kvp.Key == null || !AviationMath.IsListenerCurrentlyEligible(now, kvp.Value))
                {
                    if (stale == null) stale = new System.Collections.Generic.List<BaseAI>();
                    stale.Add(kvp.Key);
                }
            }

            if (stale == null)
            {
                return;
            }

            foreach (var key in stale)
            {
                _eligibleUntil.Remove(key);
            }
        }

        private void PruneOldestExpiring()
        {
            BaseAI oldestKey = null;
            double oldestExpiry = double.MaxValue;
            bool found = false;
            foreach (var kvp in _eligibleUntil)
            {
                // The strict comparison keeps the first of any tied entries. found stays false
                // only when the dictionary is empty.
                if (kvp.Value < oldestExpiry)
                {
                    oldestExpiry = kvp.Value;
                    oldestKey = kvp.Key;
                    found = true;
                }
            }

            if (found)
            {
                _eligibleUntil.Remove(oldestKey);
            }
        }
    }
}
