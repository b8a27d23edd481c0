/*
 * Holds the refuel clip cache as parallel fixed-size arrays: three fill variants and four stage
 * clips, each slot matched by index to a name and a gain. ResolveStage picks what one stage plays,
 * preferring the stage's own clip and otherwise the fill variant that
 * AviationMath.RefuelStageFallbackClip assigns to it. Clear empties both caches.
 */
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// The loaded refuel clips: three generic fill variants and one clip per destination stage
    /// (Quarter, Half, ThreeQuarters, Full), each with its playback gain.
    /// </summary>
    public static class AviationFuelAudio
    {
        public const int VariantCount = 3;
        public const int StageCount = 4;

        /// <summary>
        /// Slots stay null until filled, and ResolveStage skips a null slot. Index i of Clips,
        /// ClipNames and ClipGains describes the same clip.
        /// </summary>
        public static readonly AudioClip[] Clips = new AudioClip[VariantCount];
        public static readonly string[] ClipNames = { "FUEL_Fill_01", "FUEL_Fill_02", "FUEL_Fill_03" };
        public static readonly float[] ClipGains = { 0.35f, 0.5f, 0.5f };

        public static readonly AudioClip[] StageClips = new AudioClip[StageCount];
        public static readonly string[] StageClipNames =
        {
            "FUEL_Stage_Quarter", "FUEL_Stage_Half", "FUEL_Stage_ThreeQuarters", "FUEL_Stage_Full"
        };
        public static readonly float[] StageClipGains = { 0.5f, 0.5f, 0.5f, 0.5f };

        /// <summary>
        /// The clip for <paramref name="stage"/>: its own stage clip when loaded, otherwise the fill
        /// variant assigned to that stage, otherwise null.
        /// </summary>
        public static AudioClip ResolveStage(int stage, out float gain, out string source)
        {
            // Out-of-range stages are pinned, so -1 reads stage 0 and 9 reads stage 3.
            stage = Mathf.Clamp(stage, 0, StageCount - 1);
            if (StageClips[stage] != null)
            {
                gain = StageClipGains[stage];
                source = "stage:" + StageClipNames[stage];
                return StageClips[stage];
            }
            // A negative or too-large fallback index means no fill variant applies to this stage.
            int fallback = AviationMath.RefuelStageFallbackClip[stage];
            if (fallback >= 0 && fallback < Clips.Length && Clips[fallback] != null)
            {
                gain = ClipGains[fallback];
                source = "fallback:" + ClipNames[fallback];
                return Clips[fallback];
            }
            // Zero gain and a null source tell callers that nothing can play.
            gain = 0f;
            source = null;
            return null;
        }

        /// <summary>Drops every cached clip reference.</summary>
        public static void Clear()
        {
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
