/*
 * Reads and repaints the propeller tip material on the live aircraft model. Both methods find the
 * two blades by exact child name and take material slot 2 of each blade's MeshRenderer as the tip.
 * TipMaterials only collects those tips. ApplyPropellerVariant swaps each tip for the material
 * StyleMaterial builds, and writes the array back only when that material differs. A static flag
 * limits the warning about a missing tip slot to one log line.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using static Heightmap;
using static ValheimAviation.AviationAssemblyPieces;
using static ValheimAviation.AviationComponentItems;
using static ValheimAviation.AviationComponentVisual;

namespace ValheimAviation
{
    // What the live model looks like: the propeller tip materials.
    internal static class AviationAircraftAppearance
    {
        /// <summary>
        /// Exact child names searched under the root; both methods skip a blade that is not found.
        /// </summary>
        private static readonly string[] BladeNames = { "Propeller_Blade_1", "Propeller_Blade_2" };
        /// <summary>
        /// Set by the first blade that has too few slots and never cleared here, so later calls on
        /// any model stay silent.
        /// </summary>
        private static bool s_noTipSlotWarned;

        // The aircraft's own blade tip materials.
        internal static List<Material> TipMaterials(Transform root)
        {
            var tips = new List<Material>();
            foreach (string name in BladeNames)
            {
                Transform slot = FindExact(root, name);
                MeshRenderer mr = slot != null ? slot.GetComponent<MeshRenderer>() : null;
                Material[] mats = mr != null ? mr.sharedMaterials : null;
                // The tip is slot 2, so a renderer needs at least three materials. A model with
                // only two slots adds nothing, and the list can come back empty.
                if (mats != null && mats.Length > 2)
                {
                    tips.Add(mats[2]);
                }
            }
            return tips;
        }

        // Paints the tip slot of each blade over the model's own tip; returns whether the slots changed.
        internal static bool ApplyPropellerVariant(Transform root, int variant)
        {
            variant = AviationPropellerStyles.Normalize(variant);
            // After normalizing, 0 means no paint: the model's own tips stay and the method
            // returns false.
            if (variant == 0)
            {
                return false;
            }

            bool changed = false;
            foreach (string name in BladeNames)
            {
                Transform slot = FindExact(root, name);
                MeshRenderer mr = slot != null ? slot.GetComponent<MeshRenderer>() : null;
                if (mr == null)
                {
                    continue;
                }

                Material[] mats = mr.sharedMaterials;
                if (mats.Length <= 2)
                {
                    // A single one-time warning instead of one per blade.
                    if (!s_noTipSlotWarned)
                    {
                        s_noTipSlotWarned = true;
                        Debug.LogWarning(
                            "AVIATION_ASSEMBLY: the aircraft model has no separate propeller tip slot (" +
                            mats.Length + " material slot(s) on " + name +
                            "): the tip colour is carried and saved but cannot be shown on this model (use the native material preview aircraft).");
                    }

                    continue;
                }

                // Take the model's real tip under the paint, unless it is a leftover component tint.
                Material src = mats[2];
                // A tip whose name has the component-tip prefix is passed on as null, so paint
                // from an earlier pass is not used as the base of the new paint.
                Material baseTip = src != null && !src.name.StartsWith("AviationComponentTip_", StringComparison.Ordinal)
                    ? src
                    : null;
                Material paintedTip = StyleMaterial(variant, baseTip, mats[0]);
                // sharedMaterials returns a copy of the array, so assigning it back is what
                // applies the change. If StyleMaterial returns the slot's current material, the
                // blade is left alone and does not count as changed.
                if (paintedTip != null && !ReferenceEquals(paintedTip, src))
                {
                    mats[2] = paintedTip;
                    mr.sharedMaterials = mats;
                    changed = true;
                }
            }

            return changed;
        }
    }
}
