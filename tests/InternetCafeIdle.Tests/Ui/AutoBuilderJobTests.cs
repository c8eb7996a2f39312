/*
 * Checks in a freshly opened cafe that AutoBuilder settings are ignored while it is locked and
 * apply once research through DebugExeScript unlocks it.
 */
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// The AutoBuilder in the running game: locked until researched, then its share and pause
    /// take effect.
    /// </summary>
    [Collection("Engine")]
    public class AutoBuilderJobTests
    {
        [Fact]
        public void ItsSettingsTakeEffectOnlyOnceResearched()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            AutoBuilderService builder = context.AutoBuilder;
            int share = builder.SharePercent;
            // While the builder is locked, both calls leave no trace: status stays Locked and the
            // share is unchanged.
            builder.SetSharePercent(share + 10);
            builder.SetPaused(true);
            Assert.Equal(AutoBuilderStatus.Locked, builder.Status);
            Assert.Equal(share, builder.SharePercent);

            GameStart.ResearchThrough(context, "DebugExeScript");
            builder.SetSharePercent(share + 10);
            builder.SetPaused(true);

            Assert.Equal(share + 10, builder.SharePercent);
            Assert.Equal(AutoBuilderStatus.Paused, builder.Status);
            // Unpausing need only leave the Paused status; the status it moves to is not pinned.
            builder.SetPaused(false);
            Assert.NotEqual(AutoBuilderStatus.Paused, builder.Status);
        }
    }
}
