using System;
using System.Linq;

namespace ValheimAviation
{
    /// One line of the recipe cost: a REAL game item and how many of it.
    internal sealed class StillRequirement
    {
        /// <summary>
        /// Prefab must name a real item; Validate rejects an empty name or a non-positive amount.
        /// </summary>
        public readonly string Prefab;
        public readonly int Amount;

        public StillRequirement(string prefab, int amount)
        {
            Prefab = prefab;
            Amount = amount;
        }
    }

    /// The pure, unit-testable evidence for the copper still: its build cost and
    /// station and category, its vanilla effect donor, and the geometry the
    /// finished model is checked against. No Unity, no GameObject --
    /// the recipe type and every name are resolved by the registration seam.
    internal static class AviationCopperStillCatalog
    {
        internal const string PrefabName = "AviationCopperStill";
        internal const string ModelPrefabName = "AviationCopperStillModel";
        internal const string BundleFileName = "copper_still.assetbundle";
        internal const string IconResourceName = "ValheimAviation.CopperStill.AviationCopperStill.png";
        internal const string DisplayName = "Copper Still";
        internal const string Description =
            "A beaten-copper still on an iron stand with a wooden condenser barrel " +
            "and a copper coil. Build it over a campfire. Add one Fermented " +
            "Moonshine Mash at the lid, keep a fire burning under the vessel for " +
            "180 seconds, then collect a Moonshine Jerrycan at the outlet.";
        internal const string PieceTable = "Hammer";
        internal const int CategoryCrafting = 1; // Category.Crafting by game identity
        internal const int UsageTagCrafting = 2;
        internal const string Station = "piece_workbench";
        internal const int StationLevelProvisional = 1;
        internal const string StationNeighbourhood = "piece_workbench in range (any level)";
        internal const bool RecoverResources = true;

        /// The wear health of the placed still.
        internal const float WearHealth = 200f;

        /// The vanilla piece whose effects the still borrows.
        internal const string EffectDonor = "piece_cauldron";

        /// The lid part and the named roots and markers of the model.
        internal const string LidPartName = "Still_Lid";
        internal const string CollidersRootName = "Colliders";
        internal const string MarkersRootName = "Markers";
        internal const string MarkerLidInput = "Marker_LidInput";
        internal const string MarkerOutletCollect = "Marker_OutletCollect";
        internal const string MarkerHeatProbe = "Marker_HeatProbe";

        /// The two steam markers: the condenser end and the lid.
        internal const string MarkerCondenserSteam = "Marker_CondenserSteam";
        internal const string MarkerLidSteam = "Marker_LidSteam";

        internal const string PlacementBaseColliderName = "Collider_PlacementBase";

        internal const float AvatarHeadTop = 1.905f;
        internal const float AvatarCapsuleHeight = 1.85f;
        internal const float AvatarCapsuleRadius = 0.49f;

        /// The still's height.
        internal const float PeakHeight = 2.0066f;

        /// The lowest point of the vessel (the still body's bottom rim).
        internal const float VesselLowestY = 0.50f;

        /// Half edge of the square fire box under the vessel.
        internal const float FireBoxHalf = 0.70f;
        /// The rounded-corner radius of the fire box.
        internal const float FireCornerRadius = 0.9899f;
        /// The top of the flame: the vessel's lowest point.
        internal const float FireFlameTop = VesselLowestY;

        /// The radius of the stand's feet.
        internal const float FootPadRadius = 0.062f;

        /// <summary>
        /// BarrelCentreX − BarrelStandHalf = −1.35 − 0.38 = −1.73, the model's lowest X in
        /// BoundsLo.
        /// </summary>
        internal const float BarrelCentreX = -1.35f;
        internal const float BarrelRadiusMid = 0.318f;
        internal const float BarrelStandHalf = 0.38f;
        internal const float BarrelTopY = 1.40f;
        /// <summary>
        /// The barrel spans 1.40 − 0.62 = 0.78 in height.
        /// </summary>
        internal const float BarrelBaseY = 0.62f;

