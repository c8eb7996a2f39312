namespace InternetCafeIdle
{
    /// <summary>The period facts the cafe log may mention, read into each context snapshot.</summary>
    public interface ICafeLogDirectorLoreProvider
    {
        CafeLogLoreFact GetKnownLore();
    }
}
