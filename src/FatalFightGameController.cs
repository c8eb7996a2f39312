/*
 * Builds everything the host draws for the current screen, keeps the cheat session, and holds the
 * controller's layout constants, state, constructor, events and host queries. Layout is lazy: step
 * code and TypeCheat set labelsDirty, StepFrame also sets it when LayoutSignature changes, and the
 * next read of Labels, Portraits, SelectSides or SelectLocked clears and refills all four lists
 * through BuildLayout and bumps LayoutVersion. Label X values are offsets from the anchor, so
 * centre-anchored X is measured from the screen middle. ChosenLevel and HowToPlaySeen live in the
 * session memory object passed to the constructor, so a caller that passes the same object to a
 * later controller keeps them.
 */
namespace InternetCafeIdle {
    public sealed partial class FatalFightGameController {
        // ----- CHEATS -----

        /// <summary>Index of the cheats item in the pause menu when cheats are listed.</summary>
        public const int PauseCheatsItem = 1;

        /// <summary>How long a cheat toggle's message stays up: two seconds.</summary>
        public const int CheatMessageFrames = 120;

        /// <summary>Where the cheat message sits on the fight screen.</summary>
        public const int CheatMessageY = 44;
        /// <summary>Test seam overriding whether cheats are unlocked.</summary>
        public System.Func<bool> CheatsUnlockedOverride;

        /// <summary>
        /// Created on first read of Cheats; code here always goes through that property rather than
        /// this field.
        /// </summary>
        private LicenceCheatSession cheats;
        /// <summary>
        /// Snapshot of Cheats.Unlocked taken by Go on each entry to Paused; it decides whether the
        /// pause menu has three items or two, and which index means quit.
        /// </summary>
        private bool cheatsListed;
        /// <summary>
        /// Localisation key of the on/off message set by the last accepted TypeCheat; null until a
        /// cheat is first toggled.
        /// </summary>
        private string cheatMessageKey;
        /// <summary>
        /// Name key of the cheat that message is about, passed as the message's argument.
        /// </summary>
        private string cheatMessageName;

        // ----- LAYOUT AND TIMING -----

        private const int HelpY = 224;
        public const int PortraitWidth = 56;
        public const int PortraitHeight = 64;
        public const int PortraitGap = 8;
        public const int PortraitTop = 40;
        public const int SelectSideEdge = 8;
        public const int SelectSideTop = 48;
        public const int SelectSideRoom = 104;
        public const int VersusPortraitWidth = 80;
        public const int VersusPortraitHeight = 96;
        public const int VersusEdge = 16;
        public const int MoveListCount = 3;
        public const int PausePanelTop = 8;
        public const int PausePanelHeight = 156;
        public const int PausePanelWidth = 360;
        public const int LegendFightTop = 218;
        public const int LegendFightHeight = 22;
        public const int LegendPauseTop = 194;
        public const int LegendPauseHeight = 40;
        public const int LegendEdge = 10;
        public const int LegendRowA = 1;
        public const int LegendRowB = 11;
        public const int LegendPauseRowA = 3;
        public const int LegendPauseRowB = 16;
        public const int LegendRowC = 28;
        public const int LegendCap = 10;
        public const int LegendCapGap = 2;
        public const int LegendEnterCap = 30;
        public const int DifficultyPanelTop = 46;
        public const int DifficultyPanelHeight = 150;
        public const int DifficultyRowTop = 56;
        public const int DifficultyRowPitch = 40;
        /// <summary>
        /// One step is 1,000,000 units and a second is 60,000,000, so 60 steps a second: a 1/60 s
        /// frame banks exactly one step, and the 0.1 s clamp below banks 6,000,000 units, which is
        /// exactly MaxStepsPerTick steps.
        /// </summary>
        public const long UnitsPerFrame = 1000000L;
        public const double UnitsPerSecond = 6e+07;
        public const double MaxDeltaSeconds = 0.1;
        public const int MaxStepsPerTick = 6;
        /// <summary>
        /// Counted in steps at 60 a second, so 180 is three seconds; the same holds for
        /// VersusFrames and GameOverFrames.
        /// </summary>
        public const int BootFrames = 180;
        public const int VersusFrames = 180;
        /// <summary>
        /// In seconds; StepContinue and ContinueSecondsLeft multiply by 60 to compare with
        /// ScreenFrames.
        /// </summary>
        public const int ContinueSeconds = 10;
        public const int GameOverFrames = 180;
        public const int MatchOverFrames = 45;
        /// <summary>
        /// 24 steps, 0.4 s: how long a confirm screen swallows Enter and Escape, and the gap
        /// LadderEscapeBlocked enforces between Escapes on the versus card.
        /// </summary>
        public const int ConfirmDelayFrames = 24;
        /// <summary>
        /// Width of the select grid; Up and Down move the cursor by this many cells, Left and Right
        /// wrap through the whole list.
        /// </summary>
        public const int SelectColumns = 3;
        public const string BossHudName = "GATE WARDEN";
        public const FatalFightCpuLevel BaseLevel = FatalFightCpuLevel.Normal;
        /// <summary>
        /// Steps after the first hit, block or throw before an unpinned legend starts fading.
        /// </summary>
        public const int LegendHoldFrames = 120;
        /// <summary>
        /// Doubles as the legend's full shade: LegendShade returns 16 while shown and counts down
        /// one per step once the fade starts.
        /// </summary>
        public const int LegendFadeFrames = 16;
        public const int LegendCoverHoldFrames = 20;

        /// <summary>
        /// Fighters are referred to everywhere by their index in this roster.
        /// </summary>
        private readonly FatalFightRoster roster;
        /// <summary>
        /// Polled once per Tick for held state and new presses.
        /// </summary>
        private readonly IFatalFightKeySource keys;
        private readonly FatalFightSessionMemory session;
        /// <summary>
        /// Boss fighter built from the roster on the first boss match and reused for every later
        /// one.
        /// </summary>
        private FatalFightFighterTuning bossTuning;
        /// <summary>
        /// Roster indices the player may pick, in the order the select grid and Controls pages show
        /// them.
        /// </summary>
        private readonly int[] available;
        /// <summary>
        /// Shareware leaves out Arcade, so menu indices differ between builds; BackToMainMenu looks
        /// items up by value for this reason.
        /// </summary>
        private readonly FatalFightMenuItem[] mainItems;
        /// <summary>
        /// Banked time in units; Tick leaves less than one step's worth here after it runs.
        /// </summary>
        private long accumulator;
        public readonly bool Shareware;
        public readonly int Width;
        public readonly uint Seed;
        /// <summary>
        /// When set, StepFight replaces the CPU's input with the default (no bits) each step.
        /// </summary>
        internal bool TestIdleOpponent;
        /// <summary>
        /// Next arena for a full-game Versus match, cycling 0, 1, 2.
        /// </summary>
        private int versusArenaNext;
        /// <summary>
        /// ScreenFrames at the last Escape the versus card held off; reset to Int32.MinValue / 2 so
        /// ScreenFrames minus it is about a billion, far past the delay, without overflowing.
        /// </summary>
        private int versusEscapeFrame;
        /// <summary>
        /// Whether the tutorial legend is up; it is only cleared once the fade reaches shade 0.
        /// </summary>
        private bool legendOn;
        /// <summary>
        /// Set when the player turns the legend on with Enter; UpdateLegend never starts a fade on
        /// a pinned legend.
        /// </summary>
        private bool legendPinned;
        /// <summary>
        /// Chosen when the shareware screen opens: true when it came from quitting, so leaving it
        /// quits; false after a Versus result, so it returns to the menu.
        /// </summary>
        private bool sharewareClosesGame;

