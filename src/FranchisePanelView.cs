/*
 * Drives the Franchise window. On enable it either loads a world-panel prefab from Resources and
 * hides all of its own children, or binds to the current game context and draws the cities, a
 * details block for the selected city, and the region totals. Game events only set flags. Update
 * polls the context each frame, rebinds when it changes, and calls Refresh when a flag is set or a
 * timer runs out; money changes use a shorter, separate interval. Refresh fixes the selection
 * first and then renders cities, details and regions, since the later steps read selectedKey.
 * Clicks come back through SelectCity and BuySelected, which refresh at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle {
    /// <summary>
    /// Once the world panel has been instantiated, Update returns early and none of the binding or
    /// rendering below runs.
    /// </summary>
    public sealed class FranchisePanelView : MonoBehaviour {
        /// <summary>
        /// Resources path of the world-panel prefab that ShowWorldPanel instantiates under this
        /// object.
        /// </summary>
        private const string FranchiseWorldPanelResource = "InternetCafeIdle/PF_FranchiseWorldPanel";
        // Temporary fallback switch: true shows the new preview, false keeps the current Franchise panel.
        private static readonly bool UseFranchiseWorldPanel = true;

        /// <summary>
        /// These sprites are picked by GetMarkerSprite and shared by the map marker and the list
        /// row of each city.
        /// </summary>
        [Header("Map")]
        [SerializeField, Tooltip("World map with the city markers.")] private FranchiseMapView mapView;
        [SerializeField, Tooltip("Marker of a city whose region is still locked by research.")] private Sprite lockedMarker;
        [SerializeField, Tooltip("Marker of a city that can get a branch.")] private Sprite availableMarker;
        /// <summary>
        /// Levels above the array length reuse the last sprite. An empty array makes open branches
        /// fall back to the available or locked marker.
        /// </summary>
        [SerializeField, Tooltip("Marker of an open branch, one per level (index 0 = level 1).")] private Sprite[] openMarkers = Array.Empty<Sprite>();

        [Header("Branch list")]
        [SerializeField, Tooltip("Disabled branch row used as the template for every city. Clones stack below its position.")] private FranchiseBranchRowView rowTemplate;
        [SerializeField, Tooltip("Status bar label under the window.")] private TMP_Text statusText;

        [Header("Regions")]
        [SerializeField, Tooltip("One row per Franchise region.")] private RegionRow[] regionRows = Array.Empty<RegionRow>();

        [Header("Selected branch")]
        [SerializeField, Tooltip("Storefront icon beside the selected city name. Faded while the city's region is locked.")] private Image detailsIconImage;
        [SerializeField, Tooltip("Selected city name.")] private TMP_Text detailsNameText;
        [SerializeField, Tooltip("Selected branch level line.")] private TMP_Text detailsLevelText;
        [SerializeField, Tooltip("Tooltip trigger on the selected branch header, with the city description.")] private TooltipTriggerView detailsHeaderTooltip;
        [SerializeField, Tooltip("Region value label.")] private TMP_Text regionValueText;
        [SerializeField, Tooltip("Share of customer income now --> after the next level value label.")] private TMP_Text shareValueText;
        [SerializeField, Tooltip("Income per second now --> after the next level value label.")] private TMP_Text incomeValueText;
        [SerializeField, Tooltip("Tooltip trigger on the Region row.")] private TooltipTriggerView regionTooltip;
        [SerializeField, Tooltip("Tooltip trigger on the Share row.")] private TooltipTriggerView shareTooltip;
        [SerializeField, Tooltip("Tooltip trigger on the Income row.")] private TooltipTriggerView incomeTooltip;
        [SerializeField, Tooltip("Open / Upgrade button of the selected city.")] private Button buyButton;
        [SerializeField, Tooltip("Open / Upgrade button label with the price.")] private TMP_Text buyButtonText;

        [SerializeField, Tooltip("Total franchise income per second value label.")] private TMP_Text totalIncomeText;
        [SerializeField, Tooltip("All money the branches have ever paid value label.")] private TMP_Text totalRoyaltiesText;
        [SerializeField, Tooltip("Price of the next branch, whatever the city, value label.")] private TMP_Text nextBranchCostText;
        [SerializeField, Tooltip("Tooltip trigger on the next branch row.")] private TooltipTriggerView nextBranchCostTooltip;
        [SerializeField, Tooltip("Tooltip trigger on the total income row.")] private TooltipTriggerView totalIncomeTooltip;
        [SerializeField, Tooltip("Tooltip trigger on the royalties row.")] private TooltipTriggerView totalRoyaltiesTooltip;

        [Header("Look")]
        [SerializeField, Tooltip("Text colour of enabled labels.")] private Color normalTextColor = Color.black;
        [SerializeField, Tooltip("Text colour of the disabled Open / Upgrade button and locked details.")] private Color disabledTextColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        /// <summary>
        /// Counted in unscaled time, so refreshes keep running while the game's time scale is zero.
        /// </summary>
        [SerializeField, Min(0.1f), Tooltip("Seconds between refreshes while the panel is open. Franchise events also refresh it right away.")] private float refreshIntervalSeconds = 1f;
        /// <summary>
        /// Applies only while a MoneyChanged event is pending. With the defaults, a money change is
        /// drawn 0.25 s after the previous refresh instead of waiting the full 1 s.
        /// </summary>
        [SerializeField, Min(0f), Tooltip("Minimum seconds between refreshes caused by wallet changes (button affordability).")] private float walletRefreshIntervalSeconds = 0.25f;

        /// <summary>
        /// Row i always renders cities[i]. Rows past the current city count are hidden, not
        /// destroyed.
        /// </summary>
        private readonly List<FranchiseBranchRowView> rows = new List<FranchiseBranchRowView>();
        /// <summary>
        /// Handlers on the bound context's event bus. They are disposed on every rebind and on
        /// disable, so an old context can't keep setting flags.
        /// </summary>
        private readonly List<IDisposable> subscriptions = new List<IDisposable>();
        /// <summary>
        /// Filled by FindUnlockResearch and cleared in Bind, because the research definitions come
        /// from the bound context.
        /// </summary>
        private readonly Dictionary<string, ResearchDefinition> unlockResearchByRegion = new Dictionary<string, ResearchDefinition>(StringComparer.Ordinal);
        private FranchiseWorldPanelView worldPanel;
        /// <summary>
        /// Kept apart from the context subscriptions because it lives on the application events and
        /// survives context rebinds.
        /// </summary>
        private IDisposable languageChangedSubscription;
        private InternetCafeGameContext context;
        /// <summary>
        /// Key of the city shown in the details block. It can be null or stale until
        /// EnsureValidSelection runs inside Refresh.
        /// </summary>
        private string selectedKey;
        private bool initialized;
        /// <summary>
        /// Set by franchise and language event handlers. It forces a refresh on the next Update.
        /// </summary>
        private bool refreshQueued;
        /// <summary>
        /// Set by money events. It only shortens the wait to walletRefreshIntervalSeconds.
        /// </summary>
        private bool walletRefreshQueued;
        /// <summary>
        /// Reset by every Refresh, so both intervals count from the last render, whatever caused
        /// it.
        /// </summary>
        private float refreshTimerSeconds;

        /// <summary>
        /// Initialization must run before Bind and Refresh so that the row template is hidden and
        /// the map and button callbacks exist before the first render.
        /// </summary>
        private void OnEnable() {
            if (ShowWorldPanel()) {
                return;
            }

            EnsureInitialized();
            BindLanguageChanged();
            Bind(GetCurrentContext());
            Refresh();
        }

        /// <summary>
        /// Dropping the context makes the next OnEnable or Update rebind from scratch. While the
        /// world panel is shown, nothing was subscribed and these calls do nothing.
        /// </summary>
        private void OnDisable() {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
            ClearSubscriptions();
            context = null;
        }

        private void Update() {
            if (worldPanel != null) {
                return;
            }

            InternetCafeGameContext currentContext = GetCurrentContext();
            // A reference comparison catches both a new context and the context disappearing. For
            // null, Bind only clears the subscriptions and Refresh then draws nothing.
            if (!ReferenceEquals(currentContext, context)) {
                Bind(currentContext);
                refreshQueued = true;
            }
            // Retries the language subscription when the game root did not exist yet at enable
            // time.
            if (languageChangedSubscription == null) {
                BindLanguageChanged();
            }

            refreshTimerSeconds += Time.unscaledDeltaTime;
            // Example with the defaults: a MoneyChanged at timer 0.1 waits until the timer reaches
            // 0.25, while a FranchiseChanged refreshes on the very next frame.
            if (refreshQueued || refreshTimerSeconds >= refreshIntervalSeconds || (walletRefreshQueued && refreshTimerSeconds >= walletRefreshIntervalSeconds)) {
                Refresh();
            }
        }

        // Temporary preview: swap the whole old Franchise panel for the new mockup-style panel.
        // Set UseFranchiseWorldPanel to false to bring the old panel back.
        private bool ShowWorldPanel() {
            // Outside play mode the old layout stays, so the editor never instantiates the prefab.
            if (!UseFranchiseWorldPanel || !Application.isPlaying) {
                return false;
            }
            // A later enable reuses the panel already created instead of loading a second one.
            if (worldPanel != null) {
                return true;
            }

            FranchiseWorldPanelView prefab = Resources.Load<FranchiseWorldPanelView>(FranchiseWorldPanelResource);
            // A missing prefab falls back to the old panel. worldPanel stays null, so the warning
            // is logged again on each enable.
            if (prefab == null) {
                Debug.LogWarning($"{nameof(FranchisePanelView)}: {FranchiseWorldPanelResource} not found; showing the old Franchise panel.", this);
                return false;
            }

            // Children are hidden before the prefab is instantiated, so the new panel is not among
            // them and the old content stays inactive beneath it.
            for (int i = 0; i < transform.childCount; i++) {
                transform.GetChild(i).gameObject.SetActive(false);
            }

            worldPanel = Instantiate(prefab, transform, false);
            worldPanel.name = prefab.name;
            // Stretches the instantiated panel to fill this object's rect, whatever anchors the
            // prefab was saved with.
            if (worldPanel.transform is RectTransform panelRect) {
                panelRect.anchorMin = Vector2.zero;
                panelRect.anchorMax = Vector2.one;
                panelRect.pivot = new Vector2(0.5f, 0.5f);
                panelRect.offsetMin = Vector2.zero;
                panelRect.offsetMax = Vector2.zero;
            }
            return true;
        }

        /// <summary>
        /// Returns null when there is no game root or it has no context. Callers treat null as
        /// nothing to show.
        /// </summary>
        private static InternetCafeGameContext GetCurrentContext() {
            return InternetCafeGameRoot.HasInstance && InternetCafeGameRoot.Instance.HasContext
                ? InternetCafeGameRoot.Instance.Context
                : null;
        }

        /// <summary>
        /// Runs once per component lifetime, even across disable and enable, so the map callback
        /// and the template hiding are not repeated.
        /// </summary>
        private void EnsureInitialized() {
            if (initialized) {
                return;
            }

            initialized = true;
            if (rowTemplate != null && rowTemplate.gameObject.activeSelf) {
                rowTemplate.gameObject.SetActive(false);
            }
            if (mapView != null) {
                mapView.Initialize(SelectCity);
            }
            if (buyButton != null) {
                // Removing before adding keeps one listener even if this runs again. OnDestroy
                // removes it for good.
                buyButton.onClick.RemoveListener(BuySelected);
                buyButton.onClick.AddListener(BuySelected);
            }
        }

        private void OnDestroy() {
            if (buyButton != null) {
                buyButton.onClick.RemoveListener(BuySelected);
            }
        }

        /// <summary>
        /// Any earlier subscription is disposed first. Without a game root the field stays null, so
        /// Update keeps retrying.
        /// </summary>
        private void BindLanguageChanged() {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = InternetCafeGameRoot.HasInstance
                ? InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ => refreshQueued = true)
                : null;
        }

        /// <summary>
        /// Old subscriptions and the research cache are cleared before the new context is stored,
        /// so nothing from the previous context leaks into this one.
        /// </summary>
        private void Bind(InternetCafeGameContext runtimeContext) {
            ClearSubscriptions();
            unlockResearchByRegion.Clear();
            context = runtimeContext;
            if (context == null) {
                return;
            }

            subscriptions.Add(context.Events.Subscribe<FranchiseChanged>(_ => refreshQueued = true));
            subscriptions.Add(context.Events.Subscribe<FranchiseIncomeEarned>(_ => refreshQueued = true));
            // Money changes only mark the throttled wallet flag. Franchise changes and income mark
            // the immediate one.
            subscriptions.Add(context.Events.Subscribe<MoneyChanged>(_ => walletRefreshQueued = true));
        }

        /// <summary>
        /// Flags and timer are reset before the null check, so an unbound panel still waits a full
        /// interval before it tries again.
        /// </summary>
        private void Refresh() {
            refreshQueued = false;
            walletRefreshQueued = false;
            refreshTimerSeconds = 0f;

            FranchiseService franchise = context != null ? context.Franchise : null;
            if (franchise == null) {
                return;
            }

            // Selection is fixed first, because the rows, the map highlight and the details all
            // read selectedKey.
            EnsureValidSelection(franchise);
            RenderCities(franchise);
            RenderDetails(franchise);
            RenderRegions(franchise);
        }

        /// <summary>
        /// Each city, in franchise order, gets a map marker and a list row with the same sprite,
        /// name and tooltip text. Leftover rows are then hidden, and the selection highlight and
        /// status bar are updated.
        /// </summary>
        private void RenderCities(FranchiseService franchise) {
            IReadOnlyList<FranchiseCityDefinition> cities = franchise.Cities;
            FranchiseCityDefinition selectedCity = null;
            for (int i = 0; i < cities.Count; i++) {
                FranchiseCityDefinition city = cities[i];
                bool unlocked = franchise.IsCityUnlocked(city.Key);
                int level = franchise.GetLevel(city.Key);
                string cityName = Loc.Get(city.NameKey);
                string regionName = GetRegionName(city.RegionKey);
                Sprite markerSprite = GetMarkerSprite(unlocked, level);
                // If no city matches the selected key, selectedCity stays null and the map
                // selection is cleared with an empty name.
                bool isSelected = city.Key == selectedKey;
                if (isSelected) {
                    selectedCity = city;
                }

                if (mapView != null) {
                    // The marker tooltip shows income, opening cost or a research hint depending
                    // on level and lock state.
                    mapView.RenderMarker(city, markerSprite, cityName, GetMarkerTooltip(franchise, city, regionName, unlocked, level));
                }

                FranchiseBranchRowView row = GetRow(i);
                if (row != null) {
                    row.Render(
                        city.Key,
                        markerSprite,
                        cityName,
                        regionName,
                        FormatRowLevel(unlocked, level),
                        level > 0 ? BigDoubleFormatter.FormatMoneyPerSecond(franchise.GetBranchIncomePerSecond(city.Key)) : string.Empty,
                        !unlocked,
                        isSelected,
                        cityName,
                        unlocked ? Loc.Get(city.TooltipKey) : GetLockedHint(city.RegionKey));
                }
            }
            // Hides rows left over from a longer city list, since GetRow only ever adds rows.
            for (int i = cities.Count; i < rows.Count; i++) {
                if (rows[i].gameObject.activeSelf) {
                    rows[i].gameObject.SetActive(false);
                }
            }

            if (mapView != null) {
                mapView.RenderSelection(selectedCity, selectedCity != null ? Loc.Get(selectedCity.NameKey) : string.Empty);
            }
            if (statusText != null) {
                // Status bar text is the open branch count out of the overall branch limit.
                statusText.text = Loc.Format("franchise.status", RegionalFormat.FormatInteger(franchise.BranchCount), RegionalFormat.FormatInteger(FranchiseBalance.MaxBranches));
            }
        }

        /// <summary>
        /// Three variants: an open branch shows its level out of 5 and its income, an unlocked city
        /// shows the cost to open, and a locked one shows the research hint.
        /// </summary>
        private string GetMarkerTooltip(FranchiseService franchise, FranchiseCityDefinition city, string regionName, bool unlocked, int level) {
            if (level > 0) {
                return Loc.Format("franchise.marker.tooltip.open", regionName, RegionalFormat.FormatInteger(level), RegionalFormat.FormatInteger(5), BigDoubleFormatter.FormatMoneyPerSecond(franchise.GetBranchIncomePerSecond(city.Key)));
            }
            return unlocked
                ? Loc.Format("franchise.marker.tooltip.closed", regionName, BigDoubleFormatter.FormatMoneyCost(franchise.GetNextOpenCost(city.Key)))
                : Loc.Format("franchise.marker.tooltip.locked", regionName, GetLockedHint(city.RegionKey));
        }

        /// <summary>
        /// Level 5 or higher gives the max text, 1 to 4 give a level out of 5, and 0 gives not open
        /// or locked depending on the region.
        /// </summary>
        private static string FormatRowLevel(bool unlocked, int level) {
            if (level >= 5) {
                return Loc.Get("franchise.list.level.max");
            }
            if (level > 0) {
                return Loc.Format("franchise.list.level", RegionalFormat.FormatInteger(level), RegionalFormat.FormatInteger(5));
            }
            return unlocked ? Loc.Get("franchise.list.level.none") : Loc.Get("franchise.list.locked");
        }

        /// <summary>
        /// An unknown selected key leaves the details block showing whatever it rendered last.
        /// </summary>
        private void RenderDetails(FranchiseService franchise) {
            if (!FranchiseBalance.TryGetCity(selectedKey, out FranchiseCityDefinition city)) {
                return;
            }

            string key = city.Key;
            bool unlocked = franchise.IsCityUnlocked(key);
            int level = franchise.GetLevel(key);
            bool maxed = franchise.IsMaxed(key);
            string cityName = Loc.Get(city.NameKey);

            SetText(detailsNameText, cityName, unlocked ? normalTextColor : disabledTextColor);
            if (detailsIconImage != null) {
                detailsIconImage.color = unlocked ? Color.white : new Color(1f, 1f, 1f, 0.5f);
            }

            // The text is locked, not open, or the level out of 5, and it is greyed out while the
            // region is locked.
            SetText(detailsLevelText, !unlocked ? Loc.Get("franchise.details.locked") : level > 0 ? Loc.Format("franchise.details.level", RegionalFormat.FormatInteger(level), RegionalFormat.FormatInteger(5)) : Loc.Get("franchise.details.not_open"), unlocked ? normalTextColor : disabledTextColor);
            if (detailsHeaderTooltip != null) {
                detailsHeaderTooltip.SetTooltipContent(cityName, unlocked ? Loc.Get(city.TooltipKey) : GetLockedHint(city.RegionKey));
            }

            SetText(regionValueText, GetRegionName(city.RegionKey), normalTextColor);
            // Only an open branch below max gets a "now --> next" preview. Locked, unopened and
            // maxed cities show a single value.
            bool previewNext = unlocked && level > 0 && !maxed;
            // An unopened city shows its level-1 values as a preview. Example: at level 0 the
            // share and income are for level 1; at level 2, not maxed, they read level 2 --> level
            // 3.
            int displayedLevel = Mathf.Max(1, level);
            string shareNow = FormatShare(city, displayedLevel);
            SetText(shareValueText, previewNext ? Loc.Format("franchise.details.next.value", shareNow, FormatShare(city, level + 1)) : shareNow, normalTextColor);
            BigDouble incomeNow = franchise.GetBranchIncomePerSecondWithLevel(key, displayedLevel);
            SetText(incomeValueText, previewNext
                ? Loc.Format("franchise.details.next.value", BigDoubleFormatter.FormatMoneyPerSecond(incomeNow), BigDoubleFormatter.FormatMoneyPerSecond(franchise.GetBranchIncomePerSecondWithLevel(key, level + 1)))
                : BigDoubleFormatter.FormatMoneyPerSecond(incomeNow), normalTextColor);
            SetTooltip(regionTooltip, cityName, "franchise.details.region.tooltip");
            SetTooltip(shareTooltip, cityName, "franchise.details.share.tooltip");
            SetTooltip(incomeTooltip, cityName, "franchise.details.income.tooltip");

            // Whether the button can be clicked depends only on CanAffordNextLevel. Its text
            // separately covers locked, maxed, open and upgrade.
            bool affordable = franchise.CanAffordNextLevel(key);
            if (buyButton != null) {
                buyButton.interactable = affordable;
            }
            string buttonText = !unlocked
                ? Loc.Get("franchise.button.locked")
                : maxed
                    ? Loc.Get("franchise.button.max")
                    : Loc.Format(level > 0 ? "franchise.button.upgrade" : "franchise.button.open", BigDoubleFormatter.FormatMoneyCost(franchise.GetNextLevelPrice(key)));
            SetText(buyButtonText, buttonText, affordable ? normalTextColor : disabledTextColor);
        }

        /// <summary>
        /// For each configured row, counts the region's cities and open branches by scanning every
        /// city with an ordinal region match. Example: 4 cities with 1 open shows 1/4 and fills the
        /// bar to 0.25.
        /// </summary>
        private void RenderRegions(FranchiseService franchise) {
            IReadOnlyList<FranchiseCityDefinition> cities = franchise.Cities;
            for (int i = 0; i < regionRows.Length; i++) {
                RegionRow row = regionRows[i];
                if (!FranchiseBalance.TryGetRegion(row.regionKey, out FranchiseRegionDefinition region)) {
                    continue;
                }

                int cityCount = 0;
                int openCount = 0;
                for (int c = 0; c < cities.Count; c++) {
                    if (!string.Equals(cities[c].RegionKey, region.Key, StringComparison.Ordinal)) {
                        continue;
                    }
                    cityCount++;
                    openCount += franchise.IsBranchOpen(cities[c].Key) ? 1 : 0;
                }

                bool unlocked = franchise.IsRegionUnlocked(region.Key);
                string regionName = Loc.Get(region.NameKey);
                Color color = unlocked ? normalTextColor : disabledTextColor;
                SetText(row.nameText, regionName, color);
                SetText(row.valueText, unlocked ? Loc.Format("franchise.regions.value", RegionalFormat.FormatInteger(openCount), RegionalFormat.FormatInteger(cityCount)) : Loc.Get("franchise.regions.locked"), color);
                if (row.progressBar != null) {
                    // The cityCount guard avoids dividing by zero, and locked regions always show
                    // an empty bar.
                    row.progressBar.SetNormalizedValue(unlocked && cityCount > 0 ? (float)openCount / cityCount : 0f);
                }
                if (row.tooltip != null) {
                    row.tooltip.SetTooltipContent(regionName, unlocked ? Loc.Format("franchise.regions.tooltip.open", RegionalFormat.FormatInteger(openCount), RegionalFormat.FormatInteger(cityCount)) : GetLockedHint(region.Key));
                }
            }

            if (totalIncomeText != null) {
                totalIncomeText.text = BigDoubleFormatter.FormatMoneyPerSecond(franchise.GetIncomePerSecond());
            }
            if (totalRoyaltiesText != null) {
                totalRoyaltiesText.text = BigDoubleFormatter.FormatMoney(franchise.TotalRevenue);
            }
            if (nextBranchCostText != null) {
                // The next branch cost is shown while the branch count is below the overall limit.
                nextBranchCostText.text = franchise.BranchCount < FranchiseBalance.MaxBranches
                    ? BigDoubleFormatter.FormatMoneyCost(franchise.GetNextOpenCost())
                    : Loc.Get("franchise.list.level.none");
            }

            string panelName = Loc.Get("franchise.regions.title");
            SetTooltip(nextBranchCostTooltip, panelName, "franchise.totals.next.tooltip");
            SetTooltip(totalIncomeTooltip, panelName, "franchise.totals.income.tooltip");
            SetTooltip(totalRoyaltiesTooltip, panelName, "franchise.totals.royalties.tooltip");
        }

        /// <summary>
        /// The result of TryBuyNextLevel is ignored. The panel refreshes anyway, so the outcome is
        /// drawn at once instead of waiting for the event flag.
        /// </summary>
        private void BuySelected() {
            FranchiseService franchise = context != null ? context.Franchise : null;
            if (franchise == null || string.IsNullOrEmpty(selectedKey)) {
                return;
            }
            franchise.TryBuyNextLevel(selectedKey);
            Refresh();
        }

        /// <summary>
        /// Map markers and list rows both call this. Clicking the city already selected does not
        /// trigger a refresh.
        /// </summary>
        private void SelectCity(string key) {
            if (key == selectedKey) {
                return;
            }
            selectedKey = key;
            Refresh();
        }

        /// <summary>
        /// A valid selection is kept. Otherwise the first city in order whose GetNextLevel is
        /// positive is picked, or else the first city. An empty city list leaves the selection
        /// null.
        /// </summary>
        private void EnsureValidSelection(FranchiseService franchise) {
            if (selectedKey != null && FranchiseBalance.TryGetCity(selectedKey, out _)) {
                return;
            }

            selectedKey = null;
            IReadOnlyList<FranchiseCityDefinition> cities = franchise.Cities;
            for (int i = 0; i < cities.Count && selectedKey == null; i++) {
                if (franchise.GetNextLevel(cities[i].Key) > 0) {
                    selectedKey = cities[i].Key;
                }
            }
            if (selectedKey == null && cities.Count > 0) {
                selectedKey = cities[0].Key;
            }
        }

        private Sprite GetMarkerSprite(bool unlocked, int level) {
            if (level > 0 && openMarkers.Length > 0) {
                // Example with 3 sprites: level 1 uses index 0, and level 5 is clamped to 3 and
                // uses index 2.
                return openMarkers[Mathf.Clamp(level, 1, openMarkers.Length) - 1];
            }
            return unlocked ? availableMarker : lockedMarker;
        }

        private static string FormatShare(FranchiseCityDefinition city, int level) {
            // The share is the city's base share times the factor for the given level, rendered as
            // a percent.
            return RegionalFormat.FormatRatioAsPercent(city.BaseShare * FranchiseBalance.GetLevelFactor(level), 1, 2);
        }

        private static string GetRegionName(string regionKey) {
            // An unknown region key is shown as the raw key instead of a localized name.
            return FranchiseBalance.TryGetRegion(regionKey, out FranchiseRegionDefinition region) ? Loc.Get(region.NameKey) : regionKey;
        }

        /// <summary>
        /// Names the research that unlocks the region when one is found, and otherwise uses a
        /// generic locked message.
        /// </summary>
        private string GetLockedHint(string regionKey) {
            ResearchDefinition responsible = FindUnlockResearch(regionKey);
            return responsible != null ? Loc.Format("franchise.region.locked.tooltip", responsible.DisplayName) : Loc.Get("franchise.region.locked.tooltip.generic");
        }

        // Cached per region after the first successful lookup.
        private ResearchDefinition FindUnlockResearch(string regionKey) {
            if (string.IsNullOrEmpty(regionKey)) {
                return null;
            }
            if (unlockResearchByRegion.TryGetValue(regionKey, out ResearchDefinition cached)) {
                return cached;
            }

            ResearchDefinition responsible = null;
            IReadOnlyList<ResearchDefinition> definitions = context != null && context.Research != null ? context.Research.GetResearchDefinitions() : Array.Empty<ResearchDefinition>();
            for (int d = 0; d < definitions.Count && responsible == null; d++) {
                IReadOnlyList<ResearchEffectDefinition> effects = definitions[d] != null ? definitions[d].SingleChoiceEffects : null;
                for (int i = 0; effects != null && i < effects.Count && responsible == null; i++) {
                    ResearchEffectDefinition effect = effects[i];
                    if (effect != null && effect.EffectType == ResearchEffectType.UnlockFranchiseRegion && ListsKey(effect.TargetId, regionKey)) {
                        responsible = definitions[d];
                    }
                }
            }
            if (responsible != null) {
                unlockResearchByRegion[regionKey] = responsible;
            }
            return responsible;
        }

        /// <summary>
        /// Targets are a comma-separated list, trimmed and compared ordinally. Example: "Europe,
        /// Asia" matches key Asia; "europe" does not match Europe.
        /// </summary>
        private static bool ListsKey(string targets, string key) {
            if (string.IsNullOrEmpty(targets)) {
                return false;
            }
            string[] parts = targets.Split(',');
            for (int i = 0; i < parts.Length; i++) {
                if (string.Equals(parts[i].Trim(), key, StringComparison.Ordinal)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rows are created lazily up to the needed index. Clone n is placed n template heights
        /// below the template, so clone 0 sits exactly where the hidden template is.
        /// </summary>
        private FranchiseBranchRowView GetRow(int index) {
            if (rowTemplate == null) {
                return null;
            }
            while (rows.Count <= index) {
                FranchiseBranchRowView row = Instantiate(rowTemplate, rowTemplate.transform.parent);
                // The clone name gets a two-digit index formatted with the invariant culture, for
                // example _03.
                row.name = $"{rowTemplate.name}_{rows.Count.ToString("00", CultureInfo.InvariantCulture)}";
                row.Initialize(SelectCity);
                if (rowTemplate.transform is RectTransform templateRect && row.transform is RectTransform rect) {
                    // Example: with a 40-unit tall template, the third clone (n = 2) sits 80 units
                    // below the template's anchored position.
                    rect.anchoredPosition = templateRect.anchoredPosition - new Vector2(0f, templateRect.rect.height * rows.Count);
                }
                rows.Add(row);
            }

            FranchiseBranchRowView result = rows[index];
            // Reactivates a row that an earlier render hid because the city list was shorter.
            if (!result.gameObject.activeSelf) {
                result.gameObject.SetActive(true);
            }
            return result;
        }

        /// <summary>
        /// A missing trigger is skipped, so tooltips are optional in the layout.
        /// </summary>
        private static void SetTooltip(TooltipTriggerView tooltip, string title, string bodyKey) {
            if (tooltip != null) {
                tooltip.SetTooltipContent(title, Loc.Get(bodyKey));
            }
        }

        /// <summary>
        /// A null label is skipped, so any optional label can be left out of the layout.
        /// </summary>
        private static void SetText(TMP_Text label, string text, Color color) {
            if (label != null) {
                label.text = text;
                label.color = color;
            }
        }

        /// <summary>
        /// Disposes every handler from Bind and empties the list, so a later Bind starts with no
        /// subscriptions.
        /// </summary>
        private void ClearSubscriptions() {
            for (int i = 0; i < subscriptions.Count; i++) {
                subscriptions[i]?.Dispose();
            }
            subscriptions.Clear();
        }

        /// <summary>
        /// One inspector row per region, matched to region data by regionKey in RenderRegions.
        /// </summary>
        [Serializable]
        private struct RegionRow {
            [Tooltip("Region key, for example Europe or RestOfWorld.")] public string regionKey;
            [Tooltip("Region name label.")] public TMP_Text nameText;
            [Tooltip("Open branches / cities value label, or Locked.")] public TMP_Text valueText;
            [Tooltip("Segmented bar with one block per city of the region, filled per open branch. Empty while locked.")] public Win98ProgressBar progressBar;
            [Tooltip("Tooltip trigger on the region row.")] public TooltipTriggerView tooltip;
        }
    }
}
