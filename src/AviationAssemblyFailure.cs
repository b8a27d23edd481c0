namespace ValheimAviation
{
    /// <summary>Why an <see cref="AssemblyPlan"/> failed.</summary>
    internal enum AssemblyFailure
    {
        None,
        /// <summary>A requirement line could not be covered by the inventory.</summary>
        Missing,
    }
}
