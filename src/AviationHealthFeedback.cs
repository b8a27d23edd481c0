using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// Picks the aircraft whose health bar is shown while the hammer is held.
    /// </summary>
    internal static class AviationHealthFeedback
    {
        /// <summary>
        /// Returns null for a missing aim target or when the health bar rules reject it; the caller
        /// only aims for the local player, hence aimedAtThisAircraft is fixed true.
        /// </summary>
        internal static AviationController FindTarget(AviationController aimed, bool hammerHeld)
        {
            if (aimed == null)
            {
                return null;
            }

            return AviationMath.ShouldShowHammerHealthBar(
                AviationConfig.DamageEnabled,
                aimed.IsDestroyed,
                hammerHeld,
                aimedAtThisAircraft: true)
                ? aimed
                : null;
        }
    }
}
