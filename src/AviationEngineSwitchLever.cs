/*
 * Turns the preview aircraft's ignition lever mesh between its rest rotation and the rotation of
 * the on-pose Transform, following the controller's IgnitionOn flag, and computes engine positions
 * from named anchors or, when those are absent, from engine mesh bounds.
 * AviationEngineInteractable.Attach calls the lever's Attach after creating the switch target.
 * Configure stores both rotations and sets the pose at once, and Update then eases the lever
 * toward the target with a 0.2 s travel. AviationEngineGeometry serves the casing target's side
 * rule and placement, and throws when neither an anchor nor the required mesh exists.
 */
using System.Linq;
using UnityEngine;

namespace ValheimAviation
{
    // The preview aircraft's ignition switch lever: a two-pose rotation between the
    // lever's own authored rest rotation and the "EngineStopLeverOnPose" Transform,
    // driven by the observed IgnitionOn state only and eased through
    // AviationMath.StepLever01.
    public class AviationEngineSwitchLever : MonoBehaviour
    {
        private AviationController _controller;
        private Quaternion _offRotation;
        private Quaternion _onRotation;
        /// <summary>
        /// NaN until the first Step; a NaN position makes Step snap to the target instead of easing
        /// from an unknown pose.
        /// </summary>
        private float _position01 = float.NaN;
        /// <summary>
        /// Last pose written to the transform; starting it as NaN guarantees the first Step writes,
        /// because NaN compares unequal to every value.
        /// </summary>
        private float _appliedPosition01 = float.NaN;
        /// <summary>
        /// While set, the next Step jumps straight to the target instead of easing.
        /// </summary>
        private bool _needsInitialPose = true;

        public float Position01 { get { return _position01; } }
        public Quaternion OffRotation { get { return _offRotation; } }
        public Quaternion OnRotation { get { return _onRotation; } }
        // True after a successful configuration with a controller.
        public bool IsConfigured { get; private set; }
        /// <summary>
        /// Counts actual localRotation writes; steps where the position did not change add nothing.
        /// </summary>
        public int DebugPoseWrites { get; private set; }

        // Resolve the lever and its on pose from the aircraft instance. Called once
        // by AviationEngineInteractable.Attach; a missing part is logged and the lever stays inert.
        internal static AviationEngineSwitchLever Attach(AviationController controller)
        {
            Transform leverMesh = FindByName(controller.transform, "Wing_CabaneStopLever");
            Transform onPose = FindByName(controller.transform, "EngineStopLeverOnPose");
            if (leverMesh == null || onPose == null)
            {
                Debug.LogError("AVIATION_ENGINE: the preview aircraft is missing 'Wing_CabaneStopLever' and/or 'EngineStopLeverOnPose' - the cut-off switch works but its lever will not move (rebuild the preview bundle: BuildMaterialPreviewBundle).");
                return null;
            }
            // A repeated call returns the component already on the lever mesh.
            var existing = leverMesh.GetComponent<AviationEngineSwitchLever>();
            if (existing != null) return existing;
            AviationEngineSwitchLever lever = leverMesh.gameObject.AddComponent<AviationEngineSwitchLever>();
            // The mesh's local rotation at this moment becomes the off pose, so it must still be
            // in its rest rotation when Attach runs.
            lever.Configure(controller, leverMesh.localRotation, onPose.localRotation);
            Debug.Log(string.Format(
                "AVIATION_ENGINE: preview aircraft - cut-off lever '{0}' animates between its two authored poses ({1:F1} degrees apart, {2:F2} s travel), driven by the observed engine state only.",
                leverMesh.name, Quaternion.Angle(lever.OffRotation, lever.OnRotation),
                0.2));
            return lever;
        }

        private static Transform FindByName(Transform root, string objectName)
        {
            return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == objectName);
        }

        internal void Configure(AviationController controller, Quaternion offRotation, Quaternion onRotation)
        {
            _controller = controller;
            _offRotation = offRotation;
            _onRotation = onRotation;
            // A null controller leaves the lever unconfigured, so Step does nothing.
            IsConfigured = controller != null;
            _needsInitialPose = true;
            // With the snap flag set, a zero-length step places the lever at its current ignition
            // pose immediately.
            Step(0f);
        }

        private void OnEnable()
        {
            // A reactivated lever re-asserts the current IgnitionOn pose immediately
            // instead of waiting out a stale transition.
            _needsInitialPose = true;
        }

        /// <summary>
        /// Lets callers force the pose to match IgnitionOn without waiting for the easing.
        /// </summary>
        internal void SnapToState()
        {
            _needsInitialPose = true;
            Step(0f);
        }

        private void Update()
        {
            Step(Time.deltaTime);
        }