        /// The accepted triangle range of the model.
        internal const int MaxTriangles = 12000;
        /// <summary>
        /// The model's triangle count must lie between 3000 and 12000.
        /// </summary>
        internal const int MinTriangles = 3000;

        /// The tuning of the three soot clones.
        internal const float SootMetallic = 0.25f;
        /// <summary>
        /// Tune writes these to the soot clones.
        /// </summary>
        internal const float SootSmoothness = 0.18f;
        internal const float SootMidMetallic = 0.6f;
        internal const float SootMidSmoothness = 0.3f;
        internal const float SootLightMetallic = 0.85f;
        internal const float SootLightSmoothness = 0.4f;

        /// Soot is placed by height below the vessel's lowest rim: the gradient
        /// band of the bake is bounded by these cuts.
        internal const float SootDarkBelow = 0.575f; // StillMaterialRole.Soot below this height
        /// <summary>
        /// The bands rise from the vessel's lowest point at 0.50: Soot up to 0.575, SootMid to
        /// 0.645, SootLight to 0.720, plain Copper above. Each band is 0.07 to 0.075 high, and the
        /// cuts must stay in rising order.
        /// </summary>
        internal const float SootMidBelow = 0.645f;  // StillMaterialRole.SootMid below this height
        internal const float SootLightBelow = 0.720f; // StillMaterialRole.SootLight below this height

        /// The owned iron copy keeps the donor's own rough forged read; only its
        /// darkness changes.
        internal const float IronMetallic = 0.5f;
        /// <summary>
        /// Tune writes these to the iron clone: metallic 0.5 and smoothness 0.35.
        /// </summary>
        internal const float IronSmoothness = 0.35f;

        /// The thin placing slab under the still.
        internal const float PlacementSlabThickness = 0.02f;
        /// <summary>
        /// A half edge of 0.15 gives a 0.30 × 0.30 slab, 0.02 thick.
        /// </summary>
        internal const float PlacementSlabHalf = 0.15f;

        /// The recipe cost.
        internal static readonly StillRequirement[] Requirements =
        {
            new StillRequirement("Copper", 30),
            new StillRequirement("Iron", 5),
            new StillRequirement("FineWood", 15),
            new StillRequirement("Resin", 10),
        };

        /// <summary>
        /// Each name must match a model transform exactly and have a SlotsOf entry. Validate
        /// rejects duplicates and names without slots, and the order does not matter to Apply.
        /// </summary>
        internal static readonly string[] PartNames =
        {
            "Still_Vessel", "Still_Lid", "Still_Stand", "Still_Pipework", "Still_Barrel", "Still_BarrelStand",
        };

        /// <summary>
        /// This repeats the Marker* constants as literals, and Validate only checks that they are
        /// distinct.
        /// </summary>
        internal static readonly string[] MarkerNames =
        {
            "Marker_LidInput", "Marker_OutletCollect", "Marker_HeatProbe", "Marker_CondenserSteam", "Marker_LidSteam",
        };

        /// The model's bounds (X, Y, Z).
        internal static readonly float[] BoundsLo = { -1.73f, 0f, -0.99731f };
        /// <summary>
        /// The top, 2.00662, is PeakHeight to four decimals. X starts at the barrel stand's outer
        /// edge, −1.73.
        /// </summary>
        internal static readonly float[] BoundsHi = { 1.142f, 2.00662f, 0.99731f };

