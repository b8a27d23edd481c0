using System.Collections.Generic;

namespace ValheimAviation
{
    internal enum LoadStatus
    {
        Ok,
        Missing,
        Corrupt,
        TooLarge,
        UnsupportedSchema,
        WorldMismatch,
        IoError,
    }

    /// <summary>
    /// What <see cref="AviationPersistenceStore.Load"/> found. The lists are created here and never replaced,
    /// because the session aliases them and saves whatever they hold.
    /// </summary>
    internal sealed class LoadResult
    {
        public LoadStatus Status { get; set; }
        public string Detail { get; set; }
        public List<AircraftRecord> Records { get; } = new List<AircraftRecord>();
        /// <summary>Pending salvage entries that parsed and were adopted.</summary>
        public List<SalvageEntry> Salvage { get; } = new List<SalvageEntry>();
        /// <summary>Pending salvage nodes that did not parse (or repeat an id), written back untouched.</summary>
        public List<object> ForeignSalvage { get; } = new List<object>();
        /// <summary>Unknown root keys, written back untouched.</summary>
        public Dictionary<string, object> RootExtra { get; } = new Dictionary<string, object>();

        /// <summary>
        /// Only a file that loaded, or no file at all, may be written. Anything else - corrupt, too large,
        /// another schema, another world, unreadable - is kept exactly as found.
        /// </summary>
        public bool SaveBlocked => Status != LoadStatus.Ok && Status != LoadStatus.Missing;
    }
}