        /// <summary>
        /// CheatsUnlockedOverride is handed over only when the session is created, so it has to be
        /// assigned before the first read of Cheats to have an effect.
        /// </summary>
        public LicenceCheatSession Cheats => cheats ??
            (cheats = new LicenceCheatSession(LicenceCheatTable.FatalFight, CheatsUnlockedOverride));

        /// <summary>
        /// Feeds one typed character to the cheat session, but only during a live fight. When the
        /// character completes a toggle, the new flags go straight onto the running fighters, the
        /// ladder is marked, and an on or off message is shown for CheatMessageFrames steps; any
        /// other character returns None and changes nothing here.
        /// </summary>
        public LicenceCheat TypeCheat(char c) {
            if (Closed || Screen != FatalFightScreen.Fight || Sim == null) return LicenceCheat.None;
            var type = Cheats.Type(c);
            if (type == LicenceCheat.None) return type;
            ApplyCheats();
            MarkLadderCheat();
            // Read after Type, so the message reports the state the toggle just produced.
            cheatMessageKey = Cheats.IsOn(type) ? "licences.cheats.on" : "licences.cheats.off";
            cheatMessageName = Cheats.Codes.NameKey(type);
            // The end frame also feeds the cheat layout signature, so toggling the same cheat
            // twice still rebuilds the text, and the message disappears when Frame reaches it.
            cheatMessageUntil = Frame + CheatMessageFrames;
            labelsDirty = true;
            return type;
        }

        /// <summary>The two strings a cheat can put on the fight screen.</summary>
        public static bool IsCheatMessageLabel(FatalFightLabel label) =>
            label.Key == "licences.cheats.on" || label.Key == "licences.cheats.off";

        /// <summary>
        /// Only on the fight screen; the message is not drawn on the pause or cheats screens even
        /// while its time runs.
        /// </summary>
        private bool CheatMessageShown =>
            Screen == FatalFightScreen.Fight && cheatMessageKey != null && Frame < cheatMessageUntil;

        /// <summary>
        /// Sticky for the whole ladder: once a cheat is used in any of its matches, nothing here
        /// clears the mark, and ReportMatch copies it into LadderCheated.
        /// </summary>
        private void MarkLadderCheat() {
            if (Mode == FatalFightMode.Arcade && Ladder != null && Cheats.UsedThisMatch) Ladder.CheatUsed = true;
        }

        /// <summary>
        /// Cheat A protects the player's fighter 0 from damage; cheat B makes fighter 1, the CPU,
        /// finish on a hit. Runs at match start and after every toggle.
        /// </summary>
        private void ApplyCheats() {
            if (Sim == null) return;
            Sim.Fighters[0].CheatNoDamage = Cheats.AOn;
            Sim.Fighters[1].CheatFinishOnHit = Cheats.BOn;
        }

        /// <summary>The cheat message, the pause menu's cheat item and the cheat
        /// screen's toggles, folded into the layout signature.</summary>
        private int CheatLayoutSignature() => ((CheatMessageShown
            ? 1 + (cheatMessageKey == "licences.cheats.on" ? 2 : 0) + (cheatMessageUntil & 0xFFFF) * 4
            : 0) * 31 + (cheatsListed ? 1 : 0)) * 31 +
            (Screen == FatalFightScreen.Cheats
                ? (Cheats.AOn ? 1 : 0) + (Cheats.BOn ? 2 : 0)
                : 0);

        /// <summary>
        /// Leaving the cheats screen puts the pause cursor back on the cheats item, index 1.
        /// </summary>
        private void StepCheats() {
            if (Pressed(FatalFightKey.Escape) || Pressed(FatalFightKey.Enter)) {
                Cursor = 1;
                Go(FatalFightScreen.Paused);
            }
        }

        /// <summary>
        /// Called last when building the fight screen, after the legend or its corner hint.
        /// </summary>
        private void BuildCheatMessage() {
            if (CheatMessageShown) Centre(cheatMessageKey, CheatMessageY, FatalFightLabelStyle.Small, K(cheatMessageName));
        }

        private void BuildCheats() {
            Centre("licences.cheats.title", 14, FatalFightLabelStyle.Heading);
            CheatRow(LicenceCheat.A, CheatMessageY);
            CheatRow(LicenceCheat.B, 62);
            Centre("licences.cheats.hint", 92, FatalFightLabelStyle.Small);
            Centre("licences.cheats.back", 146, FatalFightLabelStyle.Small);
        }

        /// <summary>
        /// The row's arguments are the typed code as literal text, the cheat's name key, and the
        /// key for its current on or off state.
        /// </summary>
        private void CheatRow(LicenceCheat cheat, int y) => Centre("licences.cheats.row", y, FatalFightLabelStyle.Item,
            new FatalFightLabelArg { Text = Cheats.Codes.Code(cheat) },
            K(Cheats.Codes.NameKey(cheat)),
            K(Cheats.IsOn(cheat) ? "licences.cheats.state_on" : "licences.cheats.state_off"));

        /// <summary>
        /// Rises by one on each rebuild, so the host can compare it with the value it last saw
        /// instead of diffing the lists.
        /// </summary>
        public int LayoutVersion { get; private set; }

        /// <summary>
        /// The same list instance is cleared and refilled on each rebuild, so a reference kept by
        /// the host changes contents after the next rebuild.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<FatalFightLabel> Labels {
            get {
                EnsureLayout();
                return labels;
            }
        }

        public System.Collections.Generic.IReadOnlyList<FatalFightPortraitSlot> Portraits {
            get {
                EnsureLayout();
                return portraits;
            }
        }

        /// <summary>The side niches beside the select grid.</summary>
        public System.Collections.Generic.IReadOnlyList<FatalFightPortraitSlot> SelectSides {
            get {
                EnsureLayout();
                return sidePortraits;
            }
        }

