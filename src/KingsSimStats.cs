namespace InternetCafeIdle
{
    public static partial class KingsSimStats
    {
        /// <summary>A unit's row: Harrowmoor has its own, every other kingdom the base rows.</summary>
        public static KingsUnitStats Unit(KingsFaction f, SpaceRtsUnitKind k)
        {
            return f == KingsFaction.Harrowmoor ? HarrowmoorUnits[(int)k] : Units[(int)k];
        }

        /// <summary>Both kingdoms raise the same buildings.</summary>
        public static KingsBuildingStats Building(KingsFaction f, SpaceRtsBuildingKind k)
        {
            return BuildingTable[(int)k];
        }

        /// <summary>The researches: the two upgrades and the coronation; anything else costs nothing.</summary>
        public static KingsUpgradeStats Upgrade(KingsProduct p)
        {
            switch (p)
            {
                case KingsProduct.UpgradeWeapons: return WeaponsUpgrade;
                case KingsProduct.UpgradeArmour: return ArmourUpgrade;
                case KingsProduct.Coronation: return CoronationResearch;
                default: return default(KingsUpgradeStats);
            }
        }
    }
}
