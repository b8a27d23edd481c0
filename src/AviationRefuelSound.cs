/*
 * Plays the refuel pour as a short-lived GameObject carrying a 3D AudioSource. Each voice is
 * routed through the game's SFX mixer group and tracked in s_voices, so Stop, SetPaused, the voice
 * cap and unload can reach it. StartStage resolves the stage clip through AviationFuelAudio,
 * evicts the oldest voices past the cap, starts playback and returns a Pour handle that the
 * session keeps. PlayNativeFallback hands off to the native fermenter sound instead. Once
 * DestroyAllForPluginUnload sets s_unloaded, both play entry points return without sound until
 * DebugReset clears the flag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace ValheimAviation
{
    /// <summary>
    /// World playback for the mod-owned refuel pour. One voice per pour, placed at the tank's fuel
    /// position and routed through the game's SFX mixer group; when no custom clip resolves, the
    /// native fermenter liquid sound is the completion fallback.
    /// </summary>
    internal static class AviationRefuelSound
    {
        /// <summary>Concurrent voice cap; the oldest voice is dropped first.</summary>
        internal const int MaxConcurrentVoices = 2;

        /// <summary>Upper bound on a voice's lifetime when normal termination does not stop it.</summary>
        internal const float VoiceSafetyLifetimeSeconds = 8f;
        internal const string VoiceObjectName = "AviationRefuelPour";

        /// <summary>
        /// Every voice started and not yet stopped, oldest first. Entries may already have been
        /// destroyed by their timer; they are pruned on read.
        /// </summary>
        private static readonly List<GameObject> s_voices = new List<GameObject>();
        /// <summary>
        /// Keys already logged by LogOnce; each key logs once until DebugReset clears the set.
        /// </summary>
        private static readonly HashSet<string> s_onceKeys = new HashSet<string>();

        /// <summary>The game's SFX mixer group, resolved lazily and cached.</summary>
        private static AudioMixerGroup s_sfxGroup;

        /// <summary>True once unload defusal has destroyed resources; playback must not resume.</summary>
        private static bool s_unloaded;

        /// <summary>Debug hook: when set, lookup answers this group (or null for the unresolvable
        /// path) instead of touching the mixer. Cleared by DebugReset.</summary>
        internal static Func<AudioMixerGroup> DebugSfxGroupOverride;

        // ------------------------------------------------------------------ debug counters

        internal static int DebugCustomPlayCount { get; private set; }
        internal static int DebugStopCount { get; private set; }
        /// <summary>The stage of the most recent play, or -1.</summary>
        internal static int DebugLastStage { get; private set; } = -1;
        /// <summary>The resolved source description of the most recent play.</summary>
        internal static string DebugLastSource { get; private set; }

        internal static int DebugLiveVoiceCount
        {
            get
            {
                PruneVoices();
                return s_voices.Count;
            }
        }
        internal static IReadOnlyList<GameObject> DebugVoices
        {
            get
            {
                PruneVoices();
                return s_voices;
            }
        }

        // ------------------------------------------------------------------ single-warning gating

        private static void LogOnce(string key, string message, bool warning = false)
        {
            // HashSet.Add returns false for a key already present, which suppresses the repeat.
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

        // ------------------------------------------------------------------ voice bookkeeping

        /// <summary>Drop voices Unity has already destroyed (a scene clear can do that).</summary>
        private static void PruneVoices()
        {
            // Destroyed GameObjects compare equal to null, so this removes voices ended by their
            // own destroy timer.
            s_voices.RemoveAll(v => v == null);
        }

        // ------------------------------------------------------------------ mixer routing

        /// <summary>
        /// The game's "SFX" mixer group, so the pour follows the in-game SFX slider and the master.
        /// Cached.
        /// </summary>
        private static AudioMixerGroup ResolveSfxGroup()
        {
            // The override is not cached, so every call asks it again.
            Func<AudioMixerGroup> over = DebugSfxGroupOverride;
            if (over != null)
            {
                return over();
            }
            // Only a found group is cached. A null result leaves the field empty, and the lookup
            // is retried on the next call.
            if (s_sfxGroup != null)
            {
                return s_sfxGroup;
            }
            try
            {
                AudioMixer mixer = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
                if (mixer == null)
                {
                    return null;
                }
                // Two spellings are tried, and the first group returned is used.
                AudioMixerGroup[] groups = mixer.FindMatchingGroups("SFX");
                if (groups == null || groups.Length == 0)
                {
                    groups = mixer.FindMatchingGroups("Sfx");
                }
                s_sfxGroup = (groups != null && groups.Length > 0) ? groups[0] : null;
            }
            catch (Exception ex)
            {
                // On a throw, the cached value is returned, possibly null, and the warning appears
                // only once.
                LogOnce("sfx-lookup-threw", $"AVIATION_FUEL_AUDIO: SFX mixer lookup failed: {ex.Message}", true);
            }
            return s_sfxGroup;
        }

        // ------------------------------------------------------------------ the public surface

        /// <summary>True when <paramref name="stage"/> resolves to a loaded clip.</summary>
        internal static bool HasCustomClip(int stage)
        {
            // Uses the same resolution as playback, so a stage that only has a fill fallback also
            // counts as having a clip.
            return AviationFuelAudio.ResolveStage(stage, out float _, out string _) != null;
        }

        /// <summary>The resolved clip's length for <paramref name="stage"/>, or 0 when nothing can play.</summary>
        internal static float ClipLengthFor(int stage)
        {
            AudioClip clip = AviationFuelAudio.ResolveStage(stage, out float _, out string _);
            if (clip == null)
            {
                return 0f;
            }
            return clip.length;
        }

        /// <summary>Begin pouring the clip for <paramref name="stage"/> at a world position. Returns null
        /// when no clip resolves or no SFX route is available; refuelling itself is never affected.</summary>
        internal static Pour StartStage(int stage, Vector3 worldPosition)
        {
            if (s_unloaded)
            {
                return null;
            }

            // Clamped here as well so DebugLastStage and the Pour record the stage actually
            // played; for example, 5 becomes 3.
            stage = Mathf.Clamp(stage, 0, AviationFuelAudio.StageCount - 1);
            AudioClip clip = AviationFuelAudio.ResolveStage(stage, out float gain, out string source);
            if (clip == null)
            {
                LogOnce("no-custom-clips", "AVIATION_FUEL_AUDIO: no custom refuel clip is loaded for stage "
                    + stage + " - the native fermenter liquid sound is used at completion if it resolved "
                    + "(refuelling itself is unaffected).");
                return null;
            }
            AudioMixerGroup route = ResolveSfxGroup();
            // Without the SFX group the pour is not played at all, rather than bypassing the
            // mixer.
            if (route == null)
            {
                LogOnce("no-sfx-route", "AVIATION_FUEL_AUDIO: the game's SFX mixer group is not "
                    + "available - the refuel pour stays silent (never an unmixed fallback); refuelling is "
                    + "unaffected.", true);
                return null;
            }
            PruneVoices();
            // Eviction leaves room for the new voice. With two voices live, the oldest is
            // destroyed, leaving one, and the new voice brings the count back to two.
            while (s_voices.Count >= MaxConcurrentVoices)
            {
                GameObject old = s_voices[0];
                s_voices.RemoveAt(0);
                if (old != null)
                {
                    DestroyVoice(old);
                }
            }

            GameObject voice = new GameObject(VoiceObjectName);
            voice.transform.position = worldPosition;
            AudioSource audio = voice.AddComponent<AudioSource>();
            audio.playOnAwake = false;
            audio.loop = false;
            audio.clip = clip;
            // Gains above 1 are limited to full volume, and negative gains are raised to 0.
            audio.volume = Mathf.Clamp01(gain);
            audio.pitch = 1f;
            // Fully positional, with logarithmic falloff beginning at 3 m and no further
            // attenuation past 40 m, no doppler shift and no reverb zones.
            audio.spatialBlend = 1f;
            audio.rolloffMode = AudioRolloffMode.Logarithmic;
            audio.minDistance = 3f;
            audio.maxDistance = 40f;
            audio.dopplerLevel = 0f;
            audio.bypassReverbZones = true;
            audio.reverbZoneMix = 0f;
            audio.outputAudioMixerGroup = route;
            audio.Play();

            if (Application.isPlaying)
            {
                // The delayed destroy bounds the voice's life: a 3 s clip lives 3.5 s, while a 12
                // s clip is cut off at 8 s. A delayed Destroy is only scheduled in play mode.
                UnityEngine.Object.Destroy(voice, Mathf.Min(clip.length + 0.5f, VoiceSafetyLifetimeSeconds));
            }

            s_voices.Add(voice);
            DebugCustomPlayCount++;
            DebugLastStage = stage;
            DebugLastSource = source;
            // IndexOf gives -1 when the clip played is a stage clip rather than one of the fill
            // variants.
            int clipIndex = Array.IndexOf(AviationFuelAudio.Clips, clip);
            return new Pour
            {
                Voice = voice,
                Stage = stage,
                ClipIndex = clipIndex,
                Source = source,
                ClipLength = clip.length
            };
        }

        /// <summary>Plays the native fermenter liquid sound; returns the number of voices started.</summary>
        internal static int PlayNativeFallback(Vector3 worldPosition)
        {
            if (s_unloaded)
            {
                return 0;
            }
            LogOnce("no-custom-clips-native", "AVIATION_FUEL_AUDIO: no custom refuel clips are loaded - "
                + "falling back to the native fermenter liquid sound if it resolved (refuelling itself is "
                + "unaffected).");
            // Returns the number of voices AviationNativeEffects reports, which the session reads
            // as started when it is above zero.
            return AviationNativeEffects.PlayRefuelLiquidSound(worldPosition);
        }

        internal static void Stop(Pour pour)
        {
            // Idempotent: a pour that is null or already stopped is ignored.
            if (pour == null || pour.Stopped)
            {
                return;
            }
            // Marked stopped before anything else, so a later SetPaused treats the pour as
            // inaudible.
            pour.Stopped = true;
            GameObject voice = pour.Voice;
            pour.Voice = null;
            // Removed from the list even when already destroyed; DebugStopCount counts only voices
            // that were still alive.
            s_voices.Remove(voice);
            if (voice != null)
            {
                DestroyVoice(voice);
                DebugStopCount++;
            }
        }

        /// <summary>Pause only the pour voice. AudioSource.Pause freezes playback and the clip resumes
        /// from the exact sample it stopped at.</summary>
        internal static void SetPaused(Pour pour, bool paused)
        {
            // Skips a pour whose voice was stopped or has expired on its timer.
            if (pour == null || !pour.IsAudible)
            {
                return;
            }
            AudioSource source = pour.Voice.GetComponent<AudioSource>();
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
            pour.Paused = paused;
        }

        private static void DestroyVoice(GameObject voice)
        {
            AudioSource source = voice.GetComponent<AudioSource>();
            if (source != null)
            {
                // Stopping first silences the voice at once, since Destroy only takes effect at
                // the end of the frame.
                source.Stop();
            }
            // Destroy cannot be used outside play mode, so DestroyImmediate is used there.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(voice);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(voice);
            }
        }

        /// <summary>Unload defusal: destroy every voice and drop every cached clip now. Marks the layer
        /// unloaded so nothing later starts playing again.</summary>
        internal static void DestroyAllForPluginUnload()
        {
            foreach (GameObject voice in s_voices)
            {
                if (voice != null)
                {
                    DestroyVoice(voice);
                }
            }
            s_voices.Clear();
            // Clip references are dropped as well, so ResolveStage returns null afterwards.
            AviationFuelAudio.Clear();
            s_sfxGroup = null;
            // Only DebugReset clears this flag again.
            s_unloaded = true;
        }

        internal static void DebugReset()
        {
            // Voices are destroyed immediately here, whether or not the game is in play mode.
            foreach (GameObject voice in s_voices)
            {
                if (voice != null)
                {
                    UnityEngine.Object.DestroyImmediate(voice);
                }
            }
            s_voices.Clear();
            s_onceKeys.Clear();
            s_sfxGroup = null;
            s_unloaded = false;
            DebugCustomPlayCount = 0;
            DebugStopCount = 0;
            DebugLastStage = -1;
            DebugLastSource = null;
            DebugSfxGroupOverride = null;
        }

        /// <summary>One started pour voice and what it plays.</summary>
        internal sealed class Pour
        {
            /// <summary>
            /// Set to null by Stop, and reads as null once the voice's destroy timer has run.
            /// </summary>
            internal GameObject Voice;
            internal int Stage;
            internal string Source;
            internal float ClipLength;
            /// <summary>
            /// Set by Stop; together with Voice it decides IsAudible.
            /// </summary>
            internal bool Stopped;
            internal bool Paused;
            internal int ClipIndex = -1;

            internal bool IsAudible => !Stopped && Voice != null;
        }
    }
}
