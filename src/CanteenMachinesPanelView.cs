/*
 * Runs the canteen panel: a row of machine tabs, the selected machine's picture, slots and price
 * button, a camera feed, product cards and sales analytics, all redrawn from the CanteenService of
 * the game root's current context. OnEnable and Update bind to that context. Its canteen, research
 * and money event subscriptions only raise queued flags, and Update calls Refresh when a flag is
 * set or the refresh interval has passed. Refresh settles on a valid selected machine key and then
 * runs the Render methods, which write through change-checking setters. Tab clicks, the price
 * button and product card actions change the service first and then refresh at once.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Inspector arrays that are read by the same index (slotIcons, slotLocks and slotTooltips;
    /// productCards, productMeters and meterIcons) may differ in length. The render code checks
    /// each index against its own array, so a shorter array just leaves those entries out.
    /// </summary>
    public sealed class CanteenMachinesPanelView : MonoBehaviour
    {
        [Header("Tabs")]
        [SerializeField]
        [Tooltip("One tab per machine.")]
        private MachineTab[] tabs = Array.Empty<MachineTab>();

        [SerializeField]
        [Tooltip("\"Canteen\" label of the total readout.")]
        private TMP_Text totalLabel;

        [SerializeField]
        [Tooltip("Whole Canteen revenue per second.")]
        private TMP_Text totalValueText;

        [SerializeField]
        [Tooltip("Tooltip on the Canteen total readout.")]
        private TooltipTriggerView totalTooltip;

        [Header("Machine")]
        [SerializeField]
        [Tooltip("Big machine picture; its sprite, position and size follow the open page.")]
        private Image machinePicture;

        [SerializeField]
        [Tooltip("Picture of each machine, matched by key, all at one whole pixel scale and standing on one floor line.")]
        private MachinePicture[] machinePictures = Array.Empty<MachinePicture>();

        [SerializeField]
        [Tooltip("Product icon of each slot, top to bottom.")]
        private Image[] slotIcons = Array.Empty<Image>();

        [SerializeField]
        [Tooltip("Padlock of each slot, top to bottom (empty for slots that are always active). Shown for slots research has not added yet.")]
        private GameObject[] slotLocks = Array.Empty<GameObject>();

        [SerializeField]
        [Tooltip("Tooltip on each slot well, top to bottom: the product name, or what an empty or padlocked slot means.")]
        private TooltipTriggerView[] slotTooltips = Array.Empty<TooltipTriggerView>();

        [SerializeField]
        [Tooltip("Readout under the machine with this machine's revenue per second; hidden while the machine is not owned.")]
        private GameObject machineIncomeRoot;

        [SerializeField]
        [Tooltip("Value of the machine income readout.")]
        private TMP_Text machineIncomeText;

        [SerializeField]
        [Tooltip("Tooltip on the machine income readout.")]
        private TooltipTriggerView machineIncomeTooltip;

        [SerializeField]
        [Tooltip("Price button shown while the machine is not owned.")]
        private Button buyMachineButton;

        [SerializeField]
        [Tooltip("Price label of the machine button.")]
        private TMP_Text buyMachineLabel;

        [SerializeField]
        [Tooltip("Tooltip on the machine price button.")]
        private TooltipTriggerView buyMachineTooltip;

        [Header("Camera")]
        [SerializeField]
        [Tooltip("Machine cam feed; it is told which machine's page is open.")]
        private CanteenMachineCamFeedView camFeed;

        [SerializeField]
        [Tooltip("REC lamp and label; hidden while the open page's machine is not owned (NO SIGNAL).")]
        private GameObject recIndicator;

        [SerializeField]
        [Tooltip("Camera name in the feed corner.")]
        private TMP_Text camLabel;

        [SerializeField]
        [Tooltip("Tooltip on the camera area.")]
        private TooltipTriggerView camTooltip;

        [SerializeField]
        [Tooltip("REC text of the recording lamp.")]
        private TMP_Text recLabel;

        [SerializeField]
        [Tooltip("NO SIGNAL text (shown and hidden by the cam feed itself).")]
        private TMP_Text noSignalText;

        [SerializeField]
        [Tooltip("CRT power-on on the plain camera feed. Played the first time the panel is shown.")]
        private CafeViewCRTPowerOnBoot feedPowerOn;

        /// <summary>
        /// Update enables it only when no power-on is wired or the power-on is not currently
        /// playing.
        /// </summary>
        [SerializeField]
        [Tooltip("CCTV-styled feed drawn over the plain feed; hidden while the power-on plays.")]
        private Graphic cctvFeed;

        [Header("Products")]
        [SerializeField]
        [Tooltip("Product cards in catalog order of the selected machine's products.")]
        private CanteenProductCardView[] productCards = Array.Empty<CanteenProductCardView>();

        [SerializeField]
        [Tooltip("Icon of each product, matched by key.")]
        private ProductIcon[] productIcons = Array.Empty<ProductIcon>();

        [SerializeField]
        [Tooltip("Share meter per product, in card order.")]
        private NetworkLoadMeterView[] productMeters = Array.Empty<NetworkLoadMeterView>();

        [SerializeField]
        [Tooltip("Product icon under each meter, in card order.")]
        private Image[] meterIcons = Array.Empty<Image>();

        [Header("Analytics")]
        [SerializeField]
        [Tooltip("Sales graph: the selected machine's revenue history.")]
        private PingStabilityGraphView salesGraph;

        [SerializeField]
        [Tooltip("Group title of the sales graph.")]
        private TMP_Text salesTitle;

        [SerializeField]
        [Tooltip("Group title of the share meters.")]
        private TMP_Text byProductTitle;

        [SerializeField]
        [Tooltip("Group title of the best seller box.")]
        private TMP_Text bestSellerTitle;

        [SerializeField]
        [Tooltip("Group title of the totals box.")]
        private TMP_Text totalsTitle;

        [SerializeField]
        [Tooltip("Group title of the customers box.")]
        private TMP_Text customersTitle;

        [SerializeField]
        [Tooltip("Best seller product name.")]
        private TMP_Text bestSellerName;

        [SerializeField]
        [Tooltip("Best seller share of the machine's sales.")]
        private TMP_Text bestSellerShare;

        [SerializeField]
        [Tooltip("\"Sold:\" label.")]
        private TMP_Text soldLabel;

        [SerializeField]
        [Tooltip("Items this machine has sold, all time.")]
        private TMP_Text soldValue;

        [SerializeField]
        [Tooltip("\"Income:\" label.")]
        private TMP_Text incomeLabel;

        [SerializeField]
        [Tooltip("This machine's revenue per second over the last minute.")]
        private TMP_Text incomeValue;

        [SerializeField]
        [Tooltip("\"Lifetime:\" label.")]
        private TMP_Text lifetimeLabel;

        [SerializeField]
        [Tooltip("All money this machine has taken.")]
        private TMP_Text lifetimeValue;

        [SerializeField]
        [Tooltip("\"Trips:\" label.")]
        private TMP_Text tripsLabel;

        [SerializeField]
        [Tooltip("Trips to this machine in the last minute.")]
        private TMP_Text tripsValue;

        [SerializeField]
        [Tooltip("\"Buy rate:\" label.")]
        private TMP_Text buyRateLabel;

        [SerializeField]
        [Tooltip("Buy rate bar: share of recent customer decisions that bought at this machine.")]
        private Win98ProgressBar buyRateBar;

        [SerializeField]
        [Tooltip("\"Boosted:\" label.")]
        private TMP_Text boostedLabel;

        [SerializeField]
        [Tooltip("Customers with an active effect from this machine.")]
        private TMP_Text boostedValue;

        [SerializeField]
        [Tooltip("Tooltip on the Sales group.")]
        private TooltipTriggerView salesTooltip;

        [SerializeField]
        [Tooltip("Tooltip on the By Product group.")]
        private TooltipTriggerView byProductTooltip;

        [SerializeField]
        [Tooltip("Tooltip on the Best Seller group.")]
        private TooltipTriggerView bestSellerTooltip;

        [SerializeField]
        [Tooltip("Tooltip over the Sold row.")]
        private TooltipTriggerView soldTooltip;

        [SerializeField]
        [Tooltip("Tooltip over the Income row.")]
        private TooltipTriggerView incomeTooltip;

        [SerializeField]
        [Tooltip("Tooltip over the Lifetime row.")]
        private TooltipTriggerView lifetimeTooltip;

        [SerializeField]
        [Tooltip("Tooltip over the Trips row.")]
        private TooltipTriggerView tripsTooltip;

        [SerializeField]
        [Tooltip("Tooltip over the Buy rate row (label and bar).")]
        private TooltipTriggerView buyRateTooltip;

        [SerializeField]
        [Tooltip("Tooltip over the Boosted row.")]
        private TooltipTriggerView boostedTooltip;

        [Header("Look")]
        [SerializeField]
        [Tooltip("Text colour of enabled labels.")]
        private Color normalTextColor = Color.black;

        [SerializeField]
        [Tooltip("Text colour of disabled buttons and of tabs whose machine still needs research.")]
        private Color disabledTextColor = new Color(0.5f, 0.5f, 0.5f, 1f);

        /// <summary>
        /// Products that are on offer get plain white instead, so only this tint tells the two
        /// states apart.
        /// </summary>
        [SerializeField]
        [Tooltip("Tint of a meter icon whose product is not loaded.")]
        private Color unloadedMeterIconColor = new Color(1f, 1f, 1f, 0.4f);

        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Seconds between refreshes while the panel is open. Canteen events also refresh it right away.")]
        private float refreshIntervalSeconds = 1f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Minimum seconds between refreshes caused by wallet changes (price button affordability).")]
        private float walletRefreshIntervalSeconds = 0.25f;

        /// <summary>
        /// Holds the context event subscriptions made in Bind. ClearSubscriptions disposes and
        /// empties it before each rebind and when the panel is disabled.
        /// </summary>
        private readonly List<IDisposable> subscriptions = new List<IDisposable>();
        /// <summary>
        /// Graph samples run from GraphBaseline, used for empty history and zero sales, up to
        /// GraphPeak, used for the largest value in the shown history.
        /// </summary>
        private const float GraphBaseline = 40f;
        private const float GraphPeak = 280f;
        /// <summary>
        /// Size of the history buffer passed to GetSalesHistory. RenderSalesGraph pads with
        /// baseline points up to this many samples.
        /// </summary>
        private const int SalesHistorySamples = 48;
        /// <summary>
        /// Refilled from the service on every analytics render and compared against
        /// renderedHistory.
        /// </summary>
        private readonly BigDouble[] historyBuffer = new BigDouble[SalesHistorySamples];
        private readonly List<float> graphSamples = new List<float>(SalesHistorySamples);
        /// <summary>
        /// Copy of the history last sent to the graph, so that an unchanged history skips the
        /// redraw.
        /// </summary>
        private readonly BigDouble[] renderedHistory = new BigDouble[SalesHistorySamples];

        /// <summary>
        /// Lives on the game root's ApplicationEvents rather than on the context, so it is bound
        /// and disposed apart from the context subscriptions. Update binds it again while it is
        /// null.
        /// </summary>
        private IDisposable languageChangedSubscription;
        private InternetCafeGameContext context;
        /// <summary>
        /// The context that the current selection belongs to. OnDisable clears context but keeps
        /// this value, so re-enabling with the same context keeps the player's page, while a
        /// different context resets the selection and the graph cache.
        /// </summary>
        private InternetCafeGameContext selectionContext;
        private string renderedGraphMachineKey;
        private float[] productShares = Array.Empty<float>();
        private int[] productPercents = Array.Empty<int>();
        /// <summary>
        /// Set to -1 so that the first real count, and any count after a context change, never
        /// matches and the graph draws.
        /// </summary>
        private int renderedHistoryCount = -1;
        private string selectedMachineKey;
        /// <summary>
        /// Set by a tab click. OnEnable keeps a player-picked page across visits; otherwise each
        /// visit clears the selection and EnsureValidSelection picks the default page.
        /// </summary>
        private bool selectedByPlayer;
        private bool initialized;
        private bool refreshQueued;
        private bool walletRefreshQueued;
        private float refreshTimerSeconds;
        /// <summary>
        /// Bumped each time new samples are sent to the graph, so the graph receives a different
        /// version number for every fresh sample list.
        /// </summary>
        private int graphVersion;
        /// <summary>
        /// Largest Chance across the whole product catalog, computed once in EnsureInitialized.
        /// Card appeal bars are scaled by it, so the most likely product fills its bar.
        /// </summary>
        private float maxProductChance;
        /// <summary>
        /// powerOnPending starts the CRT power-on on the next Update. powerOnStarted then stays
        /// true, so later visits do not replay it.
        /// </summary>
        private bool powerOnPending;
        private bool powerOnStarted;

        /// <summary>
        /// Null when no picture is wired.
        /// </summary>
        internal RectTransform TutorialMachinePictureTarget => machinePicture != null
            ? machinePicture.transform as RectTransform
            : null;

        /// <summary>
        /// Null when the button is unwired or not active in the hierarchy. RenderMachine hides the
        /// button once the selected machine is owned.
        /// </summary>
        internal RectTransform TutorialBuyMachineTarget => buyMachineButton != null && buyMachineButton.gameObject.activeInHierarchy
            ? buyMachineButton.transform as RectTransform
            : null;

        /// <summary>
        /// Appends to the caller's list without clearing it first, and leaves out missing or
        /// inactive tab buttons.
        /// </summary>
        internal void CollectTutorialTabTargets(List<RectTransform> into)
        {
            for (int i = 0; i < tabs.Length; i++)
            {
                Button button = tabs[i].button;
                if (button == null || !button.gameObject.activeInHierarchy) continue;
                if (button.transform is RectTransform rect)
                {
                    into.Add(rect);
                }
            }
        }

        /// <summary>
        /// Cards outside the selected machine's catalog are deactivated by RenderProducts, so only
        /// cards shown on the current page are added.
        /// </summary>
        internal void CollectTutorialProductCardTargets(List<RectTransform> into)
        {
            for (int i = 0; i < productCards.Length; i++)
            {
                CanteenProductCardView card = productCards[i];
                if (card == null || !card.gameObject.activeInHierarchy) continue;
                if (card.transform is RectTransform rect)
                {
                    into.Add(rect);
                }
            }
        }

        /// <summary>
        /// EnsureInitialized runs first so the listeners exist before any refresh. Bind must come
        /// before Refresh, because Refresh reads the canteen through the bound context.
        /// </summary>
        private void OnEnable()
        {
            EnsureInitialized();
            BindLanguageChanged();
            Bind(GetCurrentContext());
            // A new panel visit defaults to the first owned machine.
            if (!selectedByPlayer)
            {
                selectedMachineKey = null;
            }

            // Render at once so the power-on washes over finished content, and start playing
            // the power-on a frame late, once newly activated layout has its size.
            // The CCTV feed stays hidden until the power-on begins on the next Update.
            Refresh();
            // After the first play, powerOnStarted stays true, so this branch is skipped and the
            // CCTV feed is not hidden on later visits.
            if (!powerOnStarted && feedPowerOn != null)
            {
                powerOnPending = true;
                SetCctvVisible(false);
            }
        }

        /// <summary>
        /// Drops every subscription and the context while hidden, so events raised meanwhile queue
        /// nothing. selectionContext is kept so the next OnEnable can tell whether the context
        /// changed.
        /// </summary>
        private void OnDisable()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
            ClearSubscriptions();
            context = null;
        }

        /// <summary>
        /// Undoes the listeners added in EnsureInitialized. RemoveAllListeners clears every runtime
        /// listener on the tab buttons, not only the ones added here.
        /// </summary>
        private void OnDestroy()
        {
            for (int i = 0; i < tabs.Length; i++)
            {
                if (tabs[i].button != null) tabs[i].button.onClick.RemoveAllListeners();
            }

            if (buyMachineButton != null) buyMachineButton.onClick.RemoveListener(BuySelectedMachine);
        }

        /// <summary>
        /// Per frame, in order: start a pending power-on, sync CCTV visibility, rebind if the
        /// root's context changed, retry the language binding, then refresh when something is
        /// queued or a timer has run out.
        /// </summary>
        private void Update()
        {
            if (powerOnPending)
            {
                powerOnPending = false;
                powerOnStarted = true;
                // feedPowerOn is non-null here, because OnEnable only sets powerOnPending when a
                // power-on is wired.
                feedPowerOn.PlayOnce();
            }

            SetCctvVisible(feedPowerOn == null || !feedPowerOn.IsPlaying);

            InternetCafeGameContext runtimeContext = GetCurrentContext();
            // Catches the root swapping or losing its context while the panel is open. Binding
            // null clears the subscriptions, and the queued Refresh then returns early with no
            // canteen.
            if (!ReferenceEquals(runtimeContext, context))
            {
                Bind(runtimeContext);
                refreshQueued = true;
            }

            // Covers an OnEnable that ran before the game root existed. In that case the binding
            // was left null and is retried every frame until the root appears.
            if (languageChangedSubscription == null) BindLanguageChanged();
            refreshTimerSeconds += Time.unscaledDeltaTime;
            // With the defaults of 1 and 0.25 seconds: a canteen event refreshes on the next
            // frame; a money event 0.1 s after a refresh waits until the timer passes 0.25 s; with
            // no events, the panel refreshes once a second.
            if (refreshQueued || refreshTimerSeconds >= refreshIntervalSeconds
                || (walletRefreshQueued && refreshTimerSeconds >= walletRefreshIntervalSeconds))
            {
                Refresh();
            }
        }

        /// <summary>
        /// Null when there is no root instance or the root has no context yet. Callers treat null
        /// as having nothing to show.
        /// </summary>
        private static InternetCafeGameContext GetCurrentContext()
        {
            return InternetCafeGameRoot.HasInstance && InternetCafeGameRoot.Instance.HasContext
                ? InternetCafeGameRoot.Instance.Context
                : null;
        }

        /// <summary>
        /// Runs once per component lifetime; OnDestroy removes what it adds. It also computes
        /// maxProductChance, which starts at 0 and stays 0 if no product has a positive Chance, so
        /// appeal bars then render empty.
        /// </summary>
        private void EnsureInitialized()
        {
            if (initialized) return;
            initialized = true;
            for (int i = 0; i < tabs.Length; i++)
            {
                if (tabs[i].button == null) continue;
                // The key is copied into a local so each lambda captures its own tab's key,
                // instead of reading a shared loop index after the loop has finished.
                string machineKey = tabs[i].machineKey;
                tabs[i].button.onClick.AddListener(() => SelectMachine(machineKey));
            }

            if (buyMachineButton != null)
            {
                // Remove first so a repeated setup never leaves a second listener behind.
                buyMachineButton.onClick.RemoveListener(BuySelectedMachine);
                buyMachineButton.onClick.AddListener(BuySelectedMachine);
            }

            for (int i = 0; i < productCards.Length; i++)
            {
                if (productCards[i] != null)
                {
                    // The card keeps index i and passes it back to HandleProductAction, which
                    // reads machine.Products[i] of whatever machine is selected at press time.
                    productCards[i].Initialize(i, HandleProductAction);
                }
            }

            IReadOnlyList<CanteenProductDefinition> products = CanteenBalance.Products;
            for (int i = 0; i < products.Count; i++)
            {
                maxProductChance = Mathf.Max(maxProductChance, products[i].Chance);
            }
        }

        /// <summary>
        /// Disposes any earlier subscription first, so repeated calls never stack handlers. Without
        /// a root instance it stays null, and Update tries again.
        /// </summary>
        private void BindLanguageChanged()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = InternetCafeGameRoot.HasInstance
                ? InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ => refreshQueued = true)
                : null;
        }

        /// <summary>
        /// Always clears the old subscriptions before taking the new context. Selection and graph
        /// state reset only when the context differs from the one the selection was made in, and a
        /// null context leaves everything unsubscribed.
        /// </summary>
        private void Bind(InternetCafeGameContext runtimeContext)
        {
            ClearSubscriptions();
            context = runtimeContext;
            if (context == null) return;
            if (!ReferenceEquals(context, selectionContext))
            {
                selectionContext = context;
                selectedMachineKey = null;
                selectedByPlayer = false;
                renderedHistoryCount = -1;
            }

            subscriptions.Add(context.Events.Subscribe<CanteenChanged>(_ => refreshQueued = true));
            subscriptions.Add(context.Events.Subscribe<CanteenSlotChanged>(_ => refreshQueued = true));
            subscriptions.Add(context.Events.Subscribe<CanteenSale>(_ => refreshQueued = true));
            subscriptions.Add(context.Events.Subscribe<CanteenTripStarted>(_ => refreshQueued = true));
            subscriptions.Add(context.Events.Subscribe<CanteenEffectStarted>(_ => refreshQueued = true));
            subscriptions.Add(context.Events.Subscribe<CanteenEffectEnded>(_ => refreshQueued = true));
            subscriptions.Add(context.Events.Subscribe<ResearchCompleted>(_ => refreshQueued = true));
            // Wallet changes queue the throttled refresh instead of the immediate one.
            subscriptions.Add(context.Events.Subscribe<MoneyChanged>(_ => walletRefreshQueued = true));
        }

        /// <summary>
        /// The flags and the timer reset before rendering, so an event raised during the render
        /// queues another refresh for the next frame. It returns without drawing when no canteen is
        /// bound.
        /// </summary>
        private void Refresh()
        {
            refreshQueued = false;
            walletRefreshQueued = false;
            refreshTimerSeconds = 0f;
            CanteenService canteen = context != null ? context.Canteen : null;
            if (canteen == null) return;
            EnsureValidSelection(canteen);
            // After EnsureValidSelection this lookup fails only when no machine could be selected,
            // for example with an empty catalog, and the panel then keeps whatever it showed last.
            if (!CanteenBalance.TryGetMachine(selectedMachineKey, out CanteenMachineDefinition machine)) return;

            RenderTabs(canteen);
            RenderMachine(canteen, machine);
            RenderCamera(canteen, machine);
            RenderProducts(canteen, machine);
            RenderAnalytics(canteen, machine);
        }

        /// <summary>
        /// Passes null to GetRevenuePerSecond for the canteen-wide total; the per-machine readouts
        /// pass machine.Key.
        /// </summary>
        private void RenderTabs(CanteenService canteen)
        {
            SetText(totalLabel, Loc.Get("canteen.panel.total"));
            SetText(totalValueText, Numbers.BigDoubleFormatter.FormatSignedMoneyPerSecond(canteen.GetRevenuePerSecond(null)));
            SetTooltip(totalTooltip, Loc.Get("canteen.panel.total"), Loc.Get("canteen.panel.tooltip.total"));
            for (int i = 0; i < tabs.Length; i++)
            {
                MachineTab tab = tabs[i];
                if (!CanteenBalance.TryGetMachine(tab.machineKey, out CanteenMachineDefinition machine)) continue;
                // A tab reads as locked only when its machine is neither available nor owned, so
                // an owned machine never shows the locked colour.
                bool locked = !canteen.IsMachineAvailable(machine.Key) && !canteen.IsMachineOwned(machine.Key);
                SetActive(tab.pressedVisual, machine.Key == selectedMachineKey);
                SetText(tab.label, Loc.Get(machine.NameKey));
                SetColor(tab.label, locked ? disabledTextColor : normalTextColor);
                if (tab.tooltip != null)
                {
                    // The tab tooltip is on only for locked tabs, where it names the research that
                    // is needed. Unlocked tabs show no tooltip.
                    if (tab.tooltip.enabled != locked) tab.tooltip.enabled = locked;
                    if (locked) tab.tooltip.SetTooltipContent(Loc.Get(machine.NameKey), GetLockedMachineText(machine));
                }
            }
        }

        /// <summary>
        /// The buy button stays visible while the machine is not owned, but it is interactive only
        /// when the machine is also available and affordable. The price label greys out whenever
        /// the button cannot be pressed.
        /// </summary>
        private void RenderMachine(CanteenService canteen, CanteenMachineDefinition machine)
        {
            bool owned = canteen.IsMachineOwned(machine.Key);
            RenderMachinePicture(machine.Key);
            for (int i = 0; i < slotIcons.Length; i++)
            {
                // Slots research has not added yet hold no product and layer a padlock over
                // the empty well.
                bool slotActive = canteen.IsSlotActive(i);
                // The icon is null when the machine is not owned, the slot is inactive, the slot
                // holds no product, or no icon is listed for that product key; in each of these
                // cases the icon object is hidden.
                Sprite icon = owned && slotActive
                    ? FindIcon(canteen.GetSlotProduct(machine.Key, i))
                    : null;
                Image slotIcon = slotIcons[i];
                if (slotIcon != null)
                {
                    if (slotIcon.sprite != icon) slotIcon.sprite = icon;
                    // Called every refresh; once the pivot is centred, FitProductIcon returns
                    // after setting preserveAspect.
                    FitProductIcon(slotIcon);
                    SetActive(slotIcon.gameObject, icon != null);
                }

                if (i < slotLocks.Length)
                {
                    SetActive(slotLocks[i], !slotActive);
                }

                if (i < slotTooltips.Length && slotTooltips[i] != null)
                {
                    RenderSlotTooltip(slotTooltips[i], canteen, machine, i, owned, slotActive);
                }
            }

            // The income text is still set to the "none" string while its root is hidden.
            SetActive(machineIncomeRoot, owned);
            SetText(machineIncomeText, owned
                ? Numbers.BigDoubleFormatter.FormatSignedMoneyPerSecond(canteen.GetRevenuePerSecond(machine.Key))
                : Loc.Get("canteen.panel.none"));
            SetTooltip(machineIncomeTooltip, Loc.Get(machine.NameKey), GetMachineIncomeTooltip(canteen));
            bool available = canteen.IsMachineAvailable(machine.Key);
            bool buyable = !owned && available && canteen.CanAffordMachine(machine.Key);
            if (buyMachineButton != null)
            {
                SetActive(buyMachineButton.gameObject, !owned);
                if (buyMachineButton.interactable != buyable) buyMachineButton.interactable = buyable;
            }

            // The price label is written even while the button is hidden, so it is already correct
            // if the button reappears.
            SetText(buyMachineLabel, Numbers.BigDoubleFormatter.FormatMoneyCost(machine.Price));
            SetColor(buyMachineLabel, buyable ? normalTextColor : disabledTextColor);
            if (buyMachineTooltip != null)
            {
                // An available machine shows the buy hint; an unavailable one shows the research
                // requirement from GetLockedMachineText.
                buyMachineTooltip.SetTooltipContent(Loc.Get(machine.NameKey),
                    available ? Loc.Get("canteen.panel.machine.tooltip.buy") : GetLockedMachineText(machine));
            }
        }

        /// <summary>
        /// Position and size come from the matched entry, so each machine page can place its sprite
        /// differently inside the same Image. Checking before each assignment avoids touching the
        /// rect when nothing changed.
        /// </summary>
        private void RenderMachinePicture(string machineKey)
        {
            if (machinePicture == null) return;
            for (int i = 0; i < machinePictures.Length; i++)
            {
                MachinePicture entry = machinePictures[i];
                if (entry.picture == null || !string.Equals(entry.machineKey, machineKey, StringComparison.Ordinal)) continue;
                if (machinePicture.sprite != entry.picture) machinePicture.sprite = entry.picture;
                RectTransform rect = machinePicture.rectTransform;
                if (rect.anchoredPosition != entry.position) rect.anchoredPosition = entry.position;
                if (rect.sizeDelta != entry.size) rect.sizeDelta = entry.size;
                if (!machinePicture.enabled) machinePicture.enabled = true;
                return;
            }

            if (machinePicture.enabled) machinePicture.enabled = false;
        }

        /// <summary>
        /// All camera texts are set every refresh, so a language change reaches them too.
        /// </summary>
        private void RenderCamera(CanteenService canteen, CanteenMachineDefinition machine)
        {
            // The cam feed swaps to this page's machine. The REC lamp follows the feed's signal,
            // or the machine's ownership when no feed is wired.
            if (camFeed != null)
            {
                camFeed.SetMachine(machine.Key);
            }

            SetActive(recIndicator, camFeed != null
                ? camFeed.HasSignal
                : canteen.IsMachineOwned(machine.Key));
            // The camera number is the machine's catalog index plus one, so the first machine in
            // the catalog is camera 1.
            string camTitle = Loc.Format("canteen.panel.cam",
                RegionalFormat.FormatInteger(CanteenBalance.GetMachineIndex(machine.Key) + 1));
            SetText(camLabel, camTitle);
            SetTooltip(camTooltip, camTitle, Loc.Get("canteen.panel.tooltip.cam"));
            SetText(recLabel, Loc.Get("canteen.panel.rec"));
            SetText(noSignalText, Loc.Get("canteen.panel.no_signal"));
        }

        /// <summary>
        /// Shared labels and tooltip texts are looked up once, before the card loop, and reused for
        /// every card.
        /// </summary>
        private void RenderProducts(CanteenService canteen, CanteenMachineDefinition machine)
        {
            bool owned = canteen.IsMachineOwned(machine.Key);
            bool slotFree = canteen.GetFreeSlotIndex(machine.Key) >= 0;
            string appealLabel = Loc.Get("canteen.panel.appeal");
            string activeLabel = Loc.Get("canteen.panel.active");
            string appealTooltipTitle = Loc.Get("canteen.panel.tooltip.appeal.title");
            string appealTooltip = Loc.Get("canteen.panel.tooltip.appeal");
            float appealMultiplier = canteen.BuyChanceMultiplier;
            // A multiplier of 1.25, for example, appends a line with the ratio 0.25 formatted as a
            // percent. At 1 or below, the base text stands alone.
            if (appealMultiplier > 1f)
            {
                // Only while the buy chance is boosted: the bonus is explained beside the
                // value it changes.
                appealTooltip = string.Concat(appealTooltip, "\n",
                    Loc.Format("canteen.panel.tooltip.appeal.meal_deal",
                        RegionalFormat.FormatRatioAsPercent(appealMultiplier - 1f)));
            }

            string activeTooltipTitle = Loc.Get("canteen.panel.tooltip.active.title");
            string activeTooltip = Loc.Get("canteen.panel.tooltip.active");
            string effectTooltip = Loc.Get("canteen.panel.tooltip.effect");
            float strength = canteen.ProductEffectStrength;
            // The same pattern applies to effect strength: 1.5 appends a line built from the ratio
            // 0.5.
            string effectTooltipWithStrength = strength > 1f
                ? string.Concat(effectTooltip, "\n",
                    Loc.Format("canteen.panel.tooltip.effect.king_size",
                        RegionalFormat.FormatRatioAsPercent(strength - 1f)))
                : effectTooltip;
            for (int i = 0; i < productCards.Length; i++)
            {
                CanteenProductCardView card = productCards[i];
                if (card == null) continue;
                bool inCatalog = i < machine.Products.Count;
                SetActive(card.gameObject, inCatalog);
                if (!inCatalog) continue;

                CanteenProductDefinition product = machine.Products[i];
                string productName = Loc.Get(product.NameKey);
                string effectName = Loc.Get(product.EffectNameKey);
                bool loaded = canteen.IsProductOwned(product.Key);
                // loadedSlot is -1 unless the machine is owned and the product is bought.
                // activeSlot keeps it only when IsSlotActive accepts it, and is -1 otherwise.
                int loadedSlot = owned && loaded ? canteen.GetLoadedSlotIndex(product.Key) : -1;
                int activeSlot = canteen.IsSlotActive(loadedSlot) ? loadedSlot : -1;
                int active = canteen.GetActiveEffectCount(product.Key);
                string actionLabel;
                bool actionEnabled;
                string actionTooltip;
                // Three card states: not yet bought shows the price; bought and loaded in a slot
                // shows Remove; bought but not loaded shows Load.
                if (!loaded)
                {
                    actionLabel = Numbers.BigDoubleFormatter.FormatMoneyCost(product.Price);
                    actionEnabled = owned && canteen.CanAffordProduct(product.Key);
                    actionTooltip = owned
                        ? Loc.Get(product.TooltipKey)
                        : Loc.Format("canteen.panel.product.tooltip.needs_machine", Loc.Get(machine.NameKey));
                }
                else if (loadedSlot >= 0)
                {
                    actionLabel = Loc.Get("canteen.panel.remove");
                    actionEnabled = true;
                    actionTooltip = activeSlot >= 0
                        ? Loc.Format("canteen.panel.product.tooltip.remove", RegionalFormat.FormatInteger(loadedSlot + 1))
                        : Loc.Get("canteen.panel.product.tooltip.remove.inactive");
                }
                else
                {
                    actionLabel = Loc.Get("canteen.panel.load");
                    // Load can be pressed only on an owned machine that has a free slot. The
                    // tooltip names that free slot counting from 1, so free index 2 reads as slot
                    // 3.
                    actionEnabled = owned && slotFree;
                    actionTooltip = slotFree
                        ? Loc.Format("canteen.panel.product.tooltip.load",
                            RegionalFormat.FormatInteger(canteen.GetFreeSlotIndex(machine.Key) + 1))
                        : Loc.Get("canteen.panel.product.tooltip.full");
                }

                // The appeal bar is Chance over the catalog maximum: a chance of 0.3 with a
                // maximum of 0.6 fills half the bar.
                card.Render(
                    FindIcon(product.Key),
                    productName,
                    effectName,
                    Loc.Get(product.EffectTextKey),
                    appealLabel,
                    maxProductChance > 0f ? product.Chance / maxProductChance : 0f,
                    activeLabel,
                    // The stocked-but-inactive case reads as "none right now", not a count
                    // the slot cannot deliver.
                    activeSlot < 0 && (loadedSlot >= 0 || active == 0)
                        ? Loc.Get("canteen.panel.none")
                        : FormatPcs(active),
                    activeSlot,
                    actionLabel,
                    actionEnabled,
                    productName,
                    actionTooltip,
                    normalTextColor,
                    disabledTextColor);
                // Thirsty-kind effects get the plain effect text; every other kind gets the
                // version with the strength line when strength is above 1.
                card.RenderInfoTooltips(
                    effectName,
                    product.EffectKind == CanteenEffectKind.Thirsty ? effectTooltip : effectTooltipWithStrength,
                    appealTooltipTitle,
                    appealTooltip,
                    activeTooltipTitle,
                    activeTooltip);
            }
        }

        /// <summary>
        /// Every label is reset on each refresh, so language changes apply on the next render
        /// without any separate handling.
        /// </summary>
        private void RenderAnalytics(CanteenService canteen, CanteenMachineDefinition machine)
        {
            SetText(salesTitle, Loc.Get("canteen.panel.sales"));
            SetText(byProductTitle, Loc.Get("canteen.panel.by_product"));
            SetText(bestSellerTitle, Loc.Get("canteen.panel.best_seller"));
            SetText(totalsTitle, Loc.Get("canteen.panel.totals"));
            SetText(customersTitle, Loc.Get("canteen.panel.customers"));
            SetText(soldLabel, Loc.Get("canteen.panel.sold"));
            SetText(incomeLabel, Loc.Get("canteen.panel.income"));
            SetText(lifetimeLabel, Loc.Get("canteen.panel.lifetime"));
            SetText(tripsLabel, Loc.Get("canteen.panel.trips"));
            SetText(buyRateLabel, Loc.Get("canteen.panel.buy_rate"));
            SetText(boostedLabel, Loc.Get("canteen.panel.boosted"));
            RenderAnalyticsTooltips(canteen, machine);
            RenderSalesGraph(canteen, machine);

            int count = machine.Products.Count;
            // The share arrays only grow, and they are reused across machines. Entries past count
            // are left over from earlier renders and are never read.
            if (productShares.Length < count)
            {
                productShares = new float[count];
                productPercents = new int[count];
            }

            for (int i = 0; i < count; i++)
            {
                productShares[i] = canteen.GetProductSalesShare(machine.Products[i].Key);
            }

            // Percentages are correctly rounded whole numbers, so once anything has sold they
            // sum to exactly 100 and the meters close at full.
            ToWholePercents(productShares, count, productPercents);
            // Meters and icons past this machine's product count are hidden before the shown ones
            // are filled.
            for (int i = count; i < productMeters.Length; i++)
            {
                SetActive(productMeters[i] != null ? productMeters[i].gameObject : null, false);
            }

            for (int i = count; i < meterIcons.Length; i++)
            {
                SetActive(meterIcons[i] != null ? meterIcons[i].gameObject : null, false);
            }

            for (int i = 0; i < count; i++)
            {
                CanteenProductDefinition product = machine.Products[i];
                if (i < productMeters.Length && productMeters[i] != null)
                {
                    SetActive(productMeters[i].gameObject, true);
                    productMeters[i].Render(productPercents[i] / 100f);
                }

                if (i < meterIcons.Length && meterIcons[i] != null)
                {
                    SetActive(meterIcons[i].gameObject, true);
                    Sprite icon = FindIcon(product.Key);
                    if (meterIcons[i].sprite != icon) meterIcons[i].sprite = icon;
                    FitProductIcon(meterIcons[i]);
                    if (meterIcons[i].enabled != (icon != null)) meterIcons[i].enabled = icon != null;
                    // Products on offer show in full colour; others get the faded tint.
                    Color iconColor = canteen.IsProductOnOffer(product.Key) ? Color.white : unloadedMeterIconColor;
                    if (meterIcons[i].color != iconColor) meterIcons[i].color = iconColor;
                }
            }

            // The best-seller percentage is read from the rounded meter values, so it matches its
            // meter. It falls back to 0 if the seller is not in this machine's product list.
            if (canteen.TryGetBestSeller(machine.Key, out CanteenProductDefinition seller, out _))
            {
                int index = IndexOfProduct(machine, seller.Key);
                SetText(bestSellerName, Loc.Get(seller.NameKey));
                SetText(bestSellerShare, RegionalFormat.FormatRatioAsPercent(index >= 0 ? productPercents[index] / 100d : 0d));
            }
            else
            {
                SetText(bestSellerName, Loc.Get("canteen.panel.none"));
                // With no best seller, the share text is cleared rather than showing 0.
                SetText(bestSellerShare, string.Empty);
            }

            SetText(soldValue, RegionalFormat.FormatInteger(canteen.GetMachineItemsSold(machine.Key)));
            SetText(incomeValue, Numbers.BigDoubleFormatter.FormatSignedMoneyPerSecond(canteen.GetRevenuePerSecond(machine.Key)));
            SetText(lifetimeValue, Numbers.BigDoubleFormatter.FormatMoney(canteen.GetMachineLifetimeRevenue(machine.Key)));
            SetText(tripsValue, Loc.Format("canteen.panel.trips.value", RegionalFormat.FormatInteger(canteen.GetTripsPerMinute(machine.Key))));
            if (buyRateBar != null) buyRateBar.SetNormalizedValue(canteen.GetBuyRate(machine.Key));
            SetText(boostedValue, FormatPcs(canteen.GetBoostedCustomerCount(machine.Key)));
        }

        /// <summary>
        /// Checks run in order of precedence: an inactive slot shows the padlock text, an unowned
        /// machine shows the needs-machine text, a known product shows its name and effect lines,
        /// and anything else shows the empty-slot text.
        /// </summary>
        private void RenderSlotTooltip(TooltipTriggerView tooltip, CanteenService canteen, CanteenMachineDefinition machine,
            int slotIndex, bool machineOwned, bool slotActive)
        {
            string title = Loc.Format("canteen.panel.tooltip.slot.title", RegionalFormat.FormatInteger(slotIndex + 1));
            if (!slotActive)
            {
                tooltip.SetTooltipContent(title, Loc.Get("canteen.panel.tooltip.slot.locked"));
                return;
            }

            if (!machineOwned)
            {
                tooltip.SetTooltipContent(title, Loc.Format("canteen.panel.product.tooltip.needs_machine", Loc.Get(machine.NameKey)));
                return;
            }

            string productKey = canteen.GetSlotProduct(machine.Key, slotIndex);
            if (CanteenBalance.TryGetProduct(productKey, out CanteenProductDefinition product))
            {
                tooltip.SetTooltipContent(Loc.Get(product.NameKey), string.Concat(
                    Loc.Get(product.TooltipKey), "\n",
                    Loc.Get(product.EffectNameKey), "\n",
                    Loc.Get(product.EffectTextKey)));
                return;
            }

            tooltip.SetTooltipContent(title, Loc.Get("canteen.panel.tooltip.slot.empty"));
        }

        private void RenderAnalyticsTooltips(CanteenService canteen, CanteenMachineDefinition machine)
        {
            int graphSeconds = 4;
            SetTooltip(salesTooltip, Loc.Get("canteen.panel.sales"), Loc.Format("canteen.panel.tooltip.sales", RegionalFormat.FormatInteger(graphSeconds)));
            SetTooltip(byProductTooltip, Loc.Get("canteen.panel.by_product"), Loc.Get("canteen.panel.tooltip.by_product"));
            SetTooltip(bestSellerTooltip, Loc.Get("canteen.panel.best_seller"), Loc.Get("canteen.panel.tooltip.best_seller"));
            SetTooltip(soldTooltip, Loc.Get("canteen.panel.tooltip.sold.title"), GetSoldTooltip(machine));
            SetTooltip(incomeTooltip, Loc.Get("canteen.panel.tooltip.income.title"), GetMachineIncomeTooltip(canteen));
            SetTooltip(lifetimeTooltip, Loc.Get("canteen.panel.tooltip.lifetime.title"), Loc.Get("canteen.panel.tooltip.lifetime"));
            SetTooltip(tripsTooltip, Loc.Get("canteen.panel.tooltip.trips.title"), Loc.Get("canteen.panel.tooltip.trips"));
            SetTooltip(buyRateTooltip, Loc.Get("canteen.panel.tooltip.buy_rate.title"), Loc.Get("canteen.panel.tooltip.buy_rate"));
            SetTooltip(boostedTooltip, Loc.Get("canteen.panel.tooltip.boosted.title"), Loc.Get("canteen.panel.tooltip.boosted"));
        }

        /// <summary>
        /// Static, because it reads only the service. Each active bonus appends its own line, so
        /// both lines can appear together.
        /// </summary>
        private static string GetMachineIncomeTooltip(CanteenService canteen)
        {
            string tooltip = Loc.Get("canteen.panel.tooltip.machine_income");
            float saleMultiplier = canteen.SaleMultiplier;
            if (saleMultiplier > 1f)
            {
                // Only while a sale bonus applies.
                tooltip = string.Concat(tooltip, "\n",
                    Loc.Format("canteen.panel.tooltip.machine_income.coin_mechs",
                        RegionalFormat.FormatRatioAsPercent(saleMultiplier - 1f)));
            }

            float priceRaise = canteen.PriceRaiseMultiplier;
            if (priceRaise > 1f)
            {
                // Only while sell prices are raised.
                tooltip = string.Concat(tooltip, "\n",
                    Loc.Format("canteen.panel.tooltip.machine_income.price_raise",
                        RegionalFormat.FormatRatioAsPercent(priceRaise - 1f)));
            }

            return tooltip;
        }

        /// <summary>
        /// Adds the extra line only for the machine keyed "Coffee", and only when research gives a
        /// positive seconds value; any other machine, or a missing research service, gets the base
        /// text.
        /// </summary>
        private string GetSoldTooltip(CanteenMachineDefinition machine)
        {
            string tooltip = Loc.Get("canteen.panel.tooltip.sold");
            ResearchService research = context != null ? context.Research : null;
            float conveyorSeconds = research != null && research.Modifiers != null
                ? research.Modifiers.CanteenCoffeeStaffResearchSeconds
                : 0f;
            if (conveyorSeconds <= 0f || machine == null
                || !string.Equals(machine.Key, "Coffee", StringComparison.Ordinal))
            {
                return tooltip;
            }

            // Units are seconds times research output per second: 2.5 s at 50 per second gives
            // 125, shown as "125". Below 100 the value keeps one decimal, so 40.25 shows as 40.3.
            double conveyorUnits = conveyorSeconds * research.GetTotalResearchOutputPerSecond();
            return tooltip + "\n" + Loc.Format(
                "canteen.panel.tooltip.coffee_tab",
                RegionalFormat.FormatNumber(
                    conveyorSeconds,
                    "0.#"),
                RegionalFormat.FormatNumber(
                    conveyorUnits,
                    conveyorUnits >= 100d
                        ? "#,##0"
                        : "#,##0.#"));
        }

        /// <summary>
        /// Bails out before building samples when the history and machine are unchanged, so the
        /// graph keeps its last drawing and graphVersion does not move.
        /// </summary>
        private void RenderSalesGraph(CanteenService canteen, CanteenMachineDefinition machine)
        {
            if (salesGraph == null) return;
            int count = canteen.GetSalesHistory(machine.Key, historyBuffer);
            if (!HasGraphHistoryChanged(machine.Key, count)) return;
            BigDouble scale = BigDouble.Zero;
            // The scale is the largest value in the history, so the biggest sample reaches
            // GraphPeak. When the whole history is zero, every point sits at the baseline.
            for (int i = 0; i < count; i++) scale = BigDouble.Max(scale, historyBuffer[i]);
            graphSamples.Clear();
            // Missing older samples fill the front with baseline points. For example, a history of
            // [2, 4] becomes 46 baseline points followed by 160 and 280.
            for (int i = count; i < historyBuffer.Length; i++) graphSamples.Add(GraphBaseline);
            for (int i = 0; i < count; i++)
            {
                float normalized = scale > BigDouble.Zero
                    ? (float)BigDouble.Divide(historyBuffer[i], scale).ToDoubleClamped(0d, 1d)
                    : 0f;
                graphSamples.Add(Mathf.Lerp(GraphBaseline, GraphPeak, normalized));
            }

            graphVersion++;
            float last = graphSamples[graphSamples.Count - 1];
            // The newest sample is passed as the current value, both rounded and unrounded.
            salesGraph.Render(Mathf.RoundToInt(last), 100, last,
                false, graphSamples, null, graphVersion, false, 0f);
        }

        /// <summary>
        /// Changes state as it checks: when the history differs, it copies the history into the
        /// cache. Call it once per render, because a second call in the same pass would then report
        /// no change.
        /// </summary>
        private bool HasGraphHistoryChanged(string machineKey, int count)
        {
            bool changed = count != renderedHistoryCount || !string.Equals(machineKey, renderedGraphMachineKey, StringComparison.Ordinal);
            for (int i = 0; !changed && i < count; i++) changed = historyBuffer[i] != renderedHistory[i];
            if (changed)
            {
                Array.Copy(historyBuffer, renderedHistory, count);
                renderedHistoryCount = count;
                renderedGraphMachineKey = machineKey;
            }

            return changed;
        }

        // Largest-remainder rounding of the products' share of the machine's sales: every
        // percent of 0..100 lands on exactly one product, so the meters close at full.
        public static void ToWholePercents(IReadOnlyList<float> shares, int count, int[] percents)
        {
            double sum = 0;
            for (int i = 0; i < count; i++) sum += UsableShare(shares[i]);
            int assigned = 0;
            for (int i = 0; i < count; i++)
            {
                percents[i] = sum > 0 ? (int)Math.Floor(UsableShare(shares[i]) / sum * 100d) : 0;
                assigned += percents[i];
            }

            // Each pass gives one leftover point to the largest remaining fraction, with ties
            // going to the lowest index. A product that has just gained a point drops to a
            // negative remainder and cannot win again before the others.
            for (int remaining = sum > 0 ? 100 - assigned : 0; remaining > 0; remaining--)
            {
                int best = -1;
                double bestRemainder = -1;
                for (int i = 0; i < count; i++)
                {
                    double share = UsableShare(shares[i]);
                    if (share <= 0) continue;
                    double remainder = share / sum * 100d - percents[i];
                    if (remainder > bestRemainder)
                    {
                        best = i;
                        bestRemainder = remainder;
                    }
                }

                if (best < 0) break;
                percents[best]++;
            }
        }

        private static double UsableShare(float share)
        {
            // Written as !(share > 0f) so that NaN, which fails every comparison, also maps to
            // zero.
            if (!(share > 0f) || float.IsInfinity(share)) return 0d;
            return share;
        }

        /// <summary>
        /// Returns -1 when the key is not in this machine's list; callers check for that before
        /// indexing.
        /// </summary>
        private static int IndexOfProduct(CanteenMachineDefinition machine, string productKey)
        {
            for (int i = 0; i < machine.Products.Count; i++)
            {
                if (string.Equals(machine.Products[i].Key, productKey, StringComparison.Ordinal)) return i;
            }

            return -1;
        }

        /// <summary>
        /// Ignores keys the catalog does not know. A valid pick is remembered as the player's
        /// choice and drawn immediately.
        /// </summary>
        private void SelectMachine(string machineKey)
        {
            if (!CanteenBalance.TryGetMachine(machineKey, out _)) return;
            selectedMachineKey = machineKey;
            selectedByPlayer = true;
            Refresh();
        }

        /// <summary>
        /// The click sound starts before the purchase, since a successful buy makes the next
        /// Refresh hide this button. The result of TryBuyMachine is not checked; the refresh shows
        /// the outcome either way.
        /// </summary>
        private void BuySelectedMachine()
        {
            CanteenService canteen = context != null ? context.Canteen : null;
            if (canteen == null || selectedMachineKey == null) return;
            ButtonClickSfx clickSfx = buyMachineButton != null ? buyMachineButton.GetComponent<ButtonClickSfx>() : null;
            if (clickSfx != null) clickSfx.PlayClickSfxBeforeStateChanges();
            canteen.TryBuyMachine(selectedMachineKey);
            Refresh();
        }

        /// <summary>
        /// Chooses buy, unload or load from the product's current state, matching the three card
        /// states of RenderProducts. Indices outside the selected machine's product list are
        /// ignored.
        /// </summary>
        private void HandleProductAction(int cardIndex)
        {
            CanteenService canteen = context != null ? context.Canteen : null;
            if (canteen == null || !CanteenBalance.TryGetMachine(selectedMachineKey, out CanteenMachineDefinition machine)
                || cardIndex < 0 || cardIndex >= machine.Products.Count)
            {
                return;
            }

            string productKey = machine.Products[cardIndex].Key;
            if (!canteen.IsProductOwned(productKey))
            {
                canteen.TryBuyProduct(productKey);
            }
            else if (canteen.IsProductLoaded(productKey))
            {
                canteen.TryUnloadProduct(productKey);
            }
            else
            {
                canteen.TryLoadProduct(productKey);
            }

            Refresh();
        }

        /// <summary>
        /// Keeps a key the catalog still knows. Otherwise it picks the first owned machine in
        /// catalog order, and with none owned, the first machine in the catalog.
        /// </summary>
        private void EnsureValidSelection(CanteenService canteen)
        {
            if (selectedMachineKey != null && CanteenBalance.TryGetMachine(selectedMachineKey, out _)) return;
            selectedMachineKey = null;
            IReadOnlyList<CanteenMachineDefinition> machines = CanteenBalance.Machines;
            for (int i = 0; i < machines.Count && selectedMachineKey == null; i++)
            {
                if (canteen.IsMachineOwned(machines[i].Key)) selectedMachineKey = machines[i].Key;
            }

            if (selectedMachineKey == null && machines.Count > 0) selectedMachineKey = machines[0].Key;
        }

        /// <summary>
        /// Falls back to the generic locked text when the machine names no research, no research
        /// service is bound, or the lookup returns nothing.
        /// </summary>
        private string GetLockedMachineText(CanteenMachineDefinition machine)
        {
            ResearchDefinition requirement = null;
            if (!string.IsNullOrEmpty(machine.RequiredResearchId) && context != null && context.Research != null)
            {
                context.Research.TryGetResearchDefinition(machine.RequiredResearchId, out requirement);
            }

            return requirement != null
                ? Loc.Format("canteen.panel.machine.tooltip.locked", requirement.DisplayName)
                : Loc.Get("canteen.panel.machine.tooltip.locked.generic");
        }

        /// <summary>
        /// The singular key is used only for exactly 1, so 0 uses the plural form.
        /// </summary>
        private static string FormatPcs(int count)
        {
            return Loc.Format(count == 1 ? "canteen.panel.pcs.one" : "canteen.panel.pcs", RegionalFormat.FormatInteger(count));
        }

        /// <summary>
        /// A null key returns null without scanning. When several entries share a key, the first
        /// one wins.
        /// </summary>
        private Sprite FindIcon(string productKey)
        {
            for (int i = 0; productKey != null && i < productIcons.Length; i++)
            {
                if (string.Equals(productIcons[i].productKey, productKey, StringComparison.Ordinal))
                {
                    return productIcons[i].icon;
                }
            }

            return null;
        }

        // Product icons keep their aspect ratio inside their rect. The pivot is moved to the
        // centre without moving the rect, so the letterboxed picture stays centred.
        internal static void FitProductIcon(Image image)
        {
            if (image == null) return;
            image.preserveAspect = true;
            RectTransform rt = image.rectTransform;
            Vector2 center = new Vector2(0.5f, 0.5f);
            Vector2 pivotShift = center - rt.pivot;
            if (pivotShift == Vector2.zero) return;
            Vector2 size = rt.rect.size;
            Vector3 scale = rt.localScale;
            rt.pivot = center;
            rt.anchoredPosition += new Vector2(pivotShift.x * size.x * scale.x, pivotShift.y * size.y * scale.y);
        }

        /// <summary>
        /// These setters compare before assigning, so refreshes with unchanged values leave UI
        /// properties untouched. Null targets are skipped.
        /// </summary>
        private void SetCctvVisible(bool visible)
        {
            if (cctvFeed != null && cctvFeed.enabled != visible) cctvFeed.enabled = visible;
        }

        private static void SetActive(GameObject target, bool active)
        {
            if (target != null && target.activeSelf != active) target.SetActive(active);
        }

        private static void SetText(TMP_Text label, string text)
        {
            if (label != null && label.text != text) label.text = text;
        }

        private static void SetTooltip(TooltipTriggerView tooltip, string title, string body)
        {
            if (tooltip != null) tooltip.SetTooltipContent(title, body);
        }

        private static void SetColor(TMP_Text label, Color color)
        {
            if (label != null && label.color != color) label.color = color;
        }

        /// <summary>
        /// Entries may be null, which the null-conditional skips. The list is emptied so that the
        /// next Bind starts with no subscriptions.
        /// </summary>
        private void ClearSubscriptions()
        {
            for (int i = 0; i < subscriptions.Count; i++) subscriptions[i]?.Dispose();
            subscriptions.Clear();
        }

        /// <summary>
        /// Inspector row for one tab. The machine key ties the button's click, pressed visual,
        /// label and tooltip to one catalog machine.
        /// </summary>
        [Serializable]
        private struct MachineTab
        {
            [Tooltip("Catalog key of the machine this tab opens: Drinks, Snacks, Coffee or HotFood.")]
            public string machineKey;

            [Tooltip("Tab button.")]
            public Button button;

            [Tooltip("Pressed look shown while this tab's page is open.")]
            public GameObject pressedVisual;

            [Tooltip("Tab text: the machine name.")]
            public TMP_Text label;

            [Tooltip("Tooltip on the tab; enabled only while the machine still needs its research.")]
            public TooltipTriggerView tooltip;
        }

        /// <summary>
        /// Per-machine placement of the shared big picture, applied by RenderMachinePicture when
        /// the key matches.
        /// </summary>
        [Serializable]
        private struct MachinePicture
        {
            [Tooltip("Catalog key of the machine: Drinks, Snacks, Coffee or HotFood.")]
            public string machineKey;

            [Tooltip("Machine sprite shown on this machine's page.")]
            public Sprite picture;

            [Tooltip("Top-left corner of the picture in the machine spot, in canvas units.")]
            public Vector2 position;

            [Tooltip("Picture size in canvas units: the sprite's pixels times one whole pixel scale shared by all machines, so all four keep the same pixel size.")]
            public Vector2 size;
        }

        /// <summary>
        /// Key-to-sprite row searched by FindIcon for slots, cards and meter icons.
        /// </summary>
        [Serializable]
        private struct ProductIcon
        {
            [Tooltip("Catalog key of the product, for example Tea or PizzaSlice.")]
            public string productKey;

            [Tooltip("Product icon.")]
            public Sprite icon;
        }
    }
}
