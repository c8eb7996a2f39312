/*
 * Shows or hides a poster's SpriteRenderer according to whether the configured licence title is
 * owned. The component switches itself off in Awake, so it stays hidden and idle until something
 * enables it. Once enabled, it attaches to the game root singleton's context events. Each bound
 * context gets a LicencesChanged subscription that re-runs Refresh. Disabling drops both
 * subscriptions and hides the poster again.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Shows one wall poster while its Licence title is owned.
    /// Each poster knows which Licence key it advertises and refreshes its
    /// visibility whenever a LicencesChanged event is published.
    /// </summary>
    public sealed class LicencePosterView : MonoBehaviour
    {
        [Tooltip("Licence title key this poster advertises (for example FRAGLINE). The poster is shown only while that title is owned.")]
        [SerializeField]
        private string licenceKey;

        [Tooltip("Poster renderer to show or hide. Defaults to the SpriteRenderer on this GameObject.")]
        [SerializeField]
        private SpriteRenderer posterRenderer;

        private InternetCafeGameRoot subscribedGameRoot;
        private InternetCafeGameContext context;
        private IDisposable licencesChangedSubscription;
        private bool warnedUnknownKey;

        private void Awake()
        {
            ResolveRenderer();
            ApplyVisible(false);
            // Start and OnEnable run the same binding steps, so enabling later is what brings the
            // poster to life.
            enabled = false;
        }

        private void OnEnable()
        {
            SubscribeToGameRoot();
            BindCurrentContextOrClear();
        }

        private void Start()
        {
            // Repeating the OnEnable work is harmless: the same root returns early, and the same
            // context keeps its existing subscription.
            SubscribeToGameRoot();
            BindCurrentContextOrClear();
        }

        private void OnDisable()
        {
            UnsubscribeFromGameRoot();
            BindContext(null);
        }

        private void ResolveRenderer()
        {
            if (posterRenderer == null)
            {
                posterRenderer = GetComponent<SpriteRenderer>();
            }
        }

        private void SubscribeToGameRoot()
        {
            InternetCafeGameRoot gameRoot = InternetCafeGameRoot.HasInstance
                ? InternetCafeGameRoot.Instance
                : null;

            // A matching root, including both being null, means the handlers are already attached,
            // and attaching again would fire every callback twice.
            if (subscribedGameRoot == gameRoot)
            {
                return;
            }

            // Detach from the previous root before adopting the new one so no stale root keeps
            // calling in.
            UnsubscribeFromGameRoot();
            subscribedGameRoot = gameRoot;

            if (subscribedGameRoot == null)
            {
                return;
            }

            subscribedGameRoot.RuntimeContextChanged += HandleRuntimeContextChanged;
            subscribedGameRoot.NewGameWaitingForCafeName += HandleNewGameWaitingForCafeName;
        }

        private void UnsubscribeFromGameRoot()
        {
            if (subscribedGameRoot == null)
            {
                return;
            }

            subscribedGameRoot.RuntimeContextChanged -= HandleRuntimeContextChanged;
            subscribedGameRoot.NewGameWaitingForCafeName -= HandleNewGameWaitingForCafeName;
            subscribedGameRoot = null;
        }

        private void BindCurrentContextOrClear()
        {
            // No root, or a root without a context, binds null, which hides the poster.
            BindContext(subscribedGameRoot != null && subscribedGameRoot.HasContext
                ? subscribedGameRoot.Context
                : null);
        }

        private void HandleRuntimeContextChanged(InternetCafeGameContext runtimeContext)
        {
            BindContext(runtimeContext);
        }

        private void HandleNewGameWaitingForCafeName()
        {
            // A new game awaiting its cafe name has no usable context yet, so the poster is
            // cleared.
            BindContext(null);
        }

        private void BindContext(InternetCafeGameContext runtimeContext)
        {
            // Only a different context disposes the old LicencesChanged subscription; rebinding
            // the same instance keeps it.
            if (!ReferenceEquals(context, runtimeContext))
            {
                licencesChangedSubscription?.Dispose();
                licencesChangedSubscription = null;
                context = runtimeContext;
            }

            // Subscribes only while active and enabled, and only if no subscription exists, so
            // OnDisable's null bind never leaves a live handler and repeats never stack.
            if (isActiveAndEnabled && context != null && context.Events != null && licencesChangedSubscription == null)
            {
                licencesChangedSubscription = context.Events.Subscribe<LicencesChanged>(_ => Refresh());
            }

            // Runs even when no subscription was made, so visibility matches the current state
            // immediately.
            Refresh();
        }

        private void Refresh()
        {
            LicenceService licences = context != null ? context.Licences : null;
            if (licences == null)
            {
                ApplyVisible(false);
                return;
            }

            // The unknown-key warning is logged at most once per component, however often Refresh
            // runs.
            if (!licences.TryGetTitle(licenceKey, out _))
            {
                // Retired titles stay hidden without a warning.
                if (!warnedUnknownKey && !LicenceBalance.IsRetiredTitleKey(licenceKey))
                {
                    warnedUnknownKey = true;
                    Debug.LogWarning(
                        "LicencePosterView has an unknown Licence key '" + licenceKey + "'; the poster stays hidden.",
                        this);
                }

                ApplyVisible(false);
                return;
            }

            // Shows only for a positive owned edition: 0 hides the poster, while 1 or higher shows
            // it.
            ApplyVisible(licences.GetOwnedEdition(licenceKey) > 0);
        }

        private void ApplyVisible(bool visible)
        {
            // Without a renderer, showing and hiding do nothing.
            if (posterRenderer != null)
            {
                posterRenderer.enabled = visible;
            }
        }
    }
}
