using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// One ingredient of a recipe: a prefab name and how many are consumed.
    /// </summary>
    internal sealed class ComponentRequirement
    {
        public string Prefab;
        public int Amount;
        public ComponentRequirement(string prefab, int amount)
        {
            Prefab = prefab;
            Amount = amount;
        }
    }

    internal sealed class ComponentDefinition
    {
        public AviationComponentKind Kind;
        public string PrefabName;
        public string DisplayName;
        public string Description;
        public string Station;
        public int MinStationLevel;
        /// <summary>
        /// Output, stack, quality and variants default to 1 unless set.
        /// </summary>
        public int OutputAmount = 1;
        public ComponentRequirement[] Requirements;
        public int MaxStack = 1;
        public int MaxQuality = 1;
        public int Variants = 1;
        public float Weight;
        public string[] IconNames;

        // Proportion data: the source parts the item is built from, the longest axis the item
        // should have, and the longest axis of the source on the aircraft.
        public string[] SourceParts;
        public float TargetLongestMeters;
        public float AircraftLongestMeters;

        // Display-stand placement: wall clearance and the rotations applied to the item for the
        // vertical and horizontal stand orientations.
        public float WallClearanceMeters;
        public float[] VerticalStandEuler;
        public float[] HorizontalStandEuler;
    }

    /// <summary>
    /// Shared scale values for component item models and display stands.
    /// </summary>
    internal static class AviationComponentScale
    {
        /// <summary>Every standardized item model is scaled by exactly this: the native uniform scale.</summary>
        internal const float ItemModel = 1f;

        /// <summary>Every display stand root is scaled by exactly this (identity).</summary>
        internal const float Stand = 1f;

        /// <summary>Fallback factor when exact bounds could not be read: the aircraft's longest axis
        /// over the target longest axis.</summary>
        internal static float FallbackFactor(ComponentDefinition def)
        {
            // Example: a part 2.4 m long on the aircraft with a 0.6 m target gives 4.
            return def.AircraftLongestMeters / def.TargetLongestMeters;
        }
    }
}