        public void Step(float deltaSeconds)
        {
            if (!IsConfigured) return;
            // If the controller has been destroyed after configuration, the component disables
            // itself so Update stops running.
            if (_controller == null)
            {
                enabled = false;
                return;
            }
            float target = (float)AviationMath.IgnitionLeverTarget01(_controller.IgnitionOn);
            // Otherwise the lever eases toward the target through StepLever01, using the frame
            // time and a 0.2 s full travel.
            _position01 = _needsInitialPose || float.IsNaN(_position01)
                ? target
                : (float)AviationMath.StepLever01(
                    _position01, target, deltaSeconds, 0.2);
            _needsInitialPose = false;
            // Skips the rotation write when the position is unchanged, for example once the lever
            // has settled.
            if (_position01 == _appliedPosition01) return;
            // SmoothStep01 reshapes the position before the two rotations are blended, so the
            // motion starts and ends gently.
            transform.localRotation = Quaternion.Slerp(_offRotation, _onRotation,
                (float)AviationMath.SmoothStep01(_position01));
            _appliedPosition01 = _position01;
            DebugPoseWrites++;
        }
    }

    internal static class AviationEngineGeometry
    {
        public const string CasingAnchorName = "EngineCasingAnchor";
        public const string ExhaustAnchorName = "EngineExhaustAnchor";
        public const string InteractionAnchorName = "EngineInteractionAnchor";

        /// <summary>
        /// Matches MeshFilters by object name, counting only those with a mesh assigned, and throws
        /// instead of returning null.
        /// </summary>
        private static MeshFilter Part(Transform root, string name)
        {
            foreach (MeshFilter mesh in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mesh.name == name && mesh.sharedMesh != null) return mesh;
            }
            throw new System.InvalidOperationException("Required engine mesh missing: " + name);
        }

        /// <summary>
        /// A named anchor takes priority; otherwise the center of the crankcase mesh's local bounds
        /// is converted to world space.
        /// </summary>
        public static Vector3 CasingCenter(Transform root)
        {
            foreach (Transform anchor in root.GetComponentsInChildren<Transform>(true))
            {
                if (anchor.name == CasingAnchorName) return anchor.position;
            }
            MeshFilter crankcase = Part(root, "Engine_Crankcase");
            return crankcase.transform.TransformPoint(crankcase.sharedMesh.bounds.center);
        }

        public static void ExhaustOutlet(Transform root, out Vector3 outlet, out Vector3 direction)
        {
            foreach (Transform anchor in root.GetComponentsInChildren<Transform>(true))
            {
                if (anchor.name == ExhaustAnchorName)
                {
                    outlet = anchor.position;
                    direction = anchor.forward.normalized;
                    return;
                }
            }

            MeshFilter exhaust = Part(root, "Engine_Exhaust");
            MeshFilter crankcase = Part(root, "Engine_Crankcase");
            Bounds bounds = exhaust.sharedMesh.bounds;
            Vector3 size = bounds.size;
            // Picks the longest local axis of the exhaust bounds; for example, a size of (0.1,
            // 0.05, 0.4) gives axis 2 (z).
            int axis = size.x > size.y
                ? (size.x > size.z ? 0 : 2)
                : (size.y > size.z ? 1 : 2);
            Vector3 low = bounds.center;
            Vector3 high = bounds.center;
            low[axis] = bounds.min[axis];
            high[axis] = bounds.max[axis];
            low = exhaust.transform.TransformPoint(low);
            high = exhaust.transform.TransformPoint(high);

            Vector3 crank = crankcase.transform.TransformPoint(crankcase.sharedMesh.bounds.center);
            // Of the two end points along that axis, the one farther from the crankcase center is
            // the outlet, and the direction points from the nearer end toward it.
            outlet = (low - crank).sqrMagnitude > (high - crank).sqrMagnitude ? low : high;
            Vector3 inlet = outlet == low ? high : low;
            direction = (outlet - inlet).normalized;
        }

        public static Vector3 InteractionPosition(Transform root)
        {
            foreach (Transform anchor in root.GetComponentsInChildren<Transform>(true))
            {
                if (anchor.name == InteractionAnchorName) return anchor.position;
            }

            MeshFilter crankcase = Part(root, "Engine_Crankcase");
            Bounds local = crankcase.sharedMesh.bounds;
            // The box is built in aircraft-root space from the crankcase center and its eight
            // corners, so its x axis is the aircraft's own x.
            Bounds box = new Bounds(root.InverseTransformPoint(
                crankcase.transform.TransformPoint(local.center)), Vector3.zero);
            for (int index = 0; index < 8; index++)
            {
                // Bits 0, 1 and 2 of the index choose min or max on x, y and z, covering all eight
                // corners.
                Vector3 corner = new Vector3(
                    (index & 1) == 0 ? local.min.x : local.max.x,
                    (index & 2) == 0 ? local.min.y : local.max.y,
                    (index & 4) == 0 ? local.min.z : local.max.z);
                box.Encapsulate(root.InverseTransformPoint(
                    crankcase.transform.TransformPoint(corner)));
            }

            Vector3 outlet;
            Vector3 direction;
            ExhaustOutlet(root, out outlet, out direction);
            Vector3 point = box.center;
            // The point moves to the x face opposite the exhaust, 0.02 units inside the box, while
            // y and z stay at the box center. An outlet at local x 0.3 with a box center of 0.1
            // gives box.min.x + 0.02.
            point.x = root.InverseTransformPoint(outlet).x >= point.x
                ? box.min.x + 0.02f
                : box.max.x - 0.02f;
            return root.TransformPoint(point);
        }
    }
}
