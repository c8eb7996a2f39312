namespace InternetCafeIdle
{
    /// <summary>Static, non-persisted franchise expansion region authored by a balance owner.</summary>
    public sealed class FranchiseRegionDefinition
    {
        /// <summary>Stable region key used to derive its localization key.</summary>
        public string Key { get; }

        /// <summary>Localization key for the region's display name, derived as <c>franchise.region.{lowercased key}</c>.</summary>
        public string NameKey
        {
            // The key must be non-null. Invariant lowering keeps the key independent of device
            // culture: "RestOfWorld" becomes "franchise.region.restofworld".
            get { return "franchise.region." + Key.ToLowerInvariant(); }
        }

        /// <summary>Multiplier this region contributes to the next-branch open cost, independent of city.</summary>
        public double OpenCostFactor { get; }

        /// <summary>Creates a region definition. The catalog is the only intended caller.</summary>
        public FranchiseRegionDefinition(string key, double openCostFactor)
        {
            // Stored without validation; a null key only fails later, when NameKey is read.
            this.Key = key;
            this.OpenCostFactor = openCostFactor;
        }
    }

    /// <summary>Static, non-persisted franchise city authored by balance owns. Never player-editable or persisted.</summary>
    public sealed class FranchiseCityDefinition
    {
        /// <summary>Stable city key used for save data and runtime lookup.</summary>
        public string Key { get; }

        /// <summary>The region key this city belongs to.</summary>
        public string RegionKey { get; }

        /// <summary>Latitude (-90 to 90), authored for map placement only - never used in economy math.</summary>
        public double Latitude { get; }

        /// <summary>Longitude (-180 to 180), authored for map placement only - never used in economy math.</summary>
        public double Longitude { get; }

        /// <summary>Map anchor X derived directly from <see cref="Longitude"/>.</summary>
        public float MapX { get { return (float)((this.Longitude + 180d) / 360d); } }

        /// <summary>Map anchor Y derived directly from <see cref="Latitude"/>.</summary>
        public float MapY { get { return (float)((90d - this.Latitude) / 180d); } }

        /// <summary>Localization key for the branch display name, derived as <c>franchise.city.{lowercased key}</c>. Never build UI text from this string.</summary>
        public string NameKey
        {
            // "NewYork" becomes "franchise.city.newyork".
            get { return "franchise.city." + Key.ToLowerInvariant(); }
        }

        /// <summary>Localization key for the city tooltip, derived as <c>{NameKey}.tooltip</c>.</summary>
        public string TooltipKey
        {
            // For example "franchise.city.newyork.tooltip".
            get { return NameKey + ".tooltip"; }
        }

        /// <summary>Authored additive share-gain, never negative and never a max share.</summary>
        public double BaseShare { get; }

        /// <summary>Creates a city definition. The catalog is the only intended caller.</summary>
        public FranchiseCityDefinition(string key, string regionKey, double latitude, double longitude, double baseShare)
        {
            this.Key = key;
            this.RegionKey = regionKey;
            // Not clamped. MapX and MapY fall in 0-1 only for in-range values: London (51, 0)
            // gives X 0.5 and Y about 0.217, with 0 at the top.
            this.Latitude = latitude;
            this.Longitude = longitude;
            this.BaseShare = baseShare;
        }
    }
}
