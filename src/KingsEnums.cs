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
}
