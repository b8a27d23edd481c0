using System.Linq;

namespace ValheimAviation
{
    /// <summary>
    /// The top hat's data: recipe, icon, model bounds and item stand poses. AviationTopHatItems
    /// builds and checks the item from it.
    /// </summary>
    internal static class AviationTopHatCatalog
    {
        /// <summary>Named like the component recipes: "Recipe_" and the item prefab.</summary>
        internal const string RecipeName = "Recipe_AviationTopHat";

        /// <summary>Under Icons/, beside the component icons.</summary>
        internal const string IconResource = "ValheimAviation.Icons.AviationTopHat.png";

        internal static readonly ComponentRequirement[] Requirements =
            {
                new ComponentRequirement("LeatherScraps", 10)
            };

        /// <summary>
        /// The model's box in AviationModel's space (x, y, z): the oval brim sets x and z, the
        /// brim's underside (0.034 less half its 0.006 thickness) the bottom, the crown top
        /// (0.28911) the top. The placeholder is built to the same box.
        /// </summary>
        internal static readonly float[] ModelLo = { -0.17f, 0.031f, -0.19f };
        internal static readonly float[] ModelHi = { 0.17f, 0.28911f, 0.19f };

        /// <summary>Half axes of the oval brim, x then z; wider than the 0.236 x 0.276 crown.</summary>
        internal static readonly float[] BrimHalfAxesXZ = { 0.17f, 0.19f };

        /// <summary>On a table stand the hat stands upright.</summary>
        internal static readonly float[] TableStandEuler = { 0f, 0f, 0f };

        /// <summary>On a wall stand the crown points away from the wall (+y turned to +z).</summary>
        internal static readonly float[] WallStandEuler = { 90f, 0f, 0f };

        /// <summary>Gap between the brim and the wall.</summary>
        internal const float WallClearanceMeters = 0.002f;

        /// <summary>Null when the data is consistent, else the first problem.</summary>
        internal static string Validate()
        {
            if (string.IsNullOrEmpty(RecipeName) || string.IsNullOrEmpty(IconResource)) return "incomplete identity";
            if (Requirements == null || Requirements.Length == 0 ||
                Requirements.Any(r => string.IsNullOrEmpty(r.Prefab) || r.Amount <= 0))
                return "bad requirements";
            if (Requirements.Select(r => r.Prefab).Distinct().Count() != Requirements.Length) return "a requirement is listed twice";
            if (ModelLo == null || ModelHi == null || ModelLo.Length != 3 || ModelHi.Length != 3) return "the model bounds need three values each";
            for (int i = 0; i < 3; i++)
            {
                if (!(ModelLo[i] < ModelHi[i])) return "the model bounds are empty on axis " + i;
            }
            if (BrimHalfAxesXZ == null || BrimHalfAxesXZ.Length != 2 || !(BrimHalfAxesXZ[0] > 0f) || !(BrimHalfAxesXZ[1] > 0f))
                return "the brim needs two positive half axes";
            // The brim is the widest part, so it must lie within the model box.
            if (BrimHalfAxesXZ[0] > ModelHi[0] || -BrimHalfAxesXZ[0] < ModelLo[0] ||
                BrimHalfAxesXZ[1] > ModelHi[2] || -BrimHalfAxesXZ[1] < ModelLo[2])
                return "the brim is wider than the model bounds";
            if (TableStandEuler.Length != 3 || WallStandEuler.Length != 3) return "stand rotations need three angles";
            return null;
        }

        /// <summary>
        /// The item stand pose for a model with the box lo..hi: true for the Horisontal (table)
        /// entry, false for the Vertical (wall) one. The layout places a box centred on the
        /// model's origin, so the box's own centre, turned by the local rotation, is taken off the
        /// position.
        /// </summary>
        internal static (float[] position, float[] euler) StandOffset(bool horizontal, float[] lo, float[] hi)
        {
            float[] half = { (hi[0] - lo[0]) * 0.5f, (hi[1] - lo[1]) * 0.5f, (hi[2] - lo[2]) * 0.5f };
            float[] centre = { (hi[0] + lo[0]) * 0.5f, (hi[1] + lo[1]) * 0.5f, (hi[2] + lo[2]) * 0.5f };
            (float[] position, float[] euler) = horizontal
                ? AviationComponentLayout.StandOffset(false, half, TableStandEuler)
                : AviationComponentLayout.StandOffset(true, half, WallStandEuler, WallClearanceMeters);
            float[] shift = AviationComponentLayout.Rotate(centre, euler);
            return (new[] { position[0] - shift[0], position[1] - shift[1], position[2] - shift[2] }, euler);
        }
    }
}
