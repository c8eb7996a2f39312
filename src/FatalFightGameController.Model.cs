namespace InternetCafeIdle {
    public sealed partial class FatalFightGameController {
        private static bool IsConfirmScreen(FatalFightScreen screen) =>
            screen == FatalFightScreen.Result || screen == FatalFightScreen.Continue ||
            screen == FatalFightScreen.GameOver || screen == FatalFightScreen.Ending ||
            screen == FatalFightScreen.Shareware || screen == FatalFightScreen.HowToPlay;

        /// <summary>A confirm press that is allowed through. Defined in terms of
        /// the debounce gate, not beside it, so the two answers cannot diverge.</summary>
        private bool Confirmed(FatalFightKey key) => Pressed(key) && !ConfirmBlocked;

        /// <summary>Shareware narrows the selectable fighter set to the roster
        /// rows named in SharewareFighterIds.</summary>
        private static int[] BuildAvailable(FatalFightRoster roster, bool shareware) {
            // The shareware set follows SharewareFighterIds' order, adds every roster row whose id
            // matches, and falls back to row 0, so the result is never empty.
            if (!shareware) {
                var all = new int[roster.Count];
                for (int i = 0; i < all.Length; i++) all[i] = i;
                return all;
            }

            var result = new System.Collections.Generic.List<int>();
            foreach (var id in SharewareFighterIds) {
                for (int i = 0; i < roster.Count; i++) {
                    if (roster[i].Id == id) result.Add(i);
                }
            }
            if (result.Count == 0) result.Add(0);
            return result.ToArray();
        }

        // ----- THE FIXED-STEP GAME -----

        /// <summary>The one method the host calls, with the frame's real length.
        /// It runs fixed 1/60-second steps of the match model until the banked time
        /// is used up, each fed the key edges collected before it. A dead frame
        /// returns 0 and runs nothing; a long stall is clamped to MaxDeltaSeconds
        /// and to MaxStepsPerTick, and the rest is dropped rather than replayed.</summary>
        public int Tick(double deltaSeconds) {
            // Keys are read once per tick. WasPressed edges are latched into pending, so a press
            // made during a tick that runs zero steps still reaches the next step that does run.
            if (Closed) return 0;
            Feedback.ClearSounds();
            for (int key = 0; key < held.Length; key++) {
                held[key] = keys.IsHeld((FatalFightKey)key);
                if (keys.WasPressed((FatalFightKey)key)) pending[key] = true;
            }
            // Zero, negative and NaN deltas all bank nothing. The cap of 0.1 s is 6,000,000 units,
            // which is exactly MaxStepsPerTick frames. Example: 1/60 s gives 1,000,000 units and
            // one step.
            double dt = deltaSeconds > 0 ? System.Math.Min(deltaSeconds, MaxDeltaSeconds) : 0;
            accumulator += (long)System.Math.Round(dt * UnitsPerSecond);
            int ran = 0;
            while (accumulator >= UnitsPerFrame && ran < MaxStepsPerTick && !Closed) {
                accumulator -= UnitsPerFrame;
                StepFrame();
                ran++;
            }
            // Drops the rest of a stall but keeps a partial frame, so the next tick cannot burst
            // through a backlog.
            if (accumulator >= UnitsPerFrame)
                accumulator = UnitsPerFrame - 1;
            return ran;
        }

        /// <summary>The host calls this when it exits. True when a match really
        /// was cut short.</summary>
        public bool Shutdown() {
            // Only the first call does anything. A match counts as aborted only if it was still
            // unreported on the fight or pause screen.
            if (Closed) return false;
            bool aborted = Sim != null && !MatchReported &&
                (Screen == FatalFightScreen.Fight || Screen == FatalFightScreen.Paused);
            Closed = true;
            Cheats.End();
            return aborted;
        }

        internal bool Pressed(FatalFightKey key) => pressed[(int)key];
        private bool Held(FatalFightKey key) => held[(int)key];

        /// <summary>The player's input bits for this frame.</summary>
        private int PlayerBits() {
            // Bits 1/2/4/8 are up, down, left and right. Bits 16 to 128 are the four attacks.
            int bits = 0;
            bits |= Bit(FatalFightKey.Up, 1);
            bits |= Bit(FatalFightKey.Down, 2);
            bits |= Bit(FatalFightKey.Left, 4);
            bits |= Bit(FatalFightKey.Right, 8);
            bits |= Bit(FatalFightKey.LightPunch, 16);
            bits |= Bit(FatalFightKey.HeavyPunch, 32);
            bits |= Bit(FatalFightKey.LightKick, 64);
            bits |= Bit(FatalFightKey.HeavyKick, 128);
            return bits;
        }

        /// <summary>Held, or pressed in this very step. Reading keys.IsHeld alone
        /// would swallow a jab whose press and release both fall inside one 60 Hz
        /// frame.</summary>
        private int Bit(FatalFightKey key, int bit) => Held(key) || Pressed(key) ? bit : 0;

        private void StepFrame() {
            // Edges collected since the last step become this step's presses.
            for (int key = 0; key < pressed.Length; key++) {
                pressed[key] = pending[key];
                pending[key] = false;
            }
            Frame++;
            Feedback.BeginFrame(Frame);
            FatalFightScreen before = Screen;
            switch (Screen) {
                case FatalFightScreen.Boot: StepBoot(); break;
                case FatalFightScreen.Title: StepTitle(); break;
                case FatalFightScreen.MainMenu: StepMainMenu(); break;
                case FatalFightScreen.Controls: StepControls(); break;
                case FatalFightScreen.FighterSelect: StepSelect(); break;
                case FatalFightScreen.VersusCard: StepVersus(); break;
                case FatalFightScreen.Fight: StepFight(); break;
                case FatalFightScreen.Paused: StepPaused(); break;
                case FatalFightScreen.Result: StepResult(); break;
                case FatalFightScreen.Continue: StepContinue(); break;
                case FatalFightScreen.GameOver: StepGameOver(); break;
                case FatalFightScreen.Ending: StepEnding(); break;
                case FatalFightScreen.Shareware: StepShareware(); break;
                case FatalFightScreen.Difficulty: StepDifficulty(); break;
                case FatalFightScreen.HowToPlay: StepHowToPlay(); break;
                case FatalFightScreen.Cheats: StepCheats(); break;
            }

            // A screen entered during this step stays at ScreenFrames 0 until the next step, so
            // its timers count whole frames spent on it.
            if (Screen == before) ScreenFrames++;
            Feedback.AfterFrame(this, before);
            // Presses are cleared after the step, so Pressed reads false outside StepFrame, for
            // example in TypeCheat or Pause.
            for (int key = 0; key < pressed.Length; key++) pressed[key] = false;
            // Text changes made by state alone are caught here. Anything that alters a label must
            // feed LayoutSignature, or set labelsDirty itself.
            int now = LayoutSignature();
            if (now != signature) {
                signature = now;
                labelsDirty = true;
            }
        }

        private void Go(FatalFightScreen screen) {
            Screen = screen;
            ScreenFrames = 0;
            labelsDirty = true;
            // Whether the pause menu lists cheats is fixed on entering it, so its item count
            // cannot change while it is open.
            if (screen == FatalFightScreen.Paused) cheatsListed = Cheats.Unlocked;
            // Raised synchronously in the middle of a step, before ScreenFrames and labels are
            // settled.
            ScreenChanged?.Invoke(screen);
        }

        private void RequestQuit() {
            QuitRequested = true;
            QuitToDesktop?.Invoke();
        }

        private void QuitFromMenu() {
            if (Shareware) {
                ClearMatch();
                sharewareClosesGame = true;
                Go(FatalFightScreen.Shareware);
            } else {
                RequestQuit();
            }
        }

        /// <summary>Drops the match in progress without reporting it.</summary>
        private void ClearMatch() {
            Sim = null;
            Cpu = null;
            MatchReported = false;
        }

        /// <summary>
        /// Example: Wrap(-1, 3) = 2. A count of 0 gives 0.
        /// </summary>
        private static int Wrap(int value, int count) {
            return count > 0 ? ((value % count) + count) % count : 0;
        }

        /// <summary>Boot skips on the same keys the title menu answers to.</summary>
        private void StepBoot() {
            // 180 frames is three seconds at 60 Hz.
            if (Pressed(FatalFightKey.Enter) || Pressed(FatalFightKey.Escape) || ScreenFrames >= BootFrames) Go(FatalFightScreen.Title);
        }

        private void StepTitle() {
            if (Pressed(FatalFightKey.Escape)) {
                QuitFromMenu();
                return;
            }

            if (Pressed(FatalFightKey.Enter)) {
                Cursor = 0;
                Go(FatalFightScreen.MainMenu);
            }
        }

        private void StepMainMenu() {
            if (Pressed(FatalFightKey.Escape)) {
                Go(FatalFightScreen.Title);
                return;
            }

            MoveCursor(mainItems.Length);
            if (!Pressed(FatalFightKey.Enter)) return;

            switch (mainItems[Cursor]) {
                case FatalFightMenuItem.Arcade: OpenSelect(FatalFightMode.Arcade); break;
                case FatalFightMenuItem.Versus: OpenSelect(FatalFightMode.Versus); break;
                case FatalFightMenuItem.Controls: Page = 0; Go(FatalFightScreen.Controls); break;
                case FatalFightMenuItem.Quit: QuitFromMenu(); break;
            }
        }

        /// <summary>
        /// Up wins when both Up and Down are pressed in the same step.
        /// </summary>
        private void MoveCursor(int count) {
            if (Pressed(FatalFightKey.Up)) Cursor = Wrap(Cursor - 1, count);
            else if (Pressed(FatalFightKey.Down)) Cursor = Wrap(Cursor + 1, count);
        }

        private void BackToMainMenu(FatalFightMenuItem select) {
            ClearMatch();
            Ladder = null;
            // A menu item not offered, such as Arcade in shareware, falls back to the first item.
            Cursor = System.Math.Max(0, System.Array.IndexOf(mainItems, select));
            Go(FatalFightScreen.MainMenu);
        }

        public int ControlsPageCount => 1 + available.Length;

        private void StepControls() {
            if (Pressed(FatalFightKey.Escape) || Pressed(FatalFightKey.Enter)) {
                BackToMainMenu(FatalFightMenuItem.Controls);
                return;
            }

            if (Pressed(FatalFightKey.Left)) Page = Wrap(Page - 1, ControlsPageCount);
            else if (Pressed(FatalFightKey.Right)) Page = Wrap(Page + 1, ControlsPageCount);
        }

        private void OpenSelect(FatalFightMode mode) {
            Mode = mode;
            ClearMatch();
            Ladder = null;
            SelectStep = 0;
            SelectCursor = 0;
            Go(FatalFightScreen.FighterSelect);
        }

        /// <summary>Picks the player's fighter, then in Versus the opponent.</summary>
        private void StepSelect() {
            if (Pressed(FatalFightKey.Escape)) {
                if (SelectStep == 1) {
                    SelectStep = 0;
                    // Going back to the first step puts the cursor on the fighter already picked.
                    // IndexOf's -1 falls back to 0.
                    SelectCursor = System.Math.Max(0, System.Array.IndexOf(available, PlayerFighter));
                    labelsDirty = true;
                    return;
                }
                BackToMainMenu(Mode == FatalFightMode.Arcade ? FatalFightMenuItem.Arcade : FatalFightMenuItem.Versus);
                return;
            }

            int count = available.Length;
            // Up and Down never wrap. They move one row only when a cell exists there, while Left
            // and Right wrap over the whole list.
            int columns = System.Math.Min(SelectColumns, count);
            if (Pressed(FatalFightKey.Left)) SelectCursor = Wrap(SelectCursor - 1, count);
            else if (Pressed(FatalFightKey.Right)) SelectCursor = Wrap(SelectCursor + 1, count);
            else if (Pressed(FatalFightKey.Up) && SelectCursor - columns >= 0) SelectCursor -= columns;
            else if (Pressed(FatalFightKey.Down) && SelectCursor + columns < count) SelectCursor += columns;

            if (!Pressed(FatalFightKey.Enter)) return;
            if (SelectStep == 0) {
                PlayerFighter = available[SelectCursor];
                if (Mode == FatalFightMode.Arcade) {
                    Ladder = new FatalFightLadder(roster, PlayerFighter);
                    OpenDifficulty();
                } else {
                    // Versus goes on to pick the opponent.
                    SelectStep = 1;
                    labelsDirty = true;
                }
                return;
            }

            OpponentFighter = available[SelectCursor];
            // Shareware always plays the first arena; the full game rotates them.
            Arena = Shareware ? 0 : versusArenaNext;
            versusArenaNext = Wrap(versusArenaNext + 1, 3);
            OpenDifficulty();
        }

        // ----- DIFFICULTY -----

        /// <summary>Opens the level list with the last chosen level under the cursor.</summary>
        private void OpenDifficulty() {
            ClearMatch();
            // The level list opens with the session's last chosen level under the cursor.
            Cursor = (int)ChosenLevel;
            Go(FatalFightScreen.Difficulty);
        }

        private void StepDifficulty() {
            if (Pressed(FatalFightKey.Escape)) {
                if (Mode == FatalFightMode.Arcade) {
                    Ladder = null;
                    SelectStep = 0;
                    SelectCursor = System.Math.Max(0, System.Array.IndexOf(available, PlayerFighter));
                } else {
                    SelectStep = 1;
                    SelectCursor = System.Math.Max(0, System.Array.IndexOf(available, OpponentFighter));
                }
                Go(FatalFightScreen.FighterSelect);
                return;
            }

            MoveCursor(3);
            if (!Pressed(FatalFightKey.Enter)) return;
            ChosenLevel = (FatalFightCpuLevel)Cursor;
            OpenVersusCard();
        }

        private void StepHowToPlay() {
            if (Confirmed(FatalFightKey.Enter)) {
                HowToPlaySeen = true;
                StartMatch();
            } else if (Confirmed(FatalFightKey.Escape)) {
                // Back on the versus card only its own opening delay applies.
                versusEscapeFrame = System.Int32.MinValue / 2;
                Go(FatalFightScreen.VersusCard);
            }
        }

        private void OpenVersusCard() {
            ClearMatch();
            if (Mode == FatalFightMode.Arcade && Ladder != null) {
                OpponentFighter = Ladder.Opponent;
                Arena = Ladder.Arena;
                Boss = Ladder.IsBoss;
                MatchLevel = Ladder.LevelFor(ChosenLevel);
            } else {
                Boss = false;
                MatchLevel = ChosenLevel;
            }
            PlayerPalette = 0;
            // The boss takes the third palette, and a mirror match gives the opponent the
            // alternate one, so the two sides differ wherever the model allows it.
            OpponentPalette = Boss ? BossPalette(OpponentFighter)
                : (OpponentFighter == PlayerFighter ? AltPalette(OpponentFighter) : 0);
            versusEscapeFrame = System.Int32.MinValue / 2;
            Go(FatalFightScreen.VersusCard);
        }

        /// <summary>The alternate palette, where the fighter's model has one.</summary>
        private int AltPalette(int fighter) {
            return roster[fighter].Def.Model != null && roster[fighter].Def.Model.PaletteCount > 1 ? 1 : 0;
        }

        /// <summary>The third palette where the model has one, else the alternate.</summary>
        private int BossPalette(int fighter) {
            var model = roster[fighter].Def.Model;
            return model != null && model.PaletteCount > 2 ? 2 : AltPalette(fighter);
        }

        private void StepVersus() {
            if (Pressed(FatalFightKey.Escape)) {
                // In Versus, or on a ladder not yet started, Escape steps back to the level list.
                // On a ladder in progress it abandons the run.
                if (Mode == FatalFightMode.Versus || Ladder != null && Ladder.Step == 0 && Ladder.Continues == 0) {
                    OpenDifficulty();
                    return;
                }
                // On a ladder in progress an early or repeated Escape is held off,
                // and each one restarts the wait.
                if (LadderEscapeBlocked) {
                    versusEscapeFrame = ScreenFrames;
                    return;
                }
                BackToMainMenu(FatalFightMenuItem.Arcade);
                return;
            }

            // The card advances on its own after 180 frames. The first match in a session detours
            // through the how-to-play card.
            if (Pressed(FatalFightKey.Enter) || ScreenFrames >= VersusFrames) {
                if (HowToPlaySeen) {
                    StartMatch();
                } else {
                    Go(FatalFightScreen.HowToPlay);
                }
            }
        }

        private void StartMatch() {
            // Each match gets its own seed from the controller's seed and the
            // match count; the same seed still reproduces a whole match.
            uint stage = unchecked(Seed * 2654435761u + (uint)(MatchesStarted * 7919) + 1u);
            MatchesStarted++;
            var opponent = roster[OpponentFighter];
            if (Boss) {
                // The boss tuning is built on first use and reused for every later boss match of
                // this controller.
                opponent = bossTuning ?? (bossTuning = FatalFightRoster.CreateGateWarden(roster));
            }
            Sim = new FatalFightSim(roster[PlayerFighter], opponent,
                -5.5f, 5.5f, stage);
            Sim.Rules = rules;
            // BeginMatch runs before ApplyCheats, because each match gets a new Sim whose fighters
            // start without cheat flags.
            Cheats.BeginMatch();
            ApplyCheats();
            MarkLadderCheat();
            FatalFightSimRules.StartMatch(Sim);
            // Arcade takes the CPU stage from the ladder; Versus uses stage 0.
            int cpuStage = Mode == FatalFightMode.Arcade && Ladder != null ? Ladder.CpuStage : 0;
            // In C# ^ binds tighter than |, so this is (stage ^ constant) | 1, and the CPU's seed
            // is always odd.
            Cpu = new FatalFightCpu(Sim, 1, MatchLevel, unchecked(stage ^ 0x5bd1e995u | 1u), cpuStage);
            // The legend opens over every new match.
            legendOn = true;
            legendPinned = false;
            legendFadeStart = -1;
            legendExchange = -1;
            MatchReported = false;
            LastResult = null;
            Go(FatalFightScreen.Fight);
        }

        private void StepFight() {
            // After the report, Escape or Enter skips straight to the result. With neither
            // pressed, the step carries on so the match-over phase keeps running.
            if (MatchReported) {
                if (Pressed(FatalFightKey.Escape) || Pressed(FatalFightKey.Enter)) {
                    Go(FatalFightScreen.Result);
                    return;
                }
            }

            if (Pressed(FatalFightKey.Escape)) {
                Cursor = 0;
                Go(FatalFightScreen.Paused);
                return;
            }

            // Enter mid-match toggles the tutorial legend.
            if (Pressed(FatalFightKey.Enter)) {
                // A legend that is fading counts as off, so Enter during a fade brings it back
                // pinned rather than hiding it.
                bool on = legendOn && legendFadeStart < 0;
                legendOn = !on;
                legendPinned = !on;         // a pinned legend never self-dismisses
                legendFadeStart = -1;       // and never fades in the middle of the pop
            }

            // Both inputs are decided before the step is simulated.
            FatalFightInput cpu = Cpu.Next(Sim);
            if (TestIdleOpponent) cpu = default;  // neutral by INPUT, not by hitstun
            Sim.Step(new FatalFightInput(PlayerBits()), cpu);
            // Reports at most once per match. MatchReported is reset only by StartMatch and
            // ClearMatch.
            if (!MatchReported && IsDecided(Sim)) ReportMatch();
            UpdateLegend();
            // Without input, the result screen follows 45 frames into the match-over phase.
            if (Sim.Phase == FatalFightRoundPhase.MatchOver && Sim.PhaseFrames >= MatchOverFrames)
                Go(FatalFightScreen.Result);
        }

        // ----- THE FIGHT -----

        /// <summary>Notes when the first exchange landed and starts the legend's
        /// fade once the teaching is done or the round is decided.</summary>
        private void UpdateLegend() {
            // legendExchange is stamped in Sim.Frame, while the fade start uses the controller's
            // Frame. The hold and the fade therefore run on separate clocks.
            if (legendExchange < 0)
                foreach (var fighter in Sim.Fighters)
                    if (fighter.State == FatalFightFighterState.HitStun ||
                        fighter.State == FatalFightFighterState.BlockStun ||
                        fighter.State == FatalFightFighterState.Thrown)
                        legendExchange = Sim.Frame;
            if (legendOn && legendFadeStart >= 0 &&
                Frame - legendFadeStart >= LegendFadeFrames) {
                legendOn = false;        // the allocation turns off only at alpha 0
                legendFadeStart = -1;
            }

            // MatchReported is included so the legend starts fading on the same step as the
            // report, even before the sim's phase reads MatchOver.
            bool covered = Sim.Phase == FatalFightRoundPhase.RoundEnd ||
                           Sim.Phase == FatalFightRoundPhase.Result ||
                           Sim.Phase == FatalFightRoundPhase.MatchOver ||
                           MatchReported;           // report on the same frame as MatchOver
            // Example: the first hit or block lands at sim frame 300, so the fade starts at sim
            // frame 420. It starts at once from round 2 onward, or when the round is covered.
            bool teachingDone = legendExchange >= 0 &&
                                Sim.Frame - legendExchange >= LegendHoldFrames ||
                                Sim.Round > 1 || covered;
            if (legendOn && !legendPinned && legendFadeStart < 0 && teachingDone)
                legendFadeStart = Frame;
        }

        /// <summary>The host's report that something covers the legend;
        /// LegendCovered stays true for a short hold after it.</summary>
        public void ReportLegendCover() {
            legendCoveredUntil = Frame + LegendCoverHoldFrames;
        }

        public bool LegendCovered => Screen == FatalFightScreen.Fight && Frame < legendCoveredUntil;

        /// <summary>The legend's shade this frame: 0 with nothing to draw, 16 while
        /// shown, falling to 0 over the fade.</summary>
        public int LegendShade {
            get {
                // While paused the legend is always full strength. Otherwise, a fade that began at
                // frame 100 gives shade 8 at frame 108 and 0 at frame 116, and UpdateLegend then
                // turns it off.
                if (Screen == FatalFightScreen.Paused) return LegendFadeFrames;
                if (Screen != FatalFightScreen.Fight || !legendOn) return 0;
                return legendFadeStart < 0
                    ? LegendFadeFrames
                    : System.Math.Max(0, LegendFadeFrames - (Frame - legendFadeStart));
            }
        }

        // ----- REPORTING -----

        /// <summary>A match is decided once a winner is set, or at a round's end
        /// when one side holds two wins or the fifth round is over.</summary>
        public static bool IsDecided(FatalFightSim sim) {
            // -2 means no winner has been set yet. A round end also decides the match on two wins
            // for either side, or once round 5 is reached.
            if (sim.MatchWinner != -2) return true;
            if (sim.Phase != FatalFightRoundPhase.RoundEnd && sim.Phase != FatalFightRoundPhase.Result) return false;
            return sim.Fighters[0].Wins >= 2 || sim.Fighters[1].Wins >= 2 || sim.Round >= 5;
        }

        public static int DecidedWinner(FatalFightSim sim) {
            if (sim.MatchWinner != -2) return sim.MatchWinner;
            int p0 = sim.Fighters[0].Wins, p1 = sim.Fighters[1].Wins;
            // Equal wins give -1, which the report treats as a draw.
            return p0 > p1 ? 0 : p1 > p0 ? 1 : -1;
        }

        private void ReportMatch() {
            MatchReported = true;
            int winner = DecidedWinner(Sim);
            var result = new FatalFightMatchResult {
                MatchId = MatchesStarted,
                Mode = Mode,
                Shareware = Shareware,
                PlayerFighter = PlayerFighter,
                OpponentFighter = OpponentFighter,
                Boss = Boss,
                Arena = Arena,
                Level = MatchLevel,
                HumanWon = winner == 0,
                Draw = winner == -1,
                PlayerRounds = Sim.Fighters[0].Wins,
                CpuRounds = Sim.Fighters[1].Wins,
                RoundsPlayed = Sim.Round,
                LadderStep = Ladder != null ? Ladder.Step : 0
            };
            result.LadderCompleted = Mode == FatalFightMode.Arcade && Ladder != null && Ladder.IsBoss && result.HumanWon;
            // Marks the ladder before LadderCheated is read, so a cheat used in this match counts.
            MarkLadderCheat();
            result.LadderCheated = Mode == FatalFightMode.Arcade && Ladder != null && Ladder.CheatUsed;
            LastResult = result;
            MatchFinished?.Invoke(result);
        }

        private void StepPaused() {
            if (Pressed(FatalFightKey.Escape)) {
                Go(FatalFightScreen.Fight);
                return;
            }

            // Three items with cheats listed and two without. The last item always quits to the
            // menu.
            MoveCursor(cheatsListed ? 3 : 2);
            if (!Pressed(FatalFightKey.Enter)) return;
            if (Cursor == 0) Go(FatalFightScreen.Fight);
            else if (cheatsListed && Cursor == 1) Go(FatalFightScreen.Cheats);
            else BackToMainMenu(Mode == FatalFightMode.Arcade ? FatalFightMenuItem.Arcade : FatalFightMenuItem.Versus);
        }

        private void StepResult() {
            // Confirm and cancel do the same thing here, so either is debounced.
            if (!Confirmed(FatalFightKey.Enter) && !Confirmed(FatalFightKey.Escape)) return;
            var result = LastResult;
            if (Mode == FatalFightMode.Versus) {
                if (Shareware) {
                    ClearMatch();
                    sharewareClosesGame = false;
                    Go(FatalFightScreen.Shareware);
                    return;
                }
                // Escape goes back to the menu; Enter plays again.
                if (Confirmed(FatalFightKey.Escape)) {
                    BackToMainMenu(FatalFightMenuItem.Versus);
                    return;
                }
                ClearMatch();
                SelectStep = 0;
                SelectCursor = System.Math.Max(0, System.Array.IndexOf(available, PlayerFighter));
                Go(FatalFightScreen.FighterSelect);
                return;
            }

            // A draw, a loss or a missing result all go to the continue prompt. Only a win
            // advances the ladder.
            if (result == null || !result.HumanWon) {
                Go(FatalFightScreen.Continue);
            } else if (result.LadderCompleted) {
                Go(FatalFightScreen.Ending);
            } else {
                Ladder.Advance();
                OpenVersusCard();
            }
        }

        /// <summary>Whole seconds left on the continue countdown, rounded up so
        /// the number shown reaches zero when the prompt goes.</summary>
        public int ContinueSecondsLeft => System.Math.Max(0,
            (ContinueSeconds * 60 - ScreenFrames + 60 - 1) / 60);

        private void StepContinue() {
            // Cancel means no, the same as the timeout.
            if (Confirmed(FatalFightKey.Escape) ||
                ScreenFrames >= ContinueSeconds * 60) {
                Go(FatalFightScreen.GameOver);
            } else if (Confirmed(FatalFightKey.Enter)) {
                Ladder.AddContinue();
                OpenVersusCard();
            }
        }

        private void StepGameOver() {
            if (Confirmed(FatalFightKey.Enter) || Confirmed(FatalFightKey.Escape) ||
                ScreenFrames >= GameOverFrames) {
                BackToMainMenu(FatalFightMenuItem.Arcade);
            }
        }

        private void StepEnding() {
            if (Confirmed(FatalFightKey.Enter) || Confirmed(FatalFightKey.Escape)) {
                BackToMainMenu(FatalFightMenuItem.Arcade);
            }
        }

        private void StepShareware() {
            if (!Confirmed(FatalFightKey.Enter) && !Confirmed(FatalFightKey.Escape)) return;
            // The same shareware screen either closes the game, when reached from Quit, or returns
            // to the Versus menu after a match.
            if (sharewareClosesGame) RequestQuit();
            else BackToMainMenu(FatalFightMenuItem.Versus);
        }

        // ----- FIELDS -----

        /// <summary>The fighter ids the shareware build offers, in this order.</summary>
        public static readonly string[] SharewareFighterIds = { "hollin", "braka" };
    }
}
