namespace InternetCafeIdle
{
    /// <summary>
    /// The achievement calls SteamAchievementBridge makes on the Steam client.
    /// </summary>
    public interface ISteamAchievementBackend
    {
        /// <summary>
        /// The client is running and signed in.
        /// </summary>
        bool IsAvailable { get; }

        /// <summary>
        /// The user's stats and achievements have been received, so they can be read and set.
        /// </summary>
        bool StatsReady { get; }

        bool TryGetAchievement(string apiName, out bool achieved);

        bool SetAchievement(string apiName);

        /// <summary>
        /// Sends the changed stats and achievements to the server.
        /// </summary>
        bool StoreStats();
    }
}
