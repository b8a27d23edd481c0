/*
 * Relays Unity collision callbacks from this collider's object to the AviationController found on
 * it or an ancestor when Awake runs. Enter and exit each make two calls in a fixed order: impact
 * bookkeeping first, then recording. Stay only records. If no controller was found, every callback
 * does nothing.
 */
using UnityEngine;

namespace ValheimAviation.BlackBox
{
    /// <summary>
    /// Forwards the aircraft's collider OnCollisionEnter/Stay/Exit events up to
    /// the parent AviationController.
    /// </summary>
    internal sealed class CollisionForwarder : MonoBehaviour
    {
        private AviationController _controller;

        private void Awake()
        {
            _controller = GetComponentInParent<AviationController>();
        }

        private void OnCollisionEnter(Collision collision)
        {
            _controller?.RegisterImpactCandidate(collision);
            _controller?.RecordCollisionEnter(collision);
        }

        private void OnCollisionStay(Collision collision)
        {
            _controller?.RecordCollisionStay(collision);
        }

        private void OnCollisionExit(Collision collision)
        {
            _controller?.RegisterImpactExit(collision);
            _controller?.RecordCollisionExit(collision);
        }
    }
}
