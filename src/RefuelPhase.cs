namespace ValheimAviation
{
    /// <summary>
    /// Where a refuel hold stands. Idle is the default, so a new core starts there.
    /// </summary>
    internal enum RefuelPhase
    {
        Idle,
        Active,
        Completed,
        Cancelled
    }
}
