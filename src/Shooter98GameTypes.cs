using System;

namespace InternetCafeIdle
{
    /// <summary>One entry in a game's loadout. <c>Weapon</c> is the sim's weapon index;
    /// <c>FireSound</c> is the sound token played when firing, if any.</summary>
    public sealed class Shooter98GameWeaponSlot
    {
        /// <summary>
        /// Index into the sim's weapon table. It is not the slot's position in the Loadout.
        /// </summary>
        public int    Weapon;
        public string Id;
        public bool   StartOwned;
        public int    StartAmmo;
        public string FireSound;
        public string PickupKey;
    }

    /// <summary>One enemy type. <c>Kind</c> is the actor kind id the spawn uses.</summary>
    public sealed class Shooter98GameEnemyKind
    {
        public int                 Kind;
        public string              Id;
        public Shooter98GameSpawnFn Spawn;
        public bool                FinalTarget;
        public string              FireSound;
        public string              PainSound;
        public string              DeathSound;
        public string              WakeSound;
    }

    /// <summary>One placed thing: a player start or an enemy.</summary>
    public sealed class Shooter98GameSpawn
    {
        public string Enemy;        // null for a non-enemy thing
        public float  X, Z;
        public float  YawDeg;
        public bool   Ambush;
        /// <summary>
        /// Skill bit mask. The default 7 sets the low three bits.
        /// </summary>
        public int    Skills = 7;
    }

    /// <summary>One placed pickup.</summary>
    public sealed class Shooter98GamePickupSpawn
    {
        public Shooter98PickupKind Kind;
        public int   Amount;
        public int   Arg;
        public float X, Z;
        public int   Skills = 7;
    }

    /// <summary>
    /// The build step for one level: geometry plus what stands on it — spawns, pickups,
    /// the ordered task chain and the usable things.
    /// </summary>
    public sealed class Shooter98GameLevel
    {
        public string Id;
        public Func<Shooter98Level> BuildGrid;
        /// <summary>
        /// The default empty arrays let a level that places nothing be walked without null checks.
        /// Shooter98GameObjectives.Reset still accepts a null Objectives.
        /// </summary>
        public Shooter98GameSpawn[]     Spawns = new Shooter98GameSpawn[0];
        public Shooter98GamePickupSpawn[] Pickups = new Shooter98GamePickupSpawn[0];
        public Shooter98GameObjective[] Objectives = new Shooter98GameObjective[0];
        public Shooter98GameThing[] Things = new Shooter98GameThing[0];
        public float StartX, StartZ, StartYawDeg;
        public Action<Shooter98GameWorld> Populate;
    }

    // Shooter98Types.cs declares this enum too; that copy is built, this one is left out.
#if SHOOTER98_GAME_ENUM_COPIES
    /// <summary>One ordered bullet in a level's task chain.</summary>
    public enum Shooter98GameObjectiveKind
    {
        KeyHeld, SwitchUsed, MoverOpen, GoalFlag, TargetDead, Area, Exited,
    }
#endif

    /// <summary>
    /// A task-list entry. <c>TextKey</c> is the string key of its text. Which field a kind
    /// reads is its own business; the rest go unused.
    /// </summary>
    public sealed class Shooter98GameObjective
    {
        public string TextKey;
        public int    CellX, CellZ;
        public Shooter98GameObjectiveKind Kind;
        public int X0, Z0, X1, Z1;      // Area
        public int Arg;                 // KeyHeld mask, switch/mover index, flag bit, target kind
    }

    // Shooter98Types.cs declares this enum too; that copy (Switch, Mover), the one the levels
    // use, is built and this one is left out.
#if SHOOTER98_GAME_ENUM_COPIES
    /// <summary>
    /// One activatable object the player faces or stands on — the level's Thing list. A lamp
    /// or a terminal is an entry in <see cref="Shooter98GameLevel.Things"/>, not code here.
    /// </summary>
    public enum Shooter98GameThingKind
    {
        Door, Lift, Switch, UseLine,
        Exit,           // stand on it to leave; locked while keys are missing
        KeyRequired,    // a door or switch needing an uncollected key
    }
#endif

