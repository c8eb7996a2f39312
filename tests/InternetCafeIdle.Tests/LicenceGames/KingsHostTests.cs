/*
 * Drives the KINGS licence game through the same host path the licences panel uses. Each test buys
 * an edition with café money, opens the game to its main menu, and steps it with simulated key
 * taps. It then reads the view's debug screen name, tick, settings and last result. OpenKings sets
 * the shared launch and view fields, so it must run before StartSkirmish, ChooseHarderSetting or
 * Surrender. Prize checks compare the café wallet before and after a match and read the prize
 * cooldown stored under "Kings". xUnit runs the "Engine" collection's tests one after another, so
 * no two tests press Keyboard.current at once.
 */
using InternetCafeIdle;
using InternetCafeIdle.Numbers;
using UnityEngine.InputSystem;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>KINGS as the licences panel opens it through LicenceGameHost.</summary>
    [Collection("Engine")]
    public class KingsHostTests
    {
        /// <summary>
        /// Set by OpenKings for the current test. Game&lt;T&gt; casts with "as", so view is null if
        /// the host holds a game other than KINGS.
        /// </summary>
        private LicenceGameLaunch launch;
        private KingsGameView view;

        /// <summary>Edition 1 is the shareware, 2 the full game; leaves the main menu showing.</summary>
        private void OpenKings(int edition)
        {
            launch = LicenceGameLaunch.OpenToMainMenu("KINGS", edition);
            view = launch.Game<KingsGameView>();
            // Set straight after opening, before any match is started from the menu.
            view.DebugSeed = 1001;
        }

        /// <summary>Skirmish, then Start on the setup card (its default row).</summary>
        private void StartSkirmish()
        {
            // Enter on the main menu's default row leads to Setup. The second Enter hits Start,
            // the setup card's default row, and begins the match.
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Setup", view.DebugScreenName);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Match", view.DebugScreenName);
        }

        /// <summary>Opens Setup, steps its difficulty one harder than it opens on (Hard in the
        /// full game) and moves down off that row, onto Start where that setting may start.</summary>
        private void ChooseHarderSetting()
        {
            // Enter opens Setup and Up leaves Start for the difficulty row. Right steps the
            // difficulty one harder, and Down goes back to Start, which is row 2 as the shareware
            // test checks. No Enter is pressed here; each caller decides whether to start.
            LicenceGameLaunch.Tap(Key.Enter);
            LicenceGameLaunch.Tap(Key.UpArrow);
            LicenceGameLaunch.Tap(Key.RightArrow);
            LicenceGameLaunch.Tap(Key.DownArrow);
        }

        /// <summary>Pause card, surrender row (row 2 with the cheats row not listed), Yes.</summary>
        private void Surrender()
        {
            // Escape opens the pause card. Two Downs reach the surrender row, because the cheats
            // row is not listed, and Enter asks for confirmation.
            LicenceGameLaunch.Tap(Key.Escape);
            Assert.Equal("Pause", view.DebugScreenName);
            LicenceGameLaunch.Tap(Key.DownArrow);
            LicenceGameLaunch.Tap(Key.DownArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("SurrenderConfirm", view.DebugScreenName);
            // Yes lies one row above where the confirm card's cursor starts, so Up then Enter
            // surrenders and shows the result.
            LicenceGameLaunch.Tap(Key.UpArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Result", view.DebugScreenName);
        }

        /// <summary>
        /// The title refuses to open until an edition is owned, tried with one purchase (shareware)
        /// and with two (full). Each BuyEdition earns exactly the next edition's price first, so
        /// the wallet never blocks the purchase.
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void HostOpensTheTitleOnlyOnceAnEditionIsOwned(int edition)
        {
            launch = LicenceGameLaunch.StartCafe();
            Assert.False(launch.Open("KINGS"));
            for (int i = 0; i < edition; i++)
            {
                launch.BuyEdition("KINGS");
            }

            Assert.True(launch.Open("KINGS"));
            // Two frames in, the boot screen shows. After 100 more frames, about 3.3 s at 1/30 s
            // each, it has moved on to the title.
            LicenceGameLaunch.Frames(2);
            Assert.Equal("Boot", launch.ScreenName);
            LicenceGameLaunch.Frames(100);
            Assert.Equal("Title", launch.ScreenName);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("MainMenu", launch.ScreenName);
        }

        /// <summary>
        /// Surrendering right after Start leaves the wallet unchanged and the "Kings" cooldown at
        /// zero, so no prize was recorded.
        /// </summary>
        [Fact]
        public void SurrenderBeforeThreeMinutesPaysNothing()
        {
            OpenKings(2);
            StartSkirmish();
            BigDouble before = launch.Context.Wallet.CurrentMoney;
            Surrender();
            Assert.True(view.DebugLastResult.Surrendered);
            Assert.Equal(before, launch.Context.Wallet.CurrentMoney);
            Assert.Equal(0d, launch.Context.LicenceGamePrizes.GetCooldownRemainingSeconds("Kings"));
        }

        [Fact]
        public void HardAiRazesAPlayerWhoOnlyScrollsAndTheDefeatPaysThePrize()
        {
            OpenKings(2);
            // The Enter after ChooseHarderSetting starts the match from Start. The assert confirms
            // the full edition plays it on Hard.
            ChooseHarderSetting();
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal(SpaceRtsAiDifficulty.Hard, view.DebugSettings.Difficulty);
            BigDouble before = launch.Context.Wallet.CurrentMoney;
            // Set after the difficulty check, so it applies to the match itself.
            view.DebugStepMultiplier = 100;
            // Scrolling the camera keeps the player counted as at play, so the match has paid time.
            Key[] scroll = { Key.RightArrow, Key.DownArrow, Key.LeftArrow, Key.UpArrow };
            // Runs at most 3000 taps, which is 6000 frames or 200 s of frame time, or stops as
            // soon as the screen leaves Match.
            for (int i = 0; i < 3000 && view.DebugScreenName == "Match"; i++)
            {
                // (i / 10) % 4 turns the camera every ten taps: taps 0–9 press Right, 10–19 Down,
                // 20–29 Left, 30–39 Up, then the cycle repeats.
                LicenceGameLaunch.Tap(scroll[(i / 10) % 4]);
            }

            Assert.Equal("Result", view.DebugScreenName);
            // Winner 1 is the AI side. The player is index 0, the value the cheat test expects for
            // CheatRevealPlayer. A defeat that is not a surrender still pays a prize and starts
            // the cooldown.
            Assert.Equal(1, view.DebugLastResult.Winner);
            Assert.False(view.DebugLastResult.Surrendered);
            Assert.True(launch.Context.Wallet.CurrentMoney > before);
            Assert.True(launch.Context.LicenceGamePrizes.GetCooldownRemainingSeconds("Kings") > 0d);
            // Enter is pressed only after 20 frames on the result card; it then leads back to the
            // main menu.
            LicenceGameLaunch.Frames(20);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("MainMenu", view.DebugScreenName);
        }

        [Fact]
        public void PauseCardHoldsTheMatchUntilResumed()
        {
            OpenKings(2);
            StartSkirmish();
            LicenceGameLaunch.Frames(10);
            LicenceGameLaunch.Tap(Key.Escape);
            Assert.Equal("Pause", view.DebugScreenName);
            // The tick is read while paused and must not move over 30 frames. Enter on the pause
            // card's default row resumes, and 10 frames later the tick has advanced.
            int tick = view.DebugTick;
            LicenceGameLaunch.Frames(30);
            Assert.Equal(tick, view.DebugTick);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Match", view.DebugScreenName);
            LicenceGameLaunch.Frames(10);
            Assert.True(view.DebugTick > tick);
        }

        [Fact]
        public void PauseCardShowsTheControlsAndReturns()
        {
            OpenKings(2);
            StartSkirmish();
            LicenceGameLaunch.Tap(Key.Escape);
            // One Down from the pause card's default row reaches the controls entry. Enter there
            // opens it, and Enter again comes back to Pause.
            LicenceGameLaunch.Tap(Key.DownArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("PauseControls", view.DebugScreenName);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Pause", view.DebugScreenName);
        }

        [Fact]
        public void MainMenuQuitClosesTheGame()
        {
            OpenKings(2);
            // One Up from the main menu's default row lands on Quit, and Enter closes the host.
            LicenceGameLaunch.Tap(Key.UpArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.False(launch.Host.IsOpen);
        }

        [Fact]
        public void SharewareStartsOnlyTheEasySetting()
        {
            OpenKings(1);
            ChooseHarderSetting();
            // Here the cursor is on Start with the harder setting chosen, and Enter is not pressed
            // on it. The test goes back up, steps Left to the opening setting, comes down and
            // starts, which must give Easy.
            Assert.Equal(2, view.DebugMenuRow);
            LicenceGameLaunch.Tap(Key.UpArrow);
            LicenceGameLaunch.Tap(Key.LeftArrow);
            LicenceGameLaunch.Tap(Key.DownArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Match", view.DebugScreenName);
            Assert.Equal(SpaceRtsAiDifficulty.Easy, view.DebugSettings.Difficulty);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CheatCodesWorkOnlyOnceTheBookletIsUnlocked(bool unlocked)
        {
            OpenKings(2);
            // Replaces the booklet check with a fixed answer before the match starts.
            view.CheatsUnlockedOverride = () => unlocked;
            StartSkirmish();
            // Each code goes through EnterCheat: Enter opens the cheat bar, the code is typed, two
            // frames pass, and Enter submits it.
            foreach (string code in new[] { "clearsky", "masonry" })
            {
                LicenceGameLaunch.EnterCheat(code);
            }

            Assert.Equal(unlocked, view.Cheats.AOn);
            Assert.Equal(unlocked, view.Cheats.BOn);
            // CheatRevealPlayer and CheatInstantPlayer hold 0, the player, when the codes took
            // effect, and -1 when they were refused.
            Assert.Equal(unlocked ? 0 : -1, view.DebugSim.CheatRevealPlayer);
            Assert.Equal(unlocked ? 0 : -1, view.DebugSim.CheatInstantPlayer);
        }
    }
}
