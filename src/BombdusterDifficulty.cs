namespace InternetCafeIdle
{
    /// <summary>
    /// The three fixed boards index the per-difficulty best times and cooldowns, so they must
    /// stay 0..2. Custom comes after them and has no slot of its own.
    /// </summary>
    public enum BombdusterDifficulty
    {
        Easy,
        Medium,
        Hard,
        Custom,
    }
}
