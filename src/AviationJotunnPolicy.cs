using System;

namespace ValheimAviation
{
    /// <summary>
    /// The Jotunn versions this mod is compatible with.
    /// </summary>
    internal static class AviationJotunnPolicy
    {
        /// <summary>The recommended Jotunn version.</summary>
        internal const string RecommendedVersion = "2.30.2";

        /// <summary>
        /// Compatible when the game lacks the HashSet field layout, or when Jotunn is at
        /// least FirstCompatibleVersion.
        /// </summary>
        internal static bool IsCompatible(System.Version jotunn, bool gameHasHashSetLayout) =>
            !gameHasHashSetLayout
            || (jotunn != null && jotunn >= FirstCompatibleVersion);

        /// <summary>
        /// Version compares component by component: 2.30.0 and the recommended 2.30.2 pass, 2.29.9
        /// fails. A null version fails only when the game has the HashSet layout.
        /// </summary>
        internal static readonly System.Version FirstCompatibleVersion = new System.Version(2, 30, 0);
    }
}
