/*
 * Declares the result codes, query delegates and plain data records nested in AviationController;
 * none of these types carries logic of its own, so all behaviour around them lives in the
 * controller's other members.
 */
using System;
using UnityEngine;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Configs;

namespace ValheimAviation
{
    public partial class AviationController : MonoBehaviour, IDestructible
    {
        /// <summary>
        /// Values take implicit integers in declaration order, so add new outcomes at the end;
        /// inserting or reordering shifts the numbers of every later member wherever they are
        /// stored or compared as integers.
        /// </summary>
        public enum EngineToggleOutcome
        {
            /// <summary>
            /// Started and Stopped are the only two non-rejection outcomes apart from
            /// StartupCancelled; every Rejected value reports a refusal reason.
            /// </summary>
            Started,
            Stopped,
            RejectedIneligible,
            RejectedHeldOrRepeat,
            RejectedNoFuel,
            RejectedBusyOrDrowned,
            RejectedDisabled,
            RejectedPropellerBlocked,
            RejectedAlreadyRunning,
            RejectedAlreadyStopped,
            RejectedPropellerTurning,
            StartupCancelled,
            RejectedIgnitionOff,
            RejectedCrankInProgress,
        }

        public enum IgnitionToggleOutcome
        {
            SwitchedOn,
            SwitchedOff,
            RejectedIneligible,
            RejectedHeldOrRepeat,
            RejectedDisabled,
        }

        /// <summary>
        /// Unlike the other outcome enums, this one has two non-rejection values, Accepted and
        /// Started, so callers checking for success must handle both.
        /// </summary>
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
            Started,
            RejectedBusy,
        }

        /// <summary>
        /// ClearanceMeters and HitNormal are nullable, so a missing value stays distinct from a
        /// measured zero clearance or a zero vector.
        /// </summary>
        public struct GearProbeDetail
        {
            public string Name;
            public bool Hit;
            public float? ClearanceMeters;
            public float Weight;
            public string HitColliderName;
            public string HitLayerName;
            public Vector3? HitNormal;
        }

        /// <summary>
        /// As a struct it is copied on assignment, so updates must target the stored field itself;
        /// changes made through a local copy are lost.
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
        /// Callers get only a yes or no answer for the given world position.
        /// </summary>
        public delegate bool GroundMaterialQuery(Vector3 worldPosition);

        public delegate float WaterLevelQuery(Vector3 worldPosition);

        /// <summary>
        /// Keeps "no water confirmed" (DryConfirmed) separate from "could not sample"
        /// (Unavailable), so a failed query is not read as dry ground.
        /// </summary>
        internal enum WaterSampleState
        {
            Answered,
            DryConfirmed,
            Unavailable,
        }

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
            public Func<bool> Reactor;
            public BaseAI Ai;
            public bool IsLocallyOwned;
        }

        /// <summary>
        /// Groups the impact speed in metres per second with its contact point and surface normal.
        /// </summary>
        private struct PendingImpactCandidate
        {
            public float SpeedMps;
            public Vector3 Point;
            public Vector3 Normal;
        }

        private struct RotorTarget
        {
            public Component Comp;
            public IDestructible Destructible;
            public Collider Collider;
            public bool Solid;
            public float Mass;
        }

        /// <summary>
        /// Keeps UnclampedForceN beside AppliedForceN and the Clamped flag, so the limiting step
        /// can be checked by comparing the two forces.
        /// </summary>
        private struct StormPointDiagnostic
        {
            public bool Active;
            public float VGustMps;
            public float LGustMps;
            public float BaseSpeedMps;
            public float GustSpeedMps;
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
    }
}
