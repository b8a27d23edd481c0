namespace ValheimAviation
{
    /// <summary>
    /// What is saved of one aircraft: pose, health, fuel, water, ignition, propeller style, the paid
    /// receipt and the wreck-decay history. Fields are written in place through <c>ref</c>.
    /// </summary>
    internal struct AviationAircraftState
    {
        public float X, Y, Z;
        public float Qx, Qy, Qz, Qw;
        public float Health;
        public float FuelUnits;
        public float FloodedFraction01;
        public bool EngineDrowned;
        public bool IgnitionOff;
        public int PropellerVariant;
        public bool VariantUnreadable;
        /// <summary>Null when there is none (a test spawn) or once the salvage has been released.</summary>
        public AviationReceiptLine[] Receipt;
        public WreckDecayState Decay;
    }

    internal enum RecordStatus
    {
        Valid,
        /// <summary>Quarantined: kept in the file exactly as read, never restored or updated.</summary>
        Invalid,
    }

    /// <summary>One entry of the sidecar's aircraft list.</summary>
    internal sealed class AircraftRecord
    {
        /// <summary>Null when the node carried no well-formed id.</summary>
        public string Id;
        public RecordStatus Status;
        /// <summary>Why the record is Invalid (null when it is Valid).</summary>
        public string StatusReason;
        /// <summary>A field, not a property, so callers can write <c>rec.State.Health</c> in place.</summary>
        public AviationAircraftState State;
        /// <summary>Set when the saved decay node could not be read; the decay history then starts from zero.</summary>
        public string DecayNote;
        /// <summary>The node as read from the file. An Invalid record is written back from it unchanged.</summary>
        public object Raw;
    }
}