        /// <summary>Roster members the player cannot pick, drawn dimmed.</summary>
        public System.Collections.Generic.IReadOnlyList<FatalFightPortraitSlot> SelectLocked {
            get {
                EnsureLayout();
                return lockedPortraits;
            }
        }

        /// <summary>
        /// Folds every value the text depends on into one number, each step multiplied by 31;
        /// StepFrame compares it after every step and marks the layout dirty on a change.
        /// ScreenFrames is left out, so a screen does not rebuild each step; on Continue only the
        /// seconds left change, so the text rebuilds once a second.
        /// </summary>
        private int LayoutSignature() => ((((((((
            (int)Screen * 31 + Cursor) * 31 + (int)ChosenLevel) * 31 +
            (Screen == FatalFightScreen.Fight ? (LegendShade > 0 ? 1 : 0) + (MatchReported ? 2 : 0) : 0)) * 31 + Page) * 31 +
            SelectStep) * 31 + SelectCursor) * 31 +
            (Screen == FatalFightScreen.Continue ? ContinueSecondsLeft : 0)) * 31 +
            CheatLayoutSignature()) * 31 + (Ladder?.Step ?? -1);
        /// <summary>Rebuilds the text only when something that text depends on
        /// changes.</summary>
        private void EnsureLayout() {
            // The flag is cleared before building, so only a later change marks the layout dirty
            // again.
            if (!labelsDirty) return;
            labelsDirty = false;
            labels.Clear();
            portraits.Clear();
            sidePortraits.Clear();
            lockedPortraits.Clear();
            BuildLayout();
            LayoutVersion++;
        }

        /// <summary>
        /// X is an offset from the anchor: centre-anchored labels measure it from the screen
        /// middle, and the right-anchored labels in this file pass negative values such as -16.
        /// </summary>
        private void Add(string key, FatalFightAnchor anchor, int x, int y, FatalFightLabelStyle style, params FatalFightLabelArg[] args) {
            labels.Add(new FatalFightLabel { Key = key, Args = args, Anchor = anchor, X = x, Y = y, Style = style });
        }

        private void Centre(string key, int y, FatalFightLabelStyle style, params FatalFightLabelArg[] args) {
            Add(key, FatalFightAnchor.Centre, 0, y, style, args);
        }

        /// <summary>
        /// A label that carries a slot and no key or arguments; its text is not chosen here.
        /// </summary>
        private void AddSlot(FatalFightLabelSlot slot, int y, FatalFightLabelStyle style) {
            labels.Add(new FatalFightLabel {
                Slot = slot,
                Args = System.Array.Empty<FatalFightLabelArg>(),
                Anchor = FatalFightAnchor.Centre,
                Y = y,
                Style = style
            });
        }

        /// <summary>
        /// Wraps a key as an argument, so one localised string can embed another, such as a
        /// fighter's name.
        /// </summary>
        private static FatalFightLabelArg K(string key) => FatalFightLabelArg.FromKey(key);

        private string NameKey(int fighter) => FatalFightGameText.FighterName(roster[fighter].Id);

        /// <summary>
        /// A boss match shows the boss's own name, because StartMatch swaps the opponent's roster
        /// entry for the boss tuning.
        /// </summary>
        private string OpponentNameKey() => Boss ? "fatalfight.fighter.boss.name" : NameKey(OpponentFighter);

        /// <summary>
        /// Dispatches on the same screens StepFrame steps; a screen with no case here gets no
        /// labels.
        /// </summary>
        private void BuildLayout() {
            switch (Screen) {
                case FatalFightScreen.Boot:
                    Centre("fatalfight.boot.publisher", 92, FatalFightLabelStyle.Heading);
                    Centre("fatalfight.boot.presents", 112, FatalFightLabelStyle.Body);
                    Centre("fatalfight.boot.notice", 210, FatalFightLabelStyle.Small);
                    Centre("fatalfight.title.version", 224, FatalFightLabelStyle.Small);
                    break;
                case FatalFightScreen.Title:
                    Centre("fatalfight.title.tagline", 150, FatalFightLabelStyle.Body);
                    Centre("fatalfight.title.press_enter", 178, FatalFightLabelStyle.Item);
                    if (Shareware) Centre("fatalfight.title.shareware", 200, FatalFightLabelStyle.Small);
                    Centre("fatalfight.title.copyright", 212, FatalFightLabelStyle.Small);
                    Centre("fatalfight.title.help", 224, FatalFightLabelStyle.Hint);
                    break;
                case FatalFightScreen.MainMenu:
                    BuildMainMenu();
                    break;
                case FatalFightScreen.Controls:
                    BuildControls();
                    break;
                case FatalFightScreen.FighterSelect:
                    BuildSelect();
                    break;
                case FatalFightScreen.VersusCard:
                    BuildVersus();
                    break;
                case FatalFightScreen.Fight:
                    // The full legend while it has any shade; otherwise, until the match is
                    // reported, the corner hint that says Enter brings it back.
                    if (LegendShade > 0) BuildLegend();
                    else if (!MatchReported) BuildLegendCorner();
                    BuildCheatMessage();
                    break;
                case FatalFightScreen.Cheats:
                    BuildCheats();
                    break;
                case FatalFightScreen.Paused:
                    BuildPause();
                    break;
                case FatalFightScreen.Difficulty:
                    BuildDifficulty();
                    break;
                case FatalFightScreen.HowToPlay:
                    BuildHowToPlay();
                    break;
                case FatalFightScreen.Result:
                    BuildResult();
                    break;
                case FatalFightScreen.Continue:
                    // The seconds left appear in the text, which is why the layout signature
                    // includes them on this screen.
                    Centre("fatalfight.continue.title", 96, FatalFightLabelStyle.Big, FatalFightLabelArg.FromNumber(ContinueSecondsLeft));
                    Centre("fatalfight.continue.help", 224, FatalFightLabelStyle.Hint);
                    break;
                case FatalFightScreen.GameOver:
                    Centre("fatalfight.gameover.title", 100, FatalFightLabelStyle.Title);
                    break;
                case FatalFightScreen.Ending:
                    Centre("fatalfight.ending.title", 14, FatalFightLabelStyle.Title);
                    // Each fighter has its own ending line, with the fighter's name as its
                    // argument.
                    Centre(FatalFightGameText.EndingLineFor(roster[PlayerFighter].Id), CheatMessageY, FatalFightLabelStyle.Body, K(NameKey(PlayerFighter)));
                    AddSlot(FatalFightLabelSlot.LadderBonus, 62, FatalFightLabelStyle.Body);
                    Centre("fatalfight.ending.press_enter", 224, FatalFightLabelStyle.Hint);
                    break;
                case FatalFightScreen.Shareware:
                    Centre("fatalfight.shareware.title", 30, FatalFightLabelStyle.Heading);
                    Centre("fatalfight.shareware.full_version", 70, FatalFightLabelStyle.Body);
                    Centre("fatalfight.shareware.feature_fighters", 92, FatalFightLabelStyle.Small);
                    Centre("fatalfight.shareware.feature_arenas", 108, FatalFightLabelStyle.Small);
                    Centre("fatalfight.shareware.feature_arcade", 124, FatalFightLabelStyle.Small);
                    Centre("fatalfight.shareware.retail", 152, FatalFightLabelStyle.Body);
                    Centre("fatalfight.shareware.press_enter", 224, FatalFightLabelStyle.Hint);
                    break;
            }
        }

