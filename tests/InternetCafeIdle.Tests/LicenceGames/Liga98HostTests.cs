/*
 * Plays LIGA 98 through the host at the shareware or full edition, walking Exhibition, TeamSelect,
 * Difficulty and Match. It covers a whole match to the result and prize, club and difficulty
 * picks, pause and quit, shareware limits, and cheat codes. Besides the view's screen name, it
 * reads the controller through view.DebugGame for clubs, ticks, cursor, difficulty and last
 * result. OpenLiga98 sets launch and view, which the other helpers and the Game property depend
 * on.
 */
using InternetCafeIdle;
using InternetCafeIdle.Numbers;
using UnityEngine.InputSystem;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>LIGA 98 as the licences panel opens it through LicenceGameHost.</summary>
    [Collection("Engine")]
    public class Liga98HostTests
    {
        private LicenceGameLaunch launch;
        private Liga98GameView view;

        /// <summary>
        /// Reads view.DebugGame on every use, so it always reflects the controller the view holds
        /// at that moment.
        /// </summary>
        private Liga98GameController Game => view.DebugGame;

        /// <summary>Edition 1 is the shareware, 2 the full game; leaves the main menu showing.</summary>
        private void OpenLiga98(int edition)
        {
            launch = LicenceGameLaunch.OpenToMainMenu("LIGA98", edition);
            view = launch.Game<Liga98GameView>();
        }

        /// <summary>Exhibition, the two clubs and the difficulty, each with Enter.</summary>
        private void StartMatch()
        {
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("TeamSelect", view.DebugScreenName);
            LicenceGameLaunch.Tap(Key.Enter);
            // Full-edition TeamSelect takes one Enter per club, as TeamSelectPicksBothClubs shows.
            // The extra Enter runs only while TeamSelect is still showing, so the helper also
            // works if one Enter leads straight to Difficulty.
            if (view.DebugScreenName == "TeamSelect")
            {
                LicenceGameLaunch.Tap(Key.Enter);
            }

            Assert.Equal("Difficulty", view.DebugScreenName);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Match", view.DebugScreenName);
        }

        [Fact]
        public void ExhibitionPlaysBothHalvesToTheResultAndPaysThePrize()
        {
            OpenLiga98(2);
            StartMatch();
            BigDouble before = launch.Context.Wallet.CurrentMoney;
            bool halfTime = false;
            // Runs at most 20000 frames of 0.1 s, which is 2000 s of frame time, or stops once
            // Result shows. At half time it waits 30 frames and taps Enter to start the second
            // half, and halfTime records that the break appeared.
            for (int i = 0; i < 20000 && view.DebugScreenName != "Result"; i++)
            {
                if (view.DebugScreenName == "HalfTime")
                {
                    halfTime = true;
                    LicenceGameLaunch.Frames(30);
                    LicenceGameLaunch.Tap(Key.Enter);
                }

                StandInPlayerFrame();
            }

            Assert.True(halfTime);
            Assert.Equal("Result", view.DebugScreenName);
            // The finished match records 240 regulation seconds in LastResult.
            Assert.Equal(240, Game.LastResult.RegulationSeconds);
            Assert.True(launch.Context.Wallet.CurrentMoney > before);
            Assert.True(launch.Context.LicenceGamePrizes.GetCooldownRemainingSeconds("LIGA98") > 0d);
            // Thirty frames on the result screen come before the Enter that returns to the main
            // menu.
            LicenceGameLaunch.Frames(30);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("MainMenu", view.DebugScreenName);
        }

        /// <summary>
        /// Steps one frame of 0.1 s, three times the 1/30 s that LicenceGameLaunch.Frames uses.
        /// </summary>
        private static void StandInPlayerFrame()
        {
            UnityEngine.StandInPlayer.Frame(0.1f);
        }

        [Fact]
        public void TeamSelectPicksBothClubs()
        {
            OpenLiga98(2);
            LicenceGameLaunch.Tap(Key.Enter);
            LicenceGameLaunch.Tap(Key.RightArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            LicenceGameLaunch.Tap(Key.RightArrow);
            LicenceGameLaunch.Tap(Key.RightArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            LicenceGameLaunch.Tap(Key.Enter);
            // Home: the cursor starts at 0 and one Right picks club 1. Away: two Rights give club
            // 3, so that cursor starts at 1, where the home pick ended. The last Enter confirms
            // the difficulty.
            Assert.Equal(1, Game.Match.Clubs[0]);
            Assert.Equal(3, Game.Match.Clubs[1]);
        }

        [Fact]
        public void DifficultyChosenIsTheCpuSide()
        {
            OpenLiga98(2);
            LicenceGameLaunch.Tap(Key.Enter);
            LicenceGameLaunch.Tap(Key.Enter);
            LicenceGameLaunch.Tap(Key.Enter);
            // On the Difficulty screen, Cursor is the highlighted level cast to Liga98Difficulty.
            // One Down moves off it before Enter, so the match's difficulty must differ from it.
            Liga98Difficulty first = (Liga98Difficulty)Game.Cursor;
            LicenceGameLaunch.Tap(Key.DownArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Match", view.DebugScreenName);
            Assert.NotEqual(first, Game.Difficulty);
        }

        [Fact]
        public void PauseHoldsTheMatchAndQuitClosesTheGame()
        {
            OpenLiga98(2);
            StartMatch();
            LicenceGameLaunch.Frames(10);
            LicenceGameLaunch.Tap(Key.Escape);
            Assert.Equal("Paused", view.DebugScreenName);
            // Match.Tick must hold over 30 paused frames. Up then Enter on the pause menu picks
            // quit, which closes the host outright rather than returning to a menu.
            int tick = Game.Match.Tick;
            LicenceGameLaunch.Frames(30);
            Assert.Equal(tick, Game.Match.Tick);
            LicenceGameLaunch.Tap(Key.UpArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.False(launch.Host.IsOpen);
        }

        [Fact]
        public void SharewareFixesTheClubsAndLocksTheHardestLevel()
        {
            OpenLiga98(1);
            LicenceGameLaunch.Tap(Key.Enter);
            // In the shareware, Right on TeamSelect leaves the home club unchanged. Hard reports
            // locked and Easy does not.
            int home = Game.HomeClub;
            LicenceGameLaunch.Tap(Key.RightArrow);
            Assert.Equal(home, Game.HomeClub);
            Assert.True(Game.DifficultyLocked(Liga98Difficulty.Hard));
            Assert.False(Game.DifficultyLocked(Liga98Difficulty.Easy));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CheatCodesWorkOnlyOnceTheBookletIsUnlocked(bool unlocked)
        {
            OpenLiga98(2);
            // Set before the match starts. The codes are typed straight into the match with no
            // cheat bar, unlike KINGS, and two frames follow each one.
            Game.CheatsUnlockedOverride = () => unlocked;
            StartMatch();
            Keyboard.current.TypeText("topcorner");
            LicenceGameLaunch.Frames(2);
            Keyboard.current.TypeText("balloons");
            LicenceGameLaunch.Frames(2);
            Assert.Equal(unlocked, Game.Cheats.AOn);
            Assert.Equal(unlocked, Game.CheatBigHeads);
        }
    }
}
