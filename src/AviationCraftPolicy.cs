namespace ValheimAviation
{
    /// <summary>
    /// Build-time requirement choices, as pure functions so the rules are testable without
    /// Unity.
    /// </summary>
    internal static class AviationCraftPolicy
    {
        /// <summary>The propeller variant used when no colour was consumed.</summary>
        internal const int DefaultPropellerVariant = 2;

        /// <summary>
        /// True only for a changed selection on a new craft whose recipe item is the propeller.
        /// </summary>
        internal static bool ShouldApplyDefault(bool selectionChanged, bool isNewCraft, string recipeItemPrefab) =>
            selectionChanged && isNewCraft
            && recipeItemPrefab == "AviationPropellerItem";
    }
}
