/*
 * Drives DUNK 98 through LicenceGameLaunch as the licences panel hosts it, tapping keys, stepping
 * frames, then reading the view's debug screen name and match state. Helpers open the CALDARA
 * title at a chosen edition, walk from the main menu to a running match, and fast-forward a match
 * to its final card while releasing each period card. Tests cover options, team choice, the prize
 * and its cooldown, pause, the shareware edition and cheat codes that depend on the booklet
 * unlock.
 */
using InternetCafeIdle;
using InternetCafeIdle.Numbers;
using UnityEngine.InputSystem;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>DUNK 98 as the licences panel opens it through LicenceGameHost.</summary>
    [Collection("Engine")]
    public class Dunk98HostTests
    {
        /// <summary>
        /// Set by OpenCaldara; each test calls it before any helper or assert reads these fields.
        /// </summary>
        private LicenceGameLaunch launch;
        private Dunk98GameView view;

        /// <summary>Edition 1 is the shareware, 2 the full game.</summary>
        private void OpenCaldara(int edition)
        {
            launch = LicenceGameLaunch.OpenToMainMenu("CALDARA", edition);
            view = launch.Game<Dunk98GameView>();
            view.DebugSeed = 7u;
        }

        private void StartMatch()
        {
            // Enter on the first main-menu row opens team select.
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("TeamSelect", view.DebugScreenName);
            // Up twice from the first row lands on Start, locked rows or not.
            LicenceGameLaunch.Tap(Key.UpArrow);
            LicenceGameLaunch.Tap(Key.UpArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("PreMatch", view.DebugScreenName);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Match", view.DebugScreenName);
        }

        /// <summary>Runs the match fast until the final card, releasing each period card.</summary>
        private int PlayToFinal()
        {
            // The multiplier of 40 speeds the match so the final card can arrive within the loop's
            // frame budget.
            view.DebugStepMultiplier = 40;
            int periodCards = 0;
            // The 20000-pass cap ends the loop on a match that never finishes; the assert after it
            // then fails.
            for (int i = 0; i < 20000 && view.DebugScreenName != "Final"; i++)
            {
                if (view.DebugScreenName == "Match/PeriodCard")
                {
                    periodCards++;
                    // The frames waited before and after Enter let the card close before the loop
                    // checks the screen name again, so each card is counted once.
                    LicenceGameLaunch.Frames(20);
                    LicenceGameLaunch.Tap(Key.Enter);
                    LicenceGameLaunch.Frames(60);
                }

                LicenceGameLaunch.Frames(1);
            }

            Assert.Equal("Final", view.DebugScreenName);
            LicenceGameLaunch.Frames(20);
            return periodCards;
        }

        [Fact]
        public void OptionsStepTheQuarterLengthAndDifficulty()
        {
            OpenCaldara(2);
            LicenceGameLaunch.Tap(Key.DownArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Options", view.DebugScreenName);
            // Down then Enter opens Options; the next Enter steps the first option, the quarter
            // length, which the view then reports as 12 regulation minutes.
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal(12, view.UpcomingRegulationMinutes);
            // Down to the difficulty row and Right changes it; Escape leaves Options and Up
            // returns the cursor to the first main-menu row for StartMatch.
            LicenceGameLaunch.Tap(Key.DownArrow);
            LicenceGameLaunch.Tap(Key.RightArrow);
            LicenceGameLaunch.Tap(Key.Escape);
            LicenceGameLaunch.Tap(Key.UpArrow);
            StartMatch();
            // 12 regulation minutes over four quarters gives 720 / 4 = 180 seconds a quarter.
            Assert.Equal(180f, view.DebugMatch.Settings.QuarterSeconds);
            // Only that the difficulty is no longer Pro is checked, not which level Right chose.
            Assert.NotEqual(Dunk98Difficulty.Pro, view.DebugMatch.Settings.Difficulty);
        }

        [Fact]
        public void TeamSelectPicksTheTeamsTheMatchPlays()
        {
            OpenCaldara(2);
            LicenceGameLaunch.Tap(Key.Enter);
            LicenceGameLaunch.Tap(Key.RightArrow);
            LicenceGameLaunch.Tap(Key.Escape);
            StartMatch();
            // After one Right on team select the first team must be entry 2 of Dunk98Teams.All.
            Assert.Equal(Dunk98Teams.All[2].Abbreviation, view.DebugMatch.Teams[0].Abbreviation);
        }

        [Fact]
        public void MatchPlaysThroughItsPeriodCardsToTheFinalCardAndPaysThePrize()
        {
            OpenCaldara(2);
            StartMatch();
            BigDouble before = launch.Context.Wallet.CurrentMoney;

            int periodCards = PlayToFinal();

            // Three period cards come before the final card, one between each pair of the four
            // quarters.
            Assert.Equal(3, periodCards);
            Assert.True(launch.Context.Wallet.CurrentMoney > before);
            // A positive cooldown on the Caldara prize key shows the payout was recorded.
            Assert.True(launch.Context.LicenceGamePrizes.GetCooldownRemainingSeconds("Caldara") > 0d);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("MainMenu", view.DebugScreenName);
        }

        [Fact]
        public void PauseStopsTheMatchClockUntilResumed()
        {
            OpenCaldara(2);
            StartMatch();
            LicenceGameLaunch.Frames(30);
            LicenceGameLaunch.Tap(Key.Escape);
            Assert.Equal("Match/Pause", view.DebugScreenName);
            // The clock read on the pause screen must hold through 60 frames, then move within 30
            // frames of resuming.
            float clock = view.DebugMatch.Time;
            LicenceGameLaunch.Frames(60);
            Assert.Equal(clock, view.DebugMatch.Time);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Match", view.DebugScreenName);
            LicenceGameLaunch.Frames(30);
            Assert.NotEqual(clock, view.DebugMatch.Time);
        }

        [Fact]
        public void SharewareLocksOptionsAndEndsOnTheSharewareScreen()
        {
            OpenCaldara(1);
            LicenceGameLaunch.Tap(Key.DownArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            // In the shareware the second main-menu row opens Controls, where the full game showed
            // Options.
            Assert.Equal("Controls", view.DebugScreenName);
            LicenceGameLaunch.Tap(Key.Enter);
            // Enter leaves Controls and Up goes back to the first row for StartMatch.
            LicenceGameLaunch.Tap(Key.UpArrow);
            StartMatch();
            // The shareware quarter is 120 seconds, against 180 in the full game after its first
            // options step.
            Assert.Equal(120f, view.DebugMatch.Settings.QuarterSeconds);
            PlayToFinal();
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Shareware", view.DebugScreenName);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CheatCodesWorkOnlyOnceTheBookletIsUnlocked(bool unlocked)
        {
            OpenCaldara(2);
            // The override replaces the booklet check so both outcomes can be tested.
            view.CheatsUnlockedOverride = () => unlocked;
            StartMatch();
            // Two codes typed with two frames between them; both flags are expected on exactly
            // when the override reports unlocked.
            Keyboard.current.TypeText("swisher");
            LicenceGameLaunch.Frames(2);
            Keyboard.current.TypeText("pumpkin");
            LicenceGameLaunch.Frames(2);
            Assert.Equal(unlocked, view.Cheats.AOn);
            Assert.Equal(unlocked, view.Cheats.BOn);
        }
    }
}
