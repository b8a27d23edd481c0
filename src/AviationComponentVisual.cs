/*
 * Replaces "Preview_" placeholder materials on a component model with native ones, and for
 * propellers recolours the blades' tip slot to match the draw style. Awake applies the materials
 * once. Start runs Refresh at once and then every 2 seconds after a 0.5 second delay. Each Refresh
 * retries the native materials while placeholders remain, then reads the variant from an ItemStand
 * (a reflected field or the ZDO) or an ItemDrop. It applies the style again when the style changed
 * or when the last one used a tinted fallback. Tip materials are cached in static arrays shared by
 * every instance, and DestroyStyleMaterials empties them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// Gives the part meshes the native materials the rest of the project parts keep, and swaps the propeller's
    /// tip material to match its draw style.
    /// </summary>
    internal sealed class AviationComponentVisual : MonoBehaviour
    {
        /// <summary>
        /// Selects the catalog entry whose source parts get materials, and decides whether
        /// propeller tip styling runs.
        /// </summary>
        public AviationComponentKind Kind;

        private void Awake()
        {
            // Single throws if a source part path has no match, or more than one, in the preview
            // map.
            IEnumerable<PreviewPartSpec> specs = AviationComponentCatalog.Get(Kind).SourceParts
                .Select(path => AviationMaterialPreviewMap.Parts.Single(p => p.Path == path));
            AviationNativeMaterialPreview.ApplyToParts(transform, specs);
        }

        /// <summary>
        /// A value of -1 means no style is applied yet, which forces the next Refresh to apply one.
        /// </summary>
        private int _style = -1;
        private int _retries;

        private void Start()
        {
            Refresh();
            // InvokeRepeating looks the method up by its name, so Refresh must keep that name.
            InvokeRepeating("Refresh", 0.5f, 2f);
        }

        private bool PlaceholdersRemain()
        {
            foreach (MeshRenderer mr in GetComponentsInChildren<MeshRenderer>(true))
            {
                foreach (Material mat in mr.sharedMaterials)
                {
                    // Placeholders are recognised only by the "Preview_" name prefix, and inactive
                    // children are checked too.
                    if (mat != null && mat.name.StartsWith("Preview_", StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private void EnsureNativeMaterials()
        {
            // Gives up after 30 passes, about a minute at the 2 second interval, or as soon as no
            // placeholder is left.
            if (_materialRetries >= 30 || !PlaceholdersRemain())
            {
                return;
            }
            _materialRetries++;
            // Puts the captured original tip back into each blade's tip slot before the native
            // pass, so styled clones are not what that pass sees.
            if (Kind == AviationComponentKind.Propeller && _redTip != null)
            {
                foreach (string name in BladeNames)
                {
                    Transform part = AviationComponentItems.FindExact(transform, name);
                    MeshRenderer mr = part != null ? part.GetComponent<MeshRenderer>() : null;
                    if (mr == null)
                    {
                        continue;
                    }
                    Material[] mats = mr.sharedMaterials;
                    if (mats.Length > AviationPropellerStyles.TipSlot)
                    {
                        mats[AviationPropellerStyles.TipSlot] = _redTip;
                        mr.sharedMaterials = mats;
                    }
                }
            }
            ComponentDefinition def = AviationComponentCatalog.Get(Kind);
            IEnumerable<PreviewPartSpec> specs = def.SourceParts.Select(path => AviationMaterialPreviewMap.Parts.Single(p => p.Path == path));
            AviationNativeMaterialPreview.ApplyToParts(transform, specs);
            if (Kind == AviationComponentKind.Propeller)
            {
                // Clearing these lets the next ApplyStyle capture the tip again from the fresh
                // materials and reapply the style, with its retry count reset.
                _redTip = null;
                _style = -1;
                _retries = 0;
            }
        }

        /// <summary>
        /// Counts native material passes, separately from the style retries in _retries.
        /// </summary>
        private int _materialRetries;

        /// <summary>
        /// Re-applies the native materials, then the propeller's tip style from the stand's or the item's variant.
        /// </summary>
        private void Refresh()
        {
            EnsureNativeMaterials();
            if (Kind != AviationComponentKind.Propeller)
            {
                return;
            }

            int style = AviationPropellerStyles.Normalize(ReadVariant());
            // Red and Unpainted reuse existing materials, so they are final at once; other styles
            // count as final only when their cached material is a native clone.
            bool usableSwap = style == AviationPropellerStyles.Red || style == AviationPropellerStyles.Unpainted || s_styleNative[style];
            if (style == _style)
            {
                if (usableSwap || _retries >= 30)
                {
                    return;
                }
            }
            // For example, with the same style still on a tinted fallback, _retries goes 0, 1, 2
            // and so on until 30 stops the attempts; a changed style resets it to 0.
            _retries = style == _style ? _retries + 1 : 0;
            ApplyStyle(style);
        }

        private int ReadVariant()
        {
            // A stand takes precedence over a dropped item; with neither, variant 0 is used.
            ItemStand stand = GetComponentInParent<ItemStand>(true);
            if (stand != null)
            {
                return StandVariant(stand);
            }
            ItemDrop drop = GetComponentInParent<ItemDrop>(true);
            return drop != null && drop.m_itemData != null ? drop.m_itemData.m_variant : 0;
        }

        private static FieldInfo s_standVariant;
        private static bool s_standVariantLooked;

        /// <summary>
        /// The variant the stand draws, read through reflection; falls back to the stand's network variant.
        /// </summary>
        private static int StandVariant(ItemStand stand)
        {
            // The field lookup happens once; a missing field or one that is not an int is logged
            // once and then stays null.
            if (!s_standVariantLooked)
            {
                s_standVariantLooked = true;
                s_standVariant = typeof(ItemStand).GetField("m_visualVariant", BindingFlags.Instance | BindingFlags.NonPublic);
                if (s_standVariant == null || s_standVariant.FieldType != typeof(int))
                {
                    s_standVariant = null;
                    Debug.LogWarning("AVIATION_COMPONENTS: ItemStand.m_visualVariant was not found (a game update?) - stand displays read the stand's network variant instead.");
                }
            }
            if (s_standVariant != null)
            {
                return (int)s_standVariant.GetValue(stand);
            }
            ZNetView nview = stand.GetComponentInParent<ZNetView>();
            // The fallback is the ZDO's variant, or 0 when there is no valid network view.
            return nview != null && nview.IsValid() ? nview.GetZDO().GetInt(ZDOVars.s_variant, 0) : 0;
        }

        /// <summary>
        /// Blade children are found by exact name.
        /// </summary>
        private static readonly string[] BladeNames = { "Propeller_Blade_1", "Propeller_Blade_2" };

        /// <summary>
        /// Holds this instance's own tip material, meaning the first tip seen that is not an
        /// "AviationComponentTip_" clone; it stays null until ApplyStyle captures one.
        /// </summary>
        private Material _redTip;

        internal void ApplyStyle(int style)
        {
            style = AviationPropellerStyles.Normalize(style);
            foreach (string name in BladeNames)
            {
                Transform part = AviationComponentItems.FindExact(transform, name);
                MeshRenderer mr = part != null ? part.GetComponent<MeshRenderer>() : null;
                if (mr == null)
                {
                    continue;
                }
                Material[] mats = mr.sharedMaterials;
                // Only blades with at least three material slots are styled. TipSlot is the tip,
                // and WoodSlot is passed as light wood.
                if (mats.Length <= AviationPropellerStyles.TipSlot)
                {
                    continue;
                }
                // The prefix check keeps a clone from an earlier style from being captured as the
                // original tip.
                if (_redTip == null && mats[AviationPropellerStyles.TipSlot] != null && !mats[AviationPropellerStyles.TipSlot].name.StartsWith("AviationComponentTip_", StringComparison.Ordinal))
                {
                    _redTip = mats[AviationPropellerStyles.TipSlot];
                }
                // The wood slot material is passed along as the light wood used by Unpainted and
                // by the fallbacks.
                mats[AviationPropellerStyles.TipSlot] = TipMaterial(style, mats[AviationPropellerStyles.WoodSlot]);
                mr.sharedMaterials = mats;
            }
            _style = style;
        }

        /// <summary>
        /// Indexed by normalised style and shared across all instances, with s_styleNative marking
        /// which entries are native clones.
        /// </summary>
        private static readonly Material[] s_styleMaterials = new Material[AviationPropellerStyles.Count];
        private static readonly bool[] s_styleNative = new bool[AviationPropellerStyles.Count];

        /// <summary>
        /// The tip material for this instance's style, based on its original tip and light wood materials.
        /// </summary>
        private Material TipMaterial(int style, Material lightWood)
        {
            return StyleMaterial(style, _redTip, lightWood);
        }

        /// <summary>
        /// The tip material for the given draw style, cached per style; without a native clone a tinted copy is used.
        /// </summary>
        internal static Material StyleMaterial(int style, Material redTip, Material lightWood)
        {
            // Red and Unpainted return existing materials and are never cached; Red falls back to
            // light wood when no original tip was captured.
            if (style == AviationPropellerStyles.Red)
            {
                return redTip != null ? redTip : lightWood;
            }
            if (style == AviationPropellerStyles.Unpainted)
            {
                return lightWood;
            }

            Material cached = s_styleMaterials[style];
            // Only native clones are reused at once; a cached tinted copy leads to a fresh attempt
            // at a native clone on each call.
            if (cached != null && s_styleNative[style])
            {
                return cached;
            }

            float[] p = AviationPropellerStyles.PlankMultiplier[style];
            // The style's three plank multipliers go to the clone; a null result means no native
            // clone could be made.
            Material styled = AviationNativeMaterialPreview.CreateTipStyleClone("AviationComponentTip_" + AviationPropellerStyles.Names[style], p[0], p[1], p[2]);
            bool nativeClone = styled != null;
            if (styled == null)
            {
                // An earlier tinted copy is returned instead of building another one.
                if (cached != null)
                {
                    return cached;
                }
                Material baseMat = redTip != null ? redTip : lightWood;
                if (baseMat == null)
                {
                    return null;
                }
                // Copies the original tip, or else the light wood, and tints _Color from the
                // style's placeholder RGB when the shader has that property.
                styled = new Material(baseMat) { name = "AviationComponentTip_" + AviationPropellerStyles.Names[style] };
                float[] c = AviationPropellerStyles.PlaceholderRgb[style];
                if (styled.HasProperty("_Color"))
                {
                    styled.SetColor("_Color", new Color(c[0], c[1], c[2], 1f));
                }
            }
            s_styleMaterials[style] = styled;
            s_styleNative[style] = nativeClone;
            AviationComponentItems.TrackOwned(styled);
            return styled;
        }

        /// <summary>
        /// Only clears the references and native flags, so the next StyleMaterial call builds each
        /// style's material again.
        /// </summary>
        internal static void DestroyStyleMaterials()
        {
            for (int i = 0; i < s_styleMaterials.Length; i++)
            {
                s_styleMaterials[i] = null;
                s_styleNative[i] = false;
            }
        }

        /// <summary>
        /// Read-only views of the applied style and the shared cache, for inspection.
        /// </summary>
        internal int DebugStyle => _style;
        internal static Material DebugStyleMaterial(int style) => s_styleMaterials[style];
        internal static bool DebugStyleNative(int style) => s_styleNative[style];
    }
}
