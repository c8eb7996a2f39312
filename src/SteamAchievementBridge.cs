using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Wires a root's achievement registry to a Steam backend: every established
    /// unlock is set on Steam, whether it came from an event or a persisted save,
    /// and the shared stats are stored when a sync left unsaved changes. A newly
    /// bound context (relaunch/profile swap) is pushed in full, so the Steam
    /// overlay never diverges from the local registry.
    /// </summary>
    public sealed class SteamAchievementBridge : IDisposable
    {
        const float SyncCheckIntervalSeconds = 1f;
        const float StoreIntervalSeconds = 5f;
        const int MaxStoreAttempts = 3;

        readonly ISteamAchievementBackend backend;
        /// <summary>
        /// Ids are added before SetAchievement, so a rejected id is not tried again this session;
        /// Bind does not clear this set.
        /// </summary>
        readonly HashSet<string> handled = new HashSet<string>(StringComparer.Ordinal);
        InternetCafeGameContext context;
        IDisposable unlockedSubscription;
        bool statsWereReady;
        bool storeRequested;
        int storeAttempts;
        float storeCooldownSeconds;
        /// <summary>
        /// -1 never matches a real count, so the next check always scans.
        /// </summary>
        int syncedUnlockedCount = -1;
        float syncTimerSeconds;
        bool rejectedLogged;
        bool firstPushLogged;

        bool CanPush { get { return backend != null && backend.IsAvailable && backend.StatsReady; } }

        /// <param name="backend">May be null.</param>
        public SteamAchievementBridge(ISteamAchievementBackend backend)
        {
            this.backend = backend;
        }

        /// <summary>
        /// Starts following a context. Already-unlocked entries are (idempotently)
        /// re-pushed once Steam's stats are ready - which also covers relaunching
        /// into a different local profile.
        /// </summary>
        public void Bind(InternetCafeGameContext newContext)
        {
            unlockedSubscription?.Dispose();
            unlockedSubscription = null;
            context = newContext;
            syncedUnlockedCount = -1;
            // Starting at the interval makes the first Tick with ready stats scan at once.
            syncTimerSeconds = SyncCheckIntervalSeconds; // scan right away when stats are already ready
            if (backend == null || newContext == null)
                return;

            unlockedSubscription = newContext.Events.Subscribe<AchievementUnlocked>(OnAchievementUnlocked);
        }

        public void Tick(float deltaSeconds)
        {
            if (backend == null || !backend.IsAvailable)
                return;

            // The cooldown keeps running while stats are not ready.
            storeCooldownSeconds = Mathf.Max(0f, storeCooldownSeconds - deltaSeconds);
            if (!backend.StatsReady)
                return; // wait until the stats are ready

            // Never reset, so this one-time rescan happens only on the first readiness.
            if (!statsWereReady)
            {
                statsWereReady = true;
                syncedUnlockedCount = -1; // stats just became valid: scan immediately, once
                syncTimerSeconds = SyncCheckIntervalSeconds;
            }

            syncTimerSeconds += deltaSeconds;
            if (context != null && syncTimerSeconds >= SyncCheckIntervalSeconds)
            {
                syncTimerSeconds = 0f;
                int unlocked = context.Achievements.UnlockedCount;
                // A full scan runs only when the local unlocked count changes.
                if (unlocked != syncedUnlockedCount)
                {
                    SyncAll();
                    syncedUnlockedCount = unlocked;
                }
            }

            if (storeRequested && storeCooldownSeconds <= 0f)
                Store();
        }

        /// <summary>Best-effort synchronous persistence, e.g. on application pause.</summary>
        public void Flush()
        {
            // Ignores the cooldown and attempt limit and tries once; a failed store is not
            // retried.
            if (storeRequested && CanPush)
            {
                storeRequested = false;
                backend.StoreStats();
            }
        }

        public void Dispose()
        {
            Flush();
            unlockedSubscription?.Dispose();
            unlockedSubscription = null;
            context = null;
        }

        void OnAchievementUnlocked(AchievementUnlocked unlocked)
        {
            // Unlocks arriving before stats are ready are skipped here and picked up by the scan
            // in Tick.
            if (CanPush)
                Push(unlocked.AchievementId);
        }

        void SyncAll()
        {
            IReadOnlyList<string> ids = context.Achievements.UnlockedIds;
            for (int i = 0; i < ids.Count; i++)
                Push(ids[i]);
        }

        void Push(string apiName)
        {
            if (string.IsNullOrEmpty(apiName) || !handled.Add(apiName))
                return; // empty, or already established on Steam this session

            bool alreadySet;
            // An achievement Steam already has needs no set and no store.
            if (backend.TryGetAchievement(apiName, out alreadySet) && alreadySet)
                return;

            if (backend.SetAchievement(apiName))
            {
                if (!firstPushLogged)
                {
                    firstPushLogged = true;
                    Debug.Log("[Steam] Achievement set: '" + apiName + "' (later ones are not logged).");
                }
                storeRequested = true;
                // A new unlock gives the store a fresh set of attempts.
                storeAttempts = 0;
            }
            else if (!rejectedLogged)
            {
                rejectedLogged = true;
                Debug.LogWarning("[Steam] SetAchievement was rejected for '" + apiName
                                 + "' (is it created on the Steamworks site and published?). Further rejections are not logged.");
            }
        }

        void Store()
        {
            // The cooldown is set before trying, so a failure is retried 5 seconds later.
            storeCooldownSeconds = StoreIntervalSeconds;
            if (backend.StoreStats())
            {
                storeRequested = false;
                return;
            }

            storeAttempts++;
            // After 3 failures storing stops until the next successful SetAchievement.
            if (storeAttempts >= MaxStoreAttempts)
            {
                storeRequested = false;
                Debug.LogWarning("[Steam] StoreStats failed " + MaxStoreAttempts
                                 + " times; unlocks are set but not stored. They are pushed again on the next launch.");
            }
        }
    }
}
