namespace InternetCafeIdle
{
    /// <summary>
    /// Per-cell flags of a Shooter98 level grid, distinct powers of two combined in the level's Flags.
    /// </summary>
    public static class Shooter98CellFlags
    {
        /// <summary>Open to the sky: no ceiling.</summary>
        public const int Sky = 1;

        /// <summary>A wall cell: blocks movement and shots.</summary>
        public const int Solid = 2;
    }
}
