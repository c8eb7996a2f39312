using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>A match against the CPU through the session every game mode plays it with.</summary>
    public class Dunk98MatchTests
    {
        private static Dunk98MatchSession NewSession(uint seed, int humanTeam = 0)
        {
            var settings = new Dunk98MatchSettings
            {
                Home = Dunk98Teams.All[0],
                Away = Dunk98Teams.All[1],
                QuarterSeconds = 20f,
                HumanTeam = humanTeam,
                Seed = seed,
            };
            return new Dunk98MatchSession(settings, Dunk98MatchPresenter.TimingsFromClips(), Dunk98Raster.DefaultWidth);
        }

        /// <summary>Plays as the mode does, 30 frames a second with period breaks cleared; every
        /// tenth frame is drawn when asked.</summary>
        private static void PlayToFinal(Dunk98MatchSession session, bool draw)
        {
            var keys = new Dunk98Keys { IgnoreKeyboard = true };
            for (int frame = 0; frame < 30 * 60 * 10 && !session.FinalReached; frame++)
            {
                session.Advance(1f / 30f, m => new Dunk98Input(), keys, null);
                session.PeriodBreakPending = false;
                if (draw && frame % 10 == 0)
                {
                    session.Draw();
                }
            }
        }

        [Fact]
        public void MatchAgainstTheCpuPlaysToItsResult()
        {
            Dunk98MatchSession session = NewSession(7);

            PlayToFinal(session, true);

            Dunk98Match match = session.Match;
            Assert.True(session.FinalReached);
            Assert.Equal(Dunk98MatchPhase.Final, match.Phase);
            Assert.True(match.Period >= match.Settings.Periods);
            Assert.NotEqual(match.Score[0], match.Score[1]);
            Assert.Equal(match.Score[0] > match.Score[1] ? 0 : 1, match.Winner);
            Assert.Equal(match.Score[0], match.Stats[0].Points);
            Assert.Equal(match.Score[1], match.Stats[1].Points);
            Assert.True(match.Stats[0].FieldGoalsMade + match.Stats[1].FieldGoalsMade > 0);
            Assert.True(session.Renderer.Raster.TrianglesDrawn > 0);
        }

        [Fact]
        public void SeedDecidesTheMatch()
        {
            Dunk98MatchSession a = NewSession(3, -1), b = NewSession(3, -1), c = NewSession(4, -1);
            for (int i = 0; i < 60 * 40; i++)
            {
                a.Match.Step();
                b.Match.Step();
                c.Match.Step();
            }

            Assert.Equal(a.Match.StateHash(), b.Match.StateHash());
            Assert.NotEqual(a.Match.StateHash(), c.Match.StateHash());
        }

        [Fact]
        public void ScoringCheatMakesEveryShotOfTheHumanTeamFall()
        {
            Dunk98MatchSession session = NewSession(11, -1);
            session.Match.CheatScoreTeam = 0;

            PlayToFinal(session, false);

            Dunk98TeamStats cheating = session.Match.Stats[0];
            Assert.True(cheating.FieldGoalsAttempted > 0);
            Assert.Equal(cheating.FieldGoalsAttempted, cheating.FieldGoalsMade);
            Assert.True(session.Match.Stats[1].FieldGoalsMade < session.Match.Stats[1].FieldGoalsAttempted);
        }
    }
}