    public sealed class Shooter98GameThing
    {
        public Shooter98GameThingKind Kind;
        public int    Index;                // door/lift/switch index
        public string UseKey;               // "Use"
        public string LockedKey;            // requires a key this player lacks
        public string DoneKey;              // already used
        public string StandKey;             // stand-use
    }

    /// <summary>
    /// One skill level. A definition's <c>Difficulties</c> order is the 0-based choice index;
    /// <c>Skill</c> is the code it stores.
    /// </summary>
    public sealed class Shooter98GameDifficulty
    {
        public string NameKey;
        public string DescriptionKey;
        public int    Skill;
        public int    SkillBit;     // for thing filtering
        /// <summary>
        /// Permille values scale against 1000. 1000 leaves the amount unchanged and 500 would halve
        /// it.
        /// </summary>
        public int    PlayerHealth = 100;
        public int    PickupPermille = 1000;
        public int    StartAmmoPermille = 1000;
    }

    /// <summary>How play time converts to prize time.</summary>
    public sealed class Shooter98GamePrizeTable
    {
        /// <summary>
        /// PaidSeconds caps at MaxPaidMinutes * 60. With the default 20, at most 1200 seconds pay.
        /// </summary>
        public int MaxPaidMinutes = 20;     // cap on paid play time
        /// <summary>
        /// Applies only to runs that are not completed. A completed run pays at any length above
        /// zero.
        /// </summary>
        public int MinQuitSeconds = 180;    // below this, abandoning pays nothing
    }

    /// <summary>Camera feel: bob, landing dip, footsteps and the death drop.</summary>
    public sealed class Shooter98GameViewTable
    {
        public float BobHeight;     // metres
        public float LandDip;
        public float StepLength = 3f;   // metres travelled per footfall
        public int   StepVolume = 600;
        public float StepUpRate = 0.15f;
        public float LandRecover = 0.03f;
        public float DeathDrop = 0.08f;
        public float DeathEye = 0.25f;
    }

    /// <summary>
    /// The cabinet's drawing identity: the backdrop, a veil to make text legible over it,
    /// and the colour slots the UI and title draw.
    /// </summary>
    public sealed class Shooter98GameSkin
    {
        public byte Background;
        public byte Veil;
        public byte PanelFace;          // headers, counters
        public byte PanelLight, PanelDark;
        public byte Text, TextHot, TextDim;
        public byte Cursor;
        public byte Accent;
        public byte DeathVeil;
    }

    /// <summary>
    /// One actor's render state. Tick stamps are game-time tick counts; -1 means
    /// "not set". <c>Reset</c> is the between-runs cleanup.
    /// </summary>
    public sealed class Shooter98GameActorLook
    {
        public int FireTick = -1;
        public int PainTick = -1;
        public int AlertTick = -1;
        public int DeathTick = -1;
        /// <summary>
        /// Internal stamps, kept alongside the public ones. Reset clears both sets.
        /// </summary>
        internal int FireAt = -1, PainAt = -1, AlertAt = -1, DeathAt = -1;
        public bool Moving;
        internal int   PrevState;
        internal float PrevX, PrevZ;

        /// <summary>
        /// Returns every stamp to -1 and clears motion and previous pose, so nothing from the
        /// previous run survives into the next.
        /// </summary>
        internal void Reset()
        {
            FireTick = PainTick = AlertTick = DeathTick = -1;
            FireAt = PainAt = AlertAt = DeathAt = -1;
            Moving = false;
            PrevState = 0;
            PrevX = PrevZ = 0f;
        }
    }

    public sealed class Shooter98GameWorld
    {
        public Shooter98Sim Sim;
        public Shooter98Level Level;
        public Shooter98Actor Player;
        public Shooter98GameLevel LevelDef;
        public Shooter98GameDifficulty Difficulty;
        public int LevelIndex;
        public int SpawnedEnemies;
        public int Kills;
    }

