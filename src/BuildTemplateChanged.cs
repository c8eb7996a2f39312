namespace InternetCafeIdle
{
    /// <summary>
    /// Published when the saved build template changes.
    /// </summary>
    public readonly struct BuildTemplateChanged
    {
    }
}
