/*
 * Switches the Cafe View prefab between a pre-opening readiness panel and the normal view, driven
 * by the intro state of a bound InternetCafeGameContext. RefreshNow derives opened and ready flags
 * from the context, toggles the two roots, rewrites the status and Open Doors button texts from
 * localization keys, and gates the button's interactability. It runs again on enable, on Bind, and
 * on intro, money, cafe status and language change events, whose subscriptions exist only while
 * the component is active and enabled. Clicking the button only raises OpenDoorsRequested, and the
 * CRT boot effect plays when a refresh sees the cafe go from closed to open.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    //
    // Simple MonoBehaviour wrapper around the CafeView prefab.
    // Handles visual-only state switching and diegetic Open button UI.
    //
    public sealed class CafeViewPanelView : MonoBehaviour
    {
        [Header("Panel Roots")]
        [SerializeField]
        [Tooltip("Panel shown before the cafe is opened. This should contain the status label and Open Cafe button.")]
        private GameObject openingReadinessPanelRoot;

        [SerializeField]
        [Tooltip("Panel shown after the cafe is opened. Use this for the normal Cafe View visuals.")]
        private GameObject normalCafeViewRoot;

        [SerializeField]
        [Tooltip("Plays the CRT power-on effect on the Cafe View RawImage the first time the cafe transitions from closed to open. May be null if the effect is not desired.")]
        private CafeViewCRTPowerOnBoot crtPowerOnBoot;

        [Header("Opening Readiness")]
        [SerializeField]
        [Tooltip("TextMeshPro label updated with the Cafe View intro status.")]
        private TMP_Text statusLabel;

        [SerializeField]
        [Tooltip("Button that requests the intro Open the Doors action.")]
        private Button openDoorsButton;

        /// <summary>
        /// Set only by Bind; RefreshNow treats null as a closed cafe that is not ready.
        /// </summary>
        private InternetCafeGameContext context;
        /// <summary>
        /// A non-empty list means subscribed; SubscribeToRuntimeEventsIfActive uses the count as
        /// its guard.
        /// </summary>
        private readonly System.Collections.Generic.List<IDisposable> subscriptions = new System.Collections.Generic.List<IDisposable>();
        /// <summary>
        /// Found lazily among the button's children, inactive ones included.
        /// </summary>
        private TMP_Text openDoorsButtonLabel;
        private bool openDoorsListenerBound;
        /// <summary>
        /// False until the first refresh, so that refresh only records the state and cannot count
        /// as a closed-to-open transition.
        /// </summary>
        private bool previousCafeOpenedKnown;
        private bool previousCafeOpenedValue;
        /// <summary>
        /// Kept apart from the context subscriptions because it comes from the game root's
        /// application events and survives a rebind to another context.
        /// </summary>
        private IDisposable languageChangedSubscription;

        // Raised when the Open the Doors button is clicked. The view itself
        // never mutates game state.
        public event Action OpenDoorsRequested;

        private void Awake()
        {
            // Bound in Awake so the click handler exists even before the first enable.
            EnsureOpenDoorsButtonListener();
        }

        private void OnEnable()
        {
            BindLanguageChangedEvent();
            SubscribeToRuntimeEventsIfActive();
            RefreshNow();
        }

        private void OnDisable()
        {
            ClearLanguageChangedEvent();
            // The context is kept, so the next enable subscribes to the same context again.
            ClearSubscriptions();
        }

        private void OnDestroy()
        {
            ClearLanguageChangedEvent();
            ClearSubscriptions();
            // The click listener survives disabling and is removed only on destroy.
            RemoveOpenDoorsButtonListener();
        }

        public void Bind(InternetCafeGameContext runtimeContext)
        {
            // Retried on every Bind, since the language subscription may have been skipped while
            // inactive or before the game root existed.
            BindLanguageChangedEvent();

            // Same context: only fills missing subscriptions, for example after a disable, then
            // refreshes.
            if (ReferenceEquals(context, runtimeContext))
            {
                SubscribeToRuntimeEventsIfActive();
                RefreshNow();
                return;
            }

            // Must clear first: with old subscriptions still listed, the count guard would skip
            // subscribing to the new context.
            ClearSubscriptions();
            context = runtimeContext;
            SubscribeToRuntimeEventsIfActive();
            RefreshNow();
        }

        public void RefreshNow()
        {
            EnsureOpenDoorsButtonListener();

            // A null context or intro counts as not opened, and a null context as not ready.
            IntroProgressionState introState = context != null && context.Intro != null ? context.Intro.State : null;
            bool cafeOpened = introState != null && introState.CafeOpened;
            bool readyToOpen = context != null && context.CanOpenCafeFromIntro();

            SetActive(openingReadinessPanelRoot, !cafeOpened);
            SetActive(normalCafeViewRoot, cafeOpened);

            SetText(statusLabel, BuildStatusText(cafeOpened, readyToOpen));

            if (openDoorsButton != null)
            {
                // The button stays visible but can be clicked only when opening is possible.
                openDoorsButton.interactable = readyToOpen;
                SetText(openDoorsButtonLabel, BuildOpenDoorsButtonText(readyToOpen));
            }

            // Play the CRT boot effect once on the closed -> open transition.
            if (previousCafeOpenedKnown && cafeOpened && !previousCafeOpenedValue && crtPowerOnBoot != null)
            {
                crtPowerOnBoot.PlayOnce();
            }

            // Written after the check, so a view whose first refresh already sees an opened cafe
            // never plays the effect.
            previousCafeOpenedKnown = true;
            previousCafeOpenedValue = cafeOpened;
        }

        public bool TryGetOpenDoorsButtonTarget(out RectTransform target)
        {
            target = null;
            // An inactive button yields no target, even if it exists.
            if (openDoorsButton == null || !openDoorsButton.gameObject.activeInHierarchy)
            {
                return false;
            }

            target = openDoorsButton.transform as RectTransform;
            return target != null;
        }

        private string BuildStatusText(bool cafeOpened, bool readyToOpen)
        {
            if (cafeOpened)
            {
                return Loc.Get("tutorial.step.grand_opening_complete");
            }

            // Formats the closed title together with either the ready line or the closed body.
            return Loc.Format(
                "tutorial.cafe_view.status",
                Loc.Get("tutorial.cafe_view.closed_title"),
                readyToOpen
                    ? Loc.Get("tutorial.cafe_view.ready")
                    : Loc.Get("tutorial.cafe_view.closed_body"));
        }

        private string BuildOpenDoorsButtonText(bool readyToOpen)
        {
            if (readyToOpen)
            {
                return Loc.Get("tutorial.cafe_view.open_action");
            }

            Numbers.BigDouble cost = GetOpeningCost();
            Numbers.BigDouble wallet = context != null && context.Wallet != null
                ? context.Wallet.CurrentMoney
                : Numbers.BigDouble.Zero;
            // Progress is capped at the cost: with cost 250, a wallet of 100 shows 100 of 250, and
            // 400 shows 250 of 250.
            Numbers.BigDouble progress = wallet > cost ? cost : wallet;

            return Loc.Format(
                "tutorial.cafe_view.opening_progress_button",
                FormatOpeningMoney(progress),
                FormatOpeningMoney(cost));
        }

        private Numbers.BigDouble GetOpeningCost()
        {
            if (context == null || context.Intro == null)
            {
                // Without a context or intro, a fixed 250 is shown as the cost.
                return (Numbers.BigDouble)250;
            }

            return context.Intro.GetOpeningReadinessAmount();
        }

        private static string FormatOpeningMoney(Numbers.BigDouble value)
        {
            return Numbers.BigDoubleFormatter.FormatMoneyFullBalance(value, 0, null);
        }

        private void BindLanguageChangedEvent()
        {
            // Skipped while inactive, when already subscribed, or before the game root exists;
            // OnEnable and Bind call this again.
            if (!isActiveAndEnabled
                || languageChangedSubscription != null
                || !InternetCafeGameRoot.HasInstance)
            {
                return;
            }

            languageChangedSubscription = InternetCafeGameRoot.Instance
                .ApplicationEvents
                .Subscribe<LanguageChanged>(_ => RefreshNow());
        }

        private void ClearLanguageChangedEvent()
        {
            languageChangedSubscription?.Dispose();
            // Nulled so the next BindLanguageChangedEvent can subscribe again.
            languageChangedSubscription = null;
        }

        private void HandleOpenDoorsClicked()
        {
            OpenDoorsRequested?.Invoke();
        }

        private void SubscribeToRuntimeEventsIfActive()
        {
            // Does nothing while inactive, without a context, or when already subscribed.
            if (!isActiveAndEnabled || context == null || subscriptions.Count > 0)
            {
                return;
            }

            subscriptions.Add(context.Events.Subscribe<IntroProgressionChanged>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<MoneyChanged>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<CafeStatusChanged>(_ => RefreshNow()));
        }

        private void ClearSubscriptions()
        {
            for (int i = 0; i < subscriptions.Count; i++)
            {
                // Null entries are skipped, and the list is emptied so the count guard allows a
                // new subscription.
                subscriptions[i]?.Dispose();
            }

            subscriptions.Clear();
        }

        private void EnsureOpenDoorsButtonListener()
        {
            if (openDoorsButton == null)
            {
                return;
            }

            if (openDoorsButtonLabel == null)
            {
                openDoorsButtonLabel = openDoorsButton.GetComponentInChildren<TMP_Text>(true);
            }

            // Run on every refresh so any LocalizedTextView on the label stays disabled and the
            // label text comes only from RefreshNow.
            DisableStaticOpenDoorsButtonLocalization();

            if (openDoorsListenerBound)
            {
                // The lookups above still run each time; only adding the click listener is limited
                // to once.
                return;
            }

            openDoorsButton.onClick.AddListener(HandleOpenDoorsClicked);
            openDoorsListenerBound = true;
        }

        private void DisableStaticOpenDoorsButtonLocalization()
        {
            if (openDoorsButtonLabel == null)
            {
                return;
            }

            LocalizedTextView labelLocalization = openDoorsButtonLabel.GetComponent<LocalizedTextView>();
            if (labelLocalization != null && labelLocalization.enabled)
            {
                labelLocalization.enabled = false;
            }
        }

        private void RemoveOpenDoorsButtonListener()
        {
            if (openDoorsButton != null && openDoorsListenerBound)
            {
                openDoorsButton.onClick.RemoveListener(HandleOpenDoorsClicked);
            }

            // Cleared unconditionally so a later EnsureOpenDoorsButtonListener would add the
            // listener again.
            openDoorsListenerBound = false;
        }

        private static void SetText(TMP_Text label, string value)
        {
            if (label != null)
            {
                // A null string becomes empty text.
                label.text = value ?? string.Empty;
            }
        }

        private static void SetActive(GameObject target, bool active)
        {
            // SetActive is called only when the state actually changes.
            if (target != null && target.activeSelf != active)
            {
                target.SetActive(active);
            }
        }
    }
}
