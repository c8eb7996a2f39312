namespace InternetCafeIdle
{
    /// <summary>
    /// The settings of one race that the select screen and the race read: laps, the time cap, the
    /// player's grid slot and the CPU level.
    /// </summary>
    public sealed class RpmRaceOptions
    {
        /// <summary>Laps to the flag; a car finishes on its crossing after this many.</summary>
        public int LapCount = 3;

        /// <summary>Racing ticks before the race is called on time: ten minutes at 60 a second.</summary>
        public int CapTicks = 10 * 60 * RpmRace.TicksPerSecond;

        /// <summary>The player's slot on the grid, 0 at the front to 3 at the back.</summary>
        public int PlayerGridSlot = RpmRace.CarCount - 1;

        /// <summary>The rivals' level; the race takes it at Start.</summary>
        public RpmCpuLevel CpuLevel;
    }
}
