namespace ValheimAviation
{
    /// <summary>
    /// The saved weathering history of one wreck: exposure and damage already charged for each track
    /// (full submersion, partial submersion, rain), the world time of the last assessment and which
    /// tracks were confirmed then.
    /// </summary>
    internal struct WreckDecayState
    {
        public double ExposureSeconds;
        public double DamageApplied;
        public double AssessedAt;
        public double PartialExposureSeconds;
        public double PartialDamageApplied;
        public double RainExposureSeconds;
        public double RainDamageApplied;
        public bool Eligible;
        /// <summary>False until the first assessment; AssessedAt means nothing before it.</summary>
        public bool HasAssessment;
        public bool PartialEligible;
        public bool RainEligible;
    }

    internal enum WreckDecayOutcome
    {
        None,
        Damaged,
        /// <summary>Decay took the last of the health.</summary>
        Expired,
    }

    /// <summary>One rain reading for a wreck. Known is false when the weather or shelter query failed.</summary>
    internal struct RainSample
    {
        public bool Known;
        public bool Parked;
        public bool Raining;
        public float ExposedShare01;
    }
}
