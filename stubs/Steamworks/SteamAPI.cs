// Stand-in for the Steam client API: start-up and callbacks (not Steam itself; see README).
namespace Steamworks
{
    public static class SteamAPI
    {
        /// True once a running client has been joined.
        internal static bool Initialized { get; private set; }

        /// Joins the client; false when no client runs (the stand-in's default).
        public static bool Init()
        {
            Initialized = SteamClientStandIn.IsRunning;
            return Initialized;
        }

        public static void RunCallbacks()
        {
        }

        public static void Shutdown()
        {
            Initialized = false;
        }
    }
}
