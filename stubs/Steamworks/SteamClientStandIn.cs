// The stand-in's own control of the Steam client, for the host and tests (not Steam API).
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamClientStandIn
    {
        private static HashSet<string> definedAchievements;

        /// No client runs until Start.
        public static bool IsRunning { get; private set; }

        /// Achievements set on the client; StoredAchieved holds those sent by StoreStats.
        public static HashSet<string> Achieved { get; } = new HashSet<string>();
        public static HashSet<string> StoredAchieved { get; } = new HashSet<string>();

        /// Starts a signed-in client. With achievement names, only those exist for the app;
        /// without, every name does.
        public static void Start(IEnumerable<string> achievementNames = null)
        {
            IsRunning = true;
            definedAchievements = achievementNames != null ? new HashSet<string>(achievementNames) : null;
            Achieved.Clear();
            StoredAchieved.Clear();
        }

        public static void Stop()
        {
            IsRunning = false;
            SteamAPI.Shutdown();
        }

        internal static bool Defined(string name)
        {
            return definedAchievements == null || definedAchievements.Contains(name);
        }
    }
}
