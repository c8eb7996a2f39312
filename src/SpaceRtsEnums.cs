/*
 * Names the kinds, states, commands, events and outcomes used across the space RTS, plus two
 * structs built from them. No member sets an explicit value, so each enum counts up from zero in
 * declaration order, and inserting or reordering members shifts every later value. Several enums
 * open with None, so a zeroed field reads as nothing set.
 */
using System;

namespace InternetCafeIdle {
    public enum SpaceRtsFaction {
        Thalassin,
        Veiled
    }

    public enum SpaceRtsAiDifficulty {
        Easy,
        Normal,
        Hard
    }

    /// <summary>What one entity is doing.</summary>
    public enum SpaceRtsEntityState : byte {
        Idle,
        Moving,
        Attacking,
        Working,

        /// <summary>A structure still rising.</summary>
        Constructing,
        Producing
    }

    /// <summary>Everything the commander can be ordered to do.</summary>
    public enum SpaceRtsCommand : byte {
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
        Place
    }

    /// <summary>What one column of the slot grid may hold.</summary>
    public struct SpaceRtsCommandSlot {
        public SpaceRtsCommand Command;

        /// <summary>For <see cref="SpaceRtsCommand.Train"/>, the unit it trains.</summary>
        public SpaceRtsUnitKind Unit;

        /// <summary>For the builds, the structure raised.</summary>
        public SpaceRtsBuildingKind Building;

        /// <summary>The letter keyed for this slot.</summary>
        public char Hotkey;

        public bool Disabled;

        public bool Pressed;
    }

    public enum SpaceRtsCommanderMode : byte {
        Normal,
        BuildMenu,
        Place,
        TargetMove,
        TargetAttack,
        TargetGather,
        TargetRepair,
        TargetRally,
    }

    /// <summary>Why one column failed its test.</summary>
    public enum SpaceRtsSlotBlock : byte {
        None,
        NeedsBuilding,
        Crystals,
        Done,
        UnderWay,
        NoCargo,
        NothingQueued
    }

    public enum SpaceRtsHint : byte {
        None,
        IdleWorkers,
        CrystalsForDeck,
        BerthsFull,
        FoesInSight
    }

    public enum SpaceRtsMarkerKind : byte {
        None,
        Move,
        Attack,
        Gather,
        Rally
    }

    internal enum SpaceRtsMenuStep {
        None,
        Moved,
        Activated,
        Changed,
        Refused
    }

    /// <summary>
    /// HQ is zero and the enum has no empty member, so a Building field that was never set reads as
    /// HQ rather than as nothing.
    /// </summary>
    public enum SpaceRtsBuildingKind {
        HQ,
        Supply,
        Barracks,
        Factory,
        TechLab,
        Turret
    }

    public enum SpaceRtsBuildingState {
        Complete,
        Construction,
        Damaged,
        Attack
    }

    /// <summary>
    /// Facing is an int here while SpaceRtsEntity.Facing is a byte, so a stored facing passes in by
    /// implicit widening.
    /// </summary>
    public delegate void SpaceRtsModelBuild(SpaceRtsMesh mesh, int facing, int frame);

    public enum SpaceRtsAnim : int {
        Idle,
        Move,
        Attack,
        Work,
        Death
    }

    public enum SpaceRtsMoveStatus : byte {
        Idle,
        Moving,
        Arrived,
        Unreachable
    }

    public enum SpaceRtsObjectType : byte {
        Unit,
        Building,
        Effect
    }

    public enum SpaceRtsOrder : byte {
        None,
        Move,
        AttackMove,
        Attack,
        Gather,
        ReturnCargo,
        Build,
        Repair
    }

    /// <summary>The typed disposition of one attempted order.</summary>
    public enum SpaceRtsCommandResult : byte {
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
        SupplyCapped,
        MissingRequirement,
        QueueFull,
        AlreadyResearched,
        InvalidSlot,
        NotComplete,
        NothingToDo,
        CommandQueueFull,
        NotImplemented
    }

