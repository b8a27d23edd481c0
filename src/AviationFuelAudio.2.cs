using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// Holds the mod's own fuel/refuel audio clips: three pour variants and one
    /// dedicated clip per quarter-tank stage. A missing or broken clip leaves its
    /// array entry null, and the caller (<see cref="AviationRefuelSound"/>) falls
    /// back to the native fermenter liquid sound - the refuel itself is never
    /// affected.
    /// </summary>
    public static class AviationFuelAudio
    {
        public const int VariantCount = 3;
        public const int StageCount = 4;

        // The pour variants.
        public static readonly AudioClip[] Clips = new AudioClip[VariantCount];
        /// <summary>
        /// Index-aligned with Clips and ClipGains; all three arrays must keep VariantCount entries.
        /// </summary>
        public static readonly string[] ClipNames =
        {
            "FUEL_Fill_01",
            "FUEL_Fill_02",
            "FUEL_Fill_03"
        };
        // Relative gain applied at playback per pour variant.
        public static readonly float[] ClipGains = { 0.35f, 0.50f, 0.50f };

        // The quarter-threshold stage sounds, one dedicated clip per stage
        // (0.25/0.50/0.75/1.00).
        public static readonly AudioClip[] StageClips = new AudioClip[StageCount];
        /// <summary>
        /// Index-aligned with StageClips and StageClipGains; all three arrays must keep StageCount
        /// entries.
        /// </summary>
        public static readonly string[] StageClipNames =
        {
            "FUEL_Stage_Quarter",
            "FUEL_Stage_Half",
            "FUEL_Stage_ThreeQuarters",
            "FUEL_Stage_Full"
        };
        // Relative gain applied at playback per stage file.
        public static readonly float[] StageClipGains = { 0.50f, 0.50f, 0.50f, 0.50f };

        /// <summary>
        /// The clip sounded for a stage: the stage's own file when loaded,
        /// otherwise the pour-variant fallback (AviationMath.RefuelStageFallbackClip).
        /// Null when neither is loaded (the native liquid is the final fallback,
        /// handled by the caller).
        /// </summary>
        public static AudioClip ResolveStage(int stage, out float gain, out string source)
        {
            // Out-of-range stages are pinned to the nearest end, so a negative stage sounds the
            // quarter clip and anything above 3 sounds the full clip.
            stage = Mathf.Clamp(stage, 0, StageCount - 1);
            if (StageClips[stage] != null)
            {
                gain = StageClipGains[stage];
                source = "stage:" + StageClipNames[stage];
                return StageClips[stage];
            }
            // AviationMath.RefuelStageFallbackClip maps a stage to a pour-variant index; a
            // negative or too-large index is treated as "no fallback" rather than thrown on.
            int fallback = AviationMath.RefuelStageFallbackClip[stage];
            if (fallback >= 0 && fallback < Clips.Length && Clips[fallback] != null)
            {
                gain = ClipGains[fallback];
                source = "fallback:" + ClipNames[fallback];
                return Clips[fallback];
            }
            // Both out values are always assigned so callers can read them even when the result is
            // null.
            gain = 0f;
            source = null;
            return null;
        }

        /// <summary>Drop the banks at plugin unload.</summary>
        public static void Clear()
        {
            // Only the entries are nulled; the arrays themselves are readonly and stay the same
            // length.
            for (int i = 0; i < Clips.Length; i++)
            {
                Clips[i] = null;
            }
            for (int i = 0; i < StageClips.Length; i++)
            {
                StageClips[i] = null;
            }
        }
    }
}
