namespace InternetCafeIdle
{
    /// <summary>Published when the city franchise's branches, levels or unlocks changed.</summary>
    public readonly struct FranchiseChanged
    {
    }

    /// <summary>Published when the franchise world's state changed; the panel redraws in full.</summary>
    public readonly struct FranchiseWorldChanged
    {
    }

    /// <summary>What a franchise world action does; Check and Try take one with its target.</summary>
    public enum FranchiseWorldActionKind
    {
        Plant,
        PhoneLines,
        Generators,
        BuyOut,
        Language,
        Depot,
        Director,
        Project,
        Focus,
        TrialCd,
        AnswerCall,
        Service,
    }

    /// <summary>
    /// A market's barrier. Each value is the character that marks it in a market's Barriers
    /// string; None marks no barrier.
    /// </summary>
    public enum FranchiseWorldBarrier
    {
        None = 0,
        PhoneLines = 'L',
        PowerCuts = 'P',
        ImportDuty = 'I',
        Rival = 'V',
        Language = 'G',
    }

    /// <summary>Why a checked action cannot be done now; None lets it go.</summary>
    public enum FranchiseWorldBlockReason
    {
        None,
        NotEnoughMoney,
        UnknownTarget,
        AlreadyDone,
        MaxLevel,
        RegionLocked,
        NeedsFirstMarket,
        NoSuchBarrier,
        NoCafeHere,
        NoRivalSeats,
        DirectorNotYet,
        ProjectsLocked,
        TrialCdsLocked,
        NoCdsLeft,
        MarketFull,
        NoActiveCall,
    }

    /// <summary>How an action button shows: hidden, locked, short of cash, ready, plain or pressed.</summary>
    public enum FranchiseWorldButtonState
    {
        Hidden,
        Locked,
        CashShort,
        Ready,
        Plain,
        On,
    }

    /// <summary>A call's line in the log: still ringing, answered or missed.</summary>
    public enum FranchiseWorldCallLineState
    {
        Ringing,
        Answered,
        Missed,
    }

    /// <summary>What an answered call gave.</summary>
    public enum FranchiseWorldCallReward
    {
        Cash,
        Cafes,
        TrialCd,
    }

    /// <summary>What a trial CD does in its market: nothing, a burst of cafes, or seats flipped from a rival.</summary>
    public enum FranchiseWorldCdKind
    {
        None,
        Burst,
        Flip,
    }

    /// <summary>A chat line the watcher asks for instead of a rolled one.</summary>
    public enum FranchiseWorldChatForce
    {
        None,
        NewCafe,
        TrialCd,
        Squeeze,
    }

    /// <summary>How a market was entered.</summary>
    public enum FranchiseWorldEntrySource
    {
        Purchase,
        Spill,
        BuyOut,
    }

    /// <summary>Which rival seats were taken, and how.</summary>
    public enum FranchiseWorldTakeSource
    {
        Squeeze,
        TrialCd,
        BuyOut,
    }

    /// <summary>The head-office lines of the franchise world log.</summary>
    public enum FranchiseWorldHqLine
    {
        Flagship,
        SoldOut,
        DirectorRuns,
        ProjectBuilt,
        DirectorFixPhone,
        DirectorFixGenerators,
        ManagerJoined,
        RivalLeft,
        Milestone,
        FirstCafe,
        PhoneLines,
        Generators,
        Language,
        Depot,
        Focus,
        TrialCd,
        Away,
        RegionComplete,
    }

    /// <summary>A log entry's kind: a market chat line, a head-office line or a call.</summary>
    public enum FranchiseWorldLogKind
    {
        Chat,
        Hq,
        Call,
    }

    /// <summary>What reading a postcard did, or why it could not be read.</summary>
    public enum FranchiseWorldPostcardResult
    {
        NoPostcard,
        AlreadyRead,
        TrialCdsLocked,
        StockFull,
        Read,
    }

    /// <summary>The franchise world's sounds; the value indexes the player's play counts.</summary>
    public enum FranchiseWorldSound
    {
        Blip,
        Ring,
        Whoosh,
        Fax,
        Dial,
        RegionComplete,
        Finale,
    }

    /// <summary>The franchise world panel's tabs, in page order.</summary>
    public enum FranchiseWorldTab
    {
        Country,
        World,
        Hq,
        Projects,
    }

    /// <summary>A wave over the globe's seats after a purchase.</summary>
    public enum FranchiseGlobeWaveKind
    {
        None,
        Sweep,
        Bright,
        Flip,
        Generators,
    }
}
