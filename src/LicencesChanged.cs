namespace InternetCafeIdle
{
    /// <summary>
    /// Published when owned licences or their research effects change.
    /// </summary>
    public readonly struct LicencesChanged
    {
    }
}
