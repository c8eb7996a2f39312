/*
 * Keeps a statistics panel of TextMeshPro texts in step with the cafe runtime context: cafe name,
 * status, money, income, active PC count and customers in use. Enabling the component subscribes
 * to the application language event and binds to the root's current context. Bind then subscribes
 * to many runtime events whose handlers all call RefreshNow, which rebuilds the whole snapshot
 * instead of patching single fields. When an animation controller is found or added, the value
 * texts are handed to it, and RefreshNow writes only titles, the name and, with no context, the
 * closed status. Disabling disposes every subscription and drops the context, so a later enable
 * starts over.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class StatisticsHudView : MonoBehaviour
    {
        /// <summary>
        /// Name of the sibling object, looked up under CafeNameTXT's parent, whose text is the
        /// label placed to the left of the cafe name.
        /// </summary>
        private const string CafeNameLabelObjectName = "CafeNameTitleTXT";
        /// <summary>
        /// Extra space, in local units, added between the label's right edge and the start of the
        /// cafe name text.
        /// </summary>
        private const float CafeNameLabelGap = 8f;
        /// <summary>
        /// Lower bound on shrinking: with a base size of 30 the name never drops below 30 * 0.6 =
        /// 18.
        /// </summary>
        private const float CafeNameMinFontScale = 0.6f;

        [SerializeField, Tooltip("Cafe display name text.")]
        private TMP_Text CafeNameTXT;

        [SerializeField, Tooltip("Title label for cafe status.")]
        private TMP_Text CafeStatusTitleTXT;

        [SerializeField, Tooltip("Current cafe status value text.")]
        private TMP_Text CafeStatusValueTXT;

        [SerializeField, Tooltip("Title label for current money.")]
        private TMP_Text CafeCurrentMoneyTitleTXT;

        [SerializeField, Tooltip("Current money value text.")]
        private TMP_Text CafeCurrentMoneyValueTXT;

        [SerializeField, Tooltip("Title label for current money per second.")]
        private TMP_Text CafeCurrentMoneyPerSecondTitleTXT;

        [SerializeField, Tooltip("Current money per second value text.")]
        private TMP_Text CafeCurrentMoneyPerSecondValueTXT;

        [SerializeField, Tooltip("Title label for active PCs.")]
        private TMP_Text CafeActivePcsTitleTXT;

        [SerializeField, Tooltip("Active PCs value text.")]
        private TMP_Text CafeActivePcsValueTXT;

        [SerializeField, Tooltip("Title label for active customers.")]
        private TMP_Text CafeCustomersTitleTXT;

        [SerializeField, Tooltip("Active customers value text.")]
        private TMP_Text CafeCustomersValueTXT;

        [SerializeField, Tooltip("Title label for market refresh timer.")]
        private TMP_Text CafeMarketRefreshTitleTXT;

        [SerializeField, Tooltip("Market refresh timer value text.")]
        private TMP_Text CafeMarketRefreshValueTXT;

        [SerializeField, Tooltip("Optional Win98-style snap/blink feedback controller for this Statistics HUD.")]
        private StatisticsAnimationController statisticsAnimationController;

        /// <summary>
        /// Holds disposables from context.Events for exactly one bound context;
        /// SubscribeToRuntimeEvents fills it and ClearSubscriptions empties it.
        /// </summary>
        private readonly List<IDisposable> subscriptions = new List<IDisposable>();
        /// <summary>
        /// Rendered on every refresh into the income title and value texts, with the current
        /// context passed even when it is null.
        /// </summary>
        private readonly AutoBuilderStatisticsRow autoBuilderRow = new AutoBuilderStatisticsRow();
        private InternetCafeGameContext context;
        /// <summary>
        /// Kept apart from subscriptions because it listens on the root's application events rather
        /// than the context's, so rebinding to another context leaves it in place.
        /// </summary>
        private IDisposable languageChangedSubscription;
        /// <summary>
        /// Found and cached on the first successful FitCafeNameBesideLabel; until then that method
        /// retries the lookup on each refresh.
        /// </summary>
        private TMP_Text cafeNameLabel;
        /// <summary>
        /// Captured once from the authored layout, so every later fit starts from the original
        /// margin and size rather than from the previous fit's result.
        /// </summary>
        private float cafeNameBaseLeftMargin;
        private float cafeNameBaseFontSize;

        /// <summary>
        /// Hides the removed refresh row, resolves its animation controller, and sets labels.
        /// </summary>
        private void Awake()
        {
            HideRemovedRefreshRow();
            ResolveAnimationController();
            SetTitleLabels();
        }

        /// <summary>
        /// Subscribes to language changes and binds to the current runtime context.
        /// </summary>
        private void OnEnable()
        {
            BindLanguageChangedEvent();
            HideRemovedRefreshRow();
            // The root may not have a context yet at this point; Start repeats the attempt.
            BindToCurrentContext();
        }

        /// <summary>
        /// Refreshes bindings after scene dependencies are available.
        /// </summary>
        private void Start()
        {
            // If OnEnable already bound this same context, Bind only refreshes; if none was found
            // then, this picks it up.
            BindToCurrentContext();
        }

        /// <summary>
        /// Releases subscriptions and clears context references.
        /// </summary>
        private void OnDisable()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;

            ClearSubscriptions();

            if (statisticsAnimationController != null)
            {
                statisticsAnimationController.Unbind();
            }

            // Clearing the context matters: the subscriptions were disposed above, so the next
            // Bind must see a different context and subscribe again instead of taking the
            // refresh-only path.
            context = null;
        }

        /// <summary>
        /// Parent RectTransform of the active PCs title; null when that title is unassigned or its
        /// parent is not a RectTransform.
        /// </summary>
        public RectTransform MachinesRowsTemplate => CafeActivePcsTitleTXT == null
            ? null
            : CafeActivePcsTitleTXT.rectTransform.parent as RectTransform;

        /// <summary>
        /// Binds this HUD to a runtime context and refreshes its current snapshot.
        /// </summary>
        public void Bind(InternetCafeGameContext runtimeContext)
        {
            // Same context means the subscriptions are already live, so only the display is
            // redrawn; this also covers null to null, which shows the closed defaults.
            if (context == runtimeContext)
            {
                RefreshNow();
                return;
            }

            // Old subscriptions are disposed before the context is swapped so handlers from the
            // previous context cannot keep refreshing this view.
            ClearSubscriptions();
            context = runtimeContext;
            SubscribeToRuntimeEvents();
            RefreshNow();
        }

        /// <summary>
        /// Refreshes titles, values, and animation controller bindings for the current context.
        /// </summary>
        public void RefreshNow()
        {
            SetTitleLabels();
            // The controller is rebound on every refresh with whatever context is current, null
            // included; the result decides who writes the value texts below.
            bool usesAnimationController = BindAnimationController();
            autoBuilderRow.Render(
                CafeCurrentMoneyPerSecondTitleTXT,
                CafeCurrentMoneyPerSecondValueTXT,
                context);

            // No context: the name is blanked and the status reads closed, while zero placeholders
            // are written only when no controller owns the value texts.
            if (context == null)
            {
                SetText(CafeNameTXT, string.Empty);
                SetText(CafeStatusValueTXT, Loc.Get("common.closed"));
                if (!usesAnimationController)
                {
                    SetText(CafeCurrentMoneyValueTXT, BigDoubleFormatter.FormatMoneyBalance(BigDouble.Zero));
                    SetText(CafeCurrentMoneyPerSecondValueTXT, BigDoubleFormatter.FormatMoneyPerSecond(BigDouble.Zero));
                    SetText(CafeActivePcsValueTXT, "0");
                    SetText(CafeCustomersValueTXT, "0");
                }
                return;
            }

            SetText(CafeNameTXT, context.State.CafeName);
            // Runs after the name is set because the fit measures the current name text.
            FitCafeNameBesideLabel();
            if (!usesAnimationController)
            {
                SetText(CafeStatusValueTXT, GetCafeStatusText(context.State.CafeStatus));
                SetText(CafeCurrentMoneyValueTXT, BigDoubleFormatter.FormatMoneyBalance(context.Wallet.CurrentMoney));
                SetText(CafeCurrentMoneyPerSecondValueTXT, BigDoubleFormatter.FormatMoneyPerSecond(BigDouble.Zero));
                SetText(
                    CafeActivePcsValueTXT,
                    RegionalFormat.FormatInteger(CountActivePcs(context)));
                // Customers shown are the number of active sessions.
                SetText(CafeCustomersValueTXT, RegionalFormat.FormatInteger(context.Customers.State.ActiveSessions.Count));
            }
        }

        private void BindToCurrentContext()
        {
            // All three checks must pass; otherwise the view refreshes with whatever context it
            // already holds, which is null after OnDisable.
            if (InternetCafeGameRoot.HasInstance &&
                InternetCafeGameRoot.Instance.HasContext &&
                InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext runtimeContext))
            {
                Bind(runtimeContext);
                return;
            }

            RefreshNow();
        }

        /// <summary>
        /// Subscribes to runtime events that invalidate this HUD snapshot.
        /// </summary>
        private void SubscribeToRuntimeEvents()
        {
            // Bind(null) reaches here and leaves the subscription list empty.
            if (context == null)
            {
                return;
            }

            // Every event type leads to the same full RefreshNow; no handler reads the event
            // payload.
            subscriptions.Add(context.Events.Subscribe<MoneyChanged>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<MoneyEarned>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<MoneySpent>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<PcPurchased>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<PcComponentInstalled>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<PcComponentReplaced>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<PcBecameComplete>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<PcRevenueChanged>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<PcManualIncomeEarned>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<ResearchPanelRevealed>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<ResearcherHired>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<ResearchCompleted>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<CafeStatusChanged>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<CustomerSeated>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<CustomerLeft>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<CustomerIncomeEarned>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<GameTimeAdvanced>(_ => RefreshNow()));
            subscriptions.Add(context.Events.Subscribe<AutoBuilderChanged>(_ => RefreshNow()));
        }

        /// <summary>
        /// Refreshes displayed text labels when the selected language changes.
        /// </summary>
        private void BindLanguageChangedEvent()
        {
            // Disposing first keeps repeated enables from stacking several language handlers.
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;

            // Without a root at enable time there is no language subscription until the next
            // OnEnable.
            if (InternetCafeGameRoot.HasInstance)
            {
                languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ => RefreshNow());
            }
        }

        /// <summary>
        /// Disposes all active context subscriptions owned by this HUD.
        /// </summary>
        private void ClearSubscriptions()
        {
            for (int i = 0; i < subscriptions.Count; i++)
            {
                // Null entries are skipped, and the list is cleared afterwards either way.
                subscriptions[i]?.Dispose();
            }

            subscriptions.Clear();
        }

        /// <summary>
        /// Sets the localized HUD field labels.
        /// </summary>
        private void SetTitleLabels()
        {
            SetText(CafeStatusTitleTXT, Loc.Get("common.status_label"));
            SetText(CafeCurrentMoneyTitleTXT, Loc.Get("dashboard.statistics.cash_label"));
            SetText(CafeCurrentMoneyPerSecondTitleTXT, Loc.Get("dashboard.statistics.income_label"));
            SetText(CafeActivePcsTitleTXT, Loc.Get("dashboard.statistics.active_pcs_label"));
            SetText(CafeCustomersTitleTXT, Loc.Get("dashboard.statistics.in_use_label"));
            // Called on every refresh; after the first call both refresh fields are null, so this
            // does nothing.
            HideRemovedRefreshRow();
        }

        /// <summary>
        /// Binds this HUD to its animation controller when one is available.
        /// </summary>
        private bool BindAnimationController()
        {
            // In play mode this may add a controller component, so from then on this always
            // returns true.
            StatisticsAnimationController controller = ResolveAnimationController();
            if (controller == null)
            {
                return false;
            }

            // The trailing null leaves the sixth reference slot empty.
            controller.Bind(
                context,
                new StatisticsHudReferences(
                    CafeStatusValueTXT,
                    CafeCurrentMoneyValueTXT,
                    CafeCurrentMoneyPerSecondValueTXT,
                    CafeActivePcsValueTXT,
                    CafeCustomersValueTXT,
                    null));
            return true;
        }

        /// <summary>
        /// Gets or creates the animation controller used by play-mode statistics displays.
        /// </summary>
        private StatisticsAnimationController ResolveAnimationController()
        {
            // Unity's overloaded null check also treats a destroyed controller as missing, which
            // sends it through the lookup again.
            if (statisticsAnimationController != null)
            {
                return statisticsAnimationController;
            }

            statisticsAnimationController = GetComponent<StatisticsAnimationController>();
            // In edit mode no component is added, so the method can return null and RefreshNow
            // then writes the values itself.
            if (statisticsAnimationController == null && Application.isPlaying)
            {
                statisticsAnimationController = gameObject.AddComponent<StatisticsAnimationController>();
            }

            return statisticsAnimationController;
        }

        /// <summary>
        /// Counts active PCs in a runtime context.
        /// </summary>
        private static int CountActivePcs(InternetCafeGameContext runtimeContext)
        {
            // Null slots are skipped; with slots [active, null, inactive, active] the count is 2.
            int activeCount = 0;
            IReadOnlyList<PcSlotRuntime> slots = runtimeContext.Pcs.Slots;
            for (int i = 0; i < slots.Count; i++)
            {
                PcSlotRuntime slot = slots[i];
                if (slot != null && slot.IsActive)
                {
                    activeCount++;
                }
            }

            return activeCount;
        }

        /// <summary>
        /// Converts a cafe status into its displayed HUD value.
        /// </summary>
        private static string GetCafeStatusText(CafeStatus status)
        {
            // Every status other than Open shows the closed text.
            return status == CafeStatus.Open ? Loc.Get("common.open") : Loc.Get("common.closed");
        }

        /// <summary>
        /// Applies a string value to a text component if it is assigned.
        /// </summary>
        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                text.text = value ?? string.Empty;
            }
        }

        private void FitCafeNameBesideLabel()
        {
            if (CafeNameTXT == null || CafeNameTXT.transform.parent == null)
            {
                return;
            }

            // One-time setup; if the label is not found, nothing is cached and the next refresh
            // tries again.
            if (cafeNameLabel == null)
            {
                Transform labelTransform = CafeNameTXT.transform.parent.Find(CafeNameLabelObjectName);
                cafeNameLabel = labelTransform != null ? labelTransform.GetComponent<TMP_Text>() : null;
                if (cafeNameLabel == null)
                {
                    return;
                }

                // With autosizing on, fontSizeMax is taken as the base; autosizing and wrapping
                // are then turned off so only the manual scaling below sets the size on one line.
                cafeNameBaseLeftMargin = CafeNameTXT.margin.x;
                cafeNameBaseFontSize = CafeNameTXT.enableAutoSizing
                    ? CafeNameTXT.fontSizeMax
                    : CafeNameTXT.fontSize;
                CafeNameTXT.enableAutoSizing = false;
                CafeNameTXT.textWrappingMode = TextWrappingModes.NoWrap;
            }

            // The label text is set before measuring so its width matches the current language.
            SetText(cafeNameLabel, Loc.Get("dashboard.statistics.name_label"));

            RectTransform labelRect = cafeNameLabel.rectTransform;
            RectTransform valueRect = CafeNameTXT.rectTransform;
            // Right edge of the label text in the label's local x: rect left + left margin +
            // preferred text width.
            float labelRightX = labelRect.rect.xMin
                + cafeNameLabel.margin.x
                + cafeNameLabel.GetPreferredValues(cafeNameLabel.text).x;
            // Goes through world space into the name's local space, so differing parents or pivots
            // do not skew the result.
            float valueLeftX = valueRect.InverseTransformPoint(labelRect.TransformPoint(new Vector3(labelRightX, 0f, 0f))).x;
            Vector4 margin = CafeNameTXT.margin;
            // Example: name rect xMin -100, label edge at -40 in name space, gap 8 gives -40 + 100
            // + 8 = 68; a base margin of 10 is overridden, but the margin never drops below the
            // base.
            margin.x = Mathf.Max(cafeNameBaseLeftMargin, valueLeftX - valueRect.rect.xMin + CafeNameLabelGap);
            CafeNameTXT.margin = margin;

            // autosize likes to blow it up, so we assign a properly tested fallback. Never let this get larger than the
            // default set in prefab/scene
            CafeNameTXT.fontSize = cafeNameBaseFontSize;

            // Width left for the name after both horizontal margins; if it is zero or negative the
            // base size is kept.
            float availableWidth = valueRect.rect.width - margin.x - margin.z;
            Vector2 preferred = CafeNameTXT.GetPreferredValues(CafeNameTXT.text, float.PositiveInfinity, float.PositiveInfinity);
            if (availableWidth > 0f && preferred.x > availableWidth)
            {
                // Example: base 30, available 200, preferred 300 gives 30 * 200 / 300 = 20; with
                // preferred 600 the result 10 is raised to the floor of 18.
                CafeNameTXT.fontSize = Mathf.Max(cafeNameBaseFontSize * CafeNameMinFontScale, cafeNameBaseFontSize * availableWidth / preferred.x);
            }
        }

        private void HideRemovedRefreshRow()
        {
            // Each object is deactivated at once and destroyed only in play mode, so in edit mode
            // it is just hidden.
            RemoveObject(CafeMarketRefreshTitleTXT);
            RemoveObject(CafeMarketRefreshValueTXT);
            // Nulling both fields turns later calls into no-ops and keeps the refresh row out of
            // every other method.
            CafeMarketRefreshTitleTXT = null;
            CafeMarketRefreshValueTXT = null;
        }

        private static void RemoveObject(Component component)
        {
            if (component == null)
            {
                return;
            }

            component.gameObject.SetActive(false);
            if (Application.isPlaying)
            {
                Destroy(component.gameObject);
            }
        }
    }
}
