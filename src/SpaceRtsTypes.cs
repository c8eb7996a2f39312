/*
 * Plain data records for the space RTS, made only of public fields and enums, with no logic of
 * their own. Stat structs describe buildings, units and upgrades; SpaceRtsEntity holds one unit or
 * building; the player structs keep economy and tallies; SpaceRtsProjectile tracks a shot. Being
 * structs, they copy on assignment, so editing a copy taken from an array leaves the stored
 * element unchanged.
 */
using System;

namespace InternetCafeIdle {
    public struct SpaceRtsBuildingStats {
        public int Cost;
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

    public struct SpaceRtsUnitStats {
        public int Cost;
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
    }

    public struct SpaceRtsUpgradeStats {
        public int Cost;
        public int ResearchTicks;
        public int Requires;
    }

    /// <summary>
    /// Tile coordinates are shorts, limited to -32768 through 32767, while X and Y are ints. Amount
    /// and Initial are separate fields, so the starting amount stays readable as Amount changes.
    /// </summary>
    public struct SpaceRtsCrystalNode {
        public int Id;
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
    /// Class None is zero, so a default entity is marked as neither unit nor building, though its
    /// Unit and Building fields still read Worker and HQ.
    /// </summary>
    public struct SpaceRtsEntity {
        public int Id;
        public SpaceRtsEntityClass Class;
        /// <summary>
        /// Owner is a byte, 0 to 255, while SpaceRtsSimEvent.Player is an int, so an owner widens
        /// into an event implicitly but the reverse needs a cast.
        /// </summary>
        public byte Owner;
        public SpaceRtsFaction Faction;
        public SpaceRtsUnitKind Unit;
        public SpaceRtsBuildingKind Building;
        public int X;
        public int Y;
        public short TileX;
        public short TileY;
        public int Hp;
        public int MaxHp;
        public byte Facing;
        public SpaceRtsEntityState State;
        public SpaceRtsOrder Order;
        public int OrderTarget;
        public int OrderX;
        public int OrderY;
        public SpaceRtsBuildingKind OrderBuilding;
        public int OrderSerial;
        public int GoalX;
        public int GoalY;
        public int VelX;
        public int VelY;
        /// <summary>
        /// Path position and length are shorts, so neither can exceed 32767.
        /// </summary>
        public short PathIndex;
        public short PathLength;
        public int PathSerial;
        public short StuckTicks;
        public short RepathTicks;
        public byte MoveFlags;
        public int MoveTarget;
        public int MoveRange;
        public int SpotX;
        public int SpotY;
        public int Carry;
        public int GatherNode;
        public int ActionTicks;
        public bool Complete;
        public int BuildProgress;
        public int Builder;
        public int ProduceProgress;
        /// <summary>
        /// A byte, so the count tops out at 255; incrementing past that wraps to 0 in unchecked
        /// arithmetic.
        /// </summary>
        public byte QueueCount;
        public int RallyX;
        public int RallyY;
        public int RallyTarget;
        public bool HasRally;
        public int Target;
        public short Cooldown;
        public short AttackTicks;
        public int LastAttacker;
        public byte FlashTicks;
        public int LastHurtTick;
        public bool Mending;
    }

    public enum SpaceRtsEntityClass : byte {
        None,
        Unit,
        Building
    }

    /// <summary>
    /// Carries Faction, the build, loss, kill and crystal tallies and the Surrendered and Defeated
    /// flags under the same names as SpaceRtsPlayerState. It leaves out the live crystals, supply,
    /// upgrade and alive counts.
    /// </summary>
    public struct SpaceRtsPlayerResult {
        public SpaceRtsFaction Faction;
        public int UnitsBuilt;
        public int UnitsLost;
        public int UnitsKilled;
        public int BuildingsBuilt;
        public int BuildingsLost;
        public int BuildingsKilled;
        public int CrystalsMined;
        public int CrystalsSpent;
        public bool Surrendered;
        public bool Defeated;
    }

    public struct SpaceRtsPlayerState {
        public SpaceRtsFaction Faction;
        public int Crystals;
        public int SupplyUsed;
        public int SupplyCap;
        public int WeaponsLevel;
        public int ArmourLevel;
        public bool ResearchingWeapons;
        public bool ResearchingArmour;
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
        public int CrystalsSpent;
    }

    /// <summary>
    /// Active is false by default, so a freshly allocated array of projectiles starts with every
    /// entry inactive.
    /// </summary>
    public struct SpaceRtsProjectile {
        public bool Active;
        public byte Owner;
        public SpaceRtsEffectKind Effect;
        public int SourceId;
        public int TargetId;
        public int X;
        public int Y;
        public int TargetX;
        public int TargetY;
        public int Speed;
        public int Damage;
        public int SplashRadius;
        public int SplashPercent;
        public short TicksLeft;
    }
}
