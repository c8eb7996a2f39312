namespace InternetCafeIdle
{
    /// <summary>
    /// The boxer. Grist has no model or clips of its own yet: it fights in Braka's body and
    /// clips, and so on Braka's throw path, under its own id, name and move numbers.
    /// </summary>
    public static class FatalFightFighterGrist
    {
        public static readonly float[] ThrowVictimX = FatalFightFighterBraka.ThrowVictimX;
        public static readonly float[] ThrowVictimY = FatalFightFighterBraka.ThrowVictimY;
        public static readonly int[] ThrowVictimFacing = FatalFightFighterBraka.ThrowVictimFacing;

        public static FatalFightFighterDef Create()
        {
            return FatalFightFighterDef.Wearing("grist", "GRIST", FatalFightFighterBraka.Create());
        }
    }
}
