using Jotunn.Managers;
using UnityEngine;
using static ValheimAviation.AviationAircraftAppearance;

namespace ValheimAviation
{
    // The one place that turns a bare AircraftVisual into a functional aircraft: appearance
    // effects, the noise target, the controller, the engine interaction and the optional
    // fuel system.
    internal static class AviationAircraftFactory
    {
        // Cosmetic components and the noise target come first, then the controller.
        internal static AviationController Assemble(GameObject instance, string persistentId,
            int propellerVariant = 0,
            AviationReceiptLine[] receipt = null, int liveryVariant = int.MinValue)
        {
            // Swaps in native materials before anything else reads the renderers.
            AviationNativeMaterialPreview.TryApply(instance);

            // The water, damage and ground-contact presentation components go on before the
            // controller exists, so none of them can find it while they are being added.
            instance.AddComponent<AviationWaterEffects>();
            instance.AddComponent<AviationDamagePresentation>();
            instance.AddComponent<AviationGroundContactPresentation>();
            if (AviationConfig.NoiseEnabled)
            {
                var target = instance.AddComponent<AviationNoiseStaticTarget>();
                // The noise target is only added while noise is enabled, and it is never chosen as
                // a primary or a random target.
                target.m_primaryTarget = false;
                target.m_randomTarget = false;
            }
            var controller = instance.AddComponent<AviationController>();
            controller.PersistentId = persistentId;
            controller.Receipt = receipt;
            controller.ApplyPropellerVariant(propellerVariant, liveryVariant);
            instance.AddComponent<AviationEnginePresentation>();
            // This needs the controller built above, with its PersistentId and Receipt already
            // set.
            AviationEngineInteractable.Attach(controller);
            if (AviationConfig.FuelEnabled)
            {
                // The fuel setting is read only at assembly, so an aircraft assembled while fuel
                // is off never gets a fuel interactable.
                AviationFuelInteractable.Attach(controller);
            }

            return controller;
        }

        // Idempotent by component presence.
        internal static void AttachCollisionForwarder(GameObject instance)
        {
            // A second call adds nothing.
            if (instance.GetComponent<BlackBox.CollisionForwarder>() == null)
            {
                instance.AddComponent<BlackBox.CollisionForwarder>();
            }
        }
    }
}
