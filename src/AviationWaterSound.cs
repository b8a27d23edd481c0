/*
 * Resolves one looping water-skim clip from a ship's native wake-sound template and plays it, with
 * one-shot contact sounds, through AudioSources created under each aircraft. The loop has no clip
 * until TryResolveFromShip succeeds or DebugInstallLoop is called, but Step can still play impact
 * one-shots before then. All SkimAudio instances share the static clip, volume, distances, mixer
 * group and log keys. Each instance adds itself to a shared list when constructed and removes
 * itself in Destroy, and the global voice caps are checked by counting across that list on every
 * step. After DestroyAllForPluginUnload, resolution and Step do nothing until DebugReset clears
 * the unloaded flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

namespace ValheimAviation
{
    /// <summary>
    /// Water-skimming audio scoped to a flying water-craft's own root (an owned child of the
    /// aircraft root). Uses the native wake audio resolved from the craft's own
    /// <see cref="ShipEffects.m_wakeSoundRoot"/>; <see cref="ShipEffects.m_inWaterSoundRoot"/> is only logged.
    /// Without a native clip the skim loop simply stays off.
    /// </summary>
    internal static class AviationWaterSound
    {
        /// <summary>
        /// The voice caps are counted across every registered instance through ActiveLoopVoices and
        /// ActiveShotVoices. A step that would go over a cap simply does not start a voice.
        /// </summary>
        internal const int MaxLoopVoicesGlobal = 4;
        internal const int MaxShotVoicesGlobal = 6;
        internal const float LoopGain = 0.55f;
        internal const float OneShotGain = 0.5f;
        /// <summary>
        /// A fade step is scaled so that a full swing between zero and s_loopVolume * LoopGain
        /// takes this long. Smaller changes finish sooner in proportion.
        /// </summary>
        internal const float FadeInSeconds = 0.15f;
        internal const float FadeOutSeconds = 0.35f;
        /// <summary>
        /// Sets the minimum spacing between two one-shots from the same instance, measured from
        /// _lastShotTime.
        /// </summary>
        internal const float ShotCooldownSeconds = 0.25f;
        /// <summary>
        /// Shots are blocked for this many seconds after an entry. The loop duck that goes with it
        /// lasts a fixed 1.0 s, set in Step.
        /// </summary>
        internal const float EntrySuppressSeconds = 0.8f;
        /// <summary>
        /// Multiplies the loop target volume while now is before _duckUntil.
        /// </summary>
        internal const float EntryDuck = 0.35f;
        /// <summary>
        /// Sets the upper clamp on the resolved maximum distance and serves as its default before
        /// resolution.
        /// </summary>
        internal const float MaxAttenuationDistance = 45f;

        private static AudioClip s_loopClip;
        private static float s_loopVolume = 1f;
        /// <summary>
        /// Ensure reads these distances only when it creates the sources. Sources made before
        /// resolution keep the defaults, and a later resolution does not update them.
        /// </summary>
        private static float s_loopMinDistance = 2f;
        private static float s_loopMaxDistance = MaxAttenuationDistance;
        private static AudioMixerGroup s_loopGroup;
        private static string s_description = "none";
        /// <summary>
        /// Holds the keys already printed by LogOnce and LogStructure. Only DebugReset clears it,
        /// so each message appears once per session.
        /// </summary>
        private static readonly HashSet<string> s_logged = new HashSet<string>();
        private static readonly List<SkimAudio> s_all = new List<SkimAudio>();
        /// <summary>
        /// Set only by plugin unload. While it is set, resolution returns early and Step returns at
        /// once.
        /// </summary>
        private static bool s_unloaded;
        private static bool s_resolved;
        /// <summary>
        /// Caches the fallback group found on the master mixer. Because it is cached only when
        /// non-null, a failed lookup is retried on every later call.
        /// </summary>
        private static AudioMixerGroup s_sfxGroup;

        internal static bool LoopReady => s_loopClip != null;
        internal static bool Resolved => s_resolved;
        /// <summary>Debug: resolution summary text.</summary>
        internal static string Description => s_description;
        internal static AudioClip LoopClip => s_loopClip;

        private static void LogOnce(string key, string message, bool warning = false)
        {
            // HashSet.Add returns false for a key that is already present, which is what
            // suppresses the repeat.
            if (!s_logged.Add(key)) return;
            if (warning) UnityEngine.Debug.LogWarning(message);
            else UnityEngine.Debug.Log(message);
        }

        /// <summary>
        /// Resolve the skim loop from the craft's own native wake audio (once). The native template
        /// is temporarily cloned only to inspect its AudioSources; the clone is destroyed before
        /// this method returns.
        /// </summary>
        internal static bool TryResolveFromShip(string shipName, ShipEffects fx)
        {
            // The first ship to resolve supplies the clip for every craft. Later calls for any
            // ship return true without inspecting anything, and after unload the call returns
            // false.
            if (s_loopClip != null || s_unloaded) return s_loopClip != null;
            try
            {
                // Runs even when resolution goes on to fail, so the audio layout of each ship is
                // logged once.
                LogStructure(shipName, fx);
                GameObject prefab = fx.m_wakeSoundRoot;
                if (prefab == null)
                {
                    LogOnce("nowake-" + shipName, $"AVIATION_WATER_AUDIO: {shipName}.ShipEffects.m_wakeSoundRoot is not assigned.");
                    return false;
                }
                // A null clone means the template was rejected, and the reason text explains why.
                // Playback never uses the clone.
                GameObject clone = AviationNativeEffects.PrepareLocalTemplate(prefab, out string summary, out string reason, false);
                if (clone == null)
                {
                    LogOnce("rej-" + shipName, $"AVIATION_WATER_AUDIO: {shipName}.ShipEffects.m_wakeSoundRoot rejected as non-cosmetic/unusable: " + reason, warning: true);
                    return false;
                }
                try
                {
                    AudioClip bestClip = null;
                    AudioSource bestSource = null;
                    bool bestLoop = false;
                    // Includes inactive children, since the true argument is passed.
                    foreach (AudioSource source in clone.GetComponentsInChildren<AudioSource>(true))
                    {
                        AudioClip clip = ClipOf(source);
                        if (clip == null) continue;
                        // Prefer a looping source over one-shots.
                        if (bestSource == null || (source.loop && !bestLoop))
                        {
                            bestClip = clip;
                            bestSource = source;
                            bestLoop = source.loop;
                        }
                    }
                    if (bestClip == null)
                    {
                        LogOnce("noclip-" + shipName, $"AVIATION_WATER_AUDIO: {shipName}.ShipEffects.m_wakeSoundRoot prepared (" + summary + ") but no AudioSource carries a clip - skim loop stays off.");
                        return false;
                    }
                    s_loopClip = bestClip;
                    // Keeps the native volume within 0.05 to 1, so a native 0.02 becomes 0.05.
                    s_loopVolume = Mathf.Clamp(bestSource.volume, 0.05f, 1f);
                    s_loopGroup = bestSource.outputAudioMixerGroup;
                    // Min distance is held to 1–6 m and max distance to 15–45 m, so a native max
                    // of 100 becomes 45.
                    s_loopMinDistance = Mathf.Clamp(bestSource.minDistance, 1f, 6f);
                    s_loopMaxDistance = Mathf.Clamp(bestSource.maxDistance, 15f, MaxAttenuationDistance);
                    s_description = string.Format(
                        "{0}.ShipEffects.m_wakeSoundRoot clip='{1}' ({2:F2}s) nativeLoop={3} nativeVolume={4:F2} mixerGroup={5}",
                        shipName, bestClip.name, bestClip.length, bestLoop, bestSource.volume,
                        s_loopGroup != null ? s_loopGroup.name : "none");
                    // Set only here and in DebugInstallLoop. Resolved reports it.
                    s_resolved = true;
                    UnityEngine.Debug.Log("AVIATION_WATER_AUDIO: native skim loop source read: " + s_description + ". The clone was only inspected and destroyed; playback uses aircraft-owned AudioSources.");
                    return true;
                }
                finally
                {
                    // Placed in finally so the clone goes away on success, on the no-clip return,
                    // and on an exception. Destroying the GameObject leaves the clip asset
                    // referenced by s_loopClip intact.
                    UnityEngine.Object.DestroyImmediate(clone);
                }
            }
            catch (Exception ex)
            {
                // s_loopClip stays null on this path, so a later call for the same ship tries
                // again. The message is logged only once per ship.
                LogOnce("resolve-threw-" + shipName, "AVIATION_WATER_AUDIO: resolving " + shipName + " wake audio threw (" + ex.Message + "); skim audio stays off, impact audio unaffected.", warning: true);
                return false;
            }
        }

        private static AudioClip ClipOf(AudioSource source)
        {
            // A direct clip takes priority. Otherwise the first entry of a ZSFX clip array is
            // used, and the result is null when neither exists.
            if (source.clip != null) return source.clip;
            ZSFX zsfx = source.GetComponent<ZSFX>();   // native ZSFX pools keep their authored array on the component
            return (zsfx != null && zsfx.m_audioClips != null && zsfx.m_audioClips.Length > 0) ? zsfx.m_audioClips[0] : null;
        }

        private static void LogStructure(string shipName, ShipEffects fx)
        {
            // Emits the layout once per ship name.
            if (!s_logged.Add("structure-" + shipName)) return;
            string Describe(GameObject root)
            {
                if (root == null) return "unassigned";
                // Describes only the first eight AudioSources, inactive ones included.
                IEnumerable<string> sources = root.GetComponentsInChildren<AudioSource>(true).Take(8).Select(a =>
                {
                    ZSFX zsfx = a.GetComponent<ZSFX>();
                    return $"[{a.name} clip={(ClipOf(a) != null ? ClipOf(a).name + "/" + ClipOf(a).length.ToString("F2") + "s" : "none")} loop={a.loop} volume={a.volume:F2} spatial={a.spatialBlend:F1} dist={a.minDistance:F0}-{a.maxDistance:F0} mixer={(a.outputAudioMixerGroup != null ? a.outputAudioMixerGroup.name : "none")} zsfx={zsfx != null} playOnAwake={a.playOnAwake}]";
                });
                // Lists up to eight distinct component type names other than Transform and
                // AudioSource. Null component entries are skipped.
                IEnumerable<string> others = root.GetComponentsInChildren<Component>(true)
                    .Where(c => c != null && !(c is Transform) && !(c is AudioSource)).Select(c => c.GetType().Name).Distinct().Take(8);
                return root.name + ": " + string.Join(" ", sources) + " otherComponents=[" + string.Join(",", others) + "]";
            }
            UnityEngine.Debug.Log("AVIATION_WATER_AUDIO: '" + shipName + "' ShipEffects audio structure - m_wakeSoundRoot => " + Describe(fx.m_wakeSoundRoot) + " | m_inWaterSoundRoot => " + Describe(fx.m_inWaterSoundRoot) + " (m_inWaterSoundRoot is logged only, not used)");
        }

        /// <summary>
        /// SFX mixer group: the debug override if set, else the native emitter group, else the
        /// "SFX" (then "Sfx") group of the master mixer, cached. Returns null (silent skip) when
        /// no group can be resolved — never falls through to unmixed playback.
        /// </summary>
        internal static AudioMixerGroup ResolveGroup(AudioMixerGroup native)
        {
            // The override wins even when its delegate returns null, and in that case Step stays
            // silent.
            if (DebugSfxGroupOverride != null) return DebugSfxGroupOverride();
            if (native != null) return native;
            if (s_sfxGroup != null) return s_sfxGroup;
            try
            {
                // With no AudioMan or no master mixer, the method returns null without caching, so
                // the lookup runs again next call.
                AudioMixer master = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
                if (master == null) return null;
                // The first matching "SFX" group is used. "Sfx" is tried only when the first
                // search finds nothing.
                AudioMixerGroup[] groups = master.FindMatchingGroups("SFX");
                if (groups == null || groups.Length == 0) groups = master.FindMatchingGroups("Sfx");
                s_sfxGroup = groups != null && groups.Length > 0 ? groups[0] : null;
            }
            catch (Exception ex)
            {
                LogOnce("sfx-lookup", "AVIATION_WATER_AUDIO: SFX mixer lookup failed: " + ex.Message, warning: true);
            }
            return s_sfxGroup;
        }

        /// <summary>Plugin unload: destroy every live skim source and clear static references.</summary>
        internal static void DestroyAllForPluginUnload()
        {
            // Iterates over a copy, because each Destroy removes its instance from s_all.
            foreach (SkimAudio skim in s_all.ToArray()) skim.Destroy();
            s_all.Clear();
            s_loopClip = null;
            s_loopGroup = null;
            s_resolved = false;
            // Stays set until DebugReset runs. Description, the cached SFX group and the distances
            // are left as they are.
            s_unloaded = true;
        }

        /// <summary>Debug: clear caches and live sources.</summary>
        internal static void DebugReset()
        {
            foreach (SkimAudio skim in s_all.ToArray()) skim.Destroy();
            s_all.Clear();
            s_loopClip = null;
            s_loopGroup = null;
            // The resolved min and max distances are not reset here and keep their last values.
            s_loopVolume = 1f;
            s_description = "none";
            s_resolved = false;
            s_unloaded = false;
            s_sfxGroup = null;
            s_logged.Clear();
            DebugSfxGroupOverride = null;
        }

        /// <summary>Debug: seed a live loop clip without running template resolution.</summary>
        internal static void DebugInstallLoop(AudioClip clip, float volume, AudioMixerGroup group)
        {
            // Bypasses template selection entirely. Neither s_unloaded nor the distance fields are
            // touched.
            s_loopClip = clip;
            s_loopVolume = volume;
            s_loopGroup = group;
            s_resolved = clip != null;
            s_description = "test-installed";
        }

        /// <summary>Live loop voices across all aircraft.</summary>
        internal static int ActiveLoopVoices { get { int n = 0; foreach (SkimAudio s in s_all) if (s != null && s.LoopActive) n++; return n; } }
        /// <summary>Live one-shot voices (playing AudioSources) across all aircraft.</summary>
        internal static int ActiveShotVoices { get { int n = 0; foreach (SkimAudio s in s_all) if (s != null) n += s.ShotsPlaying; return n; } }
        /// <summary>Debug: every attached, not-yet-destroyed skim instance.</summary>
        internal static IReadOnlyList<SkimAudio> DebugAll => s_all;
        /// <summary>Debug override for the resolved SFX group; takes precedence over real resolution.</summary>
        internal static System.Func<AudioMixerGroup> DebugSfxGroupOverride;

        /// <summary>Skim audio for one flying water-craft root. No-op after plugin unload.</summary>
        internal sealed class SkimAudio
        {
            /// <summary>
            /// The aircraft transform is not owned here. _root is created on first use under it and
            /// is what Destroy removes.
            /// </summary>
            private readonly Transform _parent;
            private GameObject _root;
            private AudioSource _loop;
            /// <summary>
            /// Two shot sources are used in rotation. A third shot arriving while both play
            /// restarts the source that was used two shots earlier.
            /// </summary>
            private readonly AudioSource[] _shots = new AudioSource[2];
            private int _nextShot;
            /// <summary>
            /// Negative infinity means the first shot meets no cooldown, suppression window or
            /// duck.
            /// </summary>
            private double _lastShotTime = double.NegativeInfinity;
            private double _suppressShotsUntil = double.NegativeInfinity;
            private double _duckUntil = double.NegativeInfinity;
            /// <summary>
            /// True from the moment the loop starts until it has faded below 0.002 and stopped.
            /// </summary>
            private bool _loopIntent;
            internal int DebugShotsStarted;   // debug-only counters
            internal int DebugLoopStarts;
            internal int DebugShotsSuppressed;
            internal float DebugLoopTargetVolume;
            internal string DebugLastShotClip = "none";

            internal SkimAudio(Transform parent)
            {
                _parent = parent;
                // An instance stays in s_all, counted for the caps and unload, until its Destroy
                // is called.
                s_all.Add(this);
            }

            internal bool LoopActive => _loopIntent;
            internal AudioSource LoopSource => _loop;
            internal AudioSource[] ShotSources => _shots;
            internal int ShotsPlaying { get { int n = 0; foreach (AudioSource s in _shots) if (s != null && s.isPlaying) n++; return n; } }

            private bool Ensure(AudioMixerGroup group)
            {
                // The sources are built once, with the group passed on that first successful call.
                // Later group changes do not reach them.
                if (_root != null) return true;
                // With no group, nothing is created. Step then clears its loop intent and returns.
                if (group == null) return false;
                _root = new GameObject("WaterSkimAudio");
                _root.transform.SetParent(_parent, false);   // child of the aircraft root
                _loop = NewSource("loop", group, loop: true, minDistance: s_loopMinDistance, maxDistance: s_loopMaxDistance);
                for (int i = 0; i < _shots.Length; i++)
                    _shots[i] = NewSource("shot" + i, group, loop: false, minDistance: s_loopMinDistance, maxDistance: s_loopMaxDistance);
                return true;
            }

            private AudioSource NewSource(string name, AudioMixerGroup group, bool loop, float minDistance, float maxDistance)
            {
                GameObject child = new GameObject(name);
                child.transform.SetParent(_root.transform, false);
                AudioSource source = child.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = loop;
                // Starts silent. Step sets volume before each shot and fades the loop in from
                // zero.
                source.volume = 0f;
                source.spatialBlend = 1f;   // 3D, distance-attenuated from the aircraft root
                source.rolloffMode = AudioRolloffMode.Logarithmic;
                source.minDistance = minDistance;
                source.maxDistance = maxDistance;   // bounded: ~45 m at most
                // Doppler and spread are zeroed and reverb zones bypassed, so only distance
                // rolloff and the mixer group shape the sound.
                source.dopplerLevel = 0f;
                source.spread = 0f;
                source.bypassReverbZones = true;
                source.reverbZoneMix = 0f;
                source.outputAudioMixerGroup = group;   // SFX mixer group only; never unmixed playback
                return source;
            }

            /// <summary>
            /// One skim audio step: loop volume/pitch track the aggregate footprint strength/speed
            /// (fading in/out; fading to silence stops the loop voice), at most one one-shot per
            /// cooldown when a footprint starts, with <paramref name="impactClip"/> (played with
            /// its own volume) taking precedence over the skim clip, both bounded by the global
            /// voice caps.
            /// </summary>
            internal void Step(float aggStrength01, float aggSpeed01, Vector3 anchor, float startSeverity01,
                               bool entryNow, double now, float dt, AudioClip impactClip, float impactVolume,
                               AudioMixerGroup impactGroup)
            {
                if (s_unloaded) return;

                if (entryNow)
                {
                    // For an entry at now = 10, shots are suppressed until 10.8 and the loop is
                    // ducked to 0.35× until 11.0.
                    _suppressShotsUntil = now + EntrySuppressSeconds;
                    _duckUntil = now + 1.0;
                }

                // Used only to decide whether a missing route is worth warning about.
                bool active = aggStrength01 > 0f || startSeverity01 > 0f;
                // Prefers the group of the native loop, then the group of the impact. ResolveGroup
                // still lets its debug override and its master-mixer fallback take effect.
                AudioMixerGroup group = ResolveGroup(s_loopGroup ?? impactGroup);
                if (active && group == null)
                    LogOnce("no-route", "AVIATION_WATER_AUDIO: no real SFX mixer route is available - skim audio stays silent (no unmixed fallback).", warning: true);
                if (!Ensure(group))
                {
                    _loopIntent = false;
                    return;
                }

                // A provided impact clip is preferred over the skim loop clip for the one-shot.
                AudioClip oneShotClip = impactClip != null ? impactClip : s_loopClip;
                if (startSeverity01 > 0f && oneShotClip != null)
                {
                    // A suppressed start is counted but does not move _lastShotTime, so a shot can
                    // fire as soon as suppression ends.
                    if (now < _suppressShotsUntil) DebugShotsSuppressed++;
                    else if (now - _lastShotTime >= ShotCooldownSeconds && ActiveShotVoices < MaxShotVoicesGlobal)
                    {
                        AudioSource shot = _shots[_nextShot];
                        _nextShot = (_nextShot + 1) % _shots.Length;
                        shot.transform.position = anchor;
                        shot.clip = oneShotClip;
                        // With impactVolume 0.8 and severity 0.5, the volume is 0.8 × 0.5 × (0.35
                        // + 0.325) = 0.27. Even a tiny severity keeps about 35% of the level.
                        shot.volume = Mathf.Clamp01((impactClip != null ? impactVolume : s_loopVolume) * OneShotGain * (0.35f + 0.65f * Mathf.Clamp01(startSeverity01)));
                        // A severity of 0.5 gives a pitch of 1.1, and a severity of 1 gives 0.95.
                        shot.pitch = Mathf.Lerp(1.25f, 0.95f, Mathf.Clamp01(startSeverity01));   // bigger entry reads lower/heavier
                        shot.Play();
                        _lastShotTime = now;
                        DebugShotsStarted++;
                        DebugLastShotClip = oneShotClip.name;
                        LogOnce("shot", string.Format(
                            "AVIATION_WATER_AUDIO: first contact one-shot: clip='{0}' ({1:F2}s) volume={2:F2} pitch={3:F2} severity={4:F2} mixer={5} voices={6} (further one-shots are silent in the log).",
                            oneShotClip.name, oneShotClip.length, shot.volume, shot.pitch, startSeverity01,
                            shot.outputAudioMixerGroup != null ? shot.outputAudioMixerGroup.name : "none", ActiveShotVoices));
                    }
                }

                float targetVolume = 0f;
                if (s_loopClip != null && aggStrength01 > 0f)
                {
                    // With s_loopVolume 0.6 and strength 0.5, the target is 0.6 × 0.55 × 0.5^0.75
                    // ≈ 0.196. While ducked it becomes about 0.069.
                    targetVolume = s_loopVolume * LoopGain * Mathf.Pow(Mathf.Clamp01(aggStrength01), 0.75f) * (now < _duckUntil ? EntryDuck : 1f);
                }
                else if (aggStrength01 > 0f && s_loopClip == null)
                {
                    LogOnce("noloop", "AVIATION_WATER_AUDIO: no native wake loop was resolved - continuous skim audio stays off (contact one-shots and the impact splash still play).");
                }
                DebugLoopTargetVolume = targetVolume;

                // Keeps the source in step with the shared clip, so debug installs and resets
                // reach sources that already exist.
                if (_loop.clip != s_loopClip) _loop.clip = s_loopClip;
                // This instance is not yet counted by ActiveLoopVoices, because its intent is
                // still false. A null clip also keeps the loop from starting.
                if (targetVolume > 0f && !_loopIntent && ActiveLoopVoices < MaxLoopVoicesGlobal && _loop.clip != null)
                {
                    _loopIntent = true;
                    // Starts at zero so the first fade-in step is measured from silence.
                    _loop.volume = 0f;
                    _loop.Play();
                    DebugLoopStarts++;
                    LogOnce("loop", string.Format(
                        "AVIATION_WATER_AUDIO: skim loop started: clip='{0}' targetVolume={1:F2} pitch={2:F2} mixer={3} spatialBlend={4:F1} dist={5:F0}-{6:F0} playing={7} loopVoices={8} (aggregated per aircraft; further starts are silent in the log).",
                        _loop.clip.name, targetVolume, _loop.pitch,
                        _loop.outputAudioMixerGroup != null ? _loop.outputAudioMixerGroup.name : "none",
                        _loop.spatialBlend, _loop.minDistance, _loop.maxDistance, _loop.isPlaying, ActiveLoopVoices));
                }
                if (_loopIntent)
                {
                    // The position is updated only while there is contact strength.
                    if (aggStrength01 > 0f) _loop.transform.position = anchor;   // hold the last anchor through the fade-out
                    // Maps speed 0 to 1 onto pitch 0.85 to 1.15, so a speed of 0.5 gives 1.0.
                    _loop.pitch = Mathf.Lerp(0.85f, 1.15f, Mathf.Clamp01(aggSpeed01));
                    // Floor keeps the fade step from vanishing when the native volume is tiny.
                    float rate = dt / (targetVolume > _loop.volume ? FadeInSeconds : FadeOutSeconds);
                    // With s_loopVolume 0.6 and dt 0.02, each fade-in step is 0.33 × 0.02 / 0.15 =
                    // 0.044. A fade-out step is about 0.019, so 0.196 falls to zero in about 11
                    // steps.
                    _loop.volume = Mathf.MoveTowards(_loop.volume, targetVolume, Mathf.Max(0.0001f, s_loopVolume * LoopGain) * rate);
                    // Stopping clears the intent, which frees a global loop voice and lets a later
                    // step start the loop again from silence.
                    if (targetVolume <= 0f && _loop.volume <= 0.002f) { _loop.volume = 0f; _loop.Stop(); _loopIntent = false; }
                }
            }

            /// <summary>Destroy this aircraft's skim audio (its own child only — shared clips untouched).</summary>
            internal void Destroy()
            {
                // Stops the loop at once, since a deferred Destroy leaves the object alive until
                // the end of the frame.
                if (_loop != null) _loop.Stop();
                if (_root != null)
                {
                    // Deferred destroy while playing; immediate destroy otherwise.
                    if (UnityEngine.Application.isPlaying) UnityEngine.Object.Destroy(_root);
                    else UnityEngine.Object.DestroyImmediate(_root);
                }
                _root = null;
                _loop = null;
                _loopIntent = false;
                // Clears the shot references so ShotsPlaying reports zero for this instance.
                for (int i = 0; i < _shots.Length; i++) _shots[i] = null;
                // Once removed, this instance no longer counts toward the voice caps and is
                // skipped by unload and DebugReset.
                s_all.Remove(this);
            }
        }
    }
}
