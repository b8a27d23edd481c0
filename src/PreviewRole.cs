namespace ValheimAviation
{
    /// <summary>
    /// The native material roles of the preview aircraft, in donor order. Arrays are indexed by
    /// (int)role and material names "AviationPreview_&lt;Role&gt;" are parsed back by name, so the
    /// values run from 0 without gaps and keep these names.
    /// </summary>
    internal enum PreviewRole
    {
        Timber,
        Fabric,
        Hide,
        Iron,
        Copper,
        Tin,
        SwitchBlack,
        SwitchPanelRed,
        SwitchPanelBlack,
        SwitchMetal,
        SwitchKnobRed,
        HandleRed,
        WireRed,
        EngineCasing,
        EngineFins,
        EngineLeads,
        EngineCrankcase,
        ExhaustIron,
        TankCopper,
        PropellerWoodLight,
        PropellerWoodDark,
        PropellerTipRed,
        SteelFitting,
        FuelLineCopper,
        CasingWeathered,
        ExhaustBore,
        WheelIron,
        WireBlue
    }
}
