/*
 * Gives each copy of the assembly ghost its materials when it wakes. It finds the AircraftVisual
 * child, applies the native material preview, then paints the propeller tips with Variant.
 */
using System;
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

namespace ValheimAviation
{
    // The assembly ghost carries its own style marker so its placement hologram shows
    // the painted prop.
    internal sealed class AviationAssemblyGhost : MonoBehaviour
    {
        /// <summary>
        /// A public field, so Unity serializes it and copies instantiated from the prefab keep the
        /// value set on it.
        /// </summary>
        public int Variant = AviationCraftPolicy.DefaultPropellerVariant;

        private void Awake()
        {
            // Any exception is logged and the ghost keeps its current materials; a root without
            // the child returns quietly.
            try
            {
                Transform visual = transform.Find("AircraftVisual");
                if (visual == null)
                {
                    return;
                }

                AviationNativeMaterialPreview.TryApply(visual.gameObject);
                AviationAircraftAppearance.ApplyPropellerVariant(visual, Variant);
            }
            catch (Exception e)
            {
                Debug.LogWarning("AVIATION_ASSEMBLY: the build ghost could not be given its materials (it keeps the placeholders): " + e.Message);
            }
        }
    }
}
