/*
 * Immutable value records for water interaction. One holds a contact sample, with its label,
 * position, water level, immersion and gear flag, plus a point velocity when one is known. The
 * other records an effect dispatch: its kind, where it happened, how deep and fast the contact
 * was, whether an asset was resolved, and how many instances were spawned. Both types only store
 * their constructor arguments and do no checking or clamping.
 */
using BepInEx.Logging;
using UnityEngine;

namespace ValheimAviation
{
    public readonly struct WaterContactPoint
    {
        public readonly string Label;
        public readonly Vector3 WorldPosition;
        public readonly float WaterLevel;
        /// <summary>
        /// Stored exactly as passed; nothing here keeps it within 0 to 1.
        /// </summary>
        public readonly float Immersion01;
        public readonly bool IsGearContact;
        public readonly Vector3 PointVelocity;
        public readonly bool HasVelocity;

        /// <summary>
        /// Leaves PointVelocity at zero with HasVelocity false, so readers can tell a missing
        /// velocity from a real zero one.
        /// </summary>
        public WaterContactPoint(string label, Vector3 worldPosition, float waterLevel,
            float immersion01, bool isGearContact)
        {
            Label = label;
            WorldPosition = worldPosition;
            WaterLevel = waterLevel;
            Immersion01 = immersion01;
            IsGearContact = isGearContact;
            PointVelocity = Vector3.zero;
            HasVelocity = false;
        }

        /// <summary>
        /// Marks the velocity as present even when the supplied value is Vector3.zero.
        /// </summary>
        public WaterContactPoint(string label, Vector3 worldPosition, float waterLevel,
            float immersion01, bool isGearContact, Vector3 pointVelocity)
        {
            Label = label;
            WorldPosition = worldPosition;
            WaterLevel = waterLevel;
            Immersion01 = immersion01;
            IsGearContact = isGearContact;
            PointVelocity = pointVelocity;
            HasVelocity = true;
        }
    }

    public readonly struct WaterEffectDispatch
    {
        public readonly string Kind;
        public readonly string Label;
        public readonly Vector3 Position;
        public readonly float Immersion01;
        public readonly float SpeedMps;
        public readonly bool AssetResolved;
        public readonly string ResolvedAssetName;
        /// <summary>
        /// A count taken as given, kept next to AssetResolved and ResolvedAssetName so a dispatch
        /// can be inspected afterwards.
        /// </summary>
        public readonly int SpawnedInstanceCount;

        public WaterEffectDispatch(string kind, string label, Vector3 position,
            float immersion01, float speedMps, bool assetResolved,
            string resolvedAssetName, int spawnedInstanceCount)
        {
            Kind = kind;
            Label = label;
            Position = position;
            Immersion01 = immersion01;
            SpeedMps = speedMps;
            AssetResolved = assetResolved;
            ResolvedAssetName = resolvedAssetName;
            SpawnedInstanceCount = spawnedInstanceCount;
        }
    }
}
