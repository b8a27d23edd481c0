using System.Collections.Generic;
using static ValheimAviation.AviationLiveries;

namespace ValheimAviation
{
    /// <summary>
    /// Binds a skin to the shells a built-up airframe carries. This resolves the skin and writes each
    /// matching panel's own set of textures, or hides the panel when the skin is unpainted or a
    /// texture is missing.
    /// </summary>
    internal static class AviationLiveryApplier
    {
        internal static LiveryApplyResult Apply(IList<ILiveryRenderer> shells, ILiveryMaterialSource source, int rawVariant)
        {
            // Variant 2 is the unpainted skin: every recognised shell is hidden and no texture is
            // looked up.
            int variant = AviationLiveries.Resolve(rawVariant);
            bool painted = variant != 2;
            var result = new LiveryApplyResult { Variant = variant, Painted = painted };
            // A null shell list still reports the resolved variant, with all counts at zero.
            if (shells == null)
            {
                return result;
            }
            foreach (ILiveryRenderer shell in shells)
            {
                if (shell == null)
                {
                    continue;
                }
                PartDef def = null;
                // Matching is by exact name and the first entry wins; a shell naming no part is
                // left untouched, neither counted nor hidden.
                foreach (PartDef entry in Parts)
                {
                    if (entry.Name == shell.Name)
                    {
                        def = entry;
                        break;
                    }
                }
                if (def == null)
                {
                    continue;
                }
                result.PartsFound++;

                if (!painted)
                {
                    shell.Enabled = false;
                    continue;
                }

                SlotKind[] kinds;
                if (!SlotsMatch(shell, def, out kinds))
                {
                    // A shell whose slots diverge from its part is a broken asset,
                    // and leaving it unpainted beats killing the render.
                    result.PartsSkipped++;
                    shell.Enabled = false;
                    continue;
                }
                // Every texture is fetched before any is set, so a shell is either fully repainted
                // or hidden, never half-written. A null source leaves all slots empty and hides
                // every part.
                var textures = new object[kinds.Length];
                bool complete = true;
                for (int i = 0; i < kinds.Length; i++)
                {
                    textures[i] = source != null ? source.Get(variant, kinds[i]) : null;
                    if (textures[i] == null)
                    {
                        complete = false;
                    }
                }
                if (!complete)
                {
                    result.PartsSkipped++;
                    shell.Enabled = false;
                    continue;
                }
                // Slot i gets the texture for the kind read from its own material name, so slot
                // order need not follow the part's order.
                for (int i = 0; i < kinds.Length; i++)
                {
                    shell.SetMaterial(i, textures[i]);
                }
                shell.Enabled = true;
                result.PartsShown++;
            }
            return result;
        }

        // The shell's piece set must match the part's exactly, and each piece must name a kind in the
        // part's set.
        internal static bool SlotsMatch(ILiveryRenderer shell, PartDef def, out SlotKind[] kinds)
        {
            // The array exists even on a false return, possibly only partly filled.
            kinds = new SlotKind[shell.SlotCount];
            if (shell.SlotCount != def.Slots.Length)
            {
                return false;
            }

            // Counts the part's kinds as a multiset: with equal lengths and no count below zero,
            // the shell holds exactly those kinds. Part {Wing, Wing, Tail} accepts {Tail, Wing,
            // Wing} but fails {Wing, Wing, Wing} at the third Wing.
            var expected = new int[SlotTokens.Length];
            foreach (SlotKind k in def.Slots)
            {
                expected[(int)k]++;
            }
            for (int i = 0; i < shell.SlotCount; i++)
            {
                if (!TryKindFromMaterialName(shell.MaterialNameAt(i), out kinds[i]))
                {
                    return false;
                }
                if (--expected[(int)kinds[i]] < 0)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