        /// <summary>
        /// Rows start at y 96, 18 apart: in shareware the three items sit at 96, 114 and 132, and
        /// the row at Cursor is drawn selected.
        /// </summary>
        private void BuildMainMenu() {
            for (int i = 0; i < mainItems.Length; i++) {
                string key = mainItems[i] == FatalFightMenuItem.Arcade ? "fatalfight.menu.arcade" :
                    mainItems[i] == FatalFightMenuItem.Versus ? "fatalfight.menu.versus" :
                    mainItems[i] == FatalFightMenuItem.Controls ? "fatalfight.menu.controls" :
                    "fatalfight.menu.quit";
                Centre(key, 96 + i * 18, i == Cursor ? FatalFightLabelStyle.ItemSelected : FatalFightLabelStyle.Item);
            }
            if (Shareware) Centre("fatalfight.title.shareware", 200, FatalFightLabelStyle.Small);
            Centre("fatalfight.menu.help", 224, FatalFightLabelStyle.Hint);
        }

        private void BuildControls() {
            if (Page == 0) {
                Centre("fatalfight.controls.title", 24, FatalFightLabelStyle.Heading);
                // Each row pairs a key name with the action it performs.
                string[,] keyRows = {
                    { "fatalfight.controls.key.arrows", "fatalfight.controls.action.move" },
                    { "fatalfight.controls.key.back", "fatalfight.controls.action.block" },
                    { "fatalfight.controls.key.a", "fatalfight.controls.action.light_punch" },
                    { "fatalfight.controls.key.s", "fatalfight.controls.action.heavy_punch" },
                    { "fatalfight.controls.key.z", "fatalfight.controls.action.light_kick" },
                    { "fatalfight.controls.key.x", "fatalfight.controls.action.heavy_kick" },
                    { "fatalfight.controls.key.esc", "fatalfight.controls.action.pause" }
                };
                // Seven rows from y 56, 20 apart, the key name at x 24 and the action at x 112.
                for (int i = 0; i < keyRows.GetLength(0); i++) {
                    Add(keyRows[i, 0], FatalFightAnchor.Left, 24, 56 + i * 20, FatalFightLabelStyle.Body);
                    Add(keyRows[i, 1], FatalFightAnchor.Left, 112, 56 + i * 20, FatalFightLabelStyle.Body);
                }
            } else {
                // Page p above 0 shows available[p - 1]; ControlsPageCount is one more than the
                // available count, so every pickable fighter gets a page.
                string fighter = roster[available[Page - 1]].Id;
                Centre("fatalfight.controls.moves_title", 24, FatalFightLabelStyle.Heading, K(FatalFightGameText.FighterName(fighter)));
                Centre(FatalFightGameText.FighterStyle(fighter), 42, FatalFightLabelStyle.Small);
                for (int row = 0; row < MoveListCount; row++) {
                    Add(MoveName(available[Page - 1], row), FatalFightAnchor.Left, 24, 70 + row * 38, FatalFightLabelStyle.Item);
                    Add(MoveInput(available[Page - 1], row), FatalFightAnchor.Left, 32, 86 + row * 38, FatalFightLabelStyle.Small);
                }
            }
            // Page numbers are shown counting from 1.
            Centre("fatalfight.controls.page", 204, FatalFightLabelStyle.Small,
                FatalFightLabelArg.FromNumber(Page + 1), FatalFightLabelArg.FromNumber(ControlsPageCount));
            Centre("fatalfight.controls.help", 224, FatalFightLabelStyle.Hint);
        }

        /// <summary>
        /// Lays out the pickable fighters as a grid, the locked ones as dimmed cells in their
        /// roster positions, and either two side niches or a caption for the fighter under the
        /// cursor.
        /// </summary>
        private void BuildSelect() {
            Centre(SelectStep == 0 ? "fatalfight.select.title" : "fatalfight.select.opponent", 18, FatalFightLabelStyle.Heading);
            int n = available.Length;
            // Sized by the full roster so a narrowed shareware grid keeps the full layout; with 5
            // fighters this gives 3 columns.
            int columns = System.Math.Min(SelectColumns, System.Math.Max(n, roster.Count));
            // Same sizes as PortraitWidth and PortraitGap: with 3 columns, 3 * 56 + 2 * 8 = 184
            // pixels.
            int gridWidth = columns * 56 + (columns - 1) * 8;
            int gridX = (Width - gridWidth) / 2;
            for (int cell = 0; cell < n; cell++) {
                int fighter = available[cell];
                // With the whole roster pickable, cells run in order; with a narrowed set each
                // fighter keeps its roster position, so roster index 3 of 5 lands at column 0, row
                // 1.
                int slot = n == roster.Count ? cell : fighter;
                bool picked = SelectStep == 1 && fighter == PlayerFighter;
                // On the opponent step, the player's own fighter under the cursor
                // shows its alternate palette.
                int palette = SelectStep == 1 && picked && cell == SelectCursor ? AltPalette(fighter) : 0;
                // Rows are 72 apart from y 40; at Width 320 with 184-wide grid, gridX is 68, so
                // the cell at column 0, row 1 sits at (68, 112).
                portraits.Add(new FatalFightPortraitSlot {
                    Fighter = fighter,
                    Palette = palette,
                    X = gridX + (slot % columns) * (PortraitWidth + PortraitGap),
                    Y = 40 + (slot / columns) * 72,
                    Width = PortraitWidth,
                    Height = PortraitHeight,
                    Cursor = cell == SelectCursor,
                    PickedByPlayer = picked
                });
            }
            // Roster members the player cannot pick keep their grid cells, dimmed.
            for (int slot = 0; slot < roster.Count && n < roster.Count; slot++) {
                // Skips pickable fighters so each locked roster member gets exactly one dimmed
                // cell.
                if (System.Array.IndexOf(available, slot) >= 0) continue;
                // Placed with the same formula as the pickable cells, so the two lists never
                // overlap.
                lockedPortraits.Add(new FatalFightPortraitSlot {
                    Fighter = slot,
                    X = gridX + (slot % columns) * (PortraitWidth + PortraitGap),
                    Y = 40 + (slot / columns) * 72,
                    Width = PortraitWidth,
                    Height = PortraitHeight
                });
            }
            // The roster index under the cursor, not the cell index.
            int cursor = available[SelectCursor];
            // Niches need 104 pixels on each side of the grid: at Width 320 the margin is 68, so
            // the caption below is used; at 400 it is 108 and niches are drawn.
            if ((Width - gridWidth) / 2 >= SelectSideRoom) {
                // On the opponent step, choosing the player's own fighter as opponent shows it in
                // its alternate palette, as the grid cell does.
                bool pickedSide = SelectStep == 1 && cursor == PlayerFighter;
                // Left niche: the cursor's fighter on the first step, then the player's chosen
                // fighter.
                SideNiche(SelectStep == 0 ? cursor : PlayerFighter, SelectStep == 0 ? 0 : PlayerPalette,
                    SelectSideEdge);
                // Right niche: empty (-1) on the first step, then the opponent under the cursor.
                SideNiche(SelectStep == 0 ? -1 : cursor, pickedSide ? AltPalette(cursor) : 0,
                    Width - SelectSideEdge - VersusPortraitWidth);
            } else {
                // Narrow screens show the cursor's fighter as two centred lines below the grid
                // instead.
                string key = roster[cursor].Id;
                Centre(FatalFightGameText.FighterName(key), 190, FatalFightLabelStyle.Item);
                Centre(FatalFightGameText.FighterStyle(key), 206, FatalFightLabelStyle.Small);
            }

            Centre("fatalfight.select.help", 224, FatalFightLabelStyle.Hint);
        }

