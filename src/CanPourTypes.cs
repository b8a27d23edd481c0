namespace ValheimAviation
{
    /// <summary>
    /// The answer to a can pour request. NotACan lets the caller fall through to the spirits.
    /// </summary>
    internal enum CanPourStart
    {
        NotACan,
        Rejected,
        Started
    }

    /// <summary>Why a pour step would stop the pour; None keeps it running.</summary>
    internal enum CanPourStop
    {
        None,
        CanEmpty,
        TankFull
    }

    /// <summary>
    /// One pour step: what moves, what the can and the tank would hold after it, and whether the
    /// pour stops there.
    /// </summary>
    internal struct CanPourStep
    {
        public double Transferred;
        public double CanAfter;
        public double TankAfter;
        public CanPourStop Stop;
    }
}
