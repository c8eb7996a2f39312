namespace InternetCafeIdle
{
    /// <summary>
    /// Right clicks cycle a hidden cell through Flagged and Questioned back to Hidden.
    /// </summary>
    public enum BombdusterCellMark
    {
        Hidden,
        Flagged,
        Questioned,
        Revealed,
    }
}
