using System;

namespace ValheimAviation
{
    /// <summary>
    /// One frame of the failed-stroke sound: which grain of the start clip plays, whether it is
    /// heard, and its volume, pitch and low-pass cutoff.
    /// </summary>
    internal struct HandCrankSoundFrame
    {
        public int Grain;
        public bool Gate;
        public float Volume;
        public float Pitch;
        public float CutoffHz;
    }

    /// <summary>
    /// The failed hand-crank stroke as a granular sound cut from the engine's start clip: one
    /// grain per compression the propeller swings through, so the grains come quickly at the
    /// pull and spread out as the stroke slows. Each grain is heard for the first part of its
    /// span; the sound dulls (volume, pitch, cutoff) as the stroke dies.
    /// </summary>
    internal static class AviationHandCrankSound
    {
        /// <summary>Compressions in the stroke's half turn.</summary>
        private const int GrainCount = 4;

        /// <summary>Share of each grain's span with the gate open.</summary>
        private const double GateOpenShare = 0.55;

        // Grains are cut from the clip's opening kick, 0.12 s apart.
        private const float FirstGrainSeconds = 0.05f;
        private const float GrainSpacingSeconds = 0.12f;

        private const float EndVolumeShare = 0.35f;
        private const float StartPitch = 1.0f;
        private const float EndPitch = 0.7f;

        public static HandCrankSoundFrame At(float progress01)
        {
            double u = progress01 < 0f ? 0d : (progress01 > 1f ? 1d : progress01);
            // The grains follow the propeller's own travel, not the clock.
            double position = AviationHandCrank.StrokeFraction01(u) * GrainCount;
            int grain = Math.Min(GrainCount - 1, (int)position);
            double phase = position - grain;
            // The gate closes for good at the end of the stroke.
            bool gate = u < 1d && phase < GateOpenShare;
            // The cutoff falls geometrically, so each step of progress dulls it by the same ratio.
            double cutoff = AviationEnginePresentation.CrankFailStartCutoffHz
                * Math.Pow(AviationEnginePresentation.CrankFailEndCutoffHz / (double)AviationEnginePresentation.CrankFailStartCutoffHz, u);
            return new HandCrankSoundFrame
            {
                Grain = grain,
                Gate = gate,
                Volume = (float)(AviationEnginePresentation.CrankFailPeakVolume * (1d - (1d - EndVolumeShare) * u)),
                // The pitch follows the stroke's speed, which falls linearly to rest.
                Pitch = (float)(EndPitch + (StartPitch - EndPitch) * (1d - u)),
                CutoffHz = (float)cutoff
            };
        }

        /// <summary>Seek offset of a grain into the start clip; the caller clamps it to the clip.</summary>
        public static float GrainStartSeconds(int grain)
        {
            return FirstGrainSeconds + Math.Max(0, grain) * GrainSpacingSeconds;
        }
    }
}
