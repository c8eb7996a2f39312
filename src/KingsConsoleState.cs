namespace InternetCafeIdle
{
    /// <summary>
    /// Everything the console draws from: the stores, the housing, the clock, the command card
    /// and the production queue of the selected building.
    /// </summary>
    public sealed class KingsConsoleState
    {
        public const int QueueSize = KingsSimStats.QueueSize;

        public int Crystals;
        public int Wood;
        public int SupplyUsed;
        public int SupplyMax;
        /// <summary>A negative clock hides the readout.</summary>
        public int ClockSeconds = -1;

        /// <summary>The viewer's upgrades, shown as the bonus on their own soldiers' stats.</summary>
        public int WeaponsLevel;
        public int ArmourLevel;

        public readonly KingsCommandSlot[] Card = new KingsCommandSlot[9];
        public readonly SpaceRtsUnitKind[] Queue = new SpaceRtsUnitKind[QueueSize];
        /// <summary>What each queue slot makes; None falls back to the unit in Queue.</summary>
        public readonly KingsProduct[] QueueProducts = new KingsProduct[QueueSize];
        public int QueueCount;
        public int QueueProgress;
    }
}
