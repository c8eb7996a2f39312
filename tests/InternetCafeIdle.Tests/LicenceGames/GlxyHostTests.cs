/*
 * Exercises GLXY, built on SpaceRtsSim, through LicenceGameLaunch as the licences panel hosts it,
 * reading the view's debug screen name, settings, commander and the sim behind it. Helpers open an
 * edition, start a skirmish on setup's defaults, surrender through the pause menu, and advance
 * frames while nudging the camera so the commander counts the time as active play. Tests cover
 * opening only once an edition is bought, the setup rows, a match played to its result and its
 * prize, the surrender prize threshold, console values while training and mining, pause, the
 * shareware preset and booklet-gated cheats.
 */
using InternetCafeIdle;
using InternetCafeIdle.Numbers;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>GLXY as the licences panel opens it through LicenceGameHost.</summary>
    [Collection("Engine")]
    public class GlxyHostTests
    {
        private LicenceGameLaunch launch;
        private SpaceRtsGameView view;

        /// <summary>
        /// Read through the view on each use, so it is the sim of the match then running.
        /// </summary>
        private SpaceRtsSim Sim => view.DebugSim;

        /// <summary>Edition 1 is the shareware, 2 the full game; leaves the main menu showing.</summary>
        private void OpenGlxy(int edition)
        {
            launch = LicenceGameLaunch.OpenToMainMenu("GLXY", edition);
            view = launch.Game<SpaceRtsGameView>();
        }

        /// <summary>Skirmish, then Start on the setup screen's default row.</summary>
        private void StartSkirmish()
        {
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Setup", view.DebugScreenName);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Match", view.DebugScreenName);
        }

        /// <summary>Pause, then Surrender (the last row) and Yes.</summary>
        private void Surrender()
        {
            // Escape opens pause with the cursor on the first row; Up wraps to the last row,
            // Surrender.
            LicenceGameLaunch.Tap(Key.Escape);
            LicenceGameLaunch.Tap(Key.UpArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("SurrenderConfirm", view.DebugScreenName);
            LicenceGameLaunch.Tap(Key.UpArrow);
            LicenceGameLaunch.Tap(Key.Enter);
        }

        /// <summary>Plays on, scrolling the camera now and then so the time counts as active play.</summary>
        private void PlayWhile(System.Func<bool> going, int frames)
        {
            // Stops when going returns false or after the given number of frames.
            for (int i = 0; i < frames && going(); i++)
            {
                // The arrow is set only on every fiftieth frame and released on the rest, Right
                // during the first 100 frames of each 200 and Left during the next 100: Right at 0
                // and 50, Left at 100 and 150.
                Keyboard.current.SetKey(i % 200 < 100 ? Key.RightArrow : Key.LeftArrow, i % 50 == 0);
                // Steps the player by one fixed frame length directly rather than through
                // LicenceGameLaunch.Frames.
                StandInPlayer.Frame(LicenceGameLaunch.FrameSeconds);
            }

            // Releases the arrow keys so none stays held after the loop.
            Keyboard.current.ResetState();
        }

        [Fact]
        public void OpensForItsTitleKeyOnlyOnceAnEditionIsOwned()
        {
            // A cafe without GLXY: Open returns false until an edition is bought.
            launch = LicenceGameLaunch.StartCafe();
            Assert.False(launch.Open("GLXY"));
            launch.BuyEdition("GLXY");
            Assert.True(launch.Open("GLXY"));
            // Two Enters from the freshly opened game reach its main menu.
            LicenceGameLaunch.Tap(Key.Enter);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("MainMenu", launch.ScreenName);
        }

        [Fact]
        public void SetupPicksTheFactionTheMapAndTheDifficulty()
        {
            OpenGlxy(2);
            LicenceGameLaunch.Tap(Key.Enter);
            // Start is the default row, with Back below it; each Up climbs one row and Right steps
            // that row's value, so three rows change, then three Downs come back to Start.
            LicenceGameLaunch.Tap(Key.UpArrow);
            LicenceGameLaunch.Tap(Key.RightArrow);
            LicenceGameLaunch.Tap(Key.UpArrow);
            LicenceGameLaunch.Tap(Key.RightArrow);
            LicenceGameLaunch.Tap(Key.UpArrow);
            LicenceGameLaunch.Tap(Key.RightArrow);
            for (int i = 0; i < 3; i++)
            {
                LicenceGameLaunch.Tap(Key.DownArrow);
            }

            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Match", view.DebugScreenName);
            SpaceRtsSkirmishSettings settings = view.DebugSettings;
            Assert.Equal(SpaceRtsFaction.Veiled, settings.HumanFaction);
            Assert.Equal(SpaceRtsFaction.Thalassin, settings.AiFaction);
            Assert.Equal(1, settings.MapIndex);
            Assert.Equal(SpaceRtsAiDifficulty.Hard, settings.Difficulty);
        }

        [Fact]
        public void SkirmishPlayedToItsResultPaysThePrizeAndQuitClosesTheGame()
        {
            OpenGlxy(2);
            LicenceGameLaunch.Tap(Key.Enter);
            // Steps the row just above Start, the one the shareware locks, then Down returns to
            // Start.
            LicenceGameLaunch.Tap(Key.UpArrow);
            LicenceGameLaunch.Tap(Key.RightArrow);
            LicenceGameLaunch.Tap(Key.DownArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Match", view.DebugScreenName);
            // Speeds the sim so the match can end inside PlayWhile's 20000 frames.
            view.DebugStepMultiplier = 40;
            BigDouble before = launch.Context.Wallet.CurrentMoney;
            PlayWhile(() => view.DebugScreenName == "Match", 20000);
            Assert.Equal("Result", view.DebugScreenName);
            // Not surrendered: the match reached its result on its own.
            Assert.False(view.DebugLastResult.Surrendered);
            Assert.True(launch.Context.Wallet.CurrentMoney > before);
            Assert.True(launch.Context.LicenceGamePrizes.GetCooldownRemainingSeconds("Glxy") > 0d);
            LicenceGameLaunch.Frames(15);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("MainMenu", view.DebugScreenName);
            // Up then Enter on the main menu picks Quit, which closes the host.
            LicenceGameLaunch.Tap(Key.UpArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.False(launch.Host.IsOpen);
        }

        /// <summary>A surrender pays the loss prize only after three minutes of active play.</summary>
        [Theory]
        [InlineData(2, false)]
        [InlineData(185, true)]
        public void SurrenderEndsTheMatchAndPaysOnlyAfterThreeMinutes(int activeSeconds, bool paid)
        {
            OpenGlxy(2);
            StartSkirmish();
            view.DebugStepMultiplier = 20;
            BigDouble before = launch.Context.Wallet.CurrentMoney;
            // Plays until the commander's active seconds reach the case's value: 2 stays under the
            // 180-second threshold and 185 goes past it.
            PlayWhile(() => view.DebugCommander.ActiveSeconds < activeSeconds, 20000);
            Surrender();
            Assert.Equal("Result", view.DebugScreenName);
            Assert.True(view.DebugLastResult.Surrendered);
            // Player 1 wins because player 0, the human, gave up.
            Assert.Equal(1, view.DebugLastResult.Winner);
            Assert.Equal(paid, launch.Context.Wallet.CurrentMoney > before);
            Assert.Equal(paid, launch.Context.LicenceGamePrizes.GetCooldownRemainingSeconds("Glxy") > 0d);
        }

        [Fact]
        public void TheConsoleShowsTheCrystalsSupplyAndClockAsThePlayerTrainsAndMines()
        {
            OpenGlxy(2);
            StartSkirmish();
            LicenceGameLaunch.Frames(3);
            // The console object is captured once and read again after later frames, so its values
            // are expected to change in place.
            SpaceRtsConsoleState console = view.DebugCommander.View.Scene.Console;
            int start = Sim.Player(0).Crystals;
            // A match opens at 100 crystals with 4 supply used.
            Assert.Equal(100, start);
            Assert.Equal(start, console.Crystals);
            Assert.Equal(4, console.SupplyUsed);
            // Walks every slot below the high-water mark; Id 0 marks an empty slot and only player
            // 0's entities get orders.
            for (int s = 0; s < Sim.EntityHighWater; s++)
            {
                ref readonly SpaceRtsEntity e = ref Sim.Entity(s);
                if (e.Id == 0 || e.Owner != 0)
                {
                    continue;
                }

                // Units get Gather toward node 0 and any other entity gets Train; TargetId and
                // Product are filled on every order whichever kind it is.
                var order = SpaceRtsSimCommand.Make(e.Class == SpaceRtsEntityClass.Unit ? SpaceRtsSimCommandKind.Gather : SpaceRtsSimCommandKind.Train, 0, new[] { e.Id }, 1);
                order.TargetId = Sim.Node(0).Id;
                order.Product = SpaceRtsProduct.Worker;
                Assert.Equal(SpaceRtsCommandResult.Ok, Sim.Issue(in order));
            }

            LicenceGameLaunch.Frames(3);
            // Training a Worker takes crystals from 100 to 50 and supply used from 4 to 5.
            Assert.Equal(start - 50, console.Crystals);
            Assert.Equal(5, console.SupplyUsed);
            view.DebugStepMultiplier = 20;
            // Runs faster until player 0 has mined its first crystals, for at most 2000 frames.
            PlayWhile(() => Sim.Player(0).CrystalsMined == 0, 2000);
            LicenceGameLaunch.Frames(3);

            Assert.Equal(Sim.Player(0).Crystals, console.Crystals);
            // Mining must lift the total back above the 50 left after training.
            Assert.True(console.Crystals > start - 50);
            Assert.Equal(Sim.ElapsedSeconds, console.ClockSeconds);
            Assert.True(console.ClockSeconds > 0);
        }

        [Fact]
        public void PauseHoldsTheMatchAndShowsTheControlsUntilResumed()
        {
            OpenGlxy(2);
            StartSkirmish();
            LicenceGameLaunch.Frames(10);
            LicenceGameLaunch.Tap(Key.Escape);
            Assert.Equal("Pause", view.DebugScreenName);
            // The match tick must stay the same through the pause and controls screens.
            int tick = view.DebugTick;
            // Down one row from the first pause row and Enter opens the controls screen.
            LicenceGameLaunch.Tap(Key.DownArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("PauseControls", view.DebugScreenName);
            LicenceGameLaunch.Frames(30);
            Assert.Equal(tick, view.DebugTick);
            LicenceGameLaunch.Tap(Key.Escape);
            Assert.Equal("Pause", view.DebugScreenName);
            // Back on Pause, Up then Enter resumes the match.
            LicenceGameLaunch.Tap(Key.UpArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Match", view.DebugScreenName);
            LicenceGameLaunch.Frames(10);
            Assert.True(view.DebugTick > tick);
        }

        [Fact]
        public void SharewareStartsOnlyItsPresetSkirmish()
        {
            OpenGlxy(1);
            LicenceGameLaunch.Tap(Key.Enter);
            // Up to the difficulty row and Right picks a difficulty the shareware locks.
            LicenceGameLaunch.Tap(Key.UpArrow);
            LicenceGameLaunch.Tap(Key.RightArrow);
            // A locked difficulty greys out Start: the cursor skips it to Back.
            LicenceGameLaunch.Tap(Key.DownArrow);
            // Row 4 is Back, one below Start, which the cursor skipped.
            Assert.Equal(4, view.DebugMenuRow);
            LicenceGameLaunch.Tap(Key.UpArrow);
            // Left restores the allowed difficulty, so Down now lands on Start.
            LicenceGameLaunch.Tap(Key.LeftArrow);
            LicenceGameLaunch.Tap(Key.DownArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Match", view.DebugScreenName);
            SpaceRtsSkirmishSettings settings = view.DebugSettings;
            Assert.Equal(SpaceRtsFaction.Thalassin, settings.HumanFaction);
            Assert.Equal(0, settings.MapIndex);
            Assert.Equal(SpaceRtsAiDifficulty.Easy, settings.Difficulty);
            Assert.True(view.DebugCommander.Shareware);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CheatCodesWorkOnlyOnceTheBookletIsUnlocked(bool unlocked)
        {
            OpenGlxy(2);
            // The override replaces the booklet check so both outcomes can be tested.
            view.CheatsUnlockedOverride = () => unlocked;
            StartSkirmish();
            foreach (string code in new[] { "starchart", "warpyard" })
            {
                LicenceGameLaunch.EnterCheat(code);
            }

            Assert.Equal(unlocked, view.Cheats.AOn);
            Assert.Equal(unlocked, view.Cheats.BOn);
            // The sim's cheat targets are player 0 when unlocked and -1 otherwise.
            Assert.Equal(unlocked ? 0 : -1, Sim.CheatRevealPlayer);
            Assert.Equal(unlocked ? 0 : -1, Sim.CheatInstantPlayer);
        }
    }
}
