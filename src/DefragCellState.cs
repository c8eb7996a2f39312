namespace InternetCafeIdle
{
    /// <summary>
    /// The map view casts a state to a byte to pick its colour, so the values follow the palette:
    /// 0 empty, then blue, cyan, green, red and orange.
    /// </summary>
    public enum DefragCellState : byte
    {
        Free,
        Clean,
        Junk,
        Reading,
        Writing,
        LostCluster,
    }
}
