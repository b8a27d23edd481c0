using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace ValheimAviation
{
    /// <summary>
    /// The dedicated positioned one-shot player for the refuel pour: a per-pour 3D
    /// voice at the aircraft tank fill position. Voices route through the live
    /// game's SFX mixer group, so the settings volume slider controls them.
    /// Completion and interruption destroy the voice immediately (pause just
    /// pauses it). A missing custom clip falls back to the native fermenter liquid
    /// sound at completion; a missing mixer route leaves the pour silent - never
    /// an unmixed cue.
    /// </summary>
    internal static class AviationRefuelSound
    {
        // A voice is destroyed after its clip length plus a margin, capped by
        // this lifetime. Beyond the voice cap the oldest voice is destroyed.
        internal const int MaxConcurrentVoices = 2;
        internal const float VoiceSafetyLifetimeSeconds = 8f;
        internal const string VoiceObjectName = "AviationRefuelPour";

        private static readonly List<GameObject> s_voices = new List<GameObject>();
        private static readonly HashSet<string> s_onceKeys = new HashSet<string>();
        private static AudioMixerGroup s_sfxGroup;
        private static bool s_unloaded;

        // Test seam: null = resolve the live game's SFX mixer group; a delegate
        // pins the route deterministically.
        internal static System.Func<AudioMixerGroup> DebugSfxGroupOverride;
        internal static int DebugCustomPlayCount { get; private set; }
        internal static int DebugStopCount { get; private set; }
        /// <summary>Stage of the most recent custom start.</summary>
        internal static int DebugLastStage { get; private set; } = -1;
        /// <summary>What the most recent custom start resolved to: the stage file or the pour-variant fallback.</summary>
        internal static string DebugLastSource { get; private set; }

        /// <summary>Live voice count after pruning destroyed ones.</summary>
        internal static int DebugLiveVoiceCount
        {
            get { PruneVoices(); return s_voices.Count; }
        }

        internal static IReadOnlyList<GameObject> DebugVoices
        {
            get { PruneVoices(); return s_voices; }
        }

        private static void LogOnce(string key, string message, bool warning = false)
        {
            // HashSet.Add returns false for a key already seen, so each key logs at most once
            // until DebugReset clears the set.
            if (!s_onceKeys.Add(key))
            {
                return;
            }
            if (warning)
            {
                Debug.LogWarning(message);
            }
            else
            {
                Debug.Log(message);
            }
        }

        private static void PruneVoices()
        {
            // Unity's overloaded == reports destroyed objects as null, so this drops voices
            // already removed by their timed Destroy.
            s_voices.RemoveAll(v => v == null);
        }

        /// <summary>
        /// The game's SFX bus (master mixer group "SFX", then "Sfx"), cached per
        /// session. Null - route unavailable.
        /// </summary>
        private static AudioMixerGroup ResolveSfxGroup()
        {
            // The override bypasses the cache, so a test route is never stored in s_sfxGroup.
            if (DebugSfxGroupOverride != null)
            {
                return DebugSfxGroupOverride();
            }
            // A null result is not cached, so a missing route is looked up again on the next pour.
            if (s_sfxGroup != null)
            {
                return s_sfxGroup;
            }
            try
            {
                var mixer = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
                if (mixer == null)
                {
                    return null;
                }
                // FindMatchingGroups matches by path, so "SFX" is tried first and "Sfx" only when
                // it finds nothing.
                var groups = mixer.FindMatchingGroups("SFX");
                if (groups == null || groups.Length == 0)
                {
                    groups = mixer.FindMatchingGroups("Sfx");
                }
                s_sfxGroup = groups != null && groups.Length > 0 ? groups[0] : null;
            }
            catch (System.Exception e)
            {
                // On an exception the cached route (possibly null) is returned, so the pour falls
                // silent rather than failing.
                LogOnce("sfx-lookup-threw", "AVIATION_FUEL_AUDIO: SFX mixer lookup failed: " + e.Message, warning: true);
            }
            return s_sfxGroup;
        }

        /// <summary>True when a refuel clip for this stage (its own file or the pour fallback) is loaded.</summary>
        internal static bool HasCustomClip(int stage)
        {
            float gain;
            string source;
            return AviationFuelAudio.ResolveStage(stage, out gain, out source) != null;
        }

        /// <summary>Playback length of a stage's clip (0 when none resolved).</summary>
        internal static float ClipLengthFor(int stage)
        {
            float gain;
            string source;
            var clip = AviationFuelAudio.ResolveStage(stage, out gain, out source);
            return clip != null ? clip.length : 0f;
        }

        /// <summary>
        /// Start one pour at the aircraft tank fill point with the stage's
        /// resolved clip. Returns a handle, or null when there is no custom clip
        /// or no mixer route.
        /// </summary>
        internal static Pour StartStage(int stage, Vector3 worldPosition)
        {
            // After plugin unload no new voices are created, even though the clip bank has already
            // been cleared.
            if (s_unloaded)
            {
                return null;
            }
            // Clamped here too so the stage recorded in the Pour and DebugLastStage matches the
            // clip that was resolved.
            stage = Mathf.Clamp(stage, 0, AviationFuelAudio.StageCount - 1);
            float gain;
            string source;
            var clip = AviationFuelAudio.ResolveStage(stage, out gain, out source);
            if (clip == null)
            {
                LogOnce("no-custom-clips", "AVIATION_FUEL_AUDIO: no custom refuel clip is loaded for stage " + stage + " - the native fermenter liquid sound is used at completion if it resolved (refuelling itself is unaffected).");
                return null;
            }
            var sfxGroup = ResolveSfxGroup();
            // Without the SFX group the voice would bypass the volume slider, so no voice is
            // created at all.
            if (sfxGroup == null)
            {
                LogOnce("no-sfx-route", "AVIATION_FUEL_AUDIO: the game's SFX mixer group is not available - the refuel pour stays silent (never an unmixed fallback); refuelling is unaffected.", warning: true);
                return null;
            }
            // Pruning first means destroyed voices don't count against the cap and don't trigger
            // evictions.
            PruneVoices();
            // Destroy the oldest voices first until there is room.
            while (s_voices.Count >= MaxConcurrentVoices)
            {
                // s_voices is kept in start order, so index 0 is always the oldest live voice.
                var oldest = s_voices[0];
                s_voices.RemoveAt(0);
                if (oldest != null)
                {
                    DestroyVoice(oldest);
                }
            }
            var voice = new GameObject(VoiceObjectName);
            voice.transform.position = worldPosition;
            var source3D = voice.AddComponent<AudioSource>();
            source3D.playOnAwake = false;
            source3D.loop = false;
            source3D.clip = clip;
            // Gains above 1 are cut to 1; AudioSource.volume cannot boost.
            source3D.volume = Mathf.Clamp01(gain);
            source3D.pitch = 1f;
            // Fully 3D, so the pour is heard from the tank; minDistance 3 and maxDistance 40 set
            // the audible radius.
            source3D.spatialBlend = 1f;
            source3D.rolloffMode = AudioRolloffMode.Logarithmic;
            source3D.minDistance = 3f;
            source3D.maxDistance = 40f;
            // No Doppler, so a moving listener or aircraft does not bend the pitch.
            source3D.dopplerLevel = 0f;
            source3D.bypassReverbZones = true;
            source3D.reverbZoneMix = 0f;
            source3D.outputAudioMixerGroup = sfxGroup;
            source3D.Play();
            // Timed Destroy only works in play mode; outside it the voice is left for Stop or
            // DebugReset to remove.
            if (Application.isPlaying)
            {
                // Example: a 2.0 s clip dies after 2.5 s; a 10 s clip is capped at 8 s.
                Object.Destroy(voice, Mathf.Min(clip.length + 0.5f, VoiceSafetyLifetimeSeconds));
            }
            s_voices.Add(voice);
            DebugCustomPlayCount++;
            DebugLastStage = stage;
            DebugLastSource = source;
            // -1 when the clip came from StageClips rather than the pour variants.
            int clipIndex = System.Array.IndexOf(AviationFuelAudio.Clips, clip);
            return new Pour
            {
                Voice = voice, Stage = stage, ClipIndex = clipIndex, Source = source,
                ClipLength = clip.length
            };
        }

        /// <summary>
        /// The native fermenter liquid sound - the pour's fallback when no custom
        /// clip is loaded. Returns the number of native sources started.
        /// </summary>
        internal static int PlayNativeFallback(Vector3 worldPosition)
        {
            if (s_unloaded)
            {
                return 0;
            }
            LogOnce("no-custom-clips-native", "AVIATION_FUEL_AUDIO: no custom refuel clips are loaded - falling back to the native fermenter liquid sound if it resolved (refuelling itself is unaffected).");
            return AviationNativeEffects.PlayRefuelLiquidSound(worldPosition);
        }

        /// <summary>Stop and destroy a pour's voice (completion, cancellation, session end, plugin unload). Null/stopped pour: no-op.</summary>
        internal static void Stop(Pour pour)
        {
            if (pour == null || pour.Stopped)
            {
                return;
            }
            // Marked stopped first so a second Stop, or SetPaused, is a no-op even if the voice is
            // already gone.
            pour.Stopped = true;
            var voice = pour.Voice;
            pour.Voice = null;
            // Removed from the list before destroying so the cap count never includes it.
            s_voices.Remove(voice);
            if (voice != null)
            {
                DestroyVoice(voice);
                DebugStopCount++;
            }
        }

        /// <summary>Pause/unpause a pour voice.</summary>
        internal static void SetPaused(Pour pour, bool paused)
        {
            // IsAudible is false once stopped or after the voice was destroyed, so a pause after
            // expiry does nothing.
            if (pour == null || !pour.IsAudible)
            {
                return;
            }
            var source = pour.Voice.GetComponent<AudioSource>();
            if (source == null)
            {
                return;
            }
            if (paused)
            {
                source.Pause();
            }
            else
            {
                source.UnPause();
            }
            // Recorded only when an AudioSource was found and actually paused or resumed.
            pour.Paused = paused;
        }

        private static void DestroyVoice(GameObject voice)
        {
            var source = voice.GetComponent<AudioSource>();
            if (source != null)
            {
                // Stopped before destroying because Object.Destroy only takes effect at the end of
                // the frame.
                source.Stop();
            }
            if (Application.isPlaying)
            {
                Object.Destroy(voice);
            }
            else
            {
                // DestroyImmediate is required outside play mode, where Destroy is not allowed.
                Object.DestroyImmediate(voice);
            }
        }

        /// <summary>
        /// Plugin-unload cleanup: destroy all live voices, drop the clip bank and
        /// the SFX route.
        /// </summary>
        internal static void DestroyAllForPluginUnload()
        {
            foreach (var voice in s_voices)
            {
                if (voice != null)
                {
                    DestroyVoice(voice);
                }
            }
            s_voices.Clear();
            AviationFuelAudio.Clear();
            s_sfxGroup = null;
            // Set last; from now on StartStage and PlayNativeFallback return early until
            // DebugReset clears it.
            s_unloaded = true;
        }

        /// <summary>Test hygiene: destroy voices, clear once-keys, counters and the route.</summary>
        internal static void DebugReset()
        {
            foreach (var voice in s_voices)
            {
                if (voice != null)
                {
                    // Always immediate so tests see the voices gone within the same call.
                    Object.DestroyImmediate(voice);
                }
            }
            s_voices.Clear();
            s_onceKeys.Clear();
            s_sfxGroup = null;
            // Clears the unload latch so the sound player is usable again after a reset.
            s_unloaded = false;
            DebugCustomPlayCount = 0;
            DebugStopCount = 0;
            DebugLastStage = -1;
            DebugLastSource = null;
            DebugSfxGroupOverride = null;
        }

        /// <summary>A live pour: its voice plus where its clip came from.</summary>
        internal sealed class Pour
        {
            internal GameObject Voice;
            internal int Stage;
            internal int ClipIndex = -1;
            internal string Source;
            internal float ClipLength;
            internal bool Stopped;
            internal bool Paused;

            /// <summary>
            /// Voice != null also catches a voice destroyed by its lifetime timer.
            /// </summary>
            internal bool IsAudible { get { return !Stopped && Voice != null; } }
        }
    }
}
