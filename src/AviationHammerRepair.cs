/*
 * Works out whether the player holds a hammer and which aircraft they are aiming at, and reads
 * game values that are only reachable by reflection. Every reflected member is resolved once into
 * a static field. Each accessor falls back to something else when its member is missing or throws:
 * null, a literal layer mask, the caller's fallback text, or the tool's attack stamina.
 * FindAimedAircraft(Player) gathers the camera ray, eye point, reach and remove-ray mask, then
 * passes them to the overload that raycasts and checks reach.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// Helpers for hammer interaction with aircraft: hammer detection, aim raycast and native value lookups.
    /// </summary>
    internal static class AviationHammerRepair
    {
        /// <summary>
        /// Caps only the physics ray; the player's shorter placement reach is applied afterwards to
        /// whatever the ray hits.
        /// </summary>
        private const float AimRayLengthMeters = 50f;
        /// <summary>
        /// Each of these handles is null when the member cannot be found, and every method that
        /// uses one checks for that.
        /// </summary>
        private static readonly FieldInfo RemoveRayMaskField = AccessTools.Field(typeof(Player), "m_removeRayMask");
        private static readonly MethodInfo GetBuildStaminaMethod = AccessTools.Method(typeof(Player), "GetBuildStamina");
        /// <summary>
        /// Built once so that GetHeldTool calls a typed delegate rather than MethodInfo.Invoke;
        /// when it is null, GetHeldTool always returns null.
        /// </summary>
        private static readonly Func<Humanoid, ItemDrop.ItemData> GetRightItemDelegate = CreateRightItemDelegate();

        internal static bool IsNativeHammer(ItemDrop.ItemData item)
        {
            // An item with no build pieces list is never treated as a hammer, even when its name
            // would match.
            if (item == null || item.m_shared == null || item.m_shared.m_buildPieces == null)
            {
                return false;
            }
            if (item.m_shared.m_name == "$item_hammer")
            {
                return true;
            }
            // Second match, by drop prefab object name, for items whose shared name token differs.
            return item.m_dropPrefab != null && item.m_dropPrefab.name == "Hammer";
        }

        internal static AviationController FindAimedAircraft(Vector3 cameraPosition, Vector3 cameraForward, Vector3 eyePosition, float maxPlaceDistance, int layerMask)
        {
            // Only the nearest hit counts; if that collider is not part of an aircraft, the result
            // is null and no further hits are searched.
            if (!Physics.Raycast(cameraPosition, cameraForward, out var hit, AimRayLengthMeters, layerMask))
            {
                return null;
            }

            // The hit point must lie within the player's placement reach, measured from the eye point.
            if (Vector3.Distance(eyePosition, hit.point) >= maxPlaceDistance)
            {
                return null;
            }

            // GetComponentInParent also searches ancestors, so a hit on any child collider of an
            // aircraft resolves to its controller.
            return hit.collider != null ? hit.collider.GetComponentInParent<AviationController>() : null;
        }

        /// <summary>
        /// Reads the player's native m_removeRayMask; falls back to a fixed layer mask when it cannot be read.
        /// </summary>
        internal static int NativeRemoveRayMask(Player player)
        {
            if (RemoveRayMaskField != null && player != null)
            {
                try
                {
                    // The unboxing cast throws if the field is not an int; that case is caught
                    // along with any reflection failure.
                    return (int)RemoveRayMaskField.GetValue(player);
                }
                catch
                {
                    // fall through to the literal mask below
                }
            }

            // Rebuilt on every call that reaches this fallback.
            return LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        }

        // Raycast from GameCamera along the camera's forward ray rather than the character's look direction.
        internal static AviationController FindAimedAircraft(Player player)
        {
            if (player == null || GameCamera.instance == null)
            {
                return null;
            }

            // The ray starts at the camera, but reach is measured from the eye point, so a
            // third-person camera does not add to the player's reach.
            Transform cameraTransform = GameCamera.instance.transform;
            return FindAimedAircraft(cameraTransform.position, cameraTransform.forward, player.GetEyePoint(), player.m_maxPlaceDistance, NativeRemoveRayMask(player));
        }

        private static Func<Humanoid, ItemDrop.ItemData> CreateRightItemDelegate()
        {
            try
            {
                MethodInfo method = AccessTools.Method(typeof(Humanoid), "GetRightItem");
                // This creates an open instance delegate, in which the Humanoid is passed as the
                // first argument; a signature mismatch throws and is caught below.
                return method != null ? (Func<Humanoid, ItemDrop.ItemData>)Delegate.CreateDelegate(typeof(Func<Humanoid, ItemDrop.ItemData>), method) : null;
            }
            catch (Exception e)
            {
                Debug.LogWarning("AVIATION_HAMMER_REPAIR: Humanoid.GetRightItem could not be resolved - hammer features disabled: " + e.Message);
                return null;
            }
        }

        internal static ItemDrop.ItemData GetHeldTool(Player player)
        {
            // Player is passed directly as the Humanoid argument.
            return player != null && GetRightItemDelegate != null ? GetRightItemDelegate(player) : null;
        }

        /// <summary>
        /// Localization is looked up by name, and its singleton is probed both as a property and as
        /// a field.
        /// </summary>
        private static readonly Type LocalizationType = AccessTools.TypeByName("Localization");
        private static readonly PropertyInfo LocalizationInstanceProperty = LocalizationType != null ? AccessTools.Property(LocalizationType, "instance") : null;
        private static readonly FieldInfo LocalizationInstanceField = LocalizationType != null ? AccessTools.Field(LocalizationType, "instance") : null;
        /// <summary>
        /// Only the two-string Localize overload is taken; if it is absent, LocalizeWithWord always
        /// returns the fallback.
        /// </summary>
        private static readonly MethodInfo LocalizeWithWordMethod = LocalizationType != null
            ? LocalizationType.GetMethod("Localize", new[] { typeof(string), typeof(string) })
            : null;

        internal static string LocalizeWithWord(string token, string word, string fallback)
        {
            try
            {
                // The property is preferred; the field is read only when no property was found.
                object instance = LocalizationInstanceProperty != null ? LocalizationInstanceProperty.GetValue(null) : LocalizationInstanceField?.GetValue(null);
                if (instance != null && LocalizeWithWordMethod != null)
                {
                    return (string)LocalizeWithWordMethod.Invoke(instance, new object[] { token, word });
                }
            }
            catch
            {
                // fall back to the English template
            }

            return fallback;
        }

        // Uses Player.GetBuildStamina when available, otherwise the tool's attack stamina.
        internal static float NativeBuildStamina(Player player, ItemDrop.ItemData tool)
        {
            try
            {
                if (GetBuildStaminaMethod != null)
                {
                    // Invoked with no arguments on the player; any exception, including one
                    // wrapped by Invoke, falls back to the tool's attack stamina.
                    return (float)GetBuildStaminaMethod.Invoke(player, null);
                }
            }
            catch
            {
                // fall through to the tool's attack stamina below
            }

            return tool.m_shared.m_attack.m_attackStamina;
        }
    }
}
