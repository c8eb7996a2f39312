/*
 * Opens a cafe, advances simulated time with StandInPlayer, and drives desktop app services or
 * their code-built windows, checking wallet, achievement and service state. Windows are created
 * under a new RectTransform GameObject, opened, and given one short frame before their controls
 * are found by name through Find, which also searches inactive children and returns null when
 * nothing matches. The CD player tests share OpenCdPlayer and read playback state from the
 * GameStartupLoopAudioPlayer singleton.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// The desktop apps in the running game: rewards, and the code-built windows' research gates.
    /// </summary>
    [Collection("Engine")]
    public class DesktopAppJobTests
    {
        [Fact]
        public void ABombdusterWinPaysItsRewardOncePerCooldown()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            // 200 frames of 0.5 seconds advance 100 simulated seconds before the first win.
            StandInPlayer.Frames(200, 0.5f);
            BombdusterService bombduster = context.Bombduster;
            double before = context.Wallet.CurrentMoney.ToDouble();

            BombdusterWinResult first = bombduster.ReportWin(BombdusterDifficulty.Easy, 42);
            // A second win right after the first falls inside the cooldown; the test expects 40
            // after 42 to count as a new best.
            BombdusterWinResult second = bombduster.ReportWin(BombdusterDifficulty.Easy, 40);

            Assert.True(first.RewardGranted);
            Assert.Equal(before + first.Reward.ToDouble(), context.Wallet.CurrentMoney.ToDouble(), 3);
            Assert.False(second.RewardGranted);
            Assert.True(second.IsNewBest);
            Assert.True(second.RemainingCooldownSeconds > 0d);
            Assert.True(context.Achievements.IsUnlocked("bomb_squad"));
            // Each frame is 0.5 seconds, so twice the remaining seconds plus 2 frames passes the
            // cooldown: 30.2 seconds gives (int)60.4 + 2 = 62 frames, 31 seconds.
            StandInPlayer.Frames((int)(second.RemainingCooldownSeconds * 2) + 2, 0.5f);
            // A score of 50 is not a better result, yet it still earns the reward once the
            // cooldown has passed.
            Assert.True(bombduster.ReportWin(BombdusterDifficulty.Easy, 50).RewardGranted);
        }

        [Fact]
        public void SolitaireOffersVegasScoringOnlyOnceResearched()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            var layer = new GameObject("Desktop", typeof(RectTransform));
            SolitaireWindowView window = SolitaireWindowView.Create(layer.transform, 0);
            window.Open();
            StandInPlayer.Frame(0.05f);
            Button scoring = FindButton(window, "ScoringButton");
            // Before the research the scoring button is expected to be inactive.
            Assert.False(scoring.gameObject.activeSelf);

            GameStart.ResearchThrough(context, "SolitaireVegas");
            window.Close();
            // The window is closed and reopened after the research, and the button is expected to
            // be active only then.
            window.Open();
            StandInPlayer.Frame(0.05f);
            Assert.True(scoring.gameObject.activeSelf);
            scoring.onClick.Invoke();

            Assert.Equal(SolitaireScoring.Vegas, context.Solitaire.Scoring);
        }

        [Fact]
        public void ANewCafeClosesSolitaireAndSettlesTheVegasHandItShowed()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            GameStart.ResearchThrough(context, "SolitaireVegas");
            var layer = new GameObject("Desktop", typeof(RectTransform));
            SolitaireWindowView window = SolitaireWindowView.Create(layer.transform, 0);
            window.Open();
            StandInPlayer.Frame(0.05f);
            FindButton(window, "ScoringButton").onClick.Invoke();
            // Draw is expected to succeed once Vegas scoring is chosen; the hand is kept to
            // compare against after the new game.
            Assert.True(context.Solitaire.Draw());
            SolitaireGame hand = context.Solitaire.Game;

            Assert.True(InternetCafeGameRoot.Instance.StartNewGameWithCafeName("Other Cafe").Succeeded);

            Assert.False(window.IsVisible);
            // The new cafe is expected to hide the window and replace the solitaire hand with a
            // different instance.
            Assert.NotSame(hand, context.Solitaire.Game);
        }

        [Fact]
        public void ASyveTraBubbleFilledToTenPaysItsShareIntoTheWallet()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            StandInPlayer.Frames(200, 0.5f);
            SyveTraService syveTra = context.SyveTra;
            syveTra.StartNewRun();
            // The payout is previewed after the new run starts and before any buying, to compare
            // against what is paid.
            double expected = syveTra.PreviewMaxedPayout(SyveTraBubbleType.Vellanex).ToDouble();
            double before = context.Wallet.CurrentMoney.ToDouble();
            // Buys when possible and otherwise registers a pop, up to 100000 times, until the
            // bubble is maxed.
            for (int i = 0; i < 100000 && !syveTra.Run.IsBubbleMaxed(SyveTraBubbleType.Vellanex); i++)
            {
                if (!syveTra.TryBuyBubble(SyveTraBubbleType.Vellanex))
                {
                    syveTra.RegisterPop(SyveTraBubbleType.Vellanex);
                }
            }


            Assert.True(expected > 0d);
            Assert.True(syveTra.LastPayout.RewardGranted);
            Assert.Equal(expected, syveTra.PaidThisRun.ToDouble(), 3);
            Assert.Equal(before + expected, context.Wallet.CurrentMoney.ToDouble(), 3);
        }

        [Fact]
        public void TheCdPlayerPlaysTheChosenTrackAndStops()
        {
            CdPlayerWindowView window = OpenCdPlayer();
            // Stop first clears any track already playing.
            FindButton(window, "StopButton").onClick.Invoke();
            FindButton(window, "Track02").onClick.Invoke();
            FindButton(window, "PlayButton").onClick.Invoke();

            Assert.True(GameStartupLoopAudioPlayer.Instance.IsMusicPlaying);
            // The readout shows the track number and elapsed time as mm:ss.
            Assert.Equal("[02] 00:00", Readout(window));
            StandInPlayer.Frames(10, 0.5f);
            // 10 frames of 0.5 seconds is 5 seconds of play.
            Assert.Equal("[02] 00:05", Readout(window));
            FindButton(window, "StopButton").onClick.Invoke();
            StandInPlayer.Frames(4, 0.5f);
            Assert.False(GameStartupLoopAudioPlayer.Instance.IsMusicPlaying);
            // After stopping, the readout is expected to return to 00:00.
            Assert.Equal("[02] 00:00", Readout(window));
        }

        [Fact]
        public void TheCdPlayerStepsThroughItsTracksAndWraps()
        {
            CdPlayerWindowView window = OpenCdPlayer();
            FindButton(window, "NextButton").onClick.Invoke();
            Assert.StartsWith("[02]", Readout(window));
            FindButton(window, "NextButton").onClick.Invoke();
            // With two tracks, Next from track 02 wraps to 01, and Previous wraps back to 02.
            Assert.StartsWith("[01]", Readout(window));
            FindButton(window, "PreviousButton").onClick.Invoke();
            Assert.StartsWith("[02]", Readout(window));
            FindButton(window, "Track01").onClick.Invoke();

            Assert.StartsWith("[01]", Readout(window));
            // CdTrackIndex is zero-based, so track 01 is index 0.
            Assert.Equal(0, GameStartupLoopAudioPlayer.Instance.CdTrackIndex);
        }

        [Fact]
        public void ADelayedMusicStartKeepsTheTrackAndWaits()
        {
            CdPlayerWindowView window = OpenCdPlayer();
            FindButton(window, "Track02").onClick.Invoke();
            FindButton(window, "RepeatButton").onClick.Invoke();
            FindButton(window, "PlayButton").onClick.Invoke();
            StandInPlayer.Frames(2, 0.5f);
            // After the Repeat click the test expects repeat to be off.
            Assert.False(GameStartupLoopAudioPlayer.Instance.CdRepeat);

            GameStartupLoopAudioPlayer.Instance.PlayMusicLoopAfterDelay(3f, 0.5f);
            // Two frames is 1 second, short of the 3-second delay, so the music is expected not to
            // play yet while the track stays at index 1.
            StandInPlayer.Frames(2, 0.5f);

            Assert.Equal(1, GameStartupLoopAudioPlayer.Instance.CdTrackIndex);
            Assert.False(GameStartupLoopAudioPlayer.Instance.IsMusicPlaying);
            // Six more frames bring the total to 4 seconds, past the delay.
            StandInPlayer.Frames(6, 0.5f);
            Assert.True(GameStartupLoopAudioPlayer.Instance.IsMusicPlaying);
            Assert.Equal(1, GameStartupLoopAudioPlayer.Instance.CdTrackIndex);
        }

        /// <summary>The CD player window as the start menu opens it, once researched.</summary>
        private static CdPlayerWindowView OpenCdPlayer()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            GameStart.ResearchThrough(context, "CdPlayer");
            var layer = new GameObject("Desktop", typeof(RectTransform));
            CdPlayerWindowView window = CdPlayerWindowView.Create(layer.transform, 0, null);
            window.Open();
            StandInPlayer.Frame(0.05f);
            return window;
        }

        private static string Readout(CdPlayerWindowView window)
        {
            // Reads the text of the TextMeshPro readout named "Readout".
            return Find<TMPro.TextMeshProUGUI>(window, "Readout").text;
        }

        private static Button FindButton(Component root, string name)
        {
            return Find<Button>(root, name);
        }

        private static T Find<T>(Component root, string name) where T : Component
        {
            // The true argument includes inactive children, so hidden buttons can still be found
            // and checked.
            foreach (T component in root.GetComponentsInChildren<T>(true))
            {
                if (component.name == name)
                {
                    return component;
                }
            }

            return null;
        }
    }
}
