namespace ValheimAviation
{
    /// <summary>
    /// The craftable aircraft components, in catalog order.
    /// </summary>
    internal enum AviationComponentKind
    {
        Engine,
        FuelTank,
        Propeller
    }
}
