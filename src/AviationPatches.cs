/*
 * Harmony hooks on the game's player, camera, HUD, repair and AI target-search methods make a
 * player seated under an aircraft Rigidbody behave as its pilot. Mounting saves the camera
 * settings and claims the camera; each camera query then pulls the distance back, moves the
 * aircraft's colliders out of the camera's way and levels the view, and a finalizer puts the
 * layers and settings back. Dismounts go through AttachStopPrefix: the static DeathDismountPlayer
 * and DestructionDismountPlayer markers are set only around an AttachStop call, so the prefix can
 * tell forced exits from voluntary ones. The prefix hands the aircraft to the postfix through
 * Harmony's __state, and the postfix runs FinishPilotDetach. RestoreCameraState undoes the camera
 * changes when the pilot leaves, when the aircraft is destroyed or on unload. Hammer repair and
 * the HUD health bar target whichever aircraft the player is aiming at while holding a native
 * hammer.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Jotunn.Extensions;
using Jotunn.Utils;
using TMPro;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Entities;

namespace ValheimAviation
{
    // ======================================================================
    // Harmony patches for seating a player in an aircraft, dismounting, the
    // pilot camera, hammer repair of aircraft and the aircraft health bar on
    // the HUD.
    // ======================================================================

    internal static class AviationPatches
    {
        /// <summary>
        /// Identifies an aircraft by the start of its Rigidbody GameObject's name, compared
        /// ordinally and so case-sensitively; any name that begins with it matches, including a
        /// suffixed clone name.
        /// </summary>
        private const string AircraftRootNamePrefix = "AviationConceptD";
        /// <summary>
        /// Word put into the localized repaired message, and also part of its fallback text.
        /// </summary>
        private const string AircraftDisplayName = "Aircraft";

        /// <summary>
        /// Non-null only during an AttachStop issued by OnDeathPostfix or OnAircraftDestroyed. It
        /// tells AttachStopPrefix to let the detach through with the current offset and no
        /// voluntary checks.
        /// </summary>
        private static Player DeathDismountPlayer;
        /// <summary>
        /// Non-null only during the AttachStop issued by a destruction attachment's NormalDetach;
        /// AttachStopPrefix then applies _destructionExitPoint as the detach offset.
        /// </summary>
        private static Player DestructionDismountPlayer;
        /// <summary>
        /// The aircraft whose mount changed the camera; while it is set, _savedCameraDistance and
        /// _savedCameraMaxDistance hold values still waiting to be restored.
        /// </summary>
        private static Rigidbody _cameraOwnerAircraft;
        /// <summary>
        /// World-space exit point, set just before the destruction AttachStop and cleared right
        /// after it; when it is empty the prefix uses a zero offset.
        /// </summary>
        private static Vector3? _destructionExitPoint;

        // =================================================================
        // Patching
        // =================================================================

        internal static void Apply(Harmony harmony)
        {
            // Each patch is applied on its own so one failing target does not
            // keep the others from being patched.
            void PatchOrLog(string label, Action apply)
            {
                // A failure is logged with its label, and Apply continues with the next patch.
                try { apply(); }
                catch (Exception e) { Debug.LogError($"AVIATION_PATCH_FAILED: {label} - {e}"); }
            }
            // The prefix returns void, so the native AttachStart always runs after it, with the
            // collider root possibly replaced.
            PatchOrLog("Player.AttachStart", () => harmony.Patch(
                original: AccessTools.Method(typeof(Player), "AttachStart"),
                prefix: new HarmonyMethod(typeof(AviationPatches), nameof(AttachStartPrefix))));

            // The prefix decides whether and where the detach happens; the postfix finishes the
            // pilot's state only if the player really ended up detached.
            PatchOrLog("Player.AttachStop", () => harmony.Patch(
                original: AccessTools.Method(typeof(Player), "AttachStop"),
                prefix: new HarmonyMethod(typeof(AviationPatches), nameof(AttachStopPrefix)),
                postfix: new HarmonyMethod(typeof(AviationPatches), nameof(AttachStopPostfix))));

            // Runs after the native death handling, while the player still reports an attach
            // point.
            PatchOrLog("Player.OnDeath", () => harmony.Patch(
                original: AccessTools.Method(typeof(Player), "OnDeath"),
                postfix: new HarmonyMethod(typeof(AviationPatches), nameof(OnDeathPostfix))));

            // The prefix clears the movement and combat arguments before the native SetControls
            // sees them.
            PatchOrLog("Player.SetControls", () => harmony.Patch(
                original: AccessTools.Method(typeof(Player), "SetControls"),
                prefix: new HarmonyMethod(typeof(AviationPatches), nameof(SetControlsPrefix))));

            // The finalizer runs even when the original or the postfix throws, so the collider
            // layers and camera mask the prefix changed are always restored.
            PatchOrLog("GameCamera.GetCameraPosition", () => harmony.Patch(
                original: AccessTools.Method(typeof(GameCamera), "GetCameraPosition"),
                prefix: new HarmonyMethod(typeof(AviationPatches), nameof(GetCameraPositionPrefix)),
                postfix: new HarmonyMethod(typeof(AviationPatches), nameof(GetCameraPositionPostfix)),
                finalizer: new HarmonyMethod(typeof(AviationPatches), nameof(CameraQueryFinalizer))));

            PatchOrLog("Player.Interact", () => harmony.Patch(
                original: AccessTools.Method(typeof(Player), "Interact"),
                prefix: new HarmonyMethod(typeof(AviationPatches), nameof(InteractPrefix))));

            PatchOrLog("Hud.UpdateCrosshair", () => harmony.Patch(
                original: AccessTools.Method(typeof(Hud), "UpdateCrosshair"),
                postfix: new HarmonyMethod(typeof(AviationPatches), nameof(HudUpdateCrosshairPostfix))));

            // Hammer repair of an aimed-at aircraft.
            PatchOrLog("Player.Repair", () => harmony.Patch(
                original: AccessTools.Method(typeof(Player), "Repair", new[] { typeof(ItemDrop.ItemData), typeof(Piece) }),
                prefix: new HarmonyMethod(typeof(AviationPatches), nameof(RepairPrefix))));

            // Bracket the static-target searches so noise raised inside them is
            // attributed to the searching AI.
            PatchOrLog("BaseAI.FindClosestStaticPriorityTarget", () => harmony.Patch(
                original: AccessTools.Method(typeof(BaseAI), "FindClosestStaticPriorityTarget"),
                prefix: new HarmonyMethod(typeof(AviationPatches), nameof(PushNoiseCallerContextPrefix)),
                finalizer: new HarmonyMethod(typeof(AviationPatches), nameof(PopNoiseCallerContextFinalizer))));

            // Uses the same push/pop pair as the closest-target search, so both searches attribute
            // noise to their AI.
            PatchOrLog("BaseAI.FindRandomStaticTarget", () => harmony.Patch(
                original: AccessTools.Method(typeof(BaseAI), "FindRandomStaticTarget"),
                prefix: new HarmonyMethod(typeof(AviationPatches), nameof(PushNoiseCallerContextPrefix)),
                finalizer: new HarmonyMethod(typeof(AviationPatches), nameof(PopNoiseCallerContextFinalizer))));
        }

        private static void PushNoiseCallerContextPrefix(BaseAI __instance)
        {
            // Paired with the Pop in the finalizer, which Harmony runs on both normal return and
            // exception, so pushes and pops stay balanced.
            AviationNoiseCallerContext.Push(__instance);
        }

        // Returns the original exception unchanged so it is still rethrown.
        private static Exception PopNoiseCallerContextFinalizer(Exception __exception)
        {
            AviationNoiseCallerContext.Pop();
            return __exception;
        }

        /// <summary>
        /// True only when the local player has an attach point and it sits under an aircraft
        /// Rigidbody.
        /// </summary>
        internal static bool IsLocalAircraftPilot()
        {
            Player player = Player.m_localPlayer;
            return player != null && player.GetAttachPoint() != null && IsOurAircraftSeat(player.GetAttachPoint(), out _);
        }

        // Aircraft seats sit under the aircraft's Rigidbody, whose object name
        // starts with the aircraft prefix.
        private static bool IsOurAircraftSeat(Transform attachPoint, out Rigidbody aircraftBody)
        {
            // GetComponentInParent starts at the attach point itself and returns the nearest
            // Rigidbody going up. A different Rigidbody between the seat and the aircraft root is
            // therefore found first, and the name check fails.
            aircraftBody = attachPoint != null ? attachPoint.GetComponentInParent<Rigidbody>() : null;
            return aircraftBody != null && aircraftBody.gameObject.name.StartsWith(AircraftRootNamePrefix, StringComparison.Ordinal);
        }

        // =================================================================
        // Player seat integration
        // =================================================================

        private static void AttachStartPrefix(Player __instance, Transform attachPoint, ref GameObject colliderRoot, bool ___m_attached)
        {
            Rigidbody aircraftBody;
            if (!IsOurAircraftSeat(attachPoint, out aircraftBody))
            {
                // Any other seat attaches natively with its own collider root.
                return;
            }

            // Use the whole aircraft as the collider root of the seat.
            colliderRoot = aircraftBody.gameObject;

            // Already attached: the camera setup must not be repeated.
            if (___m_attached)
            {
                return;
            }

            // Camera handling is for the local player only.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            // Without the reflected camera fields nothing is saved and no owner is set, so
            // RestoreCameraState later has nothing to undo.
            if (CameraReflectionOk && GameCamera.instance != null)
            {
                // Save the original camera values only while no aircraft owns
                // the camera, so an already pulled-back distance is never saved.
                if (_cameraOwnerAircraft == null)
                {
                    // m_distance is private and is read through reflection; this is the distance
                    // the player had before mounting.
                    _savedCameraDistance = (float)GameCameraDistanceField.GetValue(GameCamera.instance);
                    _savedCameraMaxDistance = GameCamera.instance.m_maxDistance;
                }

                // Set on every mount. A second mount while an owner is still set keeps the first
                // saved values, so the restore returns to the pre-flight camera.
                _cameraOwnerAircraft = aircraftBody;
                // Lets the pull-back in GetCameraPositionPrefix reach beyond the normal maximum
                // distance.
                GameCamera.instance.m_maxDistance = AviationConfig.CameraMaxDistanceMeters;
                // Starts the pull-back window measured in GetCameraPositionPrefix.
                _aircraftEnteredAtTime = Time.time;
            }
        }

        // Solid ground height below a point; false when no world is loaded.
        private static bool ZoneSystemGroundQuery(Vector3 sampleAboveXZ, out float groundY)
        {
            if (ZoneSystem.instance == null)
            {
                groundY = 0f;
                return false;
            }

            Vector3 ground;
            GameObject what;
            return ZoneSystem.instance.GetSolidHeight(sampleAboveXZ, out groundY, out ground, out what);
        }

        // Decides how a seated player leaves an aircraft: destruction and death
        // dismounts go through with their prepared offsets, a destroyed aircraft
        // releases the pilot at the destruction exit, and a voluntary exit from a
        // chair is allowed only when a clear spot is found (false blocks the
        // native AttachStop). ___m_detachOffset is injected by Harmony by name.
        private static bool AttachStopPrefix(Player __instance, ref Vector3 ___m_detachOffset, out Rigidbody __state)
        {
            // A null __state makes the postfix do nothing; it stays null for non-aircraft seats
            // and for blocked exits.
            __state = null;
            Transform attachPoint = __instance.GetAttachPoint();
            Rigidbody aircraftBody = null;
            // If the attach point is null, ourSeat is false and aircraftBody stays null, so later
            // branches never dereference it.
            bool ourSeat = attachPoint != null && IsOurAircraftSeat(attachPoint, out aircraftBody);
            // The markers are checked first, so forced dismounts skip the destroyed-aircraft and
            // Chair checks entirely.
            if (DestructionDismountPlayer == __instance)
            {
                // Controlled removal: native detach with the precomputed offset.
                DestructionDismountPlayer = null;
                if (ourSeat)
                {
                    __state = aircraftBody;
                    // The world exit point is turned into the attach point's local space before it
                    // is stored as the detach offset. Without a resolved point the offset is zero.
                    ___m_detachOffset = _destructionExitPoint.HasValue
                        ? attachPoint.InverseTransformPoint(_destructionExitPoint.Value)
                        : Vector3.zero;
                }
                return true;
            }
            // A death dismount keeps whatever detach offset the player already has.
            if (DeathDismountPlayer == __instance)
            {
                DeathDismountPlayer = null;
                if (ourSeat)
                {
                    __state = aircraftBody;
                }
                return true;
            }
            if (!ourSeat)
            {
                return true;
            }
            // An ordinary detach from a destroyed aircraft uses the destruction exit.
            AviationController aircraftController = aircraftBody.GetComponent<AviationController>();
            // For a destroyed aircraft the exit is resolved again on each ordinary detach; nothing
            // is cached here.
            if (aircraftController != null && aircraftController.IsDestroyed)
            {
                __state = aircraftBody;
                string kind;
                ___m_detachOffset = attachPoint.InverseTransformPoint(
                    ResolveDestructionExit(__instance, aircraftBody, out kind));
                LastDestructionExitKind = kind + "+ordinary-detach";
                return true;
            }
            // Only Chair seats get the voluntary clear-space search; any other attach point
            // detaches as the game would.
            if (attachPoint.GetComponent<Chair>() == null)
            {
                // Non-Chair attach points keep native detach.
                return true;
            }

            WaterVolume waterVolume = null;
            float waterLevel = Floating.GetWaterLevel(__instance.transform.position, ref waterVolume);
            // Submerged means the water surface is more than 0.3 above the player's position.
            // Example: at y = 10, water at 10.5 counts as submerged and water at 10.2 does not.
            bool submerged = waterLevel > __instance.transform.position.y + 0.3f;
            Vector3 safeExit;
            // Either search yields a world-space exit point; a failed search leaves the player
            // seated.
            if (!(submerged
                  ? AviationExitPlacement.TryFindVoluntaryWaterExit(aircraftBody, __instance.transform.position,
                      __instance, waterLevel, out safeExit)
                  : AviationExitPlacement.TryFindVoluntaryExit(aircraftBody, __instance.transform.position,
                      __instance, out safeExit)))
            {
                LogExitDiagnostic("blocked", "physical-obstruction", __instance, aircraftBody,
                    "bounded nearby search", null);
                __instance.Message(MessageHud.MessageType.Center, "No room to exit: the nearby space is obstructed.");
                // Returning false skips the native AttachStop. Because __state is still null, the
                // postfix does nothing and the player stays seated with the message shown.
                return false;
            }

            // The chosen world point becomes the attach-local detach offset, in the same way as
            // the destruction path.
            ___m_detachOffset = attachPoint.InverseTransformPoint(safeExit);
            __state = aircraftBody;
            LogExitDiagnostic("clear", "voluntary-exit", __instance, aircraftBody, String.Format("selected={0}", safeExit), null);
            // A water exit also starts a diagnostic on the controller that follows the player's
            // transform from the chosen exit.
            if (submerged)
            {
                AviationController controller = aircraftBody.GetComponent<AviationController>();
                if (controller != null)
                {
                    controller.StartWaterEscapeDiagnostic(safeExit, __instance.transform, waterLevel);
                }
            }
            return true;
        }

        // Exit point for a pilot leaving a destroyed aircraft: the current
        // position or a checked candidate when one is clear, else the pilot is
        // released in place with a warning.
        private static Vector3 ResolveDestructionExit(Player player, Rigidbody aircraftBody, out string kind)
        {
            WaterVolume destructionWaterVolume = null;
            float destructionWaterLevel = Floating.GetWaterLevel(player.transform.position, ref destructionWaterVolume);
            // Uses the same 0.3 submersion rule as the voluntary exit. When the pilot is not
            // submerged, NaN is passed in place of a water level.
            bool destructionSubmerged = destructionWaterLevel > player.transform.position.y + 0.3f;
            Vector3 current = player.transform.position;
            Vector3 exit;
            bool currentPosition;
            if (AviationExitPlacement.TryFindDestructionExit(aircraftBody, current, player,
                    destructionSubmerged ? destructionWaterLevel : float.NaN,
                    out exit, out currentPosition))
            {
                // currentPosition reports whether the pilot's own spot was accepted or another
                // candidate was chosen.
                kind = currentPosition ? "current-position" : "checked-candidate";
                return exit;
            }

            kind = "in-place-no-clear-exit";
            Debug.LogWarning("AVIATION_DESTRUCTION: no capsule-clear exit exists for the pilot (hull excluded, everything else counted) - releasing in place, no teleport.");
            // Showing the message must not stop the method from returning a release point, so any
            // exception from it is swallowed.
            try
            {
                player.Message(MessageHud.MessageType.Center, "Aircraft destroyed - no clear space to step out.");
            }
            catch { }

            // Releasing at the current position gives a detach offset equal to the player's own
            // position relative to the seat, so there is no teleport.
            return current;
        }

        // Release handle for the local pilot of a destroyed aircraft. The exit
        // point is resolved once and shared by the normal and forced detach.
        internal static AviationPilotRelease.Attachment CreateDestructionAttachment(Rigidbody aircraftBody)
        {
            // Only the local player is handled; null is returned when there is no one to release
            // or no aircraft.
            Player player = Player.m_localPlayer;
            if (player == null || aircraftBody == null)
            {
                return null;
            }

            // Null also when the player is not seated in this aircraft, so callers get a handle
            // only for a real pilot.
            if (!IsAttachedToAircraft())
            {
                return null;
            }

            // exit and kind are captured by the lambdas below. Whichever of NormalDetach or
            // ForceClear runs first resolves the point, and any later call reuses it. Cleanup runs
            // FinishPilotDetach directly, because the forced path bypasses AttachStop and
            // therefore its postfix.
            Vector3? exit = null;
            string kind = "none";

            return new AviationPilotRelease.Attachment
            {
                IsAttached = IsAttachedToAircraft,
                NormalDetach = () =>
                {
                    // The exit point and the marker must both be in place before AttachStop, since
                    // AttachStopPrefix reads them during that call.
                    _destructionExitPoint = ResolveExitPoint();
                    DestructionDismountPlayer = player;
                    // The finally clears both even when AttachStop throws, so a later detach of
                    // this player is not taken as a destruction exit.
                    try { player.AttachStop(); }
                    finally
                    {
                        DestructionDismountPlayer = null;
                        _destructionExitPoint = null;
                    }
                },
                ForceClear = () =>
                {
                    // Reuses the point NormalDetach resolved, if it ran, so the fallback places
                    // the player at the same spot.
                    Vector3 exitPoint = ResolveExitPoint();
                    ForceClearPlayerAttachment(player, exitPoint);
                    LastDestructionExitKind = kind + "+forced";
                },
                Cleanup = () => FinishPilotDetach(player, aircraftBody)
            };

            bool IsAttachedToAircraft()
            {
                if (player == null || !player.IsAttached())
                {
                    return false;
                }

                Transform attachPoint = player.GetAttachPoint();
                // A player who is attached but has no attach point still counts as attached to
                // this aircraft, so the release handle keeps treating them as its pilot.
                return attachPoint == null || attachPoint.GetComponentInParent<Rigidbody>() == aircraftBody;
            }

            Vector3 ResolveExitPoint()
            {
                // The first call resolves the exit and records its kind; later calls return the
                // cached point unchanged.
                if (!exit.HasValue)
                {
                    exit = ResolveDestructionExit(player, aircraftBody, out kind);
                    LastDestructionExitKind = kind;
                }

                return exit.Value;
            }
        }

        // Clears the player's attachment state directly through reflection and
        // places the player at the exit point, for when native detach fails.
        private static void ForceClearPlayerAttachment(Player player, Vector3 exitPoint)
        {
            // These two fields are required to detach at all. Throwing reports to the caller that
            // the forced clear could not happen.
            if (PlayerAttachedField == null || PlayerAttachPointField == null)
            {
                throw new InvalidOperationException("Player.m_attached/m_attachPoint not found - forced attachment clear unavailable in this game version");
            }

            // Turns collisions back on between the player's collider and each collider stored in
            // m_attachColliders, so the player does not pass through the hull after release.
            Collider[] attachColliders = PlayerAttachCollidersField?.GetValue(player) as Collider[];
            if (attachColliders != null)
            {
                Collider playerCollider = PlayerColliderField?.GetValue(player) as Collider;
                if (playerCollider != null)
                {
                    foreach (Collider attached in attachColliders)
                    {
                        if (attached != null)
                        {
                            Physics.IgnoreCollision(playerCollider, attached, false);
                        }
                    }
                }
            }

            // The optional fields use ?. and are skipped when this game version lacks them; the
            // two required fields were checked above.
            PlayerAttachCollidersField?.SetValue(player, null);
            PlayerAttachedField.SetValue(player, false);
            PlayerAttachPointField.SetValue(player, null);
            PlayerAttachPointCameraField?.SetValue(player, null);
            PlayerAttachedToShipField?.SetValue(player, false);
            try
            {
                object zanim = PlayerZAnimField?.GetValue(player);
                string animation = PlayerAttachAnimationField?.GetValue(player) as string;
                if (zanim != null && !String.IsNullOrEmpty(animation))
                {
                    // Turns off the animator bool named by m_attachAnimation through a reflected
                    // SetBool(string, bool), if the animator type has one.
                    zanim.GetType().GetMethod("SetBool", new[] { typeof(string), typeof(bool) })
                        ?.Invoke(zanim, new object[] { animation, false });
                }
            }
            catch (Exception exception)
            {
                // Purely cosmetic - the occupant is already detached.
                Debug.LogWarning("AVIATION_DESTRUCTION: forced clear could not reset the attach animation bool (cosmetic): " + exception.Message);
            }

            // Gravity on and both velocities zeroed, so the player starts from the exit point at
            // rest and falls normally. The transform is set as well as the body, so both agree at
            // once.
            Rigidbody playerBody = player.GetComponent<Rigidbody>();
            if (playerBody != null)
            {
                playerBody.useGravity = true;
                playerBody.position = exitPoint;
                playerBody.linearVelocity = Vector3.zero;
                playerBody.angularVelocity = Vector3.zero;
            }

            player.transform.position = exitPoint;
        }

        // =================================================================
        // Mounted hammer repair
        // =================================================================
        // With a native hammer, no hovered piece and an aircraft in aim, the
        // aircraft is repaired here instead of the vanilla repair.
        private static bool _hammerRepairWarned;

        /// <summary>
        /// Returning true runs the vanilla repair and returning false skips it. Every fall-through
        /// case before the aircraft lookup returns true, so ordinary repairs are unaffected.
        /// </summary>
        private static bool RepairPrefix(Player __instance, ItemDrop.ItemData toolItem, ZSyncAnimation ___m_zanim)
        {
            try
            {
                if (!AviationHammerRepair.IsNativeHammer(toolItem))
                {
                    return true;
                }
                if (__instance.GetHoveringPiece() != null)
                {
                    return true;
                }
                AviationController target = AviationHammerRepair.FindAimedAircraft(__instance);
                if (target == null)
                {
                    return true;
                }

                // Without access to the area the vanilla repair is skipped too, and no stamina,
                // eitr or durability is spent.
                if (!PrivateArea.CheckAccess(target.transform.position))
                {
                    return false;
                }

                switch (target.RepairForHammer())
                {
                    case AviationMath.HammerRepairDecision.Repair:
                        __instance.FaceLookDirection();
                        if (___m_zanim != null)
                        {
                            // Plays the tool's own attack animation trigger, as a vanilla hammer
                            // swing does.
                            ___m_zanim.SetTrigger(toolItem.m_shared.m_attack.m_attackAnimation);
                        }
                        AviationNativeEffects.SpawnRepair(target.transform.position);
                        __instance.Message(MessageHud.MessageType.TopLeft,
                            AviationHammerRepair.LocalizeWithWord("$msg_repaired", AircraftDisplayName, "Aircraft repaired"));
                        // Stamina and eitr first, durability last.
                        __instance.UseStamina(AviationHammerRepair.NativeBuildStamina(__instance, toolItem));
                        __instance.UseEitr(toolItem.m_shared.m_attack.m_attackEitr);
                        if (toolItem.m_shared.m_useDurability)
                        {
                            // Durability drops by the drain times the global rate. Example: a
                            // drain of 1 at a rate of 1 removes 1 point per repair.
                            toolItem.m_durability -= toolItem.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
                        }

                        break;
                    // A destroyed aircraft and an undamaged one only show a message, with no
                    // animation and no cost.
                    case AviationMath.HammerRepairDecision.Destroyed:
                        __instance.Message(MessageHud.MessageType.TopLeft, "Aircraft is beyond repair.");
                        break;
                    default:
                        __instance.Message(MessageHud.MessageType.TopLeft,
                            "Aircraft $msg_doesnotneedrepair");
                        break;
                }

                // Each handled aircraft case suppresses the vanilla repair, whatever the decision
                // was.
                return false;
            }
            catch (Exception e)
            {
                // Never let a repair exception replace the vanilla outcome.
                if (!_hammerRepairWarned)
                {
                    // The flag limits the warning to the first exception; later exceptions
                    // silently fall back to vanilla.
                    _hammerRepairWarned = true;
                    Debug.LogWarning("AVIATION_HAMMER_REPAIR: prefix threw once (vanilla repair continues; further errors suppressed): " + e.Message);
                }

                return true;
            }
        }

        // =================================================================
        // Aircraft health bar
        // =================================================================
        // Shows the aimed-at aircraft's health in the piece health bar while a
        // native hammer is held and the HUD shows no piece health of its own.
        // Non-critical UI: failures are logged once and leave the HUD alone.
        private static bool _hudFeedbackWarned;
        /// <summary>
        /// Looked up once from the runtime type of the health bar object. While the lookup gives
        /// null, ??= tries again on the next frame.
        /// </summary>
        private static MethodInfo _guiBarSetValue;

        private static void HudUpdateCrosshairPostfix(Hud __instance, Player player)
        {
            try
            {
                if (player == null || __instance == null || __instance.m_pieceHealthRoot == null)
                {
                    return;
                }

                // If the native HUD already shows a piece's health, the aircraft value does not
                // replace it.
                if (__instance.m_pieceHealthRoot.gameObject.activeSelf)
                {
                    return;
                }

                bool heldIsNativeHammer = AviationHammerRepair.IsNativeHammer(AviationHammerRepair.GetHeldTool(player));
                if (!heldIsNativeHammer)
                {
                    return;
                }

                // FindTarget receives the aimed aircraft and the hammer flag; a null result leaves
                // the HUD as it is.
                AviationController target = AviationHealthFeedback.FindTarget(
                    AviationHammerRepair.FindAimedAircraft(player), heldIsNativeHammer);
                if (target == null)
                {
                    return;
                }

                object hudGui = HudPieceHealthBarField?.GetValue(__instance);
                if (hudGui == null)
                {
                    return;
                }

                _guiBarSetValue ??= hudGui.GetType().GetMethod("SetValue", new[] { typeof(float) });
                if (_guiBarSetValue == null)
                {
                    return;
                }

                // The root is activated first and then filled with target.Health01.
                __instance.m_pieceHealthRoot.gameObject.SetActive(true);
                _guiBarSetValue.Invoke(hudGui, new object[] { target.Health01 });
            }
            catch (Exception e)
            {
                if (!_hudFeedbackWarned)
                {
                    _hudFeedbackWarned = true;
                    Debug.LogWarning("AVIATION_HEALTH_FEEDBACK: Hud postfix threw once (cosmetic only, further errors suppressed): " + e.Message);
                }
            }
        }

        // =================================================================
        // Exit placement messages and diagnostics
        // =================================================================

        private static string MessageForRejection(AviationExitPlacement.RejectionReason rejection)
        {
            switch (rejection)
            {
                case AviationExitPlacement.RejectionReason.MovingOrRotating:
                    return ExitBlockedMovingMessage;
                case AviationExitPlacement.RejectionReason.NoGenuineSupport:
                    return ExitBlockedNoSupportMessage;
                default:
                    return ExitBlockedObstructionMessage;
            }
        }

        private const string ExitBlockedMovingMessage = "Aircraft still moving - come to a stop first.";
        private const string ExitBlockedNoSupportMessage = "No safe supported exit - aircraft is not resting on anything solid.";
        private const string ExitBlockedObstructionMessage = "Exit blocked - no clear, reachable space nearby.";
        private const string ExitBlockedWaterMessage = "Exit blocked - no clear swimming space nearby.";

        // Every attempt is recorded on the controller; the log line is rate-limited.
        private static float _lastExitDiagnosticLogTime = float.NegativeInfinity;

        private static void LogExitDiagnostic(string outcome, string rejectionLabel, Player player, Rigidbody aircraftBody, string candidateSummary, string blockingDescription)
        {
            // Tilt is the angle in degrees between the aircraft's up axis and world up; 0 means
            // level.
            float tilt = Vector3.Angle(aircraftBody.transform.up, Vector3.up);
            AviationController controller = aircraftBody.GetComponent<AviationController>();
            WaterVolume waterDiagnostic = null;
            // Same 0.3 submersion rule as the exit code, re-evaluated for the record.
            bool submergedDiagnostic = Floating.GetWaterLevel(player.transform.position, ref waterDiagnostic) > player.transform.position.y + 0.3f;
            // Every attempt reaches the controller's record, because it is written before the rate
            // limit check.
            controller?.RecordExitAttemptEvent(outcome, rejectionLabel, aircraftBody.linearVelocity.magnitude,
                aircraftBody.angularVelocity.magnitude, tilt, submergedDiagnostic, blockingDescription);
            // At most one log line per 0.2 s of unscaled time. Example: attempts at 1.00, 1.10 and
            // 1.25 s log at 1.00 and 1.25. The initial negative infinity lets the first attempt
            // log.
            if (Time.unscaledTime - _lastExitDiagnosticLogTime < 0.2f)
                return;
            _lastExitDiagnosticLogTime = Time.unscaledTime;
            Debug.Log("AVIATION_EXIT_DIAGNOSTIC outcome=" + outcome + " rejection=" + rejectionLabel + " "
                + String.Format("speed={0:F3}m/s angularSpeed={1:F3}rad/s ", aircraftBody.linearVelocity.magnitude, aircraftBody.angularVelocity.magnitude)
                + String.Format("tiltFromUp={0:F1}deg groundContactFraction={1} ", tilt, controller != null ? controller.LastGroundContactFraction.ToString("F2") : "n/a")
                + String.Format("submerged={0} candidates=[{1}]", submergedDiagnostic, candidateSummary));
        }

        // =================================================================
        // Death and detach cleanup
        // =================================================================

        // A pilot who dies is detached without the voluntary exit checks.
        private static void OnDeathPostfix(Player __instance)
        {
            // With no attach point there is nothing to dismount from.
            Transform attachPoint = __instance.GetAttachPoint();
            if (attachPoint == null)
            {
                return;
            }

            Rigidbody aircraftBody;
            if (!IsOurAircraftSeat(attachPoint, out aircraftBody))
            {
                return;
            }

            // The marker makes AttachStopPrefix take its death branch, which keeps the current
            // offset and passes the aircraft to the postfix.
            DeathDismountPlayer = __instance;
            try
            {
                __instance.AttachStop();
            }
            finally
            {
                // Cleared in finally so that a throwing AttachStop does not leave later detaches
                // looking like deaths.
                DeathDismountPlayer = null;
            }

            // Death releases the controls but leaves the aircraft intact.
            aircraftBody.GetComponent<AviationController>()?.EnterUnattendedSafeState();
        }

        private static void AttachStopPostfix(Player __instance, Rigidbody __state)
        {
            // Nothing to finish if the prefix passed no aircraft, or if the native AttachStop left
            // the player attached.
            if (__state == null || __instance.IsAttached())
            {
                return;
            }

            FinishPilotDetach(__instance, __state);
        }

        private static void FinishPilotDetach(Player player, Rigidbody aircraftBody)
        {
            // The aircraft is put into its unattended state before the player-side work, even for
            // a dead player.
            aircraftBody.GetComponent<AviationController>()?.EnterUnattendedSafeState();
            // Camera settings were changed only for the local player, so only that player restores
            // them.
            if (player == Player.m_localPlayer)
            {
                RestoreCameraState();
            }

            // A dead player is not re-oriented and gets no velocity.
            if (player.IsDead())
            {
                return;
            }

            // Stand the player upright, facing along their horizontal forward,
            // and carry over the aircraft's velocity at their position.
            Vector3 horizontalFacing = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up);
            // When forward is nearly vertical its horizontal projection is close to zero, so a
            // facing is rebuilt from the right vector. Example: right = (1,0,0) gives Cross(right,
            // up) = (0,0,1).
            if (horizontalFacing.sqrMagnitude < 0.0001f)
            {
                horizontalFacing = Vector3.Cross(player.transform.right, Vector3.up);
            }

            Quaternion uprightRotation = Quaternion.LookRotation(horizontalFacing.normalized, Vector3.up);
            Rigidbody playerBody = player.GetComponent<Rigidbody>();
            if (playerBody != null)
            {
                // GetPointVelocity includes the aircraft's spin, so a player leaving a turning
                // aircraft keeps the motion of their own spot.
                playerBody.linearVelocity = aircraftBody.GetPointVelocity(player.transform.position);
                playerBody.rotation = uprightRotation;
                playerBody.angularVelocity = Vector3.zero;
            }

            player.transform.rotation = uprightRotation;
        }

        private static void RestoreCameraState()
        {
            // The cast compares references and bypasses Unity's overloaded null. An owner whose
            // Rigidbody has already been destroyed still counts, and the camera is still restored.
            if ((object)_cameraOwnerAircraft == null)
            {
                return;
            }

            // Without reflection the saved values cannot be written back, but the owner is cleared
            // all the same.
            if (CameraReflectionOk && GameCamera.instance != null)
            {
                GameCameraDistanceField.SetValue(GameCamera.instance, _savedCameraDistance);
                GameCamera.instance.m_maxDistance = _savedCameraMaxDistance;
            }

            _cameraOwnerAircraft = null;
            // Ends any pull-back window still running.
            _aircraftEnteredAtTime = float.NegativeInfinity;
        }

        // Restores the camera for a removed aircraft and detaches the local
        // pilot still seated in it.
        internal static void OnAircraftDestroyed(Rigidbody aircraftBody)
        {
            if (aircraftBody == null)
            {
                return;
            }

            // Only the aircraft that owns the camera restores it; destroying any other aircraft
            // leaves the camera alone.
            if (_cameraOwnerAircraft == aircraftBody)
            {
                RestoreCameraState();
            }

            Player pilot = Player.m_localPlayer;
            if (pilot == null)
            {
                return;
            }

            Transform attachPoint = pilot.GetAttachPoint();
            // Detaches the pilot only when their seat's nearest Rigidbody is this aircraft.
            if (attachPoint == null || attachPoint.GetComponentInParent<Rigidbody>() != aircraftBody)
            {
                return;
            }

            // Reuses the death marker, so the detach skips the voluntary exit checks and keeps the
            // current offset.
            DeathDismountPlayer = pilot;
            try
            {
                pilot.AttachStop();
            }
            finally
            {
                DeathDismountPlayer = null;
            }
        }

        internal static void ForceRestoreCameraOnUnload()
        {
            // Restores the camera only when an aircraft still owns it.
            RestoreCameraState();
        }

        // =================================================================
        // Native-controller input suppression
        // =================================================================

        // Seated in an aircraft, the player's own movement and combat inputs
        // are cleared.
        private static void SetControlsPrefix(Player __instance,
            ref Vector3 movedir,
            ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
        {
            // Only players seated in an aircraft lose their inputs; the arguments of all others
            // pass through untouched.
            Transform attachPoint = __instance.GetAttachPoint();
            Rigidbody aircraftBody;
            if (attachPoint == null || !IsOurAircraftSeat(attachPoint, out aircraftBody))
            {
                return;
            }

            // Every movement and combat flag is cleared, so the native controller gets no walking,
            // attacking, blocking, jumping or dodging from the pilot.
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
            block = blockHold = jump = crouch = run = autoRun = dodge = false;
        }

        // Interaction is blocked while seated in an aircraft.
        private static bool InteractPrefix(Player __instance)
        {
            Rigidbody aircraftBody;
            // IsOurAircraftSeat accepts a null attach point and then returns false, so unseated
            // players interact normally.
            return !IsOurAircraftSeat(__instance.GetAttachPoint(), out aircraftBody);
        }

        // =================================================================
        // Camera
        // =================================================================

        private static void GetCameraPositionPrefix(GameCamera __instance, float dt, out CameraQueryState __state)
        {
            // A null state means the finalizer has nothing to restore.
            __state = null;
            if (!CameraReflectionOk)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || player.InIntro())
            {
                return;
            }

            Transform attachPoint = player.GetAttachPoint();
            if (attachPoint == null || !IsOurAircraftSeat(attachPoint, out _))
            {
                return;
            }

            // The Rigidbody is looked up again because the earlier check discarded it; it finds
            // the same body.
            Rigidbody aircraftBody = attachPoint.GetComponentInParent<Rigidbody>();
            if (aircraftBody == null)
            {
                return;
            }

            // The constructor changes the collider layers and camera settings immediately, so they
            // apply to this query even when the distance change below is skipped.
            __state = new CameraQueryState(__instance, aircraftBody);
            if (AviationController.IsUiBlockingInput())
            {
                // A blocking UI owns the scroll wheel; skip the distance change.
                return;
            }

            // Any scroll input ends the automatic pull-back.
            if (Mathf.Abs(ZInput.GetMouseScrollWheel()) > 0.001f)
            {
                // Negative infinity makes the window check fail for the rest of this flight; only
                // a new mount restarts it.
                _aircraftEnteredAtTime = Single.NegativeInfinity;
            }

            // Shortly after mounting, move the camera distance toward the
            // aircraft camera distance.
            if (Time.time - _aircraftEnteredAtTime < AviationConfig.CameraPullbackWindowSeconds)
            {
                // MoveTowards never overshoots the target. Example: 4 m toward 10 m at 6 m/s with
                // dt = 0.1 gives 4.6 m.
                float distance = (float)GameCameraDistanceField.GetValue(__instance);
                distance = Mathf.MoveTowards(distance, AviationConfig.CameraDistanceMeters, AviationConfig.CameraPullbackRateMetersPerSecond * dt);
                GameCameraDistanceField.SetValue(__instance, distance);
            }
        }

        // Levels the smoothed camera-up toward world up and looks along the
        // pilot's eye, so the view does not bank with the aircraft.
        private static void GetCameraPositionPostfix(GameCamera __instance, ref Quaternion rot)
        {
            if (!CameraReflectionOk)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || player.InIntro())
            {
                return;
            }

            Transform attachPoint = player.GetAttachPoint();
            if (attachPoint == null || !IsOurAircraftSeat(attachPoint, out _))
            {
                return;
            }

            // Normalizes the current distance between m_minDistance and m_maxDistanceBoat, clamps
            // it to 0..1 and squares it. Example: min 1, boat max 11 and distance 6 give 0.5, then
            // 0.25.
            float zoom = Mathf.Clamp01(((float)GameCameraDistanceField.GetValue(__instance) - __instance.m_minDistance)
                / (__instance.m_maxDistanceBoat - __instance.m_minDistance));
            zoom *= zoom;
            // The squared zoom picks the smoothing time between the ship tilt minimum and maximum,
            // so close views settle fastest.
            float smoothTime = Mathf.Lerp(__instance.m_tiltSmoothnessShipMin, __instance.m_tiltSmoothnessShipMax, zoom);
            Vector3 smoothedUp = (Vector3)GameCameraSmoothedUpField.GetValue(__instance);
            Vector3 smoothedUpVelocity = (Vector3)GameCameraSmoothedUpVelField.GetValue(__instance);
            // Uses unscaled delta time with a maximum speed of 99, and writes the new value and
            // velocity back into the camera's private fields so the next frame continues from
            // them.
            smoothedUp = Vector3.SmoothDamp(smoothedUp, Vector3.up, ref smoothedUpVelocity, smoothTime, 99f, Time.unscaledDeltaTime);
            GameCameraSmoothedUpField.SetValue(__instance, smoothedUp);
            GameCameraSmoothedUpVelField.SetValue(__instance, smoothedUpVelocity);
            // The rotation from the original is replaced outright, with the pilot's eye forward
            // and world up.
            rot = Quaternion.LookRotation(player.m_eye.transform.forward, Vector3.up);
        }

        // Restores the collider layers and camera settings changed for the
        // query; the original exception, if any, is passed on.
        private static Exception CameraQueryFinalizer(GameCamera __instance, CameraQueryState __state, Exception __exception)
        {
            if (__state != null)
            {
                // Objects destroyed during the query are skipped; every other object gets back its
                // own layer at the same index.
                for (int i = 0; i < __state.Objects.Length; i++)
                {
                    if (__state.Objects[i] != null)
                    {
                        __state.Objects[i].layer = __state.Layers[i];
                    }
                }

                // The smooth-tilt flag and the block mask go back to the values saved before the
                // query.
                __instance.m_smoothYTilt = __state.SmoothTilt;
                __instance.m_blockCameraMask = __state.Mask;
            }

            return __exception;
        }

        /// <summary>
        /// All three reflected fields are needed; if any one is missing, every camera change here
        /// is skipped.
        /// </summary>
        private static bool CameraReflectionOk =>
            GameCameraDistanceField != null &&
            GameCameraSmoothedUpField != null &&
            GameCameraSmoothedUpVelField != null;
        private static readonly FieldInfo GameCameraDistanceField = AccessTools.Field(typeof(GameCamera), "m_distance");
        private static readonly FieldInfo GameCameraSmoothedUpField = AccessTools.Field(typeof(GameCamera), "m_smoothedCameraUp");
        private static readonly FieldInfo GameCameraSmoothedUpVelField = AccessTools.Field(typeof(GameCamera), "m_smoothedCameraUpVel");
        /// <summary>
        /// Negative infinity means no pull-back window is active.
        /// </summary>
        private static float _aircraftEnteredAtTime = float.NegativeInfinity;
        // Diagnostics only: how the last destruction exit was resolved
        // ("current-position", "checked-candidate", "in-place-no-clear-exit",
        // with "+forced" or "+ordinary-detach" appended by those paths).
        internal static string LastDestructionExitKind = "none";

        private static readonly FieldInfo PlayerAttachedField = AccessTools.Field(typeof(Player), "m_attached");
        private static readonly FieldInfo PlayerAttachPointField = AccessTools.Field(typeof(Player), "m_attachPoint");
        private static readonly FieldInfo PlayerAttachPointCameraField = AccessTools.Field(typeof(Player), "m_attachPointCamera");
        private static readonly FieldInfo PlayerAttachedToShipField = AccessTools.Field(typeof(Player), "m_attachedToShip");
        private static readonly FieldInfo PlayerAttachCollidersField = AccessTools.Field(typeof(Player), "m_attachColliders");
        private static readonly FieldInfo PlayerAttachAnimationField = AccessTools.Field(typeof(Player), "m_attachAnimation");
        private static readonly FieldInfo PlayerZAnimField = AccessTools.Field(typeof(Player), "m_zanim");
        private static readonly FieldInfo PlayerColliderField = AccessTools.Field(typeof(Player), "m_collider");
        private static readonly FieldInfo HudPieceHealthBarField = AccessTools.Field(typeof(Hud), "m_pieceHealthBar");

        /// <summary>
        /// Valid only while _cameraOwnerAircraft is set.
        /// </summary>
        private static float _savedCameraDistance = 0f;
        private static float _savedCameraMaxDistance = 0f;

        // Camera settings and aircraft collider layers changed for one camera
        // query: the aircraft's colliders move to Ignore Raycast and that layer
        // is dropped from the camera block mask; the finalizer restores all.
        private sealed class CameraQueryState
        {
            /// <summary>
            /// One entry per GameObject, even if it carries several colliders, so each layer is
            /// saved once.
            /// </summary>
            internal readonly UnityEngine.GameObject[] Objects;
            internal readonly int[] Layers;
            internal readonly bool SmoothTilt;
            internal readonly LayerMask Mask;

            internal CameraQueryState(GameCamera camera, Rigidbody owner)
            {
                Objects = owner.GetComponentsInChildren<Collider>()
                    .Select(c => c.gameObject)
                    .Distinct()
                    .ToArray();
                // Index-aligned with Objects and captured before any layer is changed.
                Layers = Objects.Select(o => o.layer).ToArray();
                SmoothTilt = camera.m_smoothYTilt;
                Mask = camera.m_blockCameraMask;

                camera.m_smoothYTilt = false;
                // Clears bit 2, Unity's Ignore Raycast layer. Example: a mask of 0b101 becomes
                // 0b001, so the moved colliders no longer block the camera.
                camera.m_blockCameraMask = Mask.value & ~(1 << 2);

                foreach (GameObject obj in Objects)
                {
                    // Each aircraft collider object is moved to layer 2 until the finalizer
                    // restores its saved layer.
                    obj.layer = 2;
                }
            }
        }
    }
}
