namespace InternetCafeIdle
{
    public static partial class SpaceRtsSimStats
    {
        // ---------------------------------------------------------- table lookups
        // Veiled reads the first rows of each table, Thalassin the second.

        public static SpaceRtsUnitStats Unit(SpaceRtsFaction f, SpaceRtsUnitKind k)
        {
            return Units[(f == SpaceRtsFaction.Thalassin ? Units.Length / 2 : 0) + (int)k];
        }

        public static SpaceRtsBuildingStats Building(SpaceRtsFaction f, SpaceRtsBuildingKind k)
        {
            return BuildingTable[(f == SpaceRtsFaction.Thalassin ? BuildingTable.Length / 2 : 0) + (int)k];
        }

        /// <summary>Anything but the weapons upgrade reads the armour upgrade.</summary>
        public static SpaceRtsUpgradeStats Upgrade(SpaceRtsProduct p)
        {
            return p == SpaceRtsProduct.UpgradeWeapons ? WeaponsUpgrade : ArmourUpgrade;
        }
    }
}
