namespace ValheimAviation
{
    // The five propeller tip styles. The recipe and stats are shared by all of them.
    internal static class AviationPropellerStyles
    {
        /// <summary>
        /// These values index Names, IconNames, PlaceholderRgb and PlankMultiplier, so those arrays
        /// must keep this order and Count must equal their length.
        /// </summary>
        internal const int Red = 0;
        internal const int Blue = 1;
        internal const int Unpainted = 2;
        internal const int Black = 3;
        internal const int White = 4;
        internal const int Count = 5;

        internal const int TipSlot = 2;
        internal const int WoodSlot = 0;

        // Out-of-range variants fall back to the first style.
        internal static int Normalize(int variant)
        {
            // For example, -1 and 5 both become 0.
            if (variant >= 0 && variant < Count) return variant;
            return 0;
        }

        internal static string NameOf(int variant)
        {
            // Normalize keeps the index in range, so this never throws for any int.
            return Names[Normalize(variant)];
        }

        internal static readonly string[] Names =
            { "Red", "Blue", "Unpainted", "Black", "White" };

        internal static readonly string[] IconNames =
            {
                "AviationPropeller_Red", "AviationPropeller_Blue",
                "AviationPropeller_Unpainted", "AviationPropeller_Black",
                "AviationPropeller_White"
            };

        // Placeholder flat colours, not the finish.
        internal static readonly float[][] PlaceholderRgb =
            {
                new float[] { 0.46f, 0.13f, 0.10f }, new float[] { 0.12f, 0.24f, 0.52f },
                new float[] { 0.52f, 0.34f, 0.17f }, new float[] { 0.05f, 0.05f, 0.055f },
                new float[] { 0.80f, 0.79f, 0.74f }
            };

        // Unpainted has no multiplier of its own, so its entry is null.
        internal static readonly float[][] PlankMultiplier =
            {
                new float[] { 2.0f, 0.55f, 0.42f }, new float[] { 0.45f, 0.95f, 2.0f },
                null, new float[] { 0.2f, 0.2f, 0.22f },
                new float[] { 2.3f, 2.25f, 2.1f }
            };
    }
}