    /// <summary>One rendered frame: the renderer, the presentation view of the sim, and the
    /// world. Presentation stamps ride here, not on the Sim.</summary>
    public sealed class Shooter98GameFrame
    {
        public Shooter98Renderer Renderer;
        public Shooter98Camera   Camera;
        public Shooter98GameWorld World;
        public int PoseTick;
        public Shooter98GameActorLook[] Looks;
        public int WeaponSlot = -1;     // slot currently up
        public int PrevWeaponSlot = -1; // slot being put away, -1 when not mid-switch
        public int FireTick = -1;       // last game-time tick the weapon fired at
        public int SwitchTick = -1;     // game-time tick the switch began, -1 when settled
        public int BobTick = -1;
    }

    /// <summary>
    /// The per-game extension point: one port's identity, assets, loadout, enemies, levels,
    /// difficulty table, and UI cut, behind a single boundary.
    /// </summary>
    public abstract class Shooter98GameDefinition
    {
        // Required — no default, so a new port that forgets one fails to compile.
        public abstract string Id { get; }
        /// <summary>
        /// Required members are abstract, so every port must supply each one.
        /// </summary>
        public abstract string PrizeKey { get; }
        public abstract string StringsPrefix { get; }
        public abstract void Load(int width);
        public abstract Shooter98Palette Palette { get; }
        public abstract Shooter98GameSkin Skin { get; }
        public abstract void DrawTitle(Shooter98Raster raster, int tick);
        public abstract void DrawWorld(Shooter98GameFrame frame);
        /// <summary>Head-up display. Pure draw.</summary>
        public abstract void DrawHud(Shooter98Raster raster, in Shooter98GameHudState state);
        /// <summary>Where the HUD parts go this frame.</summary>
        public abstract Shooter98GameHudLayout HudLayout { get; }
        public abstract Shooter98GameWeaponSlot[] Loadout { get; }
        public abstract Shooter98GameEnemyKind[] Enemies { get; }
        public abstract Shooter98GameLevel[] Levels { get; }
        public abstract Shooter98GameDifficulty[] Difficulties { get; }
        /// <summary>Sound tokens for this port's slots/enemies/UI — null where the port
        /// ships no such audio.</summary>
        public abstract Shooter98GameSoundTable Sounds { get; }
        /// <summary>Seed the sim's weapon behaviour and config for the chosen skill.</summary>
        public abstract void SetupSim(Shooter98Sim sim, Shooter98GameDifficulty difficulty);
        /// <summary>Place the player on the level's start, with this port's loadout.</summary>
        public abstract Shooter98Actor SpawnPlayer(Shooter98Sim sim, Shooter98GameLevel level,
                                                   Shooter98GameDifficulty difficulty);

        // Optional, with the common default.

        /// <summary>The narrowest view width this port's UI supports.</summary>
        public virtual int MinWidth { get { return 320; } }
        /// <summary>
        /// The default leaves the renderer as configured.
        /// </summary>
        public virtual void ConfigureRenderer(Shooter98Renderer renderer) { }

        /// <summary>Where the title's live art sits.</summary>
        public virtual Shooter98GameTitleLayout TitleLayout(int width)
        {
            // The default is an all-zero layout.
            return default(Shooter98GameTitleLayout);
        }
        /// <summary>The picker's backdrop, behind the live title art. The default paints the
        /// port's own title and veils it.</summary>
        public virtual void DrawBackdrop(Shooter98Raster raster, int tick)
        {
            // Draws the title first, then stipples the veil over the top 240 rows at full raster
            // width, whatever the raster's height.
            DrawTitle(raster, tick);
            raster.FillRectStipple(0, 0, raster.Width, 240,
                Skin.Veil);
        }
        /// <summary>
        /// An index into Difficulties. The default 1 picks the second entry, so it assumes the port
        /// ships at least two.
        /// </summary>
        public virtual int DefaultDifficulty { get { return 1; } }
        public virtual Shooter98SimConfig SimConfig() { return new Shooter98SimConfig(); }

