using UnityEngine;

namespace ValheimAviation
{
    // Walking/falling immersion weathering is dust, not hull wetness. This uses Valheim's native global
    // shader wetness plus EnvMan's actual rain flag, cached once per frame. No native FieldInfo dependency.
    internal static class AviationWetness
    {
        internal static float? DebugNativeWetnessOverride;
        internal static bool? DebugRainingOverride;
        private static readonly int WetShaderId = Shader.PropertyToID("_Wet");
        private static int _cachedFrame = -1;
        private static float _cachedFactor = 1f;

        internal static float NativeWetness01 => DebugNativeWetnessOverride
            ?? Shader.GetGlobalFloat(WetShaderId);
        internal static bool Raining => DebugRainingOverride ?? EnvMan.IsWet();
        internal static float DryFactor01
        {
            get
            {
                // Outside play mode the value is recomputed on every read, so edit-time or test
                // reads never see a stale cached factor.
                bool play = Application.isPlaying;
                if (play && _cachedFrame == Time.frameCount) return _cachedFactor;
                float v;
                // Any failure while reading the shader global or the weather falls back to 1, the
                // factor used for fully dry conditions.
                try { v = AviationMath.DryDustFactor01(NativeWetness01, Raining); }
                catch { v = 1f; }
                if (play) { _cachedFrame = Time.frameCount; _cachedFactor = v; }
                return v;
            }
        }
        internal static void DebugReset()
        {
            DebugNativeWetnessOverride = null;
            DebugRainingOverride = null;
            // Clearing the frame stamp makes the next read in play mode recompute even within the
            // same frame.
            _cachedFrame = -1;
        }
    }
}
