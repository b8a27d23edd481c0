using UnityEngine;

namespace ValheimAviation
{
    /// <summary>One sample of the airframe's immersion into water: a labelled
    /// point, the water level there, how deep it is immersed, whether it is a
    /// gear contact and, optionally, the point's velocity. Pure data.</summary>
    public readonly struct WaterContactPoint
    {
        public readonly string Label;
        public readonly Vector3 WorldPosition;
        public readonly float WaterLevel;
        /// <summary>
        /// The name suggests a 0..1 range, but this struct does not enforce it.
        /// </summary>
        public readonly float Immersion01;
        public readonly bool IsGearContact;
        public readonly Vector3 PointVelocity;
        /// <summary>
        /// Tells a zero velocity apart from an absent one. Both constructors and
        /// default(WaterContactPoint) give PointVelocity zero; only the velocity constructor sets
        /// HasVelocity to true.
        /// </summary>
        public readonly bool HasVelocity;

        public WaterContactPoint(string label, Vector3 worldPosition, float waterLevel, float immersion01, bool isGearContact)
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
        /// Use this overload whenever a velocity is known, even a zero one, so that HasVelocity is
        /// true.
        /// </summary>
        public WaterContactPoint(string label, Vector3 worldPosition, float waterLevel, float immersion01, bool isGearContact, Vector3 pointVelocity)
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

    /// <summary>One water effect requested this step: its kind, label,
    /// position, immersion and speed, whether an asset resolved, the resolved
    /// asset's name, and how many instances were spawned.</summary>
    public readonly struct WaterEffectDispatch
    {
        public readonly string Kind;
        public readonly string Label;
        public readonly Vector3 Position;
        public readonly float Immersion01;
        public readonly float SpeedMps;
        /// <summary>
        /// The struct does not keep this flag consistent with ResolvedAssetName or
        /// SpawnedInstanceCount; callers must set all three together.
        /// </summary>
        public readonly bool AssetResolved;
        public readonly string ResolvedAssetName;
        public readonly int SpawnedInstanceCount;

        public WaterEffectDispatch(string kind, string label, Vector3 position, float immersion01, float speedMps, bool assetResolved, string resolvedAssetName, int spawnedInstanceCount)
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

        // What the flight recorder notes about each cue, set where the cue is built.

        /// <summary>The cue's role in the recorder: its kind ("entry" or "skim").</summary>
        public string Role => Kind;
        /// <summary>True when the cue built a new effect object under the aircraft (a fresh skim group).</summary>
        public bool CreatedNewChild { get; init; }
        /// <summary>True for a burst of spray: the entry splash, or a skim start that threw its start burst.</summary>
        public bool IsSplashBurst { get; init; }
        /// <summary>How long the cue's contact had been live; cues are dispatched as a contact starts, so 0.</summary>
        public float AgeSeconds { get; init; }
        /// <summary>Skim: the skim strength. Entry: the overall immersion that fired it.</summary>
        public float SplashAmount01 { get; init; }
        /// <summary>Speed over the water as a share of the skim's full speed.</summary>
        public float SurfaceSpeed01 { get; init; }
        /// <summary>Skim: the spray rate as a share of its maximum. Entry: 0.</summary>
        public float SplashCadence01 { get; init; }
        /// <summary>Not measured by the dispatch: 0.</summary>
        public float YawDelta { get; init; }
    }
}
