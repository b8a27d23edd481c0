using System.Collections.Generic;
using UnityEngine;

namespace ValheimAviation;

// Aviation's own StaticTarget: per-aircraft instance state recording which
// listeners are currently eligible to target this aircraft. Targeting is
// narrowed only for listeners; the eligibility flag is a relative local-client
// duration, and each use re-verifies eligibility against the owning controller.
public class AviationNoiseStaticTarget : StaticTarget
{
    private const int MaxTrackedListeners = 32;

    private AviationController _owner;
    private readonly Dictionary<BaseAI, double> _eligibleUntil = new Dictionary<BaseAI, double>();

    // Test seam: pins the current time so the flag-expiry and pruning paths run
    // deterministically without wall-clock sleeps.
    public double? DebugRealtimeOverride;

    private double CurrentRealtime() =>
        DebugRealtimeOverride ?? Time.realtimeSinceStartupAsDouble;

    public int DebugListenerCount => _eligibleUntil.Count;

    private void Awake()
    {
        // Cached on the instance only (never a process lookup table).
        _owner = GetComponent<AviationController>();
    }

    public void MarkEligible(BaseAI ai, float durationSeconds)
    {
        if (ai == null)
            return;
        // The cap is only enforced when a new listener is added. Refreshing a listener that is
        // already tracked never evicts another entry.
        if (!_eligibleUntil.ContainsKey(ai) && _eligibleUntil.Count >= MaxTrackedListeners)
            PruneOldestExpiring();
        // The expiry is now plus the duration on the realtime clock. A refresh overwrites the old
        // expiry, so a shorter duration can end eligibility earlier.
        _eligibleUntil[ai] = CurrentRealtime() + durationSeconds;
    }

    // Separate instance query for tests / diagnostics. Never calls
    // IsPriorityTarget().
    public bool IsListenerEligible(BaseAI ai)
    {
        if (ai == null)
            return false;
        if (!_eligibleUntil.TryGetValue(ai, out var until))
            return false;
        // Expired entries are removed lazily on query, not by a timer.
        if (!AviationMath.IsListenerCurrentlyEligible(CurrentRealtime(), until))
        {
            _eligibleUntil.Remove(ai);
            return false;
        }
        var owner = _owner != null ? _owner : _owner = GetComponent<AviationController>();
        // The controller re-check can veto an entry that has not expired without removing it. If
        // no controller is found, the check is skipped.
        if (owner != null && !owner.RecheckNoiseEligibilityNow(ai))
            return false;
        return true;
    }

    // The caller must be a listener recorded as eligible, and eligibility is
    // re-verified against the current controller at the use site.
    public override bool IsPriorityTarget()
    {
        if (!base.IsPriorityTarget())
            return false;
        // With no caller context set, the aircraft is never a priority target.
        var caller = AviationNoiseCallerContext.Current;
        return caller != null && IsListenerEligible(caller);
    }

    // Same gate for the random-target check.
    public override bool IsRandomTarget()
    {
        if (!base.IsRandomTarget())
            return false;
        var caller = AviationNoiseCallerContext.Current;
        return caller != null && IsListenerEligible(caller);
    }

    // Drops expired or destroyed listeners.
    public void PruneExpired()
    {
        if (_eligibleUntil.Count == 0)
            return;
        var now = CurrentRealtime();
        List<BaseAI> expired = null;
        foreach (var kv in _eligibleUntil)
        {
            // Unity's null check also catches listeners that were destroyed but are still used as
            // keys.
            if (kv.Key == null || !AviationMath.IsListenerCurrentlyEligible(now, kv.Value))
            {
                expired ??= new List<BaseAI>();
                expired.Add(kv.Key);
            }
        }
        if (expired == null)
            return;
        foreach (var ai in expired)
            _eligibleUntil.Remove(ai);
    }

    private void PruneOldestExpiring()
    {
        BaseAI oldest = null;
        var oldestUntil = double.MaxValue;
        var found = false;
        foreach (var kv in _eligibleUntil)
        {
            // The strict comparison keeps the first of entries with equal expiry.
            if (kv.Value < oldestUntil)
            {
                oldestUntil = kv.Value;
                oldest = kv.Key;
                found = true;
            }
        }
        if (found)
            _eligibleUntil.Remove(oldest);
    }
}
