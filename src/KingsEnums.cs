namespace InternetCafeIdle
{
    /// <summary>
    /// What a building can produce: None, the five units in SpaceRtsUnitKind order (a unit's
    /// product is its kind + 1), the two upgrades, and the coronation researched at the HQ.
    /// </summary>
    public enum KingsProduct : byte
    {
        None,
        Worker,
        Trooper,
        Heavy,
        Skimmer,
        SiegeWalker,
        UpgradeWeapons,
        UpgradeArmour,
        Coronation
    }

    /// <summary>Everything the commander can be ordered to do: the GLXY orders and the coronation.</summary>
    public enum KingsCommand : byte
    {
        None,
        Move,
        Stop,
        Attack,
        Patrol,
        Hold,
        Gather,
        ReturnCargo,
        Build,
        BuildAdvanced,
        Repair,
        Cancel,
        Rally,
        UpgradeWeapons,
        UpgradeArmour,
        Train,
        Place,
        Coronation
    }

    /// <summary>What one slot of the command card holds; a default slot holds Command None.</summary>
    public struct KingsCommandSlot
    {
        public KingsCommand Command;
        /// <summary>For Train, the unit it trains.</summary>
        public SpaceRtsUnitKind Unit;
        /// <summary>For the builds, the structure raised.</summary>
        public SpaceRtsBuildingKind Building;
        /// <summary>The letter keyed for this slot.</summary>
        public char Hotkey;
        public bool Disabled;
        public bool Pressed;
    }

    /// <summary>
    /// The two kingdoms. Vessmark is zero, so a zero-initialised faction field reads Vessmark.
    /// </summary>
    public enum KingsFaction
    {
        Vessmark,
        Harrowmoor
    }

    /// <summary>What a node yields and a worker carries: gold from a mine, wood from a tree.</summary>
    public enum KingsResource : byte
    {
        None,
        Gold,
        Wood
    }

    /// <summary>The picture states of a building; Rubble and Collapse follow its fall.</summary>
    public enum KingsBuildingState
    {
        Complete,
        Construction,
        Damaged,
        Attack,
        Rubble,
        Collapse
    }

    /// <summary>Why one slot of the command card failed its test; None is not blocked.</summary>
    public enum KingsSlotBlock : byte
    {
        None,
        NeedsBuilding,
        NeedsCoronation,
        Gold,
        Wood,
        Done,
        UnderWay,
        NoCargo,
        NothingQueued
    }

    /// <summary>The typed disposition of one attempted order; Ok is zero, so a default result reads as success.</summary>
    public enum KingsCommandResult : byte
    {
        Ok,
        MatchOver,
        InvalidPlayer,
        NoSelection,
        TooManyIds,
        WrongKind,
        InvalidTarget,
        OutOfMap,
        Blocked,
        NotEnoughCrystals,
        NotEnoughWood,
        SupplyCapped,
        MissingRequirement,
        QueueFull,
        AlreadyResearched,
        InvalidSlot,
        NotComplete,
        NothingToDo,
        CommandQueueFull
    }

}
