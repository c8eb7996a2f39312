namespace InternetCafeIdle
{
    /// <summary>
    /// The keys the LIGA 98 controller reads each tick: what is held, and what went down since the
    /// last poll.
    /// </summary>
    public interface ILiga98KeySource
    {
        bool IsHeld(Liga98Key key);

        bool WasPressed(Liga98Key key);
    }
}
