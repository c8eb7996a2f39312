namespace InternetCafeIdle
{
    /// <summary>Where the game controller reads its keys: held now, and pressed since the last read.</summary>
    public interface IFatalFightKeySource
    {
        bool IsHeld(FatalFightKey key);

        bool WasPressed(FatalFightKey key);
    }
}
