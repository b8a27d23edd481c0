/*
 * Puts engine controls on the aircraft as trigger spheres that the local player hovers over and
 * uses. Attach runs once per aircraft. A preview aircraft with both hub and stop anchors gets a
 * propeller-hub start target, an ignition-switch target and the switch lever. Any other aircraft
 * gets a single casing target placed by AviationEngineGeometry. Every hover text and every press
 * goes through EligibleNow, which picks its rule by Kind, and each press is then handed to the
 * controller's start, ignition or toggle request along with that verdict. The controller's reason
 * and outcome become log lines and on-screen messages.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimAviation
{
    // Hover/interaction target on the aircraft engine: either the legacy whole-engine
    // toggle, the propeller hub (start) or the ignition switch (toggle).
    public class AviationEngineInteractable : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Name of the legacy casing target child; Attach looks it up under the aircraft root so a
        /// second call reuses it instead of adding another.
        /// </summary>
        public const string InteractionObjectName = "EngineInteractionPoint";
        /// <summary>
        /// Reach shared by the switch and casing rules; a distance exactly equal to it still counts
        /// as within reach.
        /// </summary>
        public const float MaxUseDistanceMeters = 3.0f;
        // Named target objects of the separated interaction: the propeller hub starts the
        // engine, the ignition switch is a separate sphere.
        public const string HubObjectName = "EngineStartHubPoint";
        public const string SwitchObjectName = "EngineStopSwitchPoint";

        /// <summary>
        /// Selects which eligibility rule, hover text and controller request an instance uses; it
        /// is set once when the target is created.
        /// </summary>
        public enum TargetKind
        {
            Casing,          // legacy single whole-engine input (aircraft without hub anchors)
            PropellerHub,    // start target
            CutOffSwitch     // ignition switch toggle
        }

        /// <summary>
        /// Aircraft this target acts on; without it, hover text is empty, eligibility is false and
        /// Interact returns false.
        /// </summary>
        public AviationController Controller;
        public TargetKind Kind = TargetKind.Casing;

        // Pure propeller-hub eligibility, testable without a Humanoid or Unity objects:
        // measured from the eye to the hub, considering seat attachment and death.
        public static AviationMath.HubAccess HubAccessFor(Vector3 eye, Vector3 hub,
            bool attached, bool dead)
        {
            // Reduces the two positions to one eye-to-hub distance; the seat and death flags go
            // unchanged to AviationMath.HubStartAccess, which returns the verdict.
            return AviationMath.HubStartAccess(attached, dead, Vector3.Distance(eye, hub));
        }

        // Pure ignition-switch eligibility: within reach and not attached/dead.
        public static bool IsSwitchEligible(Vector3 eye, Vector3 switchPosition,
            bool attached, bool dead)
        {
            // The seat and death checks come before distance, so a seated player within reach is
            // still refused.
            if (attached || dead) return false;
            return Vector3.Distance(eye, switchPosition) <= MaxUseDistanceMeters;
        }

        /// <summary>
        /// Only the local player can be classified; any other humanoid, or a missing controller,
        /// gets NotAllowed. The hub position is this target's own transform.
        /// </summary>
        private AviationMath.HubAccess HubAccessNow(Humanoid human)
        {
            var p = human as Player;
            if (p == null || Controller == null || p != Player.m_localPlayer) return AviationMath.HubAccess.NotAllowed;
            return HubAccessFor(p.GetEyePoint(), transform.position,
                p.GetAttachPoint() != null, p.IsDead());
        }

        // Pure eligibility (testable without a Humanoid): inside the use distance, not
        // while attached to the seat, not while dead, and on the interaction point's side
        // of the engine. The side test is measured from the engine center along the
        // engine line (perpendicular to flight).
        public static bool IsPlayerEligible(Vector3 playerPosition, Vector3 interactionPointPosition,
            Vector3 engineCenter, Vector3 aircraftForward, bool playerAttached, bool playerDead)
        {
            if (playerAttached || playerDead) return false;
            if (Vector3.Distance(playerPosition, interactionPointPosition) > MaxUseDistanceMeters) return false;
            // Horizontal direction across the aircraft, perpendicular to its forward axis: for an
            // aircraft facing world +Z this is world +X.
            Vector3 engineLineDir = Vector3.Cross(Vector3.up, aircraftForward).normalized;
            // Picks the half of the engine line that the interaction point lies on, so the test
            // works on whichever side the point was placed.
            Vector3 pointSide = Vector3.Dot(interactionPointPosition - engineCenter, engineLineDir) >= 0f
                ? engineLineDir : -engineLineDir;
            // The player must stand on that same side, with 0.15 m of slack: with the point right
            // of center, a player 0.1 m inboard of the point gives -0.1 and passes, while 0.2 m
            // inboard gives -0.2 and fails.
            return Vector3.Dot(playerPosition - interactionPointPosition, pointSide) >= -0.15f;
        }

        /// <summary>
        /// Shared by the hover text and Interact so both use the same verdict; the casing rule
        /// measures from the player's body position, while the hub and switch rules measure from
        /// the eye point.
        /// </summary>
        private bool EligibleNow(Humanoid human)
        {
            var p = human as Player;
            if (p == null || Controller == null || p != Player.m_localPlayer) return false;
            if (Kind == TargetKind.PropellerHub)
            {
                // Hover and the interact press derive the verdict from the same classifier.
                return HubAccessNow(human) == AviationMath.HubAccess.Ok;
            }
            if (Kind == TargetKind.CutOffSwitch)
            {
                return IsSwitchEligible(p.GetEyePoint(), transform.position,
                    p.GetAttachPoint() != null, p.IsDead());
            }
            // Legacy casing target: side rule.
            return IsPlayerEligible(p.transform.position, transform.position,
                AviationEngineGeometry.CasingCenter(Controller.transform),
                Controller.transform.forward,
                p.GetAttachPoint() != null, p.IsDead());
        }

        // Hoverable (shown while the line of sight is on the collider)
        public string GetHoverName()
        {
            if (Kind == TargetKind.PropellerHub) return "Propeller hub";
            if (Kind == TargetKind.CutOffSwitch) return "Ignition switch";
            return "Aircraft engine";
        }

        public float GetHoverOffset() { return 0.0f; }

        // Split presentation: the propeller hub starts the engine, the ignition switch
        // toggles ignition.
        private string HoverTextSeparated()
        {
            // Dividing degrees per second by 6 gives revolutions per minute, so anything above 30
            // rpm (more than 180 degrees per second) counts as still turning.
            bool propellerTurning = Controller.PropellerVisualDegPerSec / 6f > 30f;
            if (Kind == TargetKind.PropellerHub)
            {
                AviationMath.HubAccess access = HubAccessNow(Player.m_localPlayer);
                // Seat and distance refusals replace the whole text, including the airframe line.
                if (access == AviationMath.HubAccess.NotAllowed) return "<color=#888888>Not while seated</color>";
                if (access == AviationMath.HubAccess.TooFar) return "<color=#888888>Too far</color>";
                string action;
                // A flooded engine overrides every lifecycle state.
                if (Controller.IsEngineDrowned) action = "Flooded (respawn required)";
                else switch (Controller.EngineState)
                {
                    case AviationMath.EngineLifecycleState.Stopped:
                        action = propellerTurning ? "<color=#ffaa33>Propeller still turning</color>"
                            : UseKeyLabel() + " Start engine";
                        break;
                    case AviationMath.EngineLifecycleState.Running:
                        action = "Engine running - switch the ignition off to stop it";
                        break;
                    case AviationMath.EngineLifecycleState.Starting:
                        action = "Starting...";
                        break;
                    // Any lifecycle state other than the three listed is shown as coasting.
                    default:
                        action = "<color=#ffaa33>Propeller coasting</color>";
                        break;
                }
                string result = "Propeller hub\n" + action;
                if (AviationConfig.DamageEnabled)
                {
                    result += "\nAIRFRAME: " + AviationController.DescribeAirframeCondition(
                        Controller.Health, Controller.MaxHealthUnits);
                }
                return result;
            }
            else
            {
                // The refusal text only separates seated from everything else, so a dead or
                // distant player sees Too far.
                if (!EligibleNow(Player.m_localPlayer))
                {
                    return "<color=#888888>" + (Player.m_localPlayer != null
                        && Player.m_localPlayer.GetAttachPoint() != null ? "Not while seated" : "Too far") + "</color>";
                }
                // The label is built from the current IgnitionOn value, so it offers the opposite
                // of the present state.
                string switchAction = UseKeyLabel() + (Controller.IgnitionOn ? " Ignition off" : " Ignition on");
                string switchResult = "Ignition switch\n" + switchAction;
                if (AviationConfig.DamageEnabled)
                {
                    switchResult += "\nAIRFRAME: " + AviationController.DescribeAirframeCondition(
                        Controller.Health, Controller.MaxHealthUnits);
                }
                return switchResult;
            }
        }

        public string GetHoverText()
        {
            if (Controller == null) return string.Empty;
            // Hub and switch targets build their own text; everything below serves only the casing
            // target, whose Running state offers a stop instead of pointing to the switch.
            if (Kind != TargetKind.Casing) return HoverTextSeparated();
            if (!EligibleNow(Player.m_localPlayer)) return "<color=#888888>Too far</color>";

            string action;
            if (Controller.IsEngineDrowned)
            {
                action = "Flooded (respawn required)";
            }
            else switch (Controller.EngineState)
            {
                case AviationMath.EngineLifecycleState.Stopped: action = UseKeyLabel() + " Start engine"; break;
                case AviationMath.EngineLifecycleState.Running: action = UseKeyLabel() + " Stop engine"; break;
                case AviationMath.EngineLifecycleState.Starting: action = "Starting..."; break;
                default: action = "Stopping..."; break;
            }
            string result = "Aircraft engine\n" + action;
            if (AviationConfig.DamageEnabled)
            {
                result += "\nAIRFRAME: " + AviationController.DescribeAirframeCondition(
                    Controller.Health, Controller.MaxHealthUnits);
            }
            return result;
        }

        private static string UseKeyLabel()
        {
            string key = "E";
            try
            {
                // Uses the key bound to Use; if input is not ready, the lookup returns empty or
                // throws, and the label stays E.
                string named = ZInput.instance != null ? ZInput.instance.GetBoundKeyString("Use") : null;
                if (!string.IsNullOrEmpty(named)) key = named;
            }
            catch (System.Exception) { }
            return "[<color=yellow><b>" + key + "</b></color>]";
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (Controller == null) return false;
            // Captured before the request so the return value can tell whether this press
            // registered a failed crank.
            int failsBefore = Controller.CrankFailCount;
            string reason;
            AviationController.EngineToggleOutcome outcome;
            if (Kind == TargetKind.PropellerHub)
            {
                // The press is evaluated against the live distance/seat state.
                Controller.RequestEngineStart(hold, EligibleNow(user), out reason, out outcome);
            }
            else if (Kind == TargetKind.CutOffSwitch)
            {
                AviationController.IgnitionToggleOutcome swOutcome;
                // The switch path only logs the reason and always returns false; the on-screen
                // messages below apply only to start and toggle outcomes.
                Controller.RequestIgnitionToggle(hold, EligibleNow(user), out reason, out swOutcome);
                outcome = AviationController.EngineToggleOutcome.RejectedIneligible;
                if (!string.IsNullOrEmpty(reason))
                {
                    Debug.Log(string.Format("AVIATION_ENGINE_INTERACT: [{0}] {1}", Kind, reason));
                }
                return false;
            }
            else
            {
                Controller.RequestEngineToggle(hold, EligibleNow(user), out reason, out outcome);
            }
            // The reason text goes to the log only; the player sees the fixed messages below.
            if (!string.IsNullOrEmpty(reason))
            {
                Debug.Log(string.Format("AVIATION_ENGINE_INTERACT: [{0}] {1}", Kind, reason));
            }
            // Player-facing feedback for rejected starts: a short message on screen.
            if (outcome == AviationController.EngineToggleOutcome.RejectedPropellerTurning
                && user != null)
            {
                user.Message(MessageHud.MessageType.Center, "The propeller is still turning.");
            }
            if (outcome == AviationController.EngineToggleOutcome.RejectedNoFuel && user != null)
            {
                user.Message(MessageHud.MessageType.Center, "Fuel tank empty - refuel at the tank behind the seat.");
            }
            if (outcome == AviationController.EngineToggleOutcome.RejectedDisabled && user != null)
            {
                user.Message(MessageHud.MessageType.Center, "Aircraft is structurally disabled - repair required before starting.");
            }
            if (outcome == AviationController.EngineToggleOutcome.RejectedPropellerBlocked && user != null)
            {
                user.Message(MessageHud.MessageType.Center, "Propeller is blocked - clear the obstruction before starting.");
            }
            // Only the hub can report success, and only when the engine started or the crank fail
            // counter changed during this press; the casing target always returns false.
            return Kind == TargetKind.PropellerHub
                && (outcome == AviationController.EngineToggleOutcome.Started
                    || Controller.CrankFailCount != failsBefore);
        }

        /// <summary>
        /// Items cannot be used on engine targets.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        // --- attach -----------------------

        private static Transform FindByName(Transform root, string objectName)
        {
            // Searches the whole hierarchy, inactive children included, and returns the first
            // match in traversal order, or null.
            return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == objectName);
        }

        // Creates a trigger sphere at the anchor, parented to the aircraft root.
        internal static AviationEngineInteractable CreateSeparatedTarget(AviationController controller,
            string objectName, Transform anchor, TargetKind kind, float radius)
        {
            // Transform.Find looks only at direct children, which is where these targets are
            // parented, so a repeat call returns the existing component instead of a duplicate.
            Transform existing = controller.transform.Find(objectName);
            if (existing != null) return existing.GetComponent<AviationEngineInteractable>();

            var go = new GameObject(objectName);
            go.transform.SetParent(controller.transform, false);
            // World position and rotation are copied from the anchor once; the parent stays the
            // aircraft root, so the target follows the aircraft rather than the anchor.
            go.transform.position = anchor.position;
            go.transform.rotation = anchor.rotation;
            // Convert the desired world radius into this object's local units.
            var sphere = go.AddComponent<SphereCollider>();
            sphere.isTrigger = true;
            Vector3 ls = go.transform.lossyScale;
            // Divides by the largest absolute scale axis: a requested 0.2 m under a lossy scale of
            // (2,1,1) becomes 0.1 local units. The 0.0001 floor prevents division by zero when the
            // scale is zero.
            sphere.radius = radius / Mathf.Max(Mathf.Abs(ls.x), Mathf.Abs(ls.y), Mathf.Abs(ls.z), 0.0001f);
            var it = go.AddComponent<AviationEngineInteractable>();
            it.Controller = controller;
            it.Kind = kind;
            return it;
        }

        public static AviationEngineInteractable Attach(AviationController controller)
        {
            // This reuse check covers only the casing name; on a preview aircraft,
            // CreateSeparatedTarget repeats the check for each target name.
            Transform existing = controller.transform.Find(InteractionObjectName);
            if (existing != null)
            {
                return existing.GetComponent<AviationEngineInteractable>();
            }
            // The preview aircraft with EngineHubAnchor + EngineStopAnchor gets the two
            // separated targets: the propeller hub (start) and the ignition switch, with
            // the lever mesh following the switch state. Missing anchors fall back loudly
            // to the legacy casing toggle.
            if (AviationFuelInteractable.IsPreviewAircraft(controller.transform))
            {
                Transform hubAnchor = FindByName(controller.transform, "EngineHubAnchor");
                Transform stopAnchor = FindByName(controller.transform, "EngineStopAnchor");
                if (hubAnchor != null && stopAnchor != null)
                {
                    AviationEngineInteractable hub = CreateSeparatedTarget(controller, HubObjectName,
                        hubAnchor, TargetKind.PropellerHub, AviationMaterialPreviewMap.EngineHubTargetRadius);
                    CreateSeparatedTarget(controller, SwitchObjectName, stopAnchor,
                        TargetKind.CutOffSwitch, AviationMaterialPreviewMap.EngineStopTargetRadius);
                    // Marks the switch as present on the controller before the lever, which
                    // follows the controller's IgnitionOn, is attached.
                    controller.SetIgnitionSwitchPresent(true);
                    AviationEngineSwitchLever.Attach(controller);
                    Debug.Log(string.Format(
                        "AVIATION_ENGINE: preview aircraft - start-only target at the propeller hub (sphere {0:F2} m) and the wired ignition switch (sphere {1:F2} m); no casing toggle.",
                        AviationMaterialPreviewMap.EngineHubTargetRadius, AviationMaterialPreviewMap.EngineStopTargetRadius));
                    // The hub target is returned as the aircraft's engine interactable; the switch
                    // target remains as a separate child.
                    return hub;
                }
                Debug.LogError("AVIATION_ENGINE: the preview aircraft is missing 'EngineHubAnchor' and/or 'EngineStopAnchor' - FALLING BACK to the legacy casing toggle (rebuild the preview bundle).");
            }
            var go = new GameObject(InteractionObjectName);
            go.transform.SetParent(controller.transform, false);
            // Placement comes from AviationEngineGeometry, which throws if neither the anchor nor
            // the engine meshes it falls back to exist.
            go.transform.position = AviationEngineGeometry.InteractionPosition(controller.transform);
            SphereCollider sphere = go.AddComponent<SphereCollider>();
            sphere.isTrigger = true;
            // Fixed local radius, not converted for scale the way the separated targets are.
            sphere.radius = 0.16f;
            AviationEngineInteractable it = go.AddComponent<AviationEngineInteractable>();
            // Kind keeps its Casing default.
            it.Controller = controller;
            return it;
        }
    }
}
