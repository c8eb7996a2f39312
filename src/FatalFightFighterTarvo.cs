namespace InternetCafeIdle
{
    /// <summary>
    /// The kickboxer. Tarvo has no model or clips of its own yet: it fights in Iska's body and
    /// clips, and so on Iska's throw path, under its own id, name and move numbers.
    /// </summary>
    public static class FatalFightFighterTarvo
    {
        public static readonly float[] ThrowVictimX = FatalFightFighterIska.ThrowVictimX;
        public static readonly float[] ThrowVictimY = FatalFightFighterIska.ThrowVictimY;
        public static readonly int[] ThrowVictimFacing = FatalFightFighterIska.ThrowVictimFacing;

        public static FatalFightFighterDef Create()
        {
            return FatalFightFighterDef.Wearing("tarvo", "TARVO", FatalFightFighterIska.Create());
        }
    }
}
