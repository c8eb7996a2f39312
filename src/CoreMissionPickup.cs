namespace InternetCafeIdle
{
    /// <summary>
    /// A pickup at a fractional map position. Skills is a mask of CoreLevelMission.SkillBit
    /// values: the pickup is placed only on the difficulties whose bit is set.
    /// </summary>
    public struct CoreMissionPickup
    {
        public Shooter98PickupKind Kind;
        public int Amount;
        public int Arg;
        public float Col;
        public float Row;
        public int Skills;
    }
}
