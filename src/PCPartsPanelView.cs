/*
 * Drives the PC Parts store panel: it shows category buttons and the cards for one category, and
 * keeps a preview of the selected component against a target PC slot. It also runs Buy and
 * Install. Child views report clicks through OnCategorySelected and OnComponentSelected. Runtime
 * events from the game context and from the target controller funnel into
 * RefreshComponentListAndPreview, which re-renders the list through SelectCategory and then the
 * preview. The shared state is currentTargetSlotIndex (-1 means no target), selectedCategory and
 * selectedComponent. While the intro tutorial's first processor step is active,
 * TryApplyIntroProcessorStep overrides nearly every entry point and forces the tutorial slot and
 * processor instead.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Component-first store panel: category buttons and component cards for the selected category.
    /// </summary>
    public sealed class PCPartsPanelView : MonoBehaviour
    {
        /// <summary>
        /// Localization key used as the lock reason for every card whenever no target slot is set,
        /// both in the rendered purchase locks and in TryGetComponentPurchaseLockReason.
        /// </summary>
        private const string NoTargetTooltipReasonKey = "pcstore.message.select_target_first";

        /// <summary>
        /// Source of every component card; when it is unassigned, GetComponentsForCategory warns
        /// once and returns an empty list, so the panel renders no cards.
        /// </summary>
        [SerializeField]
        [Tooltip("Catalog of PC components shown by the PC Parts panel.")]
        private PcComponentCatalog componentCatalog;

        [SerializeField]
        [Tooltip("Category button list for PC Parts.")]
        private PCPartsCategoriesView categoriesView;

        [SerializeField]
        [Tooltip("Component card list for the selected category.")]
        private PCPartsComponentListView componentListView;

        /// <summary>
        /// Optional: every preview call is null-checked, and without it Buy and Install and
        /// target-selection requests can never arrive because nothing is bound.
        /// </summary>
        [SerializeField]
        [Tooltip("Optional preview view notified when a component card is selected.")]
        private PCPartsPreviewView previewView;

        [SerializeField]
        [Tooltip("Category selected when PC Parts is opened.")]
        private PcComponentType defaultCategory = PcComponentType.Processor;

        /// <summary>
        /// Only applies when a research service exists; see GetComponentsForCategory for the tier
        /// check that gates it.
        /// </summary>
        [SerializeField]
        [Tooltip("When enabled, locked components can appear as disabled teaser cards after the first hardware tier is unlocked.")]
        private bool showLockedTeasers;

        /// <summary>
        /// -1 means no target; any negative value is treated as no target by the checks below.
        /// </summary>
        private int currentTargetSlotIndex = -1;
        private PCStoreTargetController targetController;
        private PcComponentType selectedCategory;
        private PcComponentDefinitionAsset selectedComponent;
        /// <summary>
        /// Disposable handles from BindRuntimeEvents, all disposed together by ClearRuntimeEvents.
        /// </summary>
        private readonly List<IDisposable> runtimeSubscriptions = new List<IDisposable>();
        /// <summary>
        /// These four flags limit each missing-reference warning to once per component instance.
        /// </summary>
        private bool warnedMissingCatalog;
        private bool warnedMissingCategoriesView;
        private bool warnedMissingComponentListView;
        private bool warnedMissingTargetController;
        /// <summary>
        /// Guard so preview and target-controller events are subscribed at most once, letting
        /// Initialize and BindTargetController run repeatedly without stacking handlers.
        /// </summary>
        private bool previewListenerBound;
        private bool targetControllerListenerBound;
        /// <summary>
        /// Reentrancy flag for TryApplyIntroProcessorStep; while it is true, every caller of that
        /// method is told the intro step is handled and returns early.
        /// </summary>
        private bool applyingIntroProcessorStep;
        /// <summary>
        /// Context the runtime subscriptions belong to, compared by reference so a new context
        /// triggers a resubscribe.
        /// </summary>
        private InternetCafeGameContext subscribedContext;
        /// <summary>
        /// The category tracker is handed to the category analyzer, and its callback casts the
        /// index back to PcComponentType, so its entries are keyed by the enum's integer value.
        /// </summary>
        private readonly PriceAffordabilityTracker categoryAffordability = new PriceAffordabilityTracker();
        /// <summary>
        /// Tracks only the preview's final cost, under index 0; it is cleared and refilled on every
        /// preview render.
        /// </summary>
        private readonly PriceAffordabilityTracker previewAffordability = new PriceAffordabilityTracker();
        /// <summary>
        /// Delegates cached on the first MoneyChanged so the same instance is reused instead of a
        /// new method-group delegate on every money event.
        /// </summary>
        private Action<int, bool> categoryAffordabilityChanged;
        private Action<int, bool> previewAffordabilityChanged;

        private void OnEnable()
        {
            // Order matters: child callbacks and preview listeners come first, then the
            // controller's slot is read, so the first render below already knows the target.
            // Selection is cleared so a component from a previous opening is not kept.
            Initialize();
            componentListView?.SetMouseWheelScrollingSuppressed(true);
            BindTargetController();
            BindRuntimeEvents();
            selectedComponent = null;
            // The intro step, when active, does its own category and component selection and
            // preview. Otherwise the panel opens on the default category and then tries the first
            // upgrade across all categories, which may switch category.
            if (!TryApplyIntroProcessorStep())
            {
                SelectCategory(defaultCategory);
                TrySelectFirstUpgradeCandidate();
                RefreshSelectedComponentPreview();
            }
        }

        private void OnDisable()
        {
            // Undoes each OnEnable binding so a disabled panel no longer reacts to game, target or
            // preview events.
            componentListView?.SetMouseWheelScrollingSuppressed(false);
            ClearRuntimeEvents();
            UnbindTargetController();
            UnbindPreviewTargetRequests();
        }

        /// <summary>
        /// Initializes child view callbacks for the PC Parts flow.
        /// </summary>
        public void Initialize()
        {
            // Safe to call more than once: the child views are re-initialized with the same
            // handlers, and BindPreviewTargetRequests is guarded by its flag.
            if (categoriesView != null)
            {
                categoriesView.Initialize(OnCategorySelected);
            }
            else if (!warnedMissingCategoriesView)
            {
                warnedMissingCategoriesView = true;
                Debug.LogWarning("PCPartsPanelView requires a PCPartsCategoriesView reference.", this);
            }

            if (componentListView != null)
            {
                componentListView.Initialize(OnComponentSelected);
            }
            else if (!warnedMissingComponentListView)
            {
                warnedMissingComponentListView = true;
                Debug.LogWarning("PCPartsPanelView requires a PCPartsComponentListView reference.", this);
            }

            BindPreviewTargetRequests();
        }

        /// <summary>
        /// Connects the panel to the currently open PC detail target.
        /// </summary>
        public void SetTargetController(PCStoreTargetController controller)
        {
            // The old controller is unbound before the field is replaced, so its TargetChanged no
            // longer reaches this panel. Rebinding the same controller only resyncs the slot
            // index.
            if (targetController != controller)
            {
                UnbindTargetController();
                targetController = controller;
            }

            BindTargetController();
            RefreshComponentListAndPreview();
        }

        /// <summary>
        /// Selects a component category and renders its component cards and preview.
        /// </summary>
        public void OnCategorySelected(PcComponentType category)
        {
            // A category click ends on the first available upgrade in that category, or on no
            // selection and a target-only preview when there is none.
            SelectCategory(category);
            TrySelectFirstUpgradeCandidateInSelectedCategory();
        }

        /// <summary>
        /// Selects the adjacent category from the current PC Parts category row.
        /// </summary>
        public bool TrySelectAdjacentCategory(int direction)
        {
            PcComponentType adjacentCategory;
            // Fails without changing anything when there is no category view or it reports no
            // neighbour for the current category in that direction.
            if (categoriesView == null || !categoriesView.TryGetAdjacentCategory(selectedCategory, direction, out adjacentCategory))
            {
                return false;
            }

            OnCategorySelected(adjacentCategory);
            return true;
        }

        /// <summary>
        /// Handles a selected component card and refreshes the selection and preview.
        /// </summary>
        public void OnComponentSelected(PcComponentDefinitionAsset componentDefinition)
        {
            // Components still locked by research are ignored without any refresh. Components with
            // a purchase lock re-render the list and preview instead of being selected, so the old
            // selection stays highlighted.
            if (componentDefinition == null)
            {
                return;
            }

            ResearchService research = GetResearchService();
            if (research != null && !research.IsComponentUnlocked(componentDefinition))
            {
                return;
            }

            string ignoredLockReason;
            // With no target slot, TryGetComponentPurchaseLockReason reports a lock for any
            // non-null component, so card clicks only select something once a target exists.
            if (TryGetComponentPurchaseLockReason(componentDefinition, out ignoredLockReason))
            {
                RefreshComponentListAndPreview();
                return;
            }

            // The category is taken from the component itself, so a card from another category
            // also moves the category highlight, but the card list is not re-rendered here.
            selectedCategory = componentDefinition.ComponentType;
            selectedComponent = componentDefinition;
            if (categoriesView != null)
            {
                categoriesView.SetSelected(selectedCategory, BuildCategoryUpgradeAvailability());
            }

            if (componentListView != null)
            {
                componentListView.SetSelected(selectedComponent);
            }

            if (previewView != null)
            {
                RefreshSelectedComponentPreview();
            }
        }

        /// <summary>
        /// Explicit target injection for debug or external flows.
        /// </summary>
        public void SetTargetSlotForDebugOrExternalFlow(int slotIndex)
        {
            // Same as SetTargetSlotForExternalFlow; kept as a separate entry point for debug and
            // external callers.
            SetTargetSlotForExternalFlow(slotIndex);
        }

        /// <summary>
        /// Stores a target slot from an external PC Store flow and refreshes preview state.
        /// </summary>
        public void SetTargetSlotForExternalFlow(int slotIndex)
        {
            // The slot is stored before the intro check, but the intro step overwrites it with the
            // tutorial slot when it applies.
            currentTargetSlotIndex = slotIndex;
            if (TryApplyIntroProcessorStep())
            {
                return;
            }

            RefreshComponentListAndPreview();
        }

        /// <summary>
        /// Clears the development target so the preview can show its no-target state.
        /// </summary>
        public void ClearTargetForDebugOrExternalFlow()
        {
            // Not subject to the intro override here, although RefreshComponentListAndPreview may
            // still apply it and restore the tutorial slot.
            currentTargetSlotIndex = -1;
            RefreshComponentListAndPreview();
        }

        /// <summary>
        /// Selects a category from external UI guidance without installing or mutating economy state.
        /// </summary>
        public void SelectCategoryForExternalFlow(PcComponentType category)
        {
            // Initialize is run first because this can be called before OnEnable has wired the
            // child views.
            Initialize();
            if (TryApplyIntroProcessorStep())
            {
                return;
            }

            SelectCategory(category);
            TrySelectFirstUpgradeCandidateInSelectedCategory();
        }

        /// <summary>
        /// Selects the current target panel's first useful, available component upgrade.
        /// </summary>
        public bool TrySelectFirstUpgradeCandidate()
        {
            // Returns false while the intro step is in control, even though that step may have
            // selected a processor.
            if (TryApplyIntroProcessorStep())
            {
                return false;
            }

            InternetCafeGameContext context;
            // Without a target or a runtime context no upgrade can be judged, so the selection is
            // cleared and the panel shows its target-only state.
            if (currentTargetSlotIndex < 0 || !InternetCafeGameRoot.TryGetContext(out context))
            {
                ClearSelectedComponent();
                return false;
            }

            ResearchService research = context.Research;
            // Categories are scanned in the rule order of required component types. The first
            // category with any available upgrade wins, and its first candidate in presentation
            // order is selected.
            IReadOnlyList<PcComponentType> categories = PcComponentRules.RequiredComponentTypes;
            for (int categoryIndex = 0; categoryIndex < categories.Count; categoryIndex++)
            {
                PcComponentType category = categories[categoryIndex];
                IReadOnlyList<PcComponentDefinitionAsset> components = GetComponentsForCategory(category);
                PcComponentDefinitionAsset candidate;
                if (TryFindFirstUpgradeCandidate(context, components, research, out candidate))
                {
                    SelectCategory(category);
                    OnComponentSelected(candidate);
                    componentListView?.TryScrollComponentIntoView(candidate.Id);
                    // OnComponentSelected can refuse the candidate (for example, when it has a
                    // purchase lock), so success is measured by whether the selection actually
                    // took.
                    return selectedComponent == candidate;
                }
            }

            // When no category has an upgrade, the current category stays and only the component
            // selection is cleared.
            ClearSelectedComponent();
            return false;
        }

        /// <summary>
        /// Selects the first available upgrade inside the currently visible category.
        /// </summary>
        public bool TrySelectFirstUpgradeCandidateInSelectedCategory()
        {
            if (TryApplyIntroProcessorStep())
            {
                return false;
            }

            InternetCafeGameContext context;
            if (currentTargetSlotIndex < 0 || !InternetCafeGameRoot.TryGetContext(out context))
            {
                ClearSelectedComponent();
                return false;
            }

            // Unlike TrySelectFirstUpgradeCandidate, this never changes category; it only searches
            // the visible, filtered list for the current one.
            IReadOnlyList<PcComponentDefinitionAsset> components = GetComponentsForSelectedCategory();
            PcComponentDefinitionAsset candidate;
            if (!TryFindFirstUpgradeCandidate(context, components, context.Research, out candidate))
            {
                ClearSelectedComponent();
                return false;
            }

            OnComponentSelected(candidate);
            componentListView?.TryScrollComponentIntoView(candidate.Id);
            return selectedComponent == candidate;
        }

        /// <summary>
        /// Gets the UI icon for a component definition id from this panel's catalog.
        /// </summary>
        public bool TryGetComponentIcon(string componentId, out Sprite icon)
        {
            // Looks the id up in this panel's catalog, whether or not the component is visible. A
            // component found without an icon still returns false.
            icon = null;
            PcComponentDefinitionAsset component;
            if (componentCatalog == null || !componentCatalog.TryGetById(componentId, out component) || component == null)
            {
                return false;
            }

            icon = component.Icon;
            return icon != null;
        }

        /// <summary>
        /// Gets the clickable card target for a component id from the PC Parts panel.
        /// </summary>
        public bool TryGetSelectedComponentTarget(string componentId, out RectTransform target)
        {
            target = null;
            // Returns a card target only for the currently selected component, matched by ordinal
            // id. Unlike the sibling lookups, this does not require the panel to be active.
            if (selectedComponent == null ||
                string.IsNullOrWhiteSpace(componentId) ||
                !string.Equals(selectedComponent.Id, componentId, StringComparison.Ordinal) ||
                componentListView == null)
            {
                return false;
            }

            return componentListView.TryGetComponentTarget(componentId, out target);
        }

        /// <summary>
        /// Gets the selected preview Buy and Install target for tutorial highlight flow.
        /// </summary>
        public bool TryGetSelectedComponentPurchaseTarget(string componentId, out RectTransform target)
        {
            target = null;
            // The Buy and Install button belongs to the preview, so it is returned only when the
            // requested id is the selected component and the panel is active.
            if (!isActiveAndEnabled ||
                selectedComponent == null ||
                string.IsNullOrWhiteSpace(componentId) ||
                !string.Equals(selectedComponent.Id, componentId, StringComparison.Ordinal) ||
                previewView == null)
            {
                return false;
            }

            return previewView.TryGetBuyAndInstallTarget(out target);
        }

        /// <summary>
        /// Gets the selected component summary panel target for guided-buy explanation highlighting.
        /// </summary>
        public bool TryGetSelectedComponentSummaryTarget(string componentId, out RectTransform target)
        {
            target = null;
            // Matches the purchase-target lookup: active panel, same selected id, then the
            // preview's summary target.
            return HasSelectedComponent(componentId) &&
                previewView != null &&
                previewView.TryGetSelectedSummaryTutorialTarget(out target);
        }

        /// <summary>
        /// Gets the target desk/detail panel control for the selected-component tutorial overlay.
        /// </summary>
        public bool TryGetSelectedComponentTargetDeskTarget(string componentId, out RectTransform target)
        {
            target = null;
            return HasSelectedComponent(componentId) &&
                previewView != null &&
                previewView.TryGetTargetDeskTutorialTarget(out target);
        }

        /// <summary>
        /// Debug-menu helper for selecting target slot 0 while testing this panel.
        /// </summary>
        [ContextMenu("Set Target Slot 0 For Preview")]
        private void SetTargetSlot0ForPreview()
        {
            // Only reachable from the inspector context menu; it goes through the normal
            // external-flow path, including the intro override.
            SetTargetSlotForDebugOrExternalFlow(0);
        }

        private bool HasSelectedComponent(string componentId)
        {
            // Shared precondition for tutorial target lookups: active panel, a selection, and an
            // ordinal, case-sensitive id match.
            return isActiveAndEnabled &&
                selectedComponent != null &&
                !string.IsNullOrWhiteSpace(componentId) &&
                string.Equals(selectedComponent.Id, componentId, StringComparison.Ordinal);
        }

        private void SelectCategory(PcComponentType category)
        {
            // Any non-gameplay category, for example a value from outside the rules, falls back to
            // Processor so a real category is always shown.
            if (!PcComponentRules.IsGameplayComponentType(category))
            {
                category = PcComponentType.Processor;
            }

            // Captured before the assignment so it can later decide whether the preview needs
            // re-rendering.
            bool changedCategory = selectedCategory != category;
            selectedCategory = category;
            // Two clean-ups drop a selection that no longer fits. The first drops it when its type
            // differs from the category. The second, below, drops it when filtering or sorting no
            // longer includes it, for example after research changes.
            if (selectedComponent != null && selectedComponent.ComponentType != selectedCategory)
            {
                selectedComponent = null;
            }

            if (categoriesView != null)
            {
                categoriesView.SetSelected(selectedCategory, BuildCategoryUpgradeAvailability());
            }

            IReadOnlyList<PcComponentDefinitionAsset> components = GetComponentsForSelectedCategory();
            if (selectedComponent != null && !ContainsComponent(components, selectedComponent))
            {
                selectedComponent = null;
            }

            if (componentListView != null)
            {
                ResearchService research = GetResearchService();
                // All per-card data (tags, upgrade flags, purchase locks and display prices) is
                // rebuilt from the same filtered list on every render, so cards always match the
                // current target and money.
                componentListView.Render(
                    selectedCategory,
                    components,
                    selectedComponent,
                    research,
                    BuildComponentTags(components, research),
                    BuildComponentUpgradeAvailability(components, research),
                    BuildComponentPurchaseLocks(components),
                    BuildComponentDisplayPrices(components));
            }

            // The preview is re-rendered here only on a real category switch with no selection.
            // Otherwise callers such as RefreshComponentListAndPreview refresh the preview
            // themselves.
            if (changedCategory && selectedComponent == null && previewView != null)
            {
                previewView.RenderTargetOnly(BuildTargetSnapshot());
            }
        }

        private void RefreshSelectedComponentPreview()
        {
            // Cleared on every call so a cost from an earlier selection or target is no longer
            // tracked; it is only refilled when a full install preview is shown.
            previewAffordability.Clear();

            if (previewView == null)
            {
                return;
            }

            // Three states are rendered: target only when nothing is selected, component without
            // target when the slot is -1, and a full install preview otherwise.
            if (selectedComponent == null)
            {
                previewView.RenderTargetOnly(BuildTargetSnapshot());
                return;
            }

            if (currentTargetSlotIndex < 0)
            {
                previewView.RenderSelectedComponentWithNoTarget(selectedComponent);
                return;
            }

            InternetCafeGameContext context;
            if (InternetCafeGameRoot.TryGetContext(out context))
            {
                PcPartsInstallPreviewModel previewModel = PcPartsInstallPreviewBuilder.Build(
                    context,
                    currentTargetSlotIndex,
                    selectedComponent);
                // A slot that no longer resolves to a target is dropped to -1, so later list
                // renders apply the no-target locks.
                if (!previewModel.HasTarget)
                {
                    currentTargetSlotIndex = -1;
                }

                previewView.RenderInstallPreview(previewModel);
                if (previewModel.HasTarget)
                {
                    // The final cost is registered under index 0 and settled against current
                    // money. Later MoneyChanged events can then re-render the preview through
                    // HandlePreviewAffordabilityChanged.
                    previewAffordability.Add(0, previewModel.FinalCost);
                    previewAffordability.Settle(context.Wallet.CurrentMoney);
                }

                return;
            }

            // Without a runtime context the target cannot be resolved, so it is dropped and the
            // preview falls back to the no-target component view.
            currentTargetSlotIndex = -1;
            previewView.RenderSelectedComponentWithNoTarget(selectedComponent);
        }

        private PCStoreTargetSlotSnapshot BuildTargetSnapshot()
        {
            InternetCafeGameContext context;
            PCStoreTargetSlotSnapshot targetSnapshot;
            // Yields null when there is no target, no context, or the slot cannot be turned into a
            // snapshot; the preview's target-only render receives that null.
            return currentTargetSlotIndex >= 0 &&
                InternetCafeGameRoot.TryGetContext(out context) &&
                PCStoreTargetSlotSnapshot.TryFromContext(context, currentTargetSlotIndex, out targetSnapshot)
                ? targetSnapshot
                : null;
        }

        private void BindPreviewTargetRequests()
        {
            // Subscribes at most once. Without a preview view nothing is bound and the flag stays
            // false, so a later call can still bind.
            if (previewView == null || previewListenerBound)
            {
                return;
            }

            previewView.TargetSelectionRequested += HandleTargetSelectionRequested;
            previewView.BuyAndInstallRequested += HandleBuyAndInstall;
            previewListenerBound = true;
        }

        private void UnbindPreviewTargetRequests()
        {
            // The flag is reset even when the view is gone, so a later bind starts fresh.
            if (previewView != null && previewListenerBound)
            {
                previewView.TargetSelectionRequested -= HandleTargetSelectionRequested;
                previewView.BuyAndInstallRequested -= HandleBuyAndInstall;
            }

            previewListenerBound = false;
        }

        private void BindTargetController()
        {
            // With no controller, the current slot index is left untouched rather than cleared.
            if (targetController == null)
            {
                return;
            }

            if (!targetControllerListenerBound)
            {
                targetController.TargetChanged += HandleTargetChanged;
                targetControllerListenerBound = true;
            }

            // Every bind resyncs the slot from the controller, so a null controller slot becomes
            // -1.
            currentTargetSlotIndex = targetController.CurrentTargetSlotIndex.HasValue
                ? targetController.CurrentTargetSlotIndex.Value
                : -1;
        }

        private void UnbindTargetController()
        {
            // The flag is reset even if the controller is null, matching
            // UnbindPreviewTargetRequests.
            if (targetController != null && targetControllerListenerBound)
            {
                targetController.TargetChanged -= HandleTargetChanged;
            }

            targetControllerListenerBound = false;
        }

        private void HandleTargetSelectionRequested()
        {
            // While the intro step applies, the player cannot open target selection from the
            // preview.
            if (TryApplyIntroProcessorStep())
            {
                return;
            }

            if (targetController == null)
            {
                if (!warnedMissingTargetController)
                {
                    warnedMissingTargetController = true;
                    Debug.LogWarning("PCPartsPanelView requires a PCStoreTargetController reference for target selection.", this);
                }

                return;
            }

            // The chosen slot comes back through HandleTargetSelectedFromSelection as a callback,
            // separate from the TargetChanged event.
            targetController.OpenSelection(HandleTargetSelectedFromSelection);
        }

        private void HandleTargetSelectedFromSelection(int slotIndex)
        {
            // Not checked against the intro step here; RefreshComponentListAndPreview re-applies
            // it if it is active.
            currentTargetSlotIndex = slotIndex;
            RefreshComponentListAndPreview();
        }

        private void HandleTargetChanged(int? slotIndex)
        {
            // The intro check runs after the slot update. If the intro applies, it replaces the
            // slot with the tutorial slot and ends the handler.
            currentTargetSlotIndex = slotIndex.HasValue ? slotIndex.Value : -1;
            if (TryApplyIntroProcessorStep())
            {
                return;
            }

            RefreshComponentListAndPreview();
            // With Processor selected, the search may jump to any category with an upgrade. Other
            // categories stay put and only search their own cards.
            if (selectedCategory == PcComponentType.Processor)
            {
                TrySelectFirstUpgradeCandidate();
            }
            else
            {
                TrySelectFirstUpgradeCandidateInSelectedCategory();
            }
        }

        private void BindRuntimeEvents()
        {
            InternetCafeGameContext context;
            // Without a ready context every subscription is dropped, so handlers from an old
            // context cannot fire. OnEnable is the only caller shown, so subscriptions are made
            // when the panel is enabled.
            if (!InternetCafeGameRoot.HasInstance ||
                !InternetCafeGameRoot.Instance.HasContext ||
                !InternetCafeGameRoot.TryGetContext(out context))
            {
                ClearRuntimeEvents();
                return;
            }

            // Re-enabling with the same context keeps the existing subscriptions instead of
            // duplicating them.
            if (ReferenceEquals(subscribedContext, context))
            {
                return;
            }

            ClearRuntimeEvents();
            subscribedContext = context;
            // Most events trigger a full list-and-preview refresh. MoneyChanged uses the lighter
            // affordability path instead, because money can change often.
            runtimeSubscriptions.Add(context.Events.Subscribe<PcComponentInstalled>(_ => RefreshComponentListAndPreview()));
            runtimeSubscriptions.Add(context.Events.Subscribe<PcComponentReplaced>(_ => RefreshComponentListAndPreview()));
            runtimeSubscriptions.Add(context.Events.Subscribe<PcPurchased>(_ => RefreshComponentListAndPreview()));
            runtimeSubscriptions.Add(context.Events.Subscribe<PcBecameComplete>(_ => RefreshComponentListAndPreview()));
            runtimeSubscriptions.Add(context.Events.Subscribe<PcRevenueChanged>(_ => RefreshComponentListAndPreview()));
            runtimeSubscriptions.Add(context.Events.Subscribe<MoneyChanged>(HandleMoneyChanged));
            runtimeSubscriptions.Add(context.Events.Subscribe<HardwareUnlockChanged>(_ => RefreshComponentListAndPreview()));
            runtimeSubscriptions.Add(context.Events.Subscribe<PcStoreTagsChanged>(_ => RefreshComponentListAndPreview()));
            runtimeSubscriptions.Add(context.Events.Subscribe<ResearchEffectsChanged>(_ => RefreshComponentListAndPreview()));
            runtimeSubscriptions.Add(context.Events.Subscribe<CurrentNetworkChanged>(_ => RefreshComponentListAndPreview()));
            runtimeSubscriptions.Add(context.Events.Subscribe<MarketOffersRefreshed>(_ => RefreshComponentListAndPreview()));
            runtimeSubscriptions.Add(context.Events.Subscribe<IntroProgressionChanged>(_ => RefreshComponentListAndPreview()));
            // The language subscription comes from the application-level event source rather than
            // the context, but it is disposed together with the others.
            runtimeSubscriptions.Add(InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ => RefreshComponentListAndPreview()));
        }

        private void ClearRuntimeEvents()
        {
            for (int index = 0; index < runtimeSubscriptions.Count; index++)
            {
                runtimeSubscriptions[index]?.Dispose();
            }

            runtimeSubscriptions.Clear();
            // Resetting the context reference forces the next BindRuntimeEvents to subscribe
            // again.
            subscribedContext = null;
        }

        private void HandleBuyAndInstall()
        {
            // Each failed precondition logs a warning and re-renders the preview, so the button
            // reflects the real state instead of a stale one.
            if (selectedComponent == null)
            {
                Debug.LogWarning("PC Parts Buy and Install requires a selected component.", this);
                RefreshSelectedComponentPreview();
                return;
            }

            if (currentTargetSlotIndex < 0)
            {
                Debug.LogWarning("PC Parts Buy and Install requires a selected target slot.", this);
                RefreshSelectedComponentPreview();
                return;
            }

            InternetCafeGameContext context;
            if (!InternetCafeGameRoot.TryGetContext(out context))
            {
                Debug.LogWarning("PC Parts Buy and Install requires an initialized runtime context.", this);
                RefreshSelectedComponentPreview();
                return;
            }

            // The install goes through the context using the asset's runtime definition; this
            // method does not touch the wallet or the slot directly.
            PcComponentInstallResult result = context.TryInstallComponent(
                currentTargetSlotIndex,
                selectedComponent.ToRuntimeDefinition());

            if (result.Failed)
            {
                Debug.LogWarning($"PC Parts Buy and Install failed: {result.FailureReason} {result.Message}", this);
                RefreshSelectedComponentPreview();
                return;
            }

            // After a successful install, the preview, the target selection layer (if open) and
            // the wider UI are refreshed here. The card list is only re-rendered when one of the
            // subscribed events is raised.
            RefreshSelectedComponentPreview();
            if (targetController != null)
            {
                targetController.RefreshSelectionLayerIfOpen();
            }

            if (InternetCafeUiRoot.Instance != null)
            {
                InternetCafeUiRoot.Instance.RefreshAll();
            }
        }

        private IReadOnlyList<PcComponentDefinitionAsset> GetComponentsForSelectedCategory()
        {
            return GetComponentsForCategory(selectedCategory);
        }

        private IReadOnlyList<PcComponentDefinitionAsset> GetComponentsForCategory(PcComponentType category)
        {
            if (componentCatalog == null)
            {
                if (!warnedMissingCatalog)
                {
                    warnedMissingCatalog = true;
                    Debug.LogWarning("PCPartsPanelView requires a PcComponentCatalog reference.", this);
                }

                // A fresh empty list is returned, so callers can iterate without null checks.
                return new List<PcComponentDefinitionAsset>();
            }

            List<PcComponentDefinitionAsset> categoryComponents = componentCatalog.GetByCategory(category);
            ResearchService research = GetResearchService();
            // Without research there is no filtering, null removal or market sorting; the catalog
            // list is returned as is.
            if (research == null)
            {
                return categoryComponents;
            }

            // Example: with showLockedTeasers on and a highest unlocked tier of 0, locked
            // components are hidden; at tier 1 or above, they stay in the list as teaser cards.
            bool showTeasers = showLockedTeasers && research.GetHighestUnlockedHardwareTier() > 0;
            List<PcComponentDefinitionAsset> visibleComponents = new List<PcComponentDefinitionAsset>();
            for (int index = 0; index < categoryComponents.Count; index++)
            {
                PcComponentDefinitionAsset component = categoryComponents[index];
                if (component == null)
                {
                    continue;
                }

                if (!research.IsComponentUnlocked(component) && !showTeasers)
                {
                    continue;
                }

                visibleComponents.Add(component);
            }

            InternetCafeGameContext context;
            // The market sorts the filtered list in place, and this order defines which card
            // counts as the first upgrade candidate.
            if (InternetCafeGameRoot.TryGetContext(out context) && context.Market != null)
            {
                context.Market.SortComponentOffersForPresentation(visibleComponents);
            }

            return visibleComponents;
        }

        private void HandleMoneyChanged(MoneyChanged changed)
        {
            // The card list updates its own affordability directly; the two trackers invoke their
            // callbacks with an index and an affordable flag.
            BigDouble currentMoney = changed.CurrentMoney;
            componentListView?.UpdateAffordability(currentMoney);

            if (categoryAffordabilityChanged == null)
            {
                categoryAffordabilityChanged = HandleCategoryAffordabilityChanged;
            }

            categoryAffordability.UpdateMoney(currentMoney, categoryAffordabilityChanged);

            if (previewAffordabilityChanged == null)
            {
                previewAffordabilityChanged = HandlePreviewAffordabilityChanged;
            }

            previewAffordability.UpdateMoney(currentMoney, previewAffordabilityChanged);
        }

        private void HandleCategoryAffordabilityChanged(int categoryIndex, bool affordable)
        {
            // The tracker index is cast straight to the enum, so it must be the category's integer
            // value.
            categoriesView?.SetUpgradeAvailable((PcComponentType)categoryIndex, affordable);
        }

        private void HandlePreviewAffordabilityChanged(int itemIndex, bool affordable)
        {
            // The preview tracks one item, so any change simply re-renders the whole preview.
            RefreshSelectedComponentPreview();
        }

        private void RefreshComponentListAndPreview()
        {
            // Every event-driven refresh passes through here, so during the intro step all
            // refreshes turn into re-applying that step.
            if (TryApplyIntroProcessorStep())
            {
                return;
            }

            // Re-selecting the same category re-renders the cards and drops a selection no longer
            // visible; it does not trigger the category-change preview render.
            SelectCategory(selectedCategory);
            RefreshSelectedComponentPreview();
        }

        private bool TryApplyIntroProcessorStep()
        {
            // Returning true while already applying stops re-entry, for example from a
            // TargetChanged raised during SetTarget, and makes the caller skip its own work.
            if (applyingIntroProcessorStep)
            {
                return true;
            }

            InternetCafeGameContext context;
            int targetSlotIndex;
            string componentId;
            if (!TryGetIntroProcessorStep(out context, out targetSlotIndex, out componentId))
            {
                return false;
            }

            // The try/finally makes sure the flag is reset even if a view or the controller
            // throws, so the panel is not left locked in the intro state.
            applyingIntroProcessorStep = true;
            try
            {
                currentTargetSlotIndex = targetSlotIndex;
                // The controller is only told to switch when its slot differs. This avoids
                // redundant target changes on every refresh.
                if (targetController != null &&
                    (!targetController.CurrentTargetSlotIndex.HasValue ||
                     targetController.CurrentTargetSlotIndex.Value != targetSlotIndex))
                {
                    targetController.SetTarget(targetSlotIndex);
                }

                SelectCategory(PcComponentType.Processor);
                // The processor is only selected when it passes the catalog, type, research and
                // visibility checks; otherwise the panel stays on Processor with no selection.
                TrySelectIntroProcessorComponent(context, componentId);
                if (componentListView != null)
                {
                    componentListView.TryScrollComponentIntoView(componentId);
                }

                RefreshSelectedComponentPreview();
            }
            finally
            {
                applyingIntroProcessorStep = false;
            }

            return true;
        }

        private bool TryGetIntroProcessorStep(out InternetCafeGameContext context, out int targetSlotIndex, out string componentId)
        {
            // The out values are reset first, so callers see -1 and an empty id whenever no intro
            // step is reported.
            context = null;
            targetSlotIndex = -1;
            componentId = string.Empty;
            return InternetCafeGameRoot.TryGetContext(out context) &&
                context != null &&
                context.Intro != null &&
                context.Intro.TryGetFirstTutorialProcessorTarget(out targetSlotIndex, out componentId);
        }

        private void TrySelectIntroProcessorComponent(InternetCafeGameContext context, string componentId)
        {
            PcComponentDefinitionAsset component;
            // The intro id must name a Processor in this panel's catalog; any other component type
            // is ignored.
            if (componentCatalog == null ||
                string.IsNullOrWhiteSpace(componentId) ||
                !componentCatalog.TryGetById(componentId, out component) ||
                component == null ||
                component.ComponentType != PcComponentType.Processor)
            {
                return;
            }

            ResearchService research = context != null ? context.Research : GetResearchService();
            if (research != null && !research.IsComponentUnlocked(component))
            {
                return;
            }

            // The component must also be in the filtered list currently shown, so a hidden
            // processor is not selected without a card.
            if (!ContainsComponent(GetComponentsForSelectedCategory(), component))
            {
                return;
            }

            // Unlike OnComponentSelected, this skips the purchase-lock check, so the tutorial
            // processor can be selected even when it is locked for purchase.
            selectedComponent = component;
            if (componentListView != null)
            {
                componentListView.SetSelected(selectedComponent);
            }
        }

        private IReadOnlyDictionary<PcComponentDefinitionAsset, IReadOnlyList<PCStoreImpactTagModel>> BuildComponentTags(
            IReadOnlyList<PcComponentDefinitionAsset> components,
            ResearchService research)
        {
            // A missing context is passed on as null, and the analyzer receives the current slot,
            // which may be -1.
            InternetCafeGameContext context = null;
            InternetCafeGameContext resolvedContext;
            if (InternetCafeGameRoot.TryGetContext(out resolvedContext))
            {
                context = resolvedContext;
            }

            return PCStoreImpactAnalyzer.AnalyzeComponentOptions(
                context,
                currentTargetSlotIndex,
                components,
                research);
        }

        private IReadOnlyDictionary<PcComponentType, bool> BuildCategoryUpgradeAvailability()
        {
            InternetCafeGameContext context = null;
            InternetCafeGameContext resolvedContext;
            if (InternetCafeGameRoot.TryGetContext(out resolvedContext))
            {
                context = resolvedContext;
            }

            // The category affordability tracker is passed in so the analyzer can register prices
            // for later MoneyChanged updates.
            return PCStoreUpgradeAvailabilityAnalyzer.AnalyzeCategories(
                context,
                currentTargetSlotIndex,
                componentCatalog,
                GetResearchService(),
                categoryAffordability);
        }

        private IReadOnlyDictionary<PcComponentDefinitionAsset, bool> BuildComponentUpgradeAvailability(
            IReadOnlyList<PcComponentDefinitionAsset> components,
            ResearchService research)
        {
            InternetCafeGameContext context = null;
            InternetCafeGameContext resolvedContext;
            if (InternetCafeGameRoot.TryGetContext(out resolvedContext))
            {
                context = resolvedContext;
            }

            return PCStoreUpgradeAvailabilityAnalyzer.AnalyzeComponents(
                context,
                currentTargetSlotIndex,
                components,
                research);
        }

        private IReadOnlyDictionary<PcComponentDefinitionAsset, string> BuildComponentPurchaseLocks(
            IReadOnlyList<PcComponentDefinitionAsset> components)
        {
            // With no target, every non-null card gets the same localized reason. Each entry calls
            // Loc.Get again, and the lookup happens at render time so language changes are picked
            // up.
            if (currentTargetSlotIndex < 0)
            {
                Dictionary<PcComponentDefinitionAsset, string> noTargetLocks = new Dictionary<PcComponentDefinitionAsset, string>();
                for (int index = 0; components != null && index < components.Count; index++)
                {
                    if (components[index] != null)
                    {
                        noTargetLocks[components[index]] = Loc.Get(NoTargetTooltipReasonKey);
                    }
                }

                return noTargetLocks;
            }

            InternetCafeGameContext context = null;
            InternetCafeGameContext resolvedContext;
            if (InternetCafeGameRoot.TryGetContext(out resolvedContext))
            {
                context = resolvedContext;
            }

            return PCStorePurchaseLockAnalyzer.AnalyzeComponentLocks(
                context,
                currentTargetSlotIndex,
                components);
        }

        private IReadOnlyDictionary<PcComponentDefinitionAsset, BigDouble> BuildComponentDisplayPrices(
            IReadOnlyList<PcComponentDefinitionAsset> components)
        {
            Dictionary<PcComponentDefinitionAsset, BigDouble> prices = new Dictionary<PcComponentDefinitionAsset, BigDouble>();
            if (components == null)
            {
                return prices;
            }

            InternetCafeGameContext context;
            // The return value is ignored; context stays null when lookup fails, so prices fall
            // back to the asset's base Price.
            InternetCafeGameRoot.TryGetContext(out context);
            for (int index = 0; index < components.Count; index++)
            {
                PcComponentDefinitionAsset component = components[index];
                if (component == null)
                {
                    continue;
                }

                // With a context, the displayed price is the context's purchase price for the
                // runtime definition, which can differ from the asset's base Price.
                prices[component] = context != null
                    ? context.GetComponentPurchasePrice(component.ToRuntimeDefinition())
                    : component.Price;
            }

            return prices;
        }

        private bool TryGetComponentPurchaseLockReason(PcComponentDefinitionAsset component, out string reason)
        {
            // With no target, the reason is always the no-target text, but a null component still
            // returns false.
            if (currentTargetSlotIndex < 0)
            {
                reason = Loc.Get(NoTargetTooltipReasonKey);
                return component != null;
            }

            // The reason starts empty, so it stays empty whenever no context exists or the
            // analyzer reports no lock.
            reason = string.Empty;
            InternetCafeGameContext context;
            return InternetCafeGameRoot.TryGetContext(out context) &&
                PCStorePurchaseLockAnalyzer.TryGetComponentLockReason(context, currentTargetSlotIndex, component, out reason);
        }

        private bool TryFindFirstUpgradeCandidate(
            InternetCafeGameContext context,
            IReadOnlyList<PcComponentDefinitionAsset> components,
            ResearchService research,
            out PcComponentDefinitionAsset candidate)
        {
            candidate = null;
            // Components missing from the availability map, and nulls, are treated as not
            // upgradable. The first true entry in list order wins.
            IReadOnlyDictionary<PcComponentDefinitionAsset, bool> availability =
                PCStoreUpgradeAvailabilityAnalyzer.AnalyzeComponents(context, currentTargetSlotIndex, components, research);

            for (int index = 0; components != null && index < components.Count; index++)
            {
                PcComponentDefinitionAsset component = components[index];
                bool canUpgrade;
                if (component != null && availability.TryGetValue(component, out canUpgrade) && canUpgrade)
                {
                    candidate = component;
                    return true;
                }
            }

            return false;
        }

        private void ClearSelectedComponent()
        {
            // The selection is cleared before re-rendering, so both the cards and the preview show
            // the no-selection state.
            selectedComponent = null;
            SelectCategory(selectedCategory);
            RefreshSelectedComponentPreview();
        }

        private static ResearchService GetResearchService()
        {
            InternetCafeGameContext context;
            // Returns null when there is no context; callers then skip research-lock checks.
            return InternetCafeGameRoot.TryGetContext(out context) && context != null
                ? context.Research
                : null;
        }

        private static bool ContainsComponent(IReadOnlyList<PcComponentDefinitionAsset> components, PcComponentDefinitionAsset component)
        {
            // Matching uses the == operator on the asset references, so only the same asset
            // instance counts, not another asset with an equal id.
            if (components == null || component == null)
            {
                return false;
            }

            for (int index = 0; index < components.Count; index++)
            {
                if (components[index] == component)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
