namespace InternetCafeIdle
{
    /// <summary>The Easy teaching hints; None shows nothing.</summary>
    public enum KingsHint : byte
    {
        None,
        IdleWorkers,
        TimberForHall,
        CottagesFull,
        FoesInSight
    }
}
