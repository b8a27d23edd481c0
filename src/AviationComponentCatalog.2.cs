/*
 * Holds the fixed definitions of the three aircraft components: their crafting station and level,
 * material requirements, weight, display sizes, icons, source model parts and item stand
 * rotations. Get and TryFindByPrefab look entries up in the All array by kind or by prefab name,
 * and BlenderToAircraft reorders coordinate axes. Validate walks the whole table and also checks
 * every source part against AviationMaterialPreviewMap.Parts. It returns the first failure message
 * it finds, so a caller can refuse to register the items when it is not null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimAviation
{
    // The aircraft components: crafted in the world and usable as an item stand display.
    internal static class AviationComponentCatalog
    {
        /// <summary>
        /// Validate accepts only these two station strings, so a component placed at any other
        /// station fails with "unknown station".
        /// </summary>
        internal const string ForgeStation = "forge";
        internal const string WorkbenchStation = "piece_workbench";

        /// <summary>
        /// The constant names are not always the strings they hold: CoreWood is "RoundLog" and
        /// AncientBark is "ElderBark". Requirements are matched by these strings, not by the
        /// constant names.
        /// </summary>
        internal const string Iron = "Iron";
        internal const string Tin = "Tin";
        internal const string Copper = "Copper";
        internal const string FineWood = "FineWood";
        internal const string CoreWood = "RoundLog";
        internal const string AncientBark = "ElderBark";

        /// <summary>
        /// Validate requires these prefab names to be distinct. TryFindByPrefab matches them
        /// ordinally, so the case must agree exactly.
        /// </summary>
        internal const string EnginePrefab = "AviationEngineItem";
        internal const string FuelTankPrefab = "AviationFuelTankItem";
        internal const string PropellerPrefab = "AviationPropellerItem";

        /// <summary>
        /// Get relies on each Kind appearing exactly once in this array. The propeller takes its
        /// Variants and IconNames from AviationPropellerStyles, 5 and five names, which keeps the
        /// one-icon-per-variant check satisfied.
        /// </summary>
        internal static readonly ComponentDefinition[] All = new ComponentDefinition[]
        {
            new ComponentDefinition
            {
                // Validate requires AircraftLongestMeters to be at least TargetLongestMeters. For
                // the engine 1.091 is at least 0.55, so it passes, and one variant needs exactly
                // one icon name.
                Kind              = AviationComponentKind.Engine,
                PrefabName        = EnginePrefab,
                DisplayName       = "Aircraft Engine",
                Description       = "A crude four-cylinder aircraft engine with its exhaust. One is used up when you assemble an aircraft with the hammer. Can be shown on an item stand.",
                Station           = ForgeStation,
                MinStationLevel   = 3,
                Requirements      = new[]
                {
                    new ComponentRequirement(Iron, 20),
                    new ComponentRequirement(Tin, 3),
                    new ComponentRequirement(AncientBark, 2)
                },
                Weight            = 60f,
                Variants          = 1,
                IconNames         = new[] { "AviationEngine" },
                SourceParts       = new[]
                {
                    "Engine_Crankcase", "Engine_Cylinder_1", "Engine_Cylinder_2",
                    "Engine_Cylinder_3", "Engine_Cylinder_4", "Engine_Exhaust",
                    "Engine_Shaft", "Engine_Detail_Hardware", "Engine_Detail_Leads",
                    "Engine_Detail_Ancillaries"
                },
                TargetLongestMeters     = 0.55f,
                AircraftLongestMeters   = 1.091f,
                VerticalStandEuler      = new[] { 0f, 90f, 0f },
                HorizontalStandEuler    = new[] { 0f, 0f, 0f }
            },
            new ComponentDefinition
            {
                Kind              = AviationComponentKind.FuelTank,
                PrefabName        = FuelTankPrefab,
                DisplayName       = "Aircraft Fuel Tank",
                Description       = "A beaten-copper fuel tank with its filler neck and cap. One is used up when you assemble an aircraft with the hammer. Can be shown on an item stand.",
                Station           = ForgeStation,
                MinStationLevel   = 3,
                Requirements      = new[]
                {
                    new ComponentRequirement(Copper, 5),
                    new ComponentRequirement(Tin, 1)
                },
                Weight            = 15f,
                Variants          = 1,
                IconNames         = new[] { "AviationFuelTank" },
                SourceParts       = new[] { "Frame_FuelTank_Copper", "Frame_TankFillerCap" },
                TargetLongestMeters     = 0.38f,
                AircraftLongestMeters   = 0.511f,
                VerticalStandEuler      = new[] { 0f, 0f, 0f },
                HorizontalStandEuler    = new[] { 0f, 0f, 0f }
            },
            new ComponentDefinition
            {
                Kind              = AviationComponentKind.Propeller,
                PrefabName        = PropellerPrefab,
                DisplayName       = "Aircraft Propeller",
                Description       = "A carved two-blade timber propeller. Choose its tip style when crafting: Unpainted (the default), Red, Blue, Black or White. The recipe and stats are the same for every style. One is used up when you assemble an aircraft with the hammer, and the aircraft keeps its tip colour (if you carry several propellers, one is chosen at random). Can be shown on an item stand.",
                Station           = WorkbenchStation,
                MinStationLevel   = 4,
                Requirements      = new[]
                {
                    new ComponentRequirement(FineWood, 5),
                    new ComponentRequirement(CoreWood, 2),
                    new ComponentRequirement(Iron, 1)
                },
                Weight            = 8f,
                Variants          = AviationPropellerStyles.Count,
                IconNames         = AviationPropellerStyles.IconNames,
                SourceParts       = new[]
                {
                    "Propeller_Blade_1", "Propeller_Blade_2", "Propeller_Hub",
                    "Propeller_Detail_HubPlate"
                },
                TargetLongestMeters     = 0.9f,
                AircraftLongestMeters   = 2.05f,
                WallClearanceMeters     = 0.0015f,
                VerticalStandEuler      = new[] { 0f, 180f, 0f },
                HorizontalStandEuler    = new[] { -90f, 0f, 0f }
            }
        };

        // Tighter world-aircraft bounds for the exhaust, in aircraft space
        // (min x, min y, min z, max x, max y, max z).
        internal static readonly Dictionary<string, float[]> TightAircraftBounds =
            new Dictionary<string, float[]>
            {
                ["Engine_Exhaust"] = new[] { -1.3762f, -0.3335f, 2.1573f, -0.6625f, 0.47320f, 2.27200f }
            };

        /// <summary>
        /// Single throws InvalidOperationException if no entry has this kind or if more than one
        /// does, rather than returning null.
        /// </summary>
        internal static ComponentDefinition Get(AviationComponentKind kind)
        {
            return All.Single(d => d.Kind == kind);
        }

        /// <summary>
        /// Returns a new array and reorders the axes as (-y, z, x). For example, (1, 2, 3) becomes
        /// (-2, 3, 1).
        /// </summary>
        internal static float[] BlenderToAircraft(float x, float y, float z)
        {
            return new[] { -y, z, x };
        }

        // A local resolver for plain crafted items; this only uses prefabs we register.
        internal static bool TryFindByPrefab(string prefabName, out ComponentDefinition def)
        {
            // FirstOrDefault leaves def null when nothing matches. Because the comparison is
            // ordinal, "aviationengineitem" finds nothing, and a null prefabName also matches no
            // non-empty name.
            def = All.FirstOrDefault(d => string.Equals(d.PrefabName, prefabName, StringComparison.Ordinal));
            return def != null;
        }

        // Static sanity checks. Returns a failure reason, or null when all is well.
        internal static string Validate()
        {
            // The whole-catalog checks run before the per-item loop. Distinct uses the default
            // ordinal comparison, so names differing only in letter case count as different.
            if (All.Length != 3) return "exactly three components are specified";
            if (All.Select(d => d.PrefabName).Distinct().Count() != All.Length) return "duplicate prefab names";
            if (All.Select(d => d.DisplayName).Distinct().Count() != All.Length) return "duplicate display names";

            foreach (var c in All)
            {
                if (string.IsNullOrEmpty(c.PrefabName) || string.IsNullOrEmpty(c.DisplayName) || string.IsNullOrEmpty(c.Description))
                    return $"{c.Kind}: incomplete identity";
                // Each component must yield one item per craft, with stack size 1 and quality 1.
                if (c.OutputAmount != 1 || c.MaxStack != 1 || c.MaxQuality != 1)
                    return $"{c.Kind}: one item per craft, stack 1, quality 1 only";
                // This rejects a null or empty list, a requirement with a blank prefab, and an
                // amount of zero or less. Only then does the next check read Requirements without
                // a null guard.
                if (c.Requirements == null || c.Requirements.Length == 0 ||
                    c.Requirements.Any(r => string.IsNullOrEmpty(r.Prefab) || r.Amount <= 0))
                    return $"{c.Kind}: bad requirements";
                // This catches the same material listed twice, such as two separate Iron entries,
                // instead of one combined amount.
                if (c.Requirements.Select(r => r.Prefab).Distinct().Count() != c.Requirements.Length)
                    return $"{c.Kind}: a requirement is listed twice";
                if (c.Weight <= 0f || c.TargetLongestMeters <= 0f)
                    return $"{c.Kind}: bad weight or size";
                if (c.AircraftLongestMeters < c.TargetLongestMeters)
                    return $"{c.Kind}: the stand display must not be smaller than the compact item";
                // The clearance must lie in the closed range 0 to 0.1. The propeller's 0.0015
                // passes.
                if (c.WallClearanceMeters < 0f || c.WallClearanceMeters > 0.1f)
                    return $"{c.Kind}: the wall clearance must be a small non-negative distance";
                // The icon count must equal Variants exactly. Five propeller styles therefore need
                // five non-empty icon names.
                if (c.Variants < 1 || c.IconNames == null || c.IconNames.Length != c.Variants ||
                    c.IconNames.Any(string.IsNullOrEmpty))
                    return $"{c.Kind}: one icon per variant is required";
                if (c.SourceParts == null || c.SourceParts.Length == 0 ||
                    c.SourceParts.Distinct().Count() != c.SourceParts.Length)
                    return $"{c.Kind}: bad source parts";
                // StandOffset and Matrix index these arrays as x, y and z, so each rotation must
                // hold exactly three angles.
                if (c.VerticalStandEuler == null || c.VerticalStandEuler.Length != 3 ||
                    c.HorizontalStandEuler == null || c.HorizontalStandEuler.Length != 3)
                    return $"{c.Kind}: stand rotations need three angles";
                if (c.Station != ForgeStation && c.Station != WorkbenchStation)
                    return $"{c.Kind}: unknown station";
                foreach (var part in c.SourceParts)
                {
                    // Each part path must appear exactly once in the material map. A missing path
                    // and a duplicated path both fail.
                    if (AviationMaterialPreviewMap.Parts.Count(p => p.Path == part) != 1)
                        return $"{c.Kind}: part {part} is not exactly once in the accepted material map";
                }
                // Bounds are checked only under the component that owns the part, so
                // Engine_Exhaust is checked once, during the engine's pass.
                foreach (var part in TightAircraftBounds.Keys)
                {
                    if (!c.SourceParts.Contains(part)) continue;
                    // The entry must hold six values, with each minimum strictly below the maximum
                    // on the same axis. For the exhaust, -1.3762 < -0.6625, -0.3335 < 0.4732 and
                    // 2.1573 < 2.272, so it passes.
                    if (TightAircraftBounds[part].Length != 6 ||
                        TightAircraftBounds[part][0] >= TightAircraftBounds[part][3] ||
                        TightAircraftBounds[part][1] >= TightAircraftBounds[part][4] ||
                        TightAircraftBounds[part][2] >= TightAircraftBounds[part][5])
                        return $"{c.Kind}: bad tight bounds for {part}";
                }
            }

            // Null signals success. Any failure above returns at once, so only the first problem
            // is ever reported.
            return null;
        }
    }
}
