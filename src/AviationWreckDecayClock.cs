/*
 * Supplies the world clock and the decay settings built from configuration. TryGet reads world
 * seconds and day length from the game's network and environment singletons, or from both debug
 * overrides when either is set; Evaluate then checks the damage and wreck-decay switches and
 * converts the configured days into a WreckDecaySettings, reporting through Gate whether decay can
 * run.
 */
using System;
using UnityEngine;

namespace ValheimAviation
{
    internal static class AviationWreckDecayClock
    {
        internal static Func<double> DebugWorldSecondsOverride;
        internal static Func<double> DebugDayLengthSecondsOverride;

        internal static bool TryGet(out double worldSeconds, out double dayLengthSeconds)
        {
            worldSeconds = 0;
            dayLengthSeconds = 0;
            try
            {
                if (DebugWorldSecondsOverride != null || DebugDayLengthSecondsOverride != null)
                {
                    // One override without the other is rejected instead of mixing a debug value
                    // with a live one.
                    if (DebugWorldSecondsOverride == null || DebugDayLengthSecondsOverride == null) return false;
                    worldSeconds = DebugWorldSecondsOverride();
                    dayLengthSeconds = DebugDayLengthSecondsOverride();
                }
                else
                {
                    var zn = ZNet.instance;
                    var env = EnvMan.instance;
                    if (zn == null || env == null) return false;
                    worldSeconds = zn.GetTimeSeconds();
                    dayLengthSeconds = env.m_dayLengthSec;
                }
            }
            catch (Exception) { return false; }
            return IsUsable(worldSeconds) && !double.IsNaN(dayLengthSeconds)
                && !double.IsInfinity(dayLengthSeconds) && dayLengthSeconds > 0;
        }

        private static bool IsUsable(double v) { return !double.IsNaN(v) && !double.IsInfinity(v) && v >= 0; }

        internal static Gate Evaluate(out double worldSeconds, out WreckDecaySettings settings)
        {
            settings = default(WreckDecaySettings);
            worldSeconds = 0;
            double dayLengthSeconds;
            if (!TryGet(out worldSeconds, out dayLengthSeconds)) return Gate.Unavailable;
            // Clock failure is checked first, so Unavailable takes precedence over Disabled;
            // worldSeconds is still filled in when decay is disabled.
            if (!AviationConfig.DamageEnabled || !AviationConfig.WreckDecayEnabled) return Gate.Disabled;
            // A switched-off sub-feature passes a 0 fraction, which turns that track off through
            // PartialEnabled or RainEnabled.
            settings = WreckDecaySettings.FromDays(AviationConfig.WreckDecayGraceDays,
                AviationConfig.WreckDecayDurationDays, dayLengthSeconds, AviationConfig.MaxHealth,
                AviationConfig.WreckPartialWeatheringEnabled ? AviationConfig.WreckPartialLossFraction : 0f,
                AviationConfig.WreckRainWeatheringEnabled ? AviationConfig.WreckRainLossFraction : 0f);
            return settings.IsValid ? Gate.Active : Gate.Unavailable;
        }

        internal static void DebugReset() { DebugWorldSecondsOverride = null; DebugDayLengthSecondsOverride = null; }

        internal enum Gate { Unavailable, Disabled, Active }
    }
}