        /// <summary>
        /// Always adds the frame; fighter -1 stands for an empty niche and gets no name or style.
        /// </summary>
        private void SideNiche(int fighter, int palette, int x) {
            sidePortraits.Add(new FatalFightPortraitSlot {
                Fighter = fighter,
                Palette = palette,
                X = x,
                Y = SelectSideTop,
                Width = VersusPortraitWidth,
                Height = VersusPortraitHeight
            });
            if (fighter < 0) return;
            string key = roster[fighter].Id;
            int cx = x + VersusPortraitWidth / 2 - Width / 2; // centre-anchored labels are offsets from the middle
            int ny = SelectSideTop + VersusPortraitHeight + 8;
            Add(FatalFightGameText.FighterName(key), FatalFightAnchor.Centre, cx, ny, FatalFightLabelStyle.Item);
            Add(FatalFightGameText.FighterStyle(key), FatalFightAnchor.Centre, cx, ny + 14, FatalFightLabelStyle.Small);
        }

        /// <summary>
        /// Player portrait on the left edge, opponent on the right, both at y 40, with headings,
        /// arena and a prize slot beneath.
        /// </summary>
        private void BuildVersus() {
            portraits.Add(new FatalFightPortraitSlot {
                Fighter = PlayerFighter,
                Palette = PlayerPalette,
                X = VersusEdge,
                Y = 40,
                Width = VersusPortraitWidth,
                Height = VersusPortraitHeight
            });
            portraits.Add(new FatalFightPortraitSlot {
                Fighter = OpponentFighter,
                Palette = OpponentPalette,
                X = Width - VersusEdge - VersusPortraitWidth,
                Y = 40,
                Width = VersusPortraitWidth,
                Height = VersusPortraitHeight
            });
            // Arcade shows its place on the ladder: the boss match gets the final heading, others
            // match n of Count, counting from 1.
            if (Mode == FatalFightMode.Arcade && Ladder != null) {
                if (Ladder.IsBoss) Centre("fatalfight.versus.final", 16, FatalFightLabelStyle.Body);
                else Centre("fatalfight.versus.match", 16, FatalFightLabelStyle.Body, FatalFightLabelArg.FromNumber(Ladder.Step + 1), FatalFightLabelArg.FromNumber(Ladder.Count));
            }
            if (Boss) Centre("fatalfight.fighter.boss.style", 30, FatalFightLabelStyle.Small);
            else if (Mode == FatalFightMode.Arcade && Ladder != null && Ladder.Step == 0) Centre("fatalfight.versus.goal", 208, FatalFightLabelStyle.Small,
                FatalFightLabelArg.FromNumber(2), FatalFightLabelArg.FromNumber(Ladder.Count - 1));
            Centre("fatalfight.versus.vs", 80, FatalFightLabelStyle.Title);
            // Player's name anchored left 16 in from the edge, the opponent's anchored right 16
            // in, both at y 142.
            Add(NameKey(PlayerFighter), FatalFightAnchor.Left, 16, 142, FatalFightLabelStyle.Heading);
            Add(OpponentNameKey(), FatalFightAnchor.Right, -16, 142, FatalFightLabelStyle.Heading);
            Centre("fatalfight.versus.arena", 164, FatalFightLabelStyle.Small, K(FatalFightGameText.ArenaName(Arena)));
            AddSlot(FatalFightLabelSlot.PreMatchPrize, 178, FatalFightLabelStyle.Small);
            Centre("fatalfight.versus.help", 224, FatalFightLabelStyle.Hint);
        }

        /// <summary>
        /// Rows 0 and 1 are the fighter's two specials; any other row is the throw.
        /// </summary>
        private string MoveName(int fighter, int row) {
            string id = roster[fighter].Id;
            switch (row) {
                case 0: return FatalFightGameText.Special1(id);
                case 1: return FatalFightGameText.Special2(id);
                default: return "fatalfight.controls.throw";
            }
        }

        /// <summary>
        /// The first special always has the same input; the second depends on the fighter's
        /// Special2Input.
        /// </summary>
        private string MoveInput(int fighter, int row) {
            if (row == 0) return "fatalfight.motion.down_forward_punch";
            if (row == 1) {
                return roster[fighter].Special2Input == FatalFightSpecialInput.DownDownBackBackKick
                    ? "fatalfight.motion.down_back_back_kick"
                    : "fatalfight.motion.charge_kick";
            }
            return "fatalfight.motion.throw";
        }

