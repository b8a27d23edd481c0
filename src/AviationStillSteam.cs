using System;
using System.Linq;
using UnityEngine;

namespace ValheimAviation
{
    /// The still's native steam, read once from "piece_cauldron/HaveFire/steam" --
    /// the vanilla cauldron's own steam -- and spawned twice:
    ///
    ///  * CONDENSER. At the condenser marker, at the donor's scale, on while the
    ///    still is processing.
    ///  * LID. At the lid marker, smaller, pulsing while the still is processing.
    ///
    /// Each copy is stripped down to its particle systems and renderers.
    internal sealed class AviationStillSteam
    {
        /// Overridable for a sterile test, exactly like the cauldron module.
        internal static Func<GameObject> DonorOverride;
        internal const string DonorPrefab = "piece_cauldron";
        internal const string DonorPath = "HaveFire/steam";

        /// The condenser keeps the donor's scale; the lid plume is smaller so it
        /// reads as a separate plume.
        internal const float CondenserScale = 1f;
        /// <summary>
        /// The lid plume spawns at 0.35 of the donor's size.
        /// </summary>
        internal const float LidScale = 0.35f;

        /// The lid plume pulses while processing: on for
        /// LidPulseOnSeconds of every LidPulsePeriodSeconds.
        internal const float LidPulseOnSeconds = 1.6f;
        /// <summary>
        /// The plume is on for 1.6 s of every 6 s, about 27% of the time. For example, time 13.0
        /// gives 1.0 (on) and 14.0 gives 2.0 (off).
        /// </summary>
        internal const float LidPulsePeriodSeconds = 6f;

        /// <summary>
        /// This is static, so there is one warning per session across every still, not per
        /// instance.
        /// </summary>
        private static bool s_warned;
        private GameObject _condenser;
        private GameObject _lid;
        /// <summary>
        /// The arrays start empty rather than null, so Drive and ParticleSystemCount work before
        /// Ensure and after Destroy.
        /// </summary>
        private ParticleSystem[] _condenserSystems = new ParticleSystem[0];
        private ParticleSystem[] _lidSystems = new ParticleSystem[0];
        private bool _condenserOn;
        private bool _lidOn;

        internal bool HasEffects => _condenser != null || _lid != null;
        internal bool CondenserPlaying => _condenserOn;
        internal bool LidPlaying => _lidOn;
        internal int ParticleSystemCount => _condenserSystems.Length + _lidSystems.Length;

        private static GameObject Donor()
        {
            if (DonorOverride != null)
            {
                return DonorOverride();
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(DonorPrefab) : null;
            Transform at = prefab != null ? prefab.transform.Find(DonorPath) : null;
            return at != null ? at.gameObject : null;
        }

        /// Clone the donor under a marker and strip it down to bare particles.
        private static GameObject Spawn(GameObject donor, Transform parent, float scale, out ParticleSystem[] systems)
        {
            GameObject copy = UnityEngine.Object.Instantiate(donor, parent, false);
            copy.name = "AviationStillSteam";
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one * scale;
            // ToArray snapshots the list before removals. DestroyImmediate removes the components
            // before SetActive below, whereas Destroy would leave them in place to wake up.
            foreach (Component component in copy.GetComponentsInChildren<Component>(true).ToArray())
            {
                if (component != null && !(component is Transform) && !(component is ParticleSystem) && !(component is ParticleSystemRenderer))
                {
                    UnityEngine.Object.DestroyImmediate(component);
                }
            }
            // Instantiate copies the donor's active flag. The copy is activated here but stays
            // silent until Drive plays it.
            copy.SetActive(true);
            // includeInactive also picks up systems on inactive children.
            systems = copy.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem system in systems)
            {
                // No warm-started backlog of flowing smoke: the first frame starts
                // from nothing.
                ParticleSystem.MainModule main = system.main;
                main.playOnAwake = false; // the view owns Play/Stop
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); // not Play yet
            }
            return copy;
        }

        /// Spawns both plumes once; does nothing if they already exist.
        internal void Ensure(Transform condenserMarker, Transform lidMarker)
        {
            // If either plume exists the call ends here, so a marker that was null on the first
            // successful call never gets its plume later.
            if (_condenser != null || _lid != null)
            {
                return;
            }
            GameObject donor = Donor();
            // A missing donor sets nothing, so the next call looks again; only the warning is
            // once-only.
            if (donor == null)
            {
                if (!s_warned)
                {
                    s_warned = true;
                    Debug.LogWarning("AVIATION_STILL: the native steam effect (piece_cauldron/HaveFire/steam) was not found - the still works without steam.");
                }
                return;
            }
            if (condenserMarker != null)
            {
                _condenser = Spawn(donor, condenserMarker, CondenserScale, out _condenserSystems);
            }
            if (lidMarker != null)
            {
                _lid = Spawn(donor, lidMarker, LidScale, out _lidSystems);
            }
        }

        /// Drive one plume. States are compared before acting, so Play and Stop
        /// are called only on a change.
        /// Stop(StopEmitting) keeps anything already rising.
        private static void Drive(ParticleSystem[] systems, bool on, ref bool state)
        {
            if (on == state)
            {
                return;
            }
            state = on;
            foreach (ParticleSystem system in systems)
            {
                if (system == null)
                {
                    continue; // destroyed while this instance was loaded
                }
                if (on)
                {
                    // true also plays the child systems.
                    system.Play(true);
                }
                else
                {
                    // Unlike the clear in Spawn, this lets particles already emitted fade out.
                    system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }

        /// Called every frame with the processing state and the time.
        internal void Set(bool processing, float time)
        {
            // When idle and already off, the pulse arithmetic is skipped each frame.
            if (!processing && !_condenserOn && !_lidOn)
            {
                return;
            }
            Drive(_condenserSystems, processing, ref _condenserOn);
            // The lid pulses rather than staying on while processing.
            bool lidOn = processing && (time % LidPulsePeriodSeconds) < LidPulseOnSeconds;
            Drive(_lidSystems, lidOn, ref _lidOn);
        }

        /// <summary>
        /// The arrays and flags are reset so Ensure can spawn again and the next Set starts from
        /// off.
        /// </summary>
        internal void Destroy()
        {
            if (_condenser != null)
            {
                if (Application.isPlaying)
                    UnityEngine.Object.Destroy(_condenser);
                else
                    UnityEngine.Object.DestroyImmediate(_condenser);
            }
            if (_lid != null)
            {
                if (Application.isPlaying)
                    UnityEngine.Object.Destroy(_lid);
                else
                    UnityEngine.Object.DestroyImmediate(_lid);
            }
            _condenser = _lid = null;
            _condenserSystems = _lidSystems = new ParticleSystem[0];
            _condenserOn = _lidOn = false;
        }
    }
}
