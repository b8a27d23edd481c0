using System;

namespace ValheimAviation
{
    /// <summary>
    /// The rain source a flying aircraft uses: the physical environment, EnvMan.IsWet(),
    /// read only when the local player is near the aircraft.
    /// </summary>
    internal static class AviationRainWeather
    {
        /// <summary>Test seam: when set, replaces the physical rain read entirely.</summary>
        internal static Func<UnityEngine.Vector3, bool?> DebugRainOverride;

        /// <summary>
        /// Whether it is raining right now at the local player near the aircraft.  Returns false
        /// when the source cannot be read (no weather, no local player, or the local player is
        /// too far from the aircraft); raining is then false.
        /// </summary>
        internal static bool TryGetRaining(UnityEngine.Vector3 aircraftPosition, out bool raining)
        {
            // Every false return leaves raining false, so a caller that ignores the return value
            // sees "dry".
            raining = false;
            try
            {
                if (DebugRainOverride != null)
                {
                    // A null from the override means "unreadable", which tests the same path as
                    // the missing-player and out-of-range cases.
                    bool? injected = DebugRainOverride(aircraftPosition);
                    if (!injected.HasValue)
                    {
                        return false;
                    }

                    raining = injected.Value;
                    return true;
                }

                if (EnvMan.instance == null)
                {
                    return false;
                }

                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    return false;
                }

                // The distance is horizontal only. Height is ignored, so a pilot high above the
                // aircraft still counts as near.
                float dx = player.transform.position.x - aircraftPosition.x;
                float dz = player.transform.position.z - aircraftPosition.z;
                // Compared squared to avoid a square root: 100 m squared is 10000. For example, dx
                // = 60 and dz = 80 give exactly 10000, which is still in range.
                if (dx * dx + dz * dz > 10000f) // 100 m
                {
                    return false;
                }

                // A global wet flag, not a per-position reading. The distance gate above is what
                // ties it to this aircraft.
                raining = EnvMan.IsWet();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static void DebugReset()
        {
            DebugRainOverride = null;
        }
    }
}
