using Xunit;

namespace InternetCafeIdle.Tests
{
    public class CafeWorldPcScreenSizeTests
    {
        /// <summary>
        /// The large screen renderer starts at PC level 6 (Premium); levels 11-15 (DualCpu on) get
        /// the 13x8 frames.
        /// </summary>
        [Theory]
        [InlineData(PcComponentClass.Basic, CafeWorldPcScreenSize.Small)]
        [InlineData(PcComponentClass.Professional, CafeWorldPcScreenSize.Small)]
        [InlineData(PcComponentClass.Premium, CafeWorldPcScreenSize.Medium)]
        [InlineData(PcComponentClass.Quantum, CafeWorldPcScreenSize.Medium)]
        [InlineData(PcComponentClass.DualCpu, CafeWorldPcScreenSize.Large)]
        [InlineData(PcComponentClass.Prototype, CafeWorldPcScreenSize.Large)]
        public void PcLevelPicksTheScreenFamily(PcComponentClass pcClass, CafeWorldPcScreenSize expected)
        {
            Assert.Equal(expected, CafeWorldPcVisualSet.GetScreenSizeForClass(pcClass));
        }
    }
}
