namespace InternetCafeIdle
{
    /// <summary>
    /// How a file fits the next gap: exactly, with room to spare, split across gaps, or placed at
    /// the data frontier when no gap is left.
    /// </summary>
    public enum DefragFit
    {
        Perfect,
        Partial,
        Split,
        Frontier,
    }
}
