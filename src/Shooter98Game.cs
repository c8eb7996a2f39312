/*
 * Runs a shooter minigame as a screen state machine. The host calls Tick once per frame with an
 * input snapshot, and calls Render to draw the current Screen into Renderer.Raster; Text gathers
 * the words placed between Text.Begin and Text.End. Tick routes input by Screen, and every screen
 * change goes through Show, which resets ScreenTicks and the per-screen host-line caches. During
 * play, PlayTick steps the simulation, ReadEvents turns its events into sounds, view effects and
 * message lines, and ClarityTick feeds objectives and hints into a single message slot timed by
 * RunPlayTicks. BuildWorld makes a fresh world for each level or retry from the definition, the
 * difficulty and a derived seed, and EndRun reports a finished or quit run through the option
 * callbacks.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// The shooter minigame: its own screens, menus, in-play messages and the play loop,
    /// drawn on its own render target.
    /// </summary>
    public sealed class Shooter98Game
    {
        /// <summary>
        /// Line budget of the cheat card. RenderCheats sizes its panel as HeaderH + 6 * 12 + 22,
        /// which is 118 pixels.
        /// </summary>
        private const int CheatsCardLines = 6;

        // ---- in-play messages and objectives -------------------------------

        public const int ObjectiveTicks = 175;
        /// <summary>
        /// Consecutive play ticks that StandCheck waits on an unused mover before it posts its
        /// hint. These message timings, like ObjectiveTicks above, count RunPlayTicks, which only
        /// advances in PlayTick, so lines freeze while the game is paused.
        /// </summary>
        public const int StandTicks = 35;
        /// <summary>
        /// Minimum gap in RunPlayTicks between two glance lines from TargetLines.
        /// </summary>
        public const int GlanceTicks = 140;
        /// <summary>
        /// SightCheck scans actors only when RunPlayTicks is a multiple of this, so the scan runs
        /// on one play tick in seven.
        /// </summary>
        public const int SightEveryTicks = 7;
        /// <summary>
        /// Distance limit for the sight line. SightCheck compares it squared, so the cut-off is a
        /// squared distance of 1024.
        /// </summary>
        public const float SightRange = 32f;
        /// <summary>
        /// Capacity of the held-line queue. Once all six entries are used, Post drops the oldest to
        /// make room.
        /// </summary>
        private const int QueueSize = 6;
        /// <summary>
        /// A minor line younger than this many play ticks keeps a waiting objective line back; an
        /// older one may be replaced by it.
        /// </summary>
        public const int OtherMinTicks = 52;
        /// <summary>
        /// The text key of every objective line. The objective's own key travels as the line's
        /// argument, which ObjectiveKeyShown reads back.
        /// </summary>
        private const string KeyObjectiveLine = "shooter98.objective.line";
        /// <summary>
        /// Kinds of the single message slot, in rising priority. Minor lines give way to anything.
        /// Brief lines are refused while held lines wait or show. Held lines come from the queue
        /// and keep queued, brief, minor and objective lines out until they expire. Objective lines
        /// fill the slot when nothing else needs it.
        /// </summary>
        private const byte LineMinor = 0;
        private const byte LineBrief = 1;
        private const byte LineHeld = 2;
        private const byte LineObjective = 3;

        // ---- layout ---------------------------------------------------------

        public const int RowHeight = 14;
        /// <summary>
        /// Widest a menu panel may be; MenuPanel uses the raster width minus 16 when that is
        /// smaller.
        /// </summary>
        public const int MenuPanelW = 184;
        /// <summary>
        /// Widest a card or prompt panel may be, with the same width-minus-16 limit on narrow
        /// rasters.
        /// </summary>
        public const int CardPanelW = 300;
        /// <summary>
        /// Height of a panel's title band. It is also subtracted from the panel width to give the
        /// wrap width of the panel's body text.
        /// </summary>
        private const int HeaderH = 24;
        public const int BriefingLines = 4;

        /// <summary>
        /// The blinking prompt on the title, on cards and on the first-time controls screen.
        /// </summary>
        private const string KeyPressEnter = "shooter98.common.press_enter";
        // the answering keys under the quit prompt
        private const string QuitKeysHint = "Y / N";
        /// <summary>
        /// Rows of the title column, from top to bottom. ColumnTagY is also the row of the menu
        /// help text and the boot skip hint, and ColumnTaglineY also spaces the rule in the cheat
        /// card.
        /// </summary>
        public const int
            // the title column: tagline, prompt, copyright, engine, version, then the tag
            ColumnTaglineY = 30,
            ColumnPromptY = 80,
            ColumnCopyrightY = 148,
            ColumnEngineY = 182,
            ColumnVersionY = 216,
            ColumnTagY = 226;
        /// <summary>
        /// Wrap limit, in lines, for the definition's controls hint under the key list.
        /// </summary>
        public const int ControlsHudLines = 4;
        public const int PauseTop = 6;
        /// <summary>
        /// Level-end tally pacing, traced in LevelEndTally. Nothing counts for the first 9 screen
        /// ticks, each kill then takes 2 ticks, and after that each tick adds 4 seconds of level
        /// time. TallySoundTicks spaces the ticking sound while the tally climbs.
        /// </summary>
        public const int TallyDelayTicks = 9;
        public const int TallyKillTicks = 2;
        public const int TallySecondsPerTick = 4;
        public const int TallySoundTicks = 4;
        /// <summary>
        /// Fallback gap in pixels between the use prompt and the horizon, used when the HUD layout
        /// gives no gap above zero.
        /// </summary>
        public const int UsePromptAbove = 18;

        // ---- timing ---------------------------------------------------------

        public const int TickRate = 35;
        /// <summary>
        /// Pose ticks per TickRate ticks. Game and sim ticks turn into pose ticks as t * 15 / 35,
        /// so 70 ticks become 30 pose ticks.
        /// </summary>
        public const int PoseRate = 15;
        /// <summary>
        /// If no input comes first, the boot screen goes to the title by itself after this many
        /// screen ticks.
        /// </summary>
        public const int BootTicks = 70;
        /// <summary>
        /// Screen ticks before confirm or back takes effect on the briefing, first-time controls,
        /// death, level-end, run-over and shareware screens. Card shows its blinking prompt from
        /// tick 18 as well.
        /// </summary>
        public const int BriefingMinTicks = 18;
        /// <summary>
        /// Play ticks between the player's death and the death menu; the world keeps stepping in
        /// between.
        /// </summary>
        public const int DeathDelayTicks = 42;
        /// <summary>
        /// Default lifetime of a message. Every queued line gets exactly this many play ticks.
        /// </summary>
        public const int MessageTicks = 105;
        /// <summary>
        /// Once this many pose ticks have passed, PoseSince gives -1, so older animations count as
        /// not running.
        /// </summary>
        public const int LongAgo = 64;
        /// <summary>
        /// Ticks a host prize line stays cached before its callback is asked again.
        /// </summary>
        public const int HostLineTicks = 35;
        /// <summary>
        /// After this many ticks without player activity, further play ticks stop adding to
        /// RunActiveTicks until the player acts again.
        /// </summary>
        public const int IdleLimitTicks = 525;
        /// <summary>
        /// Turn from the last active yaw, in radians, that PlayTick counts as activity; smaller
        /// drifts do not count.
        /// </summary>
        public const float ActiveYawRadians = 0.05235988f;

        // ---- menu rows ------------------------------------------------------

        public const int RowNewGame = 0;
        /// <summary>
        /// Main menu rows follow the order of MainRows: new game, difficulty, controls, quit.
        /// </summary>
        public const int RowDifficulty = 1;
        public const int RowControls = 2;
        public const int RowQuit = 3;
        /// <summary>
        /// RowPauseQuit and RowPauseCheats share index 2. When the cheat row is listed it takes
        /// index 2 and quit moves to 3, as PauseQuitRow reports. Activate treats any pause row it
        /// does not match as quit.
        /// </summary>
        public const int RowResume = 0;
        public const int RowPauseControls = 1;
        public const int RowPauseQuit = 2;
        public const int RowPauseCheats = 2;
        /// <summary>
        /// Death menu rows, matching deathRows: retry, then quit.
        /// </summary>
        public const int RowRetry = 0;
        public const int RowDeathQuit = 1;

        /// <summary>
        /// PauseRows with the cheats entry inserted at index 2; used when cheatsListed is set.
        /// </summary>
        private static readonly string[] PauseRowsWithCheats = new string[] { "shooter98.pause.resume", "shooter98.menu.controls", "licences.cheats.menu", "shooter98.pause.quit" };
        /// <summary>
        /// Pack ids whose controls screen has been shown. The set is static, so every instance in
        /// the process shares it and it survives closing a game.
        /// </summary>
        private static readonly HashSet<string> controlsSeen = new HashSet<string>(StringComparer.Ordinal);
        private static readonly string[] MainRows = new string[] { "shooter98.menu.new_game", "shooter98.menu.difficulty", "shooter98.menu.controls", "shooter98.menu.quit" };
        private static readonly string[] PauseRows = new string[] { "shooter98.pause.resume", "shooter98.menu.controls", "shooter98.pause.quit" };
        /// <summary>
        /// Only RowCount reads this table. The labels drawn on the death menu come from the
        /// instance field deathRows, which has the same two rows.
        /// </summary>
        private static readonly string[] DeathRows = new string[] { "shooter98.death.retry", "shooter98.pause.quit" };
        /// <summary>
        /// Key lines of the controls card. When drawn, the entry at index 4 is swapped for the
        /// definition's ControlsUseKey.
        /// </summary>
        private static readonly string[] ControlLines = new string[] { "shooter98.controls.move", "shooter98.controls.strafe", "shooter98.controls.turn", "shooter98.controls.fire", "shooter98.controls.use", "shooter98.controls.run", "shooter98.controls.weapons", "shooter98.controls.pause" };

        public readonly Shooter98GameDefinition Def;
        public readonly Shooter98GameOptions Options;
        public readonly Shooter98Renderer Renderer;
        public readonly LicenceCheatSession Cheats;
        /// <summary>
        /// Objectives, Camera, Text and Sounds are created with the game and kept for its whole
        /// life, while worlds come and go around them.
        /// </summary>
        public readonly Shooter98GameObjectives Objectives = new Shooter98GameObjectives();
        public readonly Shooter98Camera Camera = new Shooter98Camera();
        public readonly Shooter98GameTextLayer Text = new Shooter98GameTextLayer();
        public readonly Shooter98GameSoundBoard Sounds = new Shooter98GameSoundBoard();
        /// <summary>
        /// A single frame description, reused by every RenderWorld call and filled in again each
        /// time.
        /// </summary>
        private readonly Shooter98GameFrame frame = new Shooter98GameFrame();

        // message queue and hint state
        private int queueCount;
        /// <summary>
        /// True while an objective line is owed. PumpMessages shows it once the slot is free
        /// enough, and ShowMessage sets it again when another line cuts an objective short.
        /// </summary>
        private bool objectiveWaits;
        /// <summary>
        /// Kind of the line last put in the slot, one of the Line constants. It stays set after the
        /// line expires.
        /// </summary>
        private byte messageKind;
        /// <summary>
        /// RunPlayTicks when the current line was shown; PumpMessages uses it to age minor lines.
        /// </summary>
        private int messageShownAt;
        /// <summary>
        /// Ticks in a row spent on the same mover, counted by StandCheck.
        /// </summary>
        private int standCount;
        /// <summary>
        /// Set once the sight line has been posted, or once a final target has died, so the line
        /// comes at most once per world.
        /// </summary>
        private bool sightSaid;
        private string targetSightKey;
        private string targetDeathKey;
        private string targetGlanceKey;
        /// <summary>
        /// Parallel arrays of the held-line queue. Entry 0 is the oldest, and queueCount says how
        /// many entries are live.
        /// </summary>
        private readonly string[] queueKey = new string[QueueSize];
        private readonly Shooter98GameTextArg[] queueArg = new Shooter98GameTextArg[QueueSize];
        private readonly int[] queueTicks = new int[QueueSize];
        /// <summary>
        /// Line count passed to the HUD and to text wrapping; objective lines use 2 and all others
        /// use 1.
        /// </summary>
        private int messageLines = 1;
        /// <summary>
        /// Per-mover flags indexed by sim mover index. A mover is "said" once its done line was
        /// posted and "moved" once it ever started. ResetClarity grows these arrays but never
        /// shrinks them.
        /// </summary>
        private bool[] moverSaid = new bool[0];
        private bool[] moverMoved = new bool[0];
        /// <summary>
        /// Index into LevelDef.Things of the mover the player stands on, or -1.
        /// </summary>
        private int standThing = -1;
        /// <summary>
        /// RunPlayTicks of the last glance line; int.MinValue means none yet in this world.
        /// </summary>
        private int lastGlanceAt = int.MinValue;
        /// <summary>
        /// Sim actor index the last glance line was about; ClarityTick watches it to cut the line
        /// short.
        /// </summary>
        private int glanceActor = -1;
        /// <summary>
        /// Pickup line keys per loadout slot. Null entries fall back to the generic weapon pickup
        /// key.
        /// </summary>
        private string[] weaponPickupKeys = new string[0];

        // game state
        private int levelSeconds;
        /// <summary>
        /// Screen the controls card returns to. Briefing marks the first-time controls opened by
        /// NewGame, where backing out cancels the run.
        /// </summary>
        private Shooter98GameScreen controlsReturn;
        /// <summary>
        /// Host line from AwardPrize for the last reported run; FinalPrizeLine falls back to it.
        /// </summary>
        private string awardLine;
        /// <summary>
        /// Play ticks since the last activity; Show resets it when play starts.
        /// </summary>
        private int idleTicks;
        /// <summary>
        /// Yaw at the last activity. Turning counts as activity only when the yaw moves away from
        /// it by more than ActiveYawRadians.
        /// </summary>
        private float activeYaw;
        /// <summary>
        /// Fire and use state from the previous play tick, used to find press edges for the
        /// activity test.
        /// </summary>
        private bool lastFireHeld;
        private bool lastUseHeld;
        /// <summary>
        /// Consecutive play ticks the player has been moving; turned into the weapon bob's pose
        /// tick.
        /// </summary>
        private int bobTicks;
        private bool moving;
        /// <summary>
        /// Player position after the previous play tick, used to measure the distance moved.
        /// </summary>
        private float lastX;
        private float lastZ;
        /// <summary>
        /// Smoothed foot height of the camera, which StepView eases toward the player's Y on
        /// stairs.
        /// </summary>
        private float viewFootY;
        /// <summary>
        /// Distance walked since the player last stopped or left the ground; drives footsteps and
        /// the bob phase.
        /// </summary>
        private float viewWalked;
        private float viewBob;
        /// <summary>
        /// viewDip is the landing dip and decays each play tick; viewDrop is the death sink.
        /// ViewEyeY subtracts both from the eye height.
        /// </summary>
        private float viewDip;
        private float viewDrop;
        private string messageKey;
        private Shooter98GameTextArg messageArg;
        /// <summary>
        /// True when the pointer moved since the last tick. Hover only changes the menu row then,
        /// so a resting pointer does not override the keys.
        /// </summary>
        private bool pointerMoved;
        /// <summary>
        /// Host lines cached by PreRunLineCached and FinalLineCached.
        /// </summary>
        private string preRunLine;
        private string finalLine;
        /// <summary>
        /// Message keys copied from the definition in the constructor; a null key means no line for
        /// that event.
        /// </summary>
        private string keyPickupKey;
        private string lockedKey;
        private string exitLockedKey;
        private string healthPickupKey;
        private string armourPickupKey;
        private string ammoPickupKey;
        private string weaponPickupKey;
        private string switchKey;
        /// <summary>
        /// Set when play starts so that a fire button still held from the menu does not shoot.
        /// Cleared on the first play tick with fire up.
        /// </summary>
        private bool fireLatched;
        /// <summary>
        /// The quit prompt is open. Tick sends all input to it, and Render draws it on the title
        /// and menu screens.
        /// </summary>
        private bool quitAsk;
        /// <summary>
        /// Whether the pause menu lists the cheat row; fixed each time Show opens Pause.
        /// </summary>
        private bool cheatsListed;

        /// <summary>
        /// Per-actor animation timestamps indexed by sim actor index, sized to the actor array in
        /// BuildWorld.
        /// </summary>
        private Shooter98GameActorLook[] looks = new Shooter98GameActorLook[0];
        /// <summary>
        /// Marks sim actors spawned from the level's spawn list. Only their deaths add to
        /// World.Kills, and each one counts once in SpawnedEnemies.
        /// </summary>
        private bool[] counted = new bool[0];
        /// <summary>
        /// Maps an actor's Kind to the index of the first enemy definition with that kind, or -1.
        /// </summary>
        private int[] kindRow = new int[0];
        /// <summary>
        /// Each enemy definition row's FinalTarget flag. Flagged enemies play pain on each damage
        /// event and drive the sight, glance and death lines.
        /// </summary>
        private bool[] painEveryHit = new bool[0];
        /// <summary>
        /// Event times, -1 for none. pickupAt, fireAt, switchAt and hurtAt hold sim ticks, while
        /// deathAt and messageUntil hold RunPlayTicks.
        /// </summary>
        private int pickupAt = -1;
        private int deathAt = -1;
        private int fireAt = -1;
        private int switchAt = -1;
        private int hurtAt = -1;
        /// <summary>
        /// Loadout slot shown in the weapon view, and the one before the last switch; -1 when there
        /// is none.
        /// </summary>
        private int shownSlot = -1;
        private int prevSlot = -1;
        /// <summary>
        /// RunPlayTicks at which the current line expires; a line shows while this is above
        /// RunPlayTicks.
        /// </summary>
        private int messageUntil = -1;
        /// <summary>
        /// Sim tick of the last hurt sound. Starting at -1000 lets the first hit in a new world
        /// always play it.
        /// </summary>
        private int lastHurtSoundTick = -1000;
        /// <summary>
        /// Pointer position from the last tick; -1 when none was given.
        /// </summary>
        private int lastPointerX = -1;
        private int lastPointerY = -1;
        /// <summary>
        /// When the cached host lines were last asked. int.MinValue forces a fresh ask, and Show
        /// sets it on every screen change.
        /// </summary>
        private int preRunAskedAt = int.MinValue;
        private int finalAskedAt = int.MinValue;

        // string keys
        private readonly string keyTagline;
        /// <summary>
        /// Text keys built once in the constructor from the definition's strings prefix.
        /// </summary>
        private readonly string keyBootLine;
        private readonly string keyPitch;
        private readonly string keyQuitAsk;
        private readonly string keyCopyright;
        private readonly string keyVersion;
        private readonly string keyEngine;
        private readonly string keyDeathTitle;
        private readonly string keyLevelEndTitle;
        private readonly string keyRunOverTitle;
        private readonly string keySharewareTitle;
        /// <summary>
        /// Death menu labels. The retry key follows the shell prefix; quit is always the shared
        /// key.
        /// </summary>
        private readonly string[] deathRows;
        /// <summary>
        /// Per-level and per-slot keys built in the constructor, indexed by level index and loadout
        /// slot.
        /// </summary>
        private string[] levelNameKeys = new string[0];
        private string[] levelBriefKeys = new string[0];
        private string[] weaponNameKeys = new string[0];

        /// <summary>
        /// Raised at most once, by Close, which detaches all handlers before invoking them.
        /// </summary>
        public event Action Closed;

        /// <summary>
        /// Changed only by Show.
        /// </summary>
        public Shooter98GameScreen Screen { get; private set; }
        public int Difficulty { get; private set; }
        public int MenuRow { get; private set; }
        public Shooter98GameWorld World { get; private set; }
        /// <summary>
        /// Ticks counts every Tick before the game closes and drives blinking and poses.
        /// ScreenTicks restarts at 0 on each Show.
        /// </summary>
        public int Ticks { get; private set; }
        public int ScreenTicks { get; private set; }
        public int LevelIndex { get; private set; }
        /// <summary>
        /// Retries of the current level. It is part of the world seed, so each retry seeds
        /// differently.
        /// </summary>
        public int Attempt { get; private set; }
        public bool RunActive { get; private set; }
        /// <summary>
        /// RunPlayTicks counts every play tick of the run. RunActiveTicks counts only the non-idle
        /// ones and becomes the reported play seconds.
        /// </summary>
        public int RunPlayTicks { get; private set; }
        public int RunActiveTicks { get; private set; }
        public int RunDeaths { get; private set; }
        public int RunsReported { get; private set; }
        /// <summary>
        /// The result built by the most recent EndRun.
        /// </summary>
        public Shooter98GameRunResult LastRun { get; private set; }

        /// <summary>
        /// Builds everything in a fixed order. The definition loads for the width before the
        /// renderer is made and configured and the sound board is built, and the key tables below
        /// all read the loaded definition. The game starts on the boot screen.
        /// </summary>
        public Shooter98Game(Shooter98GameDefinition definition, int width, Shooter98GameOptions options = null)
        {
            Def = definition ?? throw new ArgumentNullException(nameof(definition));
            // An odd width, or one below the definition's minimum, throws; 319 fails even when the
            // minimum is met.
            if (width < definition.MinWidth || (width & 1) != 0)
            {
                throw new ArgumentOutOfRangeException(nameof(width), "frame width must be even and >= " + definition.MinWidth.ToString());
            }
            Options = options ?? new Shooter98GameOptions();
            // The cheat codes are looked up by the strings prefix in upper case. With no entry,
            // Cheats stays null and every cheat path returns early.
            LicenceCheatCodes codes = LicenceCheatTable.Find(definition.StringsPrefix.ToUpperInvariant());
            Cheats = codes != null ? new LicenceCheatSession(codes, Options.CheatsUnlocked) : null;
            Def.Load(width);
            Renderer = new Shooter98Renderer(width);
            Def.ConfigureRenderer(Renderer);
            Sounds.Build(Def);

            string prefix = Def.StringsPrefix;
            keyTagline = prefix + ".title.tagline";
            keyBootLine = prefix + ".boot.line";
            keyPitch = prefix + ".shareware.pitch";
            keyCopyright = prefix + ".title.copyright";
            keyVersion = prefix + ".title.version";
            keyEngine = prefix + ".title.engine";
            // With shell text, the death, level-end, run-over and shareware keys use the pack's
            // own prefix; otherwise they use the shared shooter98 ones.
            string shell = Def.HasShellText ? prefix + ".shell." : "shooter98.";
            keyDeathTitle = shell + "death.title";
            keyLevelEndTitle = shell + "level_end.title";
            keyRunOverTitle = shell + "run_over.title";
            keySharewareTitle = shell + "shareware.title";
            deathRows = new string[] { shell + "death.retry", "shooter98.pause.quit" };
            keyQuitAsk = prefix + ".quit.prompt";

            Shooter98GameLevel[] levels = Def.Levels;
            levelNameKeys = new string[levels.Length];
            levelBriefKeys = new string[levels.Length];
            for (int i = 0; i < levels.Length; i++)
            {
                levelNameKeys[i] = prefix + ".level." + levels[i].Id + ".name";
                levelBriefKeys[i] = prefix + ".level." + levels[i].Id + ".briefing";
            }

            Shooter98GameWeaponSlot[] loadout = Def.Loadout;
            weaponNameKeys = new string[loadout.Length];
            for (int i = 0; i < loadout.Length; i++)
            {
                weaponNameKeys[i] = prefix + ".weapon." + loadout[i].Id;
            }

            // kindRow is sized to the largest Kind plus one and filled with -1. Negative kinds are
            // skipped, and when two definitions share a kind the first wins. With kinds 0, 3 and
            // 3, kindRow is [0, -1, -1, 1].
            int maxKind = 0;
            Shooter98GameEnemyKind[] enemies = Def.Enemies;
            for (int i = 0; i < enemies.Length; i++)
            {
                maxKind = Math.Max(maxKind, enemies[i].Kind);
            }
            kindRow = new int[maxKind + 1];
            for (int i = 0; i < kindRow.Length; i++)
            {
                kindRow[i] = -1;
            }
            for (int i = 0; i < enemies.Length; i++)
            {
                if (enemies[i].Kind >= 0 && kindRow[enemies[i].Kind] < 0)
                {
                    kindRow[enemies[i].Kind] = i;
                }
            }
            painEveryHit = new bool[enemies.Length];
            for (int i = 0; i < enemies.Length; i++)
            {
                painEveryHit[i] = enemies[i].FinalTarget;
            }

            // Difficulties without a name key get one by position: easy, normal, hard, and hard
            // again for any beyond the third. This writes into the array that Def.Difficulties
            // returned.
            Shooter98GameDifficulty[] difficulties = Def.Difficulties;
            string[] defaultNames = new string[] { "shooter98.difficulty.easy", "shooter98.difficulty.normal", "shooter98.difficulty.hard" };
            for (int i = 0; i < difficulties.Length; i++)
            {
                if (string.IsNullOrEmpty(difficulties[i].NameKey))
                {
                    difficulties[i].NameKey = defaultNames[Math.Min(i, defaultNames.Length - 1)];
                }
            }

            keyPickupKey = Def.KeyPickupKey;
            lockedKey = Def.LockedKey;
            exitLockedKey = Def.ExitLockedKey;
            healthPickupKey = Def.HealthPickupKey;
            armourPickupKey = Def.ArmourPickupKey;
            ammoPickupKey = Def.AmmoPickupKey;
            weaponPickupKey = Def.WeaponPickupKey;
            switchKey = Def.SwitchKey;
            InitClarity();
            // The definition's default difficulty is clamped into the list's index range.
            Difficulty = Math.Max(0, Math.Min(difficulties.Length - 1, Def.DefaultDifficulty));
            Show(Shooter98GameScreen.Boot);
        }

        public bool IsClosed
        {
            get { return Screen == Shooter98GameScreen.Closed; }
        }

        public bool QuitPromptOpen
        {
            get { return quitAsk; }
        }

        public bool IsPlaying
        {
            get { return Screen == Shooter98GameScreen.Play; }
        }

        /// <summary>
        /// Row index of Quit on the pause menu: 3 when the cheat row is listed, otherwise 2.
        /// </summary>
        public int PauseQuitRow
        {
            get { return cheatsListed ? 3 : 2; }
        }

        public Shooter98GameDifficulty CurrentDifficulty
        {
            get { return Def.Difficulties[Difficulty]; }
        }

        public string LevelNameKey(int level)
        {
            // Indexes the table built in the constructor, so the level must be within Def.Levels.
            return levelNameKeys[level];
        }

        public string WeaponNameKey(int slot)
        {
            return weaponNameKeys[slot];
        }

        // ---- cheats ---------------------------------------------------------

        public LicenceCheat TypeCheat(char c)
        {
            // Feeds a typed character to the cheat session, only on the play screen. When a cheat
            // toggles, the world takes the new states, a brief-kind line naming the cheat and its
            // state goes straight into the slot, and the select sound plays. Returns the toggled
            // cheat, or None otherwise.
            if (Cheats == null || Screen != Shooter98GameScreen.Play)
            {
                return LicenceCheat.None;
            }
            LicenceCheat cheat = Cheats.Type(c);
            if (cheat == LicenceCheat.None)
            {
                return cheat;
            }
            // Weapons and ammo are refilled only when B is the cheat just typed and is now on;
            // typing A only updates the damage setting.
            ApplyCheatsToWorld(cheat == LicenceCheat.B && Cheats.BOn);
            ShowMessage(Cheats.IsOn(cheat) ? "licences.cheats.on" : "licences.cheats.off", Shooter98GameTextArg.Key(Cheats.Codes.NameKey(cheat)), LineBrief, MessageTicks, 1);
            Sounds.Play(Shooter98GameSound.MenuSelect);
            return cheat;
        }

        private void ApplyCheatsToWorld(bool refill)
        {
            // Applies the session's cheat states to the current world, and does nothing without a
            // session, world, sim or player. A decides whether the player is the sim's no-damage
            // actor. With refill and B on, the player gets every loadout weapon, every ammo type
            // with a positive cap is filled to that cap, and the first loadout weapon is selected
            // when none is held. BuildWorld calls this with refill, so B carries into each new
            // world.
            Shooter98GameWorld world = World;
            if (Cheats == null || world == null || world.Sim == null || world.Player == null)
            {
                return;
            }
            Shooter98Sim sim = world.Sim;
            Shooter98Actor player = world.Player;
            sim.NoDamageActor = Cheats.AOn ? player.Index : -1;
            if (!Cheats.BOn || !refill)
            {
                return;
            }
            Shooter98GameWeaponSlot[] loadout = Def.Loadout;
            for (int i = 0; i < loadout.Length; i++)
            {
                player.WeaponsOwned |= 1 << loadout[i].Weapon;
            }
            for (int i = 0; i < sim.AmmoCap.Length; i++)
            {
                if (sim.AmmoCap[i] > 0)
                {
                    player.Ammo[i] = sim.AmmoCap[i];
                }
            }
            if (player.Weapon < 0 && loadout.Length != 0)
            {
                player.Weapon = loadout[0].Weapon;
            }
        }

        private int CurrentRowCount()
        {
            // The pause menu gains a row when the cheat row is listed; RowCount alone does not
            // know about that row.
            int rows = RowCount(Screen);
            if (Screen != Shooter98GameScreen.Pause || !cheatsListed)
            {
                return rows;
            }
            return rows + 1;
        }

        /// <summary>The pause menu's rows, with the Cheats entry when the cheat session lists it.</summary>
        private string[] PauseRowsNow
        {
            get { return cheatsListed ? PauseRowsWithCheats : PauseRows; }
        }

        private bool CheatsUsedLine
        {
            // True when the session reports the prize halved. The level-end card then grows by one
            // line, and the last level's summary and the run-over card show the notice.
            get { return Cheats != null && Cheats.ShowsPrizeHalved; }
        }

        /// <summary>
        /// The licence window's cheat list: a small plain card drawn in our own panel, each
        /// cheat's code and name with its on or off state.
        /// </summary>
        private void RenderCheats(Shooter98Raster r, Shooter98GameSkin skin)
        {
            // The card is 118 pixels tall, centred in a 240-pixel area and at least 8 pixels from
            // the top. The two cheat rows sit at the first row and one RowHeight below it,
            // followed by a rule, a hint wrapped to up to 3 lines, and the back hint near the
            // bottom edge.
            int w = Math.Min(CardPanelW, r.Width - 16);
            int x = r.Width / 2 - w / 2;
            int h = HeaderH + CheatsCardLines * 12 + 22;
            int y = Math.Max(8, (240 - h) / 2);
            Panel(r, skin, x, y, w, h);
            r.HLine(x + 6, y + HeaderH - 2, w - 12, skin.PanelDark);
            Text.Add("licences.cheats.title", x + w / 2, y + 6, Shooter98GameTextAlign.Centre, Shooter98GameTextSize.Large, skin.Accent, default, default, w - 12);
            int row = y + HeaderH + 4;
            CheatRow(skin, LicenceCheat.A, x, row, w);
            CheatRow(skin, LicenceCheat.B, x, row + RowHeight, w);
            r.HLine(x + 6, row + ColumnTaglineY, w - 12, skin.PanelDark);
            Text.Add("licences.cheats.hint", x + 12, row + 34, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Small, skin.Text, default, default, w - HeaderH, 3);
            Text.Add("licences.cheats.back", x + w / 2, y + h - 16, Shooter98GameTextAlign.Centre, Shooter98GameTextSize.Small, skin.TextDim);
        }

        private void CheatRow(Shooter98GameSkin skin, LicenceCheat cheat, int x, int y, int w)
        {
            // Each row has the literal code at the left, the cheat's name clipped to one line in
            // the middle, and the on or off word right-aligned, in the accent colour when on.
            bool on = Cheats.IsOn(cheat);
            Text.AddLiteral(Cheats.Codes.Code(cheat), x + 12, y, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Normal, skin.TextHot);
            Text.Add(Cheats.Codes.NameKey(cheat), x + 88, y, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Normal, skin.Text, default, default, w - 88 - 44, 1);
            Text.Add(on ? "licences.cheats.state_on" : "licences.cheats.state_off", x + w - 12, y, Shooter98GameTextAlign.Right, Shooter98GameTextSize.Normal, on ? skin.Accent : skin.TextDim);
        }

        // ---- controls seen once per game -------------------------------------

        public static void MarkControlsSeen(string packId)
        {
            // Lets the host mark a pack's controls as seen, so NewGame skips the first-time
            // controls. Null is stored as the empty string, matching how OpenFirstControls treats
            // a null Def.Id.
            controlsSeen.Add(packId ?? string.Empty);
        }

        public bool FirstControlsOpen
        {
            // True only for the controls card that NewGame opened before the first briefing.
            get { return Screen == Shooter98GameScreen.Controls && controlsReturn == Shooter98GameScreen.Briefing; }
        }

        private bool OpenFirstControls()
        {
            // HashSet.Add returns false when the id is already present. So this opens the card
            // only on the first new game of each pack id in the process, and records the id as
            // seen.
            if (!controlsSeen.Add(Def.Id ?? string.Empty))
            {
                return false;
            }
            controlsReturn = Shooter98GameScreen.Briefing;
            Show(Shooter98GameScreen.Controls);
            return true;
        }

        // ---- in-play messages -------------------------------------------------

        public string MessageKeyShown
        {
            get
            {
                // The key of the line on the HUD, or null when that line has expired or the game
                // is off the play screen.
                if (messageUntil <= RunPlayTicks || Screen != Shooter98GameScreen.Play)
                {
                    return null;
                }
                return messageKey;
            }
        }

        public int MessageShownTick
        {
            get { return messageShownAt; }
        }

        public bool MessageHeld
        {
            // Reports the slot's kind without checking expiry, so it stays true after a held line
            // has gone, until another line replaces it.
            get { return messageKind == LineHeld; }
        }

        public string ObjectiveKeyShown
        {
            // While an objective line is up, gives the objective key carried in its argument;
            // otherwise null.
            get { return MessageKeyShown == KeyObjectiveLine ? messageArg.Text : null; }
        }

        private void InitClarity()
        {
            // Copies the hint keys from the definition once; null keys switch their lines off.
            targetSightKey = Def.TargetSightKey;
            targetDeathKey = Def.TargetDeathKey;
            targetGlanceKey = Def.TargetGlanceKey;
            Shooter98GameWeaponSlot[] loadout = Def.Loadout;
            weaponPickupKeys = new string[loadout.Length];
            for (int i = 0; i < loadout.Length; i++)
            {
                weaponPickupKeys[i] = loadout[i].PickupKey;
            }
        }

        private void ResetClarity(Shooter98GameWorld w)
        {
            // Clears all message and hint state for a new world. The mover flags grow when the new
            // sim has more movers and are cleared either way. Update runs once so the first
            // objective is current, and objectiveWaits makes the next PumpMessages show it.
            Objectives.Reset(w.LevelDef);
            Array.Clear(queueKey, 0, QueueSize);
            queueCount = 0;
            messageKind = LineMinor;
            messageLines = 1;
            if (moverSaid.Length < w.Sim.Movers.Length)
            {
                moverSaid = new bool[w.Sim.Movers.Length];
                moverMoved = new bool[w.Sim.Movers.Length];
            }
            Array.Clear(moverSaid, 0, moverSaid.Length);
            Array.Clear(moverMoved, 0, moverMoved.Length);
            standThing = -1;
            standCount = 0;
            lastGlanceAt = int.MinValue;
            glanceActor = -1;
            sightSaid = false;
            Objectives.Update(w.Sim, w.Player);
            objectiveWaits = true;
        }

        private void PostObjective()
        {
            // Called when Objectives.Update reports a change. With no current objective, it stops
            // waiting and ends any objective line still on screen at once. Otherwise the new
            // objective is owed and shows as soon as PumpMessages allows.
            if (Objectives.CurrentKey == null)
            {
                objectiveWaits = false;
                if (messageKind == LineObjective && messageUntil > RunPlayTicks)
                {
                    messageUntil = RunPlayTicks;
                }
                return;
            }
            objectiveWaits = true;
            PumpMessages();
        }

        /// <summary>Queue a held line; a full queue drops its oldest entry.</summary>
        private void Post(string key, Shooter98GameTextArg arg)
        {
            // A null key is ignored, and each entry lasts MessageTicks. With six entries queued,
            // posting a seventh shifts entries 1 to 5 down over entry 0 and stores the new key
            // last. PumpMessages may then show the front entry at once.
            if (key == null)
            {
                return;
            }
            if (queueCount == QueueSize)
            {
                for (int i = 1; i < QueueSize; i++)
                {
                    queueKey[i - 1] = queueKey[i];
                    queueArg[i - 1] = queueArg[i];
                    queueTicks[i - 1] = queueTicks[i];
                }
                queueCount--;
            }
            queueKey[queueCount] = key;
            queueArg[queueCount] = arg;
            queueTicks[queueCount] = MessageTicks;
            queueCount++;
            PumpMessages();
        }

        private void PumpMessages()
        {
            // Shows the next line if the slot allows it. A queued held line goes first and waits
            // only for a held line still on screen, so it cuts minor, brief and objective lines
            // short. With the queue empty, a waiting objective shows unless a held or brief line
            // is up, or a minor line is younger than OtherMinTicks.
            bool showing = messageUntil > RunPlayTicks;
            if (queueCount > 0)
            {
                if (showing && messageKind == LineHeld)
                {
                    return;
                }
                string key = queueKey[0];
                Shooter98GameTextArg arg = queueArg[0];
                int ticks = queueTicks[0];
                // Removes the front entry by shifting the rest down and clearing the freed key
                // slot.
                for (int i = 1; i < queueCount; i++)
                {
                    queueKey[i - 1] = queueKey[i];
                    queueArg[i - 1] = queueArg[i];
                    queueTicks[i - 1] = queueTicks[i];
                }
                queueCount--;
                queueKey[queueCount] = null;
                ShowMessage(key, arg, LineHeld, ticks, 1);
                return;
            }
            if (!objectiveWaits)
            {
                return;
            }
            // The objective is read at this point, so a line owed for an objective that has since
            // been replaced shows the newer one, or nothing.
            string objective = Objectives.CurrentKey;
            if (objective == null)
            {
                objectiveWaits = false;
                return;
            }
            if (showing)
            {
                if (messageKind == LineHeld || messageKind == LineBrief || (messageKind == LineMinor && RunPlayTicks - messageShownAt < OtherMinTicks))
                {
                    return;
                }
            }
            objectiveWaits = false;
            // Objective lines last ObjectiveTicks and get two lines of text.
            ShowMessage(KeyObjectiveLine, Shooter98GameTextArg.Key(objective), LineObjective, ObjectiveTicks, 2);
        }

        private void MinorMessage(string key, Shooter98GameTextArg arg)
        {
            // Minor lines only replace an expired line or another minor one. Brief, held and
            // objective lines on screen keep them out, and minor lines are never queued.
            if (messageUntil > RunPlayTicks && messageKind != LineMinor)
            {
                return;
            }
            ShowMessage(key, arg, LineMinor, MessageTicks, 1);
        }

        private bool BriefMessage(string key, Shooter98GameTextArg arg)
        {
            // Brief lines are dropped, returning false, when held lines are queued or one is on
            // screen. Otherwise they replace whatever is up, including an objective, which comes
            // back later.
            if (key == null || queueCount > 0 || (messageUntil > RunPlayTicks && messageKind == LineHeld))
            {
                return false;
            }
            ShowMessage(key, arg, LineBrief, MessageTicks, 1);
            return true;
        }

        private void ShowMessage(string key, Shooter98GameTextArg arg, byte kind, int ticks = MessageTicks, int lines = 1)
        {
            // an objective cut short comes back once the new line has had its turn
            if (kind != LineObjective && messageKind == LineObjective && messageUntil > RunPlayTicks)
            {
                objectiveWaits = true;
            }
            messageKey = key;
            messageArg = arg;
            // All times are in RunPlayTicks, so a line shown at tick 200 for 105 ticks expires
            // once RunPlayTicks reaches 305.
            messageUntil = RunPlayTicks + ticks;
            messageShownAt = RunPlayTicks;
            messageKind = kind;
            messageLines = lines;
        }

        private Shooter98GameThing ThingOf(Shooter98GameThingKind kind, int index)
        {
            // First thing in the level definition with this kind and index, or null if there is
            // none; Things itself may be null.
            Shooter98GameThing[] things = World.LevelDef.Things;
            for (int i = 0; things != null && i < things.Length; i++)
            {
                if (things[i] != null && things[i].Kind == kind && things[i].Index == index)
                {
                    return things[i];
                }
            }
            return null;
        }

        private void ClarityTick(Shooter98GameWorld w)
        {
            Shooter98Sim sim = w.Sim;
            Shooter98Actor player = w.Player;
            // Per-play-tick hint work, run after the step's events are read. It handles objective
            // changes, cuts the glance line short when needed, runs the stand and sight checks,
            // and finally pumps the queue so lines posted this tick can show.
            if (Objectives.Update(sim, player))
            {
                PostObjective();
                // The select sound marks each objective change except the one that completes them
                // all.
                if (!Objectives.AllDone)
                {
                    Sounds.Play(Shooter98GameSound.MenuSelect);
                }
            }
            // A glance line about a target ends early once the definition reports that actor as no
            // longer shielded.
            if (messageKind == LineBrief && messageKey == targetGlanceKey && messageUntil > RunPlayTicks
                && glanceActor >= 0 && glanceActor < sim.Actors.Length && !Def.TargetShielded(sim.Actors[glanceActor]))
            {
                messageUntil = RunPlayTicks;
            }
            StandCheck(w);
            // The sight check runs only on its scheduled ticks, stops once the line has been said,
            // and waits while the player is dead.
            if (targetSightKey != null && !sightSaid && RunPlayTicks % SightEveryTicks == 0 && player.Alive)
            {
                SightCheck(sim, player);
            }
            PumpMessages();
        }

        /// <summary>A hint once the player has stood still on an unused mover for a while.</summary>
        private void StandCheck(Shooter98GameWorld w)
        {
            // The player's grid cell is the floor of position over cell size. The first mover
            // thing with a stand key is taken when its mover is idle (Dir 0), has never moved in
            // this world, and has cell bounds containing that cell, and the player is alive and on
            // the ground.
            Shooter98GameThing[] things = w.LevelDef.Things;
            Shooter98Actor player = w.Player;
            Shooter98Sim sim = w.Sim;
            int found = -1;
            float cell = sim.Level.CellSize;
            int cellX = (int)Math.Floor(player.X / cell);
            int cellZ = (int)Math.Floor(player.Z / cell);
            for (int i = 0; things != null && i < things.Length; i++)
            {
                Shooter98GameThing thing = things[i];
                if (thing != null && thing.StandKey != null && thing.Kind == Shooter98GameThingKind.Mover && thing.Index >= 0 && thing.Index < sim.Movers.Length)
                {
                    Shooter98Mover mover = sim.Movers[thing.Index];
                    if (player.Alive && player.OnGround && mover.Dir == 0 && !moverMoved[thing.Index]
                        && cellX >= mover.MinX && cellX <= mover.MaxX && cellZ >= mover.MinZ && cellZ <= mover.MaxZ)
                    {
                        found = i;
                        break;
                    }
                }
            }
            // Any change, including stepping off, restarts the count. The first tick on a mover
            // only records it, so the hint posts on the 36th tick in a row. The count then keeps
            // climbing past StandTicks, so the hint comes once per stay.
            if (found < 0 || found != standThing)
            {
                standThing = found;
                standCount = 0;
                return;
            }
            standCount++;
            if (standCount == StandTicks)
            {
                Post(things[found].StandKey, default);
            }
        }

        /// <summary>One line the first time a final target is in view ahead of the player.</summary>
        private void SightCheck(Shooter98Sim sim, Shooter98Actor p)
        {
            // Facing is taken as (sin yaw, cos yaw) in X and Z.
            float sin = (float)Math.Sin(p.Yaw);
            float cos = (float)Math.Cos(p.Yaw);
            foreach (Shooter98Actor actor in sim.Actors)
            {
                // Candidates are active, living, non-player actors whose kind maps to an enemy row
                // flagged in painEveryHit.
                int row = actor.Active && actor.Alive && actor.Index != p.Index && actor.Kind >= 0 && actor.Kind < kindRow.Length ? kindRow[actor.Kind] : -1;
                if (row < 0 || !painEveryHit[row])
                {
                    continue;
                }
                float dx = actor.X - p.X;
                float dz = actor.Z - p.Z;
                float distSq = dx * dx + dz * dz;
                // Targets beyond SightRange or within 0.1 units are skipped; the near limit also
                // keeps the division below away from zero.
                if (distSq > SightRange * SightRange || distSq < 0.01f)
                {
                    continue;
                }
                float dist = (float)Math.Sqrt(distSq);
                // The projection over the distance is the cosine between facing and the target,
                // for example 1 for a target straight ahead. Below 0.64 the target is too far to
                // the side. The sim's line-of-sight test must also pass.
                if ((dx * sin + dz * cos) / dist < 0.64f || !sim.LineOfSight(p, actor))
                {
                    continue;
                }
                // Only the first qualifying target posts, and sightSaid stops later scans.
                sightSaid = true;
                Post(targetSightKey, default);
                return;
            }
        }

        private bool SwitchLine(int sw)
        {
            // Returns false when the switch has no done line, so ReadEvents posts the generic
            // switch key instead.
            Shooter98GameThing thing = ThingOf(Shooter98GameThingKind.Switch, sw);
            if (thing == null || thing.DoneKey == null)
            {
                return false;
            }
            Post(thing.DoneKey, default);
            return true;
        }

        private void MoverLine(int mover, int dir)
        {
            // Any start marks the mover as moved, which ends StandCheck's hint for it. The done
            // line follows only a start with positive dir, once per mover, and only when the
            // mover's thing has a DoneKey.
            if (mover >= 0 && mover < moverMoved.Length)
            {
                moverMoved[mover] = true;
            }
            if (dir <= 0 || mover < 0 || mover >= moverSaid.Length || moverSaid[mover])
            {
                return;
            }
            Shooter98GameThing thing = ThingOf(Shooter98GameThingKind.Mover, mover);
            if (thing != null && thing.DoneKey != null)
            {
                moverSaid[mover] = true;
                Post(thing.DoneKey, default);
            }
        }

        private void TargetLines(in Shooter98SimEvent e, int row, int player)
        {
            // Handles lines about final-target enemies only. A death posts the death line and also
            // marks the sight line as said. A damage event whose Arg is 0 and whose Other is the
            // player shows the glance line as a brief line, at most once per GlanceTicks. Time and
            // actor are recorded only when the brief line was accepted, so a refused glance can
            // try again on the next hit.
            if (row < 0 || !painEveryHit[row])
            {
                return;
            }
            if (e.Kind == Shooter98EventKind.Death)
            {
                sightSaid = true;
                Post(targetDeathKey, default);
                return;
            }
            if (e.Kind == Shooter98EventKind.Damage && e.Arg == 0 && e.Other == player && targetGlanceKey != null)
            {
                if (lastGlanceAt == int.MinValue || RunPlayTicks - lastGlanceAt >= GlanceTicks)
                {
                    if (BriefMessage(targetGlanceKey, default))
                    {
                        lastGlanceAt = RunPlayTicks;
                        glanceActor = e.Actor;
                    }
                }
            }
        }

        private void PackLine(string key, Shooter98EventKind kind)
        {
            // Lines from the definition's MessageKey: a UseFail line is brief and may be dropped,
            // and every other kind is queued as held.
            if (kind == Shooter98EventKind.UseFail)
            {
                BriefMessage(key, default);
                return;
            }
            Post(key, default);
        }

        private string UsePromptKey(Shooter98Sim sim, Shooter98Actor p)
        {
            // Picks the use prompt for what the probe finds in front of the player. A fixed target
            // shows only its thing's locked key, looked up as a mover thing. A locked target shows
            // the thing's locked key or the shared locked line. Otherwise it shows the thing's use
            // key, or a shared line by target: door, switch, or lift for anything else. None
            // yields no prompt.
            Shooter98GameUseTarget target = Shooter98GameUseProbe.Probe(sim, p, out int index, out bool locked);
            if (target == Shooter98GameUseTarget.None)
            {
                return null;
            }
            Shooter98GameThing thing = ThingOf(target == Shooter98GameUseTarget.Switch ? Shooter98GameThingKind.Switch : Shooter98GameThingKind.Mover, index);
            if (target == Shooter98GameUseTarget.Fixed)
            {
                return thing != null ? thing.LockedKey : null;
            }
            if (locked)
            {
                return thing == null || thing.LockedKey == null ? "shooter98.use.locked" : thing.LockedKey;
            }
            if (thing != null && thing.UseKey != null)
            {
                return thing.UseKey;
            }
            switch (target)
            {
                case Shooter98GameUseTarget.Door: return "shooter98.use.open";
                case Shooter98GameUseTarget.Switch: return "shooter98.use.switch";
                default: return "shooter98.use.lift";
            }
        }

        // ---- helpers -------------------------------------------------------

        public static int RowCount(Shooter98GameScreen screen)
        {
            // Row counts from the static tables. The pause count leaves out the cheat row, which
            // CurrentRowCount adds.
            switch (screen)
            {
                case Shooter98GameScreen.Menu: return MainRows.Length;
                case Shooter98GameScreen.Pause: return PauseRows.Length;
                case Shooter98GameScreen.Death: return DeathRows.Length;
                default: return 0;
            }
        }

        /// <summary>Panel of a menu-style screen: x, y, w, h and the y of its first row.</summary>
        private void MenuPanel(out int x, out int y, out int w, out int h, out int firstRowY)
        {
            // Main menu panels sit at y 128 with an 8-pixel top. Pause and death panels have a
            // header band and are centred above the HUD bar top, or above 240 without one. Pause
            // sits at 6 instead when the objectives card must fit under it. Example, pause without
            // objectives, 3 rows, bar top 200: h = 24 + 42 + 8 = 74, y = (200 - 74) / 2 = 63,
            // first row at 87.
            int rows = CurrentRowCount();
            int width = Renderer.Raster.Width;
            w = Math.Min(MenuPanelW, width - 16);
            x = width / 2 - w / 2;
            bool header = Screen != Shooter98GameScreen.Menu;
            h = (header ? HeaderH : 8) + rows * RowHeight + 8;
            int barTop = Def.HudLayout.BarTop > 0 ? Def.HudLayout.BarTop : 240;
            y = Screen == Shooter98GameScreen.Menu
                ? 128
                : PauseWithObjectives ? 6 : Math.Max(8, (barTop - h) / 2);
            firstRowY = y + (header ? HeaderH : 8);
        }

        /// <summary>The row under a framebuffer pixel on a menu-style screen, or -1.</summary>
        public int MenuRowAt(int px, int py)
        {
            // With the first row at 87, a pointer at y 100 gives (100 - 87) / 14 = 0, the first
            // row. Pixels left or right of the panel, above the first row, or past the last row
            // give -1.
            int rows = CurrentRowCount();
            if (rows == 0)
            {
                return -1;
            }
            MenuPanel(out int x, out int y, out int w, out int h, out int firstRowY);
            if (px < x || px >= x + w || py < firstRowY)
            {
                return -1;
            }
            int row = (py - firstRowY) / RowHeight;
            return row < rows ? row : -1;
        }

        // ---- presentation --------------------------------------------------

        /// <summary>Draw the current screen into the product's raster, ready for sampling.</summary>
        public void Render()
        {
            // pose converts game ticks to pose ticks for the backdrop and title art, and
            // RenderWorld falls back to it when there is no world.
            Shooter98Raster r = Renderer.Raster;
            Shooter98GameSkin skin = Def.Skin;
            int pose = Ticks * PoseRate / TickRate;
            Text.Begin();
            switch (Screen)
            {
                case Shooter98GameScreen.Boot:
                    RenderBoot(r, skin);
                    break;
                case Shooter98GameScreen.Title:
                    Def.DrawTitle(r, pose);
                    if (quitAsk)
                    {
                        RenderQuitAsk(r, skin);
                    }
                    else
                    {
                        RenderTitleText(r, skin);
                    }
                    break;
                case Shooter98GameScreen.Menu:
                    Def.DrawBackdrop(r, pose);
                    if (quitAsk)
                    {
                        RenderQuitAsk(r, skin);
                    }
                    else
                    {
                        RenderMenu(r, skin, MainRows, null);
                        // The menu's help line sits on a background strip 18 rows tall from y 222.
                        r.FillRect(0, 222, r.Width, 18, skin.Background);
                        Text.Add("shooter98.menu.help", r.Width / 2, ColumnTagY, Shooter98GameTextAlign.Centre, Shooter98GameTextSize.Small, skin.TextDim);
                        DifficultyNote(r, skin);
                    }
                    break;
                case Shooter98GameScreen.Controls:
                    // Opened from the pause menu it draws over the veiled world; otherwise over the backdrop.
                    if (controlsReturn == Shooter98GameScreen.Pause && World != null)
                    {
                        RenderWorld(pose);
                        r.FillRectStipple(0, 0, r.Width, 240, skin.Veil);
                    }
                    else
                    {
                        Def.DrawBackdrop(r, pose);
                    }
                    RenderControls(r, skin);
                    break;
                case Shooter98GameScreen.Briefing:
                    Def.DrawBackdrop(r, pose);
                    RenderBriefing(r, skin);
                    break;
                case Shooter98GameScreen.Play:
                    RenderWorld(pose);
                    break;
                case Shooter98GameScreen.Pause:
                    RenderWorld(pose);
                    r.FillRectStipple(0, 0, r.Width, 240, skin.Veil);
                    RenderMenu(r, skin, PauseRowsNow, "shooter98.pause.title");
                    QuitHint(skin);
                    RenderObjectives(r, skin);
                    break;
                case Shooter98GameScreen.Death:
                    RenderWorld(pose);
                    r.FillRectStipple(0, 0, r.Width, 240, skin.DeathVeil);
                    RenderMenu(r, skin, deathRows, keyDeathTitle);
                    QuitHint(skin);
                    break;
                case Shooter98GameScreen.LevelEnd:
                    Def.DrawBackdrop(r, pose);
                    RenderLevelEnd(r, skin);
                    break;
                case Shooter98GameScreen.RunOver:
                    Def.DrawBackdrop(r, pose);
                    RenderRunOver(r, skin);
                    break;
                case Shooter98GameScreen.Shareware:
                    Def.DrawBackdrop(r, pose);
                    RenderShareware(r, skin);
                    break;
                case Shooter98GameScreen.Cheats:
                    RenderWorld(pose);
                    r.FillRectStipple(0, 0, r.Width, 240, skin.Veil);
                    RenderCheats(r, skin);
                    break;
                default:
                    r.Clear(skin.Background);
                    break;
            }
            Text.End();
        }

        private bool BlinkOn
        {
            // Blinks on a 27-tick cycle: on for ticks 0 to 17 of each cycle, off for the last 9.
            get { return Ticks / 9 % 3 != 2; }
        }

        private void RenderBoot(Shooter98Raster r, Shooter98GameSkin skin)
        {
            // Boot lines appear by screen tick: the memory line at once, the sound line from tick
            // 12, and the pack's boot line with the blinking cursor from tick 24.
            r.Clear(skin.Background);
            int x = 8;
            Text.Add("shooter98.boot.memory", x, 8, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Normal, skin.Text, Shooter98GameTextArg.Int(16384));
            if (ScreenTicks >= 12)
            {
                Text.Add("shooter98.boot.sound", x, 20, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Normal, skin.Text);
            }
            if (ScreenTicks >= 24)
            {
                Text.Add(keyBootLine, x, 32, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Normal, skin.TextHot);
            }
            if (ScreenTicks >= 24 && BlinkOn)
            {
                r.FillRect(x, 46, 6, 8, skin.Text);
            }
            Text.Add("shooter98.boot.skip", x, ColumnTagY, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Small, skin.TextDim);
        }

        /// <summary>The title splash's words: the column beside the title art where the
        /// game has one, else the tagline and prompt blocks.</summary>
        private void RenderTitleText(Shooter98Raster r, Shooter98GameSkin skin)
        {
            Shooter98GameTitleLayout layout = Def.TitleLayout(r.Width);
            if (layout.Words == Shooter98GameTitleWords.Column)
            {
                RenderTitleColumn(skin, layout.ColumnX, layout.ColumnW);
                return;
            }
            int cx = r.Width / 2;
            int taglineY = 190;
            if (layout.Words == Shooter98GameTitleWords.Below)
            {
                taglineY = layout.TaglineY;
            }
            else
            {
                // clear a strip under the art for the words
                r.FillRect(0, 186, r.Width, 54, skin.Background);
                r.HLine(0, 186, r.Width, skin.PanelDark);
            }
            Text.Add(keyTagline, cx, taglineY, Shooter98GameTextAlign.Centre, Shooter98GameTextSize.Normal, skin.Text);
            if (BlinkOn)
            {
                Text.Add(KeyPressEnter, cx, 208, Shooter98GameTextAlign.Centre, Shooter98GameTextSize.Normal, skin.TextHot);
            }
            Text.Add(Options.Shareware ? "shooter98.title.shareware" : "shooter98.title.registered", r.Width - 6, 228, Shooter98GameTextAlign.Right, Shooter98GameTextSize.Small, skin.TextDim);
            Text.Add(keyCopyright, 6, 228, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Small, skin.TextDim);
            Text.Add(keyVersion, r.Width - 6, 218, Shooter98GameTextAlign.Right, Shooter98GameTextSize.Small, skin.TextDim);
            Text.Add(keyEngine, 6, 218, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Small, skin.TextDim);
        }

        /// <summary>Words in the title art's column, each wrapped to the column width.</summary>
        private void RenderTitleColumn(Shooter98GameSkin skin, int x, int w)
        {
            // Every line except the version is wrapped to the column width; positions come from
            // the Column constants.
            Text.Add(keyTagline, x, ColumnTaglineY, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Normal, skin.Text, default, default, w);
            if (BlinkOn)
            {
                Text.Add(KeyPressEnter, x, ColumnPromptY, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Normal, skin.TextHot, default, default, w);
            }
            Text.Add(keyCopyright, x, ColumnCopyrightY, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Small, skin.TextDim, default, default, w);
            Text.Add(keyEngine, x, ColumnEngineY, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Small, skin.TextDim, default, default, w);
            Text.Add(keyVersion, x, ColumnVersionY, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Small, skin.TextDim);
            Text.Add(Options.Shareware ? "shooter98.title.shareware" : "shooter98.title.registered", x, ColumnTagY, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Small, skin.TextDim);
        }

        private void Panel(Shooter98Raster r, Shooter98GameSkin skin, int x, int y, int w, int h)
        {
            // A bevelled box with an inner outline two pixels in, shared by all menus and cards.
            r.BevelBox(x, y, w, h, skin.PanelFace, skin.PanelLight, skin.PanelDark);
            r.Rect(x + 2, y + 2, w - 4, h - 4, skin.PanelDark);
        }

        private void RenderMenu(Shooter98Raster r, Shooter98GameSkin skin, string[] rows, string header)
        {
            // Draws the panel from MenuPanel, an optional header with a rule, and one row per
            // label. The drawn rows come from the rows array while the panel height comes from
            // CurrentRowCount, so the two must agree.
            MenuPanel(out int px, out int py, out int pw, out int ph, out int rows0);
            Panel(r, skin, px, py, pw, ph);
            if (header != null)
            {
                Text.Add(header, px + pw / 2, py + 6, Shooter98GameTextAlign.Centre, Shooter98GameTextSize.Large, skin.Accent, default, default, pw - 12);
                r.HLine(px + 6, py + 22, pw - 12, skin.PanelDark);
            }
            for (int i = 0; i < rows.Length; i++)
            {
                int y = rows0 + i * RowHeight;
                bool sel = i == MenuRow;
                // The selected row gets a dark band and a cursor square. On the main menu, the
                // difficulty row's label takes the current difficulty name as its argument.
                if (sel)
                {
                    r.FillRect(px + 4, y, pw - 8, RowHeight - 1, skin.PanelDark);
                    r.FillRect(px + 9, y + 4, 5, 5, skin.Cursor);
                }
                byte color = sel ? skin.TextHot : skin.Text;
                if (Screen == Shooter98GameScreen.Menu && i == RowDifficulty)
                {
                    Text.Add(rows[i], px + 20, y + 2, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Normal, color, Shooter98GameTextArg.Key(CurrentDifficulty.NameKey));
                }
                else
                {
                    Text.Add(rows[i], px + 20, y + 2, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Normal, color);
                }
            }
        }

        /// <summary>The timed-prize notice under the menu, shown until the minimum play time has passed.</summary>
        private void QuitHint(Shooter98GameSkin skin)
        {
            // Shown on the pause and death screens during an active run while active play time is
            // under the prize's minimum. The minutes shown round up, so 90 seconds reads as 2.
            int seconds = Def.Prize.MinQuitSeconds;
            if (!RunActive || RunActiveTicks / TickRate >= seconds)
            {
                return;
            }
            MenuPanel(out int px, out int py, out int pw, out int ph, out _);
            Text.Add("shooter98.prize.quit_early", px + pw / 2, py + ph + 4, Shooter98GameTextAlign.Centre, Shooter98GameTextSize.Small, skin.TextHot, Shooter98GameTextArg.Int((seconds + 59) / 60));
        }

        private void Card(Shooter98Raster r, Shooter98GameSkin skin, int lines, out int x, out int y, out int w)
        {
            // A centred card HeaderH + lines * 12 + 22 pixels tall, centred above the HUD bar top
            // or 240. For example, 7 lines give 24 + 84 + 22 = 130, and with bar top 200 y is 35.
            // The blinking prompt appears from screen tick 18, when confirm starts counting.
            w = Math.Min(CardPanelW, r.Width - 16);
            x = r.Width / 2 - w / 2;
            int h = HeaderH + lines * 12 + 22;
            int barTop = Def.HudLayout.BarTop > 0 ? Def.HudLayout.BarTop : 240;
            y = Math.Max(8, (Math.Min(barTop, 240) - h) / 2);
            Panel(r, skin, x, y, w, h);
            r.HLine(x + 6, y + HeaderH - 2, w - 12, skin.PanelDark);
            if (BlinkOn && ScreenTicks >= 18)
            {
                Text.Add(KeyPressEnter, x + w / 2, y + h - 16, Shooter98GameTextAlign.Centre, Shooter98GameTextSize.Small, skin.TextHot);
            }
        }

        /// <summary>
        /// The confirmation window, drawn in our own panel: a header, the product's own
        /// question, and the answering keys.
        /// </summary>
        private void RenderQuitAsk(Shooter98Raster r, Shooter98GameSkin skin)
        {
            // A fixed 68-pixel panel centred in 240. The pack's question wraps under the header,
            // and the literal key hint sits one row above the bottom.
            int w = Math.Min(CardPanelW, r.Width - 16);
            int x = r.Width / 2 - w / 2;
            int h = 68;
            int y = Math.Max(8, (240 - h) / 2);
            Panel(r, skin, x, y, w, h);
            r.HLine(x + 6, y + HeaderH - 2, w - 12, skin.PanelDark);
            Text.Add("shooter98.menu.quit", x + w / 2, y + 6, Shooter98GameTextAlign.Centre, Shooter98GameTextSize.Large, skin.Accent, default, default, w - 12);
            Text.Add(keyQuitAsk, x + 12, y + HeaderH + 4, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Normal, skin.TextHot, default, default, w - HeaderH);
            Text.AddLiteral(QuitKeysHint, x + w / 2, y + h - RowHeight, Shooter98GameTextAlign.Centre, Shooter98GameTextSize.Small, skin.TextDim);
        }

        // ---- controls card -------------------------------------------------

        private void RenderControls(Shooter98Raster r, Shooter98GameSkin skin)
        {
            int w = Math.Min(CardPanelW, r.Width - 16);
            int x = r.Width / 2 - w / 2;
            string useLine = Def.ControlsHudKey;
            int hintH = useLine != null ? 38 : 0;
            int h = HeaderH + ControlLines.Length * 12 + hintH + 22;
            int y = Math.Max(8, (240 - h) / 2);
            Panel(r, skin, x, y, w, h);
            r.HLine(x + 6, y + HeaderH - 2, w - 12, skin.PanelDark);
            Text.Add("shooter98.controls.title", x + w / 2, y + 6, Shooter98GameTextAlign.Centre, Shooter98GameTextSize.Large, skin.Accent, default, default, w - 12);
            string[] names = Options.KeyNames;
            for (int i = 0; i < ControlLines.Length; i++)
            {
                Shooter98GameTextArg arg0 = default;
                Shooter98GameTextArg arg1 = default;
                switch (i)
                {
                    case 0: arg0 = Shooter98GameTextArg.Literal(names[0]); arg1 = Shooter98GameTextArg.Literal(names[1]); break;
                    case 1: arg0 = Shooter98GameTextArg.Literal(names[2]); arg1 = Shooter98GameTextArg.Literal(names[3]); break;
                    case 4: arg0 = Shooter98GameTextArg.Literal(names[4]); break;                  // use
                    case 6: arg0 = Shooter98GameTextArg.Int(Def.Loadout.Length); break;            // weapons
                }
                // the use line is the game's own; the others are shared
                string line = i == 4 ? Def.ControlsUseKey : ControlLines[i];
                Text.Add(line, x + 12, y + HeaderH + 2 + i * 12, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Normal, skin.Text, arg0, arg1);
            }
            if (useLine != null)
            {
                int py = y + HeaderH + 2 + ControlLines.Length * 12 + 4;
                r.HLine(x + 6, py - 3, w - 12, skin.PanelDark);
                Text.Add(useLine, x + 12, py, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Small, skin.Text, default, default, w - HeaderH, ControlsHudLines);
            }
            // The first-time card has no back hint. Tick lets only confirm move on from it, and
            // back cancels the run.
            if (FirstControlsOpen)
            {
                if (BlinkOn && ScreenTicks >= 18)
                {
                    Text.Add(KeyPressEnter, x + w / 2, y + h - 16, Shooter98GameTextAlign.Centre, Shooter98GameTextSize.Small, skin.TextHot);
                }
            }
            else
            {
                Text.Add("shooter98.controls.back", x + w / 2, y + h - 16, Shooter98GameTextAlign.Centre, Shooter98GameTextSize.Small, skin.TextDim);
            }
        }

        private bool PauseWithObjectives
        {
            // When true, MenuPanel moves the pause menu to the top so that RenderObjectives fits
            // under it. Count above zero also keeps RenderObjectives from dividing by zero.
            get { return Screen == Shooter98GameScreen.Pause && World != null && Objectives.Count > 0; }
        }

        private void DifficultyNote(Shooter98Raster r, Shooter98GameSkin skin)
        {
            // Only while the Difficulty row is selected: up to two lines under the menu panel.
            string note = MenuRow == RowDifficulty ? CurrentDifficulty.DescriptionKey : null;
            if (note == null)
            {
                return;
            }
            MenuPanel(out _, out int y, out _, out int h, out _);
            int w = Math.Min(CardPanelW, r.Width - 16);
            Text.Add(note, r.Width / 2, y + h + 3, Shooter98GameTextAlign.Centre, Shooter98GameTextSize.Small, skin.Text, default, default, w, 2);
        }

        // ---- objectives card (pause) ------------------------------------------

        /// <summary>
        /// The mission card under the pause menu: every current objective as a plain
        /// checklist - an empty box while ahead, a filled one once done, the one at hand
        /// picked out in the hot colour.
        /// </summary>
        private void RenderObjectives(Shooter98Raster r, Shooter98GameSkin skin)
        {
            // The card starts one row below the menu panel and ends 4 pixels above the bar top.
            // Row height is the space per objective clamped to 9 to 12. For example, card top 100,
            // bottom 196 and 5 objectives give (196 - 100 - 18) / 5 = 15, clamped to 12, and the
            // card is 16 + 60 + 2 = 78 tall.
            if (!PauseWithObjectives)
            {
                return;
            }
            MenuPanel(out _, out int menuY, out _, out int menuH, out _);
            int barTop = Def.HudLayout.BarTop > 0 ? Def.HudLayout.BarTop : 240;
            int w = Math.Min(CardPanelW, r.Width - 16);
            int x = r.Width / 2 - w / 2;
            int y = menuY + menuH + RowHeight;
            int count = Objectives.Count;
            int bottom = Math.Min(barTop, 240) - 4;
            int rowH = Math.Max(9, Math.Min(12, (bottom - y - 18) / count));
            int cardH = Math.Min(bottom - y, 16 + count * rowH + 2);
            Panel(r, skin, x, y, w, cardH);
            Text.Add("shooter98.objective.title", x + 10, y + 5, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Small, skin.Accent);
            for (int i = 0; i < count; i++)
            {
                int ry = y + 16 + i * rowH;
                bool done = Objectives.IsDone(i);
                bool current = i == Objectives.Current;
                r.Rect(x + 10, ry + 1, 6, 6, done ? skin.TextDim : current ? skin.Cursor : skin.PanelDark);
                if (done)
                {
                    r.FillRect(x + 12, ry + 3, 2, 2, skin.TextDim);
                }
                byte ink = done ? skin.TextDim : current ? skin.TextHot : skin.Text;
                Text.Add(Objectives[i].TextKey, x + 21, ry, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Small, ink, default, default, w - 29, 1);
            }
        }

        // ---- tally and summaries --------------------------------------

        private void RenderBriefing(Shooter98Raster r, Shooter98GameSkin skin)
        {
            // A seven-line card: the level name, the wrapped briefing and the current difficulty.
            // On the first level only, it adds the host's pre-run prize line, cached by
            // PreRunLineCached.
            Card(r, skin, 7, out int x, out int y, out int w);
            Text.Add(levelNameKeys[LevelIndex], x + w / 2, y + 6, Shooter98GameTextAlign.Centre, Shooter98GameTextSize.Large, skin.Accent, default, default, w - 12);
            Text.Add(levelBriefKeys[LevelIndex], x + 12, y + HeaderH + 4, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Normal, skin.Text, default, default, w - HeaderH);
            // the difficulty choice as the player can still change it
            Text.Add("shooter98.briefing.difficulty", x + 12, y + HeaderH + 4 + 40 + 4, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Normal, skin.TextDim, Shooter98GameTextArg.Key(CurrentDifficulty.NameKey));
            string pre = LevelIndex == 0 ? PreRunLineCached() : null;
            if (!string.IsNullOrEmpty(pre))
            {
                Text.AddLiteral(pre, x + 12, y + HeaderH + 4 + 40 + 18, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Small, skin.TextDim, w - HeaderH);
            }
        }

        private void RenderLevelEnd(Shooter98Raster r, Shooter98GameSkin skin)
        {
            // The card gets one extra line whenever CheatsUsedLine is true. The host's final prize
            // line and the cheats notice are drawn only after the last level.
            Card(r, skin, CheatsUsedLine ? 6 : 5, out int x, out int y, out int w);
            Text.Add(keyLevelEndTitle, x + w / 2, y + 6, Shooter98GameTextAlign.Centre, Shooter98GameTextSize.Large, skin.Accent, default, default, w - 12);
            int ty = y + HeaderH + 4; // below the label row and its rule
            Text.Add(levelNameKeys[LevelIndex], x + 12, ty, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Normal, skin.TextHot);
            int kills, enemies, seconds;
            LevelEndTally(out kills, out enemies, out seconds);
            // the ticking tally: kills climb first, then the level time
            Text.Add("shooter98.result.time", x + 12, ty + RowHeight, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Normal, skin.Text, Shooter98GameTextArg.Time(seconds));
            Text.Add("shooter98.result.kills", x + 12, ty + 26, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Normal, skin.Text, Shooter98GameTextArg.Int(kills), Shooter98GameTextArg.Int(enemies));
            if (LevelIndex + 1 >= Def.Levels.Length)
            {
                string line = FinalLineCached();
                if (!string.IsNullOrEmpty(line))
                {
                    Text.AddLiteral(line, x + 12, ty + 42, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Small, skin.TextHot, w - HeaderH);
                }
                if (CheatsUsedLine)
                {
                    Text.Add("licences.cheats.prize_halved", x + 12, ty + 54, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Small, skin.TextDim, default, default, w - HeaderH);
                }
            }
        }

        private int LastRunOrWorldKills(out int enemies)
        {
            // Prefers the current world, which the level-end screen still holds. With no world it
            // falls back to the last run, then to zero.
            if (World != null)
            {
                enemies = World.SpawnedEnemies;
                return World.Kills;
            }
            enemies = LastRun != null ? LastRun.Enemies : 0;
            return LastRun != null ? LastRun.Kills : 0;
        }

        /// <summary>The level summary's tally as it stands at the current screen tick:
        /// kills climbing one at a time, then the elapsed time counting up faster than
        /// real time, until both reach the totals.</summary>
        public void LevelEndTally(out int kills, out int enemies, out int seconds)
        {
            // Example with 5 kills and 100 seconds at screen tick 20: shown = 11, kills = min(5,
            // 5) = 5, left = 11 - 10 = 1, seconds = 4. By tick 44, left is 25 and seconds reach
            // 100. The long product keeps the multiply from overflowing.
            int finalKills = LastRunOrWorldKills(out enemies);
            int shown = ScreenTicks - TallyDelayTicks;
            kills = Math.Max(0, Math.Min(finalKills, shown / TallyKillTicks));
            int left = shown - finalKills * TallyKillTicks;
            seconds = left <= 0 ? 0 : (int)Math.Min(levelSeconds, (long)left * TallySecondsPerTick);
        }

        private bool TallyRunning()
        {
            // True while either count is still below its total; Tick plays the ticking sound
            // during that time.
            int k, e, s;
            LevelEndTally(out k, out e, out s);
            int enemies;
            return k < LastRunOrWorldKills(out enemies) || s < levelSeconds;
        }

        private void RenderRunOver(Shooter98Raster r, Shooter98GameSkin skin)
        {
            // A four-line card with the reported play seconds, the host's final prize line and the
            // cheats notice.
            Card(r, skin, 4, out int x, out int y, out int w);
            Text.Add(keyRunOverTitle, x + w / 2, y + 6, Shooter98GameTextAlign.Centre, Shooter98GameTextSize.Large, skin.Accent, default, default, w - 12);
            int ty = y + HeaderH + 4;
            Text.Add("shooter98.result.time", x + 12, ty, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Normal, skin.Text, Shooter98GameTextArg.Time(LastRun != null ? LastRun.PlaySeconds : 0));
            string line = FinalLineCached();
            if (!string.IsNullOrEmpty(line))
            {
                Text.AddLiteral(line, x + 12, ty + 16, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Small, skin.TextHot, w - HeaderH);
            }
            if (CheatsUsedLine)
            {
                Text.Add("licences.cheats.prize_halved", x + 12, ty + 28, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Small, skin.TextDim, default, default, w - HeaderH);
            }
        }

        private void RenderShareware(Shooter98Raster r, Shooter98GameSkin skin)
        {
            // Shareware builds show the pack's pitch and registered builds a shared line, followed
            // by the thanks line.
            Card(r, skin, 6, out int x, out int y, out int w);
            Text.Add(keySharewareTitle, x + w / 2, y + 6, Shooter98GameTextAlign.Centre, Shooter98GameTextSize.Large, skin.Accent, default, default, w - 12);
            int ty = y + HeaderH + 4;
            Text.Add(Options.Shareware ? keyPitch : "shooter98.shareware.registered", x + 12, ty, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Normal, skin.Text, default, default, w - HeaderH);
            Text.Add("shooter98.shareware.thanks", x + w / 2, ty + 52, Shooter98GameTextAlign.Centre, Shooter98GameTextSize.Normal, skin.TextHot);
        }

        // ---- world view ------------------------------------------------

        /// <summary>Draw the world (gameplay and paused-over-the-map both use this).</summary>
        private void RenderWorld(int tick)
        {
            // The camera sits at the player's position and yaw, with the smoothed eye height from
            // ViewEyeY.
            Shooter98GameWorld w = World;
            if (w == null)
            {
                Def.DrawBackdrop(Renderer.Raster, tick);
                return;
            }
            Shooter98Actor p = w.Player;
            Shooter98Sim sim = w.Sim;
            Camera.Set(p.X, ViewEyeY(p), p.Z, p.Yaw);
            Renderer.Begin(Camera, Def.Palette);
            Renderer.DrawLevel(w.Level);
            int simTick = sim.Tick;
            // Each actor's timestamps become pose ticks since the event, or -1 once LongAgo has
            // passed. The death time is converted without that cut-off, so the death pose keeps
            // advancing.
            for (int i = 0; i < looks.Length; i++)
            {
                Shooter98GameActorLook look = looks[i];
                look.FireTick = look.FireAt >= 0 ? PoseSince(simTick - look.FireAt) : -1;
                look.PainTick = look.PainAt >= 0 ? PoseSince(simTick - look.PainAt) : -1;
                look.AlertTick = look.AlertAt >= 0 ? PoseSince(simTick - look.AlertAt) : -1;
                look.DeathTick = look.DeathAt >= 0 ? (simTick - look.DeathAt) * PoseRate / TickRate : -1;
            }
            frame.Renderer = Renderer;
            frame.Camera = Camera;
            frame.World = w;
            // Weapon fire and switch times follow the same LongAgo rule. The bob tick is -1 off
            // the play screen or while the player stands still.
            frame.PoseTick = simTick * PoseRate / TickRate;
            frame.Looks = looks;
            frame.WeaponSlot = shownSlot;
            frame.PrevWeaponSlot = prevSlot;
            frame.FireTick = fireAt >= 0 ? PoseSince(simTick - fireAt) : -1;
            frame.SwitchTick = switchAt >= 0 ? PoseSince(simTick - switchAt) : -1;
            frame.BobTick = moving && Screen == Shooter98GameScreen.Play ? bobTicks * PoseRate / TickRate : -1;
            Def.DrawWorld(frame);

            var hud = new Shooter98GameHudState();
            hud.Health = Math.Max(0, p.Health);
            hud.Armour = p.Armour;
            int heldWeapon = p.Weapon;
            Shooter98GameWeaponSlot[] loadout = Def.Loadout;
            // Early in a weapon switch, before the definition's cut pose tick, the HUD still shows
            // the previous slot's weapon, ammo and slot number.
            if (frame.SwitchTick >= 0 && frame.SwitchTick < Def.SwitchCutPoseTicks && prevSlot >= 0 && prevSlot < loadout.Length)
            {
                heldWeapon = loadout[prevSlot].Weapon;
            }
            int ammoType = heldWeapon >= 0 && heldWeapon < sim.Weapons.Length ? sim.Weapons[heldWeapon].AmmoType : -1;
            hud.AmmoType = ammoType;
            hud.Ammo = ammoType >= 0 ? p.Ammo[ammoType] : -1;
            // Slot is 1-based, so it is 0 when the held weapon is not in the loadout. SlotsOwned
            // maps owned weapon ids to loadout slot bits; owning slot 2's weapon sets 1 << 2.
            hud.Slot = SlotOf(heldWeapon) + 1;
            for (int i = 0; i < loadout.Length; i++)
            {
                if ((p.WeaponsOwned & (1 << loadout[i].Weapon)) != 0)
                {
                    hud.SlotsOwned |= 1 << i;
                }
            }
            hud.Keys = p.Keys;
            // Messages show on the play screen only. Objective lines wrap to their two lines, and
            // other lines pass 0.
            bool messageUp = messageUntil > RunPlayTicks && messageKey != null && Screen == Shooter98GameScreen.Play;
            hud.Message = messageUp;
            hud.MessageLines = messageUp ? messageLines : 0;
            hud.PoseTick = frame.PoseTick;
            hud.HurtTick = hurtAt >= 0 ? PoseSince(simTick - hurtAt) : -1;
            hud.PickupTick = pickupAt >= 0 ? PoseSince(simTick - pickupAt) : -1;
            Def.DrawHud(Renderer.Raster, in hud);

            if (messageUp)
            {
                Shooter98GameHudLayout l = Def.HudLayout;
                Text.Add(messageKey, l.MessageX, l.MessageY, Shooter98GameTextAlign.Left, Shooter98GameTextSize.Small, Def.Skin.TextHot, messageArg, default, l.MessageW, messageLines > 1 ? messageLines : 0);
            }
            // the use prompt above the horizon, with the use key's name from the options
            if (Screen == Shooter98GameScreen.Play && deathAt < 0 && p.Alive)
            {
                // The use prompt shows while the player is alive and not dying. It sits above the
                // horizon by the layout's gap or UsePromptAbove, with KeyNames[4] as its argument.
                string prompt = UsePromptKey(sim, p);
                if (prompt != null)
                {
                    int pw = Math.Min(CardPanelW, Renderer.Raster.Width - 16);
                    int above = Def.HudLayout.UsePromptAbove;
                    Text.Add(prompt, Renderer.Raster.Width / 2, (int)Renderer.Raster.HorizonY - (above > 0 ? above : UsePromptAbove), Shooter98GameTextAlign.Centre, Shooter98GameTextSize.Small, Def.Skin.TextDim, Shooter98GameTextArg.Literal(Options.KeyNames[4]), default, pw, 1);
                }
            }
        }

        // ---- screen flow ------------------------------------------------

        public void HostPause()
        {
            // Lets the host pause from outside; does nothing off the play screen.
            if (Screen == Shooter98GameScreen.Play)
            {
                Show(Shooter98GameScreen.Pause);
                MenuRow = RowResume;
                Sounds.Play(Shooter98GameSound.Pause);
            }
        }

        public bool Back()
        {
            // With the quit prompt open, Back answers no. Otherwise: boot goes to the title, and
            // the title asks to quit. The main menu moves to Quit and asks on a second press.
            // Controls return to where they opened, pause resumes, play pauses, and the cheat
            // screen returns to pause on the cheat row. Summary screens act like confirm after
            // BriefingMinTicks. Returns false only for screens with no back action.
            if (quitAsk)
            {
                AnswerQuit(false);
                return true;
            }
            switch (Screen)
            {
                case Shooter98GameScreen.Boot:
                    Show(Shooter98GameScreen.Title);
                    return true;
                case Shooter98GameScreen.Title:
                    AskQuit();
                    return true;
                case Shooter98GameScreen.Menu:
                    if (MenuRow != RowQuit)
                    {
                        MenuRow = RowQuit;
                        Sounds.Play(Shooter98GameSound.MenuMove);
                    }
                    else
                    {
                        AskQuit();
                    }
                    return true;
                case Shooter98GameScreen.Controls:
                    Sounds.Play(Shooter98GameSound.MenuBack);
                    // Backing out of the first-time controls drops the run before play without
                    // EndRun, so nothing is reported.
                    if (controlsReturn == Shooter98GameScreen.Briefing)
                    {
                        RunActive = false;
                        World = null;
                        ShowMenu(RowNewGame);
                        return true;
                    }
                    Show(controlsReturn);
                    // Returns to the row the controls were opened from: row 1 on pause, row 2 on
                    // the main menu.
                    MenuRow = controlsReturn == Shooter98GameScreen.Pause ? RowPauseControls : RowControls;
                    return true;
                case Shooter98GameScreen.Briefing:
                    Sounds.Play(Shooter98GameSound.MenuBack);
                    // Once the run has had play ticks, back on a briefing starts the level instead
                    // of leaving. Only the first briefing of a fresh run can be backed out of.
                    if (RunActive && RunPlayTicks > 0)
                    {
                        StartPlay();
                    }
                    else
                    {
                        RunActive = false;
                        World = null;
                        ShowMenu(RowNewGame);
                    }
                    return true;
                case Shooter98GameScreen.Play:
                    Show(Shooter98GameScreen.Pause);
                    MenuRow = RowResume;
                    Sounds.Play(Shooter98GameSound.Pause);
                    return true;
                case Shooter98GameScreen.Pause:
                    Resume();
                    return true;
                case Shooter98GameScreen.Cheats:
                    Sounds.Play(Shooter98GameSound.MenuBack);
                    Show(Shooter98GameScreen.Pause);
                    MenuRow = RowPauseCheats;
                    return true;
                case Shooter98GameScreen.Death:
                    // The first back moves the cursor to Quit. A second back quits the run after
                    // BriefingMinTicks, and does nothing before that.
                    if (MenuRow != RowDeathQuit)
                    {
                        MenuRow = RowDeathQuit;
                        Sounds.Play(Shooter98GameSound.MenuMove);
                    }
                    else if (ScreenTicks >= BriefingMinTicks)
                    {
                        Activate(RowDeathQuit);
                    }
                    return true;
                case Shooter98GameScreen.LevelEnd:
                case Shooter98GameScreen.RunOver:
                case Shooter98GameScreen.Shareware:
                    if (ScreenTicks >= BriefingMinTicks)
                    {
                        Confirm();
                    }
                    return true;
                default:
                    return false;
            }
        }

        public void Abandon()
        {
            // Closes without EndRun, so the run is neither reported nor stored in LastRun.
            RunActive = false;
            Close();
        }

        public void Tick(in Shooter98GameInput input)
        {
            // Sounds are cleared before anything else on each call, even when closed, so only this
            // tick's sounds remain for the host.
            Sounds.Clear();
            if (Screen == Shooter98GameScreen.Closed)
            {
                return;
            }
            Ticks++;
            ScreenTicks++;
            // Movement needs a pointer on both this tick and the previous one; -1 means no
            // pointer.
            pointerMoved = input.PointerX >= 0 && lastPointerX >= 0 && (input.PointerX != lastPointerX || input.PointerY != lastPointerY);
            lastPointerX = input.PointerX;
            lastPointerY = input.PointerY;
            // The quit prompt takes all input: yes or confirm closes the game, no or back
            // dismisses the prompt, and anything else is ignored.
            if (quitAsk)
            {
                if (input.Yes || input.Confirm)
                {
                    AnswerQuit(true);
                    return;
                }
                if (input.No || input.Back)
                {
                    AnswerQuit(false);
                }
                return;
            }
            switch (Screen)
            {
                case Shooter98GameScreen.Boot:
                    // Any key, confirm, back, click or the BootTicks timeout leaves the boot
                    // screen.
                    if (input.AnyKey || input.Confirm || input.Back || input.PointerClick || ScreenTicks >= BootTicks)
                    {
                        Show(Shooter98GameScreen.Title);
                    }
                    return;
                case Shooter98GameScreen.Title:
                    if (input.Back)
                    {
                        Back();
                        return;
                    }
                    // Confirm and click work at once; other keys work only after 8 title ticks.
                    if (input.Confirm || input.PointerClick || (input.AnyKey && ScreenTicks > 8))
                    {
                        Sounds.Play(Shooter98GameSound.MenuSelect);
                        ShowMenu(RowNewGame);
                    }
                    return;
                case Shooter98GameScreen.Menu:
                case Shooter98GameScreen.Pause:
                case Shooter98GameScreen.Death:
                    MenuInput(in input);
                    return;
                case Shooter98GameScreen.Controls:
                    // On the first-time controls, only confirm or click after BriefingMinTicks
                    // continues to the briefing. Back goes through Back and cancels the run.
                    if (controlsReturn == Shooter98GameScreen.Briefing && !input.Back)
                    {
                        if ((input.Confirm || input.PointerClick) && ScreenTicks >= BriefingMinTicks)
                        {
                            Sounds.Play(Shooter98GameSound.MenuSelect);
                            Show(Shooter98GameScreen.Briefing);
                        }
                        return;
                    }
                    if (input.Back || input.Confirm || input.PointerClick)
                    {
                        Back();
                    }
                    return;
                case Shooter98GameScreen.Briefing:
                    if (input.Back)
                    {
                        Back();
                        return;
                    }
                    if ((input.Confirm || input.PointerClick) && ScreenTicks >= BriefingMinTicks)
                    {
                        Sounds.Play(Shooter98GameSound.MenuSelect);
                        StartPlay();
                    }
                    return;
                case Shooter98GameScreen.Cheats:
                    if (input.Back || input.Confirm || input.PointerClick)
                    {
                        Back();
                    }
                    return;
                case Shooter98GameScreen.Play:
                    if (input.Back)
                    {
                        Back();
                        return;
                    }
                    PlayTick(in input);
                    return;
                case Shooter98GameScreen.LevelEnd:
                case Shooter98GameScreen.RunOver:
                case Shooter98GameScreen.Shareware:
                    // While the level-end tally climbs, a tick sound plays every fourth screen
                    // tick.
                    if (Screen == Shooter98GameScreen.LevelEnd && TallyRunning() && ScreenTicks % TallySoundTicks == 0)
                    {
                        Sounds.Play(Shooter98GameSound.MenuMove);
                    }
                    if ((input.Confirm || input.PointerClick || input.Back) && ScreenTicks >= BriefingMinTicks)
                    {
                        Confirm();
                    }
                    return;
                default:
                    return;
            }
        }

        private void MenuInput(in Shooter98GameInput input)
        {
            // Back is handled first. Hover selects a row only when the pointer moved or clicked.
            // Up and down wrap, so up from row 0 with 4 rows gives (0 + 3) % 4 = 3. Left or right
            // on the difficulty row cycles the difficulty and ends the tick's handling.
            if (input.Back)
            {
                Back();
                return;
            }
            int rows = CurrentRowCount();
            int pointed = input.PointerX >= 0 ? MenuRowAt(input.PointerX, input.PointerY) : -1;
            if (pointed >= 0 && pointed != MenuRow && (pointerMoved || input.PointerClick))
            {
                MenuRow = pointed;
                Sounds.Play(Shooter98GameSound.MenuMove);
            }
            if (input.Up || input.Down)
            {
                MenuRow = (MenuRow + (input.Down ? 1 : rows - 1)) % rows;
                Sounds.Play(Shooter98GameSound.MenuMove);
            }
            if (Screen == Shooter98GameScreen.Menu && MenuRow == RowDifficulty && (input.Left || input.Right))
            {
                CycleDifficulty(input.Right ? 1 : -1);
                return;
            }
            // The death menu lets the cursor move at once but ignores activation until
            // BriefingMinTicks.
            if (Screen == Shooter98GameScreen.Death && ScreenTicks < BriefingMinTicks)
            {
                return;
            }
            // A click activates the row under the pointer even when hover did not select it first.
            if (input.PointerClick && pointed >= 0)
            {
                MenuRow = pointed;
                Activate(pointed);
                return;
            }
            if (input.Confirm)
            {
                Activate(MenuRow);
            }
        }

        private void Activate(int row)
        {
            // Main menu: any row past controls asks to quit. Pause: resume, controls, the cheat
            // screen when listed, otherwise quit the run. Death: retry rebuilds the same level
            // with Attempt raised and skips the briefing; otherwise quit the run.
            switch (Screen)
            {
                case Shooter98GameScreen.Menu:
                    if (row == RowNewGame)
                    {
                        Sounds.Play(Shooter98GameSound.MenuSelect);
                        NewGame();
                        return;
                    }
                    if (row == RowDifficulty)
                    {
                        CycleDifficulty(1);
                        return;
                    }
                    if (row == RowControls)
                    {
                        OpenControls();
                        return;
                    }
                    AskQuit();
                    return;
                case Shooter98GameScreen.Pause:
                    if (row == RowResume)
                    {
                        Resume();
                        return;
                    }
                    if (row == RowPauseControls)
                    {
                        OpenControls();
                        return;
                    }
                    if (cheatsListed && row == RowPauseCheats)
                    {
                        Sounds.Play(Shooter98GameSound.MenuSelect);
                        Show(Shooter98GameScreen.Cheats);
                        return;
                    }
                    Sounds.Play(Shooter98GameSound.MenuBack);
                    QuitRun();
                    return;
                case Shooter98GameScreen.Death:
                    if (row == RowRetry)
                    {
                        Sounds.Play(Shooter98GameSound.MenuSelect);
                        // Attempt feeds the seed, so a retry builds its sim from a new seed.
                        Attempt++;
                        BuildWorld();
                        Show(Shooter98GameScreen.Play);
                        return;
                    }
                    Sounds.Play(Shooter98GameSound.MenuBack);
                    QuitRun();
                    return;
            }
        }

        private void Confirm()
        {
            // After a level, LevelIndex rises, Attempt resets, and the world is dropped until the
            // briefing starts play. After the last level the shareware screen follows; PlayTick
            // has already ended the run by then. Run over returns to the menu, and shareware
            // closes the game.
            Sounds.Play(Shooter98GameSound.MenuSelect);
            switch (Screen)
            {
                case Shooter98GameScreen.LevelEnd:
                    if (LevelIndex + 1 < Def.Levels.Length)
                    {
                        LevelIndex++;
                        Attempt = 0;
                        World = null;
                        Show(Shooter98GameScreen.Briefing);
                        return;
                    }
                    World = null;
                    Show(Shooter98GameScreen.Shareware);
                    Sounds.Play(Shooter98GameSound.Shareware);
                    return;
                case Shooter98GameScreen.RunOver:
                    ShowMenu(RowNewGame);
                    return;
                case Shooter98GameScreen.Shareware:
                    Close();
                    return;
            }
        }

        private void AskQuit()
        {
            // Only raises the prompt; Tick and Render pick it up from quitAsk.
            quitAsk = true;
            Sounds.Play(Shooter98GameSound.MenuSelect);
        }

        private void AnswerQuit(bool yes)
        {
            // Yes closes the game; either answer plays the back sound.
            quitAsk = false;
            Sounds.Play(Shooter98GameSound.MenuBack);
            if (yes)
            {
                Close();
            }
        }

        private void CycleDifficulty(int step)
        {
            int count = Def.Difficulties.Length;
            // Adding count before the modulo keeps the result non-negative: with 3 difficulties,
            // stepping back from 0 gives (0 - 1 + 3) % 3 = 2.
            Difficulty = (Difficulty + step + count) % count;
            Sounds.Play(Shooter98GameSound.MenuMove);
        }

        private void OpenControls()
        {
            Sounds.Play(Shooter98GameSound.MenuSelect);
            // The opening screen is remembered so that Back returns to it.
            controlsReturn = Screen;
            Show(Shooter98GameScreen.Controls);
        }

        private void Resume()
        {
            Sounds.Play(Shooter98GameSound.Unpause);
            Show(Shooter98GameScreen.Play);
        }

        private void ShowMenu(int row)
        {
            Show(Shooter98GameScreen.Menu);
            MenuRow = row;
        }

        private void Show(Shooter98GameScreen screen)
        {
            // Every screen change passes through here. ScreenTicks restarts, both host-line caches
            // are forced to refresh, the pause menu's cheat row is decided on entry, and entering
            // play latches fire and zeroes the idle count.
            Screen = screen;
            ScreenTicks = 0;
            preRunAskedAt = int.MinValue;
            finalAskedAt = int.MinValue;
            if (screen == Shooter98GameScreen.Pause)
            {
                cheatsListed = Cheats != null && Cheats.Unlocked;
            }
            if (screen == Shooter98GameScreen.Play)
            {
                fireLatched = true;
                idleTicks = 0;
            }
        }

        private void Close()
        {
            // A second call returns at once. The quit prompt and world are cleared and the cheat
            // session ended. Closed handlers are detached before being invoked, so they fire once
            // even if they call back in.
            if (Screen == Shooter98GameScreen.Closed)
            {
                return;
            }
            quitAsk = false;
            Show(Shooter98GameScreen.Closed);
            World = null;
            Cheats?.End();
            Action closed = Closed;
            Closed = null;
            closed?.Invoke();
        }

        private void NewGame()
        {
            // Starts a run at level 0 with all run counters reset and begins a match in the cheat
            // session. The first new game of each pack shows the controls before the briefing.
            RunActive = true;
            RunPlayTicks = 0;
            RunActiveTicks = 0;
            RunDeaths = 0;
            LevelIndex = 0;
            Attempt = 0;
            awardLine = null;
            World = null;
            Cheats?.BeginMatch();
            if (!OpenFirstControls())
            {
                Show(Shooter98GameScreen.Briefing);
            }
        }

        private void StartPlay()
        {
            // Builds the world for the current level before entering play.
            BuildWorld();
            Show(Shooter98GameScreen.Play);
        }

        private void QuitRun()
        {
            // Ends the run as not completed. The run-over card appears only when EndRun says the
            // run pays; otherwise it goes back to the menu.
            bool pays = EndRun(false);
            World = null;
            if (pays)
            {
                Show(Shooter98GameScreen.RunOver);
                return;
            }
            ShowMenu(RowNewGame);
        }

        /// <summary>Close the run and report it; true when the run earns a prize summary.</summary>
        private bool EndRun(bool completed)
        {
            // Acts only on an active run and clears RunActive first. Kills and enemies come from
            // the current world, so they cover the level being played. A run with no play ticks is
            // stored in LastRun but not reported. AwardPrize exceptions are swallowed and leave no
            // award line.
            if (!RunActive)
            {
                return false;
            }
            RunActive = false;
            Shooter98GameRunResult result = new Shooter98GameRunResult
            {
                Completed = completed,
                PlaySeconds = RunActiveTicks / TickRate,
                Kills = World != null ? World.Kills : 0,
                Enemies = World != null ? World.SpawnedEnemies : 0,
                Deaths = RunDeaths,
                LevelIndex = LevelIndex,
                Difficulty = Difficulty
            };
            LastRun = result;
            awardLine = null;
            if (RunPlayTicks <= 0)
            {
                return false;
            }
            RunsReported++;
            if (Options.AwardPrize != null)
            {
                try
                {
                    awardLine = Options.AwardPrize(result);
                }
                catch (Exception)
                {
                    awardLine = null;
                }
            }
            // Whether a summary shows is decided by the prize rule, apart from what the callback
            // returned.
            return Shooter98GamePrizeRule.ShouldPay(result, Def.Prize);
        }

        private string PreRunLineCached()
        {
            // Refreshes on first use after a Show, or once HostLineTicks have passed, so the host
            // callback runs at most once per 35 ticks while the card shows. A Ticks value below
            // the stored one also forces a refresh.
            if (preRunAskedAt == int.MinValue || Ticks - preRunAskedAt >= HostLineTicks || Ticks < preRunAskedAt)
            {
                preRunAskedAt = Ticks;
                preRunLine = PreRunPrizeLine();
            }
            return preRunLine;
        }

        private string FinalLineCached()
        {
            if (finalAskedAt == int.MinValue || Ticks - finalAskedAt >= HostLineTicks || Ticks < finalAskedAt)
            {
                finalAskedAt = Ticks;
                finalLine = FinalPrizeLine();
            }
            return finalLine;
        }

        private string FinalPrizeLine()
        {
            // Without a callback, or when the callback throws, the award line from EndRun is
            // shown.
            if (Options.FinalPrizeLine == null)
            {
                return awardLine;
            }
            try
            {
                return Options.FinalPrizeLine();
            }
            catch (Exception)
            {
                return awardLine;
            }
        }

        private string PreRunPrizeLine()
        {
            // The pre-run callback is optional; with no callback, or when it throws, there is no
            // line.
            if (Options.PreRunPrizeLine == null)
            {
                return null;
            }
            try
            {
                return Options.PreRunPrizeLine();
            }
            catch (Exception)
            {
                return null;
            }
        }

        // ---- play --------------------------------------------------------

        private void BuildWorld()
        {
            // Builds a fresh sim and world for the current level, difficulty and attempt. The seed
            // adds LevelIndex * 1000 + Attempt to the option seed, so level 2 on its second try
            // uses Seed + 2001, and rebuilding with the same values reuses that seed. Throws when
            // the definition places no player or a spawn names an unknown enemy.
            Shooter98GameLevel level = Def.Levels[LevelIndex];
            Shooter98GameDifficulty difficulty = CurrentDifficulty;
            Shooter98Level grid = level.BuildGrid();
            Shooter98Sim sim = new Shooter98Sim(grid, Def.SimConfig(), Options.Seed + (ulong)(LevelIndex * 1000 + Attempt));
            Def.SetupSim(sim, difficulty);
            Shooter98Actor player = Def.SpawnPlayer(sim, level, difficulty);
            if (player == null)
            {
                throw new InvalidOperationException("the definition placed no player");
            }
            player.MaxHealth = difficulty.PlayerHealth;
            player.Health = difficulty.PlayerHealth;
            player.WeaponsOwned = 0;
            player.Weapon = -1;
            // Starting loadout: each owned slot adds its weapon bit, and the first one becomes the
            // held weapon. Its start ammo, scaled by the difficulty's permille and at least 1, is
            // added to what the player holds, capped by the ammo cap when that is positive. Two
            // weapons sharing one type with 50 each at 500 permille and cap 200 give 25, then 50,
            // starting from 0.
            foreach (Shooter98GameWeaponSlot slot in Def.Loadout)
            {
                if (!slot.StartOwned)
                {
                    continue;
                }
                player.WeaponsOwned |= 1 << slot.Weapon;
                if (player.Weapon < 0)
                {
                    player.Weapon = slot.Weapon;
                }
                int ammoType = sim.Weapons[slot.Weapon].AmmoType;
                if (ammoType >= 0 && slot.StartAmmo > 0)
                {
                    int ammo = Math.Max(1, slot.StartAmmo * difficulty.StartAmmoPermille / 1000);
                    player.Ammo[ammoType] = Math.Min(sim.AmmoCap[ammoType] > 0 ? sim.AmmoCap[ammoType] : ammo, player.Ammo[ammoType] + ammo);
                }
            }
            World = new Shooter98GameWorld { Sim = sim, Level = grid, Player = player, LevelDef = level, Difficulty = difficulty, LevelIndex = LevelIndex };
            // Cheats apply before spawning, with refill, so B carries over into each new world.
            ApplyCheatsToWorld(true);
            // The per-actor arrays are reallocated only when the sim's actor count changes, and
            // cleared otherwise.
            if (counted.Length != sim.Actors.Length)
            {
                counted = new bool[sim.Actors.Length];
                looks = new Shooter98GameActorLook[sim.Actors.Length];
                for (int i = 0; i < looks.Length; i++)
                {
                    looks[i] = new Shooter98GameActorLook();
                }
            }
            Array.Clear(counted, 0, counted.Length);
            for (int i = 0; i < level.Spawns.Length; i++)
            {
                Shooter98GameSpawn spawn = level.Spawns[i];
                // Spawns and pickups are filtered by the difficulty's skill bit.
                if ((spawn.Skills & difficulty.SkillBit) == 0)
                {
                    continue;
                }
                Shooter98GameEnemyKind kind = Def.FindEnemy(spawn.Enemy);
                if (kind == null || kind.Spawn == null)
                {
                    throw new InvalidOperationException("unknown enemy '" + spawn.Enemy + "' in level " + level.Id);
                }
                // The checks below ignore any returned index outside the actor array.
                int actor = kind.Spawn(sim, spawn.X, spawn.Z, spawn.YawDeg * 0.017453292f);
                // Ambush spawns set bit 256 of the actor's Flags.
                if (spawn.Ambush && actor >= 0 && actor < sim.Actors.Length)
                {
                    sim.Actors[actor].Flags |= 256;
                }
                // Only distinct actor indices returned by spawns count, so SpawnedEnemies matches
                // the kills ReadEvents records.
                if (actor >= 0 && actor < counted.Length && !counted[actor])
                {
                    counted[actor] = true;
                    World.SpawnedEnemies++;
                }
            }
            for (int i = 0; i < level.Pickups.Length; i++)
            {
                Shooter98GamePickupSpawn pickup = level.Pickups[i];
                if ((pickup.Skills & difficulty.SkillBit) == 0)
                {
                    continue;
                }
                int amount = pickup.Amount;
                // Health, armour and ammo amounts are scaled by permille, with a minimum of 1: 20
                // at 500 permille gives 10. Other pickups keep their amount.
                if (pickup.Kind == Shooter98PickupKind.Health || pickup.Kind == Shooter98PickupKind.Armour || pickup.Kind == Shooter98PickupKind.Ammo)
                {
                    amount = Math.Max(1, amount * difficulty.PickupPermille / 1000);
                }
                sim.AddPickup(pickup.Kind, amount, pickup.Arg, pickup.X, pickup.Z, 0.5f, 0);
            }
            // The level's populate hook runs after the standard spawns. The looks are seeded
            // afterwards from current positions and states, so the first UpdateLooks sees no
            // movement or state change left over from setup.
            level.Populate?.Invoke(World);
            for (int i = 0; i < looks.Length; i++)
            {
                looks[i].Reset();
                looks[i].PrevX = sim.Actors[i].X;
                looks[i].PrevZ = sim.Actors[i].Z;
                looks[i].PrevState = sim.Actors[i].AiState;
            }
            // All event times and view offsets restart for the new world. ResetClarity runs last
            // because it reads World.
            deathAt = -1;
            fireAt = -1;
            switchAt = -1;
            hurtAt = -1;
            pickupAt = -1;
            lastHurtSoundTick = -1000;
            bobTicks = 0;
            moving = false;
            messageUntil = -1;
            shownSlot = SlotOf(player.Weapon);
            prevSlot = shownSlot;
            lastX = player.X;
            lastZ = player.Z;
            activeYaw = player.Yaw;
            viewFootY = player.Y;
            viewWalked = viewBob = viewDip = viewDrop = 0f;
            ResetClarity(World);
        }

        private void PlayTick(in Shooter98GameInput input)
        {
            Shooter98GameWorld world = World;
            Shooter98Sim sim = world.Sim;
            Shooter98Actor player = world.Player;
            // Input reaches the player only while alive (health above zero and bit 64 of Flags
            // clear) and not dying; otherwise the sim gets no input.
            bool alive = player.Health > 0 && (player.Flags & 64) == 0;
            Shooter98SimInput simInput = Shooter98SimInput.None;
            if (alive && deathAt < 0)
            {
                simInput.Forward = input.Forward;
                simInput.Strafe = input.Strafe;
                // With mouse yaw, the sim gets an absolute yaw that combines the mouse turn with
                // the keyboard turn scaled by 0.001 * TurnRate / TickRate. Without mouse yaw, the
                // keyboard turn is passed on as is.
                if (input.MouseYaw != 0f)
                {
                    simInput.AbsoluteYaw = true;
                    simInput.Yaw = player.Yaw + input.MouseYaw + input.Turn * 0.001f * player.TurnRate / TickRate;
                }
                else
                {
                    simInput.Turn = input.Turn;
                }
                // a fire button still held from the menu does not shoot
                bool fire = input.Fire;
                if (fireLatched)
                {
                    if (fire)
                    {
                        fire = false;
                    }
                    else
                    {
                        fireLatched = false;
                    }
                }
                // Button bits are 1 for fire, 4 for use and 8 for run. A slot key selects that
                // slot's weapon only if it is owned and not already held.
                simInput.Buttons = (byte)((fire ? 1 : 0) | (input.Use ? 4 : 0) | (input.Run ? 8 : 0));
                if (input.Slot >= 0 && input.Slot < Def.Loadout.Length)
                {
                    int weapon = Def.Loadout[input.Slot].Weapon;
                    if ((player.WeaponsOwned & (1 << weapon)) != 0 && weapon != player.Weapon)
                    {
                        simInput.WeaponSelect = (sbyte)weapon;
                    }
                }
            }
            player.Input = simInput;
            float yawBefore = player.Yaw;
            // The landing dip recovers before the step, so a landing during this step can deepen
            // it again in ReadEvents.
            viewDip = Math.Max(0f, viewDip - Def.View.LandRecover);
            // The order matters: the sim steps, then RunPlayTicks advances so new lines time from
            // this tick. Events are read next, then hints run, and last the looks compare new
            // actor states with the previous tick's.
            sim.Step();
            RunPlayTicks++;
            ReadEvents(world);
            ClarityTick(world);
            UpdateLooks(sim);
            float dx = player.X - lastX;
            float dz = player.Z - lastZ;
            // Movement counts above 0.02 units per tick, which is 0.0004 squared.
            moving = dx * dx + dz * dz > 0.0004f;
            bobTicks = moving ? bobTicks + 1 : 0;
            lastX = player.X;
            lastZ = player.Z;
            StepView(sim, player, moving ? (float)Math.Sqrt(dx * dx + dz * dz) : 0f);
            bool firePressed = input.Fire && !lastFireHeld;
            bool usePressed = input.Use && !lastUseHeld;
            lastFireHeld = input.Fire;
            lastUseHeld = input.Use;
            // Activity means moving with movement input, turning more than ActiveYawRadians from
            // the last active yaw, a new fire or use press, or a slot key. The first
            // IdleLimitTicks idle ticks still count toward RunActiveTicks; after 525 they stop
            // until the player acts.
            bool active = (moving && (input.Forward != 0 || input.Strafe != 0))
                || (player.Yaw != yawBefore && Math.Abs(Shooter98Util.WrapAngle(player.Yaw - activeYaw)) > ActiveYawRadians)
                || firePressed || usePressed || input.Slot >= 0;
            if (active)
            {
                activeYaw = player.Yaw;
            }
            idleTicks = active ? 0 : idleTicks + 1;
            if (idleTicks <= IdleLimitTicks)
            {
                RunActiveTicks++;
            }
            // Level completion is checked before death, so completing on the tick the player dies
            // still ends the level. On the final level, the run ends as completed before the
            // summary shows.
            if (Def.IsLevelComplete(sim))
            {
                Sounds.Play(Shooter98GameSound.LevelEnd);
                levelSeconds = sim.Tick / TickRate;
                if (LevelIndex + 1 >= Def.Levels.Length)
                {
                    EndRun(true);
                }
                Show(Shooter98GameScreen.LevelEnd);
                return;
            }
            // The death tick is recorded once. The world keeps stepping for DeathDelayTicks before
            // the death menu opens on Retry.
            if (deathAt < 0 && (player.Health <= 0 || (player.Flags & 64) != 0))
            {
                deathAt = RunPlayTicks;
                RunDeaths++;
            }
            if (deathAt >= 0 && RunPlayTicks - deathAt >= DeathDelayTicks)
            {
                Show(Shooter98GameScreen.Death);
                MenuRow = RowRetry;
            }
        }

        /// <summary>Smooth steps, head bob, footsteps, landing dip and the death drop.</summary>
        private void StepView(Shooter98Sim sim, Shooter98Actor p, float moved)
        {
            // On the ground, the foot height eases toward the player's Y by StepUpRate per tick
            // and never lags by more than the sim's step height: a rise of 0.4 at rate 0.1 takes
            // four ticks. In the air it follows the player's Y at once.
            Shooter98GameViewTable view = Def.View;
            bool alive = p.Health > 0 && (p.Flags & 64) == 0;
            float rise = p.Y - viewFootY;
            if (p.OnGround && view.StepUpRate > 0f)
            {
                viewFootY = Math.Abs(rise) <= view.StepUpRate ? p.Y : viewFootY + (rise > 0f ? view.StepUpRate : -view.StepUpRate);
                float step = sim.Config.StepHeight;
                viewFootY = Shooter98Util.Clamp(viewFootY, p.Y - step, p.Y + step);
            }
            else
            {
                viewFootY = p.Y;
            }
            // A footstep plays each time the walked distance crosses a multiple of StepLength, for
            // example going from 1.9 to 2.1 with length 2. The bob is a rectified sine of the
            // walked distance, one hump per step, scaled by speed as a fraction of run speed. It
            // swings between minus and plus half of BobHeight times that fraction.
            if (alive && p.OnGround && moved > 0f && view.StepLength > 0f)
            {
                float walkedBefore = viewWalked;
                viewWalked += moved;
                if ((int)(viewWalked / view.StepLength) > (int)(walkedBefore / view.StepLength))
                {
                    Sounds.Play(Sounds.ShellClips[17], view.StepVolume);
                }
                float speed = Math.Min(1f, moved * TickRate / Math.Max(0.1f, p.RunSpeed));
                float wave = Math.Abs((float)Math.Sin(Math.PI * viewWalked / view.StepLength));
                viewBob = view.BobHeight * speed * (wave - 0.5f);
            }
            else
            {
                viewWalked = 0f;
                viewBob = 0f;
            }
            // After death the drop grows by DeathDrop each tick until the eye is DeathEye above
            // the feet; while alive it is zero.
            viewDrop = alive ? 0f : Math.Min(viewDrop + view.DeathDrop, Math.Max(0f, p.EyeHeight - view.DeathEye));
        }

        private float ViewEyeY(Shooter98Actor p)
        {
            // Eye height is the smoothed feet plus bob, minus dip and drop, and never less than
            // 0.1 above the player's Y.
            return Math.Max(p.Y + 0.1f, viewFootY + p.EyeHeight + viewBob - viewDip - viewDrop);
        }

        private void ReadEvents(Shooter98GameWorld w)
        {
            // Handles each event of the last sim step. Volumes fall off with distance from the
            // player, and row is the enemy definition row of a non-player actor, or -1. After the
            // kind-specific work, every event is offered to the definition's MessageKey for a pack
            // line.
            Shooter98Sim sim = w.Sim;
            Shooter98Actor player = w.Player;
            int playerIndex = player.Index;
            Shooter98SimEvent[] events = sim.Events.Items;
            for (int n = 0; n < sim.Events.Count; n++)
            {
                ref Shooter98SimEvent ev = ref events[n];
                int volume = Shooter98GameSoundBoard.VolumeAt(ev.X - player.X, ev.Z - player.Z);
                Shooter98Actor actor = ev.Actor >= 0 && ev.Actor < sim.Actors.Length ? sim.Actors[ev.Actor] : null;
                int row = actor != null && actor.Index != playerIndex && actor.Kind >= 0 && actor.Kind < kindRow.Length ? kindRow[actor.Kind] : -1;
                switch (ev.Kind)
                {
                    case Shooter98EventKind.Fire:
                        if (ev.Actor == playerIndex)
                        {
                            fireAt = sim.Tick;
                            int slot = SlotOf(ev.Arg);
                            if (slot >= 0)
                            {
                                Sounds.Play(Sounds.WeaponFire[slot], 1000);
                            }
                        }
                        else if (row >= 0)
                        {
                            Sounds.Play(Sounds.EnemyFire[row], VolumeOf(actor, player));
                            looks[ev.Actor].FireAt = sim.Tick;
                        }
                        break;
                    case Shooter98EventKind.Damage:
                        if (ev.Actor == playerIndex)
                        {
                            hurtAt = sim.Tick;
                            // The hurt sound plays only while alive, and at least 10 sim ticks
                            // after the last one.
                            if (player.Health > 0 && sim.Tick - lastHurtSoundTick >= 10)
                            {
                                lastHurtSoundTick = sim.Tick;
                                Sounds.Play(Shooter98GameSound.PlayerHurt);
                            }
                        }
                        else if (row >= 0 && actor.Health > 0 && painEveryHit[row])
                        {
                            // Final-target enemies play pain on every damage event while alive;
                            // other enemies play it in UpdateLooks when their state changes.
                            Sounds.Play(Sounds.EnemyPain[row], VolumeOf(actor, player));
                        }
                        TargetLines(in ev, row, playerIndex);
                        break;
                    case Shooter98EventKind.Death:
                        if (ev.Actor == playerIndex)
                        {
                            Sounds.Play(Shooter98GameSound.PlayerDeath);
                        }
                        else if (actor != null)
                        {
                            looks[ev.Actor].DeathAt = sim.Tick;
                            if (row >= 0)
                            {
                                Sounds.Play(Sounds.EnemyDeath[row], VolumeOf(actor, player));
                            }
                            // Only actors counted at spawn add to Kills.
                            if (ev.Actor < counted.Length && counted[ev.Actor])
                            {
                                w.Kills++;
                            }
                            TargetLines(in ev, row, playerIndex);
                        }
                        break;
                    case Shooter98EventKind.Explode:
                        Sounds.Play(Sounds.ShellClips[13], volume);
                        break;
                    case Shooter98EventKind.NoAmmo:
                        if (ev.Actor == playerIndex)
                        {
                            Sounds.Play(Shooter98GameSound.NoAmmo);
                        }
                        break;
                    case Shooter98EventKind.WeaponSwitch:
                        if (ev.Actor == playerIndex)
                        {
                            prevSlot = shownSlot;
                            shownSlot = SlotOf(ev.Arg);
                            switchAt = sim.Tick;
                            Sounds.Play(Shooter98GameSound.WeaponSwitch);
                        }
                        break;
                    case Shooter98EventKind.Pickup:
                        if (ev.Actor == playerIndex)
                        {
                            pickupAt = sim.Tick;
                            OnPickup(sim, ev.Other);
                        }
                        break;
                    case Shooter98EventKind.MoverStart:
                    case Shooter98EventKind.MoverReverse:
                        Sounds.Play(Sounds.ShellClips[11], volume);
                        if (ev.Kind == Shooter98EventKind.MoverStart)
                        {
                            MoverLine(ev.Other, ev.Arg);
                        }
                        break;
                    case Shooter98EventKind.Switch:
                        Sounds.Play(Shooter98GameSound.Switch);
                        // A switch hit by the player posts its own done line if it has one,
                        // otherwise the shared switch key.
                        if (ev.Actor == playerIndex && !SwitchLine(ev.Other) && switchKey != null)
                        {
                            Post(switchKey, default);
                        }
                        break;
                    case Shooter98EventKind.Locked:
                        if (ev.Actor == playerIndex)
                        {
                            BriefMessage(lockedKey, default);
                            Sounds.Play(Shooter98GameSound.Locked);
                        }
                        break;
                    case Shooter98EventKind.ExitLocked:
                        BriefMessage(exitLockedKey, default);
                        Sounds.Play(Shooter98GameSound.Locked);
                        break;
                    case Shooter98EventKind.Land:
                        if (ev.Actor == playerIndex)
                        {
                            // The landing dip scales with the event's Arg up to 1200, so 600 gives
                            // half of LandDip. It never lowers a dip that is already deeper.
                            viewDip = Math.Max(viewDip, Def.View.LandDip * Math.Min(1f, ev.Arg / 1200f));
                        }
                        break;
                }
                string packKey = Def.MessageKey(in ev);
                if (packKey != null)
                {
                    PackLine(packKey, ev.Kind);
                }
            }
        }

        private void OnPickup(Shooter98Sim sim, int slot)
        {
            // The event's Other is a pickup index, and indices out of range are ignored. Health,
            // armour and ammo give minor lines with the amount. Keys and weapons queue held lines;
            // a weapon uses its slot's own key, or the shared key with the weapon name. A weapon
            // outside the loadout gives no line.
            if (slot < 0 || slot >= sim.Pickups.Length)
            {
                return;
            }
            Shooter98Pickup pickup = sim.Pickups[slot];
            switch (pickup.Kind)
            {
                case Shooter98PickupKind.Health:
                    MinorMessage(healthPickupKey, Shooter98GameTextArg.Int(pickup.Amount));
                    Sounds.Play(Shooter98GameSound.Pickup);
                    return;
                case Shooter98PickupKind.Armour:
                    MinorMessage(armourPickupKey, Shooter98GameTextArg.Int(pickup.Amount));
                    Sounds.Play(Shooter98GameSound.Pickup);
                    return;
                case Shooter98PickupKind.Ammo:
                    MinorMessage(ammoPickupKey, Shooter98GameTextArg.Int(pickup.Amount));
                    Sounds.Play(Shooter98GameSound.Pickup);
                    return;
                case Shooter98PickupKind.Key:
                    Post(keyPickupKey, default);
                    Sounds.Play(Shooter98GameSound.Pickup);
                    return;
                case Shooter98PickupKind.Weapon:
                    int weaponSlot = SlotOf(pickup.Arg);
                    if (weaponSlot >= 0 && weaponPickupKeys[weaponSlot] != null)
                    {
                        Post(weaponPickupKeys[weaponSlot], default);
                    }
                    else if (weaponSlot >= 0)
                    {
                        Post(weaponPickupKey, Shooter98GameTextArg.Key(weaponNameKeys[weaponSlot]));
                    }
                    Sounds.Play(Shooter98GameSound.WeaponPickup);
                    return;
                default:
                    Sounds.Play(Shooter98GameSound.Pickup);
                    return;
            }
        }

        private void UpdateLooks(Shooter98Sim sim)
        {
            // Tracks per-actor state changes after each step and skips inactive actors. Entering
            // AiState 1 records the alert time, and plays the wake sound only when coming from
            // state 0. Entering state 4 records the pain time, and plays pain only for enemies not
            // flagged in painEveryHit, since ReadEvents already covers those.
            Shooter98Actor[] actors = sim.Actors;
            for (int i = 0; i < actors.Length; i++)
            {
                Shooter98Actor actor = actors[i];
                Shooter98GameActorLook look = looks[i];
                if (!actor.Active)
                {
                    continue;
                }
                int state = actor.AiState;
                if (state == 1 && look.PrevState != 1)
                {
                    look.AlertAt = sim.Tick;
                    int row = actor.Kind >= 0 && actor.Kind < kindRow.Length ? kindRow[actor.Kind] : -1;
                    if (row >= 0 && look.PrevState == 0)
                    {
                        Sounds.Play(Sounds.EnemyWake[row], VolumeOf(actor, World.Player));
                    }
                }
                if (state == 4 && look.PrevState != 4)
                {
                    look.PainAt = sim.Tick;
                    int row = actor.Kind >= 0 && actor.Kind < kindRow.Length && actor.Index != World.Player.Index ? kindRow[actor.Kind] : -1;
                    if (row >= 0 && !painEveryHit[row])
                    {
                        Sounds.Play(Sounds.EnemyPain[row], VolumeOf(actor, World.Player));
                    }
                }
                float dx = actor.X - look.PrevX;
                float dz = actor.Z - look.PrevZ;
                // Movement uses the same 0.0004 squared threshold as the player. Position and
                // state are stored for the next tick.
                look.Moving = dx * dx + dz * dz > 0.0004f;
                look.PrevState = state;
                look.PrevX = actor.X;
                look.PrevZ = actor.Z;
            }
        }

        private static int VolumeOf(Shooter98Actor a, Shooter98Actor p)
        {
            // Sound volume from the actor's offset to the player.
            return Shooter98GameSoundBoard.VolumeAt(a.X - p.X, a.Z - p.Z);
        }

        public int SlotOf(int weapon)
        {
            // Loadout slot holding the weapon id, or -1 when none does; the first match wins.
            Shooter98GameWeaponSlot[] loadout = Def.Loadout;
            for (int i = 0; i < loadout.Length; i++)
            {
                if (loadout[i].Weapon == weapon)
                {
                    return i;
                }
            }
            return -1;
        }

        private static int PoseSince(int simTicksAgo)
        {
            // Sim ticks since an event, converted to pose ticks, or -1 when the event is in the
            // future or past LongAgo. 70 ticks give 30; from 150 ticks on the result would be 64
            // or more, so it is -1.
            if (simTicksAgo < 0)
            {
                return -1;
            }
            int pose = simTicksAgo * PoseRate / TickRate;
            return pose < LongAgo ? pose : -1;
        }

        public ulong StateHash()
        {
            // Folds the screen, menu, run counters and, with a world, the sim's own hash and the
            // kill counts into one value. Message state, view smoothing and sounds are not folded
            // in, so they never change it.
            ulong h = 1469598103934665603ul;
            h = Mix(h, (ulong)(int)Screen);
            h = Mix(h, (ulong)Ticks);
            h = Mix(h, (ulong)ScreenTicks);
            h = Mix(h, (ulong)MenuRow);
            h = Mix(h, (ulong)Difficulty);
            h = Mix(h, (ulong)LevelIndex);
            h = Mix(h, (ulong)Attempt);
            h = Mix(h, (ulong)RunPlayTicks);
            h = Mix(h, (ulong)RunDeaths);
            // deathAt goes through uint, so -1 is folded in as 4294967295.
            h = Mix(h, (uint)deathAt);
            // An open quit prompt folds in one more fixed value.
            if (quitAsk)
            {
                h = Mix(h, 20821ul);
            }
            if (World != null)
            {
                h = Mix(h, World.Sim.StateHash());
                h = Mix(h, (ulong)World.Kills);
                h = Mix(h, (ulong)World.SpawnedEnemies);
            }
            return h;
        }

        private static ulong Mix(ulong h, ulong v)
        {
            // Each value is XORed in, multiplied by a fixed odd constant, and the high bits are
            // folded down with a 29-bit shift.
            h ^= v;
            h *= 1099511628211ul;
            return h ^ (h >> 29);
        }
    }
}
