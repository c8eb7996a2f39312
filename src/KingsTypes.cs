/*
 * Plain data shared by the simulation, the view and the result sheet. There are stat rows for
 * buildings, units and researches, a resource node, the per-slot entity, the live per-player state
 * and the end-of-match tallies. The view blends entity positions, draws construction stages from
 * progress and health bars from Hp and MaxHp, and fills the console from the player state.
 */
namespace InternetCafeIdle
{
    /// <summary>
    /// BuildTicks is the span that an entity's BuildProgress is divided by to pick a construction
    /// stage.
    /// </summary>
    public struct KingsBuildingStats
    {
        public int Cost;
        public int Wood;
        public int BuildTicks;
        public int Hp;
        public int Armour;
        public int Sight;
        public int SupplyProvided;
        /// <summary>Span in tiles, square.</summary>
        public int Footprint;
        public int Requires;
        public int Damage;
        public int Range;
        public int Cooldown;
    }

    /// <summary>
    /// One row per unit kind. Harrowmoor has its own table, and every other kingdom shares the base
    /// table.
    /// </summary>
    public struct KingsUnitStats
    {
        public int Cost;
        public int Wood;
        public int BuildTicks;
        public int Hp;
        public int Armour;
        public int Damage;
        public int Range;
        public int MinRange;
        public int Cooldown;
        public int Speed;
        public int Sight;
        public int Supply;
        public int Radius;
        public SpaceRtsBuildingKind ProducedAt;
        public int Requires;
        public int SplashRadius;
        public int SplashPercent;
        public int WeaponsBonus;
        public bool Projectile;
        /// <summary>Extra damage against heavy targets: siege walkers and buildings.</summary>
        public int BonusVsHeavy;
    }

    /// <summary>
    /// A default, all-zero row is what lookups return for products that are not researches.
    /// </summary>
    public struct KingsUpgradeStats
    {
        public int Cost;
        public int Wood;
        public int ResearchTicks;
        public int Requires;
    }

    /// <summary>A gold mine or a tree: what it holds and who works it.</summary>
    public struct KingsResourceNode
    {
        public int Id;
        public KingsResource Kind;
        public short TileX;
        public short TileY;
        public int X;
        public int Y;
        public int Amount;
        public int Initial;
        public byte ArtSize;
        public byte ArtVariant;
        public int Gatherer;
    }

    /// <summary>
    /// One simulation slot. Class tells whether it is empty, a unit or a building, and Id tells
    /// apart the successive occupants of the same slot.
    /// </summary>
    public struct KingsEntity
    {
        public int Id;
        public SpaceRtsEntityClass Class;
        public byte Owner;
        public KingsFaction Faction;
        public SpaceRtsUnitKind Unit;
        public SpaceRtsBuildingKind Building;
        /// <summary>Fixed point, 256 per pixel.</summary>
        public int X;
        public int Y;
        /// <summary>
        /// Tile coordinates. At 16 pixels a tile, TileX * 16 is the footprint's left edge in
        /// pixels.
        /// </summary>
        public short TileX;
        public short TileY;
        public int Hp;
        public int MaxHp;
        /// <summary>
        /// Turrets are drawn with this facing, and units with it unless they are working.
        /// </summary>
        public byte Facing;
        public SpaceRtsEntityState State;
        public SpaceRtsOrder Order;
        public int OrderTarget;
        public int OrderX;
        public int OrderY;
        public SpaceRtsBuildingKind OrderBuilding;
        /// <summary>
        /// Cargo is drawn only while this is above zero.
        /// </summary>
        public int Carry;
        public KingsResource CarryKind;
        public int GatherNode;
        public int ActionTicks;
        public bool Complete;
        /// <summary>
        /// Counts up toward BuildTicks while Complete is false.
        /// </summary>
        public int BuildProgress;
        /// <summary>
        /// Progress on the head of the queue, measured against that product's tick count.
        /// </summary>
        public int ProduceProgress;
        /// <summary>
        /// How many products are queued. The console shows at most its own queue size of them.
        /// </summary>
        public byte QueueCount;
        public int RallyX;
        public int RallyY;
        public bool HasRally;
        public int Target;
        public short Cooldown;
        public int LastAttacker;
    }

    /// <summary>
    /// Gold is kept under the name Crystals, as the console and the orders read it.
    /// </summary>
    public struct KingsPlayerState
    {
        public KingsFaction Faction;
        /// <summary>
        /// Gold spent and gathered, together with Wood, as the console shows them.
        /// </summary>
        public int Crystals;
        public int Wood;
        public int SupplyUsed;
        /// <summary>
        /// The console shows this as the housing limit beside SupplyUsed.
        /// </summary>
        public int SupplyCap;
        public int WeaponsLevel;
        public int ArmourLevel;
        public bool ResearchingWeapons;
        public bool ResearchingArmour;
        public bool ResearchingCoronation;
        public bool Crowned;
        public bool Surrendered;
        public bool Defeated;
        public int AliveUnits;
        public int AliveBuildings;
        public int UnitsBuilt;
        public int UnitsLost;
        public int UnitsKilled;
        public int BuildingsBuilt;
        public int BuildingsLost;
        public int BuildingsKilled;
        public int CrystalsMined;
        public int WoodMined;
        public int CrystalsSpent;
    }

    /// <summary>One side's tallies at the end of a match, as the result sheet shows them.</summary>
    public sealed class KingsPlayerResult
    {
        public KingsFaction Faction;
        public int UnitsBuilt;
        public int UnitsLost;
        public int UnitsKilled;
        public int BuildingsBuilt;
        public int BuildingsLost;
        public int BuildingsKilled;
        public int CrystalsMined;
        public int WoodMined;
        public int CrystalsSpent;
        public bool Surrendered;
        public bool Defeated;
    }
}
