using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// The desktop apps' rewards in the running game.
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
    }
}
