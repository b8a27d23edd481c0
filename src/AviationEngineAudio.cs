using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// Runtime slots for the engine clips: the three rpm loops and the start one-shot (which the
    /// failed hand-crank stroke also cuts its grains from). Loaded from the bundle at start-up and
    /// nulled at unload; a missing clip stays null and its sound is skipped.
    /// </summary>
    public static class AviationEngineAudio
    {
        public static AudioClip Idle;
        public static AudioClip Medium;
        public static AudioClip High;
        public static AudioClip Start;
    }
}
