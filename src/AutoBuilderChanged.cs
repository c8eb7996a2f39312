namespace InternetCafeIdle
{
    /// <summary>
    /// Published when the auto builder's state, settings or jobs change.
    /// </summary>
    public readonly struct AutoBuilderChanged
    {
    }
}
