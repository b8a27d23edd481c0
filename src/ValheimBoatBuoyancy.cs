namespace ValheimAviation
{
    /// <summary>
    /// Names the water model that has authority over the floating aircraft: buoyancy and drag
    /// applied at the hull's own sample points, the way a boat floats on its float points, rather
    /// than a single lift at the centre of mass.
    /// </summary>
    internal static class ValheimBoatBuoyancy
    {
        /// <summary>The tag written to the flight recorder's water-state records.</summary>
        public const string PlannedAuthorityModelTag = "boatPointBuoyancy.v1";
    }
}
