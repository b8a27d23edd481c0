/*
 * Declares nested value types, outcome enums and query delegates for the aviation controller.
 * Structs carry per-event data such as collision stays, gear probes, noise candidates, rotor
 * targets and impacts. Other structs accumulate diagnostics for ground dust and storm forces. The
 * two enums report each engine toggle or refuel attempt as a success or a specific rejection, and
 * the delegates answer ground-material and water-level questions for a world position.
 */
using System;
using UnityEngine;

namespace ValheimAviation
{
    public partial class AviationController : MonoBehaviour, IDestructible
    {
        /// <summary>
        /// Pairs a stay count and two elapsed-time marks (doubles, not floats) with the other
        /// object's name and layer as plain strings.
        /// </summary>
        private struct CollisionStaySummary
        {
            public double StartElapsed;
            public double LastFlushElapsed;
            public int StayCount;
            public string OtherName;
            public string OtherLayer;
        }

        /// <summary>
        /// Members take values in declaration order, so Started is 0 and Stopped is 1; reordering
        /// them changes any stored or compared numeric value.
        /// </summary>
        public enum EngineToggleOutcome
        {
            Started,
            Stopped,
            RejectedIneligible,
            RejectedHeldOrRepeat,
            RejectedNoFuel,
            RejectedBusyOrDrowned,
            RejectedDisabled,
            RejectedPropellerBlocked
        }

        public struct GearProbeDetail
        {
            public string Name;
            public bool Hit;
            /// <summary>
            /// Nullable, so a probe can carry no clearance at all, which is distinct from a
            /// clearance of zero; HitNormal below works the same way.
            /// </summary>
            public float? ClearanceMeters;
            public float Weight;
            public string HitColliderName;
            public string HitLayerName;
            public Vector3? HitNormal;
        }

        /// <summary>
        /// A default instance has every Min and Max field at 0 and every flag false.
        /// </summary>
        private struct GroundDustDiagnosticAccumulator
        {
            public int SampleCount;
            public float MinClearance;
            public float MaxClearance;
            public string LastHitColliderName;
            public string LastHitColliderTypeName;
            public string LastSurfaceLabel;
            public float LastWaterLevel;
            public float MinRollSpeed;
            public float MaxRollSpeed;
            public float MinSlipSpeed;
            public float MaxSlipSpeed;
            public bool AnyTouching;
            public bool AnyEligible;
            public bool AnyEmittedDust;
            public int MaxParticleCountSeen;
        }

        /// <summary>
        /// Returns a yes-or-no answer for a single world position.
        /// </summary>
        public delegate bool GroundMaterialQuery(Vector3 worldPosition);

        public struct NoiseCandidate
        {
            public bool HasAi;
            public bool IsDead;
            public bool IsPlayer;
            public bool IsTamed;
            public bool IsHostileFaction;
            public bool HasExistingTarget;
            public bool IsAggravatableAndNotYetAggravated;
            public bool AlreadyAlerted;
            public float DistanceMeters;
            /// <summary>
            /// A callback that takes no arguments and returns a bool, stored alongside the
            /// candidate's AI reference.
            /// </summary>
            public Func<bool> Reactor;
            public BaseAI Ai;
            public bool IsLocallyOwned;
        }

        private struct PendingImpactCandidate
        {
            public float SpeedMps;
            public Vector3 Point;
            public Vector3 Normal;
        }

        public enum RefuelOutcome
        {
            Accepted,
            RejectedDisabled,
            RejectedIneligible,
            RejectedHeldOrRepeat,
            RejectedInvalidUnitsPerItem,
            RejectedTankFull,
            RejectedNoInventory,
            RejectedNoItem,
            /// <summary>
            /// Placed after the other rejections, so Started is 8 and RejectedBusy is 9; inserting
            /// members above them would shift both values.
            /// </summary>
            Started,
            RejectedBusy
        }

        private struct RotorTarget
        {
            public Component Comp;
            public IDestructible Destructible;
            public Collider Collider;
            public bool Solid;
            public float Mass;
        }

        private struct StormPointDiagnostic
        {
            public bool Active;
            public float VGustMps;
            public float LGustMps;
            public float BaseSpeedMps;
            public float GustSpeedMps;
            /// <summary>
            /// Keeps the unclamped force next to the applied force and the Clamped flag, so both
            /// values can be compared.
            /// </summary>
            public float UnclampedForceN;
            public float AppliedForceN;
            public bool Clamped;
            public Vector3 Lever;
            public Vector3 Force;
            public Vector3 Gust;
            public Vector3 Torque;
            public float BaseAoa;
            public float GustAoa;
            public float BaseCl;
            public float GustCl;
        }

        public delegate float WaterLevelQuery(Vector3 worldPosition);

        internal enum WaterSampleState
        {
            Answered,
            DryConfirmed,
            Unavailable
        }
    }
}
