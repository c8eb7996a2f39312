/*
 * Opens a cafe and runs 1200 frames of 0.5, then drains the log queue. Every dequeued line must
 * have a definition id, and at least one must be a customer line with a speaker name.
 */
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// The cafe log in the running game: customers' sessions become log lines with speakers.
    /// </summary>
    [Collection("Engine")]
    public class CafeLogRunningGameTests
    {
        [Fact]
        public void LinesWithSpeakersComeOutOfARunningCafe()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();

            StandInPlayer.Frames(1200, 0.5f);

            int customerLines = 0;
            while (context.CafeLog.TryDequeueMessage(out CafeLogMessageDescriptor line))
            {
                Assert.False(string.IsNullOrEmpty(line.DefinitionId));
                if (line.Channel == CafeLogChannel.Customer && !string.IsNullOrEmpty(line.SpeakerName))
                {
                    customerLines++;
                }
            }

            Assert.True(customerLines > 0);
        }
    }
}
