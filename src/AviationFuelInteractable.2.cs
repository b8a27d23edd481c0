using System;
using System.Linq;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// Player-reachable fuel-tank inspection + refuel trigger on one aircraft
    /// instance. Created as a child of the controller's transform and found
    /// again via <c>controller.transform.Find(InteractionObjectName)</c>.
    ///
    /// The trigger sphere is placed on the bounds of the Frame_FuelTank_Copper
    /// mesh, so the player interacts with the tank itself rather than the
    /// whole frame/wings.
    ///
    /// The player interaction goes through the controller's RequestRefuel and
    /// a refuel session that is ticked from <see cref="LateUpdate"/>.
    /// </summary>
    public class AviationFuelInteractable : MonoBehaviour, Hoverable, Interactable
    {
        public const string InteractionObjectName = "FuelTankInteractionPoint";
        public const float MaxUseDistanceMeters = 3f;

        public AviationController Controller;

        /// <summary>
        /// Pure use-distance gate for testing: mounted pilots and dead
        /// players can't refuel; otherwise the player must be within
        /// <see cref="MaxUseDistanceMeters"/> of the interaction point so the
        /// player has to be at the tank rather than just anywhere on the hull.
        /// </summary>
        public static bool IsPlayerEligible(Vector3 playerPosition, Vector3 interactionPointPosition, bool playerAttached, bool playerDead)
        {
            if (playerAttached || playerDead)
            {
                return false;
            }
            // Inclusive: exactly 3 m away still counts as eligible.
            return Vector3.Distance(playerPosition, interactionPointPosition) <= MaxUseDistanceMeters;
        }

        private bool EligibleNow(Humanoid human)
        {
            Player player = human as Player;
            // Only the local player qualifies; any other Humanoid, or a missing controller, is
            // refused.
            if (player == null || Controller == null || player != Player.m_localPlayer)
            {
                return false;
            }
            return IsPlayerEligible(
                player.transform.position,
                transform.position,
                player.GetAttachPoint() != null,
                player.IsDead());
        }

        // Hoverable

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
            // Mounted and dead players also fall into this branch and see the same text.
            if (!EligibleNow(Player.m_localPlayer))
            {
                return "<color=#888888>Too far</color>";
            }
            string fuelLabel = "Fuel: " + AviationMath.FuelLevelLabel(Controller.FuelUnits, Controller.FuelCapacityUnits);
            string interactLabel = UseKeyLabel() + " Add fuel (Strong Spirits)";
            return "Fuel tank\n" + fuelLabel + "\n" + interactLabel;
        }

        private static string UseKeyLabel()
        {
            string keyString = "E";
            try
            {
                // An empty or failed lookup keeps the "E" default.
                string bound = ZInput.instance != null ? ZInput.instance.GetBoundKeyString("Use", false) : null;
                if (!string.IsNullOrEmpty(bound))
                {
                    keyString = bound;
                }
            }
            catch (Exception)
            {
                // Fall back to the vanilla default if the run-time lookup
                // isn't available at hover time.
            }
            return "[<color=yellow><b>" + keyString + "</b></color>]";
        }

        // Interactable

        /// <summary>
        /// Opens the refuel hold-session in place. The hold itself is driven
        /// from <see cref="LateUpdate"/>.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (Controller == null)
            {
                return false;
            }
            // A second press while any session runs, on this or another tank, is ignored before
            // any inventory check.
            if (AviationRefuelSession.IsBusy)
            {
                // One refuel at a time: ignore instead of starting a second
                // tank's session.
                return false;
            }
            Player actingPlayer = user as Player;
            string eventToken;
            AviationController.RefuelOutcome outcome;
            // Eligibility is passed in rather than checked here, so the controller decides the
            // outcome even for ineligible users.
            Controller.RequestRefuel(
                user != null ? user.GetInventory() : null,
                hold,
                EligibleNow(user),
                out eventToken,
                out outcome);
            if (!string.IsNullOrEmpty(eventToken))
            {
                Debug.Log("AVIATION_FUEL_INTERACT: " + eventToken);
            }
            switch (outcome)
            {
                case AviationController.RefuelOutcome.RejectedTankFull:
                    if (user != null)
                    {
                        user.Message(MessageHud.MessageType.Center, "Not enough room for a full bottle of spirits.", 0, null);
                    }
                    break;
                case AviationController.RefuelOutcome.RejectedNoItem:
                    if (user != null)
                    {
                        user.Message(MessageHud.MessageType.Center, "You need Strong Spirits to refuel.", 0, null);
                    }
                    break;
                case AviationController.RefuelOutcome.Started:
                    string beginError;
                    // The session is created only for the Started outcome; a failure is only
                    // logged, with no message to the player.
                    if (!AviationRefuelSession.TryBegin(Controller, transform, new PlayerRefuelActor(actingPlayer), out beginError))
                    {
                        Debug.Log("AVIATION_FUEL_INTERACT: not started (" + beginError + ")");
                    }
                    break;
            }
            // Always false, whatever the outcome.
            return false;
        }

        private void LateUpdate()
        {
            AviationRefuelSession session = AviationRefuelSession.Current;
            // Every tank receives LateUpdate, but only the one whose controller owns the session
            // advances it, so time is counted once per frame.
            if (session != null && session.OwnedBy(Controller))
            {
                session.Tick(Time.deltaTime);
            }
        }

        private void OnDisable()
        {
            // Disabling or destroying the tank ends its session, so a refuel cannot continue
            // against a tank that is gone; OnDestroy covers cases where OnDisable did not run
            // first.
            AviationRefuelSession.CancelOwnedBy(Controller, "tankDisabled");
        }

        private void OnDestroy()
        {
            AviationRefuelSession.CancelOwnedBy(Controller, "tankDestroyed");
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Using an item directly on the tank is not supported; refuelling goes only through
            // Interact.
            return false;
        }

        // Attachment

        private static Transform FindByName(Transform root, string objectName)
        {
            // Includes inactive children, so the tank mesh is found even while part of the
            // hierarchy is disabled; the first match by name wins if several share it.
            return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == objectName);
        }

        /// <summary>
        /// World-space bounding sphere of a mesh's local bounds: the world
        /// position of the (transformed) bounds center, and a radius from that
        /// center out to the farthest transformed corner of the local AABB.
        /// </summary>
        public static (Vector3 worldCenter, float worldRadius) ComputeWorldBoundingSphere(Transform meshTransform, Bounds localBounds)
        {
            Vector3 worldCenter = meshTransform.TransformPoint(localBounds.center);
            float worldRadius = 0f;
            // The eight corners come from the three low bits of i picking min or max per axis, so
            // every corner of the local box is tested once.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3(
                    (i & 1) == 0 ? localBounds.min.x : localBounds.max.x,
                    (i & 2) == 0 ? localBounds.min.y : localBounds.max.y,
                    (i & 4) == 0 ? localBounds.min.z : localBounds.max.z);
                Vector3 worldCorner = meshTransform.TransformPoint(corner);
                // Measured after TransformPoint, so scale and rotation on the tank transform are
                // reflected; with scale (2,1,1) and half-extents (0.5,0.5,0.5) a corner lies
                // sqrt(1+0.25+0.25) ≈ 1.22 from the center.
                worldRadius = Mathf.Max(worldRadius, Vector3.Distance(worldCenter, worldCorner));
            }
            return (worldCenter, worldRadius);
        }

        public static AviationFuelInteractable Attach(AviationController controller)
        {
            // Repeated calls return the existing component instead of adding a second trigger
            // point.
            Transform existing = controller.transform.Find(InteractionObjectName);
            if (existing != null)
            {
                return existing.GetComponent<AviationFuelInteractable>();
            }
            Transform tankVisual = FindByName(controller.transform, "Frame_FuelTank_Copper");
            var tankMesh = tankVisual != null ? tankVisual.GetComponent<MeshFilter>() : null;
            if (tankVisual == null || tankMesh == null || tankMesh.sharedMesh == null)
            {
                Debug.LogError("AVIATION_FUEL: Frame_FuelTank_Copper mesh missing - fuel tank interaction not attached.");
                // Returns null when the mesh is absent, so callers get no interactable at all.
                return null;
            }

            var (worldCenter, worldRadius) = ComputeWorldBoundingSphere(tankVisual, tankMesh.sharedMesh.bounds);

            GameObject point = new GameObject(InteractionObjectName);
            // Parented without keeping world position, then moved to the world-space center, so
            // the point stays at the tank as the aircraft moves and Attach can find it again by
            // name.
            point.transform.SetParent(controller.transform, false);
            point.transform.position = worldCenter;
            SphereCollider sphere = point.AddComponent<SphereCollider>();
            sphere.isTrigger = true;
            // A radius of 1.22 from that example becomes 0.5, and a tiny mesh still gets at least
            // 0.12, keeping the trigger on the tank rather than covering the whole frame.
            sphere.radius = Mathf.Clamp(worldRadius, 0.12f, 0.5f);

            var interactable = point.AddComponent<AviationFuelInteractable>();
            interactable.Controller = controller;
            return interactable;
        }
    }
}
