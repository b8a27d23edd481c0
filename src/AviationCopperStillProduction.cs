/*
 * Keeps a Copper Still batch in a StillMachine and mirrors it into the placed object's ZDO. Only
 * the owner does the work: it samples heat every half second, advances a processing batch, and
 * writes dirty state at most once per second. It also writes at once when a batch finishes, is
 * loaded, is collected or is dismantled. Other peers reload the ZDO every second and keep the
 * steam off. Interaction points call TryLoad and TryCollect, which claim ownership first and pass
 * the machine a callback that takes the bucket or adds the can. The building destroy hook drops
 * whatever Dismantle returns, and an unload flushes the state instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimAviation;

/// <summary>
/// Durable still progress on the placed Copper Still root, which also holds the lid and outlet
/// interaction points. The owner loads one Fermented Moonshine Mash (the bucket is consumed only
/// on acceptance) and advances the batch while the heat marker is heated. The state is kept in
/// the ZDO, and the finished Moonshine Jerrycan is collected once at the outlet. Removing the
/// still returns the loaded bucket or the full can.
/// Remote peers re-read the ZDO periodically while the owner advances.
/// </summary>
internal sealed class AviationCopperStillProduction : MonoBehaviour
{
    /// <summary>
    /// Holds every still whose ZNetView was valid in Awake. Entries are removed in OnDestroy, and
    /// Describe reads the list.
    /// </summary>
    internal static readonly List<AviationCopperStillProduction> All = new();

    internal const float HeatSampleSeconds = 0.5f;
    /// <summary>
    /// Also the interval at which non-owners reload the ZDO.
    /// </summary>
    internal const float WriteSeconds = 1f;

    /// <summary>
    /// LoadState replaces this instance, so callers should read Machine afresh rather than keep a
    /// reference.
    /// </summary>
    private StillMachine _machine = new();
    private ZNetView? _nview;
    private readonly AviationStillSteam _steam = new();
    private Transform? _heatMarker;
    private float _sinceHeat;
    private float _sinceWrite;
    private float _sinceRead;
    private bool _heated;
    private bool _dirty;
    /// <summary>
    /// Set by OnGameDestroyed. It stops Update and also suppresses the unload flush in OnDestroy.
    /// </summary>
    private bool _destroyedHandled;
    /// <summary>
    /// True only when Awake found a valid ZNetView. The lid and outlet points ignore a still that
    /// is not live.
    /// </summary>
    private bool _live;

    internal StillMachine Machine => _machine;
    internal bool Heated => _heated;
    internal bool IsLive => _live;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        // A disabled component never runs Update, and with _live left false OnDestroy will not
        // flush anything.
        if (_nview == null || !_nview.IsValid()) { enabled = false; return; }
        _live = true;
        // The heat marker is the authored exact-name point on the placed root.
        _heatMarker = AviationComponentItems.FindExact(transform, "Marker_HeatProbe");
        LoadState();
        var wnt = GetComponent<WearNTear>();
        // Only a still with WearNTear gets the destroy hook, so a still without it returns nothing
        // on removal.
        if (wnt != null) wnt.m_onDestroyed += OnGameDestroyed;
        All.Add(this);
    }

    private void OnDestroy()
    {
        All.Remove(this);
        _steam.Destroy();
        // When the object is unloaded rather than destroyed through the building hook, the owner
        // flushes the last known state.
        if (_live && !_destroyedHandled)
        {
            try { if (_nview != null && _nview.IsValid() && _nview.IsOwner()) SaveState(); }
            catch (Exception e) { Debug.LogWarning("AVIATION_STILL_PRODUCTION: flushing the state on unload failed: " + e.Message); }
        }
    }

    internal void LoadState()
    {
        var zdo = _nview!.GetZDO();
        if (zdo == null) return;
        // A zero version means nothing was ever saved, so FromSaved is told there is no saved
        // state.
        bool has = zdo.GetInt(StillMachine.KeyVersion, 0) != 0;
        _machine = StillMachine.FromSaved(has, zdo.GetInt(StillMachine.KeyPhase, 0), zdo.GetFloat(StillMachine.KeyProgress, 0f), zdo.GetLong(StillMachine.KeySerial, 0L));
        _dirty = false;
    }

    internal void SaveState()
    {
        var zdo = _nview != null ? _nview.GetZDO() : null;
        if (zdo == null) return;
        // Writing a nonzero version is what makes a later LoadState treat the other keys as saved.
        zdo.Set(StillMachine.KeyVersion, StillMachine.Version);
        zdo.Set(StillMachine.KeyPhase, (int)_machine.Phase);
        zdo.Set(StillMachine.KeyProgress, (float)_machine.ProgressSeconds);
        zdo.Set(StillMachine.KeySerial, _machine.Serial);
        _dirty = false;
        // Resetting the timer means the next throttled write comes a full WriteSeconds after this
        // one.
        _sinceWrite = 0f;
    }

    private void Update()
    {
        // A removed or invalid still must never advance production, spend a bucket, or write its
        // state back.
        if (!_live || _destroyedHandled || _nview == null || !_nview.IsValid()) return;
        float dt = Time.deltaTime;
        bool owner = _nview.IsOwner();
        if (!owner)
        {
            _sinceRead += dt;
            // Non-owners never advance. For example, with 0.3 s frames the reload happens on the
            // fourth frame (1.2 s) and the timer restarts at zero.
            if (_sinceRead >= WriteSeconds) { _sinceRead = 0f; LoadState(); }
            _steam.Set(false, Time.time);
            return;
        }
        _sinceHeat += dt;
        // Without a heat marker this branch runs every frame and _heated is always false, so a
        // processing batch never gains heated time.
        if (_sinceHeat >= HeatSampleSeconds || _heatMarker == null)
        {
            _sinceHeat = 0f;
            _heated = _heatMarker != null && AviationStillHeat.IsHeated(_heatMarker.position);
        }
        // Computed before Advance, so steam shows only for a heated processing batch and is
        // switched off on the frame it finishes.
        bool active = _machine.Phase == StillPhase.Processing && _heated;
        if (_machine.Phase == StillPhase.Processing)
        {
            // A true result is treated as the batch finishing on this frame.
            if (_machine.Advance(dt, _heated))
            {
                _dirty = true;
                // Saved at once so the finished state is not held back by the one-second throttle.
                SaveState();
                Debug.Log("AVIATION_STILL_PRODUCTION: batch " + _machine.Serial + " finished after " + StillMachine.DurationSeconds + " s of active heat; the jerrycan waits at the outlet.");
                active = false;
            }
            else if (_heated) _dirty = true;
        }
        _sinceWrite += dt;
        // At 60 fps with heat, the still is dirty every frame but is written about once per
        // second.
        if (_dirty && _sinceWrite >= WriteSeconds) SaveState();
        // The marker lookups are repeated every frame and passed to the steam helper.
        _steam.Ensure(AviationComponentItems.FindExact(transform, "Marker_CondenserSteam"), AviationComponentItems.FindExact(transform, "Marker_LidSteam"));
        _steam.Set(active, Time.time);
    }

    private bool EnsureOwner()
    {
        if (_nview == null || !_nview.IsValid()) return false;
        // Claims ownership when another peer holds it. The result reports whether this peer is the
        // owner afterwards.
        if (!_nview.IsOwner()) _nview.ClaimOwnership();
        return _nview.IsOwner();
    }

    /// <summary>
    /// Non-owners never update _heated, so the marker is sampled directly here to keep the hover
    /// text current on any peer.
    /// </summary>
    internal string HoverStatus() => _machine.StatusText(_heated || (_heatMarker != null && AviationStillHeat.IsHeated(_heatMarker.position)));

    internal static StillItemKind KindOf(ItemDrop.ItemData? item)
    {
        if (item == null || item.m_shared == null) return StillItemKind.Other;
        string? name = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        // Passes both the drop prefab name and the shared item name, together with the fermented
        // and raw candidate names, so either kind can be recognised.
        return StillMachine.Classify(name, item.m_shared.m_name, "AviationMoonshineMashFermented", "Fermented Moonshine Mash", "AviationMoonshineMash", "Moonshine Mash");
    }

    internal bool TryLoad(Player player, ItemDrop.ItemData? offered)
    {
        if (player == null || !EnsureOwner()) return false;
        var inventory = player.GetInventory();
        if (inventory == null) return false;
        // Without an offered item the first fermented bucket in the inventory is used; the item
        // is removed once, only when the still accepts it.
        ItemDrop.ItemData? item = offered ?? inventory.GetAllItems().FirstOrDefault(i => KindOf(i) == StillItemKind.FermentedMash);
        if (item == null) { player.Message(MessageHud.MessageType.Center, "The still needs one Fermented Moonshine Mash.", 0, null); return true; }
        var kind = KindOf(item);
        // The callback re-checks that the item is still in the inventory, then removes one from a
        // stack or the whole single item.
        var outcome = _machine.TryInsert(kind, () =>
        {
            if (!inventory.ContainsItem(item)) return false;
            return item.m_stack > 1 ? inventory.RemoveItem(item, 1) : inventory.RemoveItem(item);
        });
        switch (outcome)
        {
            case StillInsertOutcome.Accepted:
                // Saved at once so peers and later loads see the batch that was just loaded.
                SaveState();
                player.Message(MessageHud.MessageType.Center, "Fermented mash loaded. Keep a fire burning under the still.");
                Debug.Log("AVIATION_STILL_PRODUCTION: batch " + _machine.Serial + " started (one fermented bucket consumed).");
                return true;
            case StillInsertOutcome.WrongItem:
                player.Message(MessageHud.MessageType.Center, kind == StillItemKind.RawMash ? "The mash must be fermented first." : "That does not belong in the still.");
                return true;
            case StillInsertOutcome.Occupied:
                player.Message(MessageHud.MessageType.Center, _machine.Phase == StillPhase.Ready ? "Collect the finished jerrycan at the outlet first." : "The still is already running.");
                return true;
            // Any other outcome gets the generic message.
            default: player.Message(MessageHud.MessageType.Center, "The bucket could not be taken."); return true;
        }
    }

    internal bool TryCollect(Player player)
    {
        if (player == null || !EnsureOwner()) return false;
        var inventory = player.GetInventory();
        if (inventory == null) return false;
        // The callback builds a new full can and adds it only when the inventory has room.
        // Otherwise it returns false and the batch stays uncollected.
        switch (_machine.TryCollect(() =>
        {
            var can = AviationMoonshineJerrycan.NewFullCan();
            if (can == null || !inventory.CanAddItem(can, -1)) return false;
            return inventory.AddItem(can);
        }))
        {
            case StillCollectOutcome.Collected:
                SaveState();
                player.Message(MessageHud.MessageType.Center, "Collected a Moonshine Jerrycan.");
                Debug.Log("AVIATION_STILL_PRODUCTION: batch " + _machine.Serial + " collected (one full jerrycan).");
                return true;
            case StillCollectOutcome.InventoryFull:
                // This is a game localisation token, not literal text.
                player.Message(MessageHud.MessageType.Center, "$msg_inventoryfull"); return true;
            default:
                player.Message(MessageHud.MessageType.Center, _machine.Phase == StillPhase.Processing ? "Not ready yet." : "Nothing to collect.");
                return true;
        }
    }

    private void OnGameDestroyed()
    {
        // The flag makes the return happen once even if the hook fires again, and from here on
        // Update and the unload flush are skipped.
        if (_destroyedHandled) return;
        _destroyedHandled = true;
        try
        {
            var returned = _machine.Dismantle();
            // The item drops 0.9 units above the still's root.
            var position = transform.position + Vector3.up * 0.9f;
            if (returned == StillReturn.Mash) AviationMoonshineJerrycan.DropFermentedBucket(position);
            else if (returned == StillReturn.JerrycanFull) AviationMoonshineJerrycan.DropFullCan(position);
            Debug.Log("AVIATION_STILL_PRODUCTION: the still was removed or destroyed; returned: " + returned + " (once, apart from the native building refund).");
            // Dismantle() reset the machine, so the owner persists the emptied state.
            if (_nview != null && _nview.IsValid() && _nview.IsOwner()) SaveState();
        }
        catch (Exception e) { Debug.LogError("AVIATION_STILL_PRODUCTION: returning the loaded batch failed: " + e); }
    }

    internal static IEnumerable<string> Describe()
    {
        if (All.Count == 0) { yield return "No placed Copper Still is loaded."; yield break; }
        // Null entries are skipped because a destroyed Unity object compares equal to null.
        foreach (var s in All.Where(x => x != null))
            yield return string.Format("still at {0}: {1}, progress {2:F0}/{3:F0} s, batches {4}, heated now {5}, owner {6}, steam systems {7}", s.transform.position, s._machine.Phase, s._machine.ProgressSeconds, StillMachine.DurationSeconds, s._machine.Serial, s._heated, s._nview != null && s._nview.IsValid() && s._nview.IsOwner(), s._steam.ParticleSystemCount);
    }
}
