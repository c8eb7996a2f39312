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
        private LicenceGameLaunch launch;
        private KingsGameView view;

        /// <summary>Edition 1 is the shareware, 2 the full game; leaves the main menu showing.</summary>
        private void OpenKings(int edition)
        {
            launch = LicenceGameLaunch.OpenToMainMenu("KINGS", edition);
            view = launch.Game<KingsGameView>();
            view.DebugSeed = 1001;
        }

        /// <summary>Skirmish, then Start on the setup card (its default row).</summary>
        private void StartSkirmish()
        {
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Setup", view.DebugScreenName);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Match", view.DebugScreenName);
        }

        /// <summary>Runs the match fast for at least the given active seconds, the camera
        /// scrolled now and then so the player counts as at play.</summary>
        private void PlayActively(int activeSeconds)
        {
            view.DebugStepMultiplier = 20;
            Key[] scroll = { Key.RightArrow, Key.DownArrow, Key.LeftArrow, Key.UpArrow };
            for (int i = 0; i < 4000 && view.DebugCommander.ActiveSeconds < activeSeconds; i++)
            {
                LicenceGameLaunch.Tap(scroll[(i / 10) % 4]);
            }

            view.DebugStepMultiplier = 1;
            Assert.True(view.DebugCommander.ActiveSeconds >= activeSeconds);
        }

        /// <summary>Pause card, surrender row (row 2 with the cheats row not listed), Yes.</summary>
        private void Surrender()
        {
            LicenceGameLaunch.Tap(Key.Escape);
            Assert.Equal("Pause", view.DebugScreenName);
            LicenceGameLaunch.Tap(Key.DownArrow);
            LicenceGameLaunch.Tap(Key.DownArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("SurrenderConfirm", view.DebugScreenName);
            LicenceGameLaunch.Tap(Key.UpArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal("Result", view.DebugScreenName);
        }

        [Fact]
        public void SurrenderAfterThreeMinutesEndsInDefeatAndPaysThePrize()
        {
            OpenKings(2);
            StartSkirmish();
            BigDouble before = launch.Context.Wallet.CurrentMoney;
            PlayActively(KingsPrizeRule.MinSurrenderSeconds);
            Surrender();
            Assert.False(view.DebugLastResult.HumanWon);
            Assert.True(launch.Context.Wallet.CurrentMoney > before);
            Assert.True(launch.Context.LicenceGamePrizes.GetCooldownRemainingSeconds("Kings") > 0d);
        }
    }
}
