/*
 * Runs FATAL FIGHT through LicenceGameLaunch as the licences panel hosts it, steering with tapped
 * and held keys and checking the view's debug screen name and the controller exposed as Game.
 * Helpers open an edition, walk through fighter select, difficulty, the versus card and, on the
 * session's first match, the how-to-play card, then fast-forward an idle fight to its result.
 * Tests cover the match and ladder prizes with their cooldowns, difficulty, arcade continues,
 * pause, the shareware ending and cheat codes that depend on the booklet unlock.
 */
using InternetCafeIdle;
using InternetCafeIdle.Numbers;
using UnityEngine.InputSystem;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>FATAL FIGHT as the licences panel opens it through LicenceGameHost.</summary>
    [Collection("Engine")]
    public class FatalFightHostTests
    {
        private LicenceGameLaunch launch;
        private FatalFightGameView view;

        /// <summary>
        /// Read through the view on each use, so it is whatever controller the view holds at that
        /// moment.
        /// </summary>
        private FatalFightGameController Game => view.DebugGame;

        /// <summary>Edition 1 is the shareware, 2 the full game; leaves the main menu showing.</summary>
        private void OpenFatalFight(int edition)
        {
            launch = LicenceGameLaunch.OpenToMainMenu("FATALFIGHT", edition);
            view = launch.Game<FatalFightGameView>();
        }

        /// <summary>Enter through fighter select (and the opponent in Versus), difficulty, the
        /// versus card and, before the first match, the how-to-play card.</summary>
        private void EnterFight(bool versus)
        {
            // Enter on the row the caller left the main-menu cursor on; the full game's versus
            // test presses Down first to reach Versus.
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("FighterSelect", view.DebugScreenName);
            // This Enter picks the player's fighter; in Versus, Right then Enter picks the
            // opponent one place along, which the versus test checks as PlayerFighter + 1.
            LicenceGameLaunch.Tap(Key.Enter);
            if (versus)
            {
                LicenceGameLaunch.Tap(Key.RightArrow);
                LicenceGameLaunch.Tap(Key.Enter);
            }

            Assert.Equal("Difficulty", view.DebugScreenName);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("VersusCard", view.DebugScreenName);
            // Read before the Enter below, since passing the how-to-play card marks it seen.
            bool firstMatch = !Game.HowToPlaySeen;
            LicenceGameLaunch.Tap(Key.Enter);
            if (firstMatch)
            {
                // The first match of a session detours through the how-to-play card.
                Assert.Equal("HowToPlay", view.DebugScreenName);
                LicenceGameLaunch.Frames(30);
                LicenceGameLaunch.Tap(Key.Enter);
            }

            Assert.Equal("Fight", view.DebugScreenName);
        }

        /// <summary>Runs the fight fast, the player idle, until the result screen.</summary>
        private void FightToResult()
        {
            // Speed 16 shortens the idle fight; it goes back to 1 before the result screen is
            // checked, so later steps run at normal speed.
            view.DebugSpeed = 16;
            // Stops as soon as the screen leaves Fight, or after 20000 frames.
            for (int i = 0; i < 20000 && view.DebugScreenName == "Fight"; i++)
            {
                LicenceGameLaunch.Frames(1);
            }

            view.DebugSpeed = 1;
            Assert.Equal("Result", view.DebugScreenName);
            LicenceGameLaunch.Frames(30);
        }

        [Fact]
        public void VersusAgainstTheChosenCpuFighterPaysTheMatchPrize()
        {
            OpenFatalFight(2);
            // Moves the main-menu cursor down to Versus before EnterFight presses Enter.
            LicenceGameLaunch.Tap(Key.DownArrow);
            BigDouble before = launch.Context.Wallet.CurrentMoney;
            EnterFight(versus: true);
            Assert.Equal(FatalFightMode.Versus, Game.Mode);
            Assert.Equal(Game.PlayerFighter + 1, Game.OpponentFighter);

            FightToResult();

            Assert.True(launch.Context.Wallet.CurrentMoney > before);
            // The FatalFight key carries the per-match cooldown; the ladder payout uses
            // FatalFightLadder.
            Assert.True(launch.Context.LicenceGamePrizes.GetCooldownRemainingSeconds("FatalFight") > 0d);
        }

        [Fact]
        public void DifficultyChosenSetsTheCpuLevel()
        {
            OpenFatalFight(2);
            // Enter opens fighter select and Enter picks the fighter; Down then moves off the
            // default difficulty and Enter confirms it.
            LicenceGameLaunch.Tap(Key.Enter);
            LicenceGameLaunch.Tap(Key.Enter);
            LicenceGameLaunch.Tap(Key.DownArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("VersusCard", view.DebugScreenName);
            // Only inequality with BaseLevel is checked, not the exact level.
            Assert.NotEqual(FatalFightGameController.BaseLevel, Game.MatchLevel);
        }

        [Fact]
        public void ArcadeLossOffersAContinueThatReplaysTheSameRung()
        {
            OpenFatalFight(2);
            EnterFight(versus: false);
            // The arcade opponent is kept so the continue can be checked to replay the same one.
            int opponent = Game.OpponentFighter;
            FightToResult();
            // The idle player loses, so Enter on the result offers a continue; taking it returns
            // to the versus card with one continue spent.
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Continue", view.DebugScreenName);
            LicenceGameLaunch.Frames(30);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("VersusCard", view.DebugScreenName);
            Assert.Equal(1, Game.Ladder.Continues);
            Assert.Equal(opponent, Game.OpponentFighter);
        }

        [Fact]
        public void ArcadeLadderWonWithCheatsEndsWithAHalvedLadderBonus()
        {
            OpenFatalFight(2);
            Game.CheatsUnlockedOverride = () => true;
            EnterFight(versus: false);
            // The two codes the last test types apart, here typed as one string.
            Keyboard.current.TypeText("stonewallknockout");
            BigDouble before = launch.Context.Wallet.CurrentMoney;
            // The whole ladder must finish within 40000 frames.
            for (int i = 0; i < 40000 && view.DebugScreenName != "Ending"; i++)
            {
                // Walk in and jab; every other screen is passed with Enter.
                bool fight = view.DebugScreenName == "Fight";
                // On the fight screen Right is held and A is set on even passes only, so it
                // alternates pressed and released; elsewhere both are released and Enter is tapped
                // every 40 passes to clear cards and menus.
                Keyboard.current.SetKey(Key.RightArrow, fight);
                Keyboard.current.SetKey(Key.A, fight && i % 2 == 0);
                if (!fight && i % 40 == 0)
                {
                    LicenceGameLaunch.Tap(Key.Enter);
                }

                LicenceGameLaunch.Frames(1);
            }

            // Releases every key the loop may have left held.
            Keyboard.current.ResetState();
            Assert.Equal("Ending", view.DebugScreenName);
            Assert.True(Game.Ladder.CheatUsed);
            // The static flag shows the ladder payout was the cheat-halved one.
            Assert.True(LicenceGamePrizeService.CheatHalvedPrizePaid);
            Assert.True(launch.Context.LicenceGamePrizes.GetCooldownRemainingSeconds("FatalFightLadder") > 0d);
            Assert.True(launch.Context.Wallet.CurrentMoney > before);
        }

        [Fact]
        public void PauseHoldsTheFightUntilResumed()
        {
            OpenFatalFight(2);
            EnterFight(versus: false);
            LicenceGameLaunch.Tap(Key.Escape);
            Assert.Equal("Paused", view.DebugScreenName);
            // The fight sim's frame counter must not advance across 30 paused frames.
            int frame = Game.Sim.Frame;
            LicenceGameLaunch.Frames(30);
            Assert.Equal(frame, Game.Sim.Frame);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Fight", view.DebugScreenName);
        }

        [Fact]
        public void SharewareOffersNoArcadeAndEndsVersusOnTheSharewareScreen()
        {
            // With no Arcade in the shareware, the first main-menu row already starts Versus, so
            // no Down is pressed.
            OpenFatalFight(1);
            EnterFight(versus: true);
            Assert.Equal(FatalFightMode.Versus, Game.Mode);
            FightToResult();
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Shareware", view.DebugScreenName);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CheatCodesWorkOnlyOnceTheBookletIsUnlocked(bool unlocked)
        {
            OpenFatalFight(2);
            // The override here sits on the controller, not the view as in DUNK 98.
            Game.CheatsUnlockedOverride = () => unlocked;
            EnterFight(versus: false);
            Keyboard.current.TypeText("stonewall");
            LicenceGameLaunch.Frames(2);
            Keyboard.current.TypeText("knockout");
            LicenceGameLaunch.Frames(2);
            Assert.Equal(unlocked, Game.Cheats.AOn);
            Assert.Equal(unlocked, Game.Cheats.BOn);
        }
    }
}
