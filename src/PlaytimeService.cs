using System.Globalization;

namespace InternetCafeIdle
{
    /// <summary>
    /// Real time played: the current session and the lifetime total kept in the save. Both read
    /// the realtime clock passed to BeginSession and Tick.
    /// </summary>
    public sealed class PlaytimeService
    {
        private bool hasSession;
        private double lastRealtime;

        public double TotalSeconds { get; private set; }
        public double SessionSeconds { get; private set; }

        /// <summary>
        /// Starts a new session at the given realtime; the total carries on.
        /// </summary>
        public void BeginSession(double realtimeSinceStartup)
        {
            hasSession = true;
            lastRealtime = realtimeSinceStartup;
            SessionSeconds = 0.0;
        }

        /// <summary>
        /// Adds the realtime passed since the last call. Nothing counts before BeginSession, and a
        /// clock that went backwards adds nothing.
        /// </summary>
        public void Tick(double realtimeSinceStartup)
        {
            if (!hasSession)
            {
                return;
            }

            double delta = realtimeSinceStartup - lastRealtime;
            lastRealtime = realtimeSinceStartup;
            if (delta > 0.0)
            {
                SessionSeconds += delta;
                TotalSeconds += delta;
            }
        }

        /// <summary>
        /// Negative values restore as zero.
        /// </summary>
        public void RestoreTotalSeconds(double totalSeconds)
        {
            TotalSeconds = totalSeconds > 0.0 ? totalSeconds : 0.0;
        }

        /// <summary>
        /// Whole seconds as hours:minutes:seconds, for example 3725 as "1:02:05".
        /// </summary>
        public static string FormatDuration(double seconds)
        {
            long whole = seconds > 0.0 ? (long)seconds : 0L;
            long hours = whole / 3600L;
            long minutes = (whole / 60L) % 60L;
            long rest = whole % 60L;
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", hours, minutes, rest);
        }
    }
}
