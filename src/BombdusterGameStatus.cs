namespace InternetCafeIdle
{
    /// <summary>
    /// Ready until the first reveal places the mines, then Playing until the board is won or lost.
    /// </summary>
    public enum BombdusterGameStatus
    {
        Ready,
        Playing,
        Won,
        Lost,
    }
}
