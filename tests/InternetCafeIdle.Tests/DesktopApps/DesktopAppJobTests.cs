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
            StandInPlayer.Frames(200, 0.5f);
            BombdusterService bombduster = context.Bombduster;
            double before = context.Wallet.CurrentMoney.ToDouble();

            BombdusterWinResult first = bombduster.ReportWin(BombdusterDifficulty.Easy, 42);
            BombdusterWinResult second = bombduster.ReportWin(BombdusterDifficulty.Easy, 40);

            Assert.True(first.RewardGranted);
            Assert.Equal(before + first.Reward.ToDouble(), context.Wallet.CurrentMoney.ToDouble(), 3);
            Assert.False(second.RewardGranted);
            Assert.True(second.IsNewBest);
            Assert.True(second.RemainingCooldownSeconds > 0d);
            Assert.True(context.Achievements.IsUnlocked("bomb_squad"));
            StandInPlayer.Frames((int)(second.RemainingCooldownSeconds * 2) + 2, 0.5f);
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
            Assert.False(scoring.gameObject.activeSelf);

            GameStart.ResearchThrough(context, "SolitaireVegas");
            window.Close();
            window.Open();
            StandInPlayer.Frame(0.05f);
            Assert.True(scoring.gameObject.activeSelf);
            scoring.onClick.Invoke();

            Assert.Equal(SolitaireScoring.Vegas, context.Solitaire.Scoring);
        }

        [Fact]
        public void ASyveTraBubbleFilledToTenPaysItsShareIntoTheWallet()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            StandInPlayer.Frames(200, 0.5f);
            SyveTraService syveTra = context.SyveTra;
            syveTra.StartNewRun();
            double expected = syveTra.PreviewMaxedPayout(SyveTraBubbleType.Vellanex).ToDouble();
            double before = context.Wallet.CurrentMoney.ToDouble();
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

        private static Button FindButton(Component root, string name)
        {
            foreach (Button button in root.GetComponentsInChildren<Button>(true))
            {
                if (button.name == name)
                {
                    return button;
                }
            }

            return null;
        }
    }
}
