/*
 * Lets the local player start or stop the aircraft engine through a small trigger sphere beside
 * the engine casing, placed using the engine meshes. Attach creates that child object at the point
 * InteractionPosition derives. Hover text and Interact both check EligibleNow, which passes the
 * live player and engine geometry to the static IsPlayerEligible test. Interact leaves the
 * decision to the controller's RequestEngineToggle and only turns its outcome into a log line or a
 * centre-screen message.
 */
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// The player must be unattached, alive and within 3 m, then on the interaction point's side of
    /// the engine. Cross(up, forward) gives a sideways axis, which is flipped toward the
    /// interaction point, and the player may stand up to 0.15 m back across it. With the point 0.3
    /// m right of the engine centre, a player 0.1 m left of the point passes and one 0.2 m left
    /// fails. A vertical forward makes the axis zero, so the side test then passes.
    /// </summary>
    public class AviationEngineInteractable : MonoBehaviour, Hoverable, Interactable { public const string InteractionObjectName = "EngineInteractionPoint"; public const float MaxUseDistanceMeters = 3f; public AviationController Controller; public static bool IsPlayerEligible(Vector3 playerPosition, Vector3 interactionPointPosition, Vector3 engineCenter, Vector3 aircraftForward, bool playerAttached, bool playerDead) { if (playerAttached||playerDead) return false; if (Vector3.Distance(playerPosition,interactionPointPosition)>3f) return false; var cockpitSide=Vector3.Cross(Vector3.up,aircraftForward).normalized; var engineSide=Vector3.Dot(interactionPointPosition-engineCenter,cockpitSide)>=0?cockpitSide:-cockpitSide; return Vector3.Dot(playerPosition-interactionPointPosition,engineSide)>=-0.15f; } bool EligibleNow(Humanoid human){ var player=human as Player; if(!player||!Controller||player!=Player.m_localPlayer)return false; return IsPlayerEligible(player.transform.position,transform.position,AviationEngineGeometry.CasingCenter(Controller.transform),Controller.transform.forward,player.GetAttachPoint()!=null,player.IsDead()); } 
        public string GetHoverName() { return "Aircraft engine"; }
        public float GetHoverOffset() { return 0f; }
        /// <summary>
        /// Any ineligibility, including being seated or dead, reads as "Too far". A flooded engine
        /// overrides the lifecycle state, and any state other than Stopped, Running or Starting
        /// shows as stopping.
        /// </summary>
        public string GetHoverText() { if (Controller == null) return string.Empty; if (!EligibleNow(Player.m_localPlayer)) return "<color=#888888>Too far</color>"; string state; if (Controller.IsEngineDrowned) state = "Flooded (respawn required)"; else switch (Controller.EngineState) { case AviationMath.EngineLifecycleState.Stopped: state = UseKeyLabel() + " Start engine"; break; case AviationMath.EngineLifecycleState.Running: state = UseKeyLabel() + " Stop engine"; break; case AviationMath.EngineLifecycleState.Starting: state = "Starting..."; break; default: state = "Stopping..."; break; } string text = "Aircraft engine\n" + state; if (AviationConfig.DamageEnabled) text += "\nAIRFRAME: " + AviationController.DescribeAirframeCondition(Controller.Health, Controller.MaxHealthUnits); return text; } 
        /// <summary>
        /// Falls back to "E" when input is unavailable, the key is unbound or the lookup throws.
        /// </summary>
        static string UseKeyLabel() { string label = "E"; try { string bound = ZInput.instance != null ? ZInput.instance.GetBoundKeyString("Use") : null; if (!string.IsNullOrEmpty(bound)) label = bound; } catch (System.Exception) { } return "[<color=yellow><b>" + label + "</b></color>]"; }
        /// <summary>
        /// Always returns false. The controller receives hold and eligibility and decides, and only
        /// the three rejection outcomes show a message, and only when a user is given.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt) { if (Controller == null) return false; Controller.RequestEngineToggle(hold,EligibleNow(user),out string message,out AviationController.EngineToggleOutcome outcome); if (!string.IsNullOrEmpty(message)) Debug.Log("AVIATION_ENGINE_INTERACT: "+message); if (outcome==AviationController.EngineToggleOutcome.RejectedNoFuel && user!=null) user.Message(MessageHud.MessageType.Center,"Fuel tank empty - refuel at the tank behind the seat."); if (outcome==AviationController.EngineToggleOutcome.RejectedDisabled && user!=null) user.Message(MessageHud.MessageType.Center,"Aircraft is structurally disabled - repair required before starting."); if (outcome==AviationController.EngineToggleOutcome.RejectedPropellerBlocked && user!=null) user.Message(MessageHud.MessageType.Center,"Propeller is blocked - clear the obstruction before starting."); return false; }
        /// <summary>
        /// Reuses an existing child of the same name, so repeated calls don't stack interaction
        /// points. The position is set in world space after parenting.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; } public static AviationEngineInteractable Attach(AviationController controller){var existing=controller.transform.Find(InteractionObjectName);if(existing)return existing.GetComponent<AviationEngineInteractable>();var go=new GameObject(InteractionObjectName);go.transform.SetParent(controller.transform,false);go.transform.position=AviationEngineGeometry.InteractionPosition(controller.transform);var sphere=go.AddComponent<SphereCollider>();sphere.isTrigger=true;sphere.radius=.16f;var item=go.AddComponent<AviationEngineInteractable>();item.Controller=controller;return item;}
    }
    static class AviationEngineGeometry
    {
        /// <summary>
        /// Includes inactive children and returns the first named filter that has a mesh. It throws
        /// instead of returning a default, so every caller below fails when a part is absent.
        /// </summary>
        static MeshFilter Part(Transform root,string name){foreach(var f in root.GetComponentsInChildren<MeshFilter>(true))if(f.name==name&&f.sharedMesh!=null)return f;throw new System.InvalidOperationException("Required engine mesh missing: "+name);}
        public static Vector3 CasingCenter(Transform root){var f=Part(root,"Engine_Crankcase");return f.transform.TransformPoint(f.sharedMesh.bounds.center);}
        /// <summary>
        /// The exhaust's longest local bounds axis gives two end points. The one farther from the
        /// crankcase centre is the outlet, and the direction runs from the near end to it.
        /// </summary>
        public static void ExhaustOutlet(Transform root,out Vector3 outlet,out Vector3 direction){var exhaust=Part(root,"Engine_Exhaust");var crankcase=Part(root,"Engine_Crankcase");var b=exhaust.sharedMesh.bounds;var s=b.size;int axis=s.x>s.y?(s.x>s.z?0:2):(s.y>s.z?1:2);var a=b.center;var z=b.center;a[axis]=b.min[axis];z[axis]=b.max[axis];a=exhaust.transform.TransformPoint(a);z=exhaust.transform.TransformPoint(z);var hub=crankcase.transform.TransformPoint(crankcase.sharedMesh.bounds.center);outlet=(a-hub).sqrMagnitude>(z-hub).sqrMagnitude?a:z;var other=outlet==a?z:a;direction=(outlet-other).normalized;}
        /// <summary>
        /// Crankcase corners are re-expressed in root space to get the root-aligned x extent. The
        /// point sits 0.02 m inside the x face opposite the outlet, so an outlet at x beyond the
        /// centre gives min.x plus 0.02.
        /// </summary>
        public static Vector3 InteractionPosition(Transform root){var crankcase=Part(root,"Engine_Crankcase");var b=crankcase.sharedMesh.bounds;var local=new Bounds(root.InverseTransformPoint(crankcase.transform.TransformPoint(b.center)),Vector3.zero);for(int i=0;i<8;i++){var corner=new Vector3((i&1)==0?b.min.x:b.max.x,(i&2)==0?b.min.y:b.max.y,(i&4)==0?b.min.z:b.max.z);local.Encapsulate(root.InverseTransformPoint(crankcase.transform.TransformPoint(corner)));}Vector3 outlet,direction;ExhaustOutlet(root,out outlet,out direction);var p=local.center;var propLocal=root.InverseTransformPoint(outlet);p.x=propLocal.x>=p.x?local.min.x+.02f:local.max.x-.02f;return root.TransformPoint(p);}
    }
}
