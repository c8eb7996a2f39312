namespace InternetCafeIdle
{
    /// <summary>
    /// The three looks of an edition card: owned, the next purchasable edition, and locked.
    /// </summary>
    public enum LicenceEditionCardState
    {
        Owned,
        Next,
        Locked,
    }
}
