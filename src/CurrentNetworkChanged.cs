/*
 * Immutable payload describing a switch of the active network connection: the definition before
 * and after the switch, plus capacity, median ping and line quality values that the constructor
 * stores unchanged.
 */
namespace InternetCafeIdle
{
    public readonly struct CurrentNetworkChanged
    {
        public NetworkConnectionDefinition PreviousNetwork { get; }
        public NetworkConnectionDefinition CurrentNetwork { get; }
        public int NetworkCapacity { get; }
        public int MedianPingMs { get; }
        public int LineQualityPercent { get; }

        public CurrentNetworkChanged(
            NetworkConnectionDefinition previousNetwork,
            NetworkConnectionDefinition currentNetwork,
            int networkCapacity,
            int medianPingMs,
            int lineQualityPercent)
        {
            PreviousNetwork = previousNetwork;
            CurrentNetwork = currentNetwork;
            NetworkCapacity = networkCapacity;
            MedianPingMs = medianPingMs;
            LineQualityPercent = lineQualityPercent;
        }
    }
}
