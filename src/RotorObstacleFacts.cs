namespace ValheimAviation
{
    /// <summary>What the rotor does with an obstacle: cut through it (Light) or stop dead (Solid).</summary>
    internal enum RotorObstacleClass
    {
        Light,
        Solid
    }

    /// <summary>The native kind of object a blade touched. Unknown is the default.</summary>
    internal enum RotorObstacleNative
    {
        Unknown,
        Terrain,
        Tree,
        MineRock,
        Structure,
        Destructible,
        Pickable
    }

    /// <summary>
    /// What AviationRotorObstacle.Classify needs to know about a touched collider. Health, tool
    /// tier and slash resistance are read only for native destructibles.
    /// </summary>
    internal struct RotorObstacleFacts
    {
        public RotorObstacleNative Native;
        public float MaxExtentMeters;
        public float NativeHealth;
        public int MinToolTier;
        public bool SlashResistant;
    }
}
