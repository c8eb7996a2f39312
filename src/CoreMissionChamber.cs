namespace InternetCafeIdle
{
    /// <summary>
    /// Where a mission's goal chamber stands: a fractional map position and a facing in degrees.
    /// </summary>
    public sealed class CoreMissionChamber
    {
        public float Col;
        public float Row;
        public float YawDeg;
    }
}
