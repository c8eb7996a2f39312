namespace InternetCafeIdle
{
    using Numbers;

    /// <summary>Static, non-persisted source of truth for the four Disk Defrag upgrade tracks.</summary>
    public static class DefragUpgrades
    {
        /// <summary>
        /// Count matches the four entries of KeyStems and the four rows of CostsMegabytes; Index
        /// maps any enum value outside 0-3 to 0, so both arrays stay in range.
        /// </summary>
        public const int Count = 4;
        /// <summary>
        /// Effect tables hold one entry per level 0..MaxLevel (six entries). Cost rows hold
        /// MaxLevel entries, one per purchase from level n to n+1.
        /// </summary>
        public const int MaxLevel = 5;
        public const int BaseMaxLevel = 4;

        static readonly int[] SpindleRpm = { 3600, 4500, 5400, 7200, 10000, 12800 };
        static readonly float[] SecondsPerAverageFile = { 0.80f, 0.64f, 0.50f, 0.38f, 0.28f, 0.18f };
        static readonly int[] SeekMilliseconds = { 28, 22, 17, 12, 9, 6 };
        static readonly float[] SeekSeconds = { 0.30f, 0.24f, 0.19f, 0.14f, 0.10f, 0.06f };
        static readonly int[] CacheKilobytes = { 64, 128, 256, 512, 1024, 2048 };
        static readonly int[] CacheFiles = { 1, 2, 3, 4, 5, 6 };
        static readonly float[] CleanupMultipliers = { 1.0f, 1.20f, 1.45f, 1.75f, 2.15f, 2.55f };
        /// <summary>
        /// Rows follow the enum order through Index. Entry n is the price of going from level n to
        /// n+1, so the last entry buys level 5.
        /// </summary>
        static readonly double[][] CostsMegabytes =
        {
            new[] { 2048d, 8192d, 32768d, 131072d, 2097152d },
            new[] { 3072d, 12288d, 49152d, 196608d, 4194304d },
            new[] { 4096d, 16384d, 65536d, 262144d, 6291456d },
            new[] { 6144d, 24576d, 98304d, 393216d, 8388608d },
        };
        static readonly string[] KeyStems = { "spindle", "seek", "cache", "cleanup" };

        /// <summary>Stable, localization-owned name key for <paramref name="type"/>.</summary>
        public static string GetNameKey(DefragUpgradeType type) => "defrag.upgrade." + KeyStems[Index(type)] + ".name";

        /// <summary>Stable, localization-owned description key for <paramref name="type"/>.</summary>
        public static string GetDescriptionKey(DefragUpgradeType type) => "defrag.upgrade." + KeyStems[Index(type)] + ".description";

        /// <summary>Megabyte cost of buying level <c>currentLevel + 1</c>, or zero once maxed.</summary>
        public static BigDouble GetCostMegabytes(DefragUpgradeType type, int currentLevel)
        {
            // A negative or maxed level returns zero, which means there is nothing to buy. The
            // check also keeps the index inside the five-entry row.
            if (currentLevel < 0 || currentLevel >= MaxLevel)
            {
                return BigDouble.Zero;
            }

            return new BigDouble(CostsMegabytes[Index(type)][currentLevel]);
        }

        /// <summary>Defrag seconds per average file for a given spindle level (clamped to the table).</summary>
        public static float GetSecondsPerAverageFile(int spindleLevel) => SecondsPerAverageFile[ClampLevel(spindleLevel)];

        /// <summary>Seek time in seconds for a given seek level (clamped to the table).</summary>
        public static float GetSeekSeconds(int seekLevel) => SeekSeconds[ClampLevel(seekLevel)];

        /// <summary>Average files the read-ahead cache can satisfy for a given cache level.</summary>
        public static int GetCacheFiles(int cacheLevel) => CacheFiles[ClampLevel(cacheLevel)];

        /// <summary>Progress multiplier the cleanup level contributes onto every resource mode.</summary>
        public static float GetCleanupMultiplier(int cleanupLevel) => CleanupMultipliers[ClampLevel(cleanupLevel)];

        /// <summary>Bounded UI display string for a track's level-N numeric effect.</summary>
        public static string FormatSpec(DefragUpgradeType type, int level)
        {
            int clamped = ClampLevel(level);
            switch (type)
            {
                case DefragUpgradeType.SpindleSpeed:
                    return Loc.Format("defrag.upgrade.spec.rpm", RegionalFormat.FormatInteger(SpindleRpm[clamped]));
                case DefragUpgradeType.SeekTime:
                    return Loc.Format("defrag.upgrade.spec.ms", RegionalFormat.FormatInteger(SeekMilliseconds[clamped]));
                case DefragUpgradeType.ReadAheadCache:
                    // The table is in kilobytes and dividing by 1024 gives megabytes: 2048 KB
                    // becomes 2, 64 KB becomes 0.0625.
                    return DefragDisplayFormat.FormatDataSize(new BigDouble(CacheKilobytes[clamped] / 1024d));
                default:
                    // This default branch handles cleanup and any unknown type. The multiplier is
                    // shown as a percent, so 1.45 displays as "145%".
                    return RegionalFormat.FormatRatioAsPercent(CleanupMultipliers[clamped], 0, 0);
            }
        }

        /// <summary>Clamps a level into the valid 0-5 range.</summary>
        public static int ClampLevel(int level) => level < 0 ? 0 : (level > MaxLevel ? MaxLevel : level);

        static int Index(DefragUpgradeType type)
        {
            int raw = (int)type;
            // An undefined enum value falls back to the first track, so a bad cast yields spindle
            // keys and costs instead of throwing.
            return raw < 0 || raw >= Count ? 0 : raw;
        }
    }
}
