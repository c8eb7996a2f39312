// Stand-in for the Steam client API: the user's achievements (not Steam itself; see README).
namespace Steamworks
{
    public static class SteamUserStats
    {
        /// False when the client is not joined or the name is not an achievement of the app.
        public static bool GetAchievement(string name, out bool achieved)
        {
            achieved = false;
            if (!SteamAPI.Initialized || name == null || !SteamClientStandIn.Defined(name))
            {
                return false;
            }

            achieved = SteamClientStandIn.Achieved.Contains(name);
            return true;
        }

        public static bool SetAchievement(string name)
        {
            if (!SteamAPI.Initialized || name == null || !SteamClientStandIn.Defined(name))
            {
                return false;
            }

            SteamClientStandIn.Achieved.Add(name);
            return true;
        }

        /// Sends the set achievements; false when the client is not joined.
        public static bool StoreStats()
        {
            if (!SteamAPI.Initialized)
            {
                return false;
            }

            SteamClientStandIn.StoredAchieved.Clear();
            SteamClientStandIn.StoredAchieved.UnionWith(SteamClientStandIn.Achieved);
            return true;
        }
    }
}
