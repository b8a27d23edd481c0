/*
 * Builds and caches the Unity materials and textures that paint an aircraft's livery shells, and
 * feeds them to the shared livery applier. Apply collects uniquely named livery renderers under a
 * root, wraps each in a ShellRenderer and passes them with a Source whose lookups land in
 * GetMaterial. GetMaterial builds one material per resolved variant and slot kind through Create,
 * which takes Wing or Tail art from GetTexture. Every created object is recorded so
 * DestroyAllForPluginUnload can destroy it and empty all caches; warnings log once per key until
 * that reset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAviation
{
    internal static class AviationLiveryAppearance
    {
        /// <summary>
        /// These counters only grow, and only DebugReset sets them back to zero.
        /// </summary>
        internal static int DebugMaterialsCreated { get; private set; }
        internal static int DebugTexturesCreated { get; private set; }
        internal static int DebugApplyCalls { get; private set; }
        /// <summary>
        /// Caches are indexed [resolved variant, slot kind]. Textures exist only for Wing and
        /// Tail, so they need fewer columns.
        /// </summary>
        private static readonly Material[,] s_materials = new Material[AviationPropellerStyles.Count, 5];
        /// <summary>
        /// Records whether the cached material used the Custom/Vegetation shader, so GetMaterial
        /// can replace a Standard fallback once native preview is available.
        /// </summary>
        private static readonly bool[,] s_native = new bool[AviationPropellerStyles.Count, 5];
        /// <summary>
        /// Indexed with (int)kind for Wing and Tail only, so those two kinds must cast to 0..2 or
        /// the lookup throws.
        /// </summary>
        private static readonly Texture2D[,] s_textures = new Texture2D[AviationPropellerStyles.Count, 3];
        /// <summary>
        /// Every material and texture created here, held until unload destroys it; replaced
        /// materials stay listed too.
        /// </summary>
        private static readonly List<UnityEngine.Object> s_owned = new List<UnityEngine.Object>();
        private static readonly HashSet<string> s_warned = new HashSet<string>();

        private static void WarnOnce(string key, string message)
        {
            // HashSet.Add returns false for a key already seen, so each key logs at most once
            // until DestroyAllForPluginUnload clears the set.
            if (!s_warned.Add(key)) return;
            UnityEngine.Debug.LogWarning(message);
        }

        internal static List<ILiveryRenderer> FindShells(Transform root)
        {
            Dictionary<string, MeshRenderer> candidates = new Dictionary<string, MeshRenderer>();
            // A name seen twice is dropped entirely below, including its first renderer, so
            // neither copy gets painted.
            HashSet<string> ambiguous = new HashSet<string>();
            // A null root yields an empty list, which Apply still hands to the applier.
            if (root == null) return new List<ILiveryRenderer>();
            // The true argument includes inactive children, so hidden shells are found too.
            foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (renderer == null || !AviationLiveries.IsLiveryPart(renderer.name)) continue;
                if (candidates.ContainsKey(renderer.name)) ambiguous.Add(renderer.name);
                else candidates[renderer.name] = renderer;
            }
            List<ILiveryRenderer> found = new List<ILiveryRenderer>();
            foreach (KeyValuePair<string, MeshRenderer> candidate in candidates)
            {
                if (ambiguous.Contains(candidate.Key))
                    WarnOnce("ambiguous-" + candidate.Key, "AVIATION_LIVERY: '" + candidate.Key +
                             "' exists more than once on the aircraft - skipped.");
                else found.Add(new ShellRenderer(candidate.Value));
            }
            return found;
        }

        internal static LiveryApplyResult Apply(Transform root, int variant)
        {
            DebugApplyCalls++;
            // Pre-filled so that, if the applier throws, callers still get the resolved variant
            // and painted flag.
            LiveryApplyResult result = new LiveryApplyResult
            {
                Variant = AviationLiveries.Resolve(variant),
                Painted = AviationLiveries.IsPainted(variant)
            };
            try
            {
                // The raw variant is passed on; resolution happens inside the applier and
                // GetMaterial.
                result = AviationLiveryApplier.Apply(FindShells(root), new Source(), variant);
                // Only a painted variant with no shells warns; an unpainted aircraft without
                // shells stays silent.
                if (result.PartsFound == 0 && result.Painted)
                    WarnOnce("no-shells", "AVIATION_LIVERY: the aircraft model has no livery shells (" +
                             AviationLiveries.NameOf(variant) + " is carried and saved but cannot be shown; use the native material preview aircraft built with the livery shells).");
                if (result.PartsSkipped > 0)
                    WarnOnce("skipped", "AVIATION_LIVERY: " + result.PartsSkipped +
                             " livery shell(s) did not match their material table and were left off.");
            }
            catch (Exception ex)
            {
                // The key is fixed, so only the first failure's message is ever logged.
                WarnOnce("apply-threw", "AVIATION_LIVERY: applying the livery threw " +
                         "(the aircraft keeps its accepted look): " + ex.Message);
            }
            return result;
        }

        internal static Material GetMaterial(int variant, AviationLiveries.SlotKind kind)
        {
            variant = AviationLiveries.Resolve(variant);
            // The resolved Unpainted variant never gets a material, so callers receive null.
            if (variant == AviationLiveries.Unpainted) return null;
            int kindIndex = (int)kind;
            // Availability of native preview is probed on every call through the Fabric role.
            bool hasNative = AviationNativeMaterialPreview.DebugOwned(PreviewRole.Fabric) != null;
            Material cached = s_materials[variant, kindIndex];
            // A native material is always reused; a Standard one is reused only while native
            // preview is absent. For example, a Standard material cached earlier is rebuilt once
            // native preview appears, since hasNative is then true and the native flag false.
            if (cached != null && (s_native[variant, kindIndex] || !hasNative)) return cached;
            Material made = Create(variant, kind, hasNative);
            // If building fails, whatever was cached before (possibly null) is returned instead.
            if (made == null) return cached;
            s_materials[variant, kindIndex] = made;
            // A Standard fallback built while native preview exists is marked non-native, so the
            // next call retries the clone.
            s_native[variant, kindIndex] = hasNative && made.shader != null && made.shader.name == "Custom/Vegetation";
            s_owned.Add(made);
            DebugMaterialsCreated++;
            return made;
        }

        private static Material Create(int variant, AviationLiveries.SlotKind kind, bool native)
        {
            string name = AviationLiveries.MaterialName(variant, kind);
            // Tape kinds share the Wing or Tail texture and differ only by the grey tint set
            // below.
            bool tape = kind == AviationLiveries.SlotKind.TapeWing ||
                        kind == AviationLiveries.SlotKind.TapeTail;
            AviationLiveries.SlotKind texKind = kind == AviationLiveries.SlotKind.TapeWing
                ? AviationLiveries.SlotKind.Wing
                : kind == AviationLiveries.SlotKind.TapeTail ? AviationLiveries.SlotKind.Tail : kind;
            Texture2D tex = kind == AviationLiveries.SlotKind.Solid ? null : GetTexture(variant, texKind);
            // A textured kind without a texture gets no material.
            if (kind != AviationLiveries.SlotKind.Solid && tex == null) return null;
            // The canvas-derived clone is tried first; a null result falls through to a new
            // Standard material.
            Material m = native ? AviationNativeMaterialPreview.CreateCanvasDerivedClone(name) : null;
            bool isNativeClone = m != null;
            if (m == null)
            {
                Shader std = Shader.Find("Standard");
                if (std == null) return null;
                m = new Material(std) { name = name };
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.10f);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            }
            if (kind == AviationLiveries.SlotKind.Solid)
            {
                float[] s = AviationLiveries.UndersideColour[variant];
                // Standard materials get 80% of the underside colour, so a channel of 0.5 becomes
                // 0.4; native clones keep the full value.
                float shade = isNativeClone ? 1f : 0.8f;
                if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(s[0] * shade, s[1] * shade, s[2] * shade, 1f));
                return m;
            }
            if (m.HasProperty("_Color"))
                m.SetColor("_Color", tape ? new Color(0.87f, 0.87f, 0.87f, 1f) : Color.white);
            if (m.HasProperty("_MainTex"))
            {
                m.SetTexture("_MainTex", tex);
                m.SetTextureScale("_MainTex", Vector2.one);
                m.SetTextureOffset("_MainTex", Vector2.zero);
            }
            if (m.HasProperty("_Cutoff")) m.SetFloat("_Cutoff", 0.5f);
            // Native clones keep their own blend setup; only Standard materials are switched to
            // cutout.
            if (!isNativeClone) MakeCutout(m);
            return m;
        }

        private static void MakeCutout(Material m)
        {
            // Standard shader's Cutout mode: blend One/Zero, depth writes on, alpha test keyword
            // enabled, and queue 2450, which is Unity's AlphaTest queue.
            if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 1f);
            if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", 1);
            if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", 0);
            if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 1);
            m.EnableKeyword("_ALPHATEST_ON");
            m.DisableKeyword("_ALPHABLEND_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.renderQueue = 2450;
        }

        internal static Texture2D GetTexture(int variant, AviationLiveries.SlotKind kind)
        {
            variant = AviationLiveries.Resolve(variant);
            // Only Wing and Tail have their own art; other kinds get null.
            if (variant == AviationLiveries.Unpainted || (kind != AviationLiveries.SlotKind.Wing && kind != AviationLiveries.SlotKind.Tail)) return null;
            // A null render is never cached, so a failed render is retried on the next call.
            Texture2D cached = s_textures[variant, (int)kind];
            if (cached != null) return cached;
            LiveryBitmap bitmap = AviationLiveryArt.Render(variant, kind);
            if (bitmap == null) return null;
            // Mipmaps on, linear off, so the art is sampled as sRGB.
            Texture2D tex = new Texture2D(bitmap.Width, bitmap.Height, TextureFormat.RGBA32, true, false)
            {
                name = "AviationLivery_" + AviationLiveries.NameOf(variant) + "_" +
                       AviationLiveries.SlotTokens[(int)kind],
            };
            tex.wrapMode = TextureWrapMode.Clamp;       // NO TILING
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 4;
            // Rgba holds four bytes per pixel in R, G, B, A order; pixel 2 reads bytes 8 to 11, so
            // it needs at least Width*Height*4 bytes.
            Color32[] pixels = new Color32[bitmap.Width * bitmap.Height];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(bitmap.Rgba[i * 4], bitmap.Rgba[i * 4 + 1],
                                        bitmap.Rgba[i * 4 + 2], bitmap.Rgba[i * 4 + 3]);
            tex.SetPixels32(pixels);
            // Regenerates mipmaps and makes the texture non-readable, so its pixels cannot be
            // rewritten afterwards.
            tex.Apply(true, true);
            s_textures[variant, (int)kind] = tex;
            s_owned.Add(tex);
            DebugTexturesCreated++;
            return tex;
        }

        internal static void DestroyAllForPluginUnload()
        {
            foreach (UnityEngine.Object owned in s_owned)
            {
                if (owned == null) continue;
                // Destroy is deferred and only allowed in play mode; outside play mode
                // DestroyImmediate is needed.
                if (Application.isPlaying) UnityEngine.Object.Destroy(owned);
                else UnityEngine.Object.DestroyImmediate(owned);
            }
            s_owned.Clear();
            s_warned.Clear();
            // Emptied caches make the next GetMaterial or GetTexture build afresh instead of
            // returning destroyed objects.
            Array.Clear(s_materials, 0, s_materials.Length);
            Array.Clear(s_native, 0, s_native.Length);
            Array.Clear(s_textures, 0, s_textures.Length);
        }

        internal static void DebugReset()
        {
            // Resetting also destroys every owned asset, not just the counters.
            DestroyAllForPluginUnload();
            DebugMaterialsCreated = 0;
            DebugTexturesCreated = 0;
            DebugApplyCalls = 0;
        }

        internal static bool DebugIsNative(int variant, AviationLiveries.SlotKind kind)
        {
            // Unlike the getters, there is no Unpainted check; it reads the flag stored for the
            // resolved variant.
            return s_native[AviationLiveries.Resolve(variant), (int)kind];
        }

        private sealed class ShellRenderer : ILiveryRenderer
        {
            private readonly MeshRenderer _renderer;
            /// <summary>
            /// Slot reads come from this array taken at construction; edits reach the renderer only
            /// by assigning the whole array back.
            /// </summary>
            private UnityEngine.Material[] _materials;

            public ShellRenderer(MeshRenderer renderer)
            {
                _renderer = renderer;
                _materials = renderer.sharedMaterials;
                // A livery shell must never cast a shadow.
                if (renderer.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off)
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            public string Name { get { return _renderer.name; } }
            public bool Enabled { get { return _renderer.enabled; } set { _renderer.enabled = value; } }
            public int SlotCount { get { return _materials.Length; } }
            public string MaterialNameAt(int slot)
            {
                return _materials[slot] != null ? _materials[slot].name : null;
            }
            public object MaterialAt(int slot) { return _materials[slot]; }
            public void SetMaterial(int slot, object material)
            {
                // Casting to object compares references and bypasses Unity's overloaded ==; an
                // unchanged slot skips the renderer write.
                if ((object)_materials[slot] == material) return;
                _materials[slot] = (UnityEngine.Material)material;
                _renderer.sharedMaterials = _materials;
            }
        }

        private sealed class Source : ILiveryMaterialSource
        {
            public object Get(int variant, AviationLiveries.SlotKind kind)
            {
                // Returns null for Unpainted, as GetMaterial does.
                return AviationLiveryAppearance.GetMaterial(variant, kind);
            }
        }
    }
}
