// Stand-in for the members that the mod loader's build of Harmony adds to Lib.Harmony (that build is not
// available here): each hands on to the served Lib.Harmony package.
using System;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }

        /// <summary>The six-argument Patch; IL manipulators have no counterpart in Lib.Harmony.</summary>
        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix,
            HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator)
        {
            if (ilmanipulator != null)
            {
                throw new NotSupportedException("IL manipulators are not supported by this stand-in.");
            }
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }
    }
}
