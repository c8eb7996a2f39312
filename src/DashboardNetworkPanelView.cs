/*
 * Keeps the network section of the dashboard up to date. It binds to the current game context,
 * subscribes to a set of runtime events and to language changes, and on each of them builds a new
 * DashboardNetworkSnapshot. That snapshot is fed to the load meter, connection status and ping
 * graph sub-views. Subscriptions are made in OnEnable and Start and dropped in OnDisable, so the
 * view only listens while it is enabled. The upgrade button is wired to a handler that only logs,
 * and it is kept non-interactable.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public class DashboardNetworkPanelView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Network load meter view.")]
        private NetworkLoadMeterView networkLoadView;

        [SerializeField]
        [Tooltip("Ping stability graph view.")]
        private PingStabilityGraphView pingGraphView;

        [SerializeField]
        [Tooltip("Connection and Link Status view.")]
        private ConnectionStatusView connectionStatusView;

        [SerializeField]
        [Tooltip("Optional disabled placeholder upgrade button.")]
        private Button upgradeButton;

        private InternetCafeGameContext context;
        /// <summary>
        /// Holds the handlers tied to the current context; they are disposed whenever the context
        /// changes or the view is disabled. The language subscription is stored apart from them
        /// because it comes from the application events, not the context.
        /// </summary>
        private readonly List<IDisposable> subscriptions = new List<IDisposable>();
        private IDisposable languageChangedSubscription;

        protected virtual void Awake()
        {
            ConfigureUpgradeButton();
        }

        protected virtual void OnEnable()
        {
            BindLanguageChangedEvent();
            BindToCurrentContext();
            RefreshNow();
        }

        protected virtual void Start()
        {
            // Start repeats the binding and refresh done by OnEnable. Bind returns early for an
            // unchanged context, so this adds no duplicate handlers. The language event is
            // subscribed again only if OnEnable found no root instance.
            if (languageChangedSubscription == null)
            {
                BindLanguageChangedEvent();
            }

            BindToCurrentContext();
            RefreshNow();
        }

        protected virtual void OnDisable()
        {
            // Dropping the context as well makes the next OnEnable bind again from scratch.
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
            ClearSubscriptions();
            context = null;
        }

        protected virtual void OnDestroy()
        {
            if (upgradeButton != null)
            {
                upgradeButton.onClick.RemoveListener(HandleUpgradeClicked);
            }
        }

        public void RefreshNow()
        {
            // RefreshNow is also called from outside, for example by the card, so it binds lazily
            // when no context is held. The context can still be null afterwards, and the snapshot
            // is then built from null.
            if (context == null)
            {
                BindToCurrentContext();
            }

            DashboardNetworkSnapshot snapshot = DashboardNetworkSnapshot.FromContext(context);

            if (networkLoadView != null)
            {
                networkLoadView.Render(snapshot.LoadNormalized);
            }

            if (connectionStatusView != null)
            {
                connectionStatusView.Render(snapshot);
            }

            if (pingGraphView != null)
            {
                pingGraphView.Render(
                    snapshot.MedianPingMs,
                    snapshot.LineQualityPercent,
                    snapshot.PacketStormVisualPingMs,
                    snapshot.PacketStormVisualBadPing,
                    snapshot.PacketStormVisualPingSamples,
                    snapshot.PacketStormVisualBadSamples,
                    snapshot.PacketStormVisualSampleVersion,
                    snapshot.IsPacketStormActive,
                    snapshot.PacketStormDurationSeconds);
            }

            ConfigureUpgradeButton();
        }

        private void BindToCurrentContext()
        {
            if (InternetCafeGameRoot.HasInstance &&
                InternetCafeGameRoot.Instance.HasContext &&
                InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext runtimeContext))
            {
                Bind(runtimeContext);
                return;
            }

            Bind(null);
        }

        private void Bind(InternetCafeGameContext runtimeContext)
        {
            // For the same context, handlers are added only when the list is empty, so repeated
            // binds never stack them. Two nulls simply return.
            if (ReferenceEquals(context, runtimeContext))
            {
                if (context != null && subscriptions.Count == 0)
                {
                    SubscribeToRuntimeEvents();
                }

                return;
            }

            // The old context's handlers are disposed before the new context is stored.
            ClearSubscriptions();
            context = runtimeContext;
            SubscribeToRuntimeEvents();
        }

        private void SubscribeToRuntimeEvents()
        {
            if (context == null)
            {
                return;
            }

            // Each of these thirteen events triggers a full RefreshNow.
            subscriptions.Add(context.Events.Subscribe<CurrentNetworkChanged>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<PcPurchased>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<PcComponentInstalled>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<PcComponentReplaced>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<ReadyPcInstalled>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<ReadyPcReplaced>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<BuildPcInstalled>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<BuildPcReplaced>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<PcBecameComplete>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<GameplayModifiersChanged>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<PacketStormVisualChanged>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<PacketStormStarted>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<PacketStormEnded>(_ => RefreshNow()));
        }

        private void BindLanguageChangedEvent()
        {
            // Disposing the old subscription first means a second call replaces it instead of
            // adding another.
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;

            if (InternetCafeGameRoot.HasInstance)
            {
                languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ => RefreshNow());
            }
        }

        private void ClearSubscriptions()
        {
            for (int i = 0; i < subscriptions.Count; i++)
            {
                // The null-conditional tolerates a Subscribe call that returned null.
                subscriptions[i]?.Dispose();
            }

            subscriptions.Clear();
        }

        private void ConfigureUpgradeButton()
        {
            if (upgradeButton == null)
            {
                return;
            }

            // Removing the listener before adding it keeps Awake and each RefreshNow from stacking
            // duplicate listeners.
            upgradeButton.onClick.RemoveListener(HandleUpgradeClicked);
            upgradeButton.onClick.AddListener(HandleUpgradeClicked);
            // With the button non-interactable, a click cannot reach the handler. The handler only
            // logs when invoked from code.
            upgradeButton.interactable = false;
        }

        private void HandleUpgradeClicked()
        {
            Debug.Log("Network upgrade not available yet.", this);
        }
    }
}
