namespace InternetCafeIdle
{
    /// <summary>
    /// What the auto builder is doing right now.
    /// </summary>
    public enum AutoBuilderStatus
    {
        Locked,
        Paused,
        Installing,
        SavingUp,
        NothingToDo
    }
}
