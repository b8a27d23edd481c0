using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// One water-state snapshot for the flight recorder, taken at a low cadence while the aircraft
    /// is immersed: the water model in force, immersion and flooding, the engine's position
    /// against the water there, and the per-sample detail as ready-made JSON.
    /// </summary>
    internal sealed class RecorderWaterState
    {
        public RecorderWaterState(double elapsed, string waterPhysicsModel, float overallImmersion01, float floodedFraction,
            Vector3 enginePosition, float engineWaterLevel, float? waterLevel, string pointsJson)
        {
            Elapsed = elapsed;
            WaterPhysicsModel = waterPhysicsModel;
            OverallImmersion01 = overallImmersion01;
            FloodedFraction = floodedFraction;
            EnginePosition = enginePosition;
            EngineWaterLevel = engineWaterLevel;
            WaterLevel = waterLevel;
            PointsJson = pointsJson;
        }

        public double Elapsed { get; }
        public string WaterPhysicsModel { get; }
        public float OverallImmersion01 { get; }
        public float FloodedFraction { get; }
        public Vector3 EnginePosition { get; }
        public float EngineWaterLevel { get; }
        /// <summary>A single reference water level, when there is one; null when only per-sample levels exist.</summary>
        public float? WaterLevel { get; }
        /// <summary>Complete JSON (an array of the samples), written as is; null is written as JSON null.</summary>
        public string PointsJson { get; }
    }
}
