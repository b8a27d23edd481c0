using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimAviation
{
    /// <summary>
    /// One paid requirement line of the build recipe. ShownNatively lines appear in the
    /// native build-menu panel; the others are hidden from it.
    /// </summary>
    internal sealed class AssemblyRequirement
    {
        public string Prefab;
        public int Amount;
        public bool RandomChoice;
	        public bool ShownNatively;

        /// <summary>
        /// By default a line is neither the random choice nor shown in the native panel.
        /// </summary>
        public AssemblyRequirement(string prefab, int amount, bool randomChoice = false,
	            bool shownNatively = false)
        {
            Prefab = prefab;
            Amount = amount;
	            RandomChoice = randomChoice;
	            ShownNatively = shownNatively;
        }
    }

    internal static class AviationAssemblyCatalog
    {
        /// <summary>
        /// Where the piece is registered: the hammer's Misc tab, built at the workbench.
        /// </summary>
        internal const string PieceTable = "Hammer";
        internal const string Category = "Misc";
        internal const string Station = "piece_workbench";

        /// <summary>
        /// The documented workbench level for this recipe. Not enforced.
        /// </summary>
        internal const int StationLevelDocumented = 1; // biplane documented recipe level

        internal const string PiecePrefabNameValue = "AviationAircraft_Biplane";
        internal const string PieceDisplayName = "Biplane";

        /// <summary>
        /// 6 slots - 1 for the station = 5. The catalog shows exactly 5 rows natively (engine,
        /// tank, propeller, RoundLog, FineWood), so the limit is already reached.
        /// </summary>
        internal static int MaxNativeRequirements => HudRequirementSlots - 1;

        /// <summary>Rows shown in the native panel; one of them is the paid propeller choice.</summary>
        internal static IEnumerable<AssemblyRequirement> NativeRequirements => Requirements.Where(r => r.ShownNatively);

        /// <summary>Paid resources hidden from the native panel.</summary>
        internal static IEnumerable<AssemblyRequirement> HiddenRequirements => Requirements.Where(r => !r.ShownNatively);

        internal static string PiecePrefabName => PiecePrefabNameValue;
        internal static string DisplayName => PieceDisplayName;

        internal static string Description =>
            "A biplane. Uses one engine, one fuel tank and one propeller of any colour (its tips "
            + "colour the aircraft) and the materials listed. Build it near a workbench on open "
            + "ground. The tank starts empty: bring Moonshine.";

        internal const string IconName = "AviationBiplane";

        /// <summary>Prefab names of the shared materials.</summary>
        internal const string CoreWood = "RoundLog";
        internal const string FineWood = "FineWood";
        internal const string DeerHide = "DeerHide";
        internal const string LeatherScraps = "LeatherScraps";
        internal const string Resin = "Resin";
        internal const string BronzeNails = "BronzeNails";

        /// <summary>
        /// The build HUD has this many resource slots; the station takes the last one.
        /// </summary>
        internal const int HudRequirementSlots = 6;

        /// <summary>
        /// Retired prefab names; the Biplane piece name must not collide with them.
        /// </summary>
        internal static readonly string[] RetiredPiecePrefabNames =
        {
            "AviationAircraft_Red", "AviationAircraft_Blue", "AviationAircraft_Unpainted",
            "AviationAircraft_Black", "AviationAircraft_White"
        };
        /// <summary>
        /// Declaration order is the build window's row order. Every line here is paid; exactly
        /// one is the randomly chosen propeller.
        /// </summary>
        internal static readonly AssemblyRequirement[] Requirements =
        {
            new AssemblyRequirement("AviationEngineItem", 1, false, true),
            new AssemblyRequirement("AviationFuelTankItem", 1, false, true),
            new AssemblyRequirement("AviationPropellerItem", 1, true, true),
            new AssemblyRequirement("RoundLog", 6, false, true),
            new AssemblyRequirement("FineWood", 20, false, true),
            new AssemblyRequirement("DeerHide", 5, false, false),
            new AssemblyRequirement("LeatherScraps", 30, false, false),
            new AssemblyRequirement("Resin", 20, false, false),
            new AssemblyRequirement("BronzeNails", 20, false, false)
        };

        /// <summary>
        /// Unity instantiation appends "(Clone)", so "AviationAircraft_Biplane(Clone)" also
        /// matches. The comparison is ordinal and case-sensitive.
        /// </summary>
        internal static bool IsBiplanePieceName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (name.EndsWith("(Clone)", StringComparison.Ordinal))
                name = name.Substring(0, name.Length - "(Clone)".Length);
            return name == PiecePrefabNameValue;
        }

        /// <summary>
        /// Structural self-checks. Returns null when the catalog is well formed.
        /// </summary>
        internal static string Validate()
        {
            // Checks run in order and the first problem found is returned.
            var seen = new HashSet<string>();
            foreach (AssemblyRequirement r in Requirements)
            {
                // A null prefab prints as empty quotes in the message.
                if (string.IsNullOrEmpty(r.Prefab) || r.Amount <= 0)
                {
                    return "requirement '" + r.Prefab + "' has no id or amount";
                }
                // Each prefab may appear only once.
                if (!seen.Add(r.Prefab)) return "requirement '" + r.Prefab + "' is listed twice";
            }
            if (Requirements.Count(r => r.RandomChoice) != 1)
            {
                return "exactly one requirement must be the chosen propeller";
            }
            // Single cannot throw here because the count check above guarantees exactly one choice
            // line. Keep that check first.
            if (!Requirements.Single(r => r.RandomChoice).ShownNatively)
            {
                return "the propeller line must be shown in the native panel";
            }
            // At least one native row is required too, and at most MaxNativeRequirements.
            if (NativeRequirements.Count() > MaxNativeRequirements || !NativeRequirements.Any())
            {
                return "the native requirement panel can show at most " + MaxNativeRequirements
                    + " resources (the station takes the last of " + HudRequirementSlots + " slots)";
            }
            // string.Equals is ordinal and case-sensitive here.
            if (!Requirements.Single(r => r.RandomChoice).Prefab.Equals(
                "AviationPropellerItem"))
            {
                return "the chosen line must be the propeller";
            }
            if (RetiredPiecePrefabNames.Contains(PiecePrefabName))
            {
                return "the Biplane piece name collides with a retired entry";
            }
            return null;
        }
    }
}
