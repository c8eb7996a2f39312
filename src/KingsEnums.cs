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
}
