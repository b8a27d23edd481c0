using System;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// Applies the native materials to a mash bucket's parts on Awake. While any
    /// part still shows a Preview_* placeholder material, it keeps retrying, up to
    /// a fixed number of tries.
    /// </summary>
    internal sealed class AviationMashBucketVisual : MonoBehaviour
    {
        /// <summary>
        /// Retries made so far. At 30 the timer stops, so the last retry applies at 0.5 + 29 × 2 =
        /// 58.5 s after Start.
        /// </summary>
        int _tries;

        void Awake() { Apply(); }

        void Start()
        {
            // What the apply needs can arrive a frame or two after the object does,
            // so it is retried on a timer rather than tried only once.
            InvokeRepeating(nameof(Retry), 0.5f, 2f);
        }

        // A MeshRenderer left with its Preview_* material has not been given its
        // native material yet.
        bool PlaceholdersRemain()
        {
            // Inactive children are included, so a part that is disabled right now still keeps the
            // retry going.
            foreach (MeshRenderer r in GetComponentsInChildren<MeshRenderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                    if (m != null && m.name.StartsWith("Preview_", StringComparison.Ordinal)) return true;
            }
            return false;
        }

        void Apply() { AviationNativeMaterialPreview.ApplyToParts(transform, AviationMoonshineMashRuntime.BucketParts); }

        void Retry()
        {
            // Once cancelled, the timer never restarts. A placeholder that appears later is left
            // as it is.
            if (_tries >= 30 || !PlaceholdersRemain())
            {
                CancelInvoke(nameof(Retry));
                return;
            }
            _tries++;
            Apply();
        }
    }
}
