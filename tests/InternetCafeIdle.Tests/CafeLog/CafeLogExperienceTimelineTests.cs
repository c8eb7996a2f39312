using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// The session timeline the director samples: its recovery and degradation sequences become
    /// SessionRecovered and SessionDegraded events.
    /// </summary>
    public class CafeLogExperienceTimelineTests
    {
        [Theory]
        [InlineData(new float[] { 70f, 30f }, 1, 0)]             // fast to slow
        [InlineData(new float[] { 30f, 38f }, 0, 0)]             // slow holds until 40
        [InlineData(new float[] { 30f, 40f }, 0, 1)]             // leaving slow recovers
        [InlineData(new float[] { 50f, 70f, 60f }, 0, 0)]        // fast holds above 59, never slow
        [InlineData(new float[] { 50f, 20f, 70f, 30f }, 2, 1)]
        public void PerformanceBandsRecordDegradationsAndRecoveries(float[] qualities, int degradations, int recoveries)
        {
            var timeline = new CafeLogExperienceTimeline(1, 0, 600f, false);
            for (int i = 0; i < qualities.Length; i++)
            {
                timeline.AddSample(i, 1f, qualities[i], 40, 90, 1, 4, false, false);
            }

            CafeLogExperienceTimelineSnapshot snapshot = timeline.CreateSnapshot(false);
            Assert.Equal(degradations, snapshot.DegradationSequence.Count);
            Assert.Equal(recoveries, snapshot.RecoverySequence.Count);
        }

        [Theory]
        [InlineData(40, 90, 200, 90, 1, 0)]      // ping climbs past 150 ms
        [InlineData(200, 90, 120, 90, 0, 1)]     // back to normal
        [InlineData(40, 90, 40, 50, 1, 0)]       // line quality drops below 60
        [InlineData(120, 80, 40, 90, 0, 0)]      // normal to good is neither
        public void NetworkBandsRecordDegradationsAndRecoveries(int pingBefore, int lineBefore, int pingAfter, int lineAfter, int degradations, int recoveries)
        {
            var timeline = new CafeLogExperienceTimeline(1, 0, 600f, false);
            timeline.AddSample(0d, 1f, 50f, pingBefore, lineBefore, 1, 4, false, false);
            timeline.AddSample(1d, 1f, 50f, pingAfter, lineAfter, 1, 4, false, false);

            CafeLogExperienceTimelineSnapshot snapshot = timeline.CreateSnapshot(false);
            Assert.Equal(degradations, snapshot.DegradationSequence.Count);
            Assert.Equal(recoveries, snapshot.RecoverySequence.Count);
        }
    }
}
