namespace InternetCafeIdle
{
    /// <summary>
    /// One goal of a mission: Text completes its text key, Col and Row mark it on the map, Kind
    /// and Arg say when it is met, and C0..C1 by R0..R1 is the area of an Area goal.
    /// </summary>
    public struct CoreMissionObjective
    {
        public string Text;
        public int Col;
        public int Row;
        public Shooter98GameObjectiveKind Kind;
        public int Arg;
        public int C0;
        public int R0;
        public int C1;
        public int R1;
    }
}
