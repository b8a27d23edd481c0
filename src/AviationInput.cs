/*
 * Adds nine aircraft flight buttons to ZInput through reflection and Harmony, restores their saved
 * bindings, and silences other buttons that share a binding with them while the local player
 * pilots. Install first checks the reflected methods, then sets the shared enabled flag. It
 * patches ResetKBMButtons to run Register, the three button queries to run Filter, and Load to run
 * OnLoaded. If input already exists, it calls Register and then OnLoaded directly. The patched
 * methods read enabled, so after Uninstall clears it they do nothing, and Uninstall also removes
 * the buttons from ZInput's dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// Aircraft buttons live in the game's own input layer.
    /// </summary>
    internal static class AviationInput
    {
        /// <summary>
        /// Joined to an action name to form the ZInput button name, e.g. "PitchDown" becomes
        /// "AviationFlightPitchDown".
        /// </summary>
        internal const string Prefix = "AviationFlight";

        /// <summary>
        /// Names, Labels and Defaults are parallel arrays, so index i of each describes the same
        /// action. Register pairs Names[i] with Defaults[i], so the arrays must be reordered
        /// together.
        /// </summary>
        internal static readonly string[] Names = { "PitchDown", "PitchUp", "RollLeft", "RollRight", "RudderLeft", "RudderRight", "Throttle", "Brake", "Dismount" };
        internal static readonly string[] Labels = { "Pitch down:", "Pitch up:", "Roll left:", "Roll right:", "Rudder left:", "Rudder right:", "Throttle:", "Brake:", "Hold to exit:" };
        internal static readonly KeyCode[] Defaults = { KeyCode.W, KeyCode.S, KeyCode.A, KeyCode.D, KeyCode.Q, KeyCode.E, KeyCode.LeftShift, KeyCode.RightControl, KeyCode.X };

        // Resolved once at field initialization.
        private static readonly MethodInfo addButton = AccessTools.Method(typeof(ZInput), "AddButton", new[] { typeof(string), typeof(string), typeof(bool), typeof(bool), typeof(bool), typeof(float), typeof(float) });
        /// <summary>
        /// Turns a KeyCode into a binding path string; it is used for both the default bindings and
        /// the legacy rudder migration.
        /// </summary>
        private static readonly MethodInfo keyPath = AccessTools.Method(typeof(ZInput), "KeyCodeToPath", new[] { typeof(KeyCode), typeof(bool) });
        private static readonly MethodInfo unsubscribe = AccessTools.Method(typeof(ZInput), "UnsubscribeButton");
        private static readonly FieldInfo buttonsField = AccessTools.Field(typeof(ZInput), "m_buttons");
        /// <summary>
        /// When this field is missing, CustomGuiBlocked is simply false.
        /// </summary>
        private static readonly FieldInfo customGuiBlocked = AccessTools.Field(typeof(GUIManager), "InputBlocked");

        // Reads Jotunn's GUIManager input-blocking flag by reflection.
        internal static bool CustomGuiBlocked => customGuiBlocked != null && (bool)customGuiBlocked.GetValue(null);

        /// <summary>
        /// Full names are precomputed, so IsAircraftAction searches nine strings without building
        /// new ones.
        /// </summary>
        private static readonly string[] buttonNames = Names.Select(n => Prefix + n).ToArray();
        /// <summary>
        /// Set by Install and cleared by Uninstall; Register, Filter and MigrateLegacyRudder check
        /// it before doing anything.
        /// </summary>
        private static bool enabled;

        internal static string Name(string action) => Prefix + action;
        /// <summary>
        /// Passes through the patched ZInput.GetButton, but Filter returns early for aircraft
        /// names, so these buttons are never silenced.
        /// </summary>
        internal static bool Held(string action) => ZInput.GetButton(Name(action));
        /// <summary>
        /// Expects the full prefixed name; a bare action name such as "Brake" returns false.
        /// </summary>
        internal static bool IsAircraftAction(string name) => Array.IndexOf(buttonNames, name) >= 0;

        /// <summary>
        /// Patches button registration, button queries and binding load, then registers immediately when input already exists.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            // Throws before enabled is set or any patch is applied, so a failure leaves nothing
            // half-installed.
            if (addButton == null || keyPath == null || unsubscribe == null)
            {
                throw new MissingMethodException("Native aircraft input API changed");
            }

            enabled = true;
            // ResetKBMButtons rebuilds the keyboard and mouse buttons, so the aircraft buttons are
            // added again after every reset.
            harmony.Patch(
                AccessTools.Method(typeof(ZInput), "ResetKBMButtons"),
                postfix: new HarmonyMethod(typeof(AviationInput), nameof(Register)));

            foreach (string variant in new[] { "GetButton", "GetButtonDown", "GetButtonUp" })
            {
                // Filter runs last and after Jotunn's postfix, so it sees the final result of the
                // query and can only clear it.
                harmony.Patch(
                    AccessTools.Method(typeof(ZInput), variant),
                    postfix: new HarmonyMethod(typeof(AviationInput), nameof(Filter)) { priority = Priority.Last, after = new[] { Jotunn.Main.ModGuid } });
            }

            harmony.Patch(
                AccessTools.Method(typeof(ZInput), "Load"),
                postfix: new HarmonyMethod(typeof(AviationInput), nameof(OnLoaded)) { priority = Priority.Last, after = new[] { Jotunn.Main.ModGuid } });
            AviationControlSettings.Install(harmony);

            // Enabling at runtime: the input instance already exists.
            if (ZInput.instance != null)
            {
                // Register must run before OnLoaded, because restoring a binding needs the button
                // definition to exist; otherwise GetButtonDef returns null and the restore is
                // skipped.
                Register(ZInput.instance);
                OnLoaded(ZInput.instance);
            }
        }

        internal static void Register(ZInput __instance)
        {
            if (!enabled || __instance == null)
            {
                return;
            }

            for (int i = 0; i < Names.Length; i++)
            {
                string name = Name(Names[i]);
                // An existing definition is left alone, so repeated resets or installs neither
                // duplicate the button nor overwrite its current binding.
                if (__instance.GetButtonDef(name) != null)
                {
                    continue;
                }

                string defaultPath = (string)keyPath.Invoke(null, new object[] { Defaults[i], false });
                // The arguments are passed positionally to match the seven-parameter signature
                // resolved above.
                addButton.Invoke(__instance, new object[] { name, defaultPath, false, true, true, 0f, 0f });
            }
        }

        internal static void ResetAircraftBindings()
        {
            ZInput input = ZInput.instance;
            // Skipped during an active rebind, so the binding being edited is not reset under it.
            if (input == null || ZInput.s_IsRebindActive)
            {
                return;
            }

            foreach (string name in buttonNames)
            {
                input.GetButtonDef(name)?.ResetBinding();
            }
        }

        /// <summary>
        /// After the input bindings load, restore the saved aircraft bindings and migrate legacy rudder keys.
        /// </summary>
        private static void OnLoaded(ZInput __instance)
        {
            // Migration only touches rudder buttons that have no saved pref and then writes one,
            // so on the next load RestoreSavedBindings applies that value instead.
            RestoreSavedBindings(__instance);
            MigrateLegacyRudder();
        }

        private static void RestoreSavedBindings(ZInput input)
        {
            foreach (string name in Names)
            {
                string fullName = Name(name);
                // Pref key example: "kbmBinding_AviationFlightRudderLeft".
                string prefKey = "kbmBinding_" + fullName;
                if (PlatformPrefs.HasKey(prefKey))
                {
                    input.GetButtonDef(fullName)?.Rebind(PlatformPrefs.GetString(prefKey, ""));
                }
            }
        }

        /// <summary>
        /// Adopts the configured legacy rudder keys into ZInput once, for each rudder button without a saved binding.
        /// </summary>
        internal static void MigrateLegacyRudder()
        {
            if (!enabled || ZInput.instance == null)
            {
                return;
            }

            foreach (string action in new[] { "RudderLeft", "RudderRight" })
            {
                string prefKey = "kbmBinding_" + Name(action);
                // Once a pref exists, the legacy config key is never read again, so each rudder
                // button migrates at most once.
                if (PlatformPrefs.HasKey(prefKey))
                {
                    continue;
                }

                KeyCode legacy = action == "RudderLeft" ? AviationConfig.RudderLeftKey : AviationConfig.RudderRightKey;
                // A legacy key of KeyCode.None becomes an empty path, which leaves the button
                // unbound; it is still saved, which marks the migration as done.
                string path = legacy == KeyCode.None ? "" : (string)keyPath.Invoke(null, new object[] { legacy, false });
                ZInput.instance.GetButtonDef(Name(action))?.Rebind(path);
                // The pref is written even when the button definition is missing.
                PlatformPrefs.SetString(prefKey, path);
            }
        }

        /// <summary>
        /// While the local player pilots an aircraft, non-aircraft buttons sharing a flight key are silenced.
        /// The filter only ever removes input.
        /// </summary>
        private static void Filter(string name, ref bool __result)
        {
            // A false result is never changed, so this filter can only turn true into false;
            // aircraft buttons always pass through unchanged.
            if (!__result || !enabled || IsAircraftAction(name))
            {
                return;
            }

            bool piloting = AviationPatches.IsLocalAircraftPilot();
            // Short-circuit evaluation means the UI check runs only while piloting.
            __result = FilterForContext(ZInput.instance, name, __result, piloting, piloting && AviationController.IsUiBlockingInput());
        }

        /// <summary>
        /// Applies only while piloting with no UI capture; menu, chat and console buttons always pass.
        /// </summary>
        internal static bool FilterForContext(ZInput input, string name, bool original, bool piloting, bool uiBlocked)
        {
            // While UI captures input, every button keeps its original result, so typing and menus
            // behave normally.
            if (!original || !piloting || uiBlocked || IsAircraftAction(name))
            {
                return original;
            }

            if (name == "Menu" || name == "Chat" || name == "Console")
            {
                return original;
            }

            // Example: Jump shares a path with Throttle, so while piloting GetButton("Jump") is
            // changed from true to false.
            return !ConflictsWithFlight(input, name);
        }

        /// <summary>
        /// A non-aircraft button whose current binding path equals an aircraft button's conflicts with flight.
        /// Case-insensitive.
        /// </summary>
        internal static bool ConflictsWithFlight(ZInput input, string name)
        {
            if (input == null || IsAircraftAction(name))
            {
                return false;
            }

            // An unbound button yields "" and returns false, so unbound buttons never conflict
            // with anything.
            string path = input.GetButtonDef(name)?.GetActionPath(emptyIfNone: true);
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            foreach (string aircraft in buttonNames)
            {
                // The path here is non-empty, so an unbound aircraft button (empty path) can never
                // match it.
                if (string.Equals(path, input.GetButtonDef(aircraft)?.GetActionPath(emptyIfNone: true), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Called on feature disable: removes the aircraft buttons, but never while a rebind is active.
        /// </summary>
        internal static void Uninstall()
        {
            // Cleared first, so the patched queries stop filtering even though button removal may
            // return early below.
            enabled = false;
            AviationControlSettings.RemoveAll();

            ZInput input = ZInput.instance;
            if (input == null)
            {
                return;
            }

            foreach (string name in Names)
            {
                string fullName = Name(name);
                ZInput.ButtonDef definition = input.GetButtonDef(fullName);
                // While a rebind is active, the definition is kept in place and not removed.
                if (definition != null && !ZInput.s_IsRebindActive)
                {
                    // The button is unsubscribed first, then removed from the m_buttons dictionary
                    // by its full name.
                    unsubscribe.Invoke(input, new object[] { definition });
                    ((Dictionary<string, ZInput.ButtonDef>)buttonsField.GetValue(input)).Remove(fullName);
                }
            }
        }
    }
}
