using UnityEngine;
using ValheimAviation.BlackBox;

namespace ValheimAviation
{
    /// <summary>Builds aircraft: adds the components that drive a live aircraft to an existing instance.</summary>
    internal static class AviationAircraftFactory
    {
        /// <summary>Components that drive a live aircraft. Assumes the caller's hierarchy already exists.</summary>
        internal static AviationController Assemble(GameObject instance, string persistentId)
        {
            // These presentation components are added before the controller, so they already exist
            // on the instance when the controller is added.
            instance.AddComponent<AviationWaterEffects>();
            instance.AddComponent<AviationDamagePresentation>();
            instance.AddComponent<AviationGroundContactPresentation>();

            // The noise target is neither a primary nor a random target.
            if (AviationConfig.NoiseEnabled)
            {
                var pad = instance.AddComponent<AviationNoiseStaticTarget>();
                pad.m_primaryTarget = false;
                pad.m_randomTarget = false;
            }

            // Interactables attach to this controller below, so it has to exist and carry its id
            // before Attach is called.
            var controller = instance.AddComponent<AviationController>();
            controller.PersistentId = persistentId;
            instance.AddComponent<AviationEnginePresentation>();

            AviationEngineInteractable.Attach(controller);
            if (AviationConfig.FuelEnabled)
            {
                AviationFuelInteractable.Attach(controller);
            }

            return controller;
        }

        /// <summary>Adds a collision forwarder unless the instance already has one.</summary>
        internal static void AttachCollisionForwarder(GameObject instance)
        {
            // Guarded so calling this twice on the same instance leaves exactly one forwarder.
            if (instance.GetComponent<CollisionForwarder>() == null) instance.AddComponent<CollisionForwarder>();
        }
    }
}
