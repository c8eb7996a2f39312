/*
 * Drives a Liga98 match to full time with a bot supplying the human side's input, and checks the
 * shareware pay cap. Each tick runs in one order: the bot reads the match and fills an input, the
 * input is set, then the match steps.
 */
using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    public class Liga98MatchTests
    {
        [Fact]
        public void HumanBotPlaysTheCpuToFullTime()
        {
            var match = new Liga98Match(new Liga98MatchSettings { HumanTeam = 0, HalfSeconds = 20f, Seed = 7 });
            var bot = new Liga98HumanBot(7);
            bool sawHalfTime = false;
            // The tick cap ends the loop even if full time never comes, so a stuck match fails the
            // asserts instead of hanging.
            for (int tick = 0; tick < 60 * 120 && match.Phase != Liga98Phase.FullTime; tick++)
            {
                bot.Drive(match, out Liga98Input input);
                match.SetHumanInput(input);
                match.Step();
                sawHalfTime |= match.Phase == Liga98Phase.HalfTime;
            }

            Assert.Equal(Liga98Phase.FullTime, match.Phase);
            Assert.True(sawHalfTime);
            Assert.Equal(2, match.Half);
            Assert.Equal(90, match.DisplayMinute);
            // The first score higher gives 0 and the second higher gives 1. A draw gives -1, so
            // 2-1 gives 0 and 1-1 gives -1.
            int expected = match.Score[0] > match.Score[1] ? 0 : match.Score[1] > match.Score[0] ? 1 : -1;
            Assert.Equal(expected, match.Winner);
        }

        [Theory]
        [InlineData(200, true, 120)]
        [InlineData(90, true, 90)]
        [InlineData(200, false, 200)]
        public void SharewarePaysForTwoMinutesAtMost(int regulationSeconds, bool shareware, int paid)
        {
            // With shareware, 200 seconds are paid as 120 and 90 stay 90. Without shareware, 200
            // stay 200.
            Assert.Equal(paid, Liga98PrizeRule.PaidSeconds(regulationSeconds, shareware));
        }
    }
}