        /// <summary>
        /// Item rows sit 14 apart when three are listed and 16 apart when two, matching the 3 or 2
        /// items StepPaused's cursor wraps over.
        /// </summary>
        private void BuildPause() {
            Centre("fatalfight.pause.title", 14, FatalFightLabelStyle.Heading);
            if (cheatsListed) {
                Centre("fatalfight.pause.resume", 32, Cursor == 0 ? FatalFightLabelStyle.ItemSelected : FatalFightLabelStyle.Item);
                Centre("licences.cheats.menu", 46, Cursor == 1 ? FatalFightLabelStyle.ItemSelected : FatalFightLabelStyle.Item);
                Centre("fatalfight.pause.quit", 60, Cursor == 2 ? FatalFightLabelStyle.ItemSelected : FatalFightLabelStyle.Item);
            } else {
                Centre("fatalfight.pause.resume", 36, Cursor == 0 ? FatalFightLabelStyle.ItemSelected : FatalFightLabelStyle.Item);
                Centre("fatalfight.pause.quit", 52, Cursor == 1 ? FatalFightLabelStyle.ItemSelected : FatalFightLabelStyle.Item);
            }
            // Left edge of a panel centred on screen, at most Width - 16 wide: at Width 320 the
            // panel is 304 wide, so panelX is 8; at 640 it is 360 wide and panelX is 140.
            int panelX = Width / 2 - System.Math.Min(PausePanelWidth, Width - 16) / 2;
            Centre("fatalfight.controls.moves_title", 74, FatalFightLabelStyle.Body, K(NameKey(PlayerFighter)));
            for (int row = 0; row < MoveListCount; row++) {
                Add(MoveName(PlayerFighter, row), FatalFightAnchor.Left, panelX + 12, 92 + row * 16, FatalFightLabelStyle.Item);
                Add(MoveInput(PlayerFighter, row), FatalFightAnchor.Left, panelX + 124, 94 + row * 16, FatalFightLabelStyle.Small);
            }
            Centre("fatalfight.pause.note", 146, FatalFightLabelStyle.Small);
            // Pause always carries the legend; LegendShade reports full shade on this screen.
            BuildLegend();
        }

        /// <summary>The left x of legend column <paramref name="column"/> in
        /// row <paramref name="row"/>: the row's columns share the width between
        /// the edges evenly.</summary>
        public static int LegendColumnX(int width, FatalFightScreen screen, int row, int column) {
            // Fight row 0 is split six ways, every other row four: at width 320, row 0 columns
            // start at 10, 60, 110 and so on, row 1 at 10, 85, 160 and 235.
            int columns = screen == FatalFightScreen.Fight && row == 0 ? 6 : 4;
            return LegendEdge + column * ((width - 2 * LegendEdge) / columns);
        }

        /// <summary>
        /// Pause places the legend higher and taller than the fight screen does.
        /// </summary>
        public static int LegendTop(FatalFightScreen screen) =>
            screen == FatalFightScreen.Paused ? LegendPauseTop : LegendFightTop;
        public static int LegendHeight(FatalFightScreen screen) =>
            screen == FatalFightScreen.Paused ? LegendPauseHeight : LegendFightHeight;
        /// <summary>
        /// Row offsets inside the legend panel; any row other than 0 uses the second offset.
        /// </summary>
        public static int LegendRow(FatalFightScreen screen, int row) {
            bool pause = screen == FatalFightScreen.Paused;
            return row == 0
                ? (pause ? LegendPauseRowA : LegendRowA)
                : (pause ? LegendPauseRowB : LegendRowB);
        }

        /// <summary>How many key caps the legend draws before a column's text:
        /// two for the walk column, one elsewhere.</summary>
        public static int LegendCaps(int row, int column) => row == 0 && column == 0 ? 2 : 1;

        /// <summary>
        /// Row A lists movement labels, row B each attack with its key letter drawn on a cap;
        /// column positions come from LegendColumnX so drawn caps and text agree.
        /// </summary>
        private void BuildLegend() {
            string[] caps = { "fatalfight.legend.walk", "fatalfight.legend.jump", "fatalfight.legend.crouch", "fatalfight.legend.block" };
            string[] punches = { "fatalfight.controls.action.light_punch", "fatalfight.controls.action.heavy_punch", "fatalfight.controls.action.light_kick", "fatalfight.controls.action.heavy_kick" };
            string[] keys = { "fatalfight.controls.key.a", "fatalfight.controls.key.s", "fatalfight.controls.key.z", "fatalfight.controls.key.x" };
            int top = LegendTop(Screen);
            // Text sits one pixel below each row's offset.
            int rowA = top + LegendRow(Screen, 0) + 1, rowB = top + LegendRow(Screen, 1) + 1;
            for (int c = 0; c < 4; c++) {
                int punchX = LegendColumnX(Width, Screen, 0, c);
                int kickX = LegendColumnX(Width, Screen, 1, c);
                // Text starts after the column's caps: for the two-cap walk column, 10 + 2 * 12 +
                // 2 = 36 at width 320.
                Add(caps[c], FatalFightAnchor.Left, punchX + LegendCaps(0, c) * (LegendCap + LegendCapGap) + LegendCapGap, rowA, FatalFightLabelStyle.Small);
                // The key letter is centred on its cap, converted to an offset from the screen
                // middle because the label is centre-anchored.
                Add(keys[c], FatalFightAnchor.Centre, kickX + LegendCap / 2 + 1 - Width / 2, rowB, FatalFightLabelStyle.Small);
                // Attack name starts after the 10-pixel cap and two gaps.
                Add(punches[c], FatalFightAnchor.Left, kickX + LegendCap + LegendCapGap * 2, rowB, FatalFightLabelStyle.Small);
            }

            // Pause adds a third row with the throw hint on the left and the resume key on the
            // right; the fight screen puts the pause key at the right of row A instead.
            if (Screen == FatalFightScreen.Paused) {
                // A third row on the pause screen.
                Add("fatalfight.legend.throw", FatalFightAnchor.Left, LegendEdge, top + LegendRowC, FatalFightLabelStyle.Small, K("fatalfight.controls.key.s"));
                Add("fatalfight.legend.resume", FatalFightAnchor.Right, -LegendEdge, top + LegendRowC, FatalFightLabelStyle.Small, K("fatalfight.controls.key.esc"));
            } else {
                Add("fatalfight.legend.pause", FatalFightAnchor.Right, -LegendEdge, rowA, FatalFightLabelStyle.Small, K("fatalfight.controls.key.esc"));
            }
        }

        /// <summary>The corner hint a round without its legend shows: Enter
        /// brings the legend back.</summary>
        private void BuildLegendCorner() {
            // Two pixels below the fight legend's top; the Enter key name is centred on a 30-pixel
            // cap starting at LegendEdge.
            int y = LegendFightTop + 2;
            Add("fatalfight.controls.key.enter", FatalFightAnchor.Centre,
                LegendEdge + LegendEnterCap / 2 - Width / 2, y, FatalFightLabelStyle.Small);
            Add("fatalfight.legend.show", FatalFightAnchor.Left, CheatMessageY, y, FatalFightLabelStyle.Small);
        }

        /// <summary>Which labels are that corner hint rather than a legend.</summary>
        public static bool IsLegendCornerLabel(FatalFightLabel label) =>
            label.Key == "fatalfight.legend.show" || label.Key == "fatalfight.controls.key.enter";

