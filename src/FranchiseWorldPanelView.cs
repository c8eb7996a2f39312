/*
 * Binds the franchise world panel to a simulation source and redraws it when flags say so. The
 * source is built from the live game context's franchise service, or it is a preview source that
 * advances on its own. Event subscriptions only set dirty flags. Each frame, Tick decides whether
 * RefreshNow redraws the HUD, the shown tab page, the impact block and the region strip. Action
 * buttons register here and report clicks and hovers back. A click runs its action through the
 * source and shows a note. A hover compares the live sim with source.Preview for the selected
 * market. EnsureInitialized must run before any binding, so Awake and OnEnable both call it.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>The franchise world screen: the globe with its HUD, the tab pages (Country,
    /// World, HQ, Projects) and the region strip. The panel only draws; the simulation is
    /// the service's job. Hovering an action button computes a ghost of its effect for the
    /// impact block; hover never buys.</summary>
    public sealed class FranchiseWorldPanelView : MonoBehaviour
    {
        [Header("Globe screen")]
        [SerializeField, Tooltip("The globe (RawImage + FranchiseGlobeView).")] private FranchiseGlobeView globe = null;
        [SerializeField, Tooltip("HUD on the globe screen.")] private FranchiseWorldHudView hud = null;
        [SerializeField, Tooltip("The Country page.")] private FranchiseWorldCountryPageView countryPage = null;

        [Header("Tabs and pages")]
        [SerializeField, Tooltip("Tab buttons (Country, World, HQ, Projects).")] private FranchiseWorldTabButtonView[] tabs = Array.Empty<FranchiseWorldTabButtonView>();
        [SerializeField, Tooltip("Page roots in tab order (Country, World, HQ, Projects). C3a-2 builds the World, HQ and Projects pages into theirs.")] private RectTransform[] pageRoots = Array.Empty<RectTransform>();

        [Header("Region strip")]
        [SerializeField, Tooltip("Region tiles (Europe, Americas, Asia, Rest of World).")] private FranchiseWorldRegionTileView[] regionTiles = Array.Empty<FranchiseWorldRegionTileView>();

        [Header("Notes")]
        [SerializeField, Tooltip("Layer over the whole panel for the short notes after a click (cost, \"Not enough cash\").")] private FranchiseWorldFloatingTextLayer notesLayer = null;
        [SerializeField, Tooltip("How far above the pressed button's top edge a note starts, canvas units (P3.2).")] private float noteLift = 6f;

        [Header("Refresh")]
        [SerializeField, Min(0.05f), Tooltip("Shortest time between two value refreshes caused by world events (unscaled seconds).")] private float refreshIntervalSeconds = 0.25f;
        /// <summary>
        /// Keeps countdowns such as the trial CD timer moving even when no event arrives, since
        /// RefreshNow resets this timer each time it runs.
        /// </summary>
        [SerializeField, Min(0.1f), Tooltip("Values are refreshed at least this often while the panel is open (timers, sunset).")] private float slowRefreshSeconds = 1f;

        [Header("Notes look")]
        [SerializeField, Tooltip("Note text after a purchase.")] private Color noteTextColor = new Color32(0x1B, 0x7D, 0x36, 0xFF);
        [SerializeField, Tooltip("Note face after a purchase.")] private Color noteFaceColor = new Color32(0xFB, 0xF7, 0xCF, 0xFF);
        [SerializeField, Tooltip("Note border after a purchase.")] private Color noteBorderColor = new Color32(0xA7, 0xA1, 0x72, 0xFF);
        [SerializeField, Tooltip("Note text when something is missing.")] private Color missTextColor = new Color32(0x8A, 0x5A, 0x00, 0xFF);
        [SerializeField, Tooltip("Note face when something is missing.")] private Color missFaceColor = new Color32(0xFF, 0xF4, 0xBC, 0xFF);
        [SerializeField, Tooltip("Note border when something is missing.")] private Color missBorderColor = new Color32(0x99, 0x69, 0x00, 0xFF);

        /// <summary>
        /// Disposable handles for every event subscription of the current source;
        /// ClearSubscriptions disposes and empties them before each rebind.
        /// </summary>
        private readonly List<IDisposable> subscriptions = new List<IDisposable>();
        /// <summary>
        /// Guards RegisterActionButton against wiring the same button twice.
        /// </summary>
        private readonly List<FranchiseWorldActionButtonView> registeredButtons = new List<FranchiseWorldActionButtonView>();
        /// <summary>
        /// Indexed by the FranchiseWorldTab value, so slot order must match the tab enum; filled
        /// from page roots or by SetPage.
        /// </summary>
        private readonly IFranchiseWorldPage[] pages = new IFranchiseWorldPage[4];
        /// <summary>
        /// Per-tab "new" badge flags, indexed by tab; ShowTab clears the flag of the tab it shows.
        /// </summary>
        private readonly bool[] tabNew = new bool[4];
        /// <summary>
        /// Last packed state key per region tile; RenderRegions rebuilds a tile's tooltip only when
        /// its key changes or on a full refresh.
        /// </summary>
        private readonly int[] regionKeys = new int[4];
        private readonly FranchiseWorldGhost ghost = new FranchiseWorldGhost();
        private readonly FranchiseWorldImpactRows impactRows = new FranchiseWorldImpactRows();
        private static readonly string[] TabTitleKeys = { "franchiseworld.tab.country.title", "franchiseworld.tab.world.title", "franchiseworld.tab.hq.title", "franchiseworld.tab.projects.title" };
        private static readonly string[] TabTooltipKeys = { "franchiseworld.tab.country.tooltip", "franchiseworld.tab.world.tooltip", "franchiseworld.tab.hq.tooltip", "franchiseworld.tab.projects.tooltip" };
        /// <summary>
        /// Starts at MaxValue so the first refresh with a HUD builds the advice at once instead of
        /// waiting a second.
        /// </summary>
        private float sinceAdvice = float.MaxValue;
        /// <summary>
        /// MinValue never matches a real key, so the first RenderHudTooltips call always builds the
        /// tooltips.
        /// </summary>
        private int hudTipKey = int.MinValue;
        private long hudTipBudgetKey = long.MinValue;
        /// <summary>
        /// Time of the last HUD tooltip rebuild; a changed director budget alone may rebuild again
        /// only one second after it.
        /// </summary>
        private float hudTipBudgetTime = float.MinValue;
        /// <summary>
        /// -1 means no market chosen yet; RefreshNow then selects the catalog's first market.
        /// </summary>
        private int selectedMarket = -1;
        /// <summary>
        /// Packed state of the trial CD tooltip; RenderCdTooltip skips rebuilding while it is
        /// unchanged.
        /// </summary>
        private int lastCdTooltipKey = int.MinValue;
        private IDisposable languageSubscription;
        /// <summary>
        /// The context the live source was built from; Tick compares it by reference to notice a
        /// new game context.
        /// </summary>
        private InternetCafeGameContext context;
        private FranchiseWorldPanelSource source;
        private FranchiseWorldActionButtonView hoveredButton;
        private FranchiseWorldTab currentTab = FranchiseWorldTab.Country;
        private bool initialized;
        /// <summary>
        /// Starts true so the first refresh redraws everything, including tab tooltips.
        /// </summary>
        private bool fullDirty = true;
        private bool valuesDirty;
        private bool ghostDirty;
        /// <summary>
        /// In preview mode, Tick advances the preview sim by unscaled time only while this is true.
        /// </summary>
        private bool previewAdvances = true;
        private bool tabTextDirty = true;
        private float sinceRefresh;
        private float sinceSlowRefresh;
        /// <summary>
        /// Latches true once the player has ten cafes or a focus is set; until then a double click
        /// only shows a note.
        /// </summary>
        private bool focusArrived;
        /// <summary>
        /// Last seen Projects-tab open state; UpdateArrivals acts only when the sim's value differs
        /// from it.
        /// </summary>
        private bool projectsKnown;
        /// <summary>
        /// False until the first UpdateArrivals call, so a Projects tab that is already open at
        /// load is not flagged new.
        /// </summary>
        private bool initialProjectsSeen;
        /// <summary>
        /// Shared scratch buffer for GetWorldCorners in ShowNoteAt, which avoids an allocation per
        /// note.
        /// </summary>
        private static readonly Vector3[] CornerBuffer = new Vector3[4];

        /// <summary>When 0 or more, the HUD counter shows this value instead of sim.Total(); -1 lifts it again.</summary>
        public int CounterOverride { get; set; } = -1;

        /// <summary>The country list follows this market (F4.2).</summary>
        public event Action<int> SelectionChanged;

        /// <summary>A page was shown (F4.11: "Next page" moves to World).</summary>
        public event Action<FranchiseWorldTab> TabChanged;

        public FranchiseWorldPanelSource Source { get { return source; } }
        public int SelectedMarket { get { return selectedMarket; } }
        public FranchiseWorldTab CurrentTab { get { return currentTab; } }
        public FranchiseWorldGhost Ghost { get { return ghost; } }
        public FranchiseGlobeView Globe { get { return globe; } }
        public FranchiseWorldHudView Hud { get { return hud; } }
        public FranchiseWorldCountryPageView CountryPage { get { return countryPage; } }
        /// <summary>
        /// Null when no country page is assigned.
        /// </summary>
        public FranchiseWorldChatView Chat { get { return countryPage != null ? countryPage.Chat : null; } }
        public IReadOnlyList<FranchiseWorldRegionTileView> RegionTiles { get { return regionTiles; } }
        public IReadOnlyList<FranchiseWorldTabButtonView> TabButtons { get { return tabs; } }
        public bool FocusArrived { get { return focusArrived; } }
        /// <summary>
        /// False whenever there is no source, so a panel with no source takes the live path in
        /// OnEnable and Tick.
        /// </summary>
        public bool IsPreview { get { return source != null && source.IsPreview; } }

        public bool PreviewAdvances { get { return previewAdvances; } set { previewAdvances = value; } }

        /// <summary>
        /// Region index whose research name the locked Projects tab tooltip shows.
        /// </summary>
        private const int ProjectsRegion = 2;

        private void Awake()
        {
            // Runs the one-time wiring early so other components can call SetPage or
            // RegisterActionButton before the panel is enabled.
            EnsureInitialized();
        }

        private void OnEnable()
        {
            // Also called here because OnEnable can run before Awake has finished wiring on some
            // objects; the initialized flag makes the second call a no-op.
            EnsureInitialized();
            BindLanguage();
            // A live panel rebinds to whatever context the game root currently holds; a preview
            // panel keeps its source and only resubscribes to that source's events.
            if (!IsPreview)
            {
                BindLive(CurrentContext());
            }
            else
            {
                Subscribe(source);
            }

            // Forces a full redraw on enable, since events that fired while the panel was disabled
            // were not heard.
            fullDirty = true;
            RefreshNow();
            if (hud != null && source != null)
            {
                // The extra true argument lets the counter jump to the current total instead of
                // animating up from an old value.
                hud.RenderCounter(source.Sim.Total(), true);
            }
        }

        private void OnDisable()
        {
            if (languageSubscription != null)
            {
                // Dropping the language subscription here lets Tick and OnEnable bind it again
                // through BindLanguage.
                languageSubscription.Dispose();
                languageSubscription = null;
            }

            ClearSubscriptions();
            // Clears the hover so the globe pulse stops and no ghost is left over when the panel
            // returns.
            SetHoveredButton(null);
            if (notesLayer != null)
            {
                notesLayer.HideAll();
            }
        }

        private void OnDestroy()
        {
            // The globe handlers were added once in EnsureInitialized, so they are removed only
            // when the panel is destroyed.
            ClearSubscriptions();
            if (globe != null)
            {
                globe.MarketClicked -= HandleMarketClicked;
                globe.MarketDoubleClicked -= HandleMarketDoubleClicked;
                globe.FlagshipSiteClicked -= HandleFlagshipSiteClicked;
            }
        }

        private void EnsureInitialized()
        {
            // Later calls return here, so the labels, tabs, tiles and globe get their handlers
            // only once.
            if (initialized)
            {
                return;
            }

            initialized = true;

            // Centred labels and the capline-aligned badges inside a horizontal "Group"
            // get the centred-label lift before they render.
            foreach (TMP_Text label in GetComponentsInChildren<TMP_Text>(true))
            {
                Transform parent = label.transform.parent;
                // A badge is a label aligned vertically to the capline whose parent is named
                // "Group" and carries a HorizontalLayoutGroup.
                bool badge = label.verticalAlignment == VerticalAlignmentOptions.Capline
                    && parent != null && parent.name == "Group"
                    && parent.GetComponent<HorizontalLayoutGroup>() != null;
                if (label.alignment == TextAlignmentOptions.Capline || badge)
                {
                    label.OnPreRenderText += FranchiseWorldMetrics.LiftCentredLabel;
                }
            }

            for (int i = 0; i < tabs.Length; i++)
            {
                if (tabs[i] != null)
                {
                    // Each tab button calls ShowTab with its own tab when pressed.
                    tabs[i].Initialize(ShowTab);
                }
            }

            for (int r = 0; r < regionTiles.Length; r++)
            {
                if (regionTiles[r] != null)
                {
                    // Each tile receives its index r, which HandleRegionClicked forwards to the
                    // globe as the region.
                    regionTiles[r].Initialize(r, HandleRegionClicked);
                }
            }

            if (globe != null)
            {
                globe.MarketClicked += HandleMarketClicked;
                globe.MarketDoubleClicked += HandleMarketDoubleClicked;
                globe.FlagshipSiteClicked += HandleFlagshipSiteClicked;
            }

            if (hud != null)
            {
                // The HUD asks HoverText for a globe label text when it needs one.
                hud.SetHoverTextProvider(HoverText);
                hud.ZoomPressed += HandleZoomPressed;
            }

            // Page roots carrying an IFranchiseWorldPage bind themselves (C3a-2).
            for (int p = 0; p < pageRoots.Length && p < pages.Length; p++)
            {
                // The loop stops at the shorter of pageRoots and the four page slots.
                if (pageRoots[p] != null && pageRoots[p].TryGetComponent(out IFranchiseWorldPage page))
                {
                    pages[p] = page;
                }
            }

            // The assigned country page fills the Country slot only when its page root did not
            // already provide a page.
            if (countryPage != null && pages[(int)FranchiseWorldTab.Country] == null)
            {
                pages[(int)FranchiseWorldTab.Country] = countryPage;
            }

            // Bind runs after all slots are filled, so each page is bound once here and any later
            // page once in SetPage.
            for (int p = 0; p < pages.Length; p++)
            {
                if (pages[p] != null)
                {
                    pages[p].Bind(this);
                }
            }

            // Shows only the current tab's root before the first render; Projects is locked
            // because no source exists yet.
            ApplyTabVisibility();
        }

        private void Update()
        {
            Tick();
        }

        private void Tick()
        {
            // Live panels check every frame whether the game root has swapped contexts and rebind
            // at once.
            if (!IsPreview)
            {
                InternetCafeGameContext current = CurrentContext();
                if (!ReferenceEquals(current, context))
                {
                    BindLive(current);
                    fullDirty = true;
                }
            }
            else if (previewAdvances)
            {
                // IsPreview implies a source exists, so this call cannot meet a null source.
                source.AdvancePreview(Time.unscaledDeltaTime);
            }

            // Retries the language binding each frame until the game root and its application
            // events exist.
            if (languageSubscription == null)
            {
                BindLanguage();
            }

            float delta = Time.unscaledDeltaTime;
            sinceRefresh += delta;
            sinceSlowRefresh += delta;
            sinceAdvice += delta;
            // Refreshes right away for structural changes and hover changes, waits for the
            // throttle on value-only changes, and always refreshes once the slow timer runs out.
            if (fullDirty || ghostDirty || (valuesDirty && sinceRefresh >= refreshIntervalSeconds) || sinceSlowRefresh >= slowRefreshSeconds)
            {
                RefreshNow();
            }
        }

        private static InternetCafeGameContext CurrentContext()
        {
            // Null when there is no game root or it has no context yet; BindLive then leaves the
            // panel without a source.
            return InternetCafeGameRoot.HasInstance && InternetCafeGameRoot.Instance.HasContext
                ? InternetCafeGameRoot.Instance.Context
                : null;
        }

        private void BindLanguage()
        {
            if (languageSubscription != null)
            {
                // Disposes any earlier subscription first, so repeated calls never leave two
                // language handlers.
                languageSubscription.Dispose();
            }

            // A language change drops the cached texts.
            languageSubscription = InternetCafeGameRoot.HasInstance && InternetCafeGameRoot.Instance.ApplicationEvents != null
                ? InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ => HandleLanguageChanged())
                : null;
        }

        private void BindLive(InternetCafeGameContext runtimeContext)
        {
            context = runtimeContext;
            // Without a franchise service the source becomes null, and RefreshNow then returns
            // after resetting its timers.
            source = runtimeContext != null && runtimeContext.FranchiseWorld != null
                ? FranchiseWorldPanelSource.ForService(runtimeContext.FranchiseWorld, runtimeContext.Events)
                : null;
            // Subscribe clears the old subscriptions first, so the money subscription must be
            // added after it or it would be disposed at once.
            Subscribe(source);
            // Every money change can move the values shown (cash, prices, income).
            if (source != null)
            {
                subscriptions.Add(runtimeContext.Events.Subscribe<MoneyChanged>(_ => valuesDirty = true));
            }

            fullDirty = true;
        }

        private void Subscribe(FranchiseWorldPanelSource target)
        {
            // Every call starts from an empty list, so switching sources never keeps handlers from
            // the old event dispatcher.
            ClearSubscriptions();
            if (target == null || target.Events == null)
            {
                return;
            }

            RuntimeEventDispatcher events = target.Events;
            subscriptions.Add(events.Subscribe<FranchiseWorldChanged>(_ => fullDirty = true));
            subscriptions.Add(events.Subscribe<FranchiseWorldPurchased>(_ => fullDirty = true));
            subscriptions.Add(events.Subscribe<FranchiseWorldDirectorFix>(_ => fullDirty = true));
            subscriptions.Add(events.Subscribe<FranchiseWorldManagerJoined>(_ => fullDirty = true));
            subscriptions.Add(events.Subscribe<FranchiseWorldMarketEntered>(_ => fullDirty = true));

            // Cafes, seats, rivals and CDs change values only; the refresh interval
            // throttles these updates.
            subscriptions.Add(events.Subscribe<FranchiseWorldCafesOpened>(_ => valuesDirty = true));
            subscriptions.Add(events.Subscribe<FranchiseWorldSeatsFlipped>(_ => valuesDirty = true));
            subscriptions.Add(events.Subscribe<FranchiseWorldRivalGrew>(_ => valuesDirty = true));
            subscriptions.Add(events.Subscribe<FranchiseWorldCdSent>(_ => valuesDirty = true));
        }

        private void ClearSubscriptions()
        {
            for (int i = 0; i < subscriptions.Count; i++)
            {
                // Null-conditional because a Subscribe call may have returned no handle.
                subscriptions[i]?.Dispose();
            }

            subscriptions.Clear();
        }

        private void HandleLanguageChanged()
        {
            // Every page drops its cached text, not only the visible one, so a page shown later
            // rebuilds in the new language.
            for (int p = 0; p < pages.Length; p++)
            {
                if (pages[p] != null)
                {
                    pages[p].ForgetText();
                }
            }

            for (int r = 0; r < regionTiles.Length; r++)
            {
                if (regionTiles[r]!= null)
                {
                    regionTiles[r].ForgetText();
                }
            }

            hud?.ForgetText();
            tabTextDirty = true;
            fullDirty = true;
            // MaxValue makes the next refresh rebuild the advice text instead of waiting up to a
            // second.
            sinceAdvice = float.MaxValue;
            // Resetting the key forces RenderHudTooltips to rebuild the counter and income
            // tooltips in the new language.
            hudTipKey = int.MinValue;
        }

        public void SelectMarket(int market, bool faceGlobe = true)
        {
            // Out-of-range indices are ignored, so selectedMarket always stays -1 or a valid
            // catalog index.
            if (market < 0 || market >= FranchiseWorldCatalog.Markets.Count)
            {
                return;
            }

            bool changed = market != selectedMarket;
            selectedMarket = market;
            if (globe != null)
            {
                // The globe is told even when the market did not change, so selecting again can
                // still face the globe toward it.
                globe.SelectMarket(market, faceGlobe);
            }

            if (changed)
            {
                fullDirty = true;
                // The ghost measures the selected market, so it needs recomputing only while a
                // button is hovered.
                ghostDirty = hoveredButton != null;
                SelectionChanged?.Invoke(market);
            }
        }

        public void ShowTab(FranchiseWorldTab tab)
        {
            // A Projects request while the tab is closed shows the Country page instead.
            if (tab == FranchiseWorldTab.Projects && !ProjectsVisible())
            {
                tab = FranchiseWorldTab.Country;
            }

            tabNew[(int)tab] = false;
            bool changed = tab != currentTab;
            currentTab = tab;
            // Leaving for another page sets the impact block back to idle (P3.12).
            if (changed && tab != FranchiseWorldTab.Country && countryPage != null && countryPage.Impact != null)
            {
                // Only leaving for a page other than Country resets the block; the Country page
                // keeps whatever it showed.
                countryPage.Impact.ShowIdle();
            }

            ApplyTabVisibility();
            fullDirty = true;
            if (changed)
            {
                TabChanged?.Invoke(tab);
            }

            if (globe != null)
            {
                // Every tab switch counts as user input for the globe, even when the tab did not
                // change.
                globe.NotifyUserInput();
            }
        }

        public void SetTabNew(FranchiseWorldTab tab, bool isNew)
        {
            // The shown tab is never marked new, since the player is already looking at it.
            tabNew[(int)tab] = isNew && tab != currentTab;
            fullDirty = true;
        }

        /// <summary>The scene's page root for a tab (the scroll reset for "Next page", FS-6).</summary>
        public RectTransform GetPageRoot(FranchiseWorldTab tab)
        {
            int index = (int)tab;
            // Returns null for a tab with no configured root.
            return index < pageRoots.Length ? pageRoots[index] : null;
        }

        /// <summary>C3a-2 binds its pages here: a page root that carries an
        /// IFranchiseWorldPage is also bound automatically in EnsureInitialized.</summary>
        public void SetPage(FranchiseWorldTab tab, IFranchiseWorldPage page)
        {
            // Replaces any page found on the root in EnsureInitialized and binds the new one right
            // away.
            pages[(int)tab] = page;
            if (page != null)
            {
                page.Bind(this);
            }

            fullDirty = true;
        }

        public void PulseFixTile(int market, FranchiseWorldBarrier barrier)
        {
            // The Country page hosts the tiles; the fix follows the selection there.
            ShowTab(FranchiseWorldTab.Country);
            // The order matters: ShowTab makes Country current, SelectMarket points it at the
            // market, and RefreshNow renders it at once. This way the tile lookup sees the page
            // for the new market, not the old one.
            SelectMarket(market);
            RefreshNow();
            if (countryPage != null && countryPage.TryGetBarrierTile(barrier, out FranchiseWorldBarrierTileView tile))
            {
                tile.Pulse();
            }
        }

        public void RequestRefresh(bool full)
        {
            if (full)
            {
                fullDirty = true;
            }
            else
            {
                valuesDirty = true;
            }
        }

        public void RegisterActionButton(FranchiseWorldActionButtonView button)
        {
            // Null or already registered buttons are ignored, so a button that registers again is
            // not initialized twice.
            if (button == null || registeredButtons.Contains(button))
            {
                return;
            }

            registeredButtons.Add(button);
            button.Initialize(HandleActionClicked, HandleActionHovered, HandleBlockedClick);
            // Passes the Cash method itself, so the button can read the wallet balance whenever it
            // needs it.
            button.SetCashSource(Cash);
        }

        public BigDouble Cash()
        {
            // Reports zero cash when there is no source or the sim has no wallet.
            IFranchiseWorldWallet wallet = source != null ? source.Sim.Wallet : null;
            return wallet != null ? wallet.Balance : BigDouble.Zero;
        }

        private void HandleActionClicked(FranchiseWorldActionButtonView button)
        {
            if (source == null || button == null)
            {
                return;
            }

            if (globe != null)
            {
                globe.NotifyUserInput();
            }

            // May be null if the button is not under a RectTransform; ShowNoteAt then places the
            // note at the pointer.
            RectTransform control = button.transform as RectTransform;
            // Impact flash (P3.12) before the action runs.
            countryPage?.ArmImpactFlash();
            // Trial CDs are sent through their own call and note only on success, with the plan's
            // count worded by its kind. They show no cost note and never a cash-short note.
            if (button.Kind == FranchiseWorldActionKind.TrialCd)
            {
                FranchiseWorldActionCheck hit = source.TrySendTrialCd(button.Target, out FranchiseWorldCdPlan plan);
                if (hit.CanDo)
                {
                    // A burst plan uses the burst text; any other plan kind uses the flip text.
                    ShowNoteAt(control, plan.Kind == FranchiseWorldCdKind.Burst
                        ? Loc.Format("franchiseworld.country.cd.sticky.burst", FranchiseWorldText.Integer(plan.Count))
                        : Loc.Format("franchiseworld.country.cd.sticky.flip", FranchiseWorldText.Integer(plan.Count)), false);
                }

                fullDirty = true;
                return;
            }

            FranchiseWorldActionCheck result = source.TryDo(button.Kind, button.Target);
            // A priced success shows its cost. A failure shows a cash-short note only when money
            // is the sole thing missing. Any other failure is silent here.
            if (result.CanDo && result.HasPrice)
            {
                ShowNoteAt(control, Loc.Format("franchiseworld.format.cost", FranchiseWorldText.Money(result.Price)), false);
            }
            else if (!result.CanDo && result.OnlyMoneyMissing)
            {
                ShowNoteAt(control, Loc.Get("franchiseworld.sticky.not_enough_cash"), true);
            }

            fullDirty = true;
            // The action changed the sim, so a hovered button's ghost is rebuilt against the new
            // state.
            ghostDirty = hoveredButton != null;
        }

        private void HandleBlockedClick(FranchiseWorldActionButtonView button, PointerEventData eventData)
        {
            // Only a button blocked for lack of cash explains itself; other blocked states stay
            // silent.
            if (button.State == FranchiseWorldButtonState.CashShort)
            {
                ShowNoteAt(button.transform as RectTransform, Loc.Get("franchiseworld.sticky.not_enough_cash"), true);
            }
        }

        private void HandleActionHovered(FranchiseWorldActionButtonView button, bool entered)
        {
            if (entered)
            {
                // Locked handles offer nothing: no ghost, no globe glow.
                SetHoveredButton(button.ShowsGhost && button.State != FranchiseWorldButtonState.Locked ? button : null);
            }
            else if (hoveredButton == button)
            {
                SetHoveredButton(null);
            }
        }

        private void SetHoveredButton(FranchiseWorldActionButtonView button)
        {
            // Re-entering the same button is a no-op, so the ghost and globe pulse are not rebuilt
            // on every hover event.
            if (hoveredButton == button)
            {
                return;
            }

            hoveredButton = button;
            ghostDirty = true;
            // The globe pulses where the hovered action takes effect.
            if (globe != null)
            {
                if (button != null)
                {
                    globe.SetPulse(button.Kind, button.Target);
                }
                else
                {
                    globe.ClearPulse();
                }
            }
        }

        private void HandleMarketClicked(int market)
        {
            // Clicks from the HQ or Projects page jump to Country; Country and World keep their
            // page and only follow the selection.
            if (currentTab != FranchiseWorldTab.Country && currentTab != FranchiseWorldTab.World)
            {
                ShowTab(FranchiseWorldTab.Country);
            }

            SelectMarket(market);
        }

        private void HandleFlagshipSiteClicked(int market)
        {
            // The site opens the Country page.
            ShowTab(FranchiseWorldTab.Country);
        }

        private void HandleMarketDoubleClicked(int market)
        {
            if (source == null)
            {
                return;
            }

            // Where the double click came from: the notes are screen-space (FS-3).
            Vector2 screenPosition = PointerScreenPosition();
            // Before the focus feature has arrived, a double click only shows a note at the
            // pointer and changes nothing.
            if (!focusArrived)
            {
                ShowNote(screenPosition, Loc.Get("franchiseworld.sticky.focus_at_ten"), true);
                return;
            }

            countryPage?.ArmImpactFlash();
            // A refused focus action shows the no_cafe_yet note at the pointer and plays no sound.
            if (!source.TryDo(FranchiseWorldActionKind.Focus, market).CanDo)
            {
                ShowNote(screenPosition, Loc.Get("franchiseworld.sticky.no_cafe_yet"), true);
                return;
            }

            if (UiSfxService.Instance != null)
            {
                // The click sound plays only after the focus action succeeded.
                UiSfxService.Instance.PlayButtonClick();
            }

            fullDirty = true;
        }

        private void HandleRegionClicked(int region)
        {
            // F2.7: the tile turns the globe to its region; a switch is also user input.
            if (globe != null)
            {
                globe.FaceRegion(region);
                globe.NotifyUserInput();
            }
        }

        private void HandleZoomPressed()
        {
            // A plain HUD button: only the idle reset (FS-8).
            if (globe != null)
            {
                globe.NotifyUserInput();
            }
        }

        private string HoverText(int market)
        {
            // -9 stands for the call label (F2.7).
            if (market == -9)
            {
                return Loc.Get("franchiseworld.globe.label.call");
            }

            // Returns an empty label for any other negative or out-of-range index and when there
            // is no source.
            if (source == null || market < 0 || market >= FranchiseWorldCatalog.Markets.Count)
            {
                return string.Empty;
            }

            // An unlocked market shows owned seats over its quota, for example 7 of 20; a locked
            // one shows "--".
            string own = source.Sim.IsUnlocked(market)
                ? FranchiseWorldText.FractionTight(source.Sim.Own(market), FranchiseWorldCatalog.Markets[market].Quota)
                : "--";
            return Loc.Format("franchiseworld.globe.label.market", FranchiseWorldText.MarketName(market), own);
        }

        public void ShowNote(Vector2 screenPosition, string text, bool miss)
        {
            if (notesLayer == null || string.IsNullOrEmpty(text))
            {
                return;
            }

            RectTransform layerRect = notesLayer.RectTransform;
            Canvas canvas = layerRect.GetComponentInParent<Canvas>();
            // RectTransformUtility expects a null camera for overlay canvases and the canvas
            // camera for the other modes.
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            // If the screen point cannot be mapped onto the layer plane, no note is shown.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(layerRect, screenPosition, camera, out Vector2 local))
            {
                return;
            }

            Rect rect = layerRect.rect;
            // Measured from the layer's top left: a little right of and above the pointer.
            Vector2 anchoredPosition = new Vector2(local.x - rect.xMin + 20f, local.y - rect.yMax + 74f);
            // The miss flag picks all three colours from the miss set; otherwise all three come
            // from the purchase set.
            notesLayer.Show(anchoredPosition, text, miss ? missTextColor : noteTextColor, miss ? missFaceColor : noteFaceColor, miss ? missBorderColor : noteBorderColor);
        }

        /// <summary>A note over the control that got pressed (P3.2): above its top edge,
        /// right-aligned to its top right corner. No control means the pointer
        /// position is used.</summary>
        public void ShowNoteAt(RectTransform control, string text, bool miss)
        {
            if (control == null)
            {
                ShowNote(PointerScreenPosition(), text, miss);
                return;
            }

            if (notesLayer == null || string.IsNullOrEmpty(text))
            {
                return;
            }

            RectTransform layerRect = notesLayer.RectTransform;
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 2 is
            // the control's top right corner.
            control.GetWorldCorners(CornerBuffer);
            Vector2 topRight = layerRect.InverseTransformPoint(CornerBuffer[2]);
            Rect rect = layerRect.rect;
            // The anchor is the control's top right measured from the layer's top left, raised by
            // noteLift. The layer aligns the note's right edge to it.
            notesLayer.ShowRightAligned(new Vector2(topRight.x - rect.xMin, topRight.y - rect.yMax + noteLift), text, miss ? missTextColor : noteTextColor, miss ? missFaceColor : noteFaceColor, miss ? missBorderColor : noteBorderColor);
        }

        /// <summary>A text rises off a market's position on the globe (P3.2).</summary>
        public void ShowRise(int market, string text, Color color)
        {
            Vector2 local;
            // Nothing rises when the globe cannot place the market on the canvas.
            if (globe != null && globe.TryGetMarketCanvasPosition(market, out local))
            {
                ShowRiseAt(local, text, color);
            }
        }

        /// <summary>The same over any globe-table point (a region's own average
        /// position, F4.3).</summary>
        public void ShowRiseAt(Vector2 local, string text, Color color)
        {
            FranchiseWorldFloatingTextLayer layer = hud != null ? hud.RiseLayer : null;
            if (layer == null || globe == null)
            {
                return;
            }

            RectTransform globeRect = globe.transform as RectTransform;
            RectTransform layerRect = layer.RectTransform;
            // local is a point in the globe rect's space; going through world space maps it into
            // the rise layer's space even when the two rects are scaled or offset differently.
            Vector2 where = layerRect.InverseTransformPoint(globeRect.TransformPoint(local));
            Rect layerLocal = layerRect.rect;
            // A clear face and border leave only the coloured text rising.
            layer.Show(new Vector2(where.x - layerLocal.xMin, where.y - layerLocal.yMax), text, color, Color.clear, Color.clear);
        }

        /// <summary>Screen position of the mouse (Input System, else the legacy input).</summary>
        private static Vector2 PointerScreenPosition()
        {
            return Mouse.current != null ? Mouse.current.position.ReadValue() : (Vector2)Input.mousePosition;
        }

        private void RefreshNow()
        {
            // The flags are cleared before rendering. Any event raised while the pages render sets
            // them again and is picked up on a later frame instead of being lost.
            bool full = fullDirty;
            fullDirty = false;
            valuesDirty = false;
            sinceRefresh = 0f;
            sinceSlowRefresh = 0f;
            // Without a source nothing is drawn, but the timers were reset so Tick does not retry
            // every frame.
            if (source == null)
            {
                return;
            }

            FranchiseWorldSim sim = source.Sim;
            UpdateArrivals(sim);
            if (selectedMarket < 0)
            {
                selectedMarket = FranchiseWorldCatalog.FirstMarketIndex;
                if (globe != null)
                {
                    globe.SelectMarket(selectedMarket, false);
                }
            }

            // While a button is hovered, the ghost is rebuilt on every refresh, since the live sim
            // keeps moving even without events.
            if (ghostDirty || full || hoveredButton != null)
            {
                ghostDirty = false;
                ComputeGhost(sim);
            }

            if (full)
            {
                ApplyTabVisibility();
                // Tab tooltips are rebuilt only on a full refresh after a language change or a
                // lock change, because they rarely change.
                if (tabTextDirty)
                {
                    tabTextDirty = false;
                    for (int i = 0; i < tabs.Length; i++)
                    {
                        if (tabs[i] != null)
                        {
                            int ti = (int)tabs[i].Tab;
                            tabs[i].SetTooltip(
                                Loc.Get(TabTitleKeys[ti]),
                                tabs[i].Locked
                                    ? Loc.Format("franchiseworld.lock.locked_research", FranchiseWorldText.ResearchName(ProjectsRegion))
                                    : Loc.Get(TabTooltipKeys[ti]));
                        }
                    }
                }
            }

            // Only the current page renders; hidden pages catch up when ShowTab sets fullDirty.
            IFranchiseWorldPage page = pages[(int)currentTab];
            if (page != null)
            {
                page.Render(full);
            }

            RenderRegions(sim, full);
            // The World page leaves the impact block alone. On other pages it shows the ghost rows
            // only while a hover produced an active ghost; otherwise it gets null.
            if (countryPage != null && countryPage.Impact != null && currentTab != FranchiseWorldTab.World)
            {
                countryPage.Impact.Show(ghost.Active && hoveredButton != null ? impactRows : null);
            }

            if (hud != null)
            {
                // A CounterOverride of 0 or more replaces the live total; -1 shows sim.Total().
                hud.RenderCounter(CounterOverride >= 0 ? CounterOverride : sim.Total(), false);
                hud.RenderIncome(sim.FranchiseIncome(), full);
                hud.RenderTrialCds(sim.TrialCdsOn, sim.State.TrialCds, sim.TrialCdMax, sim.State.CdTimer, sim.TrialCdEvery, full);
                RenderCdTooltip(sim, full);
                // Keeps an open globe hover label in step with the hovered market's current seat
                // count.
                if (globe != null && globe.HoveredMarket >= 0)
                {
                    hud.RefreshHoverLabel(sim.Own(globe.HoveredMarket));
                }

                RenderHudTooltips(sim, full);
                // The advice is picked at most about once a second, because a refresh can run
                // several times a second.
                if (sinceAdvice >= 1f)
                {
                    sinceAdvice = 0f;
                    RenderAdvice(sim);
                }
            }
        }

        // One key over the counter, the opened markets and the rate; the director
        // budget has its own key and is rebuilt at most once a second.
        private void RenderHudTooltips(FranchiseWorldSim sim, bool full)
        {
            int total = sim.Total();
            double perSecond = 0d;
            int opened = 0;
            for (int m = 0; m < FranchiseWorldCatalog.Markets.Count; m++)
            {
                // GrowthRate is scaled by 60 and summed over every market before the key is built.
                perSecond += sim.GrowthRate(m) * 60d;
                if (sim.Own(m) > 0)
                {
                    opened++;
                }
            }

            // Packs the total, the opened count and ten times the rate (capped at 8191) into one
            // int. For example, total 120, 5 opened and a rate of 3.46 give round(34.6) = 35 and
            // (120*64+5)*8192+35 = 62,955,555.
            int tooltipKey = (total * 64 + opened) * 8192 + (int)System.Math.Min(8191d, System.Math.Round(perSecond * 10d));
            bool anyDirector = false;
            for (int i = 0; i < 4; i++)
            {
                anyDirector |= sim.State.Director[i];
            }

            BigDouble pot = sim.State.DirectorPot;
            // The budget key exists only while some director is set. For example, a pot with
            // exponent 5 and mantissa 1.234 gives 5*1000 + 123 = 5123.
            long budgetKey = anyDirector ? pot.Exponent * 1000L + (long)(pot.Mantissa * 100d) : long.MinValue;
            // Returns early unless the main key changed, the refresh is full, or the budget key
            // changed and at least a second has passed since the last rebuild.
            if (tooltipKey == hudTipKey && !full && (budgetKey == hudTipBudgetKey || Time.unscaledTime < hudTipBudgetTime + 1f))
            {
                return;
            }

            // The one-second budget window counts from every rebuild, whatever triggered it.
            hudTipBudgetTime = Time.unscaledTime;

            if (full)
            {
                hud.SetZoomTooltips(Loc.Get("franchiseworld.hud.zoom_in.title"), Loc.Get("franchiseworld.hud.zoom_in.tooltip"),
                    Loc.Get("franchiseworld.hud.zoom_out.title"), Loc.Get("franchiseworld.hud.zoom_out.tooltip"));
            }

            hudTipKey = tooltipKey;
            hudTipBudgetKey = budgetKey;
            int quotaSum = FranchiseWorldCatalog.QuotaSum;
            string counterBody = Loc.Format("franchiseworld.hud.counter.body", FranchiseWorldText.Integer(total), FranchiseWorldText.Integer(quotaSum)) + "\n"
                + (total >= quotaSum ? Loc.Get("franchiseworld.hud.counter.done") : Loc.Format("franchiseworld.hud.counter.rate", RegionalFormat.FormatNumber(perSecond, "0.0"), FranchiseWorldText.Integer(quotaSum - total)));
            string incomeBody = Loc.Format("franchiseworld.hud.income.body", FranchiseWorldText.Money(sim.FranchiseIncome()), FranchiseWorldText.Integer(total), FranchiseWorldText.Integer(opened)) + "\n"
                + Loc.Format("franchiseworld.hud.income.brand", FranchiseWorldText.Factor2(sim.Brand(total)));
            if (anyDirector)
            {
                // The director budget (B3.4).
                incomeBody += "\n" + Loc.Format("franchiseworld.hud.income.budget", FranchiseWorldText.Money(pot));
            }

            hud.SetCounterTooltips(Loc.Get("franchiseworld.hud.counter.title"), counterBody,
                Loc.Get("franchiseworld.hud.income.title"), incomeBody);
        }

        private void RenderAdvice(FranchiseWorldSim sim)
        {
            // The advice is picked from the source, which RefreshNow has already checked is not
            // null.
            FranchiseWorldAdvice advice = FranchiseWorldExplain.PickAdvice(source);
            string hudTitle = Loc.Get("franchiseworld.advice.title");
            string tipRule = Loc.Get("franchiseworld.advice.tip.rule");
            if (!advice.Found)
            {
                hud.SetAdvice(Loc.Get("franchiseworld.advice.none"), null, null, hudTitle, tipRule);
                return;
            }

            string name = FranchiseWorldExplain.ActionName(sim, advice.Kind, advice.Target);
            string price = FranchiseWorldText.Money(advice.Price);
            // A cafe gain of at least 0.05 is worded as cafes; a smaller gain is worded as income.
            string gain = advice.CafesGain >= 0.05
                ? Loc.Format("franchiseworld.advice.tip.gain_cafes", RegionalFormat.FormatNumber(advice.CafesGain, "0.0"))
                : Loc.Format("franchiseworld.advice.tip.gain_income", FranchiseWorldText.Money(advice.IncomeGain));
            string tip = gain + "\n" + FranchiseWorldExplain.WhereLine(advice.Kind, advice.Target) + "\n" + FranchiseWorldText.PriceLine(advice.Price, Cash()) + "\n\n" + tipRule;

            if (advice.Affordable)
            {
                hud.SetAdvice(Loc.Format("franchiseworld.advice.buy", name, price), Loc.Format("franchiseworld.advice.buy_short", name), name, hudTitle, tip);
                return;
            }

            // A zero price gives zero coverage rather than dividing by zero.
            double coverage = advice.Price.IsZero ? 0d : (Cash() / advice.Price).ToDouble();
            // Floors and clamps the coverage to 0..99. For example, cash 30 against a price of 120
            // gives 25; affordable advice never reaches this line.
            int percent = (int)System.Math.Max(0d, System.Math.Min(99d, System.Math.Floor(coverage * 100d)));
            hud.SetAdvice(
                Loc.Format("franchiseworld.advice.save", name, FranchiseWorldText.Integer(percent), price),
                Loc.Format("franchiseworld.advice.save_short", name, FranchiseWorldText.Integer(percent)),
                name,
                hudTitle,
                tip);
        }

        private void RenderCdTooltip(FranchiseWorldSim sim, bool force)
        {
            // While trial CDs are off, the tooltip is left as it was.
            if (!sim.TrialCdsOn)
            {
                return;
            }

            int trials = sim.State.TrialCds;
            int cap = sim.TrialCdMax;
            bool full = trials >= cap;
            // Seconds until the next CD, rounded up; -1 once the stock is at its cap.
            int seconds = full ? -1 : (int)System.Math.Ceiling(sim.TrialCdEvery - sim.State.CdTimer);
            // Packs the countdown, the cap and the full flag. For example, 42 seconds with a cap
            // of 3 give (42*64+3)*2 = 5382, and a full stock with cap 3 gives (-64+3)*2+1 = -121.
            int key = (seconds * 64 + cap) * 2 + (full ? 1 : 0);
            if (key == lastCdTooltipKey && !force)
            {
                return;
            }

            lastCdTooltipKey = key;
            string every = FranchiseWorldText.Factor(sim.TrialCdEvery / 60d);
            hud.SetTrialCdTooltip(Loc.Get("franchiseworld.hud.cd.title"), full
                ? Loc.Format("franchiseworld.hud.cd.body_full", every, FranchiseWorldText.Integer(cap))
                : Loc.Format("franchiseworld.hud.cd.body_next", FranchiseWorldText.MinutesSeconds(seconds), every, FranchiseWorldText.Integer(cap)));
        }

        private void UpdateArrivals(FranchiseWorldSim sim)
        {
            if (!focusArrived)
            {
                // The latch never resets, even if the total later drops below ten.
                if (sim.Total() >= 10 || sim.State.Focus >= 0)
                {
                    focusArrived = true;
                }
            }

            bool unlocked = sim.ProjectsTabOpen;
            if (unlocked != projectsKnown)
            {
                // The tab is flagged new only when it opens after the first call, so a tab already
                // open at the first refresh gets no badge.
                if (unlocked && initialProjectsSeen)
                {
                    // "New" only after the first refresh, so a restored save does not
                    // mark the tab new.
                    tabNew[(int)FranchiseWorldTab.Projects] = true;
                }

                projectsKnown = unlocked;
                // Relocks or unlocks the Projects button and its page root as soon as the change
                // is seen.
                ApplyTabVisibility();
            }

            initialProjectsSeen = true;
        }

        private bool ProjectsVisible()
        {
            return source != null && source.Sim.ProjectsTabOpen;
        }

        private void ApplyTabVisibility()
        {
            bool projectsOpen = ProjectsVisible();
            // If Projects closes while it is shown, the panel falls back to Country so no closed
            // page stays visible.
            if (currentTab == FranchiseWorldTab.Projects && !projectsOpen)
            {
                currentTab = FranchiseWorldTab.Country;
            }

            for (int i = 0; i < tabs.Length; i++)
            {
                FranchiseWorldTabButtonView tab = tabs[i];
                if (tab == null)
                {
                    continue;
                }

                bool locked = tab.Tab == FranchiseWorldTab.Projects && !projectsOpen;
                // The lock is applied only when it changes. The change sets both flags, so the
                // next refresh rebuilds the tab tooltip.
                if (tab.Locked != locked)
                {
                    // The tooltip names the research while locked and the page after.
                    tab.SetLocked(locked);
                    tabTextDirty = true;
                    fullDirty = true;
                }

                tab.Render(true, tab.Tab == currentTab, tabNew[(int)tab.Tab]);
            }

            for (int i = 0; i < pageRoots.Length; i++)
            {
                if (pageRoots[i] != null)
                {
                    bool active = i == (int)currentTab;
                    // Only roots whose active state differs are toggled, so an unchanged page is
                    // not activated again on every call.
                    if (pageRoots[i].gameObject.activeSelf != active)
                    {
                        pageRoots[i].gameObject.SetActive(active);
                    }
                }
            }

            // The Impact block keeps its pinned height except on the World page
            // (P3.12 "At a glance").
            if (countryPage != null && countryPage.Impact != null)
            {
                countryPage.Impact.PinHeight(currentTab != FranchiseWorldTab.World);
            }
        }

        private void ComputeGhost(FranchiseWorldSim sim)
        {
            FranchiseWorldActionButtonView hovered = hoveredButton;
            // No ghost while nothing is hovered, the hovered button is disabled or inactive, or
            // there is no source.
            ghost.Active = hovered != null && hovered.isActiveAndEnabled && source != null;
            if (!ghost.Active)
            {
                ghost.Changed = false;
                impactRows.Clear();
                return;
            }

            // The ghost always measures the selected market, whichever market the hovered button
            // targets.
            int market = selectedMarket;
            FranchiseWorldActionCheck check = source.Check(hovered.Kind, hovered.Target);
            ghost.Kind = hovered.Kind;
            ghost.Target = hovered.Target;
            ghost.Market = market;
            ghost.OwnBefore = sim.Own(market);
            ghost.CapBefore = sim.CapSeats(market);
            ghost.IncomeBefore = sim.MarketIncome(market);
            ghost.GrowthBefore = sim.GrowthRate(market) * 60d;
            int chevronsBefore = ChevronLevel(sim, market);

            // source.Preview returns a sim with the action applied; only the selected market's
            // figures are read from it.
            FranchiseWorldSim preview = source.Preview(hovered.Kind, hovered.Target);
            ghost.OwnAfter = preview.Own(market);
            ghost.CapAfter = preview.CapSeats(market);
            ghost.IncomeAfter = preview.MarketIncome(market);
            ghost.GrowthAfter = preview.GrowthRate(market) * 60d;
            ghost.ChevronsAfter = ChevronLevel(preview, market);
            // Growth is drawn with one decimal (QA-3): an investment whose only
            // effect is the rate must still mark the fields as changed.
            ghost.Changed = ghost.OwnAfter != ghost.OwnBefore || ghost.CapAfter != ghost.CapBefore || ghost.ChevronsAfter != chevronsBefore
                || ghost.IncomeAfter != ghost.IncomeBefore || System.Math.Round(ghost.GrowthAfter * 10d) != System.Math.Round(ghost.GrowthBefore * 10d);
            // Language buttons inside the country page pass the selected market for a preview row;
            // every other button passes -1.
            int previewRowMarket = hovered.Kind == FranchiseWorldActionKind.Language && countryPage != null && hovered.transform.IsChildOf(countryPage.transform) ? market : -1;
            FranchiseWorldExplain.BuildImpact(sim, preview, hovered.Kind, hovered.Target, market, check, Cash(), impactRows, previewRowMarket);
        }

        private static int ChevronLevel(FranchiseWorldSim sim, int i)
        {
            // Maps the phone-line speed factor to 1 to 4 chevrons: 1 or more gives 4, 0.5 or more
            // gives 3, 0.25 or more gives 2, and below that 1. For example, 0.6 gives 3 and 0.2
            // gives 1.
            double speed = sim.GetSpeedFactors(i).PhoneLines;
            if (speed >= 1d)
            {
                return 4;
            }

            if (speed >= 0.5)
            {
                return 3;
            }

            return speed >= 0.25 ? 2 : 1;
        }

        private void RenderRegions(FranchiseWorldSim sim, bool full)
        {
            // -1 when no market is selected, so no tile is highlighted.
            int selectedRegion = selectedMarket >= 0 ? FranchiseWorldCatalog.Markets[selectedMarket].RegionIndex : -1;
            // Capped at four tiles to match the regionKeys array.
            for (int r = 0; r < regionTiles.Length && r < 4; r++)
            {
                FranchiseWorldRegionTileView tile = regionTiles[r];
                if (tile == null)
                {
                    continue;
                }

                bool open = source.IsRegionOpen(r);
                int own = sim.RegionOwn(r);
                int quota = FranchiseWorldCatalog.Regions[r].Quota;
                RegionSeats(sim, r, out int rivals, out int locked);
                // Free seats are what the quota leaves after own, rival and locked seats, never
                // below zero.
                int free = System.Math.Max(0, quota - own - rivals - locked);
                bool complete = own >= quota;
                // A closed region always has key -1. An open one packs own, rivals, locked and
                // completion; for example own 3, rivals 2, locked 1 and not complete give
                // ((3*1031+2)*1031+1)*2 = 6,381,892.
                int key = !open ? -1 : ((own * 1031 + rivals) * 1031 + locked) * 2 + (complete ? 1 : 0);
                bool tileFull = full || key != regionKeys[r];
                regionKeys[r] = key;
                tile.Render(open, complete, r == selectedRegion, FranchiseWorldText.RegionName(r), own, rivals, locked, free, quota,
                    !open && tileFull ? Loc.Format("franchiseworld.lock.research", FranchiseWorldText.ResearchName(r)) : null);
                if (tileFull)
                {
                    string tip;
                    // A closed region's tooltip names the research that opens it; an open one
                    // lists own seats and only the nonzero rival, locked and free counts.
                    if (!open)
                    {
                        tip = Loc.Format("franchiseworld.lock.locked_research", FranchiseWorldText.ResearchName(r));
                    }
                    else
                    {
                        tip = Loc.Format("franchiseworld.region.bar.own", FranchiseWorldText.Integer(own));
                        if (rivals > 0)
                        {
                            tip += "\n" + Loc.Format("franchiseworld.region.bar.rivals", FranchiseWorldText.Integer(rivals));
                        }

                        if (locked > 0)
                        {
                            tip += "\n" + Loc.Format("franchiseworld.region.bar.locked", FranchiseWorldText.Integer(locked));
                        }

                        if (free > 0)
                        {
                            tip += "\n" + Loc.Format("franchiseworld.region.bar.free", FranchiseWorldText.Integer(free));
                        }

                        if (own >= quota)
                        {
                            tip += "\n" + Loc.Get("franchiseworld.region.complete");
                        }
                    }

                    tile.SetTooltip(FranchiseWorldText.RegionName(r), tip);
                }
            }
        }

        private static void RegionSeats(FranchiseWorldSim sim, int region, out int rivals, out int locked)
        {
            IReadOnlyList<int> members = FranchiseWorldCatalog.Regions[region].Markets;
            rivals = 0;
            locked = 0;
            for (int k = 0; k < members.Count; k++)
            {
                int market = members[k];
                // Rival seats count only while that market's rival is active.
                rivals += sim.RivalActive(market) ? sim.Rival(market) : 0;
                // Per market, locked seats are the quota minus the rival seats and the larger of
                // cap and own, never below zero. For example, quota 20, rival 4, cap 10 and own 6
                // give 20-4-10 = 6.
                locked += System.Math.Max(0, FranchiseWorldCatalog.Markets[market].Quota - sim.Rival(market) - System.Math.Max(sim.CapSeats(market), sim.Own(market)));
            }
        }
    }
}
