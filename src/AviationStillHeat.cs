using System;
using UnityEngine;

namespace ValheimAviation
{
    /// The still's heated test: whether a fire burns at a point,
    /// read through the game's own effect areas. Override is the test seam,
    /// like every other environment read in this fork.
    internal static class AviationStillHeat
    {
        /// The radius the effect areas are sampled with.
        internal const float CheckRadius = 0.3f;

        /// <summary>
        /// When set, the override answers alone and no effect areas are read.
        /// </summary>
        internal static Func<Vector3, bool> Override;

        internal static bool IsHeated(Vector3 point)
        {
            if (Override != null)
            {
                return Override(point);
            }
            // Any Burning effect area within 0.3 of the point counts; null means no fire was found
            // there.
            return EffectArea.IsPointInsideArea(point, EffectArea.Type.Burning, CheckRadius) != null;
        }
    }
}