        /// One donor per material role, named with prefab, child path, material and shader.
        internal static readonly StillDonor[] Donors =
        {
            new StillDonor
            {
                // Four roles share this material, and Resolve makes a separate clone for each, so
                // tuning one never touches another.
                Role = StillMaterialRole.Copper,
                Prefab = "piece_MeadCauldron",
                ChildPath = "new/default",
                MaterialName = "MeadCauldron_MAT",
                ShaderName = "Standard",
                Why = "the Mead Ketill's beaten-copper bowl (meadcauldron_d mottled copper region, meadcauldron_n hammered grain and rivet row, metallic 1, smoothness 0.48): the accepted fuel-tank copper; the still's UVs sample only its copper region (u 0.19-0.86, hammered-grain band v 0.40-0.66, rivet row v 0.77-0.83)",
            },
            new StillDonor
            {
                Role = StillMaterialRole.Soot,
                Prefab = "piece_MeadCauldron",
                ChildPath = "new/default",
                MaterialName = "MeadCauldron_MAT",
                ShaderName = "Standard",
                Why = "a SECOND owned clone of the same copper, darkened and roughened to soot (colour 0.10 / 0.085 / 0.075, metallic 0.25, smoothness 0.18): the flame side of the bowl below the stand ring and the dark bore inside the open outlet",
            },
            new StillDonor
            {
                Role = StillMaterialRole.SootMid,
                Prefab = "piece_MeadCauldron",
                ChildPath = "new/default",
                MaterialName = "MeadCauldron_MAT",
                ShaderName = "Standard",
                Why = "a THIRD owned clone of the same copper at a mid soot level (colour 0.36 / 0.32 / 0.30, metallic 0.60, smoothness 0.30): the middle band of the soot gradient on the lowest part of the bowl",
            },
            new StillDonor
            {
                Role = StillMaterialRole.SootLight,
                Prefab = "piece_MeadCauldron",
                ChildPath = "new/default",
                MaterialName = "MeadCauldron_MAT",
                ShaderName = "Standard",
                Why = "a FOURTH owned clone of the same copper at a faint soot level (colour 0.68 / 0.62 / 0.58, metallic 0.85, smoothness 0.40): the top of the soot gradient, so the dark underside fades into plain copper instead of ending in a line",
            },
            new StillDonor
            {
                Role = StillMaterialRole.Iron,
                Prefab = "Iron",
                ChildPath = "model",
                MaterialName = "iron",
                ShaderName = "Standard",
                Why = "the iron bar's forged grey (iron 64px + iron_n): the stand, the lid rim, handle and rivets; the quiet iron window (u 0.516-0.703, v 0.391-0.578) is sampled; darkened on the owned clone",
            },
            new StillDonor
            {
                Role = StillMaterialRole.Barrel,
                Prefab = "Cart",
                ChildPath = "load/barrel",
                MaterialName = "barrel_iron",
                ShaderName = "Custom/Piece",
                Why = "the game's own barrel atlas (barrellDiffuse 64px: red-brown staves with four painted grey hoops, a metal map white on the hoops): the staves window (rows 40.5-45.5) for the barrel wood and its stand, the accepted hoop band (rows 48.4-49.6) for the iron hoops; vertex ripple and value noise forced off",
            },
        };

        /// <summary>
        /// These are RGB in 0 to 1, the same colours quoted in the donors' Why text. SetColor reads
        /// the first three entries and forces alpha to 1.
        /// </summary>
        internal static readonly float[] SootColor = { 0.1f, 0.085f, 0.075f };
        internal static readonly float[] SootMidColor = { 0.36f, 0.32f, 0.3f };
        internal static readonly float[] SootLightColor = { 0.68f, 0.62f, 0.58f };
        internal static readonly float[] IronColor = { 0.55f, 0.56f, 0.6f };

        /// The part -> material roles map, the one authority for every renderer's
        /// slots. The donors -- the Mead Ketill's new/default
        /// material, the Iron item model's material and the Cart's barrel_iron --
        /// are NAMED in Donors and resolved at use; a donor that does not arrive
        /// keeps the model's own placeholder. Each role gets a fresh
        /// clone, so a game material is never recoloured by this still.
        internal static StillMaterialRole[] SlotsOf(string part)
        {
            // An array's index is the renderer's material slot index. Its length must equal the
            // renderer's material count, or Apply skips the part. A new array is built on each
            // call.
            switch (part)
            {
                case "Still_Vessel":
                    // The copper comes first, then the soot gradient from faint to dark.
                    return new[] { StillMaterialRole.Copper, StillMaterialRole.SootLight, StillMaterialRole.SootMid, StillMaterialRole.Soot };
                case LidPartName:
                    return new[] { StillMaterialRole.Copper, StillMaterialRole.Iron };
                case "Still_Stand":
                    return new[] { StillMaterialRole.Iron };
                case "Still_Pipework":
                    return new[] { StillMaterialRole.Copper, StillMaterialRole.Soot };
                case "Still_Barrel":
                    return new[] { StillMaterialRole.Barrel };
                case "Still_BarrelStand":
                    return new[] { StillMaterialRole.Barrel };
                default:
                    // An unknown part gets null, which Validate reports for any part listed in
                    // PartNames.
                    return null;
            }
        }

