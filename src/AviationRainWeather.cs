using System;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// Rain check at an aircraft's position.
    ///
    /// Raining is read as <c>EnvMan.IsWet()</c>, but only when the local Player is within a lateral bound of the
    /// aircraft; otherwise the state is treated as unreadable.
    ///
    /// <para>When the rain state cannot be read (no environment instance, no local Player, or the Player too far
    /// away), this returns false. The override is a debug seam for fixed-weather tests.</para>
    /// </summary>
    internal static class AviationRainWeather
    {
        internal static Func<Vector3, bool?> DebugRainOverride;

        /// <summary>True (and <paramref name="raining"/> set) only when the rain condition is actually readable.</summary>
        internal static bool TryGetRaining(Vector3 aircraftPosition, out bool raining)
        {
            raining = false;
            try
            {
                if (DebugRainOverride != null)
                {
                    bool? forced = DebugRainOverride(aircraftPosition);
                    // A null override means unreadable, not dry.
                    if (forced == null) return false;
                    raining = forced.Value;
                    return true;
                }
                if (EnvMan.instance == null) return false;
                Player player = Player.m_localPlayer;
                if (player == null) return false;
                // Require the Player to be within a lateral bound (100 m) around the aircraft.
                float dx = player.transform.position.x - aircraftPosition.x;
                float dz = player.transform.position.z - aircraftPosition.z;
                // Comparing with the bound squared (100 m squared, 10000) avoids a square root. Height is ignored. For
                // example, dx 60 and dz 80 give 3600 + 6400 = 10000, which is not greater, so
                // exactly 100 m still counts as within.
                if (dx * dx + dz * dz > AviationWreckDecay.RainMaxPlayerDistanceMeters * AviationWreckDecay.RainMaxPlayerDistanceMeters)
                {
                    return false; // rain state at this box is unknowable from here
                }
                raining = EnvMan.IsWet();
                return true;
            }
            catch (System.Exception) { return false; }
        }

        internal static void DebugReset() => DebugRainOverride = null;
    }
}
