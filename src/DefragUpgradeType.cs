namespace InternetCafeIdle
{
    /// <summary>
    /// The four upgrade tracks. The values index the upgrade tables and the cards, so they must
    /// stay 0..3 in this order.
    /// </summary>
    public enum DefragUpgradeType
    {
        SpindleSpeed,
        SeekTime,
        ReadAheadCache,
        DiskCleanup,
    }
}
