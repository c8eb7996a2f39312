namespace InternetCafeIdle
{
    /// <summary>
    /// A door or lift over the map cells C0..C1 by R0..R1 (rows top-down as in the table). It
    /// travels between Low and High at Speed units a second, waits WaitTicks, and needs the key
    /// bits of KeyMask. Switches and triggers reach it by Tag.
    /// </summary>
    public struct CoreMissionMover
    {
        public CoreMoverKind Kind;
        public int C0;
        public int R0;
        public int C1;
        public int R1;
        public float Low;
        public float High;
        public float Speed;
        public int Tag;
        public int KeyMask;
        public int WaitTicks;
        public bool UseActivated;
        public bool AutoReturn;
    }
}
