using System;
using Steamworks;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Achievement backend on the Steam client API. The client hands over the user's stats at
    /// start-up, so they are ready as soon as the API is joined.
    /// </summary>
    public sealed class SteamworksAchievementBackend : ISteamAchievementBackend, IDisposable
    {
        private bool disposed;

        private SteamworksAchievementBackend()
        {
        }

        public bool IsAvailable => !disposed;
        public bool StatsReady => !disposed;

        /// <returns>The joined backend, or null when no Steam client runs or it fails to start.</returns>
        public static SteamworksAchievementBackend TryCreate()
        {
            try
            {
                if (!SteamAPI.Init())
                {
                    Debug.Log("[Steam] No Steam client; achievements stay local.");
                    return null;
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[Steam] Steam API failed to start: " + exception.Message);
                return null;
            }

            return new SteamworksAchievementBackend();
        }

        public void RunCallbacks()
        {
            if (!disposed)
            {
                SteamAPI.RunCallbacks();
            }
        }

        public bool TryGetAchievement(string apiName, out bool achieved)
        {
            achieved = false;
            return !disposed && SteamUserStats.GetAchievement(apiName, out achieved);
        }

        public bool SetAchievement(string apiName)
        {
            return !disposed && SteamUserStats.SetAchievement(apiName);
        }

        public bool StoreStats()
        {
            return !disposed && SteamUserStats.StoreStats();
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            SteamAPI.Shutdown();
        }
    }
}
