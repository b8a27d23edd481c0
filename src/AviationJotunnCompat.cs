using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// Checks the installed Jotunn against the running game before the hammer pieces are
    /// registered, using <see cref="AviationJotunnPolicy"/>. Each registering handler evaluates
    /// again; the diagnostics read the last outcome.
    /// </summary>
    internal static class AviationJotunnCompat
    {
        internal static bool Evaluated { get; private set; }
        internal static bool Compatible { get; private set; }
        internal static string Detail { get; private set; } = "not evaluated yet";

        /// <summary>Evaluates the pair and returns whether it is compatible.</summary>
        internal static bool Evaluate()
        {
            string raw;
            System.Version jotunn = InstalledJotunnVersion(out raw);
            string layout;
            bool hashSet = GameHasHashSetLayout(out layout);
            Compatible = AviationJotunnPolicy.IsCompatible(jotunn, hashSet);
            Detail = "Jotunn " + (raw ?? "version unknown") + ", " + layout + " - "
                + (Compatible
                    ? "compatible" + (hashSet ? " (" + AviationJotunnPolicy.FirstCompatibleVersion + " or later is needed)" : "")
                    : "NOT compatible: this game needs Jotunn " + AviationJotunnPolicy.FirstCompatibleVersion
                        + " or later (" + AviationJotunnPolicy.RecommendedVersion + " recommended)");
            Evaluated = true;
            return Compatible;
        }

        internal static void LogOutcome()
        {
            if (Compatible) Debug.Log("AVIATION_JOTUNN: " + Detail);
            else Debug.LogError("AVIATION_JOTUNN: " + Detail + " - the build pieces are not registered.");
        }

        /// <summary>Null when the version is missing or not a plain dotted number.</summary>
        private static System.Version InstalledJotunnVersion(out string raw)
        {
            // A const is copied into this assembly when it is compiled, so reading Main.Version
            // directly would report the Jotunn built against, not the one installed. Reflection
            // reads the installed assembly's value.
            FieldInfo field = typeof(Jotunn.Main).GetField("Version", BindingFlags.Public | BindingFlags.Static);
            raw = field != null ? field.GetValue(null) as string : null;
            System.Version version;
            return raw != null && System.Version.TryParse(raw, out version) ? version : null;
        }

        /// <summary>
        /// Whether the game keeps PieceTable.m_pieces as a HashSet. That field is the one tested
        /// because this check gates only the hammer pieces (the Copper Still and the aircraft build
        /// piece), and a piece is registered by putting its prefab into that collection, so its
        /// collection type decides whether a given Jotunn can register them. A missing field counts
        /// as the older layout.
        /// </summary>
        private static bool GameHasHashSetLayout(out string layout)
        {
            FieldInfo field = typeof(PieceTable).GetField("m_pieces",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null)
            {
                layout = "PieceTable.m_pieces not found";
                return false;
            }
            Type type = field.FieldType;
            bool hashSet = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(HashSet<>);
            string name = type.IsGenericType ? type.Name.Substring(0, type.Name.IndexOf('`')) : type.Name;
            layout = "PieceTable.m_pieces is a " + name;
            return hashSet;
        }
    }
}
