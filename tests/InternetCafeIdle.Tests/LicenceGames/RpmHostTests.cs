/*
 * Races RPM through the host, going CarSelect then Race. It covers a full race steered by the
 * game's own CPU driver, car and CPU-level picks, pause, the shareware car limit, and cheat codes.
 * The controller comes from view.DebugGame, and its Race supplies the tick, options, player index
 * and driver that the helpers read. OpenRpm must run first to set launch and view.
 */
using InternetCafeIdle;
using InternetCafeIdle.Numbers;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>RPM as the licences panel opens it through LicenceGameHost.</summary>
    [Collection("Engine")]
    public class RpmHostTests
    {
        private LicenceGameLaunch launch;
        private RpmGameView view;

        private RpmGameController Game => view.DebugGame;

        /// <summary>Edition 1 is the shareware, 2 the full game; leaves the main menu showing.</summary>
        private void OpenRpm(int edition)
        {
            launch = LicenceGameLaunch.OpenToMainMenu("RPM", edition);
            view = launch.Game<RpmGameView>();
        }

        private void StartRace()
        {
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("CarSelect", view.DebugScreenName);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Race", view.DebugScreenName);
        }

        /// <summary>Holds the keys the CPU driver would press for the player's car.</summary>
        private void DriveOneFrame()
        {
            // Asks race.Driver what it would do for the player's car and turns that analogue
            // output into held keys. Steer beyond ±0.2 presses Right or Left, and Throttle or
            // Brake above 0.5 presses Up or Down. Every key is set each frame, so a key stops
            // being held once its threshold is no longer met. For example, Steer 0.3 holds Right
            // and releases Left.
            RpmRace race = Game.Race;
            race.Driver.Drive(race, race.PlayerIndex, out RpmInput input);
            Keyboard.current.SetKey(Key.RightArrow, input.Steer > 0.2f);
            Keyboard.current.SetKey(Key.LeftArrow, input.Steer < -0.2f);
            Keyboard.current.SetKey(Key.UpArrow, input.Throttle > 0.5f);
            Keyboard.current.SetKey(Key.DownArrow, input.Brake > 0.5f);
            StandInPlayer.Frame(LicenceGameLaunch.FrameSeconds);
        }

        [Fact]
        public void RaceAgainstThreeCpuCarsEndsInPlacesAndPaysThePrize()
        {
            OpenRpm(2);
            StartRace();
            BigDouble before = launch.Context.Wallet.CurrentMoney;
            // Runs at most 40000 frames, about 1333 s at 1/30 s, or stops once the screen leaves
            // Race.
            for (int i = 0; i < 40000 && view.DebugScreenName == "Race"; i++)
            {
                DriveOneFrame();
            }

            // Releases any arrow the driver left held before the Enter taps that follow.
            Keyboard.current.ResetState();
            Assert.Equal("Results", view.DebugScreenName);
            Assert.True(Game.LastResult.Finished);
            // Places 1 to 4 cover the player and the three CPU cars.
            Assert.InRange(Game.LastResult.Place, 1, 4);
            LicenceGameLaunch.Frames(30);
            LicenceGameLaunch.Tap(Key.Enter);
            // Enter on Results leads to the Prize screen, and by then the wallet has grown and the
            // "Rpm" cooldown is running.
            Assert.Equal("Prize", view.DebugScreenName);
            Assert.True(launch.Context.Wallet.CurrentMoney > before);
            Assert.True(launch.Context.LicenceGamePrizes.GetCooldownRemainingSeconds("Rpm") > 0d);
        }

        [Fact]
        public void CarSelectPicksTheCarAndTheCpuLevel()
        {
            OpenRpm(2);
            LicenceGameLaunch.Tap(Key.Enter);
            // The CPU level is read on CarSelect before any change. Right moves to car 1 and Down
            // raises the level by one, which the race options then hold as level + 1.
            RpmCpuLevel level = Game.CpuLevel;
            LicenceGameLaunch.Tap(Key.RightArrow);
            LicenceGameLaunch.Tap(Key.DownArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Race", view.DebugScreenName);
            Assert.Equal(1, Game.PlayerCar);
            Assert.Equal(level + 1, Game.Race.Options.CpuLevel);
        }

        [Fact]
        public void PauseHoldsTheRaceUntilResumed()
        {
            OpenRpm(2);
            StartRace();
            LicenceGameLaunch.Frames(10);
            LicenceGameLaunch.Tap(Key.Escape);
            Assert.Equal("Paused", view.DebugScreenName);
            int tick = Game.Race.Tick;
            LicenceGameLaunch.Frames(30);
            Assert.Equal(tick, Game.Race.Tick);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Race", view.DebugScreenName);
        }

        [Fact]
        public void SharewareRacesOnlyTheFreeCar()
        {
            OpenRpm(1);
            LicenceGameLaunch.Tap(Key.Enter);
            // Right moves to a car the shareware does not allow, and Enter there keeps CarSelect
            // showing. Left returns to the free car, and Enter starts the race with it.
            int free = Game.CarCursor;
            LicenceGameLaunch.Tap(Key.RightArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("CarSelect", view.DebugScreenName);
            LicenceGameLaunch.Tap(Key.LeftArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Race", view.DebugScreenName);
            Assert.Equal(free, Game.PlayerCar);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CheatCodesWorkOnlyOnceTheBookletIsUnlocked(bool unlocked)
        {
            OpenRpm(2);
            // Set before the race. Both codes are typed during the race, with two frames after
            // each.
            Game.CheatsUnlockedOverride = () => unlocked;
            StartRace();
            Keyboard.current.TypeText("fulltank");
            LicenceGameLaunch.Frames(2);
            Keyboard.current.TypeText("handbrake");
            LicenceGameLaunch.Frames(2);
            Assert.Equal(unlocked, Game.Cheats.AOn);
            Assert.Equal(unlocked, Game.Cheats.BOn);
        }
    }
}
