using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// Destruction salvage: when an aircraft is destroyed, the lines of its
    /// receipt are spilled onto the ground as real `ItemDrop`s at the wreck
    /// site. Stack splitting is `AviationSalvagePolicy`; this class is only
    /// the loader behind it. Drops spawn above the wreck centre on a spiral
    /// (`DropPosition`) and are capped per aircraft.
    /// </summary>
    internal static class AviationSalvage
    {
        // Drops spawn this high above the wreck centre with a spiral
        // spread; the per-aircraft cap bounds a pathological receipt.
        internal const float DropHeightMeters = 1.6f;
        internal const float SpreadMeters = 1.1f;
        /// <summary>
        /// Counts successful drops across all lines, not lines.
        /// </summary>
        internal const int MaxDropsPerAircraft = 24;

        /// <summary>Test seam: when non-null it replaces the ObjectDB item
        /// prefab lookup.</summary>
        internal static Func<string, GameObject>
            ItemPrefabLookup;

        /// <summary>Test seam: when non-null it REPLACES the real world drop,
        /// and its return value counts
        /// as "dropped", so `Release` is testable with no `ItemDrop` physics in
        /// the loop. Production leaves this null and spills real drops.</summary>
        internal static Func<GameObject, int, int, Vector3, bool>
            DropOverride;

        private static GameObject Lookup(string id)
        {
            if (ItemPrefabLookup != null)
            {
                return ItemPrefabLookup(id);
            }
            return ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(id) : null;
        }

        /// <summary>Where the drop with the given index lands: the first
        /// straight above the centre, the rest on a golden-angle spiral, each
        /// a little higher than the one before.</summary>
        internal static Vector3 DropPosition(Vector3 centre, int index)
        {
            if (index == 0)
            {
                return centre + Vector3.up * DropHeightMeters;
            }
            // The golden angle in radians, with radius growing as sqrt(index), spreads drops
            // evenly. Example: index 1 lands 1.1 m out at 1.65 m; index 4 lands 2.2 m out at 1.8
            // m.
            float angle = index * 2.3999631f;
            float radius = SpreadMeters * Mathf.Sqrt(index);
            return centre + new Vector3(
                Mathf.Cos(angle) * radius,
                DropHeightMeters + 0.05f * index,
                Mathf.Sin(angle) * radius);
        }

        /// <summary>
        /// Drops every line of the receipt at the wreck centre, split into
        /// stacks, up to MaxDropsPerAircraft drops. A line whose item prefab
        /// is unknown or fails is skipped; the others continue. Returns the
        /// number of drops made.
        /// </summary>
        internal static int Release(
            AviationReceiptLine[] receipt,
            Vector3 centre,
            string aircraftId,
            string source)
        {
            int dropped = 0;
            var returnedLines = new List<string>();
            foreach (AviationReceiptLine line in receipt)
            {
                // A throw partway through a line leaves that line's earlier drops in the world and
                // counted, but the line is not listed in the report.
                try
                {
                    GameObject prefab = Lookup(line.Prefab);
                    ItemDrop drop = prefab != null
                        ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null || drop.m_itemData == null ||
                        drop.m_itemData.m_shared == null)
                    {
                        UnityEngine.Debug.LogWarning(
                            "AVIATION_SALVAGE: item prefab '" + line.Prefab +
                            "' is not available - that line of the receipt " +
                            "is not returned.");
                        continue;
                    }
                    ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                    // The variant is kept only when 1 ≤ variant < m_variants. An item with 0 or 1
                    // variants always gets 0.
                    int variant = line.Variant > 0 &&
                        line.Variant < System.Math.Max(1, shared.m_variants)
                        ? line.Variant : 0;
                    foreach (int stack in AviationSalvagePolicy.SplitStacks(
                        line.Amount, shared.m_maxStackSize))
                    {
                        // The break ends only this line's stacks. Each later line hits the cap on
                        // its first stack and logs it again.
                        if (dropped >= MaxDropsPerAircraft)
                        {
                            UnityEngine.Debug.LogWarning(
                                "AVIATION_SALVAGE: the per-aircraft drop cap " +
                                "(" + MaxDropsPerAircraft + ") was reached; " +
                                "the rest of the receipt is not returned.");
                            break;
                        }
                        // Positions are indexed by successful drops, so a failed drop leaves no
                        // gap in the spiral.
                        Vector3 at = DropPosition(centre, dropped);
                        if (DropOverride != null)
                        {
                            // A false result is not counted, and the next stack reuses the same
                            // position.
                            if (DropOverride(prefab, stack, variant, at))
                            {
                                dropped++;
                            }
                            continue;
                        }
                        ItemDrop.ItemData inst = drop.m_itemData.Clone();
                        inst.m_dropPrefab = prefab;
                        inst.m_stack = stack;
                        inst.m_variant = variant;
                        // The world level is narrowed to a byte.
                        inst.m_worldLevel = (byte)Game.m_worldLevel;
                        ItemDrop made = ItemDrop.DropItem(
                            inst, stack, at, Quaternion.identity);
                        // A null result is not counted.
                        if (made != null)
                        {
                            dropped++;
                        }
                    }
                    // Lists the requested amount even when the cap or failed drops cut it short.
                    // Propeller lines always show their style name, including variant 0.
                    returnedLines.Add(line.Amount + "x " + line.Prefab +
                        (line.Variant > 0 || line.Prefab ==
                            "AviationPropellerItem"
                            ? " (" + AviationPropellerStyles.NameOf(
                                line.Variant) + ")" : ""));
                }
                catch (Exception error)
                {
                    // Salvage never breaks the destruction around it.
                    UnityEngine.Debug.LogWarning(
                        "AVIATION_SALVAGE: returning '" + line.Prefab +
                        "' failed (" + error.Message +
                        "); the other lines continue.");
                }
            }
            string what = "AVIATION_SALVAGE: aircraft " + aircraftId +
                " destroyed (" + source + "): returned " + dropped +
                " item drop(s): " + string.Join(", ", returnedLines.ToArray()) +
                ". (Moonshine is never returned.)";
            DebugLog.Add(what);
            // Only the newest 32 reports are kept; the oldest is dropped first.
            if (DebugLog.Count > 32)
            {
                DebugLog.RemoveAt(0);
            }
            UnityEngine.Debug.Log(what);
            return dropped;
        }

        internal static void DebugReset()
        {
            // Clears both test seams so later calls use the real ObjectDB and real drops.
            ItemPrefabLookup = null;
            DropOverride = null;
            DebugLog.Clear();
        }

        // The last salvage reports, at most 32.
        internal static readonly List<string> DebugLog =
            new List<string>();
    }
}
