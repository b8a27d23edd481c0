namespace ValheimAviation
{
    /// <summary>
    /// The still's batch phase. It is saved as an int in the ZDO ("avi_still_phase") and a missing
    /// key reads as 0, so Idle is 0 and the values never change.
    /// </summary>
    internal enum StillPhase
    {
        Idle = 0,
        Processing = 1,
        Ready = 2
    }

    /// <summary>What an offered item is to the still.</summary>
    internal enum StillItemKind
    {
        Other,
        RawMash,
        FermentedMash
    }

    /// <summary>The answer to loading an item; only Accepted has consumed it.</summary>
    internal enum StillInsertOutcome
    {
        Accepted,
        WrongItem,
        Occupied,
        ConsumeFailed
    }

    /// <summary>The answer to collecting at the outlet; only Collected has delivered the can.</summary>
    internal enum StillCollectOutcome
    {
        Collected,
        NotReady,
        InventoryFull
    }

    /// <summary>
    /// What a dismantled still gives back: the loaded fermented bucket of an unfinished batch, or
    /// the full jerrycan of a ready one.
    /// </summary>
    internal enum StillReturn
    {
        Nothing,
        Mash,
        JerrycanFull
    }
}
