using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Owns the SteamworksAchievementBackend and keeps it alive with a tiny hidden
    /// MonoBehaviour pump (Steam callbacks must run every frame). When Steam is
    /// absent or fails to start, Create returns null and the game runs without it.
    /// </summary>
    public sealed class SteamService : IDisposable
    {
        readonly InternetCafeGameRoot root;
        readonly SteamworksAchievementBackend backend;
        readonly SteamAchievementBridge bridge;
        SteamCallbackPump pump;

        SteamService(InternetCafeGameRoot root, SteamworksAchievementBackend backend)
        {
            this.root = root;
            this.backend = backend;
            bridge = new SteamAchievementBridge(backend);
        }

        /// <returns>The connected service, or null when Steam is absent or fails to start.</returns>
        public static SteamService Create(InternetCafeGameRoot root)
        {
            if (root == null)
                return null;

            SteamworksAchievementBackend backend = SteamworksAchievementBackend.TryCreate();
            if (backend == null)
                return null;

            SteamService service = new SteamService(root, backend);
            // The pump lives on the root's GameObject and is removed in Dispose.
            service.pump = root.gameObject.AddComponent<SteamCallbackPump>();
            service.pump.Initialize(service);
            // Subscribing before the first Bind means no context change is missed.
            root.RuntimeContextChanged += service.OnRuntimeContextChanged;
            if (root.HasContext)
                service.bridge.Bind(root.Context);

            return service;
        }

        void OnRuntimeContextChanged(InternetCafeGameContext context)
        {
            bridge.Bind(context);
        }

        internal void Tick(float unscaledDeltaSeconds)
        {
            // Callbacks run first so StatsReady reflects this frame before the bridge checks it.
            backend.RunCallbacks();
            bridge.Tick(unscaledDeltaSeconds);
        }

        public void Dispose()
        {
            if (root != null)
                root.RuntimeContextChanged -= OnRuntimeContextChanged;
            if (pump != null)
            {
                // Stop clears the owner because Destroy is deferred and Update could still run
                // this frame.
                pump.Stop();
                UnityEngine.Object.Destroy(pump);
                pump = null;
            }
            // The bridge flushes pending stats while the backend is still alive.
            bridge.Dispose();
            backend.Dispose();
        }
    }

    /// <summary>Tiny hidden pump dedicated to Steam callbacks.</summary>
    [AddComponentMenu("")]
    internal sealed class SteamCallbackPump : MonoBehaviour
    {
        SteamService owner;

        internal void Initialize(SteamService steamService)
        {
            owner = steamService;
        }

        internal void Stop()
        {
            owner = null;
        }

        void Update()
        {
            // Unscaled time keeps Steam ticking when the time scale is zero.
            owner?.Tick(Time.unscaledDeltaTime);
        }
    }
}
