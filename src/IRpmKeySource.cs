namespace InternetCafeIdle
{
    /// <summary>
    /// The keys the RPM controller reads each tick: what is held, and what went down since the
    /// last poll.
    /// </summary>
    public interface IRpmKeySource
    {
        bool IsHeld(RpmKey key);

        bool WasPressed(RpmKey key);
    }
}