    /// <summary>
    /// Unit products follow SpaceRtsUnitKind order but sit one higher, for example Worker is 1 here
    /// and 0 there, SiegeWalker 5 against 4. Product minus one gives the unit only for Worker
    /// through SiegeWalker; the two upgrades have no unit.
    /// </summary>
    public enum SpaceRtsProduct : byte {
        None,
        Worker,
        Trooper,
        Heavy,
        Skimmer,
        SiegeWalker,
        UpgradeWeapons,
        UpgradeArmour
    }

    public enum SpaceRtsSimCommandKind : byte {
        None,
        Move,
        Attack,
        AttackMove,
        Stop,
        Gather,
        Build,
        Train,
        Cancel,
        Rally,
        Repair,
        Surrender
    }

    public enum SpaceRtsSimEventKind : byte {
        None,
        UnitSpawned,
        UnitTrained,
        UnitDied,
        BuildingPlaced,
        BuildingCompleted,
        BuildingDestroyed,
        ShotFired,
        Impact,
        UnderAttack,
        UpgradeCompleted,
        CrystalsDepleted,
        CommandFailed,
        MatchOver
    }

    /// <summary>
    /// Count is last and equals 37, the number of cues before it, so it can size a table indexed by
    /// cue; new cues must go before Count to keep that true.
    /// </summary>
    public enum SpaceRtsSoundCue : byte {
        FireLightThalassin,
        FireSkimmerThalassin,
        FireHeavyThalassin,
        FireSiegeThalassin,
        FireTurretThalassin,
        FireLightVeiled,
        FireSkimmerVeiled,
        FireHeavyVeiled,
        FireSiegeVeiled,
        FireTurretVeiled,
        Hit,
        ExplosionSmall,
        ExplosionLarge,
        BuildingDestroyed,
        DeathInfantryThalassin,
        DeathInfantryVeiled,
        ConstructionPlaced,
        ConstructionCompleteThalassin,
        ConstructionCompleteVeiled,
        UnitReadyThalassin,
        UnitReadyVeiled,
        AckThalassin,
        AckVeiled,
        SelectThalassin,
        SelectVeiled,
        ErrorDenied,
        ErrorCrystals,
        ErrorSupply,
        UnderAttack,
        UpgradeComplete,
        CrystalsDepleted,
        MenuMove,
        MenuSelect,
        MenuBack,
        StingerVictory,
        StingerDefeat,
        StingerDraw,
        Count
    }

    public enum SpaceRtsSoundCategory : byte {
        Weapons,
        Impacts,
        Explosions,
        Economy,
        Alerts,
        Ui,
        Stingers
    }

    /// <summary>
    /// Every field is a value type, so a default event has Kind None, Tick 0 and every id and value
    /// zero, while Unit, Building and Effect read as Worker, HQ and ShotLight rather than as
    /// absent.
    /// </summary>
    public struct SpaceRtsSimEvent {
        public SpaceRtsSimEventKind Kind;

        /// <summary>The model tick the event happened.</summary>
        public int Tick;

        public int Player;
        public int EntityId;
        public int OtherId;

        public SpaceRtsUnitKind Unit;
        public SpaceRtsBuildingKind Building;
        public SpaceRtsEffectKind Effect;
        public int X;
        public int Y;
        public int Value;

        public int Value2;

        public int Value3;
    }

    public enum SpaceRtsEffectKind {
        ShotLight,
        ShotHeavy,
        ShotSiege,
        ShotTurret,
        HitSpark,
        ExplosionSmall,
        ExplosionLarge,
        Smoke
    }

    public enum SpaceRtsTerrain : byte {
        Void,
        Dust,
        Crystal,
        Rock,
        Metal,
        Highland
    }

    /// <summary>
    /// Worker is zero and there is no empty member, so a unit field never set reads as Worker.
    /// </summary>
    public enum SpaceRtsUnitKind : int {
        Worker,
        Trooper,
        Heavy,
        Skimmer,
        SiegeWalker
    }
}
