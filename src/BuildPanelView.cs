/*
 * Runs the Build tab of the PC store. The player picks a category, adds components to a
 * BuildDraft, previews that draft against a target slot, and buys it through the game context.
 * OnEnable sets up the child views, the target controller, the keep-selected toggle and the
 * runtime event subscriptions, then selects the default category and redraws; OnDisable undoes
 * those bindings. Every analyzer and view call reads the same shared state: the draft,
 * selectedCategory and currentTargetSlotIndex. While the keep-selected toggle is on, choices are
 * mirrored into the context's BuildTemplate and merged back when a context is bound.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
        public sealed class BuildPanelView : MonoBehaviour
        {
                /// <summary>
                /// With no catalog, the component list is empty (warned once), template merging is
                /// skipped, and selected-asset lookups return null.
                /// </summary>
                [SerializeField]
                [Tooltip("Catalog of PC components shown by the Build panel.")]
                private PcComponentCatalog componentCatalog;

                /// <summary>
                /// Also needed by TrySelectAdjacentCategory, which returns false without it.
                /// </summary>
                [SerializeField]
                [Tooltip("Build category selector. Can wrap the existing PC Parts categories view.")]
                private BuildCategoriesView categoriesView;

                [SerializeField]
                [Tooltip("Build component list. Can wrap the existing PC Parts component list view.")]
                private BuildComponentListView componentListView;

                /// <summary>
                /// Without a preview view, no preview requests are bound and previewAffordability
                /// stays empty, so money changes never redraw a preview.
                /// </summary>
                [SerializeField]
                [Tooltip("Optional Build draft preview view.")]
                private BuildPreviewView previewView;

                /// <summary>
                /// IsKeepSelectedPartsEnabled reads only this toggle's isOn. The settings value is
                /// pushed into it without notification, so syncing from settings does not write
                /// back to settings.
                /// </summary>
                [SerializeField]
                [Tooltip("Optional toggle that keeps selected Build parts after purchase. Missing or off preserves normal behavior.")]
                private Toggle keepSelectedPartsToggle;

                [SerializeField]
                [Tooltip("Optional TextMeshPro label for the keep-selected-parts toggle.")]
                private TMP_Text keepSelectedPartsLabel;

                /// <summary>
                /// SelectCategory replaces a non-gameplay value with Processor, so any value here
                /// still yields a usable category.
                /// </summary>
                [SerializeField]
                [Tooltip("Category selected when Build is opened.")]
                private PcComponentType defaultCategory;

                /// <summary>
                /// One draft per panel. It is cleared whenever the bound context goes away or
                /// changes, so parts chosen under one context do not carry into another.
                /// </summary>
                private readonly BuildDraft draft = new BuildDraft();
                /// <summary>
                /// Either assigned through SetTargetController or taken from the parent
                /// PCStorePanelView on enable.
                /// </summary>
                private PCStoreTargetController targetController;
                private PcComponentType selectedCategory;
                /// <summary>
                /// -1 means no target slot. It mirrors the controller's nullable slot and is reset
                /// to -1 when the preview reports no target or no context exists.
                /// </summary>
                private int currentTargetSlotIndex = -1;
                /// <summary>
                /// Each missing-reference warning flag makes its warning log at most once per
                /// instance.
                /// </summary>
                private bool warnedMissingCatalog;
                private bool warnedMissingCategoriesView;
                private bool warnedMissingComponentListView;
                private bool warnedMissingTargetController;
                /// <summary>
                /// These bound flags prevent double subscription. Bind and unbind calls run on
                /// every enable and disable, and Initialize also runs twice on first activation.
                /// </summary>
                private bool previewListenerBound;
                private bool targetControllerListenerBound;
                private bool keepSelectedPartsToggleListenerBound;
                /// <summary>
                /// The context whose events are held in runtimeSubscriptions, compared by reference
                /// to skip resubscribing.
                /// </summary>
                private InternetCafeGameContext subscribedContext;
                /// <summary>
                /// Kept separate from subscribedContext because ClearRuntimeEvents nulls that field
                /// on every disable. On re-enable under the same context, the events are
                /// resubscribed but the draft is kept.
                /// </summary>
                private InternetCafeGameContext draftContext;
                private GameSettingsService subscribedSettingsService;
                /// <summary>
                /// Each entry is disposed and the list emptied in ClearRuntimeEvents.
                /// </summary>
                private readonly List<IDisposable> runtimeSubscriptions = new List<IDisposable>();
                /// <summary>
                /// Passed to the category analyzer. Money changes then reach the category
                /// indicators through UpdateMoney and HandleCategoryAffordabilityChanged, without a
                /// full Refresh.
                /// </summary>
                private readonly PriceAffordabilityTracker categoryAffordability = new PriceAffordabilityTracker();
                /// <summary>
                /// Holds at most one entry, index 0, for the preview's final cost. RefreshPreview
                /// clears it every time.
                /// </summary>
                private readonly PriceAffordabilityTracker previewAffordability = new PriceAffordabilityTracker();
                /// <summary>
                /// Created once in HandleMoneyChanged and reused, so no new delegate is made from
                /// the method group on every money event.
                /// </summary>
                private Action<int, bool> categoryAffordabilityChanged;
                private Action<int, bool> previewAffordabilityChanged;

                /// <summary>
                /// Unity calls Awake and then OnEnable on first activation, so Initialize runs
                /// twice. Only BindPreviewRequests is guarded by a flag; the child Initialize calls
                /// receive their callbacks again.
                /// </summary>
                private void Awake()
                {
                        Initialize();
                }

                /// <summary>
                /// Order matters here. The target controller is bound first so the analyzers in
                /// SelectCategory and Refresh see the current slot. Runtime events are bound next,
                /// because that step may restore template parts into the draft before the first
                /// render.
                /// </summary>
                private void OnEnable()
                {
                        Initialize();
                        // Turned back off in OnDisable, so suppression lasts only while the panel
                        // is enabled.
                        componentListView?.SetMouseWheelScrollingSuppressed(true);
                        ResolveTargetControllerFromParent();
                        BindTargetController();
                        BindKeepSelectedPartsToggle();
                        BindRuntimeEvents();
                        // SelectCategory draws the categories and the list; Refresh then draws
                        // them again along with the localized label and the preview.
                        SelectCategory(defaultCategory);
                        Refresh();
                }

                /// <summary>
                /// The targetController reference is kept, so the next OnEnable rebinds the same
                /// controller. Preview requests are rebound there through Initialize.
                /// </summary>
                private void OnDisable()
                {
                        componentListView?.SetMouseWheelScrollingSuppressed(false);
                        ClearRuntimeEvents();
                        UnbindTargetController();
                        UnbindKeepSelectedPartsToggle();
                        UnbindPreviewRequests();
                }

                /// <summary>
                /// Public and callable more than once. It hands the category and component
                /// callbacks to the child views, logs each missing required view once, and binds
                /// preview requests.
                /// </summary>
                public void Initialize()
                {
                        if (categoriesView != null)
                        {
                                categoriesView.Initialize(OnCategorySelected);
                        }
                        else if (!warnedMissingCategoriesView)
                        {
                                warnedMissingCategoriesView = true;
                                Debug.LogWarning("BuildPanelView requires a BuildCategoriesView reference.", this);
                        }

                        if (componentListView != null)
                        {
                                componentListView.Initialize(OnComponentSelected);
                        }
                        else if (!warnedMissingComponentListView)
                        {
                                warnedMissingComponentListView = true;
                                Debug.LogWarning("BuildPanelView requires a BuildComponentListView reference.", this);
                        }

                        if (previewView != null)
                        {
                                previewView.Initialize();
                        }

                        BindPreviewRequests();
                }

                /// <summary>
                /// Passing the controller already held does nothing. Otherwise the old controller
                /// is unbound and the new one is bound, reading its current slot, then the panel
                /// redraws. When null is passed, BindTargetController returns early and
                /// currentTargetSlotIndex keeps its previous value.
                /// </summary>
                public void SetTargetController(PCStoreTargetController controller)
                {
                        if (targetController == controller)
                        {
                                return;
                        }

                        UnbindTargetController();
                        targetController = controller;
                        BindTargetController();
                        Refresh();
                }

                /// <summary>
                /// Fills the controller only when none is assigned, so a controller set through
                /// SetTargetController takes priority. With no PCStorePanelView ancestor it stays
                /// null, and target selection then logs a warning.
                /// </summary>
                private void ResolveTargetControllerFromParent()
                {
                        if (targetController != null)
                        {
                                return;
                        }

                        var host = GetComponentInParent<PCStorePanelView>();
                        if (host != null)
                        {
                                targetController = host.TargetController;
                        }
                }

                /// <summary>
                /// Full redraw path, used by most event handlers.
                /// </summary>
                public void Refresh()
                {
                        RefreshLocalizedText();

                        if (categoriesView != null)
                        {
                                categoriesView.SetSelected(selectedCategory, BuildCategoryUpgradeAvailability());
                        }

                        // With a context, the list receives the build-part cost map for both price
                        // arguments. Without one, BuildComponentBuildCosts returns null, so prices
                        // fall back to each asset's Price and the build-cost argument is null.
                        if (componentListView != null)
                        {
                                IReadOnlyList<PcComponentDefinitionAsset> components = GetComponentsForSelectedCategory();
                                IReadOnlyDictionary<PcComponentDefinitionAsset, InternetCafeIdle.Numbers.BigDouble> buildCosts =
                                        BuildComponentBuildCosts(components);
                                componentListView.Render(
                                        selectedCategory,
                                        components,
                                        GetSelectedAssetForCategory(selectedCategory),
                                        BuildComponentUpgradeAvailability(components),
                                        BuildComponentPurchaseLocks(components),
                                        buildCosts ?? BuildComponentDisplayPrices(components),
                                        buildCosts
                                );
                        }

                        RefreshPreview();
                }

                private void OnCategorySelected(PcComponentType category)
                {
                        SelectCategory(category);
                }

                /// <summary>
                /// The categories view interprets direction. Returns false when there is no view or
                /// no neighbour. The change goes through SelectCategory, so the preview is not
                /// redrawn.
                /// </summary>
                public bool TrySelectAdjacentCategory(int direction)
                {
                        if (
                                categoriesView == null
                                || !categoriesView.TryGetAdjacentCategory(selectedCategory, direction, out PcComponentType category)
                        )
                        {
                                return false;
                        }

                        OnCategorySelected(category);
                        return true;
                }

                /// <summary>
                /// Null and research-locked components are ignored without any redraw. A
                /// purchase-locked component is not added; the panel redraws with the current lock
                /// data instead.
                /// </summary>
                private void OnComponentSelected(PcComponentDefinitionAsset component)
                {
                        if (component == null)
                        {
                                return;
                        }

                        if (
                                GetResearchService() is ResearchService research
                                && !research.IsComponentUnlocked(component)
                        )
                        {
                                return;
                        }

                        // The lock reason is discarded here; the list shows locks through
                        // BuildComponentPurchaseLocks during Refresh.
                        if (TryGetComponentPurchaseLockReason(component, out _))
                        {
                                Refresh();
                                return;
                        }

                        // Switches the category to the component's own type, which can differ from
                        // the shown category. The draft then replaces whatever part it held for
                        // that type.
                        selectedCategory = component.ComponentType;
                        draft.SetPart(component.ToRuntimeDefinition());
                        PersistDraftPartIfEnabled(component.ComponentType, component.Id);
                        Refresh();
                }

                /// <summary>
                /// Draws only the categories and the component list. It does not redraw the preview
                /// or the localized label, so callers that need those call Refresh.
                /// </summary>
                private void SelectCategory(PcComponentType category)
                {
                        if (!PcComponentRules.IsGameplayComponentType(category))
                        {
                                category = PcComponentType.Processor;
                        }

                        selectedCategory = category;

                        if (categoriesView != null)
                        {
                                categoriesView.SetSelected(selectedCategory, BuildCategoryUpgradeAvailability());
                        }

                        if (componentListView != null)
                        {
                                IReadOnlyList<PcComponentDefinitionAsset> components = GetComponentsForSelectedCategory();
                                IReadOnlyDictionary<PcComponentDefinitionAsset, InternetCafeIdle.Numbers.BigDouble> buildCosts =
                                        BuildComponentBuildCosts(components);
                                componentListView.Render(
                                        selectedCategory,
                                        components,
                                        GetSelectedAssetForCategory(selectedCategory),
                                        BuildComponentUpgradeAvailability(components),
                                        BuildComponentPurchaseLocks(components),
                                        buildCosts ?? BuildComponentDisplayPrices(components),
                                        buildCosts
                                );
                        }
                }

                /// <summary>
                /// The tracker is cleared first so an old cost cannot raise a callback. A new cost
                /// is registered only when the preview shows a cost and a wallet exists; Settle
                /// receives the current money right after the cost is added.
                /// </summary>
                private void RefreshPreview()
                {
                        previewAffordability.Clear();

                        if (previewView != null)
                        {
                                BuildPreviewModel previewModel = BuildPreviewModel();
                                previewView.Render(previewModel, true);
                                if (previewModel.ShouldShowCost && InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context) && context.Wallet != null)
                                {
                                        previewAffordability.Add(0, previewModel.FinalCost);
                                        previewAffordability.Settle(context.Wallet.CurrentMoney);
                                }
                        }
                }

                /// <summary>
                /// Three paths. With no target, the preview is built with whatever context
                /// TryGetContext gives and a null slot. With a target and a context, the slot index
                /// is reset to -1 if the model reports no target. With no context, the index is
                /// reset and a context-free preview is built. Refresh draws the category and
                /// component views before this runs, so a reset here affects them only from the
                /// next refresh.
                /// </summary>
                private BuildPreviewModel BuildPreviewModel()
                {
                        if (currentTargetSlotIndex < 0)
                        {
                                InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext noTargetContext);
                                return BuildPreviewBuilder.Build(noTargetContext, draft, null);
                        }

                        if (InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context))
                        {
                                BuildPreviewModel model = BuildPreviewBuilder.Build(context, draft, currentTargetSlotIndex);
                                if (!model.HasTarget)
                                {
                                        currentTargetSlotIndex = -1;
                                }

                                return model;
                        }

                        currentTargetSlotIndex = -1;
                        return BuildPreviewBuilder.Build(null, draft, null);
                }

                /// <summary>
                /// Runs only when the preview view exists and is not yet bound, so repeated
                /// Initialize calls add each handler once.
                /// </summary>
                private void BindPreviewRequests()
                {
                        if (previewView == null || previewListenerBound)
                        {
                                return;
                        }

                        previewView.TargetSelectionRequested += HandleTargetSelectionRequested;
                        previewView.BuyBuildRequested += HandleBuyBuild;
                        previewView.IncludedPartRemovalRequested += HandleIncludedPartRemovalRequested;
                        previewListenerBound = true;
                }

                /// <summary>
                /// Resets the flag even when previewView is null, so a later bind starts clean.
                /// </summary>
                private void UnbindPreviewRequests()
                {
                        if (previewView != null && previewListenerBound)
                        {
                                previewView.TargetSelectionRequested -= HandleTargetSelectionRequested;
                                previewView.BuyBuildRequested -= HandleBuyBuild;
                                previewView.IncludedPartRemovalRequested -= HandleIncludedPartRemovalRequested;
                        }

                        previewListenerBound = false;
                }

                /// <summary>
                /// Subscribes only once, but always re-reads the slot on bind; a null slot becomes
                /// -1.
                /// </summary>
                private void BindTargetController()
                {
                        if (targetController == null)
                        {
                                return;
                        }

                        if (!targetControllerListenerBound)
                        {
                                targetController.TargetChanged += HandleTargetChanged;
                                targetControllerListenerBound = true;
                        }

                        currentTargetSlotIndex = targetController.CurrentTargetSlotIndex ?? -1;
                }

                private void UnbindTargetController()
                {
                        if (targetController != null && targetControllerListenerBound)
                        {
                                targetController.TargetChanged -= HandleTargetChanged;
                        }

                        targetControllerListenerBound = false;
                }

                /// <summary>
                /// Opens the controller's selection with a null argument. Without a controller it
                /// only warns, once.
                /// </summary>
                private void HandleTargetSelectionRequested()
                {
                        if (targetController == null)
                        {
                                if (!warnedMissingTargetController)
                                {
                                        warnedMissingTargetController = true;
                                        Debug.LogWarning("BuildPanelView requires a PCStoreTargetController reference for target selection.", this);
                                }

                                return;
                        }

                        targetController.OpenSelection(null);
                }

                /// <summary>
                /// A null slot clears the target to -1; any change triggers a full Refresh.
                /// </summary>
                private void HandleTargetChanged(int? slotIndex)
                {
                        currentTargetSlotIndex = slotIndex ?? -1;
                        Refresh();
                }

                /// <summary>
                /// Removes the part from both the draft and the context's BuildTemplate, whatever
                /// the keep-selected setting. A later template merge therefore cannot bring the
                /// removed part back.
                /// </summary>
                private void HandleIncludedPartRemovalRequested(PcComponentType componentType)
                {
                        draft.ClearPart(componentType);

                        if (InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context))
                        {
                                context.BuildTemplate.ClearPart(componentType);
                        }

                        Refresh();
                }

                /// <summary>
                /// Public. Checks run in order: at least one part, a target slot, then a context.
                /// Each failure logs a warning and redraws only the preview. After a successful
                /// install, the whole panel, the store's selection layer and the whole UI are
                /// refreshed.
                /// </summary>
                public void HandleBuyBuild()
                {
                        if (draft.SelectedCount == 0)
                        {
                                Debug.LogWarning("Build purchase requires at least one selected part.", this);
                                RefreshPreview();
                                return;
                        }

                        if (currentTargetSlotIndex < 0)
                        {
                                Debug.LogWarning("Build purchase requires a selected target slot.", this);
                                RefreshPreview();
                                return;
                        }

                        if (!InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context))
                        {
                                Debug.LogWarning("Build purchase requires an initialized runtime context.", this);
                                RefreshPreview();
                                return;
                        }

                        // The install receives every part in the draft along with the target slot.
                        // The result reports Failed, FailureReason, Message and the Quote used
                        // below.
                        InternetCafeIdle.BuildPcResult result = context.TryInstallBuildPc(
                                currentTargetSlotIndex,
                                draft.GetAllSelectedParts()
                        );

                        if (result.Failed)
                        {
                                Debug.LogWarning($"Build purchase failed: {result.FailureReason} {result.Message}", this);
                                RefreshPreview();
                                return;
                        }

                        // With keep-selected on, the draft stays as is after purchase. Otherwise
                        // the quote is passed to the draft's ClearAppliedParts.
                        if (!IsKeepSelectedPartsEnabled())
                        {
                                draft.ClearAppliedParts(result.Quote);
                        }

                        Refresh();
                        if (targetController != null)
                        {
                                targetController.RefreshSelectionLayerIfOpen();
                        }

                        if (InternetCafeUiRoot.Instance != null)
                        {
                                InternetCafeUiRoot.Instance.RefreshAll();
                        }
                }

                /// <summary>
                /// Drops subscriptions, and a draft tied to a context, when no context is
                /// available. Does nothing when already subscribed to the same context. For a new
                /// context it resubscribes, clears the draft only if it belonged to a different
                /// context, and restores template parts before subscribing.
                /// </summary>
                private void BindRuntimeEvents()
                {
                        if (!InternetCafeGameRoot.HasInstance || !InternetCafeGameRoot.Instance.HasContext || !InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context))
                        {
                                ClearRuntimeEvents();
                                if (draftContext != null)
                                {
                                        draft.ClearAll();
                                        draftContext = null;
                                }

                                return;
                        }

                        if (ReferenceEquals(subscribedContext, context))
                        {
                                return;
                        }

                        ClearRuntimeEvents();
                        subscribedContext = context;

                        if (!ReferenceEquals(draftContext, context))
                        {
                                draft.ClearAll();
                                draftContext = context;
                        }

                        RestoreBuildTemplateIfEnabled(context);
                        // Every listed event triggers a full Refresh except MoneyChanged, which
                        // uses the lighter affordability path.
                        runtimeSubscriptions.Add(context.Events.Subscribe<PcComponentInstalled>(_ => Refresh()));
                        runtimeSubscriptions.Add(context.Events.Subscribe<PcComponentReplaced>(_ => Refresh()));
                        runtimeSubscriptions.Add(context.Events.Subscribe<BuildPcInstalled>(_ => Refresh()));
                        runtimeSubscriptions.Add(context.Events.Subscribe<BuildPcReplaced>(_ => Refresh()));
                        runtimeSubscriptions.Add(context.Events.Subscribe<PcPurchased>(_ => Refresh()));
                        runtimeSubscriptions.Add(context.Events.Subscribe<PcBecameComplete>(_ => Refresh()));
                        runtimeSubscriptions.Add(context.Events.Subscribe<PcRevenueChanged>(_ => Refresh()));
                        runtimeSubscriptions.Add(context.Events.Subscribe<MoneyChanged>(HandleMoneyChanged));
                        runtimeSubscriptions.Add(context.Events.Subscribe<HardwareUnlockChanged>(_ => Refresh()));
                        runtimeSubscriptions.Add(context.Events.Subscribe<PcStoreTagsChanged>(_ => Refresh()));
                        runtimeSubscriptions.Add(context.Events.Subscribe<ResearchEffectsChanged>(_ => Refresh()));
                        runtimeSubscriptions.Add(context.Events.Subscribe<MarketOffersRefreshed>(_ => Refresh()));
                }

                /// <summary>
                /// Money updates skip the full Refresh. The component list updates its own
                /// affordability, and both trackers receive the new amount with cached callbacks
                /// that update the category indicators or redraw the preview.
                /// </summary>
                private void HandleMoneyChanged(MoneyChanged changed)
                {
                        InternetCafeIdle.Numbers.BigDouble currentMoney = changed.CurrentMoney;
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

                /// <summary>
                /// Treats the tracker's integer index as a PcComponentType value when updating the
                /// category view.
                /// </summary>
                private void HandleCategoryAffordabilityChanged(int categoryIndex, bool affordable)
                {
                        categoriesView?.SetUpgradeAvailable((PcComponentType)categoryIndex, affordable);
                }

                /// <summary>
                /// Both arguments are ignored, since the preview tracker only ever holds index 0;
                /// the preview is rebuilt from scratch.
                /// </summary>
                private void HandlePreviewAffordabilityChanged(int itemIndex, bool affordable)
                {
                        RefreshPreview();
                }

                /// <summary>
                /// Disposes each subscription, skipping null entries, and nulls subscribedContext
                /// so the next BindRuntimeEvents resubscribes even to the same context.
                /// </summary>
                private void ClearRuntimeEvents()
                {
                        for (int i = 0; i < runtimeSubscriptions.Count; i++)
                        {
                                runtimeSubscriptions[i]?.Dispose();
                        }

                        runtimeSubscriptions.Clear();
                        subscribedContext = null;
                }

                /// <summary>
                /// Does nothing without a toggle. When a settings service exists, the toggle takes
                /// the stored value without notification, and SettingsChanged is moved to that
                /// service if the instance changed. Without a service, the toggle keeps its
                /// serialized state. The value-changed listener is added once.
                /// </summary>
                private void BindKeepSelectedPartsToggle()
                {
                        if (keepSelectedPartsToggle == null)
                        {
                                return;
                        }

                        GameSettingsService settingsService = GameSettingsService.HasInstance ? GameSettingsService.Instance : null;
                        if (settingsService != null)
                        {
                                keepSelectedPartsToggle.SetIsOnWithoutNotify(settingsService.Current.game.keepBuildPartsSelected);

                                if (subscribedSettingsService != settingsService)
                                {
                                        if (subscribedSettingsService != null)
                                        {
                                                subscribedSettingsService.SettingsChanged -= HandleSettingsChanged;
                                        }

                                        subscribedSettingsService = settingsService;
                                        subscribedSettingsService.SettingsChanged += HandleSettingsChanged;
                                }
                        }

                        if (!keepSelectedPartsToggleListenerBound)
                        {
                                keepSelectedPartsToggle.onValueChanged.AddListener(HandleKeepSelectedPartsChanged);
                                keepSelectedPartsToggleListenerBound = true;
                        }
                }

                /// <summary>
                /// Removes both the toggle listener and the settings subscription, so settings
                /// changes while disabled do not reach the panel.
                /// </summary>
                private void UnbindKeepSelectedPartsToggle()
                {
                        if (keepSelectedPartsToggle != null && keepSelectedPartsToggleListenerBound)
                        {
                                keepSelectedPartsToggle.onValueChanged.RemoveListener(HandleKeepSelectedPartsChanged);
                        }

                        keepSelectedPartsToggleListenerBound = false;

                        if (subscribedSettingsService != null)
                        {
                                subscribedSettingsService.SettingsChanged -= HandleSettingsChanged;
                                subscribedSettingsService = null;
                        }
                }

                /// <summary>
                /// Runs on a user toggle. The new value is saved to settings. When turned on,
                /// template parts are merged into empty draft slots and the whole draft is then
                /// written back, so the template matches the draft. Turning it off clears nothing.
                /// </summary>
                private void HandleKeepSelectedPartsChanged(bool keepSelected)
                {
                        if (GameSettingsService.HasInstance)
                        {
                                GameSettingsService.Instance.SetKeepBuildPartsSelected(keepSelected);
                        }

                        if (keepSelected && InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context))
                        {
                                MergeBuildTemplateIntoDraft(context);
                                PersistCurrentDraft(context);
                        }

                        Refresh();
                }

                /// <summary>
                /// Runs on a settings change from elsewhere. It mirrors the value without
                /// notification and merges the template when on, but does not write the draft back
                /// as the user-toggle path does.
                /// </summary>
                private void HandleSettingsChanged()
                {
                        if (keepSelectedPartsToggle == null || subscribedSettingsService == null)
                        {
                                return;
                        }

                        bool keepSelected = subscribedSettingsService.Current.game.keepBuildPartsSelected;
                        keepSelectedPartsToggle.SetIsOnWithoutNotify(keepSelected);
                        if (keepSelected && InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context))
                        {
                                MergeBuildTemplateIntoDraft(context);
                        }

                        Refresh();
                }

                private void RestoreBuildTemplateIfEnabled(InternetCafeGameContext context)
                {
                        if (IsKeepSelectedPartsEnabled())
                        {
                                MergeBuildTemplateIntoDraft(context);
                        }
                }

                /// <summary>
                /// Fills only required component types the draft leaves empty, so parts already in
                /// the draft take priority. A template entry is skipped when its id is missing, not
                /// in the catalog, of a different component type, or locked by research. For
                /// example, if the draft has a processor and the template has a different processor
                /// plus a part for an empty type, only the empty type is filled.
                /// </summary>
                private void MergeBuildTemplateIntoDraft(InternetCafeGameContext context)
                {
                        if (context?.BuildTemplate == null || componentCatalog == null)
                        {
                                return;
                        }

                        ResearchService research = context.Research;
                        IReadOnlyList<PcComponentType> requiredTypes = PcComponentRules.RequiredComponentTypes;
                        for (int i = 0; i < requiredTypes.Count; i++)
                        {
                                PcComponentType componentType = requiredTypes[i];
                                if (draft.GetPart(componentType) != null)
                                {
                                        continue;
                                }

                                if (
                                        !context.BuildTemplate.TryGetComponentId(componentType, out string componentId)
                                        || !componentCatalog.TryGetById(componentId, out PcComponentDefinitionAsset asset)
                                        || asset == null
                                        || asset.ComponentType != componentType
                                        || research != null && !research.IsComponentUnlocked(asset)
                                )
                                {
                                        continue;
                                }

                                draft.SetPart(asset.ToRuntimeDefinition());
                        }
                }

                /// <summary>
                /// Writes each selected part into the template. Template entries for types absent
                /// from the draft are left as they are.
                /// </summary>
                private void PersistCurrentDraft(InternetCafeGameContext context)
                {
                        if (context?.BuildTemplate == null)
                        {
                                return;
                        }

                        IReadOnlyList<PcComponentDefinition> parts = draft.GetAllSelectedParts();
                        for (int i = 0; i < parts.Count; i++)
                        {
                                PcComponentDefinition part = parts[i];
                                if (part != null)
                                {
                                        context.BuildTemplate.SetPart(part.ComponentType, part.Id);
                                }
                        }
                }

                /// <summary>
                /// Records a single picked part in the template, only while keep-selected is on.
                /// </summary>
                private void PersistDraftPartIfEnabled(PcComponentType componentType, string componentId)
                {
                        if (IsKeepSelectedPartsEnabled() && InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context))
                        {
                                context.BuildTemplate.SetPart(componentType, componentId);
                        }
                }

                /// <summary>
                /// A missing toggle counts as off.
                /// </summary>
                private bool IsKeepSelectedPartsEnabled()
                {
                        return keepSelectedPartsToggle != null && keepSelectedPartsToggle.isOn;
                }

                private void RefreshLocalizedText()
                {
                        if (keepSelectedPartsLabel != null)
                        {
                                keepSelectedPartsLabel.text = Loc.Get("pcstore.build.keep_selected_parts");
                        }
                }

                /// <summary>
                /// Maps the draft's runtime part back to its catalog asset by id. Returns null when
                /// the type has no part, there is no catalog, or the id is unknown.
                /// </summary>
                private PcComponentDefinitionAsset GetSelectedAssetForCategory(PcComponentType category)
                {
                        PcComponentDefinition part = draft.GetPart(category);
                        if (part == null)
                        {
                                return null;
                        }

                        return componentCatalog != null && componentCatalog.TryGetById(part.Id, out PcComponentDefinitionAsset asset)
                                ? asset
                                : null;
                }

                /// <summary>
                /// Without a research service, the catalog's category list is returned unfiltered.
                /// With one, a new list is built holding only non-null, unlocked assets.
                /// </summary>
                private IReadOnlyList<PcComponentDefinitionAsset> GetComponentsForSelectedCategory()
                {
                        if (componentCatalog == null)
                        {
                                if (!warnedMissingCatalog)
                                {
                                        warnedMissingCatalog = true;
                                        Debug.LogWarning("BuildPanelView requires a PcComponentCatalog reference.", this);
                                }

                                return new List<PcComponentDefinitionAsset>();
                        }

                        IReadOnlyList<PcComponentDefinitionAsset> components = componentCatalog.GetByCategory(selectedCategory);
                        if (!(GetResearchService() is ResearchService research))
                        {
                                return components;
                        }

                        var unlocked = new List<PcComponentDefinitionAsset>();
                        for (int i = 0; i < components.Count; i++)
                        {
                                PcComponentDefinitionAsset asset = components[i];
                                if (asset != null && research.IsComponentUnlocked(asset))
                                {
                                        unlocked.Add(asset);
                                }
                        }

                        return unlocked;
                }

                /// <summary>
                /// Passes a null context when none exists, together with the current target slot
                /// and the category affordability tracker.
                /// </summary>
                private IReadOnlyDictionary<PcComponentType, bool> BuildCategoryUpgradeAvailability()
                {
                        InternetCafeGameContext context = null;
                        if (InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext runtimeContext))
                        {
                                context = runtimeContext;
                        }

                        return PCStoreUpgradeAvailabilityAnalyzer.AnalyzeBuildCategories(
                                context,
                                currentTargetSlotIndex,
                                componentCatalog,
                                GetResearchService(),
                                categoryAffordability
                        );
                }

                private IReadOnlyDictionary<PcComponentDefinitionAsset, bool> BuildComponentUpgradeAvailability(IReadOnlyList<PcComponentDefinitionAsset> components)
                {
                        InternetCafeGameContext context = null;
                        if (InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext runtimeContext))
                        {
                                context = runtimeContext;
                        }

                        return PCStoreUpgradeAvailabilityAnalyzer.AnalyzeBuildComponents(
                                context,
                                currentTargetSlotIndex,
                                components,
                                GetResearchService()
                        );
                }

                /// <summary>
                /// Returns a map from asset to lock reason for the current target slot; a null
                /// context is passed when none exists.
                /// </summary>
                private IReadOnlyDictionary<PcComponentDefinitionAsset, string> BuildComponentPurchaseLocks(IReadOnlyList<PcComponentDefinitionAsset> components)
                {
                        InternetCafeGameContext context = null;
                        if (InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext runtimeContext))
                        {
                                context = runtimeContext;
                        }

                        return PCStorePurchaseLockAnalyzer.AnalyzeComponentLocks(context, currentTargetSlotIndex, components);
                }

                /// <summary>
                /// Uses the context's purchase price for each asset when a context exists, and the
                /// asset's own Price otherwise. Null assets are skipped; a null list gives an empty
                /// map.
                /// </summary>
                private IReadOnlyDictionary<PcComponentDefinitionAsset, InternetCafeIdle.Numbers.BigDouble> BuildComponentDisplayPrices(
                        IReadOnlyList<PcComponentDefinitionAsset> components
                )
                {
                        var prices = new Dictionary<PcComponentDefinitionAsset, InternetCafeIdle.Numbers.BigDouble>();
                        if (components == null)
                        {
                                return prices;
                        }

                        InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context);
                        for (int i = 0; i < components.Count; i++)
                        {
                                PcComponentDefinitionAsset component = components[i];
                                if (component == null)
                                {
                                        continue;
                                }

                                prices[component] = context != null
                                        ? context.GetComponentPurchasePrice(component.ToRuntimeDefinition())
                                        : component.Price;
                        }

                        return prices;
                }

                /// <summary>
                /// A null return means no list or no context; Refresh uses it to fall back to
                /// display prices.
                /// </summary>
                private IReadOnlyDictionary<PcComponentDefinitionAsset, InternetCafeIdle.Numbers.BigDouble> BuildComponentBuildCosts(
                        IReadOnlyList<PcComponentDefinitionAsset> components
                )
                {
                        if (components == null || !InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context))
                        {
                                return null;
                        }

                        var costs = new Dictionary<PcComponentDefinitionAsset, InternetCafeIdle.Numbers.BigDouble>();
                        for (int i = 0; i < components.Count; i++)
                        {
                                PcComponentDefinitionAsset component = components[i];
                                if (component != null)
                                {
                                        costs[component] = context.GetBuildPartCost(component.ToRuntimeDefinition());
                                }
                        }

                        return costs;
                }

                /// <summary>
                /// reason is set before the call because when TryGetContext fails, the analyzer
                /// call is short-circuited and would not assign the out parameter.
                /// </summary>
                private bool TryGetComponentPurchaseLockReason(PcComponentDefinitionAsset component, out string reason)
                {
                        reason = string.Empty;
                        return InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context)
                               && PCStorePurchaseLockAnalyzer.TryGetComponentLockReason(context, currentTargetSlotIndex, component, out reason);
                }

                /// <summary>
                /// Returns null when no context is available; callers then skip research filtering.
                /// </summary>
                private static ResearchService GetResearchService()
                {
                        return InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context)
                               && context != null
                                ? context.Research
                                : null;
                }
        }
}