        /// The name the owned clone of a role carries: "AviationStill_" + role.
        internal static string PlaceholderMaterialName(StillMaterialRole role) => "AviationStill_" + role;

        /// Null when the definition is complete enough to build and set
        /// up; otherwise a short reason (for the in-game summary and the tests).
        internal static string Validate()
        {
            // The checks run in order and the first failing reason is returned.
            if (string.IsNullOrEmpty(PrefabName) || string.IsNullOrEmpty(ModelPrefabName) ||
                string.IsNullOrEmpty(BundleFileName) || string.IsNullOrEmpty(DisplayName))
            {
                return "an identity name is empty";
            }
            // Adding or removing a cost line fails here until this count changes with it.
            if (Requirements.Length != 4)
            {
                return "the cost must have exactly four lines";
            }
            if (Requirements.GroupBy(r => r.Prefab).Any(g => g.Count() > 1))
            {
                return "a requirement item is listed twice";
            }
            if (Requirements.Any(r => string.IsNullOrEmpty(r.Prefab) || r.Amount <= 0))
            {
                return "a requirement has no item or a non-positive amount";
            }
            if (string.IsNullOrEmpty(Station))
            {
                return "no station";
            }
            if (PartNames.Distinct().Count() != PartNames.Length)
            {
                return "duplicate part names";
            }
            foreach (string p in PartNames)
            {
                if (SlotsOf(p) == null || SlotsOf(p).Length == 0)
                {
                    return "no material slots for " + p;
                }
            }
            if (MarkerNames.Distinct().Count() != MarkerNames.Length)
            {
                return "duplicate marker names";
            }
            // The distinct roles must number the six enum values. A second donor for a role passes
            // here, and Resolve uses the first.
            if (Donors.Select(d => d.Role).Distinct().Count() !=
                Enum.GetValues(typeof(StillMaterialRole)).Length)
            {
                return "a material role has no donor";
            }
            // ChildPath is not checked, because an empty one means the prefab root.
            if (Donors.Any(d => string.IsNullOrEmpty(d.Prefab) || string.IsNullOrEmpty(d.MaterialName) || string.IsNullOrEmpty(d.ShaderName)))
            {
                return "a donor is incomplete";
            }
            return null;
        }

        /// Placement-local point -> world with the yaw applied FIRST.
        internal static void PlacedPoint(float originX, float originY, float originZ,
            float yawDegrees, float localX, float localY, float localZ,
            out float wx, out float wy, out float wz)
        {
            // This rotates about Y only, and Y is just offset. For example, yaw 90° moves local
            // (1, 0, 0) from origin (0, 0, 0) to (0, 0, −1).
            float r = yawDegrees * 3.1415927f / 180f;
            float cos = (float)Math.Cos(r);
            float sin = (float)Math.Sin(r);
            wx = originX + localX * cos + localZ * sin;
            wy = originY + localY;
            wz = originZ - localX * sin + localZ * cos;
        }

        /// Planar distance of a point from the column axis.
        internal static float RadialDistance(float localX, float localZ)
        {
            // For example, (0.6, 0.8) gives 1.0.
            return (float)Math.Sqrt(localX * localX + localZ * localZ);
        }

        /// The guard's policy: register exactly once, and only when neither the
        /// prefab nor the piece is already known.
        internal static bool ShouldRegister(bool alreadyRegisteredByThisCall,
            bool prefabAlreadyKnown, bool pieceAlreadyKnown)
        {
            // This is true only when all three are false; any one that is set blocks registration.
            return !alreadyRegisteredByThisCall && !prefabAlreadyKnown && !pieceAlreadyKnown;
        }
    }
}