        /// <summary>
        /// Three level rows at y 56, 96 and 136, each with its description 17 below; the row
        /// matching Cursor is drawn selected.
        /// </summary>
        private void BuildDifficulty() {
            Centre("fatalfight.difficulty.title", 20, FatalFightLabelStyle.Heading);
            for (int i = 0; i < 3; i++) {
                var level = (FatalFightCpuLevel)i;
                int y = DifficultyRowTop + i * DifficultyRowPitch;
                Centre(FatalFightGameText.LevelName(level), y, i == Cursor ? FatalFightLabelStyle.ItemSelected : FatalFightLabelStyle.Item);
                Centre(FatalFightGameText.LevelLine(level), y + 17, FatalFightLabelStyle.Small);
            }
            var row = (FatalFightCpuLevel)Cursor;
            // The note shows only in Arcade, and only where the level's settings
            // differ between the two sides.
            if (Mode == FatalFightMode.Arcade && FatalFightCpuSettings.For(row, 0) != FatalFightCpuSettings.For(row, 1)) {
                Centre("fatalfight.difficulty.arcade_note", 178, FatalFightLabelStyle.Small,
                    FatalFightLabelArg.FromNumber(3));
            }
            Centre("fatalfight.difficulty.help", 224, FatalFightLabelStyle.Hint);
        }

        /// <summary>
        /// Fixed rules text shown once before the first match the session plays, then skipped while
        /// HowToPlaySeen holds.
        /// </summary>
        private void BuildHowToPlay() {
            Centre("fatalfight.howto.title", 18, FatalFightLabelStyle.Heading);
            Centre("fatalfight.howto.rounds", 44, FatalFightLabelStyle.Body, FatalFightLabelArg.FromNumber(2));
            Centre("fatalfight.howto.rounds_detail", 58, FatalFightLabelStyle.Small,
                FatalFightLabelArg.FromNumber(60));
            Centre("fatalfight.howto.block", 78, FatalFightLabelStyle.Body);
            Centre("fatalfight.howto.block_detail", 92, FatalFightLabelStyle.Small);
            Centre("fatalfight.howto.throw", 112, FatalFightLabelStyle.Body, K("fatalfight.controls.key.s"));
            Centre("fatalfight.howto.throw_detail", 126, FatalFightLabelStyle.Small);
            Centre("fatalfight.howto.meters", 146, FatalFightLabelStyle.Small);
            Centre("fatalfight.howto.keys", 162, FatalFightLabelStyle.Small, K("fatalfight.controls.key.esc"), K("fatalfight.controls.key.enter"));
            Centre("fatalfight.howto.press_enter", 188, FatalFightLabelStyle.ItemSelected);
        }

        /// <summary>
        /// Without a result only the prompt is shown; otherwise outcome, winner, round counts,
        /// prize slot, and the ladder bonus slot when the ladder was completed.
        /// </summary>
        private void BuildResult() {
            FatalFightMatchResult r = LastResult;
            if (r == null) {
                Centre("fatalfight.result.press_enter", 224, FatalFightLabelStyle.Hint);
                return;
            }
            Centre(r.Draw ? "fatalfight.result.draw" : r.HumanWon ? "fatalfight.result.win" : "fatalfight.result.lose", 64, FatalFightLabelStyle.Title);
            // A draw names no winner; a lost boss match names the boss, not the roster fighter.
            if (!r.Draw) Centre("fatalfight.result.winner", 96, FatalFightLabelStyle.Body, K(r.HumanWon ? NameKey(r.PlayerFighter) : OpponentNameKey()));
            Centre("fatalfight.result.rounds", 114, FatalFightLabelStyle.Body, FatalFightLabelArg.FromNumber(r.PlayerRounds), FatalFightLabelArg.FromNumber(r.CpuRounds));
            if (Cheats.ShowsPrizeHalved) Centre("licences.cheats.prize_halved", 131, FatalFightLabelStyle.Small);
            AddSlot(FatalFightLabelSlot.FinalPrize, 146, FatalFightLabelStyle.Body);
            if (r.LadderCompleted) AddSlot(FatalFightLabelSlot.LadderBonus, 166, FatalFightLabelStyle.Body);
            Centre("fatalfight.result.press_enter", 224, FatalFightLabelStyle.Hint);
        }

        // ----- STATE -----

        public int Frame { get; private set; }
        /// <summary>
        /// Changed only by Go, which also resets ScreenFrames and dirties the layout.
        /// </summary>
        public FatalFightScreen Screen { get; private set; }
        /// <summary>
        /// Steps spent on the current screen; reset by Go and only counted in StepFrame when the
        /// step did not change screen.
        /// </summary>
        public int ScreenFrames { get; private set; }
        public int Cursor { get; private set; }
        public int Page { get; private set; }
        /// <summary>
        /// 0 while picking the player's fighter, 1 while picking the Versus opponent.
        /// </summary>
        public int SelectStep { get; private set; }
        /// <summary>
        /// Index into available, not a roster index.
        /// </summary>
        public int SelectCursor { get; private set; }
        public FatalFightMode Mode { get; private set; }
        public FatalFightLadder Ladder { get; private set; }
        public int PlayerFighter { get; private set; }
        public int OpponentFighter { get; private set; }
        public int PlayerPalette { get; private set; }
        public int OpponentPalette { get; private set; }
        public int Arena { get; private set; }
        public bool Boss { get; private set; }
        /// <summary>
        /// Level the CPU plays this match: the chosen level in Versus, the ladder's adjustment of
        /// it in Arcade.
        /// </summary>
        public FatalFightCpuLevel MatchLevel { get; private set; }

        /// <summary>
        /// Stored in the session memory, so its value comes from whatever the caller's session
        /// object already held.
        /// </summary>
        public FatalFightCpuLevel ChosenLevel {
            get => session.Level;
            private set => session.Level = value;
        }

        public bool HowToPlaySeen {
            get => session.HowToPlaySeen;
            private set => session.HowToPlaySeen = value;
        }

        /// <summary>
        /// Null outside a match; ClearMatch drops it along with the CPU.
        /// </summary>
        public FatalFightSim Sim { get; private set; }
        public FatalFightCpu Cpu { get; private set; }
        /// <summary>
        /// Set once per match by ReportMatch, which guards MatchFinished from being raised twice.
        /// </summary>
        public bool MatchReported { get; private set; }
        public FatalFightMatchResult LastResult { get; private set; }
        /// <summary>
        /// Counts started matches; StartMatch mixes it into the match seed and ReportMatch uses it
        /// as the match id.
        /// </summary>
        public int MatchesStarted { get; private set; }
        public bool QuitRequested { get; private set; }
        /// <summary>
        /// Once set by Shutdown, Tick runs nothing and TypeCheat and Pause are ignored.
        /// </summary>
        public bool Closed { get; private set; }

