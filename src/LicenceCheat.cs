namespace InternetCafeIdle
{
    /// <summary>
    /// The two cheats each licence game has, typed as words once the Cheat Booklet is researched.
    /// None is the zero default and means no cheat was typed.
    /// </summary>
    public enum LicenceCheat
    {
        None,
        A,
        B,
    }
}
