/*
 * Builds and runs the refuelling point on an aircraft, a trigger collider the local player can
 * hover and use. Attach makes the point at most once per aircraft. A preview aircraft gets a small
 * box at its fuel cap anchor, and any other aircraft gets a sphere around the copper tank mesh.
 * Hover text shows the tank percentage and a prompt. Interact and UseItem first try the can-pour
 * session and then the spirits refuel through the controller. Both session kinds are held
 * statically (Current, IsBusy), so LateUpdate ticks only the session owned by this Controller, and
 * disabling or destroying the point cancels it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimAviation
{
    public class AviationFuelInteractable : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// The child's name is the lookup key that CreateCapTarget and Attach use to return an
        /// existing point instead of building a second one.
        /// </summary>
        public const string InteractionObjectName = "FuelTankInteractionPoint";

        /// <summary>
        /// The check is inclusive: a player exactly 3.0 m away is eligible, one at 3.01 m is not.
        /// </summary>
        public const float MaxUseDistanceMeters = 3f;

        /// <summary>
        /// While this is null, hover text is empty and Interact and UseItem return false; Attach
        /// assigns it right after AddComponent.
        /// </summary>
        public AviationController Controller;

        public static Transform FindCapAnchor(Transform aircraftRoot)
        {
            // Searches every descendant, inactive ones included, and returns the first whose name
            // matches.
            return FindByName(aircraftRoot, "FuelCapAnchor");
        }

        /// <summary>
        /// A preview aircraft carries a "MaterialPreviewMarker" child; a real aircraft does not.
        /// </summary>
        public static bool IsPreviewAircraft(Transform aircraftRoot)
        {
            return aircraftRoot != null && aircraftRoot.Find("MaterialPreviewMarker") != null;
        }

        /// <summary>
        /// The filler target: a small TRIGGER child placed at the FuelCapAnchor's position and rotation, so the
        /// anchor drives the physics query.
        /// </summary>
        internal static AviationFuelInteractable CreateCapTarget(Transform aircraftRoot, Transform anchor)
        {
            // A half-extent of 0.058 m gives a 0.116 m square cross-section; the cap runs 0.14 m
            // along the anchor's local z.
            const float half = 0.058f;
            const float capLength = 0.14f;

            // Normalised against the host's lossy scale so the box stays in metres.
            float Inv(float e)
            {
                // The 0.0001 floor avoids dividing by zero; a lossy scale of 2 yields 0.5, so a
                // 0.116 m side is stored as 0.058 local units and still measures 0.116 m in the
                // world.
                return 1f / Mathf.Max(0.0001f, Mathf.Abs(e));
            }

            Transform existing = aircraftRoot.Find(InteractionObjectName);
            // A match is returned as it is, with Controller left unchanged; it is null if that
            // child carries no such component.
            if (existing != null)
            {
                return existing.GetComponent<AviationFuelInteractable>();
            }

            var host = new GameObject(InteractionObjectName);
            host.transform.SetParent(aircraftRoot, false);
            // Parenting with worldPositionStays false comes first, then the world pose is copied
            // from the anchor so the box sits exactly on it.
            host.transform.position = anchor.position;
            host.transform.rotation = anchor.rotation;
            var box = host.AddComponent<BoxCollider>();
            box.isTrigger = true;
            // The lossy scale is read after parenting so that it includes the aircraft's own
            // scale.
            Vector3 anchorScale = host.transform.lossyScale;
            box.size = new Vector3(half * 2f * Inv(anchorScale.x), half * 2f * Inv(anchorScale.y), capLength * Inv(anchorScale.z));
            // The centre sits 0.0445 m behind the anchor along z; with a 0.07 m half length, the
            // box spans from -0.1145 m to +0.0255 m on the anchor's z axis.
            box.center = new Vector3(0f, 0f, -0.0445f * Inv(anchorScale.z));
            return host.AddComponent<AviationFuelInteractable>();
        }

        /// <summary>
        /// Pure form of the eligibility checks: the distance limit and the dead/attached rejections.
        /// </summary>
        public static bool IsPlayerEligible(Vector3 playerPosition, Vector3 interactionPointPosition, bool playerAttached, bool playerDead)
        {
            // An attached or dead player is rejected before any distance is measured.
            if (playerAttached || playerDead)
            {
                return false;
            }

            return Vector3.Distance(playerPosition, interactionPointPosition) <= AviationFuelInteractable.MaxUseDistanceMeters;
        }

        /// <summary>
        /// The hover/prompt line for the currently carried fuel can, with the fuel it has left.
        /// </summary>
        private string CanHoverLine()
        {
            // Any exception while reading the inventory yields null, so GetHoverText falls back to
            // the generic prompt.
            try
            {
                Player human = Player.m_localPlayer;
                Inventory inventory = human != null ? human.GetInventory() : null;
                if (inventory == null)
                {
                    return null;
                }

                List<ItemDrop.ItemData> cans = AviationCanPourSession.CarriedCans(inventory);
                if (cans.Count == 0)
                {
                    return null;
                }

                // Each can's custom data is decoded in inventory order; CanPour.Select returns an
                // index into this list, and a negative index means no can qualifies.
                List<StillFuelCan.Content> contents = cans.Select(c => StillFuelCan.Read(c.m_customData)).ToList();
                int pick = CanPour.Select(contents);
                if (pick < 0)
                {
                    return null;
                }

                return "Hold " + UseKeyLabel() + " Pour the jerrycan (" + contents[pick].Percent + "% left)";
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// With this false, no session is opened.
        /// </summary>
        private bool EligibleNow(Humanoid human)
        {
            Player player = human as Player;
            // Only the local Player passes; a remote player or a non-player Humanoid never opens a
            // session.
            if (player == null || Controller == null || player != Player.m_localPlayer)
            {
                return false;
            }

            // A non-null attach point counts as being attached, for example seated or mounted.
            return IsPlayerEligible(player.transform.position, transform.position, player.GetAttachPoint() != null, player.IsDead());
        }

        public string GetHoverName()
        {
            return "Fuel tank";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            if (Controller == null)
            {
                return string.Empty;
            }

            // The first line is the tank percentage; the second is the can prompt, or the generic
            // one when CanHoverLine returns null.
            return "Fuel " + CanPour.Percent(Controller.FuelUnits, Controller.FuelCapacityUnits) + "%"
                + "\n" + (CanHoverLine() ?? "Hold " + UseKeyLabel() + " to interact");
        }

        /// <summary>
        /// The label of the key bound to "Use", so a rebound key is shown rather than a hard-coded "E".
        /// </summary>
        private static string UseKeyLabel()
        {
            string key = "E";
            try
            {
                string bound = ZInput.instance != null ? ZInput.instance.GetBoundKeyString("Use", false) : null;
                // The default "E" is kept when ZInput is missing or returns an empty string.
                if (!string.IsNullOrEmpty(bound))
                {
                    key = bound;
                }
            }
            catch (Exception)
            {
                // ZInput unavailable must not break the hover string; keep the default.
            }

            return "[<color=yellow><b>" + key + "</b></color>]";
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (Controller == null)
            {
                return false;
            }

            // Sessions are static, so a session running on any aircraft blocks a new one here.
            if (AviationRefuelSession.IsBusy || AviationCanPourSession.IsBusy)
            {
                return false;
            }

            Player human = user as Player;
            Inventory inventory = user != null ? user.GetInventory() : null;

            // A carried fuel can is tried before the spirits.
            if (AviationCanPourSession.TryStart(Controller, transform, new PlayerRefuelActor(human), inventory, null, hold, EligibleNow(user), true) != CanPourStart.NotACan)
            {
                return false;
            }

            string rejection;
            AviationController.RefuelOutcome outcome;
            // Eligibility is evaluated again for the spirits path rather than reused from the can
            // attempt.
            Controller.RequestRefuel(inventory, hold, EligibleNow(user), out rejection, out outcome);
            if (!string.IsNullOrEmpty(rejection))
            {
                Debug.Log("AVIATION_FUEL_INTERACT: " + rejection);
            }

            // Only the tank-full and no-item refusals reach the player as messages; the other
            // outcomes are silent or only logged.
            if (outcome == AviationController.RefuelOutcome.RejectedTankFull)
            {
                if (user != null)
                {
                    user.Message(MessageHud.MessageType.Center, "Not enough room for a full bottle of spirits.");
                }
            }
            else if (outcome == AviationController.RefuelOutcome.RejectedNoItem)
            {
                if (user != null)
                {
                    user.Message(MessageHud.MessageType.Center, "You need Strong Spirits to refuel.");
                }
            }
            else if (outcome == AviationController.RefuelOutcome.Started)
            {
                string sessionRejection;
                // The controller has already accepted the refuel at this point; if the session
                // fails to begin, the failure is only logged.
                if (!AviationRefuelSession.TryBegin(Controller, transform, new PlayerRefuelActor(human), out sessionRejection))
                {
                    Debug.Log("AVIATION_FUEL_INTERACT: not started (" + sessionRejection + ")");
                }
            }

            return false;
        }

        /// <summary>
        /// Drive the active sessions once per frame.
        /// </summary>
        private void LateUpdate()
        {
            AviationRefuelSession session = AviationRefuelSession.Current;
            // The owner check ensures that only the point belonging to the session's aircraft
            // advances it, once per frame by the frame time.
            if (session != null && session.OwnedBy(Controller))
            {
                session.Tick(Time.deltaTime);
            }

            AviationCanPourSession canSession = AviationCanPourSession.Current;
            if (canSession != null && canSession.OwnedBy(Controller))
            {
                canSession.Tick(Time.deltaTime);
            }
        }

        private void OnDisable()
        {
            // Both kinds are cancelled so that no session outlives the target it is driven from.
            AviationRefuelSession.CancelOwnedBy(Controller, "tankDisabled");
            AviationCanPourSession.CancelOwnedBy(Controller, "tankDisabled");
        }

        private void OnDestroy()
        {
            AviationRefuelSession.CancelOwnedBy(Controller, "tankDestroyed");
            AviationCanPourSession.CancelOwnedBy(Controller, "tankDestroyed");
        }

        /// <summary>
        /// Pour a fuel can used on the tank from the inventory.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Items that are not cans are refused with false and start nothing.
            if (Controller == null || item == null || !AviationCanPourSession.IsCan(item))
            {
                return false;
            }

            if (AviationRefuelSession.IsBusy || AviationCanPourSession.IsBusy)
            {
                // While any session is busy, the item use is reported as handled, but nothing new
                // starts.
                return true;
            }

            Player human = user as Player;
            // Unlike Interact, the can is passed explicitly, hold is false and the final flag is
            // false.
            return AviationCanPourSession.TryStart(Controller, transform, new PlayerRefuelActor(human), user != null ? user.GetInventory() : null, item, false, EligibleNow(user), false) != CanPourStart.NotACan;
        }

        private static Transform FindByName(Transform root, string objectName)
        {
            return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == objectName);
        }

        public static (Vector3 center, float radius) ComputeWorldBoundingSphere(Transform meshTransform, Bounds localBounds)
        {
            // The centre is the mesh's local bounds centre carried into world space.
            Vector3 center = meshTransform.TransformPoint(localBounds.center);
            float radius = 0f;
            // The bits of i choose min or max for each axis; for example, i = 5 (binary 101) picks
            // max x, min y and max z. The radius is the farthest of the 8 transformed corners from
            // the centre, so rotation and scale are included.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3(
                    (i & 1) == 0 ? localBounds.min.x : localBounds.max.x,
                    (i & 2) == 0 ? localBounds.min.y : localBounds.max.y,
                    (i & 4) == 0 ? localBounds.min.z : localBounds.max.z);
                Vector3 world = meshTransform.TransformPoint(corner);
                radius = Mathf.Max(radius, Vector3.Distance(center, world));
            }

            return (center, radius);
        }

        public static AviationFuelInteractable Attach(AviationController controller)
        {
            // Attach is idempotent: a second call returns the point built by the first.
            Transform existing = controller.transform.Find(InteractionObjectName);
            if (existing != null)
            {
                return existing.GetComponent<AviationFuelInteractable>();
            }

            // A preview aircraft refuels through the narrow filler target only.
            if (IsPreviewAircraft(controller.transform))
            {
                Transform capAnchor = FindCapAnchor(controller.transform);
                if (capAnchor != null)
                {
                    // CreateCapTarget does not set Controller, so it is assigned here.
                    AviationFuelInteractable capTarget = CreateCapTarget(controller.transform, capAnchor);
                    capTarget.Controller = controller;
                    // The logged sizes are literals equal to 2 × 0.058 and 0.14, the dimensions
                    // CreateCapTarget uses.
                    Debug.Log(string.Format("AVIATION_FUEL: preview aircraft - the refuelling target is the FILLER ASSEMBLY only (collar, neck and cap: anchor '{0}', box {1:F3} x {2:F3} x {3:F3} m); the rest of the tank is not a target.", capAnchor.name, 0.116f, 0.116f, 0.14f));
                    return capTarget;
                }

                // A preview aircraft without the anchor falls through to the whole-tank sphere
                // below.
                Debug.LogError("AVIATION_FUEL: the preview aircraft has NO 'FuelCapAnchor' anchor - FALLING BACK to the legacy WHOLE-TANK target (this is NOT the filler-only target; rebuild the preview bundle).");
            }

            Transform tankTransform = FindByName(controller.transform, "Frame_FuelTank_Copper");
            MeshFilter meshFilter = tankTransform != null ? tankTransform.GetComponent<MeshFilter>() : null;
            // Without the tank mesh no point is created and null is returned, so callers must
            // handle null.
            if (tankTransform == null || meshFilter == null || meshFilter.sharedMesh == null)
            {
                Debug.LogError("AVIATION_FUEL: Frame_FuelTank_Copper mesh missing - fuel tank interaction not attached.");
                return null;
            }

            (Vector3 center, float radius) world = ComputeWorldBoundingSphere(tankTransform, meshFilter.sharedMesh.bounds);

            var host = new GameObject(InteractionObjectName);
            host.transform.SetParent(controller.transform, false);
            host.transform.position = world.center;
            var sphereCollider = host.AddComponent<SphereCollider>();
            sphereCollider.isTrigger = true;
            // The radius is clamped between 0.12 and 0.5; a computed 0.8 becomes 0.5 and a
            // computed 0.05 becomes 0.12.
            sphereCollider.radius = Mathf.Clamp(world.radius, 0.12f, 0.5f);

            var interactable = host.AddComponent<AviationFuelInteractable>();
            interactable.Controller = controller;
            return interactable;
        }
    }
}
