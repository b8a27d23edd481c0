namespace ValheimAviation
{
    /// <summary>
    /// Decides what the rotor does with an obstacle it has touched. A small,
    /// weak native pickable or destructible is Light (the blade removes it);
    /// anything that needs a tool tier, resists slash damage, has too much
    /// health or is too large is Solid.
    /// </summary>
    internal static class AviationRotorObstacle
    {
        // Pickables: the largest extent still treated as light.
        public const float LightPickableMaxExtentMeters = 0.75f;
        // Destructibles: the largest extent still treated as light.
        public const float LightDestructibleMaxExtentMeters = 1f;

        /// <summary>
        /// Unknown native kinds are Solid. A NaN, infinite, zero or negative measurement is never
        /// read as light.
        /// </summary>
        public static RotorObstacleClass Classify(RotorObstacleFacts f)
        {
            switch (f.Native)
            {
                case RotorObstacleNative.Pickable:
                    // The limit is inclusive: an extent of exactly 0.75 m is Light.
                    return
                        IsFinitePositive(f.MaxExtentMeters) &&
                        f.MaxExtentMeters <=
                            LightPickableMaxExtentMeters
                            ? RotorObstacleClass.Light
                            : RotorObstacleClass.Solid;

                case RotorObstacleNative.Destructible:
                    // A tool tier needs a specific tool; slash resistance
                    // means the blade cannot cut it.
                    if (f.MinToolTier > 0 || f.SlashResistant)
                    {
                        return RotorObstacleClass.Solid;
                    }
                    // Only weak objects (at most 30 health) are light.
                    else if (!IsFinitePositive(f.NativeHealth) ||
                        f.NativeHealth > 30f)
                    {
                        return RotorObstacleClass.Solid;
                    }
                    // A large object is solid even when the blade could
                    // chew through it.
                    else if (!IsFinitePositive(f.MaxExtentMeters) ||
                        f.MaxExtentMeters >
                            LightDestructibleMaxExtentMeters)
                    {
                        return RotorObstacleClass.Solid;
                    }
                    return RotorObstacleClass.Light;

                default:
                    return RotorObstacleClass.Solid;
            }
        }

        private static bool IsFinitePositive(float v)
        {
            // Rejects NaN, both infinities, zero and negatives.
            return !float.IsNaN(v) && !float.IsInfinity(v) && v > 0f;
        }
    }
}
