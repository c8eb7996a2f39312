/*
 * Runs an arcade racing mini-game as a screen state machine driven by a key source and wall-clock
 * deltas. Tick gathers key presses and turns elapsed seconds into fixed 60Hz frames through an
 * accumulator. Each StepFrame hands control to the Step method for the current screen, which may
 * call Go to change screens, StartRace to begin an RpmRace, or ReportRace when that race ends.
 * After every frame a layout signature is compared with the previous one, and a difference marks
 * the label list dirty, so that Labels, Bars and Rows rebuild it lazily through BuildLayout. The
 * scene reads Hud, the sounds queued on Feedback and the RaceStarted, RaceFinished and
 * QuitToDesktop events, while ApplyCheats copies the cheat session's switches onto the race cars.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace InternetCafeIdle
{
    /// <summary>
    /// The game-specific half of the arcade racing mini-game: the menus and their wording, the car
    /// choice, start lights and frame timing, the race hud, and the results and prize screens.
    /// Road and car handling live in <see cref="RpmRace"/>, and the prize rule lives in <see cref="RpmPrizeRule"/>.
    ///
    /// This is plain C#, with no Unity reference. The scene feeds it keys and asks it what
    /// to draw.
    /// </summary>
    public sealed class RpmGameController
    {
        // The cheat codes, and the hidden option that offers them on the pause card.
        public const int PauseCheatsItem = 1;
        /// <summary>
        /// The on or off message stays up for this many frames, which is two seconds at 60Hz.
        /// </summary>
        public const int CheatMessageFrames = 120;
        public const int CheatMessageY = 40;
        /// <summary>
        /// Multiplier on each rival's top speed while switch B is on; the driven car keeps a factor
        /// of 1.
        /// </summary>
        public const float RivalTopSpeedFactor = 0.8f;
        /// <summary>
        /// Read only once, when Cheats first builds the session, so assigning it after that first
        /// use has no effect on the existing session.
        /// </summary>
        public Func<bool> CheatsUnlockedOverride;
        LicenceCheatSession cheats;
        bool cheatsListed;             // the pause card offers the hidden option, fixed when it opens
        /// <summary>
        /// Null until the first switch is toggled, which keeps CheatMessageShown false from the
        /// start.
        /// </summary>
        string cheatMessageKey;
        string cheatMessageName;

        // Screen layout, in virtual pixels.
        const int HelpY = 224;
        const int TitlePromptY = 215;
        const int TitleNoteY = 229;
        /// <summary>
        /// Left-anchored labels use this as their x, and right-anchored labels use it negated; the
        /// results columns below are negative for the same right-anchored use.
        /// </summary>
        public const int HudMargin = 8;
        public const int HudPosWordY = 6;
        public const int HudPosDigitsY = 16;
        public const int HudLapWordY = 6;
        public const int HudLapDigitsY = 16;
        public const int HudTimeWordY = 44;
        public const int HudTimeDigitsY = 54;
        public const int HudBestWordY = 66;
        public const int HudBestDigitsY = 76;
        public const int HudRaceWordY = 88;
        public const int HudRaceDigitsY = 98;
        public const int HudTachoRadius = 32;
        public const int HudTachoCentreY = 200;
        public const int HudTachoFromRight = 40;
        public const int HudSpeedoRadius = 26;
        public const int HudSpeedoCentreY = 206;
        public const int HudSpeedoFromRight = 112;
        public const int HudDialWordY = 231;
        public const int SignY = 96;
        public const int PreviewTop = 36;
        public const int PreviewHeight = 96;
        public const int PreviewMaxWidth = 200;
        public const int StatRowsTop = 172;
        public const int StatRowPitch = 16;
        public const int StatRowWidth = 196;
        public const int StatLabelWidth = 84;
        public const int StatBarHeight = 8;
        public const int PrizeLineY = 36;
        public const int LockedMarkerY = 52;
        public const int SidePlateInset = 8;
        public const int SidePlateTop = 52;
        public const int SidePlateWidth = 66;
        public const int SidePlateHeight = 54;
        public const int OpponentsPlateMaxWidth = 92;
        public const int OpponentsPlateHeight = 80;
        public const int OpponentsItemPitch = 12;
        public const int OpponentsDescTop = 58;
        public const int HudNitroWordY = 44;
        public const int HudNitroBarY = 54;
        public const int HudNitroBarWidth = 52;
        public const int HudNitroBarHeight = 6;
        public const int HudSlipstreamWordY = 64;
        public const int GridGoalY = 4;
        public const int GridTipY = 15;
        public const int ResultsRowsTop = 54;
        public const int ResultsRowPitch = 24;
        public const int ResultsRowHeight = 20;
        public const int ResultsColPlaceX = 16;
        public const int ResultsColCarX = 42;
        /// <summary>
        /// Negative because these columns are placed with RpmAnchor.Right, as offsets taken from
        /// the right side, while the place and car columns are positive left offsets.
        /// </summary>
        public const int ResultsColTimeRight = -128;
        public const int ResultsColBestRight = -16;

        // Timing: frames run at 60Hz, counted in units of a microsecond per sixtieth.
        public const long UnitsPerFrame = 1000000L;
        /// <summary>
        /// Exactly 60 times UnitsPerFrame, so one second of delta adds 60 frames to the
        /// accumulator; a delta of 1/60 s adds 1,000,000 units, which is one frame.
        /// </summary>
        public const double UnitsPerSecond = 6e+07;
        /// <summary>
        /// A hitch longer than this is cut to 0.1 s, which is 6,000,000 units and exactly the
        /// MaxStepsPerTick frames one Tick may run.
        /// </summary>
        public const double MaxDeltaSeconds = 0.1;
        public const int MaxStepsPerTick = 6;
        /// <summary>
        /// The boot card moves on by itself after two seconds, or earlier on back or confirm.
        /// </summary>
        public const int BootFrames = 120;
        public const int GoFrames = 60;
        public const int FinishFrames = 240;
        /// <summary>
        /// The earliest frame after the report at which back or confirm may leave the race for the
        /// results; FinishFrames leaves without any key.
        /// </summary>
        public const int FinishSkipFrames = 45;
        /// <summary>
        /// Results, prize and shareware screens ignore confirm and back for 24 frames, 0.4 s, after
        /// they open.
        /// </summary>
        public const int ConfirmDelayFrames = 24;
        /// <summary>
        /// Limit on race.PhaseTicks for the rivals to keep driving once the race phase is over.
        /// </summary>
        public const int BackgroundTicks = 9000;
        /// <summary>
        /// 120 degrees in radians; the player's heading Psi must be further off than this for the
        /// wrong way count to run.
        /// </summary>
        public const float WrongWayAngle = 2.0943952f;
        public const float WrongWayMinSpeed = 2f;
        public const int WrongWayFrames = 60;
        /// <summary>
        /// Stat bars run from MinStatSegments to this many lamps, so every car shows at least 3 and
        /// at most 10.
        /// </summary>
        public const int StatSegmentsMax = 10;
        public const int MinStatSegments = 3;
        /// <summary>
        /// The select preview turns 6 degrees every 4 frames, which is 90 degrees a second.
        /// </summary>
        public const int PreviewFramesPerStep = 4;
        public const float PreviewStepDeg = 6f;
        public const float PreviewStartYawDeg = 160f;

        readonly RpmTrack track;
        readonly RpmCarTable table;
        readonly RpmRace race;
        readonly IRpmKeySource keys;
        /// <summary>
        /// Lamp counts indexed [car, stat] and built once in the constructor from the whole car
        /// table.
        /// </summary>
        readonly int[,] statSegments;
        /// <summary>
        /// Units left over below one frame, carried from one Tick to the next so that fractional
        /// frames are not lost.
        /// </summary>
        long accumulator;
        /// <summary>
        /// Consecutive race frames on which the wrong-way test held; any frame that fails it resets
        /// the count to 0.
        /// </summary>
        int wrongWayFrames;
        /// <summary>
        /// Frames counted since the race result was reported, driving the move to the results
        /// screen.
        /// </summary>
        int finishFrames;
        /// <summary>
        /// QuitRequested as it was at the end of the previous frame, so the quit cue sounds on one
        /// frame only.
        /// </summary>
        bool prevQuit;
        /// <summary>
        /// Set by StepRace when the race advanced this frame, and passed to Feedback.ObserveRace.
        /// </summary>
        bool steppedThisFrame;
        public readonly bool Shareware;
        /// <summary>
        /// Never below 64, since the constructor clamps it.
        /// </summary>
        public readonly int Width;
        /// <summary>
        /// Never zero, since the constructor replaces a zero seed.
        /// </summary>
        public readonly uint Seed;
        /// <summary>
        /// Slipstream sign thresholds on car.Draft: it appears at 0.2 and stays until the draft
        /// falls below 0.08, so it does not flicker around a single value.
        /// </summary>
        public const float SlipstreamOn = 0.2f;
        public const float SlipstreamOff = 0.08f;
        /// <summary>
        /// Indices into keyNames, shown on the controls screen.
        /// </summary>
        public const int KeyForward = 0;
        public const int KeyBackward = 1;
        public const int KeyLeft = 2;
        public const int KeyRight = 3;

        /// <summary>
        /// The cheat session: its code entry and which switches are on.
        /// </summary>
        public LicenceCheatSession Cheats => cheats
            ?? (cheats = new LicenceCheatSession(LicenceCheatTable.Rpm, CheatsUnlockedOverride));

        /// <summary>
        /// One character of typed text: the session is told about it, and each switch
        /// that changed is applied to the race at once. Typing does not stop the cars.
        /// </summary>
        public LicenceCheat TypeCheat(char c)
        {
            // Keys typed outside a race, before the first race, or after shutdown are never passed
            // to the session.
            if (Closed || Screen != RpmScreen.Race || RacesStarted == 0) return LicenceCheat.None;
            var switched = Cheats.Type(c);
            if (switched == LicenceCheat.None) return switched;
            ApplyCheats();
            // Read after the switch is applied, so IsOn reports the new state and the message says
            // on or off accordingly.
            cheatMessageKey = Cheats.IsOn(switched) ? "licences.cheats.on" : "licences.cheats.off";
            cheatMessageName = Cheats.Codes.NameKey(switched);
            // With Frame at 500 the message shows while Frame is below 620.
            cheatMessageUntil = Frame + CheatMessageFrames;
            // Marked dirty at once because TypeCheat can run between ticks, and Labels should show
            // the message before the next frame's signature check.
            labelsDirty = true;
            return switched;
        }

        /// <summary>
        /// Stays false on every screen but the race, and false again once Frame reaches
        /// cheatMessageUntil.
        /// </summary>
        bool CheatMessageShown => Screen == RpmScreen.Race
            && cheatMessageKey != null && Frame < cheatMessageUntil;

        /// <summary>
        /// The session switches into the rules the race reads: the driven car's endless nitro, and
        /// the rivals' slower top speed.
        /// </summary>
        void ApplyCheats()
        {
            // The race is taken to hold four cars; each car is set explicitly on every call, so
            // switching a cheat off also restores its default.
            for (int i = 0; i < 4; i++)
            {
                RpmCar car = race.Cars[i];
                bool driven = i == race.PlayerIndex;
                car.CheatEndlessNitro = driven && Cheats.AOn;
                // Read as (!driven && Cheats.BOn) ? 0.8 : 1, so only the rivals slow down and the
                // driven car always gets 1.
                car.CheatTopSpeedFactor = !driven && Cheats.BOn ? RivalTopSpeedFactor : 1;
            }
        }

        /// <summary>
        /// Folds every piece of cheat state the labels depend on into one int: whether the message
        /// shows, whether it is the on message, the low 16 bits of its expiry frame, cheatsListed,
        /// and on the cheats screen the two switches. An on message ending at frame 620 gives 1 + 2
        /// + 620 × 4 = 2483 before the multiplications.
        /// </summary>
        int CheatLayoutSignature() =>
            (((CheatMessageShown
              ? 1 + (cheatMessageKey == "licences.cheats.on" ? 2 : 0) + (cheatMessageUntil & 0xFFFF) * 4
              : 0) * 31 + (cheatsListed ? 1 : 0)) * 31)
            + (Screen == RpmScreen.Cheats
               ? (Cheats.AOn ? 1 : 0) + (Cheats.BOn ? 2 : 0)
               : 0);

        /// <summary>
        /// Back and confirm both return to the pause card with the pointer on the cheats item,
        /// ready to be chosen again.
        /// </summary>
        void StepCheats()
        {
            if (Pressed(RpmKey.Back) || Pressed(RpmKey.Confirm))
            {
                Cursor = PauseCheatsItem;
                Go(RpmScreen.Paused);
            }
        }

        void BuildCheatMessage()
        {
            if (CheatMessageShown)
                Centre(cheatMessageKey, CheatMessageY, RpmLabelStyle.Small, K(cheatMessageName));
        }

        /// <summary>
        /// A fixed stack of rows: the title at 80, one row per switch at 104 and 120, then the hint
        /// and back lines.
        /// </summary>
        void BuildCheats()
        {
            Centre("licences.cheats.title", 80, RpmLabelStyle.Heading);
            CheatRow(LicenceCheat.A, 104);
            CheatRow(LicenceCheat.B, 120);
            Centre("licences.cheats.hint", 144, RpmLabelStyle.Small);
            Centre("licences.cheats.back", 160, RpmLabelStyle.Small);
        }

        /// <summary>
        /// Each row takes three arguments: the switch's code as literal text, its name as a key,
        /// and an on or off state key.
        /// </summary>
        void CheatRow(LicenceCheat cheat, int y) =>
            Centre("licences.cheats.row", y, RpmLabelStyle.Body,
                T(Cheats.Codes.Code(cheat)), K(Cheats.Codes.NameKey(cheat)),
                K(Cheats.IsOn(cheat) ? "licences.cheats.state_on" : "licences.cheats.state_off"));

        // The label list's version, stepped on every rebuild, and the bars
        // the game hands out for each rebuild.
        public int LayoutVersion { get; private set; }

        /// <summary>
        /// Reading it rebuilds the list first if anything marked it dirty, so callers always get
        /// the layout for the current state.
        /// </summary>
        public IReadOnlyList<RpmLabel> Labels
        {
            get { EnsureLayout(); return labels; }
        }

        public IReadOnlyList<RpmStatBar> Bars
        {
            get { EnsureLayout(); return bars; }
        }

        /// <summary>
        /// Results rows as a view would have to fill them; built only while the results screen is on.
        /// </summary>
        public IReadOnlyList<RpmResultRow> Rows
        {
            // Empty on every screen except results, because only BuildResults fills it.
            get { EnsureLayout(); return rows; }
        }

        // The preview width: the viewport less a margin, capped at the preview's full width.
        public int PreviewWidth => Math.Min(Width - 32, PreviewMaxWidth);

        /// <summary>
        /// With Width 320 the preview is min(288, 200) = 200 wide and starts at x = 60.
        /// </summary>
        public int PreviewX => (Width - PreviewWidth) / 2;

        // GO shows for a second after the lights, the grid lines through the countdown and that
        // second; neither once the result is reported.
        bool GoVisible => race.Phase != RpmPhase.Countdown && race.RaceTicks <= GoFrames && !Reported;

        bool GridLinesVisible => (race.Phase == RpmPhase.Countdown || race.RaceTicks <= GoFrames) && !Reported;

        /// <summary>
        /// The slipstream label is always built; this filter decides at read time whether to draw
        /// it, which is why SlipstreamShown never forces a rebuild.
        /// </summary>
        public bool IsLabelShown(in RpmLabel label) =>
            label.Key != "rpm.hud.slipstream" || SlipstreamShown;

        /// <summary>Who is done with the race, one bit per car.</summary>
        int FinishedMask()
        {
            // Bit i is set when car i has finished; cars 0 and 2 done gives 5.
            int mask = 0;
            for (int i = 0; i < 4; i++)
                if (race.Cars[i].Finished) mask |= 1 << i;
            return mask;
        }

        int LayoutSignature()
        {
            // Combines the screen, the pointers, the CPU level and the cheat state into one int
            // with a multiply by 31. Only state that changes the label list belongs here, because
            // StepFrame rebuilds when this value changes.
            int signature = (int)Screen;
            signature = signature * 31 + Cursor;
            signature = signature * 31 + CheatLayoutSignature();
            signature = signature * 31 + CarCursor;
            signature = signature * 31 + (int)CpuLevel;
            if (Screen == RpmScreen.Race)
            {
                // Separate bits for GO, wrong way, finish (4) or time up (8), and the grid lines,
                // so each of these cues turns on or off with a rebuild.
                signature = signature * 31
                    + (GoVisible ? 1 : 0)
                    + (WrongWay ? 2 : 0)
                    + (Reported ? (LastResult != null && LastResult.Finished ? 4 : 8) : 0)
                    + (GridLinesVisible ? 32 : 0);
            }
            else if (Screen == RpmScreen.Results || Screen == RpmScreen.Prize)
            {
                // The finished mask and the running order change as rivals cross the line behind
                // the results, which makes the rows rebuild and re-rank.
                signature = signature * 31 + FinishedMask();
                for (int slot = 0; slot < 4; slot++)
                    signature = signature * 7 + race.Order[slot];
            }
            return signature;
        }

        void EnsureLayout()
        {
            // Clears all three lists before building, so labels, bars and rows always come from
            // the same pass; LayoutVersion then tells views that they changed.
            if (!labelsDirty) return;
            labelsDirty = false;
            labels.Clear();
            bars.Clear();
            rows.Clear();
            BuildLayout();
            LayoutVersion++;
        }

        void Add(string key, RpmAnchor anchor, int x, int y, RpmLabelStyle style,
            params RpmLabelArg[] args)
        {
            labels.Add(new RpmLabel
            {
                Key = key, Args = args, Anchor = anchor,
                X = x, Y = y, Style = style,
            });
        }

        // A label centred on a line. Text is translated by the screen presentation.
        void Centre(string key, int y, RpmLabelStyle style, params RpmLabelArg[] args) =>
            Add(key, RpmAnchor.Centre, 0, y, style, args);

        /// <summary>
        /// A label carrying a slot in place of a key, such as the prize lines, whose text the view
        /// supplies.
        /// </summary>
        void AddSlot(RpmLabelSlot slot, int y, RpmLabelStyle style)
        {
            labels.Add(new RpmLabel { Slot = slot, Args = Array.Empty<RpmLabelArg>(),
                Anchor = RpmAnchor.Centre, Y = y, Style = style });
        }

        /// <summary>
        /// K passes a key to translate, N a number, and T literal text that is shown as it is.
        /// </summary>
        static RpmLabelArg K(string key)
        {
            return RpmLabelArg.FromKey(key);
        }

        static RpmLabelArg N(int value)
        {
            return RpmLabelArg.FromNumber(value);
        }

        static RpmLabelArg T(string text)
        {
            return RpmLabelArg.FromText(text);
        }

        void BuildLayout()
        {
            switch (Screen)
            {
                case RpmScreen.Boot:
                    Centre("rpm.boot.publisher", 140, RpmLabelStyle.Heading);
                    Centre("rpm.boot.presents", 160, RpmLabelStyle.Body);
                    Centre("rpm.boot.notice", 210, RpmLabelStyle.Small);
                    Centre("rpm.title.copyright", 226, RpmLabelStyle.Small);
                    break;

                case RpmScreen.Title:
                    Centre("rpm.title.press_key", TitlePromptY,
                        RpmLabelStyle.Item);
                    // The shareware copy shows its note where the full copy shows the version, at
                    // the same place.
                    if (Shareware)
                        Add("rpm.title.shareware", RpmAnchor.Left, HudMargin,
                            TitleNoteY, RpmLabelStyle.Small);
                    else
                        Add("rpm.title.version", RpmAnchor.Left, HudMargin,
                            TitleNoteY, RpmLabelStyle.Small);
                    Add("rpm.title.help", RpmAnchor.Right, -HudMargin,
                        TitleNoteY, RpmLabelStyle.Hint);
                    break;

                case RpmScreen.MainMenu:
                    BuildMainMenu();
                    break;

                case RpmScreen.Controls:
                    BuildControls();
                    break;

                case RpmScreen.CarSelect:
                    BuildSelect();
                    break;

                case RpmScreen.Race:
                    BuildHud();
                    break;

                case RpmScreen.Paused:
                    Centre("rpm.pause.title", 80, RpmLabelStyle.Heading);
                    // cheatsListed is fixed when the card opens, so the three-item layout here
                    // matches the three-way cursor in StepPaused, with cheats at index 1.
                    if (cheatsListed)
                    {
                        Centre("rpm.pause.resume", 102,
                            Cursor == 0 ? RpmLabelStyle.ItemSelected : RpmLabelStyle.Item);
                        Centre("licences.cheats.menu", 120,
                            Cursor == 1 ? RpmLabelStyle.ItemSelected : RpmLabelStyle.Item);
                        Centre("rpm.pause.quit", 138,
                            Cursor == 2 ? RpmLabelStyle.ItemSelected : RpmLabelStyle.Item);
                    }
                    else
                    {
                        Centre("rpm.pause.resume", 110,
                            Cursor == 0 ? RpmLabelStyle.ItemSelected : RpmLabelStyle.Item);
                        Centre("rpm.pause.quit", 128,
                            Cursor == 1 ? RpmLabelStyle.ItemSelected : RpmLabelStyle.Item);
                    }
                    // The note and help lines are shared by both layouts of the card.
                    Centre("rpm.pause.note", 160, RpmLabelStyle.Small);
                    Centre("rpm.pause.help", HelpY, RpmLabelStyle.Hint);
                    break;

                case RpmScreen.Results:
                    BuildResults();
                    break;

                case RpmScreen.Prize:
                    BuildPrize();
                    break;

                case RpmScreen.Cheats:
                    BuildCheats();
                    break;

                case RpmScreen.Shareware:
                    Centre("rpm.shareware.title", 40, RpmLabelStyle.Heading);
                    Centre("rpm.shareware.pitch", 88, RpmLabelStyle.Body);
                    Centre("rpm.shareware.retail", 112, RpmLabelStyle.Body);
                    Centre("rpm.shareware.press_enter", HelpY,
                        RpmLabelStyle.Hint);
                    break;
            }
        }

        void BuildMainMenu()
        {
            // Items stack from y 96 in 18-pixel steps, at 96, 114 and 132 for the three items.
            for (int i = 0; i < mainItems.Length; i++)
            {
                // Any item other than Race or Controls reads as quit.
                string text = mainItems[i] == RpmMenuItem.Race ? "rpm.menu.race"
                    : mainItems[i] == RpmMenuItem.Controls ? "rpm.menu.controls" : "rpm.menu.quit";
                Centre(text, 96 + i * 18,
                    i == Cursor ? RpmLabelStyle.ItemSelected : RpmLabelStyle.Item);
            }
            if (Shareware)
                Centre("rpm.title.shareware", 200, RpmLabelStyle.Small);
            Centre("rpm.menu.help", HelpY, RpmLabelStyle.Hint);
        }

        void BuildControls()
        {
            Centre("rpm.controls.title", 20, RpmLabelStyle.Heading);
            // Each row pairs a key caption with an action caption; rowArgs below must keep the
            // same row order and count.
            string[,] rowsText = new[,]
            {
                { "rpm.controls.key.accelerate", "rpm.controls.action.accelerate" },
                { "rpm.controls.key.brake", "rpm.controls.action.brake" },
                { "rpm.controls.key.steer", "rpm.controls.action.steer" },
                { "rpm.controls.key.nitro", "rpm.controls.action.nitro" },
                { "rpm.controls.key.confirm", "rpm.controls.action.confirm" },
                { "rpm.controls.key.esc", "rpm.controls.action.pause" },
            };
            // Only the driving rows take key names: steering takes both the left and right names,
            // and the last three rows take none.
            var rowArgs = new[]
            {
                new[] { T(keyNames[KeyForward]) },
                new[] { T(keyNames[KeyBackward]) },
                new[] { T(keyNames[KeyLeft]), T(keyNames[KeyRight]) },
                Array.Empty<RpmLabelArg>(),
                Array.Empty<RpmLabelArg>(),
                Array.Empty<RpmLabelArg>(),
            };
            for (int i = 0; i < rowsText.GetLength(0); i++)
            {
                // Key captions sit at x 16 and action captions at x 170, on rows 18 pixels apart
                // starting at y 48.
                Add(rowsText[i, 0], RpmAnchor.Left, 16, 48 + i * 18, RpmLabelStyle.Body, rowArgs[i]);
                Add(rowsText[i, 1], RpmAnchor.Left, 170, 48 + i * 18, RpmLabelStyle.Body);
            }
            Centre("rpm.controls.slipstream", 164, RpmLabelStyle.Small);
            Centre("rpm.controls.nitro_tip", 175, RpmLabelStyle.Small);
            Centre("rpm.controls.tip", 186, RpmLabelStyle.Small);
            Centre("rpm.controls.help", HelpY, RpmLabelStyle.Hint);
        }

        void BuildSelect()
        {
            // CarCursor is kept within the table by Wrap, so this index is always valid.
            string selected = table.Specs[CarCursor].Id;
            Centre("rpm.select.title", 8, RpmLabelStyle.Heading);
            Centre("rpm.select.track", 24, RpmLabelStyle.Small,
                K(RpmGameText.TrackName(track.Id)), N(Laps));
            // The prize line before the race is a slot the view fills.
            AddSlot(RpmLabelSlot.PreRacePrize, PrizeLineY, RpmLabelStyle.Small);
            // The locked marker only shows in the shareware copy, on any car but the free one.
            if (CarLocked(CarCursor))
                Centre("rpm.select.locked", LockedMarkerY, RpmLabelStyle.ItemSelected);
            Centre(RpmGameText.CarMaker(selected), 136, RpmLabelStyle.Small);
            Centre(RpmGameText.CarName(selected), 148, RpmLabelStyle.Heading);
            // With Width 320 the stat block starts at x 62 and each bar starts 84 pixels further,
            // at 146, and is 112 wide.
            int statX = (Width - StatRowWidth) / 2;
            string[] statKeys = { "rpm.select.top_speed", "rpm.select.accel", "rpm.select.grip" };
            for (int stat = 0; stat < 3; stat++)
            {
                int rowTop = StatRowsTop + stat * StatRowPitch;
                Add(statKeys[stat], RpmAnchor.Left, statX, rowTop, RpmLabelStyle.Small);
                // Bars carry their lamp count and maximum, and the view draws them; Y sits one
                // pixel below the row's label.
                bars.Add(new RpmStatBar
                {
                    Stat = stat,
                    X = statX + StatLabelWidth,
                    Y = rowTop + 1,
                    Width = 112,
                    Height = StatBarHeight,
                    Segments = statSegments[CarCursor, stat],
                    MaxSegments = StatSegmentsMax,
                });
            }
            int plateX = SidePlateX(left: true) + 6;
            // "OPPONENTS" heads the plate, with one line for each CPU level.
            Add("rpm.select.opponents", RpmAnchor.Left, plateX,
                56, RpmLabelStyle.Small);
            string[] cpuKeys =
            {
                "rpm.select.cpu.novice", "rpm.select.cpu.pro", "rpm.select.cpu.hard",
            };
            // The selected style follows (int)CpuLevel, which StepSelect keeps in 0 to 2, matching
            // the three keys.
            for (int level = 0; level < cpuKeys.Length; level++)
                Add(cpuKeys[level], RpmAnchor.Left, plateX,
                    69 + level * OpponentsItemPitch,
                    (int)CpuLevel == level ? RpmLabelStyle.ItemSelected : RpmLabelStyle.Item);
            // Any level other than Hard or Normal gets the easy description.
            string cpuDescKey = CpuLevel == RpmCpuLevel.Hard ? "rpm.select.cpu.hard_desc"
                : CpuLevel == RpmCpuLevel.Normal ? "rpm.select.cpu.normal_desc"
                : "rpm.select.cpu.easy_desc";
            Add(cpuDescKey, RpmAnchor.Left, plateX, 110, RpmLabelStyle.Small);
            var spec = table.Specs[CarCursor];
            int specX = SidePlateX(left: false) + 6;
            Add("rpm.select.specs", RpmAnchor.Left, specX,
                56, RpmLabelStyle.Small);
            // TopSpeed times 3.6, the same scale the hud uses for km/h; a TopSpeed of 50 shows
            // 180.
            Add("rpm.select.spec.speed", RpmAnchor.Left, specX, 68,
                RpmLabelStyle.Body, N((int)Math.Round(spec.TopSpeed * 3.6f)));
            Add("rpm.select.spec.weight", RpmAnchor.Left, specX, 79,
                RpmLabelStyle.Body, N((int)Math.Round(spec.Mass)));
            Add("rpm.select.spec.gears", RpmAnchor.Left, specX, 90,
                RpmLabelStyle.Body, N(spec.Gears));
            Centre("rpm.select.help", HelpY, RpmLabelStyle.Hint);
        }

        /// <summary>
        /// The width of the OPPONENTS and the specification plates: up to 92 pixels wherever the
        /// viewport allows it, and narrower, down to 66, when it does not.
        /// </summary>
        public int OpponentsPlateWidth => Math.Max(SidePlateWidth,
            Math.Min(OpponentsPlateMaxWidth,
                Width / 2 - OpponentsPlateHeight - 2 - HudMargin));

        /// <summary>The left edge of a side plate: left margin on the left, right margin on the right.</summary>
        public int SidePlateX(bool left) => left
            ? SidePlateInset : Width - SidePlateInset - SidePlateWidth;

        /// <summary>
        /// The race hud's words: place, lap and times, the two dial captions, nitro and slipstream,
        /// the grid lines before the start, and the GO, wrong way and finish calls.
        /// </summary>
        void BuildHud()
        {
            // The words are fixed in place; the view draws their figures at the matching digit
            // rows from Hud.
            Add("rpm.hud.pos", RpmAnchor.Left, HudMargin, HudPosWordY,
                RpmLabelStyle.Hud);
            Add("rpm.hud.lap", RpmAnchor.Right, -HudMargin, HudLapWordY,
                RpmLabelStyle.Hud);
            Add("rpm.hud.time", RpmAnchor.Right, -HudMargin, HudTimeWordY,
                RpmLabelStyle.Hud);
            Add("rpm.hud.best", RpmAnchor.Right, -HudMargin, HudBestWordY,
                RpmLabelStyle.Hud);
            Add("rpm.hud.race", RpmAnchor.Right, -HudMargin, HudRaceWordY,
                RpmLabelStyle.Hud);
            // Each dial's caption is centred under its dial, which sits a fixed distance
            // from the right edge.
            Add("rpm.hud.rpm", RpmAnchor.Centre,
                Width - HudTachoFromRight - Width / 2,
                HudDialWordY, RpmLabelStyle.Hud);
            // A centred label's x is an offset from the middle of the screen. With Width 320 the
            // rpm caption sits at 320 − 40 − 160 = 120 and the km/h caption at 320 − 112 − 160 =
            // 48.
            Add("rpm.hud.kmh", RpmAnchor.Centre,
                Width - HudSpeedoFromRight - Width / 2,
                HudDialWordY, RpmLabelStyle.Hud);
            Add("rpm.hud.nitro", RpmAnchor.Left, HudMargin,
                HudNitroWordY, RpmLabelStyle.Hud);
            // Always added; IsLabelShown decides each read whether the sign is drawn.
            Add("rpm.hud.slipstream", RpmAnchor.Left, HudMargin,
                HudSlipstreamWordY, RpmLabelStyle.Hud);
            if (GridLinesVisible)
            {
                Centre("rpm.hud.goal", GridGoalY, RpmLabelStyle.Small, N(Laps));
                Centre("rpm.hud.grid_tip", GridTipY, RpmLabelStyle.Small);
            }
            if (GoVisible)
                Centre("rpm.hud.go", SignY, RpmLabelStyle.Big);
            if (WrongWay)
                Centre("rpm.hud.wrong_way", 120, RpmLabelStyle.Big);
            // The finish call when the player's result says finished, otherwise time up, both at
            // the sign line.
            if (Reported)
                Centre(LastResult != null && LastResult.Finished ? "rpm.hud.finish" : "rpm.hud.time_up",
                    SignY, RpmLabelStyle.Big);
            // Adds the cheat on or off line when one is showing.
            BuildCheatMessage();
        }

        void BuildResults()
        {
            Centre("rpm.results.title", 12, RpmLabelStyle.Heading);
            Centre("rpm.select.track", 28, RpmLabelStyle.Small,
                K(RpmGameText.TrackName(track.Id)), N(Laps));
            Add("rpm.results.col_pos", RpmAnchor.Left, ResultsColPlaceX,
                42, RpmLabelStyle.Small);
            Add("rpm.results.col_car", RpmAnchor.Left, ResultsColCarX,
                42, RpmLabelStyle.Small);
            Add("rpm.results.col_time", RpmAnchor.Right, ResultsColTimeRight,
                42, RpmLabelStyle.Small);
            Add("rpm.results.col_best", RpmAnchor.Right, ResultsColBestRight,
                42, RpmLabelStyle.Small);
            // A car still running when the time cap ended the race reads as not finished.
            bool timeUp = race.OverReason == RpmRaceOverReason.TimeCap;
            // Slot is the place: race.Order[slot] gives which car sits in that place.
            for (int slot = 0; slot < 4; slot++)
            {
                int carIndex = race.Order[slot];
                RpmCar racer = race.Cars[carIndex];
                // Rows start at y 54 in 24-pixel steps: 54, 78, 102, 126.
                int rowTop = ResultsRowsTop + slot * ResultsRowPitch;
                bool player = racer.IsPlayer;
                // A car that has not finished counts as out only when the time cap ended the race;
                // otherwise it is still driving behind the results and reads as racing.
                bool dnf = !racer.Finished && timeUp;
                // The data the row brings to a view: the place, the car by index, the time
                // figures as numbers, and the highlight and finished flags.
                rows.Add(new RpmResultRow
                {
                    Place = slot + 1, Car = carIndex,
                    SpecIndex = racer.SpecIndex, Livery = racer.Livery, IsPlayer = player,
                    Finished = racer.Finished, Dnf = dnf,
                    TotalTicks = racer.Finished ? racer.FinishTick : 0,
                    BestTicks = racer.BestLapTicks,
                    X = 8, Y = rowTop - 4,
                    Width = Width - 16,
                    Height = ResultsRowHeight,
                });
                RpmLabelStyle rowStyle = player ? RpmLabelStyle.ItemSelected : RpmLabelStyle.Body;
                string spec = racer.Spec.Id;
                // Rows of the driven car use the selected style so it stands out.
                Add("rpm.results.place", RpmAnchor.Left, ResultsColPlaceX, rowTop, rowStyle, N(slot + 1));
                // the driven car reads by its own maker and model
                if (player)
                    Add("rpm.results.car_you", RpmAnchor.Left, ResultsColCarX, rowTop, rowStyle,
                        K(RpmGameText.CarMaker(spec)), K(RpmGameText.CarName(spec)));
                else
                    Add("rpm.results.car_rival", RpmAnchor.Left, ResultsColCarX, rowTop, rowStyle,
                        K(RpmGameText.RivalName(RivalNumber(carIndex))), K(RpmGameText.CarName(spec)));
                // The total time is shown only for finished cars; the others show the out or
                // racing wording in the same column.
                if (racer.Finished)
                    Add("rpm.results.time", RpmAnchor.Right, ResultsColTimeRight, rowTop, rowStyle,
                        T(FormatTicks(racer.FinishTick)));
                else
                    Add(dnf ? "rpm.results.dnf" : "rpm.results.racing", RpmAnchor.Right, ResultsColTimeRight,
                        rowTop, rowStyle);
                // A best lap of 0 ticks means no lap was completed, and it shows the no-time
                // wording.
                if (racer.BestLapTicks > 0)
                    Add("rpm.results.time", RpmAnchor.Right, ResultsColBestRight, rowTop, rowStyle,
                        T(FormatTicks(racer.BestLapTicks)));
                else
                    Add("rpm.results.no_time", RpmAnchor.Right, ResultsColBestRight, rowTop, rowStyle);
            }
            Centre("rpm.results.press_enter", HelpY, RpmLabelStyle.Hint);
        }

        /// <summary>
        /// Counts the rival cars placed before this index, starting at 1. With the player as car 1,
        /// cars 0, 2 and 3 become rivals 1, 2 and 3.
        /// </summary>
        int RivalNumber(int carIndex)
        {
            int number = 1;
            for (int i = 0; i < carIndex; i++)
                if (!race.Cars[i].IsPlayer) number++;
            return number;
        }

        void BuildPrize()
        {
            // With no reported result, only the title and the prompt are shown.
            RpmRaceResult result = LastResult;
            Centre("rpm.prize.title", 40, RpmLabelStyle.Heading);
            if (result == null)
            {
                Centre("rpm.prize.press_enter", HelpY, RpmLabelStyle.Hint);
                return;
            }
            if (result.Finished)
            {
                Centre("rpm.prize.place", 80, RpmLabelStyle.Big,
                    K(RpmGameText.PlaceName(result.Place)));
                Centre("rpm.prize.time", 110, RpmLabelStyle.Body,
                    T(FormatTicks(result.RaceTicks)));
                // The prize amount is a slot the view fills.
                AddSlot(RpmLabelSlot.FinalPrize, 140, RpmLabelStyle.Body);
                // The session decides whether to note that cheats halved the prize.
                if (Cheats.ShowsPrizeHalved)
                    Centre("licences.cheats.prize_halved", 160, RpmLabelStyle.Small);
            }
            else
            {
                Centre("rpm.prize.dnf_title", 80, RpmLabelStyle.Big);
                Centre("rpm.prize.dnf", 110, RpmLabelStyle.Body);
            }
            Centre("rpm.prize.press_enter", HelpY, RpmLabelStyle.Hint);
        }

        /// <summary>Frames stepped so far, one per 60Hz unit.</summary>
        public int Frame { get; private set; }

        public RpmScreen Screen { get; private set; }

        /// <summary>Units spent on the current screen; screens with time in them end on it.</summary>
        public int ScreenFrames { get; private set; }

        /// <summary>The menu pointer: the main menu item, or on the pause card an option.</summary>
        public int Cursor { get; private set; }

        /// <summary>The car the player picks to race.</summary>
        public int CarCursor { get; private set; }

        /// <summary>The CPU level chosen on the select screen.</summary>
        public RpmCpuLevel CpuLevel { get; private set; }

        /// <summary>Drafting from the end of the car in front; the hud shows the sign.</summary>
        public bool SlipstreamShown { get; private set; }

        /// <summary>The index of the car the player drives.</summary>
        public int PlayerCar { get; private set; }

        /// <summary>Races started; each gets its own seed taken from the controller's one.</summary>
        public int RacesStarted { get; private set; }

        /// <summary>Whether the current race's result has been reported.</summary>
        public bool Reported { get; private set; }

        /// <summary>The last reported result; null until one has been reported.</summary>
        public RpmRaceResult LastResult { get; private set; }

        /// <summary>Whether quitting has been requested; the scene closes the app once.</summary>
        public bool QuitRequested { get; private set; }

        /// <summary>True once shutdown has run and the game ignores further input and ticks.</summary>
        public bool Closed { get; private set; }

        /// <summary>The wrong way cue: the player heads the wrong way around the loop.</summary>
        public bool WrongWay { get; private set; }

        /// <summary>
        /// Raised once for every race that ends, with its result.
        /// </summary>
        public event Action<RpmRaceResult> RaceFinished;

        /// <summary>A race has started.</summary>
        public event Action RaceStarted;

        /// <summary>The player has taken the exit; the scene closes the app once.</summary>
        public event Action QuitToDesktop;

        /// <summary>
        /// Starts at int.MinValue so that no frame is below it and no message shows.
        /// </summary>
        int cheatMessageUntil = int.MinValue;
        readonly List<RpmLabel> labels = new List<RpmLabel>();
        readonly List<RpmStatBar> bars = new List<RpmStatBar>();
        readonly List<RpmResultRow> rows = new List<RpmResultRow>();
        /// <summary>
        /// Starts dirty so the first read of Labels builds the boot screen.
        /// </summary>
        bool labelsDirty = true;
        /// <summary>
        /// One entry per RpmKey value. held is refreshed every tick, pending gathers presses across
        /// ticks until a frame takes them, and pressed holds only the current frame's presses.
        /// </summary>
        readonly bool[] held = new bool[9];
        readonly bool[] pending = new bool[9];
        readonly bool[] pressed = new bool[9];

        readonly RpmMenuItem[] mainItems = { RpmMenuItem.Race, RpmMenuItem.Controls, RpmMenuItem.Quit };

        /// <summary>
        /// Starts at int.MinValue so the first frame's signature differs and takes its place.
        /// </summary>
        int signature = int.MinValue;
        public readonly RpmFeedback Feedback = new RpmFeedback();
        readonly string[] keyNames = { "W", "S", "A", "D" };  // the driving keys' names on the controls screen

        public RpmGameController(RpmTrack track, RpmCarTable table, RpmCpuDriver driver,
            IRpmKeySource keys, int width, uint seed, bool shareware = true)
        {
            this.track = track ?? throw new ArgumentNullException(nameof(track));
            this.table = table ?? throw new ArgumentNullException(nameof(table));
            this.keys = keys ?? throw new ArgumentNullException(nameof(keys));
            // At least one car is needed because the select screen and the stat table index into
            // the table.
            if (table.Count == 0) throw new ArgumentException("RPM needs at least one car", nameof(table));
            // The race object lives as long as the controller; each StartRace reuses it with a new
            // seed.
            race = new RpmRace(track, table, driver, null);
            Shareware = shareware;
            Width = Math.Max(64, width);
            // A zero seed is replaced by a fixed nonzero value, so every controller has a usable
            // seed.
            Seed = seed == 0u ? 625341585u : seed;
            // The lamps depend only on the table, so they are worked out once here.
            statSegments = BuildStatSegments(table);
        }

        public RpmTrack Track => track;

        public RpmCarTable CarTable => table;

        public RpmRace Race => race;

        public int Laps => race.Options.LapCount;

        public IReadOnlyList<RpmMenuItem> MainMenuItems => mainItems;

        /// <summary>
        /// Units still waiting below one frame, always less than UnitsPerFrame after a Tick.
        /// </summary>
        public long PendingUnits => accumulator;

        /// <summary>A confirm screen ignores keys for its first frames, so a held key does not skip it.</summary>
        public bool ConfirmBlocked => IsConfirmScreen(Screen) && ScreenFrames < ConfirmDelayFrames;

        /// <summary>
        /// Pause counts as a race screen, since the race is still shown behind the card.
        /// </summary>
        public bool RaceOnScreen => Screen == RpmScreen.Race || Screen == RpmScreen.Paused;

        /// <summary>The turntable angle of the car preview on the select screen.</summary>
        public float PreviewYawDeg
        {
            get
            {
                // ScreenFrames 40 gives 10 steps and 220 degrees; 150 frames gives 37 steps and
                // 382, which wraps to 22.
                int steps = ScreenFrames / PreviewFramesPerStep;
                return (PreviewStartYawDeg + steps * PreviewStepDeg) % 360f;
            }
        }

        /// <summary>The driven car's instruments and cues; empty before the first race.</summary>
        public RpmHudState Hud
        {
            get
            {
                var hud = default(RpmHudState);
                // Before any race the struct stays at its defaults.
                if (RacesStarted == 0) return hud;
                RpmCar car = race.Player;
                int laps = Laps;
                // The absolute value keeps the speed positive when reversing.
                hud.SpeedKmh = (int)Math.Round(Math.Abs(car.U) * 3.6f);
                hud.Rpm = car.Rpm;
                hud.RedlineRpm = car.Spec.RedlineRpm;
                hud.IdleRpm = car.Spec.IdleRpm;
                hud.RpmX1000 = car.Rpm / 1000f;
                hud.Gear = car.Gear;
                hud.Position = car.Position;
                hud.Cars = 4;
                // The lap never reads past the count: with 3 laps and 3 completed, it shows min(4,
                // 3) = 3.
                hud.Lap = Math.Min(car.LapsCompleted + 1, laps);
                hud.Laps = laps;
                // After the player finishes, the time shows the last lap frozen; before that it
                // shows the running time since that lap began.
                hud.CurrentLapMs = TicksToMs(car.Finished ? car.LastLapTicks : race.RaceTicks - car.LapStartTick);
                hud.BestLapMs = TicksToMs(car.BestLapTicks);
                hud.RaceMs = TicksToMs(car.Finished ? car.FinishTick : race.RaceTicks);
                hud.CountdownValue = race.Phase == RpmPhase.Countdown ? race.CountdownValue : 0;
                hud.NitroTank = car.Nitro;
                hud.Draft = car.Draft;
                RpmHudFlags flags = RpmHudFlags.None;
                if (car.NitroOn) flags |= RpmHudFlags.Nitro;
                if (SlipstreamShown) flags |= RpmHudFlags.Slipstream;
                // The countdown and GO flags never come together; GO holds for the first GoFrames
                // race ticks after the countdown.
                if (race.Phase == RpmPhase.Countdown) flags |= RpmHudFlags.Countdown;
                else if (race.RaceTicks <= GoFrames) flags |= RpmHudFlags.Go;
                if (WrongWay) flags |= RpmHudFlags.WrongWay;
                if (car.Finished) flags |= RpmHudFlags.Finished;
                if (race.Phase == RpmPhase.Over && race.OverReason == RpmRaceOverReason.TimeCap)
                    flags |= RpmHudFlags.TimeUp;
                if (car.OffRoad) flags |= RpmHudFlags.OffRoad;
                if (car.Braking) flags |= RpmHudFlags.Braking;
                if (car.Gear < 0) flags |= RpmHudFlags.Reverse;
                // Set on the last lap until the car crosses the line.
                if (hud.Lap == laps && !car.Finished) flags |= RpmHudFlags.FinalLap;
                hud.Flags = flags;
                return hud;
            }
        }

        public static int TicksToMs(int ticks)
        {
            // Ticks are sixtieths of a second; 90 ticks gives 1500 ms, and the long product avoids
            // overflow on long races.
            return (int)(ticks * 1000L / 60L);
        }

        /// <summary>Race ticks as minutes, seconds and hundredths: "1:05.50".</summary>
        public static string FormatTicks(int ticks)
        {
            // Negative input reads as zero. For 3930 ticks: 3930 / 3600 = 1 minute, 3930 / 60 % 60
            // = 5 seconds, 3930 % 60 = 30 ticks, which is 50 hundredths, giving "1:05.50".
            if (ticks < 0) ticks = 0;
            int minutes = ticks / 3600;
            int seconds = ticks / 60 % 60;
            int hundredths = ticks % 60 * 100 / 60;
            return minutes.ToString(CultureInfo.InvariantCulture) + ":"
                + seconds.ToString("00", CultureInfo.InvariantCulture) + "."
                + hundredths.ToString("00", CultureInfo.InvariantCulture);
        }

        public int StatSegments(int carIndex, int stat)
        {
            return statSegments[carIndex, stat];
        }

        // Each stat is scaled across the table: the weakest car gets the minimum of lamps,
        // the strongest all of them.
        static int[,] BuildStatSegments(RpmCarTable table)
        {
            // Scales each stat between the table's lowest and highest value. Top speeds of 40, 50
            // and 60 give t of 0, 0.5 and 1, and so 3, 3 + round(3.5) = 7, and 10 lamps. If every
            // car has the same value, t is 1 and all cars show 10.
            int count = table.Count;
            int[,] segments = new int[count, 3];
            for (int stat = 0; stat < 3; stat++)
            {
                float min = float.MaxValue;
                float max = float.MinValue;
                for (int car = 0; car < count; car++)
                {
                    float value = StatValue(table.Specs[car], stat);
                    min = Math.Min(min, value);
                    max = Math.Max(max, value);
                }
                for (int car = 0; car < count; car++)
                {
                    float t = max > min ? (StatValue(table.Specs[car], stat) - min) / (max - min) : 1f;
                    segments[car, stat] = MinStatSegments
                        + (int)Math.Round(t * (StatSegmentsMax - MinStatSegments), MidpointRounding.AwayFromZero);
                }
            }
            return segments;
        }

        static float StatValue(RpmCarSpec spec, int stat)
        {
            // Stat 0 is top speed, 1 acceleration, and any other index grip.
            switch (stat)
            {
                case 0: return spec.TopSpeed;
                case 1: return spec.Accel;
                default: return spec.Grip;
            }
        }

        /// <summary>Opens the pause card from outside, or goes on to the results once the race is reported.</summary>
        public void Pause()
        {
            // Does nothing off the race screen, after quit, or once closed.
            if (Closed || QuitRequested || Screen != RpmScreen.Race) return;
            // Once the result is reported there is nothing to pause, so the call moves straight to
            // the results.
            if (Reported)
            {
                Go(RpmScreen.Results);
                return;
            }
            Cursor = 0;
            Go(RpmScreen.Paused);
        }

        static bool IsConfirmScreen(RpmScreen screen) =>
            screen == RpmScreen.Results || screen == RpmScreen.Prize || screen == RpmScreen.Shareware;

        /// <summary>
        /// A press counts as confirmed only once the screen's opening delay is over.
        /// </summary>
        bool Confirmed(RpmKey key) { return Pressed(key) && !ConfirmBlocked; }

        /// <summary>
        /// Reads the keys and steps as many 60Hz frames as the elapsed time holds, at most
        /// <see cref="MaxStepsPerTick"/>. Returns the frames stepped.
        /// </summary>
        public int Tick(double deltaSeconds)
        {
            // After shutdown no keys are read and no frames run.
            if (Closed) return 0;
            // Sounds are cleared each tick, so Feedback holds only the cues of the frames run in
            // this tick.
            Feedback.ClearSounds();
            // Presses are OR-ed into pending, so a tap seen in a tick that runs no frame still
            // reaches the next frame that runs.
            for (int i = 0; i < held.Length; i++)
            {
                held[i] = keys.IsHeld((RpmKey)i);
                if (keys.WasPressed((RpmKey)i)) pending[i] = true;
            }
            // A zero or negative delta adds nothing; longer deltas are capped at 0.1 s.
            double delta = deltaSeconds > 0d ? Math.Min(deltaSeconds, MaxDeltaSeconds) : 0d;
            // A delta of 0.05 s adds 3,000,000 units, which is three frames.
            accumulator += (long)Math.Round(delta * UnitsPerSecond);
            int steps = 0;
            // Shutdown can close the game inside a frame, and the loop stops there.
            for (; accumulator >= UnitsPerFrame && steps < MaxStepsPerTick && !Closed; steps++)
            {
                accumulator -= UnitsPerFrame;
                StepFrame();
            }
            // Any backlog beyond one frame is dropped, keeping just under one frame, so a slow
            // tick does not make the next ones run faster.
            if (accumulator >= UnitsPerFrame) accumulator = UnitsPerFrame - 1;
            return steps;
        }

        /// <summary>
        /// Closes the game. Returns whether a race was left unfinished on the way.
        /// </summary>
        public bool Shutdown()
        {
            if (Closed) return false;
            // A race counts as abandoned when one has started, is on screen or paused, and has not
            // been reported.
            bool abandoned = RaceOnScreen && RacesStarted > 0 && !Reported;
            Closed = true;
            // The cheat session is ended and the sound loops are stopped before returning.
            Cheats.End();
            Feedback.LoopsOff();
            return abandoned;
        }

        /// <summary>
        /// Drops waiting and current presses; held keys are left alone, since the next tick reads
        /// them again.
        /// </summary>
        public void ClearInput()
        {
            for (int i = 0; i < pending.Length; i++)
            {
                pending[i] = false;
                pressed[i] = false;
            }
        }

        public string KeyName(int index)
        {
            if (index < 0 || index >= keyNames.Length) return null;
            return keyNames[index];
        }

        /// <summary>
        /// Empty names, indices out of range, and unchanged names are ignored; a real change marks
        /// the layout dirty so the controls screen shows it.
        /// </summary>
        public void SetKeyName(int index, string name)
        {
            if (index < 0 || index >= keyNames.Length || string.IsNullOrEmpty(name)
                || string.Equals(keyNames[index], name, StringComparison.Ordinal)) return;
            keyNames[index] = name;
            labelsDirty = true;
        }

        bool Pressed(RpmKey key) { return pressed[(int)key]; }
        bool Held(RpmKey key) { return held[(int)key]; }
        /// <summary>
        /// Held or pressed this frame, so a tap shorter than a frame still drives for one frame.
        /// </summary>
        bool Down(RpmKey key) { return held[(int)key] || pressed[(int)key]; }
        /// <summary>
        /// Menus take up and accelerate alike, and down and brake alike.
        /// </summary>
        bool UpPressed() { return Pressed(RpmKey.Up) || Pressed(RpmKey.Accelerate); }
        bool DownPressed() { return Pressed(RpmKey.Down) || Pressed(RpmKey.Brake); }
        RpmInput ReadInput()
        {
            // Steer is +1 for right and −1 for left, and 0 when both or neither are down.
            return new RpmInput
            {
                Steer = (Down(RpmKey.Right) ? 1f : 0f) - (Down(RpmKey.Left) ? 1f : 0f),
                Throttle = Down(RpmKey.Accelerate) || Down(RpmKey.Up) ? 1f : 0f,
                Brake = Down(RpmKey.Brake) || Down(RpmKey.Down) ? 1f : 0f,
                Nitro = Down(RpmKey.Nitro)
            };
        }

        void StepFrame()
        {
            // Moves the waiting presses into this frame and empties the queue, so each press is
            // seen by one frame only.
            for (int i = 0; i < pressed.Length; i++) { pressed[i] = pending[i]; pending[i] = false; }
            Frame++;
            // After quit is requested, frames still count but no screen, sound loop or layout work
            // runs.
            if (QuitRequested) { ClearPressed(); return; }
            steppedThisFrame = false;
            RpmScreen before = Screen;
            // Snapshot of the pointers, compared afterwards by MenuCues to pick a sound.
            int beforeCursor = Cursor, beforeCar = CarCursor;
            RpmCpuLevel beforeLevel = CpuLevel;
            switch (Screen)
            {
                case RpmScreen.Boot: StepBoot(); break;
                case RpmScreen.Title: StepTitle(); break;
                case RpmScreen.MainMenu: StepMainMenu(); break;
                case RpmScreen.Controls: StepControls(); break;
                case RpmScreen.CarSelect: StepSelect(); break;
                case RpmScreen.Race: StepRace(); break;
                case RpmScreen.Paused: StepPaused(); break;
                case RpmScreen.Results: StepResults(); break;
                case RpmScreen.Prize: StepPrize(); break;
                case RpmScreen.Shareware: StepShareware(); break;
                case RpmScreen.Cheats: StepCheats(); break;
            }
            // ScreenFrames is incremented only on frames that stayed on one screen; Go has already
            // set it to 0 after a change.
            if (Screen == before) ScreenFrames++;
            MenuCues(before, beforeCursor, beforeCar, beforeLevel);
            // Updated after MenuCues, which compares the two values.
            prevQuit = QuitRequested;
            UpdateLoops();
            // Presses are cleared after the cues, because MenuCues reads which key caused the
            // change.
            ClearPressed();
            // Any change in the signature marks the labels for rebuilding on the next read.
            int layout = LayoutSignature();
            if (layout != signature) { signature = layout; labelsDirty = true; }
        }

        void ClearPressed()
        {
            for (int i = 0; i < pressed.Length; i++) pressed[i] = false;
        }

        // The menu sounds: the result fanfare out of a race, back and confirm on a screen
        // change, the quit cue, and a tick when a pointer moved.
        void MenuCues(RpmScreen before, int beforeCursor, int beforeCar, RpmCpuLevel beforeLevel)
        {
            if (Screen != before)
            {
                // Leaving the race for the results plays the result fanfare, ahead of any
                // key-based cue.
                if (before == RpmScreen.Race && Screen == RpmScreen.Results)
                    Feedback.Add(RpmSound.Result, Frame);
                else if (Pressed(RpmKey.Back))
                    Feedback.Add(RpmSound.MenuBack, Frame);
                else if (Pressed(RpmKey.Confirm))
                    Feedback.Add(RpmSound.MenuOk, Frame);
            }
            else if (QuitRequested && !prevQuit)
                Feedback.Add(Pressed(RpmKey.Back) ? RpmSound.MenuBack : RpmSound.MenuOk, Frame);
            else if (Cursor != beforeCursor || CarCursor != beforeCar || CpuLevel != beforeLevel)
                Feedback.Add(RpmSound.MenuMove, Frame);
        }

        void UpdateLoops()
        {
            // Engine loops play in a started race, and keep playing after the report unless the
            // time cap ended it; everywhere else they are switched off.
            if (Screen == RpmScreen.Race && RacesStarted > 0
                && (!Reported || race.OverReason != RpmRaceOverReason.TimeCap))
                Feedback.ObserveRace(race, Frame, Laps, steppedThisFrame);
            else
                Feedback.LoopsOff();
        }

        void Go(RpmScreen screen)
        {
            Screen = screen;
            ScreenFrames = 0;
            labelsDirty = true;
            // Whether the pause card lists the cheats is decided here and stays fixed while the
            // card is open.
            if (screen == RpmScreen.Paused) cheatsListed = Cheats.Unlocked;
        }

        void RequestQuit()
        {
            QuitRequested = true;
            QuitToDesktop?.Invoke();
        }

        /// <summary>
        /// Wraps in both directions: Wrap(−1, 3) gives 2 and Wrap(3, 3) gives 0; a count of zero or
        /// less gives 0.
        /// </summary>
        static int Wrap(int value, int count) => count <= 0 ? 0 : (value % count + count) % count;

        void MoveCursor(int count)
        {
            // Up wins when both are pressed in the same frame.
            if (UpPressed()) Cursor = Wrap(Cursor - 1, count);
            else if (DownPressed()) Cursor = Wrap(Cursor + 1, count);
        }

        void StepBoot()
        {
            if (Pressed(RpmKey.Confirm) || Pressed(RpmKey.Back) || ScreenFrames >= BootFrames)
                Go(RpmScreen.Title);
        }

        void StepTitle()
        {
            // Back on the title screen asks to quit instead of going back.
            if (Pressed(RpmKey.Back))
            {
                RequestQuit();
                return;
            }
            if (Pressed(RpmKey.Confirm))
            {
                Cursor = 0;
                Go(RpmScreen.MainMenu);
            }
        }

        void StepMainMenu()
        {
            if (Pressed(RpmKey.Back))
            {
                Go(RpmScreen.Title);
                return;
            }
            MoveCursor(mainItems.Length);
            if (!Pressed(RpmKey.Confirm)) return;
            switch (mainItems[Cursor])
            {
                case RpmMenuItem.Race:
                    // Starts on the last car raced, clamped into the table.
                    CarCursor = System.Math.Max(0, System.Math.Min(table.Count - 1, PlayerCar));
                    Go(RpmScreen.CarSelect);
                    break;
                case RpmMenuItem.Controls:
                    Go(RpmScreen.Controls);
                    break;
                case RpmMenuItem.Quit:
                    RequestQuit();
                    break;
            }
        }

        void BackToMainMenu(RpmMenuItem select)
        {
            // IndexOf gives −1 for a missing item, which is clamped to the first item.
            Cursor = System.Math.Max(0, System.Array.IndexOf(mainItems, select));
            Go(RpmScreen.MainMenu);
        }

        void StepControls()
        {
            if (Pressed(RpmKey.Back) || Pressed(RpmKey.Confirm))
                BackToMainMenu(RpmMenuItem.Controls);
        }

        void StepSelect()
        {
            if (Pressed(RpmKey.Back)) { BackToMainMenu(RpmMenuItem.Race); return; }
            // Cars wrap around at both ends; the CPU level below stops at Easy and Hard instead.
            if (Pressed(RpmKey.Left)) CarCursor = Wrap(CarCursor - 1, table.Count);
            else if (Pressed(RpmKey.Right)) CarCursor = Wrap(CarCursor + 1, table.Count);
            if (UpPressed()) CpuLevel = (RpmCpuLevel)System.Math.Max(0, (int)CpuLevel - 1);
            else if (DownPressed()) CpuLevel = (RpmCpuLevel)System.Math.Min(2, (int)CpuLevel + 1);
            if (Pressed(RpmKey.Confirm))
            {
                // the shareware copy races only one car: the cursor can stand on a
                // locked one, so the confirmation answers with the back tone and waits
                if (CarLocked(CarCursor))
                {
                    Feedback.Add(RpmSound.MenuBack, Frame);
                    return;
                }
                // Only a car that is not locked becomes the player's car.
                PlayerCar = CarCursor;
                StartRace();
            }
        }

        /// <summary>In the shareware copy every car but the free one is locked.</summary>
        public bool CarLocked(int carIndex) =>
            Shareware && carIndex >= 0 && carIndex < table.Count && table.Specs[carIndex].Id != "strega";

        void StartRace()
        {
            // Each race gets a seed from the controller's seed and the number of races started so
            // far, with uint arithmetic wrapping; the first race adds 0 + 1.
            uint seed = Seed * 2654435761u + (uint)(RacesStarted * 7919) + 1u;
            RacesStarted++;
            // The CPU level must be set before Start reads the options.
            race.Options.CpuLevel = CpuLevel;
            race.Start(PlayerCar, seed);
            // The session opens its match before ApplyCheats, so switches carried over are pushed
            // onto the new race's cars.
            Cheats.BeginMatch();
            ApplyCheats();
            // All per-race cues and counters restart, so nothing from the previous race shows.
            Reported = false;
            LastResult = null;
            WrongWay = false;
            SlipstreamShown = false;
            wrongWayFrames = 0;
            finishFrames = 0;
            Go(RpmScreen.Race);
            // Raised after the screen change, so listeners already see the race screen.
            RaceStarted?.Invoke();
        }

        void StepRace()
        {
            // Back pauses only before the report; after it, back belongs to skipping to the
            // results.
            if (!Reported && Pressed(RpmKey.Back)) { Cursor = 0; Go(RpmScreen.Paused); return; }
            // Before the report the race runs on the player's keys; after it, the race runs on
            // only if the player finished, so a time-capped race stays still.
            if (!Reported || race.OverReason == RpmRaceOverReason.PlayerFinished)
            {
                // After the report the player car gets empty input while the rivals finish.
                race.Step(Reported ? default(RpmInput) : ReadInput());
                steppedThisFrame = true;
                TrackWrongWay();
            }
            // The report and the first skip check never come in the same frame, because the method
            // returns right after reporting.
            if (!Reported && race.Phase == RpmPhase.Over) { ReportRace(); finishFrames = 0; return; }
            if (!Reported) return;
            finishFrames++;
            // back or confirm take the screen early, but a confirm pressed together with
            // nitro is still driving and does not skip
            bool confirmSkips = Pressed(RpmKey.Back) || Pressed(RpmKey.Confirm) && !Pressed(RpmKey.Nitro);
            // Leaves on its own after 240 frames, four seconds, or from 45 frames on with a skip
            // key.
            if (finishFrames >= FinishFrames
                || (finishFrames >= FinishSkipFrames && confirmSkips))
                Go(RpmScreen.Results);
        }

        /// <summary>
        /// The wrong way cue after a second of heading backwards at speed, and the slipstream
        /// sign with separate on and off thresholds.
        /// </summary>
        void TrackWrongWay()
        {
            RpmCar car = race.Player;
            // Only while racing and not finished, facing more than 120 degrees off and moving
            // forward faster than 2.
            bool wrong = race.Phase == RpmPhase.Racing && !car.Finished
                && Math.Abs(car.Psi) > WrongWayAngle && car.U > WrongWayMinSpeed;
            // The count resets on any frame where the test fails, so the cue needs 60 frames in a
            // row, one second.
            wrongWayFrames = wrong ? wrongWayFrames + 1 : 0;
            WrongWay = wrongWayFrames >= WrongWayFrames;
            // The threshold depends on whether the sign already shows; a finished car never shows
            // it.
            SlipstreamShown = !car.Finished && (SlipstreamShown ? car.Draft >= SlipstreamOff : car.Draft >= SlipstreamOn);
        }

        void ReportRace()
        {
            // Set first, so later frames cannot report the same race twice.
            Reported = true;
            RpmCar car = race.Player;
            // A car that did not finish is timed at the race's current tick, the moment the race
            // ended.
            int ticks = car.Finished ? car.FinishTick : race.RaceTicks;
            var result = new RpmRaceResult
            {
                RaceId = RacesStarted,
                PlayerCar = car.SpecIndex,
                Place = car.Position,
                Finished = car.Finished,
                RaceTicks = ticks,
                RaceSeconds = ticks * (1f / 60f),
                RaceMs = TicksToMs(ticks),
                BestLapMs = TicksToMs(car.BestLapTicks),
            };
            // Worked out from the already filled result before listeners are told.
            result.RegulationSeconds = RpmPrizeRule.RegulationSeconds(result);
            LastResult = result;
            // The prize screen reads LastResult, so it is set before the event.
            RaceFinished?.Invoke(result);
        }

        void StepPaused()
        {
            // Back resumes the race whatever the pointer shows.
            if (Pressed(RpmKey.Back)) { Go(RpmScreen.Race); return; }
            // The option count follows cheatsListed, which was fixed when the card opened.
            MoveCursor(cheatsListed ? 3 : 2);
            if (!Pressed(RpmKey.Confirm)) return;
            // Any other confirmed item is quit.
            if (Cursor == 0) Go(RpmScreen.Race);
            else if (cheatsListed && Cursor == PauseCheatsItem) Go(RpmScreen.Cheats);
            else RequestQuit();
        }

        // After the player finished, the rivals drive on behind the results, up to a limit.
        void StepBackgroundRace()
        {
            // Runs only after the player finished, until every car is in or the phase passes
            // BackgroundTicks.
            if (RacesStarted > 0 && race.Phase == RpmPhase.Over
                && race.OverReason == RpmRaceOverReason.PlayerFinished
                && race.PhaseTicks < BackgroundTicks && !AllFinished())
                race.Step(default(RpmInput));
        }

        bool AllFinished()
        {
            for (int i = 0; i < 4; i++)
                if (!race.Cars[i].Finished) return false;
            return true;
        }

        void StepResults()
        {
            // Keeps the rivals moving so the rows fill in while the results are up.
            StepBackgroundRace();
            // Either key moves on, but only after the 24-frame opening delay.
            if (Confirmed(RpmKey.Confirm) || Confirmed(RpmKey.Back))
                Go(RpmScreen.Prize);
        }

        void StepPrize()
        {
            StepBackgroundRace();
            if (!Confirmed(RpmKey.Confirm) && !Confirmed(RpmKey.Back)) return;
            // The shareware copy shows its card before returning to the title.
            if (Shareware) { Go(RpmScreen.Shareware); return; }
            Go(RpmScreen.Title);
        }

        void StepShareware()
        {
            // Both keys return to the title after the opening delay.
            if (Confirmed(RpmKey.Confirm) || Confirmed(RpmKey.Back)) Go(RpmScreen.Title);
        }
    }
}
