namespace InternetCafeIdle
{
    /// <summary>
    /// A prop at a fractional map position, turned YawDeg degrees and raised DY above the floor
    /// under it (negative sinks it). Burning props carry a fire.
    /// </summary>
    public struct CoreMissionProp
    {
        public CorePropKind Kind;
        public float Col;
        public float Row;
        public float YawDeg;
        public bool Burning;
        public float DY;
    }
}
