/*
 * Coordinates a preview panel of child views for a chosen PC component and an optional target
 * slot, switching which groups are visible among three states: nothing selected, a component with
 * no target, and a component with a target. Callers pass a runtime definition, an asset, a target
 * snapshot or a PcPartsInstallPreviewModel, and the panel records what it shows in the
 * SelectedComponent and SelectedComponentAsset properties. Child views left unassigned are found
 * lazily by ResolveReferences, and their click events are re-raised as TargetSelectionRequested
 * and BuyAndInstallRequested. The TryGet methods expose RectTransforms for tutorial highlighting
 * only while this panel is active and enabled.
 */
using System;
using InternetCafeIdle.Numbers;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class PCPartsPreviewView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Selected component summary view.")]
        private PCPartsSelectedItemView selectedItemView;

        [SerializeField]
        [Tooltip("Select-target callout shown after selecting a component while no target PC exists.")]
        private PCPartsSelectTargetView selectTargetView;

        [SerializeField]
        [Tooltip("Target summary shown after selecting a target slot.")]
        private ReadyPCInstallTargetView installTargetView;

        [SerializeField]
        [Tooltip("Included parts shown for the selected PC part.")]
        private ReadyPCIncludedPartsView includedPartsView;

        [SerializeField]
        [Tooltip("Upgrade impact shown after selecting a target slot.")]
        private ReadyPCIncomeImpactView upgradeImpactView;

        [SerializeField]
        [Tooltip("Target-aware cost view. Hidden until install/purchase is implemented.")]
        private PCPartsCostView costView;

        /// <summary>
        /// Runtime definition of the current selection, null when nothing is selected; when an
        /// asset is selected it holds that asset's ToRuntimeDefinition result.
        /// </summary>
        private PcComponentDefinition selectedComponent;
        /// <summary>
        /// Set only when the selection came from an asset or from a model carrying one; the
        /// runtime-definition overloads clear it so it never refers to an earlier selection.
        /// </summary>
        private PcComponentDefinitionAsset selectedComponentAsset;

        /// <summary>
        /// Raised when either the select-target callout or the install-target switch button is
        /// clicked; this panel only forwards the click.
        /// </summary>
        public event Action TargetSelectionRequested;
        /// <summary>
        /// Forwarded from the cost view's buy-and-install button.
        /// </summary>
        public event Action BuyAndInstallRequested;

        public PcComponentDefinition SelectedComponent
        {
            get { return selectedComponent; }
        }

        public PcComponentDefinitionAsset SelectedComponentAsset
        {
            get { return selectedComponentAsset; }
        }

        private void Awake()
        {
            ResolveReferences();
            BindTargetRequestListeners();
        }

        private void OnEnable()
        {
            ResolveReferences();
            // Binding again here is harmless because BindTargetRequestListeners removes each
            // handler before adding it, so repeated enables never stack subscriptions.
            BindTargetRequestListeners();
        }

        private void OnDestroy()
        {
            // Handlers stay bound across disable and enable cycles and are removed only here.
            UnbindTargetRequestListeners();
        }

        public void RenderNoSelection()
        {
            // Equivalent to a target-only render with no target: the select-target callout is
            // shown and every other group is hidden.
            RenderTargetOnly(null);
        }

        /// <summary>
        /// Clears the selection and hides the selected-item summary. A null snapshot shows the
        /// select-target callout; a non-null one shows and renders the install-target summary
        /// instead. Included parts, upgrade impact and cost are hidden in both cases.
        /// </summary>
        public void RenderTargetOnly(PCStoreTargetSlotSnapshot targetSnapshot)
        {
            ResolveReferences();
            selectedComponent = null;
            selectedComponentAsset = null;

            if (selectedItemView != null)
            {
                // Emptied before hiding so stale icon and text are not shown when the summary
                // becomes visible again.
                selectedItemView.RenderEmpty();
                selectedItemView.SetVisible(false);
            }

            SetTargetGroups(
                showSelectTarget: targetSnapshot == null,
                showInstallTarget: targetSnapshot != null,
                showIncludedParts: false,
                showUpgradeImpact: false,
                showCost: false);

            if (targetSnapshot != null && installTargetView != null)
            {
                installTargetView.Render(targetSnapshot);
            }
        }

        public void RenderSelectedComponent(PcComponentDefinition componentDefinition)
        {
            // The plain Render overloads always take the no-target path.
            RenderSelectedComponentWithNoTarget(componentDefinition);
        }

        public void RenderSelectedComponent(PcComponentDefinitionAsset componentDefinition)
        {
            RenderSelectedComponentWithNoTarget(componentDefinition);
        }

        public void RenderSelectedComponentWithNoTarget(PcComponentDefinition componentDefinition)
        {
            selectedComponent = componentDefinition;
            selectedComponentAsset = null;

            // A null definition falls back to the empty state, which also resets both selection
            // fields.
            if (componentDefinition == null)
            {
                RenderNoSelection();
                return;
            }

            if (selectedItemView != null)
            {
                selectedItemView.Render(componentDefinition);
            }

            ShowNoTargetState(PcPartsInstallPreviewModel.NoTarget(componentDefinition));
        }

        public void RenderSelectedComponentWithNoTarget(PcComponentDefinitionAsset componentDefinition)
        {
            selectedComponentAsset = componentDefinition;
            // The asset is converted once so both properties describe the same selection; the
            // no-target model is built from the runtime definition and then given the asset as
            // well.
            selectedComponent = componentDefinition != null
                ? componentDefinition.ToRuntimeDefinition()
                : null;

            if (componentDefinition == null)
            {
                RenderNoSelection();
                return;
            }

            if (selectedItemView != null)
            {
                selectedItemView.Render(componentDefinition);
            }

            var model = PcPartsInstallPreviewModel.NoTarget(selectedComponent);
            model.SelectedComponentAsset = componentDefinition;
            ShowNoTargetState(model);
        }

        /// <summary>
        /// A null model means nothing selected. A model without a target is routed to the no-target
        /// overloads; a model with a target shows the install target, included parts and cost, with
        /// upgrade impact only when a component is selected.
        /// </summary>
        public void RenderInstallPreview(PcPartsInstallPreviewModel model)
        {
            if (model == null)
            {
                RenderNoSelection();
                return;
            }

            if (!model.HasTarget)
            {
                var componentDefinition = model?.SelectedComponentAsset;
                // The asset takes priority because the summary's runtime-definition overload shows
                // no icon.
                if (componentDefinition != null)
                {
                    RenderSelectedComponentWithNoTarget(componentDefinition);
                    return;
                }

                var componentRuntimeDefinition = model != null ? model.SelectedComponent : null;
                RenderSelectedComponentWithNoTarget(componentRuntimeDefinition);
                return;
            }

            ResolveReferences();
            selectedComponent = model.SelectedComponent;
            selectedComponentAsset = model.SelectedComponentAsset;

            // Same preference as the no-target path: the asset overload keeps the icon.
            if (selectedItemView != null)
            {
                if (selectedComponentAsset != null)
                {
                    selectedItemView.Render(selectedComponentAsset);
                }
                else
                {
                    selectedItemView.Render(selectedComponent);
                }
            }

            // A target can be shown with no component selected. Then upgrade impact stays hidden,
            // and included parts, though set visible here, are hidden again by RenderIncludedParts
            // because HasSelectedComponent is false.
            var hasComponent = model.HasSelectedComponent;
            SetTargetGroups(
                showSelectTarget: false,
                showInstallTarget: true,
                showIncludedParts: true,
                showUpgradeImpact: hasComponent,
                showCost: true);

            if (installTargetView != null)
            {
                installTargetView.Render(model);
            }

            RenderIncludedParts(model, visible: true);
            RenderUpgradeImpact(model, visible: hasComponent);

            if (costView != null)
            {
                costView.Render(model);
            }
        }

        public void Clear()
        {
            // Alias for the empty state.
            RenderNoSelection();
        }

        public bool TryGetBuyAndInstallTarget(out RectTransform target)
        {
            // The out value is nulled first so callers never see a stale value on failure; the
            // result is false while this panel is inactive or disabled, whatever the cost view
            // could provide.
            target = null;
            ResolveReferences();
            return isActiveAndEnabled &&
                   costView != null &&
                   costView.TryGetBuyAndInstallTarget(out target);
        }

        public bool TryGetSelectedSummaryTutorialTarget(out RectTransform target)
        {
            target = null;
            // Same guard as above, for the selected-item summary.
            ResolveReferences();
            return isActiveAndEnabled &&
                   selectedItemView != null &&
                   selectedItemView.TryGetTutorialTarget(out target);
        }

        public bool TryGetTargetDeskTutorialTarget(out RectTransform target)
        {
            target = null;
            // Same guard as above, for the install-target summary.
            ResolveReferences();
            return isActiveAndEnabled &&
                   installTargetView != null &&
                   installTargetView.TryGetTutorialTarget(out target);
        }

        private void ShowNoTargetState(PcPartsInstallPreviewModel model)
        {
            ResolveReferences();
            // No-target layout: the select-target callout and included parts are shown, while
            // install target, upgrade impact and cost are hidden.
            SetTargetGroups(
                showSelectTarget: true,
                showInstallTarget: false,
                showIncludedParts: true,
                showUpgradeImpact: false,
                showCost: false);

            RenderIncludedParts(model, visible: true);
        }

        /// <summary>
        /// Renders included parts only when asked to be visible and the model has a selected
        /// component; in every other case the group is hidden. A missing view is skipped silently.
        /// </summary>
        private void RenderIncludedParts(PcPartsInstallPreviewModel model, bool visible)
        {
            if (includedPartsView == null)
            {
                return;
            }

            if (visible && model != null && model.HasSelectedComponent)
            {
                includedPartsView.Render(model.IncludedParts);
                return;
            }

            includedPartsView.SetVisible(false);
        }

        private void RenderUpgradeImpact(PcPartsInstallPreviewModel model, bool visible)
        {
            if (upgradeImpactView == null)
            {
                return;
            }

            // Needs both a target and a selected component. A target that already holds a PC uses
            // the comparison variant, which also takes the class delta sign; an empty target uses
            // the plain breakdown without it. Boost tooltips are set in both cases.
            if (visible && model != null && model.HasTarget && model.HasSelectedComponent)
            {
                if (model.TargetHasPc)
                {
                    upgradeImpactView.SetIncomeBreakdownComparisonValues(
                        model.UpgradeClassText,
                        model.UpgradeClassDeltaSign,
                        model.OldOutputIncomeText,
                        model.OutputIncomeDeltaText,
                        model.NewOutputIncomeText,
                        model.UpgradeIncomeDeltaSign);
                }
                else
                {
                    upgradeImpactView.SetIncomeBreakdownValues(
                        model.UpgradeClassText,
                        model.OldOutputIncomeText,
                        model.OutputIncomeDeltaText,
                        model.NewOutputIncomeText,
                        model.UpgradeIncomeDeltaSign);
                }
                upgradeImpactView.SetIncomeBoostTooltips(
                    model.OldIncomeBoosts,
                    model.NewIncomeBoosts);
                return;
            }

            upgradeImpactView.SetVisible(false);
        }

        private void BindTargetRequestListeners()
        {
            // Removing each handler before adding it leaves a single subscription per event no
            // matter how often Awake and OnEnable call this.
            ResolveReferences();

            if (selectTargetView != null)
            {
                selectTargetView.SelectTargetClicked -= HandleTargetSelectionRequested;
                selectTargetView.SelectTargetClicked += HandleTargetSelectionRequested;
            }

            if (installTargetView != null)
            {
                installTargetView.SwitchTargetClicked -= HandleTargetSelectionRequested;
                installTargetView.SwitchTargetClicked += HandleTargetSelectionRequested;
            }

            if (costView != null)
            {
                costView.BuyAndInstallClicked -= HandleBuyAndInstallRequested;
                costView.BuyAndInstallClicked += HandleBuyAndInstallRequested;
            }
        }

        private void UnbindTargetRequestListeners()
        {
            // Does not resolve references, so it only unbinds from views already found.
            if (selectTargetView != null)
            {
                selectTargetView.SelectTargetClicked -= HandleTargetSelectionRequested;
            }

            if (installTargetView != null)
            {
                installTargetView.SwitchTargetClicked -= HandleTargetSelectionRequested;
            }

            if (costView != null)
            {
                costView.BuyAndInstallClicked -= HandleBuyAndInstallRequested;
            }
        }

        private void HandleTargetSelectionRequested()
        {
            TargetSelectionRequested?.Invoke();
        }

        private void HandleBuyAndInstallRequested()
        {
            BuyAndInstallRequested?.Invoke();
        }

        private void SetTargetGroups(
            bool showSelectTarget,
            bool showInstallTarget,
            bool showIncludedParts,
            bool showUpgradeImpact,
            bool showCost)
        {
            // Each flag drives one child view; views that are missing are skipped, so the panel
            // works with any subset assigned.
            if (selectTargetView != null)
            {
                selectTargetView.SetVisible(showSelectTarget);
            }

            if (installTargetView != null)
            {
                installTargetView.SetVisible(showInstallTarget);
            }

            if (includedPartsView != null)
            {
                includedPartsView.SetVisible(showIncludedParts);
            }

            if (upgradeImpactView != null)
            {
                upgradeImpactView.SetVisible(showUpgradeImpact);
            }

            if (costView != null)
            {
                costView.SetVisible(showCost);
            }
        }

        /// <summary>
        /// Fills only fields left unassigned, searching children including inactive ones (the true
        /// argument) so hidden groups are still found. Later calls search only for views that are
        /// still missing.
        /// </summary>
        private void ResolveReferences()
        {
            if (selectedItemView == null)
            {
                selectedItemView = GetComponentInChildren<PCPartsSelectedItemView>(true);
            }

            if (selectTargetView == null)
            {
                selectTargetView = GetComponentInChildren<PCPartsSelectTargetView>(true);
            }

            if (installTargetView == null)
            {
                installTargetView = GetComponentInChildren<ReadyPCInstallTargetView>(true);
            }

            if (includedPartsView == null)
            {
                includedPartsView = GetComponentInChildren<ReadyPCIncludedPartsView>(true);
            }

            if (upgradeImpactView == null)
            {
                upgradeImpactView = FindUpgradeImpactView();
            }

            if (costView == null)
            {
                costView = GetComponentInChildren<PCPartsCostView>(true);
            }
        }

        private ReadyPCIncomeImpactView FindUpgradeImpactView()
        {
            // When several income impact views exist under this panel, the one whose GameObject
            // name contains "UpgradeImpact" (case-insensitive) wins; otherwise the first found is
            // used, or null if there are none. For example, children named IncomeImpact and
            // UpgradeImpactPanel yield the second.
            var views = GetComponentsInChildren<ReadyPCIncomeImpactView>(true);
            for (var i = 0; i < views.Length; i++)
            {
                var view = views[i];
                if (view != null &&
                    view.gameObject != null &&
                    view.gameObject.name.IndexOf("UpgradeImpact", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return view;
                }
            }

            return views.Length > 0 ? views[0] : null;
        }
    }
}
