namespace InternetCafeIdle
{
    /// <summary>
    /// Which job the auto builder plans first. Saved as its int value.
    /// </summary>
    public enum AutoBuilderOrder
    {
        WeakestPcFirst,
        CheapestPartFirst
    }
}
