using System;

namespace ValheimAviation
{
    /// <summary>
    /// The aircraft skins and the livery shells that show them. The skins are the five propeller
    /// styles (AviationPropellerStyles: 0 Red, 1 Blue, 2 Unpainted, 3 Black, 4 White); the
    /// unpainted skin hides every shell. A shell is a renderer laid over a painted panel, and each
    /// of its material slots names the kind of paint it takes.
    /// </summary>
    internal static class AviationLiveries
    {
        /// <summary>
        /// The paint a shell slot takes. Only Wing and Tail have art of their own (the tape kinds
        /// reuse it tinted, Solid is a flat underside colour), and caches are indexed by the value,
        /// so the order stays.
        /// </summary>
        internal enum SlotKind
        {
            Wing,
            Tail,
            TapeWing,
            TapeTail,
            Solid
        }

        /// <summary>A livery shell: its renderer name and the kinds its slots must carry.</summary>
        internal sealed class PartDef
        {
            public readonly string Name;
            public readonly SlotKind[] Slots;

            public PartDef(string name, params SlotKind[] slots)
            {
                Name = name;
                Slots = slots;
            }
        }

        /// <summary>The skin an out-of-range value falls back to, as LiveryVariant starts.</summary>
        internal const int Unpainted = AviationPropellerStyles.Unpainted;

        /// <summary>Prefix of the materials authored on the shells, followed by the slot token.</summary>
        internal const string ShellMaterialPrefix = "AviationLiveryShell_";

        /// <summary>Prefix of the materials and textures made for a skin.</summary>
        internal const string MaterialPrefix = "AviationLivery_";

        /// <summary>One token per SlotKind, in its order.</summary>
        internal static readonly string[] SlotTokens = { "Wing", "Tail", "TapeWing", "TapeTail", "Solid" };

        /// <summary>
        /// The Solid (underside) colour of each skin, r, g, b in 0..1. The unpainted entry only
        /// keeps the table indexable; no material is ever made for it.
        /// </summary>
        internal static readonly float[][] UndersideColour =
            {
                new[] { 0.74f, 0.11f, 0.09f }, new[] { 0.12f, 0.17f, 0.74f },
                new[] { 0.86f, 0.80f, 0.66f }, new[] { 0.10f, 0.10f, 0.11f },
                new[] { 0.80f, 0.79f, 0.74f }
            };

        /// <summary>
        /// The shells an aircraft model may carry: painted top, edge tape and underside of both
        /// wings and of the tailplane.
        /// </summary>
        internal static readonly PartDef[] Parts =
            {
                new PartDef("LiveryShell_Wing_Upper", SlotKind.Wing, SlotKind.TapeWing, SlotKind.Solid),
                new PartDef("LiveryShell_Wing_Lower", SlotKind.Wing, SlotKind.TapeWing, SlotKind.Solid),
                new PartDef("LiveryShell_Tail", SlotKind.Tail, SlotKind.TapeTail, SlotKind.Solid)
            };

        /// <summary>
        /// The skin to show for a stored value. An unreadable value (-1, or 5 from a newer build)
        /// shows unpainted rather than another colour.
        /// </summary>
        internal static int Resolve(int raw)
        {
            return raw >= 0 && raw < AviationPropellerStyles.Count ? raw : Unpainted;
        }

        internal static bool IsPainted(int raw)
        {
            return Resolve(raw) != Unpainted;
        }

        internal static string NameOf(int variant)
        {
            return AviationPropellerStyles.Names[Resolve(variant)];
        }

        internal static bool IsLiveryPart(string rendererName)
        {
            foreach (PartDef part in Parts)
            {
                if (string.Equals(part.Name, rendererName, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>For example "AviationLivery_Blue_TapeWing".</summary>
        internal static string MaterialName(int variant, SlotKind kind)
        {
            return MaterialPrefix + NameOf(variant) + "_" + SlotTokens[(int)kind];
        }

        /// <summary>
        /// The kind a shell slot takes, read from its material's name: the authored shell material
        /// or a skin material an earlier Apply left there. Unity's " (Instance)" suffix is ignored.
        /// </summary>
        internal static bool TryKindFromMaterialName(string materialName, out SlotKind kind)
        {
            kind = SlotKind.Wing;
            if (materialName == null)
            {
                return false;
            }
            string name = materialName;
            while (name.EndsWith(" (Instance)", StringComparison.Ordinal))
            {
                name = name.Substring(0, name.Length - " (Instance)".Length);
            }
            for (int k = 0; k < SlotTokens.Length; k++)
            {
                if (name == ShellMaterialPrefix + SlotTokens[k])
                {
                    kind = (SlotKind)k;
                    return true;
                }
                for (int v = 0; v < AviationPropellerStyles.Count; v++)
                {
                    if (name == MaterialName(v, (SlotKind)k))
                    {
                        kind = (SlotKind)k;
                        return true;
                    }
                }
            }
            return false;
        }
    }

    /// <summary>A livery shell as the applier sees it: its name, visibility and material slots.</summary>
    internal interface ILiveryRenderer
    {
        string Name { get; }

        bool Enabled { get; set; }

        int SlotCount { get; }

        string MaterialNameAt(int slot);

        void SetMaterial(int slot, object material);
    }

    /// <summary>The material for a skin and slot kind, or null when it cannot be made.</summary>
    internal interface ILiveryMaterialSource
    {
        object Get(int variant, AviationLiveries.SlotKind kind);
    }

    /// <summary>What an Apply did: the resolved skin and how many shells were found, shown or left off.</summary>
    internal struct LiveryApplyResult
    {
        public int Variant;
        public bool Painted;
        public int PartsFound;
        public int PartsShown;
        public int PartsSkipped;
    }
}
