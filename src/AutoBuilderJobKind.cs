namespace InternetCafeIdle
{
    /// <summary>
    /// What an auto builder job installs. Saved as its int value.
    /// </summary>
    public enum AutoBuilderJobKind
    {
        Part,
        ReadyPc
    }
}