        /// <summary>
        /// By default a level counts as complete only once the mission state is Exited. Objectives
        /// are not consulted.
        /// </summary>
        public virtual bool IsLevelComplete(Shooter98Sim sim)
        {
            return sim.Mission == Shooter98MissionState.Exited;
        }

        /// <summary>The line an event reports. Null gives the default.</summary>
        public virtual string MessageKey(in Shooter98SimEvent e)
        {
            // The default returns null for every event, so every event gets the default line.
            return null;
        }

        // Pickup messages, by kind. A port that speaks otherwise overrides here.
        public virtual string KeyPickupKey    { get { return "shooter98.msg.key"; } }
        public virtual string LockedKey       { get { return "shooter98.msg.locked"; } }
        public virtual string ExitLockedKey   { get { return "shooter98.msg.exit_locked"; } }
        public virtual string HealthPickupKey { get { return "shooter98.msg.health"; } }
        public virtual string ArmourPickupKey { get { return "shooter98.msg.armour"; } }
        public virtual string AmmoPickupKey   { get { return "shooter98.msg.ammo"; } }
        public virtual string WeaponPickupKey { get { return "shooter98.msg.weapon"; } }

        /// <summary>
        /// False by default: the port supplies no shell text of its own.
        /// </summary>
        public virtual bool HasShellText { get { return false; } }

        // Weapon switching: localised weapon name when a switch completes, and the port's
        // own cut period. The default switch is instant, with no name.
        public virtual string  SwitchKey        { get { return null; } }
        /// <summary>A switch's first cut, in game ticks. Zero for an instant switch.</summary>
        public virtual int     SwitchCutPoseTicks { get { return 0; } }

        // Controls strip: each piece absent when its key is null.
        public virtual string ControlsHudKey    { get { return null; } }
        /// <summary>
        /// Unlike ControlsHudKey, the use hint has a default key, so it shows unless a port
        /// overrides it with null.
        /// </summary>
        public virtual string ControlsUseKey    { get { return "shooter98.controls.use"; } }

        public virtual string TargetSightKey { get { return null; } }
        public virtual string TargetDeathKey { get { return null; } }
        public virtual string TargetGlanceKey { get { return null; } }
        /// <summary>
        /// The default reports every target as shielded.
        /// </summary>
        public virtual bool TargetShielded(Shooter98Actor target) { return true; }

        /// <summary>Find one enemy kind by id; null when a game does not ship it.</summary>
        public Shooter98GameEnemyKind FindEnemy(string id)
        {
            Shooter98GameEnemyKind[] k = Enemies;
            for (int a = 0; k != null && a < k.Length; a++)
                if (k[a] != null && k[a].Id == id) return k[a];
            return null;
        }
        /// <summary>
        /// Each initialiser runs once per definition instance. Every caller then shares that one
        /// table, so a change to it carries into later runs.
        /// </summary>
        public virtual Shooter98GamePrizeTable Prize { get; } = new Shooter98GamePrizeTable();
        public virtual Shooter98GameViewTable View { get; } = new Shooter98GameViewTable();
    }

    /// <summary>The input for one tick.</summary>
    public struct Shooter98GameInput
    {
        public short Forward;
        public short Strafe;    // right positive
        public short Turn;
        public float MouseYaw;  // fractional yaw added on top of Turn
        public bool  Fire;
        public bool  Use;
        public bool  Run;
        public sbyte Slot;      // weapon slot to select, -1 for none
        public bool Up, Down, Left, Right, Confirm, Back, Yes, No, AnyKey;
        public int PointerX, PointerY; public bool PointerClick;   // shell pointer
        /// <summary>
        /// Use this rather than default(Shooter98GameInput). The default struct has Slot 0, which
        /// would select slot 0, and pointer 0,0, which is a real position. -1 marks both as absent.
        /// </summary>
        public static Shooter98GameInput None { get { return new Shooter98GameInput { Slot = -1, PointerX = -1, PointerY = -1 }; } }
    }
}