        private readonly System.Collections.Generic.List<FatalFightLabel> labels = new System.Collections.Generic.List<FatalFightLabel>();
        private readonly System.Collections.Generic.List<FatalFightPortraitSlot> portraits = new System.Collections.Generic.List<FatalFightPortraitSlot>();
        private readonly System.Collections.Generic.List<FatalFightPortraitSlot> sidePortraits = new System.Collections.Generic.List<FatalFightPortraitSlot>();
        private readonly System.Collections.Generic.List<FatalFightPortraitSlot> lockedPortraits = new System.Collections.Generic.List<FatalFightPortraitSlot>();
        /// <summary>
        /// Starts true so the first read builds the layout.
        /// </summary>
        private bool labelsDirty = true;

        /// <summary>
        /// One rules object assigned to every match's simulation.
        /// </summary>
        private readonly FatalFightSimRules rules = new FatalFightSimRules();
        /// <summary>
        /// Indexed by the FatalFightKey value as an int: held is the level read each Tick, pending
        /// collects presses across Ticks until a step takes them, pressed holds one step's presses
        /// and is cleared after it.
        /// </summary>
        private readonly bool[] held = new bool[10];
        private readonly bool[] pending = new bool[10];
        private readonly bool[] pressed = new bool[10];
        /// <summary>
        /// int.MinValue so that the first step's signature almost surely differs and marks the
        /// layout dirty.
        /// </summary>
        private int signature = int.MinValue;
        /// <summary>
        /// Far in the past, so no cheat message shows until a cheat is typed.
        /// </summary>
        private int cheatMessageUntil = int.MinValue;

        /// <summary>The set of what the model accumulated since the host last
        /// drained it, and when.</summary>
        public readonly FatalFightFeedback Feedback = new FatalFightFeedback();
        // The tutorial legend: when its fade began, when the first exchange
        // landed, and until when the host's covering lasts.
        private int legendFadeStart = -1, legendExchange = -1, legendCoveredUntil = int.MinValue;

        /// <exception cref="System.ArgumentNullException">A dependency is null.</exception>
        public FatalFightGameController(FatalFightRoster roster, IFatalFightKeySource keys,
            bool shareware, int width, uint seed, FatalFightSessionMemory session = null) {
            this.roster = roster ?? throw new System.ArgumentNullException(nameof(roster));
            this.keys = keys ?? throw new System.ArgumentNullException(nameof(keys));
            this.session = session ?? new FatalFightSessionMemory();
            // An empty roster is refused because the select and controls screens index
            // available[0], which BuildAvailable only fills from a non-empty roster.
            if (roster.Count == 0)
                throw new System.ArgumentException("FATAL FIGHT needs at least one fighter", nameof(roster));
            Shareware = shareware;
            Width = System.Math.Max(PortraitHeight, width);
            // A zero seed is replaced by a fixed non-zero constant.
            Seed = seed == 0 ? 625341585u : seed;
            available = BuildAvailable(roster, shareware);
            // Shareware's menu has three items and no Arcade; the full game has four.
            mainItems = shareware
                ? new[] { FatalFightMenuItem.Versus, FatalFightMenuItem.Controls, FatalFightMenuItem.Quit }
                : new[] { FatalFightMenuItem.Arcade, FatalFightMenuItem.Versus, FatalFightMenuItem.Controls, FatalFightMenuItem.Quit };
        }

        /// <summary>Raised when the player quits the game.</summary>
        public event System.Action QuitToDesktop;

        /// <summary>Raised exactly once per match, with its result.</summary>
        public event System.Action<FatalFightMatchResult> MatchFinished;

        /// <summary>Raised on every screen change, with the new screen.</summary>
        public event System.Action<FatalFightScreen> ScreenChanged;

        // ----- ROSTER -----

        public FatalFightRoster Roster => roster;

        /// <summary>The rows the player can reach: all, or the shareware set.</summary>
        public System.Collections.Generic.IReadOnlyList<int> AvailableFighters => available;

        /// <summary>
        /// The menu in display order, so index 0 is Versus in shareware and Arcade otherwise.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<FatalFightMenuItem> MainMenuItems => mainItems;

        /// <summary>Time units banked but not yet simulated, counted against
        /// UnitsPerFrame.</summary>
        public long PendingUnits => accumulator;

        /// <summary>Whether confirm/escape is currently swallowed: a screen that
        /// must be read before it is left has not been up long enough yet, or
        /// the arcade versus card is holding off an early Escape.</summary>
        public bool ConfirmBlocked => IsConfirmScreen(Screen) && ScreenFrames < ConfirmDelayFrames ||
                                      LadderEscapeBlocked;

        /// <summary>
        /// Only on the arcade versus card after the first match or a continue. Escape at step 10 is
        /// held off and recorded; another at 30 is within 24 of it and held again, recorded as 30;
        /// only from step 54 does Escape reach the main menu.
        /// </summary>
        private bool LadderEscapeBlocked {
            get {
                if (Screen != FatalFightScreen.VersusCard || Mode != FatalFightMode.Arcade || Ladder == null) {
                    return false;
                }

                return (Ladder.Step > 0 || Ladder.Continues > 0) &&
                       (ScreenFrames < ConfirmDelayFrames ||
                        ScreenFrames - versusEscapeFrame < ConfirmDelayFrames);
            }
        }

        /// <summary>The HUD name the current match's opponent is labelled with,
        /// or null in a match against an ordinary roster member.</summary>
        public string OpponentHudName {
            // Null unless this is the boss match, where the HUD shows the boss's fixed name.
            get {
                if (!Boss) {
                    return null;
                }
                return BossHudName;
            }
        }

        /// <summary>Fills <paramref name="scene"/> from the live match, or leaves
        /// it empty on a menu screen. The host calls this once a rendered frame.</summary>
        public void FillScene(FatalFightScene scene, bool snapCamera) {
            // Menu screens have no simulation, so the scene is left as it was.
            if (Sim == null || scene == null) {
                return;
            }

            FatalFightSimView.Fill(
                Sim, scene, PlayerPalette, OpponentPalette, snapCamera, null, OpponentHudName);
        }

        /// <summary>Mid-fight interruption from outside the menu stack - the same
        /// Escape the match itself answers to, so the host's Pause command and the
        /// player's key cannot disagree. Ignored outside a match in play.</summary>
        public void Pause() {
            // Only while a match is on the fight screen and the controller is open.
            if (Closed || Screen != FatalFightScreen.Fight || Sim == null) {
                return;
            }

            // As in StepFight, once the match is reported this goes to the result screen rather
            // than pausing.
            if (MatchReported) {
                Go(FatalFightScreen.Result);
                return;
            }
            Cursor = 0;
            Go(FatalFightScreen.Paused);
        }
    }
}
