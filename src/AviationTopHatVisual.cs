/*
 * Puts a tuned copy of the game's leather helmet material on every mesh renderer of a top hat
 * model, keeping the hat's own texture atlas. Apply reads the first renderer's material as the
 * placeholder, and Resolve finds the leather helmet prefab, checks its material, clones it and
 * passes it to Tune. All hats share one cached clone and one set of static flags, so a failure
 * stops resolution for every hat until DebugReset. AviationTopHatVisual calls Apply in Awake and
 * then retries on a timer while the clone is still missing.
 */
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>Clones the native leather helmet material onto the top hat.
    ///
    /// The hat keeps its own atlas texture, but on an owned instance of
    /// `Custom/Creature`, the same shader the native leather helmet uses.
    /// That instance is tuned so it is not a mirror (white albedo, softer
    /// spec). If anything is missing, the renderers keep their placeholder
    /// material and a warning is logged once.</summary>
    internal static class AviationTopHatMaterials
    {
        /// <summary>
        /// Counts only the Resolve calls that got as far as the prefab lookup, and every hat adds
        /// to the same count. The first seven misses return null quietly so a later call can try
        /// again; the eighth miss calls Fail.
        /// </summary>
        const int MaxResolutionAttempts = 8;
        // Unity overloads == with "fake null" destroyed objects, so
        // DestroyOwned writes null here after destroying the clone.
        static Material s_owned = null;
        /// <summary>
        /// Once set, Resolve returns null straight away and never looks up the prefab again until
        /// DebugReset.
        /// </summary>
        static bool s_failed = false;
        /// <summary>
        /// Separate from s_failed so the warning is written once, even though Fail can be reached
        /// from several places.
        /// </summary>
        static bool s_loggedFailure = false;
        static bool s_loggedOk = false;
        static int s_attempts = 0;

        /// <summary>
        /// When set, it replaces the whole lookup, so neither ZNetScene nor ObjectDB is asked.
        /// </summary>
        internal static System.Func<string, GameObject> PrefabLookupOverride = null;
        internal static System.Func<bool> SceneReadyOverride = null;

        internal static Material DebugOwned
        {
            get
            {
                return s_owned;
            }
        }

        internal static int DebugAttempts
        {
            get
            {
                return s_attempts;
            }
        }

        internal static bool DebugFailed
        {
            get
            {
                return s_failed;
            }
        }

        /// <summary>
        /// Puts every static back to its starting state, so the next Apply does a fresh resolution
        /// with the attempt count at 0.
        /// </summary>
        internal static void DebugReset()
        {
            DestroyOwned();
            s_failed = false;
            s_loggedFailure = false;
            s_loggedOk = false;
            s_attempts = 0;
            PrefabLookupOverride = null;
            SceneReadyOverride = null;
        }

        static bool SceneReady()
        {
            if (SceneReadyOverride == null)
            {
                return ZNetScene.instance != null;
            }
            return SceneReadyOverride();
        }

        /// <summary>
        /// Checks the scene's prefab table first and falls back to the ObjectDB item prefab only
        /// when the scene returns none. If both miss, it returns null.
        /// </summary>
        static GameObject Lookup(string prefabName)
        {
            if (PrefabLookupOverride != null)
            {
                return PrefabLookupOverride(prefabName);
            }
            GameObject fromScene = null;
            if (ZNetScene.instance != null)
            {
                fromScene = ZNetScene.instance.GetPrefab(prefabName);
            }
            if (fromScene == null && ObjectDB.instance != null)
            {
                GameObject fromDb = ObjectDB.instance.GetItemPrefab(prefabName);
                if (fromDb != null)
                {
                    return fromDb;
                }
            }
            return fromScene;
        }

        // Returns how many renderers now carry the leather clone (0 while
        // the asset or scene is not ready yet; safe to call repeatedly).
        internal static int Apply(Transform root)
        {
            // The true argument also collects renderers on inactive children.
            MeshRenderer[] renderers = root.GetComponentsInChildren<MeshRenderer>(true);
            if (renderers.Length == 0)
            {
                return 0;
            }
            // Only the first renderer's material is read; its _MainTex becomes the atlas for every
            // renderer.
            Material placeholder = renderers[0].sharedMaterial;
            Material clone = Resolve(placeholder);
            if (clone == null)
            {
                return 0;
            }
            int applied = 0;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                // Counts only renderers switched during this call, so a second call on a hat that
                // already carries the clone returns 0.
                if (renderer.sharedMaterial != clone)
                {
                    renderer.sharedMaterial = clone;
                    applied += 1;
                }
            }
            return applied;
        }

        static Material Resolve(Material placeholder)
        {
            // The cached clone is returned without any checks, which lets every later hat reuse
            // it.
            if (s_owned != null)
            {
                return s_owned;
            }
            // An early return here does not add to the attempt count.
            if (s_failed || placeholder == null || !SceneReady())
            {
                return null;
            }
            // Counted before the lookup, so an attempt that throws also uses up one of the eight.
            s_attempts += 1;
            try
            {
                GameObject leather = Lookup("HelmetLeather");
                Transform mesh = null;
                if (leather != null)
                {
                    Transform attach = leather.transform.Find("attach");
                    if (attach != null)
                    {
                        mesh = attach.Find("bronzehelmet");
                    }
                }
                Material native = null;
                if (mesh != null)
                {
                    MeshRenderer renderer = mesh.GetComponent<MeshRenderer>();
                    if (renderer != null)
                    {
                        native = renderer.sharedMaterial;
                    }
                }
                // A material that is found but has a different name or shader counts as a miss,
                // the same as a missing prefab. The final warning then names the material and
                // shader it found.
                if (native == null || native.name != "helmet_leather_mat" || native.shader == null || native.shader.name != "Custom/Creature")
                {
                    if (s_attempts >= MaxResolutionAttempts)
                    {
                        Fail("the native leather helmet material 'helmet_leather_mat' (Custom/Creature) was not found" + (native != null ? " (found '" + native.name + "' / " + (native.shader != null ? native.shader.name : "no shader") + ")" : ""));
                    }
                    return null;
                }
                // A missing atlas calls Fail right away, whatever the attempt count.
                if (!placeholder.HasProperty("_MainTex"))
                {
                    Fail("the model's placeholder material carries no albedo atlas");
                    return null;
                }
                Texture atlas = placeholder.GetTexture("_MainTex");
                if (atlas == null)
                {
                    Fail("the model's placeholder material carries no albedo atlas");
                    return null;
                }
                // Tuning works on the copy, so the game's shared material keeps its settings.
                // HideAndDontSave keeps the copy out of the hierarchy and out of saves, so only
                // DestroyOwned releases it.
                Material clone = new Material(native);
                clone.name = "AviationTopHat_Leather";
                clone.hideFlags = HideFlags.HideAndDontSave;
                s_owned = Tune(clone, atlas);
                if (!s_loggedOk)
                {
                    s_loggedOk = true;
                    Debug.Log("AVIATION_TOPHAT: the hat uses an owned clone of the native leather helmet material (Custom/Creature) with its own albedo atlas; the shared game material is untouched.");
                }
            }
            catch (System.Exception e)
            {
                // Any exception makes failure permanent; s_owned stays null, so null is returned.
                Fail("resolving the leather material threw: " + e.Message);
            }
            return s_owned;
        }

        // Static so the tuning rules are testable without a scene. Binds the
        // atlas explicitly to _MainTex.
        internal static Material Tune(Material clone, Texture atlas)
        {
            // Resetting scale and offset clears any tiling the copy inherited from the helmet
            // material.
            clone.SetTexture("_MainTex", atlas);
            clone.mainTextureScale = Vector2.one;
            clone.mainTextureOffset = Vector2.zero;
            // Removes the helmet's normal map and its keyword so that map is not laid over the
            // hat's atlas.
            if (clone.HasProperty("_BumpMap"))
            {
                clone.SetTexture("_BumpMap", null);
                clone.DisableKeyword("_NORMALMAP");
            }
            // Each setting is applied only when the shader declares the property, so a shader
            // without it is simply skipped.
            if (clone.HasProperty("_Color"))
            {
                clone.SetColor("_Color", Color.white);
            }
            if (clone.HasProperty("_Glossiness"))
            {
                // 0.24 is used for both smoothness properties; metallic values are set to 0.
                clone.SetFloat("_Glossiness", 0.24f);
            }
            if (clone.HasProperty("_GlossMapScale"))
            {
                clone.SetFloat("_GlossMapScale", 0.24f);
            }
            if (clone.HasProperty("_Metallic"))
            {
                clone.SetFloat("_Metallic", 0f);
            }
            if (clone.HasProperty("_MetalGloss"))
            {
                clone.SetFloat("_MetalGloss", 0f);
            }
            return clone;
        }

        static void Fail(string why)
        {
            s_failed = true;
            if (!s_loggedFailure)
            {
                s_loggedFailure = true;
                Debug.LogWarning("AVIATION_TOPHAT: " + why + " - the hat keeps the model's placeholder material (the same atlas on a plain shader).");
            }
        }

        internal static void DestroyOwned()
        {
            if (s_owned != null)
            {
                // Destroy is deferred and used while playing; DestroyImmediate covers edit mode,
                // where tests run without play.
                if (Application.isPlaying)
                {
                    Object.Destroy(s_owned);
                }
                else
                {
                    Object.DestroyImmediate(s_owned);
                }
            }
            s_owned = null;
        }
    }

    /// <summary>Keeps the leather clone pinned on a top hat model child.
    ///
    /// A short retry loop covers the case where the hat appears before
    /// ZNetScene is ready; it stops once the clone exists, resolution has
    /// failed for good, or after 30 tries.</summary>
    internal sealed class AviationTopHatVisual : MonoBehaviour
    {
        /// <summary>
        /// Each hat instance keeps its own retry count, unlike the shared attempt count.
        /// </summary>
        private int _retries = 0;

        private void Awake()
        {
            // Returns 0 if the scene is not ready yet; Start then arranges the retries.
            AviationTopHatMaterials.Apply(transform);
        }

        private void Start()
        {
            if (AviationTopHatMaterials.DebugOwned == null && !AviationTopHatMaterials.DebugFailed)
            {
                // The first retry comes after 0.5 s and then one every second, so 30 retries take
                // about 29.5 s.
                InvokeRepeating("Retry", 0.5f, 1f);
            }
        }

        private void Retry()
        {
            _retries += 1;
            AviationTopHatMaterials.Apply(transform);
            // Stops as soon as the shared clone exists or has failed for good, even if another hat
            // caused it.
            if (AviationTopHatMaterials.DebugOwned != null || AviationTopHatMaterials.DebugFailed || _retries >= 30)
            {
                CancelInvoke("Retry");
            }
        }
    }
}
