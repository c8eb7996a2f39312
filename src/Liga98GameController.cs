/*
 * Runs a small football game as a screen state machine driven by the host's Tick calls. Wall-clock
 * seconds become fixed-point units, whole 60 Hz frames are stepped, and each frame dispatches on
 * Screen to one Step method, which reads that frame's presses and may change screen through Go.
 * Key state moves from the ILiga98KeySource into held and pending in Tick, becomes pressed for
 * exactly one step in StepFrame, and reaches the match as a Liga98Input only through StepSim. Only
 * the live match and goal screens call StepSim, so every other screen freezes match time. Each
 * step ends with a layout signature check, and Labels rebuilds the on-screen strings lazily once a
 * change or a screen move has marked them dirty. Results, cheats, crowd sound and render state
 * leave through events, the cheat session, Feedback and the render bridge.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// Drives the Liga 98 screens and the match at a fixed 60 Hz step.
    ///
    /// "Paused" is not a flag. Time stops because the frame stops being
    /// asked for sim steps.
    /// </summary>
    public sealed class Liga98GameController
    {
        /// <summary>
        /// Sixty sim frames per second: 60,000,000 units per second divided by 1,000,000 per frame.
        /// A delta of exactly 1/60 s adds one frame's worth of units.
        /// </summary>
        public const long UnitsPerFrame = 1000000L;
        public const double UnitsPerSecond = 60000000.0;
        /// <summary>
        /// Each delta is clamped to this, so one Tick adds at most 0.1 × 60,000,000 = 6,000,000
        /// units, which is six frames and matches MaxStepsPerTick.
        /// </summary>
        public const double MaxDeltaSeconds = 0.1;
        public const int MaxStepsPerTick = 6;

        /// <summary>
        /// Counted in sim frames. At 60 per second the boot screen lasts 2 s, FULL TIME holds 3 s
        /// and becomes skippable after 0.75 s, and confirm screens ignore keys for 0.4 s.
        /// </summary>
        public const int BootFrames = 120;
        public const int FullTimeHoldFrames = 180;
        public const int FullTimeSkipFrames = 45;
        public const int ConfirmDelayFrames = 24;
        /// <summary>
        /// Given in seconds rather than frames because they go into the match settings and the
        /// match does the timing.
        /// </summary>
        public const float GoalHoldSeconds = 2f;
        public const float HalfTimeHoldSeconds = 0.5f;

        /// <summary>
        /// Indices into keyNames for the three action keys, shared by the controls screen, KeyName
        /// and SetKeyName.
        /// </summary>
        public const int KeyPass = 0;
        public const int KeyShoot = 1;
        public const int KeySprint = 2;

        /// <summary>
        /// Polled once per Tick. The constructor rejects null, so it is never null afterwards.
        /// </summary>
        private readonly ILiga98KeySource keys;
        /// <summary>
        /// Fixed-point time carried between ticks. One sim frame is UnitsPerFrame of it.
        /// </summary>
        private long accumulator;
        /// <summary>
        /// Set in StartMatch and cleared by ReportMatch or Shutdown. MatchInProgress exposes it.
        /// </summary>
        private bool matchActive;

        public readonly bool Shareware;
        public readonly int Width;
        public readonly uint Seed;

        // The demo's fixed fixture.
        public const int SharewareHomeClub = 0;
        public const int SharewareAwayClub = 1;

        /// <summary>
        /// StepSim sets this, and each step that is not blocked by a quit clears it first. A Tick
        /// that runs no steps leaves the previous value in place.
        /// </summary>
        public bool SteppedThisFrame { get; private set; }

        /// <summary>
        /// Counts every sim step, including menu steps and steps after a quit. Sound cues and the
        /// cheat message deadline are stamped with it.
        /// </summary>
        public int Frame { get; private set; }

        public Liga98Screen Screen { get; private set; }
        /// <summary>
        /// Go resets this to 0, and it then counts the steps completed on the current screen, so
        /// the first step after arriving still sees 0.
        /// </summary>
        public int ScreenFrames { get; private set; }

        // Main-menu and pause-menu focus index.
        public int Cursor { get; private set; }
        // Team-select side currently being changed. 0 = HOME, 1 = AWAY.
        public int Side { get; private set; }
        public int HomeClub { get; private set; }
        /// <summary>
        /// Starts at club 1 while HomeClub defaults to 0, so a fresh controller offers two
        /// different clubs.
        /// </summary>
        public int AwayClub { get; private set; } = 1;
        // Updated when Difficulty is confirmed, so a second match offers the
        // level the player just played rather than whatever the first was.
        public Liga98Difficulty Difficulty { get; private set; }

        /// <summary>
        /// Incremented before the match is built, so the first match's result carries MatchId 1. It
        /// also feeds each match's seed.
        /// </summary>
        public int MatchesStarted { get; private set; }
        /// <summary>
        /// True from the moment a match ends until the next StartMatch. ReportMatch checks it so a
        /// match is never reported twice.
        /// </summary>
        public bool MatchReported { get; private set; }
        public Liga98MatchResult LastResult { get; private set; }

        // Team of the last goal event, and whether it was an own goal.
        public int LastGoalTeam { get; private set; } = -1;
        public bool LastGoalOwn { get; private set; }

        /// <summary>
        /// The input sent to the match on the latest sim step. It is default when that step ran
        /// without human input.
        /// </summary>
        public Liga98Input LastInput { get; private set; }
        /// <summary>
        /// Once this is set, StepFrame only advances Frame and throws presses away, and Pause does
        /// nothing.
        /// </summary>
        public bool QuitRequested { get; private set; }
        /// <summary>
        /// Set by Shutdown. After that, Tick returns 0 without stepping and TypeCheat refuses
        /// letters.
        /// </summary>
        public bool Closed { get; private set; }

        /// <summary>
        /// Raised from ReportMatch, after LastResult is set, once per match.
        /// </summary>
        public event Action<Liga98MatchResult> MatchFinished;
        public event Action MatchStarted;
        public event Action QuitToDesktop;

        public Liga98Match Match { get; private set; }

        /// <summary>
        /// StartMatch primes this through the bridge, and every sim step refills it from the match.
        /// </summary>
        public readonly Liga98RenderState RenderState = new Liga98RenderState();
        public readonly Liga98Feedback Feedback = new Liga98Feedback();
        /// <summary>
        /// Copies match state into RenderState at kick-off and after each sim step.
        /// </summary>
        private readonly Liga98RenderBridge bridge = new Liga98RenderBridge();

        /// <summary>
        /// Display names for the Pass, Shoot and Sprint slots, indexed by KeyPass, KeyShoot and
        /// KeySprint. SetKeyName replaces entries.
        /// </summary>
        private readonly string[] keyNames = { "S", "D", "A" };
        /// <summary>
        /// These four arrays have one entry per Liga98Key value, indexed by casting the key to int.
        /// held is the current level, pending collects press edges between steps, pressed holds the
        /// edges for the one step being run, and latched hides a held action key until it is
        /// released.
        /// </summary>
        private readonly bool[] held = new bool[9];
        private readonly bool[] pending = new bool[9];
        private readonly bool[] pressed = new bool[9];
        private readonly bool[] latched = new bool[9];

        /// <summary>
        /// Row order is menu order: Cursor indexes this array, and BuildMainMenu draws row i from
        /// entry i.
        /// </summary>
        private readonly Liga98MenuItem[] mainItems =
        {
            Liga98MenuItem.Exhibition,
            Liga98MenuItem.Controls,
            Liga98MenuItem.Quit,
        };

        /// <summary>Cheat codes typed during a match.</summary>
        public LicenceCheatSession Cheats =>
            cheats ?? (cheats = new LicenceCheatSession(LicenceCheatTable.Liga98, CheatsUnlockedOverride));
        /// <summary>
        /// Backing field for the lazily created Cheats session. The session receives whatever
        /// delegate CheatsUnlockedOverride holds at the first read of Cheats, so assign the
        /// override before anything reads Cheats.
        /// </summary>
        private LicenceCheatSession cheats;

        /// <summary>Overrides whether cheats are unlocked.</summary>
        public System.Func<bool> CheatsUnlockedOverride;

        /// <summary>
        /// The cheat message stays for 120 sim frames, two seconds at 60 Hz, counted from the frame
        /// the code was completed.
        /// </summary>
        public const int CheatMessageFrames = 120;
        /// <summary>
        /// Starts at int.MinValue so that Frame &lt; cheatMessageUntil is false before any code has
        /// been typed.
        /// </summary>
        private int cheatMessageUntil = int.MinValue;
        private string cheatMessageKey;
        private string cheatMessageName;

        /// <summary>Spelling an on-screen code. None when that is not what was typed.</summary>
        public LicenceCheat TypeCheat(char c)
        {
            // Only a live, unfinished match takes cheat letters. Menus, the pause, goal and
            // half-time screens and the FULL TIME hold return None without feeding the session.
            if (Closed || Screen != Liga98Screen.Match || Match == null || MatchReported)
            {
                return LicenceCheat.None;
            }

            // The session keeps the letters typed so far and returns the cheat whose code this
            // letter completed, or None.
            LicenceCheat cheat = Cheats.Type(c);
            if (cheat == LicenceCheat.None)
            {
                return cheat;
            }

            // Pushed into the match at once, so the shot setting applies from the next sim step.
            ApplyCheats();
            // The message reports the cheat's state as it stands after Type, on or off.
            cheatMessageKey = Cheats.IsOn(cheat) ? "licences.cheats.on" : "licences.cheats.off";
            cheatMessageName = Cheats.Codes.NameKey(cheat);
            // For example, a code completed on frame 500 shows its message while Frame is below
            // 620.
            cheatMessageUntil = Frame + CheatMessageFrames;
            // Forces a rebuild even if the signature matched, so the message appears on the next
            // read of Labels.
            labelsDirty = true;
            return cheat;
        }

        /// <summary>This screen only. It is drawn inside the strip, where the score is.</summary>
        private bool CheatMessageShown => Screen == Liga98Screen.Match && cheatMessageKey != null
            && Frame < cheatMessageUntil;

        /// <summary>The shot toggle is an engine option the match reads, not a draw flag.</summary>
        private void ApplyCheats()
        {
            if (Match != null)
            {
                // Only the first cheat is handed to the match. The second is exposed solely
                // through CheatBigHeads.
                Match.CheatShotsOnTarget = Cheats.AOn;
            }
        }

        /// <summary>
        /// What changes the cheat message, the pause items or the cheat screen,
        /// for the layout signature.
        /// </summary>
        private int CheatLayoutSignature()
        {
            // Non-zero only while the message shows: 1, plus 2 for an "on" message, plus the low
            // 16 bits of its end frame times 4. A new message, a different state or the message
            // expiring therefore each change the value and trigger a rebuild.
            int pause = CheatMessageShown
                ? 1 + (cheatMessageKey == "licences.cheats.on" ? 2 : 0) + (cheatMessageUntil & 0xffff) * 4
                : 0;
            // Including the pause item count makes the panel rebuild when the Cheats entry appears
            // or disappears.
            pause = pause * 31 + pauseItems.Length;
            // On the Cheats screen the two on/off states are folded in, so the rows are rebuilt
            // whenever a state differs.
            return pause * 31 + (Screen == Liga98Screen.Cheats
                ? (Cheats.AOn ? 1 : 0) + (Cheats.BOn ? 2 : 0)
                : 0);
        }

        private void StepCheats()
        {
            // Either key leaves, and the screen takes no other input.
            if (Pressed(Liga98Key.Back) || Pressed(Liga98Key.Confirm))
            {
                Cue(Liga98Sound.MenuBack);
                // Puts the pause cursor back on the Cheats row. Go does not touch Cursor, so
                // setting it first is enough. If the row is missing, IndexOf returns -1 and the
                // check below falls back to 0.
                Cursor = Array.IndexOf(pauseItems, Liga98PauseItem.Cheats);
                Go(Liga98Screen.Paused);
                if (Cursor < 0)
                {
                    Cursor = 0;
                }
            }
        }

        /// <summary>The HUD's status line, under the score strip.</summary>
        private void BuildCheatMessage()
        {
            if (!CheatMessageShown)
            {
                return;
            }
            Liga98UiRect strip = Liga98ScreenLayout.StripScore();
            Centre(cheatMessageKey,
                new Liga98UiRect(Width / 2 - 100, strip.Y + strip.H + 18, 200, 10),
                Liga98LabelStyle.Small, K(cheatMessageName));
        }

        /// <summary>Built from the same pause panel rows the pause menu uses.</summary>
        private void BuildCheats()
        {
            int width = Width;
            // A four-row panel: the two cheat rows, the hint and the back item.
            Liga98UiRect box = Liga98ScreenLayout.PausePanel(width, 4);
            Centre("licences.cheats.title", Liga98ScreenLayout.PauseHeader(width), Liga98LabelStyle.Heading);
            // Row 0 describes cheat A and row 1 cheat B. Each gets its code as literal text, its
            // name key and an on or off key.
            for (int row = 0; row < 2; row++)
            {
                LicenceCheat cheat = row == 0 ? LicenceCheat.A : LicenceCheat.B;
                Liga98UiRect rect = Liga98ScreenLayout.PauseRow(width, row);
                // Inset 8 units on each side so the text stays inside the panel.
                Centre("licences.cheats.row",
                    new Liga98UiRect(box.X + 8, rect.Y, box.W - 16, rect.H),
                    Liga98LabelStyle.Body, T(Cheats.Codes.Code(cheat)), K(Cheats.Codes.NameKey(cheat)),
                    K(Cheats.IsOn(cheat) ? "licences.cheats.state_on" : "licences.cheats.state_off"));
            }
            Liga98UiRect hint = Liga98ScreenLayout.PauseRow(width, 2);
            Centre("licences.cheats.hint",
                new Liga98UiRect(box.X + 8, hint.Y, box.W - 16, hint.H),
                Liga98LabelStyle.Small);
            // Always drawn selected because it is the only item, and Confirm or Back leaves the
            // screen.
            Centre("licences.cheats.back", Liga98ScreenLayout.PauseRow(width, 3), ItemStyle(true));
        }

        /// <summary>
        /// The pause menu's items, with a Cheats entry once cheats are unlocked.
        /// This list is what the panel, the cursor and the enter key share.
        /// </summary>
        private static readonly Liga98PauseItem[] PauseItemsPlain =
        {
            Liga98PauseItem.Resume,
            Liga98PauseItem.Controls,
            Liga98PauseItem.Quit,
        };
        /// <summary>
        /// Same order as the plain list with Cheats inserted before Quit, so Resume and Controls
        /// keep indices 0 and 1 in both lists.
        /// </summary>
        private static readonly Liga98PauseItem[] PauseItemsWithCheats =
        {
            Liga98PauseItem.Resume,
            Liga98PauseItem.Controls,
            Liga98PauseItem.Cheats,
            Liga98PauseItem.Quit,
        };
        /// <summary>
        /// Go picks this again each time the pause menu opens, so the Cheats entry shows from the
        /// first pause after cheats are unlocked.
        /// </summary>
        private Liga98PauseItem[] pauseItems = PauseItemsPlain;

        public IReadOnlyList<Liga98PauseItem> PauseItems => pauseItems;

        public int PauseItemCount => pauseItems.Length;

        /// <summary>Whether the second cheat is on.</summary>
        public bool CheatBigHeads => cheats != null && cheats.BOn;

        /// <summary>
        /// Every distinct layout, not only the screen. The cursor lives in
        /// Cursor, and an arrow step without this changes nothing at all —
        /// the rebuild is skipped and the highlight stays where it was.
        /// </summary>
        private int LayoutSignature()
        {
            // Each input that affects the labels is folded into one int with multiplier 31. When
            // the result differs from the previous step's, StepFrame marks the labels dirty.
            int sig = (int)Screen;
            sig = sig * 31 + Cursor;
            sig = sig * 31 + CheatLayoutSignature();
            sig = sig * 31 + Side;
            sig = sig * 31 + HomeClub;
            sig = sig * 31 + AwayClub;
            Liga98Match match = Match;
            // Score, minute and HUD toggles only matter on the screens that draw them, so menus
            // and the pause panel leave them out.
            if (match != null && (Screen == Liga98Screen.Match || Screen == Liga98Screen.Goal
                                  || Screen == Liga98Screen.HalfTime))
            {
                sig = sig * 31 + match.Score[0];
                sig = sig * 31 + match.Score[1];
                sig = sig * 31 + match.DisplayMinute;
                string restart = RestartSign;
                // 0 when no sign is up, otherwise the restart type plus 1, so a sign appearing,
                // changing or going away all change the signature.
                sig = sig * 31 + (restart == null ? 0 : (int)match.RestartType + 1);
                // Separate bits for the power word, FULL TIME, the stamina word and the star tag.
                // Each one adds or removes a label in BuildHud.
                sig = sig * 31 + (match.ShootCharging ? 1 : 0) + (MatchReported ? 2 : 0)
                    + (match.ControlledPlayer >= 0 ? 8 : 0) + (StarControlled ? 16 : 0);
            }
            return sig;
        }

        // -- Composition ---------------------------------------------------
        //
        // Every fixed string the game draws, once, on the screen it shows on,
        // built from the same rectangles the renderer draws into.

        /// <summary>Bumps every time <see cref="Labels"/> is rebuilt.</summary>
        public int LayoutVersion { get; private set; }

        /// <summary>
        /// Builds on demand. The first read after a frame that dirtied the layout runs BuildLayout
        /// once, and the same list instance is returned every time.
        /// </summary>
        public IReadOnlyList<Liga98Label> Labels
        {
            get
            {
                EnsureLayout();
                return labels;
            }
        }

        /// <summary>The restart sign, or null between restarts.</summary>
        public string RestartSign
        {
            get
            {
                Liga98Match match = Match;
                // No sign after the report, outside a restart phase, or once the restart is being
                // taken.
                if (match == null || MatchReported || match.Phase != Liga98Phase.Restart
                    || match.RestartTaking)
                {
                    return null;
                }
                return Liga98GameText.RestartWord(match.RestartType);
            }
        }

        /// <summary>
        /// The home side's share of the possession ticks, as a whole
        /// percentage. 50 before any possession has been counted.
        /// </summary>
        public int HomePossessionPercent
        {
            get
            {
                Liga98Match match = Match;
                if (match == null)
                {
                    return 50;
                }
                long home = match.Stats[0].PossessionTicks;
                long away = match.Stats[1].PossessionTicks;
                long total = home + away;
                // Rounded to the nearest percent: 2 home ticks and 1 away tick give (200 + 1) / 3
                // = 67. With no ticks counted the result stays 50.
                return total <= 0 ? 50 : (int)((home * 100 + total / 2) / total);
            }
        }

        /// <summary>Whether the human controls the team's star.</summary>
        public bool StarControlled
        {
            get
            {
                Liga98Match match = Match;
                // Needs a human side and a controlled player, and that player must be the side's
                // star. It is false once the match has been reported.
                return match != null && !MatchReported && match.HumanTeam >= 0
                       && match.ControlledPlayer >= 0
                       && match.ControlledPlayer == match.Star[match.HumanTeam];
            }
        }

        /// <summary>
        /// Starts at int.MinValue so the first step counts as a change. labelsDirty also starts
        /// true.
        /// </summary>
        private int signature = int.MinValue;
        private readonly List<Liga98Label> labels = new List<Liga98Label>();
        private bool labelsDirty = true;

        private void EnsureLayout()
        {
            if (!labelsDirty)
            {
                return;
            }
            labelsDirty = false;
            // The list object is reused, so anyone holding Labels sees the new contents after a
            // rebuild.
            labels.Clear();
            BuildLayout();
            // Lets consumers tell that the label list changed without comparing its contents.
            LayoutVersion++;
        }

        private void Put(string key, Liga98UiRect box, Liga98Anchor anchor,
                         Liga98LabelStyle style, params Liga98LabelArg[] args)
        {
            // X is the anchor's offset inside the box, worked out from the screen width. Y is the
            // top of the box.
            labels.Add(new Liga98Label
            {
                Key = key,
                Args = args,
                Anchor = anchor,
                X = Liga98Layout.OffsetIn(box, anchor, Width),
                Y = box.Y,
                Style = style,
                Box = box,
            });
        }

        private void Centre(string key, Liga98UiRect box, Liga98LabelStyle style,
                            params Liga98LabelArg[] args)
        {
            Put(key, box, Liga98Anchor.Centre, style, args);
        }

        /// <summary>A value the renderer fills, centred in its box.</summary>
        private void PutSlot(Liga98LabelSlot slot, Liga98UiRect box, Liga98LabelStyle style)
        {
            // Carries a Slot instead of a Key, and an empty argument array rather than null.
            labels.Add(new Liga98Label
            {
                Slot = slot,
                Args = Array.Empty<Liga98LabelArg>(),
                Anchor = Liga98Anchor.Centre,
                X = Liga98Layout.OffsetIn(box, Liga98Anchor.Centre, Width),
                Y = box.Y,
                Style = style,
                Box = box,
            });
        }

        /// <summary>
        /// Argument builders: K is a text key to look up, N is a number, and T is literal text.
        /// </summary>
        private static Liga98LabelArg K(string key) => Liga98LabelArg.FromKey(key);
        private static Liga98LabelArg N(int value) => Liga98LabelArg.FromNumber(value);
        private static Liga98LabelArg T(string text) => Liga98LabelArg.FromText(text);

        private static Liga98LabelStyle ItemStyle(bool selected) =>
            selected ? Liga98LabelStyle.ItemSelected : Liga98LabelStyle.Item;

        private void BuildLayout()
        {
            int w = Width;
            // One builder per screen. A screen without a case here produces no labels.
            switch (Screen)
            {
                case Liga98Screen.Boot:
                    Centre("liga98.boot.publisher", Liga98ScreenLayout.BootName(w), Liga98LabelStyle.Heading);
                    Centre("liga98.boot.presents", Liga98ScreenLayout.BootLine(w), Liga98LabelStyle.Body);
                    Centre("liga98.boot.notice", Liga98ScreenLayout.BootNotice(w), Liga98LabelStyle.Small);
                    Centre("liga98.title.copyright", Liga98ScreenLayout.BootCopyright(w), Liga98LabelStyle.Small);
                    break;

                case Liga98Screen.Title:
                    Centre("liga98.title.press_key", Liga98ScreenLayout.TitlePrompt(w), Liga98LabelStyle.ItemSelected);
                    Put("liga98.title.version", Liga98ScreenLayout.TitleVersion(w), Liga98Anchor.Right, Liga98LabelStyle.Small);
                    // The demo note is anchored left, opposite the right-anchored version string.
                    if (Shareware)
                    {
                        Put("liga98.title.shareware", Liga98ScreenLayout.TitleNote(w), Liga98Anchor.Left, Liga98LabelStyle.Small);
                    }
                    Put("liga98.title.help", Liga98ScreenLayout.TitleHelp(w), Liga98Anchor.Right, Liga98LabelStyle.Hint);
                    break;

                case Liga98Screen.MainMenu:
                    BuildMainMenu();
                    break;

                case Liga98Screen.Controls:
                    BuildControls();
                    break;

                case Liga98Screen.TeamSelect:
                    BuildTeamSelect();
                    break;

                case Liga98Screen.Difficulty:
                    BuildDifficulty();
                    break;

                case Liga98Screen.Match:
                    BuildHud();
                    break;

                case Liga98Screen.Goal:
                    BuildGoal();
                    break;

                case Liga98Screen.HalfTime:
                    BuildHalfTime();
                    break;

                case Liga98Screen.Paused:
                    BuildPause();
                    break;

                case Liga98Screen.Result:
                    BuildResult();
                    break;

                case Liga98Screen.Cheats:
                    BuildCheats();
                    break;

                case Liga98Screen.Shareware:
                    BuildShareware();
                    break;
            }
        }

        private void BuildMainMenu()
        {
            int w = Width;
            // Row i and cursor index i refer to the same mainItems entry. Any item that is neither
            // Exhibition nor Controls is drawn as quit.
            for (int i = 0; i < mainItems.Length; i++)
            {
                string key = mainItems[i] == Liga98MenuItem.Exhibition ? "liga98.menu.exhibition"
                    : mainItems[i] == Liga98MenuItem.Controls ? "liga98.menu.controls"
                    : "liga98.menu.quit";
                Centre(key, Liga98ScreenLayout.MenuRow(w, i), ItemStyle(i == Cursor));
            }
            if (Shareware)
            {
                Centre("liga98.title.shareware", Liga98ScreenLayout.MenuNote(w), Liga98LabelStyle.Small);
            }
            Centre("liga98.menu.help", Liga98ScreenLayout.Hint(w), Liga98LabelStyle.Hint);
        }

        private void BuildControls()
        {
            int w = Width;
            Centre("liga98.controls.title", Liga98ScreenLayout.Header(w), Liga98LabelStyle.Heading);

            // Slot 0 is movement and names no single key.
            string[,] rows =
            {
                { "liga98.controls.key.arrows", "liga98.controls.action.move" },
                { "liga98.controls.key.letter", "liga98.controls.action.pass" },
                { "liga98.controls.key.letter", "liga98.controls.action.shoot" },
                { "liga98.controls.key.letter", "liga98.controls.action.sprint" },
                { "liga98.controls.key.confirm", "liga98.controls.action.confirm" },
                { "liga98.controls.key.esc", "liga98.controls.action.pause" },
            };
            // keyArgs and actionArgs must keep exactly one entry per row of rows. Row 0 and the
            // confirm and Esc rows take no key arguments, and the three letter rows take the
            // current key names.
            Liga98LabelArg[][] keyArgs =
            {
                Array.Empty<Liga98LabelArg>(),
                new Liga98LabelArg[] { T(keyNames[KeyPass]) },
                new Liga98LabelArg[] { T(keyNames[KeyShoot]) },
                new Liga98LabelArg[] { T(keyNames[KeySprint]) },
                Array.Empty<Liga98LabelArg>(),
                Array.Empty<Liga98LabelArg>(),
            };
            Liga98LabelArg[][] actionArgs =
            {
                Array.Empty<Liga98LabelArg>(),
                Array.Empty<Liga98LabelArg>(),
                Array.Empty<Liga98LabelArg>(),
                new Liga98LabelArg[] { T(keyNames[KeyShoot]) },
                Array.Empty<Liga98LabelArg>(),
                Array.Empty<Liga98LabelArg>(),
            };
            // The key text is centred in its column and the action text is anchored left beside
            // it.
            for (int row = 0; row < rows.GetLength(0); row++)
            {
                Centre(rows[row, 0], Liga98ScreenLayout.ControlsKey(w, row), Liga98LabelStyle.Item, keyArgs[row]);
                Put(rows[row, 1], Liga98ScreenLayout.ControlsDesc(w, row), Liga98Anchor.Left,
                    Liga98LabelStyle.Body, actionArgs[row]);
            }

            Put("liga98.controls.tip_marker", Liga98ScreenLayout.ControlsTip(w, 0), Liga98Anchor.Left, Liga98LabelStyle.Small);
            Put("liga98.controls.tip_switch", Liga98ScreenLayout.ControlsTip(w, 1), Liga98Anchor.Left, Liga98LabelStyle.Small);
            Put("liga98.controls.tip_aim", Liga98ScreenLayout.ControlsTip(w, 2), Liga98Anchor.Left, Liga98LabelStyle.Small);
            Centre("liga98.controls.help", Liga98ScreenLayout.Hint(w), Liga98LabelStyle.Hint);
        }

        private void BuildTeamSelect()
        {
            int w = Width;
            Centre("liga98.teams.title", Liga98ScreenLayout.Header(w), Liga98LabelStyle.Heading);

            for (int side = 0; side < 2; side++)
            {
                // In the demo both sides are drawn as active because neither can change. In the
                // full game only the side in Side is.
                int club = side == 0 ? HomeClub : AwayClub;
                bool moving = Shareware || side == Side;
                Centre(side == 0 ? "liga98.teams.home" : "liga98.teams.away",
                    Liga98ScreenLayout.TeamSide(w, side), ItemStyle(moving));
                Centre(Liga98GameText.ClubName(club), Liga98ScreenLayout.TeamName(w, side),
                    Liga98LabelStyle.Heading);
                Centre(Liga98GameText.ClubCode(club), Liga98ScreenLayout.TeamCode(w, side), Liga98LabelStyle.Small);
                // club stays inside the table because both club fields are only set to the demo
                // fixture or moved by Wrap over ClubCount.
                Liga98ClubDef def = Liga98Tables.Clubs[club];
                Centre("liga98.teams.style", Liga98ScreenLayout.TeamStyle(w, side), Liga98LabelStyle.Small,
                    T(def.Formation.Id), K(Liga98GameText.StyleName(def.Style)));
                Centre("liga98.teams.star", Liga98ScreenLayout.TeamStar(w, side), Liga98LabelStyle.Small,
                    N(Liga98Tables.StarNumber(club)), K(Liga98GameText.StarName(club)),
                    K(Liga98GameText.AttributeName(def.StarAttribute)));
            }

            Centre("liga98.teams.vs", Liga98ScreenLayout.TeamVs(w), Liga98LabelStyle.Heading);
            if (Shareware)
            {
                Centre("liga98.teams.locked", Liga98ScreenLayout.TeamNote(w), Liga98LabelStyle.Small);
                Centre("liga98.teams.help_locked", Liga98ScreenLayout.Hint(w), Liga98LabelStyle.Hint);
            }
            else
            {
                Centre("liga98.teams.help", Liga98ScreenLayout.Hint(w), Liga98LabelStyle.Hint);
            }
        }

        private void BuildDifficulty()
        {
            int w = Width;
            Centre("liga98.difficulty.title", Liga98ScreenLayout.Header(w), Liga98LabelStyle.Heading);

            int count = Liga98Tables.Difficulties.Length;
            for (int index = 0; index < count; index++)
            {
                // Row index and enum value are treated as the same number here and by the cursor.
                Liga98Difficulty difficulty = (Liga98Difficulty)index;
                bool locked = DifficultyLocked(difficulty);
                // The cursor row's style takes precedence over the locked style.
                Put(Liga98GameText.DifficultyName(difficulty),
                    Liga98ScreenLayout.DifficultyText(w, index), Liga98Anchor.Left,
                    index == Cursor ? Liga98LabelStyle.DifficultySelected
                        : locked ? Liga98LabelStyle.DifficultyLocked : Liga98LabelStyle.Item);

                // The notice has its own rectangle rather than hanging off the row.
                if (locked)
                {
                    Put("liga98.difficulty.locked",
                        Liga98ScreenLayout.DifficultyLockedText(w, index), Liga98Anchor.Left, Liga98LabelStyle.Small);
                }
            }

            // Whole minutes by integer division, so a planned 270 seconds shows as 4.
            Centre("liga98.difficulty.length", Liga98ScreenLayout.DifficultyLength(w), Liga98LabelStyle.Small,
                N(PlannedMatchSeconds / 60));
            // The renderer fills in the prize value.
            PutSlot(Liga98LabelSlot.PreMatchPrize, Liga98ScreenLayout.DifficultyPrize(w), Liga98LabelStyle.Small);
            if (Shareware)
            {
                Centre("liga98.difficulty.locked_note", Liga98ScreenLayout.DifficultyNote(w), Liga98LabelStyle.Small);
            }
            Centre("liga98.difficulty.help", Liga98ScreenLayout.Hint(w), Liga98LabelStyle.Hint);
        }

        private Liga98LabelArg[] ScoreArgs()
        {
            Liga98Match match = Match;
            // Callers check Match first, since this reads its clubs and score directly.
            return new[]
            {
                K(Liga98GameText.ClubCode(match.Clubs[0])),
                N(match.Score[0]), N(match.Score[1]),
                K(Liga98GameText.ClubCode(match.Clubs[1])),
            };
        }

        /// <summary>
        /// The match HUD: score strip, clock, cheat message, power and stamina
        /// words, and either the FULL TIME sign or the star tag and restart sign.
        /// </summary>
        private void BuildHud()
        {
            Liga98Match match = Match;
            if (match == null)
            {
                return;
            }
            int w = Width;
            Centre("liga98.hud.score", Liga98ScreenLayout.StripScore(), Liga98LabelStyle.Hud, ScoreArgs());
            Centre("liga98.hud.minute", Liga98ScreenLayout.StripClock(), Liga98LabelStyle.Hud,
                N(match.DisplayMinute));
            BuildCheatMessage();
            if (match.ShootCharging)
            {
                Put("liga98.hud.power", Liga98ScreenLayout.PowerWord(w), Liga98Anchor.Left, Liga98LabelStyle.Hud);
            }
            // Follows the same rule as Hud.StaminaVisible.
            if (match.ControlledPlayer >= 0 && !MatchReported)
            {
                Put("liga98.hud.stamina", Liga98ScreenLayout.StaminaWord(w), Liga98Anchor.Right, Liga98LabelStyle.Hud);
            }
            // Once the match is reported, FULL TIME replaces both the star tag and the restart
            // sign.
            if (MatchReported)
            {
                Centre("liga98.hud.full_time", Liga98ScreenLayout.FullTimeSign(w), Liga98LabelStyle.Big);
            }
            else
            {
                if (StarControlled)
                {
                    // The star's own name over the controlled body, built from
                    // the tag's own box so it tracks the body — see Liga98Label.Follow.
                    Liga98UiRect tag = Liga98ScreenLayout.Tag(w);
                    labels.Add(new Liga98Label
                    {
                        Key = Liga98GameText.StarName(match.Clubs[match.HumanTeam]),
                        Args = Array.Empty<Liga98LabelArg>(),
                        Anchor = Liga98Anchor.Centre,
                        X = Liga98Layout.OffsetIn(tag, Liga98Anchor.Centre, w),
                        Y = tag.Y,
                        Style = Liga98LabelStyle.Hud,
                        Box = tag,
                        Follow = true,
                    });
                }
                string restart = RestartSign;
                if (restart != null)
                {
                    Centre(restart, Liga98ScreenLayout.Sign(w), Liga98LabelStyle.Heading);
                }
            }
        }

        private void BuildGoal()
        {
            if (Match == null)
            {
                return;
            }
            int w = Width;
            Centre("liga98.goal.title", Liga98ScreenLayout.GoalWord(w), Liga98LabelStyle.Big);
            // Reuses the HUD score key in heading style under the GOAL word.
            Centre("liga98.hud.score", Liga98ScreenLayout.GoalSub(w), Liga98LabelStyle.Heading, ScoreArgs());
        }

        /// <summary>
        /// Club codes over the possession and shot rows; the full card adds
        /// shots on target and corners.
        /// </summary>
        private void StatsTable(bool full)
        {
            Liga98Match match = Match;
            int w = Width;
            // Row 0 of the card holds the club codes above the home and away columns.
            Centre(Liga98GameText.ClubCode(match.Clubs[0]), Liga98ScreenLayout.CardStatHome(w, full, 0),
                Liga98LabelStyle.Item);
            Centre(Liga98GameText.ClubCode(match.Clubs[1]), Liga98ScreenLayout.CardStatAway(w, full, 0),
                Liga98LabelStyle.Item);

            int homePct = HomePossessionPercent;
            // Away possession is the remainder, so the two always add up to 100.
            StatRow(full, 1, "liga98.stats.possession", "liga98.stats.percent", homePct, 100 - homePct);
            StatRow(full, 2, "liga98.stats.shots", "liga98.stats.value", match.Stats[0].Shots, match.Stats[1].Shots);
            // Only the full-time card has rows 3 and 4. The half-time card passes false.
            if (full)
            {
                StatRow(full, 3, "liga98.stats.on_target", "liga98.stats.value",
                    match.Stats[0].OnTarget, match.Stats[1].OnTarget);
                StatRow(full, 4, "liga98.stats.corners", "liga98.stats.value",
                    match.Stats[0].Corners, match.Stats[1].Corners);
            }
        }

        private void StatRow(bool full, int row, string name, string valueKey,
                             int home, int away)
        {
            int w = Width;
            Centre(name, Liga98ScreenLayout.CardStatName(w, full, row), Liga98LabelStyle.Small);
            Centre(valueKey, Liga98ScreenLayout.CardStatHome(w, full, row), Liga98LabelStyle.Body, N(home));
            Centre(valueKey, Liga98ScreenLayout.CardStatAway(w, full, row), Liga98LabelStyle.Body, N(away));
        }

        private void BuildHalfTime()
        {
            if (Match == null)
            {
                return;
            }
            int w = Width;
            Centre("liga98.halftime.title", Liga98ScreenLayout.CardTitle(w), Liga98LabelStyle.Big);
            Centre("liga98.hud.score", Liga98ScreenLayout.CardScore(w), Liga98LabelStyle.Big, ScoreArgs());
            StatsTable(false);
            Centre("liga98.halftime.help", Liga98ScreenLayout.Hint(w), Liga98LabelStyle.Hint);
        }

        private void BuildPause()
        {
            int w = Width;
            Centre("liga98.pause.title", Liga98ScreenLayout.PauseHeader(w), Liga98LabelStyle.Heading);
            for (int i = 0; i < pauseItems.Length; i++)
            {
                string key = pauseItems[i] == Liga98PauseItem.Resume ? "liga98.pause.resume"
                    : pauseItems[i] == Liga98PauseItem.Controls ? "liga98.pause.controls"
                    : pauseItems[i] == Liga98PauseItem.Cheats ? "licences.cheats.menu"
                    : "liga98.pause.quit";
                Centre(key, Liga98ScreenLayout.PauseRow(w, i), ItemStyle(i == Cursor));
            }
            // The note sits in the row after the last item, so it moves down a row when the Cheats
            // entry is present.
            Centre("liga98.pause.note", Liga98ScreenLayout.PauseNote(w, pauseItems.Length), Liga98LabelStyle.Small);
            Centre("liga98.pause.help", Liga98ScreenLayout.Hint(w), Liga98LabelStyle.Hint);
        }

        private void BuildResult()
        {
            int w = Width;
            Liga98MatchResult result = LastResult;
            Centre("liga98.result.title", Liga98ScreenLayout.CardTitle(w), Liga98LabelStyle.Big);
            // Without a result or a match, only the title and the help line are drawn.
            if (result != null && Match != null)
            {
                Centre("liga98.hud.score", Liga98ScreenLayout.CardScore(w), Liga98LabelStyle.Big, ScoreArgs());
                // Won is checked before Drawn, and both false means a loss.
                Centre(result.Won ? "liga98.result.win" : result.Drawn ? "liga98.result.draw" : "liga98.result.loss",
                    Liga98ScreenLayout.CardOutcome(w), Liga98LabelStyle.Heading);
                StatsTable(true);
                PutSlot(Liga98LabelSlot.FinalPrize, Liga98ScreenLayout.CardPrize(w), Liga98LabelStyle.Body);
                if (Cheats.ShowsPrizeHalved)
                {
                    // The halved-prize notice is drawn 12 units below the prize slot, at the same
                    // width.
                    Liga98UiRect prize = Liga98ScreenLayout.CardPrize(w);
                    Centre("licences.cheats.prize_halved",
                        new Liga98UiRect(prize.X, prize.Y + 12, prize.W, prize.H),
                        Liga98LabelStyle.Small);
                }
            }
            Centre("liga98.result.help", Liga98ScreenLayout.Hint(w), Liga98LabelStyle.Hint);
        }

        private void BuildShareware()
        {
            int w = Width;
            Centre("liga98.shareware.title", Liga98ScreenLayout.ShareTitle(w), Liga98LabelStyle.Heading);
            Centre("liga98.shareware.full_version", Liga98ScreenLayout.ShareLine(w, 0), Liga98LabelStyle.Body);
            Centre("liga98.shareware.feature_clubs", Liga98ScreenLayout.ShareLine(w, 1), Liga98LabelStyle.Small);
            Centre("liga98.shareware.feature_difficulty", Liga98ScreenLayout.ShareLine(w, 2), Liga98LabelStyle.Small);
            Centre("liga98.shareware.retail", Liga98ScreenLayout.ShareLine(w, 4), Liga98LabelStyle.Small);
            Centre("liga98.shareware.press_enter", Liga98ScreenLayout.Hint(w), Liga98LabelStyle.Hint);
        }

        public Liga98GameController(ILiga98KeySource keys, int width, uint seed, bool shareware = true)
        {
            // A key source is required, because every Tick polls it.
            this.keys = keys ?? throw new ArgumentNullException(nameof(keys));
            Shareware = shareware;
            // Widths below 64 are raised to 64.
            Width = Math.Max(64, width);
            // A seed of 0 is replaced with a fixed non-zero seed. Any other value is kept as
            // given.
            Seed = seed == 0u ? 625341585u : seed;
            // The demo always plays the same fixture, and StepMainMenu applies it again before
            // each exhibition.
            if (shareware)
            {
                HomeClub = SharewareHomeClub;
                AwayClub = SharewareAwayClub;
            }
        }

        public IReadOnlyList<Liga98MenuItem> MainMenuItems => mainItems;

        public static int ClubCount => Liga98Tables.Clubs.Length;

        /// <summary>Fixed-point time not yet converted to sim frames. 0..UnitsPerFrame-1.</summary>
        public long PendingUnits => accumulator;

        /// <summary>
        /// True while Confirm/Back will not leave the current screen, so a key
        /// held from the previous screen does not skip this one.
        /// </summary>
        public bool ConfirmBlocked => IsConfirmScreen(Screen) && ScreenFrames < ConfirmDelayFrames;

        /// <summary>
        /// The pitch is hidden on the half-time card, the pause panel and the menus.
        /// </summary>
        public bool PitchOnScreen => Match != null && (Screen == Liga98Screen.Match || Screen == Liga98Screen.Goal);

        /// <summary>FULL TIME is shown over the live pitch until the result card.</summary>
        public bool FullTimeHold => MatchReported && Screen == Liga98Screen.Match;

        /// <summary>
        /// True from when a match starts until its result has been reported, so
        /// the host knows whether an application suspension happened inside one.
        /// </summary>
        public bool MatchInProgress => matchActive;

        /// <summary>The regulation time a match is planned to run.</summary>
        public int PlannedRegulationSeconds => Liga98PrizeRule.PlannedRegulationSeconds(Shareware);

        public int PlannedMatchSeconds => Liga98PrizeRule.PlannedMatchSeconds(Shareware);

        /// <summary>
        /// Only Easy is selectable in the demo. The other rows are drawn as
        /// unavailable and the help line says why.
        /// </summary>
        public bool DifficultyLocked(Liga98Difficulty difficulty) =>
            Shareware && difficulty != Liga98Difficulty.Easy;

        /// <summary>The kit a side will play in for the selected fixture.</summary>
        public Liga98Kit PreviewKit(int side)
        {
            // Kits are resolved for the pairing of both clubs, not per club. The other two outputs
            // are discarded.
            Liga98RenderBridge.FixtureKits(HomeClub, AwayClub, out Liga98Kit home, out Liga98Kit away, out _, out _);
            return side == 0 ? home : away;
        }

        public Liga98HudState Hud
        {
            get
            {
                // With no match every field keeps its default, so Visible is false.
                Liga98HudState hud = default;
                Liga98Match match = Match;
                if (match == null)
                {
                    return hud;
                }
                // Visible only on the live match screen, which includes the FULL TIME hold.
                hud.Visible = Screen == Liga98Screen.Match;
                hud.HomeScore = match.Score[0];
                hud.AwayScore = match.Score[1];
                hud.Minute = match.DisplayMinute;
                hud.Half = match.Half;
                hud.PowerVisible = match.ShootCharging;
                hud.Power = match.ShootPower;
                int controlled = match.ControlledPlayer;
                hud.StaminaVisible = controlled >= 0 && !MatchReported;
                // Stamina is read from the controlled player's entry, and is 0 when nobody is
                // controlled.
                hud.Stamina = controlled >= 0 ? match.Players[controlled].Stamina : 0f;
                return hud;
            }
        }

        /// <summary>The key name shown for an action slot, or null outside the slots.</summary>
        public string KeyName(int index)
        {
            if (index < 0 || index >= keyNames.Length)
            {
                return null;
            }
            return keyNames[index];
        }

        /// <summary>Renames an action key on the controls screen.</summary>
        public void SetKeyName(int index, string name)
        {
            // Out-of-range indices, empty names and unchanged names are ignored, so a host can
            // call this every frame without forcing rebuilds.
            if (index < 0 || index >= keyNames.Length || string.IsNullOrEmpty(name)
                || string.Equals(keyNames[index], name, StringComparison.Ordinal))
            {
                return;
            }
            keyNames[index] = name;
            // The controls screen uses these names as label arguments, so it has to be rebuilt.
            labelsDirty = true;
        }

        /// <summary>Alt+Tab away. The stopwatch must stop, the clock must not.</summary>
        public void Pause()
        {
            // Nothing happens before the first match, after a quit, or once the controller is
            // closed.
            if (Closed || QuitRequested || Match == null)
            {
                return;
            }
            // From Match or Goal the pause returns to the same screen. Other screens, including
            // menus while an old match is still held, are left alone.
            if (Screen == Liga98Screen.Match || Screen == Liga98Screen.Goal)
            {
                // A finished match goes straight to its result card.
                if (MatchReported)
                {
                    Go(Liga98Screen.Result);
                    return;
                }
                OpenPause(Screen);
                return;
            }
            if (Screen == Liga98Screen.HalfTime)
            {
                OpenPause(Liga98Screen.HalfTime);
            }
        }

        /// <summary>HALF TIME, the end card and the demo notice hold for a moment before accepting a key.</summary>
        private static bool IsConfirmScreen(Liga98Screen screen)
        {
            switch (screen)
            {
                case Liga98Screen.HalfTime:
                case Liga98Screen.Result:
                case Liga98Screen.Shareware:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// On confirm screens a press only counts after ConfirmDelayFrames. On every other screen
        /// this is the same as Pressed.
        /// </summary>
        private bool Confirmed(Liga98Key key) => Pressed(key) && !ConfirmBlocked;

        /// <summary>
        /// Returns the number of sim frames stepped, from 0 to MaxStepsPerTick.
        /// </summary>
        public int Tick(double deltaSeconds)
        {
            if (Closed)
            {
                return 0;
            }
            // Cleared before the loop: sounds belong to the frames that made
            // them, so a host that renders once per tick hears each of them
            // once instead of the last one several times over.
            Feedback.ClearSounds();

            // Presses go into pending rather than pressed. A press seen in a tick that runs no
            // step survives until the next step, and a tick that runs several steps gives it only
            // to the first.
            for (int i = 0; i < held.Length; i++)
            {
                held[i] = keys.IsHeld((Liga98Key)i);
                if (keys.WasPressed((Liga98Key)i))
                {
                    pending[i] = true;
                }
                // A released key is no longer latched.
                if (!held[i])
                {
                    // Releasing the key clears its latch, so the next hold counts.
                    latched[i] = false;
                }
            }

            // A zero or negative delta adds nothing, and a larger delta is cut to MaxDeltaSeconds.
            double seconds = deltaSeconds > 0 ? Math.Min(deltaSeconds, MaxDeltaSeconds) : 0;
            // For example, a 1/60 s frame adds 1,000,000 units and runs exactly one step, while a
            // 1/30 s frame adds 2,000,000 and runs two.
            accumulator += (long)Math.Round(seconds * UnitsPerSecond);

            int steps = 0;
            // The Closed check stops stepping partway through a tick if the controller has been
            // closed.
            while (accumulator >= UnitsPerFrame && steps < MaxStepsPerTick && !Closed)
            {
                accumulator -= UnitsPerFrame;
                StepFrame();
                steps++;
            }
            if (accumulator >= UnitsPerFrame)
            {
                // A host that stops asking for frames delivers one huge delta.
                // Guarantee a step on the next tick and throw the rest away.
                accumulator = UnitsPerFrame - 1;
            }
            return steps;
        }

        /// <summary>
        /// Closes the game for an application that is going away, reporting a
        /// finished match that was not yet reported. Returns whether a match
        /// was abandoned while still in progress.
        /// </summary>
        public bool Shutdown()
        {
            if (Closed)
            {
                return false;
            }
            // A match that is over but has not been reported is reported here, so its result is
            // not lost.
            if (Match != null && Match.MatchOver && !MatchReported)
            {
                ReportMatch();
            }
            // Read after the possible ReportMatch, so a match reported just now counts as finished
            // rather than abandoned.
            bool abandoned = matchActive;
            matchActive = false;
            Closed = true;
            // Ends the cheat session and stops the crowd bed. A second Shutdown returns false
            // straight away.
            Cheats.End();
            Feedback.SetCrowdBed(false);
            return abandoned;
        }

        /// <summary>A backgrounded window must not smash or sprint on resume.</summary>
        public void ClearInput()
        {
            // Drops presses that were collected or in flight, so nothing pressed while the window
            // was away acts on return.
            for (int i = 0; i < pending.Length; i++)
            {
                pending[i] = false;
                pressed[i] = false;
            }
            // Held keys are latched using the levels from the last poll in Tick.
            LatchMatchKeys();
        }

        /// <summary>
        /// Action keys physically held at this instant are latched and ignored
        /// until first released. WasPressed is an edge, not a level, so it is
        /// never latched.
        /// </summary>
        private void LatchMatchKeys()
        {
            // Only the action keys are latched. Arrows are not, so movement resumes at once if an
            // arrow is still held.
            latched[(int)Liga98Key.Pass] = held[(int)Liga98Key.Pass];
            latched[(int)Liga98Key.Shoot] = held[(int)Liga98Key.Shoot];
            latched[(int)Liga98Key.Sprint] = held[(int)Liga98Key.Sprint];
        }

        private bool Pressed(Liga98Key key) => pressed[(int)key];

        /// <summary>Held and not latched, or pressed this frame.</summary>
        private bool Down(Liga98Key key)
        {
            int index = (int)key;
            // A fresh press counts even while the key is latched, because it is an edge from this
            // step.
            return (held[index] && !latched[index]) || pressed[index];
        }

        /// <summary>
        /// Movement from the arrow keys, with the 45-degree normalisation the
        /// body integration expects.
        /// </summary>
        private Liga98Input ReadInput()
        {
            float moveX = (Down(Liga98Key.Right) ? 1f : 0f) - (Down(Liga98Key.Left) ? 1f : 0f);
            float moveZ = (Down(Liga98Key.Up) ? 1f : 0f) - (Down(Liga98Key.Down) ? 1f : 0f);
            // Diagonal moves are scaled by about 1/√2, so the move vector has a length of about 1
            // instead of √2.
            if (moveX != 0f && moveZ != 0f)
            {
                moveX *= 0.70710678f;
                moveZ *= 0.70710678f;
            }
            return new Liga98Input
            {
                MoveX = moveX,
                MoveZ = moveZ,
                Pass = Down(Liga98Key.Pass),
                Shoot = Down(Liga98Key.Shoot),
                Sprint = Down(Liga98Key.Sprint),
            };
        }

        private void StepFrame()
        {
            // Turns the edges gathered since the last step into this step's presses and empties
            // pending, so each press reaches exactly one step.
            for (int i = 0; i < pressed.Length; i++)
            {
                pressed[i] = pending[i];
                pending[i] = false;
            }
            Frame++;
            // After a quit request nothing runs: presses are thrown away and the screen stays as
            // it is.
            if (QuitRequested)
            {
                ClearPressed();
                return;
            }
            SteppedThisFrame = false;

            // If the step changes screen, Go has already set ScreenFrames to 0, and it is not
            // incremented here.
            Liga98Screen before = Screen;
            switch (Screen)
            {
                case Liga98Screen.Boot: StepBoot(); break;
                case Liga98Screen.Title: StepTitle(); break;
                case Liga98Screen.MainMenu: StepMainMenu(); break;
                case Liga98Screen.Controls: StepControls(); break;
                case Liga98Screen.TeamSelect: StepTeamSelect(); break;
                case Liga98Screen.Difficulty: StepDifficulty(); break;
                case Liga98Screen.Match: StepMatch(); break;
                case Liga98Screen.Goal: StepGoal(); break;
                case Liga98Screen.HalfTime: StepHalfTime(); break;
                case Liga98Screen.Paused: StepPaused(); break;
                case Liga98Screen.Result: StepResult(); break;
                case Liga98Screen.Cheats: StepCheats(); break;
                case Liga98Screen.Shareware: StepShareware(); break;
            }
            if (Screen == before)
            {
                ScreenFrames++;
            }

            // Decided after the screen has moved, so the crowd follows the
            // same frame the step that produced a whistle or goal ran in.
            bool match = Match != null && !Closed && !QuitRequested
                         && (Screen == Liga98Screen.Match || Screen == Liga98Screen.Goal
                             || Screen == Liga98Screen.HalfTime);
            // The crowd bed plays on the match, goal and half-time screens and stops on the pause
            // panel and the menus. This is decided after this step's screen change.
            Feedback.SetCrowdBed(match);

            // While the bed is on, its level follows the match every step. Otherwise the level is
            // reset.
            if (Feedback.CrowdBedOn)
            {
                Feedback.StepCrowdLevel(Match);
            }
            else
            {
                Feedback.ResetCrowdLevel();
            }
            // Presses are cleared before the layout check so none of them leak into a later step.
            ClearPressed();

            // A changed signature only marks the labels dirty. The rebuild waits for the next read
            // of Labels.
            int layout = LayoutSignature();
            if (layout != signature)
            {
                labelsDirty = true;
            }
            signature = layout;
        }

        private void ClearPressed()
        {
            for (int i = 0; i < pressed.Length; i++)
            {
                pressed[i] = false;
            }
        }

        /// <summary>
        /// Sounds are stamped with the current sim frame and an argument of 0.
        /// </summary>
        private void Cue(Liga98Sound sound) => Feedback.Add(sound, Frame, 0);

        private void Go(Liga98Screen screen)
        {
            bool enteringPause = screen == Liga98Screen.Paused;
            Screen = screen;
            // Every screen change restarts ScreenFrames, so BootFrames and ConfirmDelayFrames
            // count from arrival.
            ScreenFrames = 0;
            labelsDirty = true;
            if (enteringPause)
            {
                // The Cheats entry appears only once cheats have been unlocked.
                pauseItems = Cheats.Unlocked ? PauseItemsWithCheats : PauseItemsPlain;
            }
        }

        private static int Wrap(int value, int count)
        {
            if (count > 0)
            {
                // For example, Wrap(-1, 3) = (-1 % 3 + 3) % 3 = 2, so Up from the first row lands
                // on the last. A count of 0 gives 0.
                return (value % count + count) % count;
            }
            return 0;
        }

        private bool MoveCursor(int count)
        {
            int before = Cursor;
            // Up wins if both keys were pressed in the same step.
            if (Pressed(Liga98Key.Up))
            {
                Cursor = Wrap(Cursor - 1, count);
            }
            else if (Pressed(Liga98Key.Down))
            {
                Cursor = Wrap(Cursor + 1, count);
            }
            // Only an actual move plays a sound, so a one-item list stays silent.
            if (Cursor != before)
            {
                Cue(Liga98Sound.MenuMove);
                return true;
            }
            return false;
        }

        /// <summary>The boot screen, skipped by a key or after <see cref="BootFrames"/>.</summary>
        private void StepBoot()
        {
            // Either key skips the screen. Otherwise it leaves on its 121st step, when
            // ScreenFrames has reached 120.
            if (Pressed(Liga98Key.Confirm) || Pressed(Liga98Key.Back) || ScreenFrames >= BootFrames)
            {
                Go(Liga98Screen.Title);
            }
        }

        /// <summary>Confirm opens the main menu; Back quits.</summary>
        private void StepTitle()
        {
            if (Pressed(Liga98Key.Back))
            {
                Cue(Liga98Sound.MenuBack);
                RequestQuit();
                return;
            }
            if (Pressed(Liga98Key.Confirm))
            {
                Cue(Liga98Sound.MenuSelect);
                // Opening the menu always starts on its first item.
                Cursor = 0;
                Go(Liga98Screen.MainMenu);
            }
        }

        /// <summary>Exhibition, controls and quit, with a wrapping cursor.</summary>
        private void StepMainMenu()
        {
            if (Pressed(Liga98Key.Back))
            {
                Cue(Liga98Sound.MenuBack);
                Go(Liga98Screen.Title);
                return;
            }
            // Arrows and Confirm can both act in one step. The move happens first, so Confirm
            // selects the new row.
            MoveCursor(mainItems.Length);
            if (!Pressed(Liga98Key.Confirm))
            {
                return;
            }
            Cue(Liga98Sound.MenuSelect);
            switch (mainItems[Cursor])
            {
                case Liga98MenuItem.Exhibition:
                    // Team select always opens on the HOME side.
                    Side = 0;
                    if (Shareware)
                    {
                        HomeClub = SharewareHomeClub;
                        AwayClub = SharewareAwayClub;
                    }
                    Go(Liga98Screen.TeamSelect);
                    break;
                case Liga98MenuItem.Controls:
                    // Records where Controls should return to. The pause menu sets Paused instead.
                    controlsReturn = Liga98Screen.MainMenu;
                    Go(Liga98Screen.Controls);
                    break;
                case Liga98MenuItem.Quit:
                    RequestQuit();
                    break;
            }
        }

        private void RequestQuit()
        {
            // From the next step on, StepFrame ignores input. The crowd bed is stopped before
            // QuitToDesktop is raised.
            QuitRequested = true;
            Feedback.SetCrowdBed(false);
            QuitToDesktop?.Invoke();
        }

        private void BackToMainMenu(Liga98MenuItem select)
        {
            // Puts the cursor on the given item, falling back to row 0 if the item is not in the
            // list.
            Cursor = Math.Max(0, Array.IndexOf(mainItems, select));
            Go(Liga98Screen.MainMenu);
        }

        /// <summary>
        /// Back keeps the screen it was opened from, so reading the controls
        /// in the middle of a match does not throw it away.
        /// </summary>
        private void StepControls()
        {
            if (!Pressed(Liga98Key.Back) && !Pressed(Liga98Key.Confirm))
            {
                return;
            }
            Cue(Liga98Sound.MenuBack);
            // controlsReturn keeps its last value, so every path into Controls must set it first,
            // as the main and pause menus do.
            if (controlsReturn == Liga98Screen.Paused)
            {
                // Goes back to the pause panel with the Controls row highlighted. The match is not
                // stepped on the way.
                Cursor = Array.IndexOf(pauseItems, Liga98PauseItem.Controls);
                Go(Liga98Screen.Paused);
            }
            else
            {
                BackToMainMenu(Liga98MenuItem.Controls);
            }
        }

        /// <summary>
        /// The club selection. HOME/AWAY is changed independently; confirming
        /// HOME moves to AWAY and confirming AWAY moves to Difficulty.
        /// </summary>
        private void StepTeamSelect()
        {
            if (Shareware)
            {
                // There is nothing to pick in the demo.
                if (Pressed(Liga98Key.Back))
                {
                    Cue(Liga98Sound.MenuBack);
                    BackToMainMenu(Liga98MenuItem.Exhibition);
                }
                else if (Pressed(Liga98Key.Confirm))
                {
                    Cue(Liga98Sound.MenuSelect);
                    OpenDifficulty();
                }
                else if (Pressed(Liga98Key.Left) || Pressed(Liga98Key.Right)
                         || Pressed(Liga98Key.Up) || Pressed(Liga98Key.Down))
                {
                    // Arrow keys get the back cue as a refusal, and nothing changes.
                    Cue(Liga98Sound.MenuBack);
                }
                return;
            }
            if (Pressed(Liga98Key.Back))
            {
                // Escape steps back one screen instead of running into a kick-off.
                Cue(Liga98Sound.MenuBack);
                // From AWAY, Back returns to HOME. From HOME it goes back to the main menu.
                if (Side == 1)
                {
                    Side = 0;
                }
                else
                {
                    BackToMainMenu(Liga98MenuItem.Exhibition);
                }
                return;
            }
            if (Pressed(Liga98Key.Up) || Pressed(Liga98Key.Down))
            {
                // Up and Down both just switch between the two sides.
                Side = 1 - Side;
                Cue(Liga98Sound.MenuMove);
            }
            else if (Pressed(Liga98Key.Left) || Pressed(Liga98Key.Right))
            {
                // Left wins if both are pressed, and Wrap cycles past either end of the club
                // table.
                int direction = Pressed(Liga98Key.Left) ? -1 : 1;
                if (Side == 0)
                {
                    HomeClub = Wrap(HomeClub + direction, ClubCount);
                }
                else
                {
                    AwayClub = Wrap(AwayClub + direction, ClubCount);
                }
                Cue(Liga98Sound.MenuMove);
            }
            // Confirm is read after the arrow handling, so a club change and its confirmation can
            // happen in the same step.
            if (!Pressed(Liga98Key.Confirm))
            {
                return;
            }
            Cue(Liga98Sound.MenuSelect);
            // Confirming HOME moves to AWAY, and confirming AWAY goes on to difficulty.
            if (Side == 0)
            {
                Side = 1;
            }
            else
            {
                OpenDifficulty();
            }
        }

        private void OpenDifficulty()
        {
            // A second match remembers the level just played — but never one
            // the demo will not offer.
            Cursor = (int)(DifficultyLocked(Difficulty) ? Liga98Difficulty.Easy : Difficulty);
            Go(Liga98Screen.Difficulty);
        }

        /// <summary>
        /// Steps past a locked row rather than landing on it; with no unlocked
        /// row to reach, the cursor stays and a refusal is cued.
        /// </summary>
        private void MoveDifficultyCursor()
        {
            // Up wins over Down. With no arrow pressed there is no move and no sound.
            int direction = Pressed(Liga98Key.Up) ? -1 : Pressed(Liga98Key.Down) ? 1 : 0;
            if (direction == 0)
            {
                return;
            }
            int count = Liga98Tables.Difficulties.Length;
            int moved = Cursor;
            // Tries up to count - 1 rows in the chosen direction, wrapping round, and stops at the
            // first unlocked one. For example, with three open rows and the cursor on 0, Up checks
            // row 2 first and takes it. In the demo only Easy is open, so every candidate is
            // locked and the cursor stays put.
            for (int step = 1; step < count; step++)
            {
                int candidate = Wrap(Cursor + direction * step, count);
                if (!DifficultyLocked((Liga98Difficulty)candidate))
                {
                    moved = candidate;
                    break;
                }
            }
            if (moved == Cursor)
            {
                Cue(Liga98Sound.MenuBack);
                return;
            }
            Cursor = moved;
            Cue(Liga98Sound.MenuMove);
        }

        private void StepDifficulty()
        {
            if (Pressed(Liga98Key.Back))
            {
                Cue(Liga98Sound.MenuBack);
                // Back returns to the side last edited: AWAY in the full game, HOME in the demo
                // where neither side changes.
                Side = Shareware ? 0 : 1;
                Go(Liga98Screen.TeamSelect);
                return;
            }
            MoveDifficultyCursor();
            if (!Pressed(Liga98Key.Confirm))
            {
                return;
            }
            Liga98Difficulty selected = (Liga98Difficulty)Cursor;
            // A locked row is refused even on Confirm, with the back cue.
            if (DifficultyLocked(selected))
            {
                Cue(Liga98Sound.MenuBack);
                return;
            }
            Cue(Liga98Sound.MenuSelect);
            // Remembered so the next OpenDifficulty starts on it.
            Difficulty = selected;
            StartMatch();
        }

        /// <summary>Builds the match from the chosen clubs and difficulty and kicks off.</summary>
        private void StartMatch()
        {
            // Each match gets its own seed from the controller seed and the match count. With Seed
            // 1, the first match uses 2654435761 + 0 + 1 = 2654435762 and the second adds 7919
            // more. Seed is widened to ulong before multiplying, so even the largest uint seed
            // fits.
            ulong seed = Seed * 2654435761UL + (ulong)MatchesStarted * 7919UL + 1;
            MatchesStarted++;

            // The human always plays HOME at Normal. The chosen difficulty goes to the AWAY side,
            // and HOME kicks off.
            Liga98MatchSettings settings = new Liga98MatchSettings
            {
                Size = Liga98Tables.Full11,
                HomeClub = HomeClub,
                AwayClub = AwayClub,
                HomeDifficulty = Liga98Difficulty.Normal,
                AwayDifficulty = Difficulty,
                HalfSeconds = 120f,
                Halves = Liga98PrizeRule.HalvesFor(Shareware),
                HumanTeam = 0,
                Seed = seed,
                GoalHoldSeconds = GoalHoldSeconds,
                HalfTimeSeconds = HalfTimeHoldSeconds,
                FirstKickOffTeam = 0,
            };

            // Any previous match object is replaced here.
            Match = new Liga98Match(settings);
            // Cheats are started and applied only after the new match exists, because ApplyCheats
            // writes into Match.
            Cheats.BeginMatch();
            ApplyCheats();
            bridge.Begin(Match, RenderState);
            // All per-match state is reset before the Match screen opens and MatchStarted is
            // raised.
            MatchReported = false;
            matchActive = true;
            LastResult = null;
            LastGoalTeam = -1;
            LastGoalOwn = false;
            LastInput = default;
            fullTimeFrames = 0;
            // Pass, shoot and sprint keys still held from the menus are ignored until released, so
            // kick-off does not begin with a pass or a sprint.
            LatchMatchKeys();

            Go(Liga98Screen.Match);
            MatchStarted?.Invoke();
        }

        /// <summary>
        /// Steps spent in the FULL TIME hold. Reset at kick-off and again when the match is
        /// reported.
        /// </summary>
        private int fullTimeFrames;

        private void StepSim(bool humanInput)
        {
            // Without human input the match receives a default Liga98Input: no movement and no
            // buttons.
            Liga98Input input = humanInput ? ReadInput() : default;
            LastInput = input;

            Liga98Match match = Match;
            match.SetHumanInput(in input);
            match.Step();
            SteppedThisFrame = true;

            bool restart = false, goal = false, halfTime = false, fullTime = false;
            // Scans every event from this step. A later goal event overwrites LastGoalTeam from an
            // earlier one in the same step.
            for (int i = 0; i < match.EventCount; i++)
            {
                Liga98Event e = match.GetEvent(i);
                switch (e.Kind)
                {
                    case Liga98EventKind.Goal:
                        goal = true;
                        LastGoalTeam = e.Team;
                        // An event value of 1 marks the goal as an own goal.
                        LastGoalOwn = e.Value == 1;
                        break;
                    case Liga98EventKind.HalfTime: halfTime = true; break;
                    case Liga98EventKind.FullTime: fullTime = true; break;
                    case Liga98EventKind.Restart: restart = true; break;
                }
            }
            // Feedback and the render bridge see every sim step, including those on the goal
            // screen and during the FULL TIME hold.
            Feedback.ObserveStep(match, Frame);
            bridge.Fill(match, RenderState, restart);

            // Full time wins over a half-time or goal event from the same step, so a last-second
            // goal goes straight to FULL TIME over the pitch.
            if (fullTime)
            {
                ReportMatch();
                fullTimeFrames = 0;
                // FULL TIME is shown over the live pitch.
                if (Screen != Liga98Screen.Match)
                {
                    Go(Liga98Screen.Match);
                }
                return;
            }
            if (halfTime)
            {
                Go(Liga98Screen.HalfTime);
                return;
            }
            // A goal while already on the goal screen does not restart it, which would reset
            // ScreenFrames.
            if (goal && Screen != Liga98Screen.Goal)
            {
                Go(Liga98Screen.Goal);
            }
        }

        private void StepMatch()
        {
            // After the report the match keeps running behind the FULL TIME sign, with no human
            // input.
            if (MatchReported)
            {
                StepSim(false);
                fullTimeFrames++;
                // Held for FullTimeHoldFrames, skippable after FullTimeSkipFrames.
                if (fullTimeFrames >= FullTimeHoldFrames
                    || (fullTimeFrames >= FullTimeSkipFrames
                        && (Pressed(Liga98Key.Back) || Pressed(Liga98Key.Confirm))))
                {
                    // For example, Confirm on hold step 30 is ignored, Confirm on step 45 or later
                    // goes to the result card, and step 180 goes there regardless.
                    Go(Liga98Screen.Result);
                }
                return;
            }
            // Esc pauses before the match is stepped, so the step that pauses does not advance the
            // match.
            if (Pressed(Liga98Key.Back))
            {
                Cue(Liga98Sound.MenuBack);
                OpenPause(Liga98Screen.Match);
                return;
            }
            StepSim(true);
        }

        /// <summary>
        /// The goal screen runs the match without human input until the match
        /// leaves its goal phase.
        /// </summary>
        private void StepGoal()
        {
            if (Pressed(Liga98Key.Back))
            {
                Cue(Liga98Sound.MenuBack);
                OpenPause(Liga98Screen.Goal);
                return;
            }
            StepSim(false);
            // Checked after the step because StepSim may already have moved to HalfTime or the
            // FULL TIME hold.
            if (Screen == Liga98Screen.Goal && Match.Phase != Liga98Phase.Goal)
            {
                Go(Liga98Screen.Match);
            }
        }

        /// <summary>
        /// HALF TIME waits for a key; without the latch the next period would
        /// open under a key already held.
        /// </summary>
        private void StepHalfTime()
        {
            // Back opens the pause menu, which returns to this card. The match does not run while
            // the card is up.
            if (Confirmed(Liga98Key.Back))
            {
                Cue(Liga98Sound.MenuBack);
                OpenPause(Liga98Screen.HalfTime);
                return;
            }
            if (Confirmed(Liga98Key.Confirm))
            {
                Cue(Liga98Sound.MenuSelect);
                // Latched just before play resumes, so a key held through the card does not act in
                // the first steps.
                LatchMatchKeys();
                Go(Liga98Screen.Match);
            }
        }

        /// <summary>
        /// Where Resume goes back to. Every OpenPause sets it.
        /// </summary>
        private Liga98Screen pauseReturn = Liga98Screen.Match;
        private Liga98Screen controlsReturn = Liga98Screen.MainMenu;

        private void OpenPause(Liga98Screen returnTo)
        {
            pauseReturn = returnTo;
            // Always opens on the first item, Resume.
            Cursor = 0;
            Go(Liga98Screen.Paused);
        }

        /// <summary>
        /// Back to the screen the pause was opened from. The match was not
        /// stepped while this was open.
        /// </summary>
        private void Resume()
        {
            // Clears presses and latches held action keys, so the key that closed the pause does
            // not carry into play.
            ClearInput();
            Go(pauseReturn);
        }

        private void ReportMatch()
        {
            if (MatchReported)
            {
                return;
            }
            Liga98Match match = Match;
            // Once, the instant it ends.
            MatchReported = true;
            // This also ends MatchInProgress, so a later Shutdown reports nothing abandoned.
            matchActive = false;
            // The result is seen from HOME, the human team in StartMatch, so Won means home scored
            // more. RegulationSeconds divides by 60 rounding to nearest: 7229 ticks give 7259 / 60
            // = 120, and 7231 give 121.
            Liga98MatchResult result = new Liga98MatchResult
            {
                MatchId = MatchesStarted,
                Shareware = Shareware,
                HomeClub = match.Clubs[0],
                AwayClub = match.Clubs[1],
                Difficulty = Difficulty,
                HomeGoals = match.Score[0],
                AwayGoals = match.Score[1],
                Won = match.Score[0] > match.Score[1],
                Drawn = match.Score[0] == match.Score[1],
                Halves = match.Halves,
                RegulationSeconds = (match.RegulationTicks + 30) / 60,
            };
            LastResult = result;
            // Handlers run inside the sim step that ended the match, with LastResult already set.
            MatchFinished?.Invoke(result);
        }

        /// <summary>The pause menu. Esc is the same as choosing Continue.</summary>
        private void StepPaused()
        {
            if (Pressed(Liga98Key.Back))
            {
                Cue(Liga98Sound.MenuBack);
                Resume();
                return;
            }
            // The count follows pauseItems, so the cursor wraps over three or four rows.
            MoveCursor(pauseItems.Length);
            if (!Pressed(Liga98Key.Confirm))
            {
                return;
            }
            Cue(Liga98Sound.MenuSelect);
            switch (pauseItems[Cursor])
            {
                case Liga98PauseItem.Resume:
                    Resume();
                    break;
                case Liga98PauseItem.Controls:
                    // Back from the controls page returns here.
                    controlsReturn = Liga98Screen.Paused;
                    Go(Liga98Screen.Controls);
                    break;
                case Liga98PauseItem.Cheats:
                    // The Cheats screen comes back to this panel with the Cheats row selected.
                    Go(Liga98Screen.Cheats);
                    break;
                case Liga98PauseItem.Quit:
                    // Quitting from the pause leaves the match unreported, and matchActive stays
                    // set until Shutdown.
                    RequestQuit();
                    break;
            }
        }

        /// <summary>
        /// The result card. Confirm lands on the demo notice in the shareware
        /// build, otherwise on the main menu at Exhibition.
        /// </summary>
        private void StepResult()
        {
            // Either key is refused for ConfirmDelayFrames after the card opens.
            if (!Confirmed(Liga98Key.Confirm) && !Confirmed(Liga98Key.Back))
            {
                return;
            }
            Cue(Liga98Sound.MenuSelect);
            if (Shareware)
            {
                Go(Liga98Screen.Shareware);
            }
            else
            {
                BackToMainMenu(Liga98MenuItem.Exhibition);
            }
        }

        private void StepShareware()
        {
            // Same delay as the result card, so the key that left the result card cannot also skip
            // this notice.
            if (Confirmed(Liga98Key.Confirm) || Confirmed(Liga98Key.Back))
            {
                Cue(Liga98Sound.MenuSelect);
                BackToMainMenu(Liga98MenuItem.Exhibition);
            }
        }
    }
}
