/*
 * Drives the Build preview panel. It turns a BuildPreviewModel into the visibility of five child
 * groups (the select-target callout, the target summary, included parts, build output and cost)
 * and re-raises their clicks as its own events. Listeners on the child views are attached once
 * behind a flag, from Awake, OnEnable or Initialize, and detached in OnDestroy. Render sets all
 * group visibilities from the model's flags before filling the visible groups, and a null model
 * hides everything. Any child view left unassigned is skipped throughout.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace InternetCafeIdle
{
    public sealed class BuildPreviewView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Select-target callout shown while Build has no selected target.")]
        private PCPartsSelectTargetView selectTargetView;
        [SerializeField]
        [Tooltip("Target summary shown after selecting a target slot.")]
        private BuildTargetSelectedView targetSelectedView;
        [SerializeField]
        [Tooltip("Included parts shown for the current Build draft.")]
        private ReadyPCIncludedPartsView includedPartsView;
        [SerializeField]
        [Tooltip("Build output shown when the current Build draft has at least one selected part. Uses the shared two-line income impact view.")]
        [FormerlySerializedAs("buildOutputEmptySlotView")]
        private ReadyPCIncomeImpactView buildOutputView;
        [SerializeField]
        [Tooltip("Cost group shown after a target is selected.")]
        private BuildCostView costView;

        /// <summary>
        /// Raised for clicks on both the select-target callout and the switch button in the target
        /// summary.
        /// </summary>
        public event Action TargetSelectionRequested;
        public event Action BuyBuildRequested;
        /// <summary>
        /// Raised only after a Render call that allowed removal; otherwise the included parts view
        /// receives a null callback.
        /// </summary>
        public event Action<PcComponentType> IncludedPartRemovalRequested;

        /// <summary>
        /// Stops the same handlers from being added again when Awake, OnEnable and Initialize all
        /// run. A repeated += would make each click raise the public event more than once.
        /// </summary>
        private bool listenerBound;

        private void Awake()
        {
            BindPreviewListeners();
            // Starts with all five groups hidden, including the select-target callout, until the
            // first Render.
            RenderSafeEmpty();
        }

        private void OnEnable()
        {
            BindPreviewListeners();
        }

        private void OnDestroy()
        {
            UnbindPreviewListeners();
        }

        public void Initialize()
        {
            BindPreviewListeners();
        }

        public void RenderSafeEmpty()
        {
            // All false: even the select-target callout is hidden, unlike a model without a
            // target, which shows it.
            SetTargetGroups(false, false, false, false, false);
        }

        public void Render(BuildPreviewModel model)
        {
            // Part removal is off unless the caller opts in through the two-argument overload.
            Render(model, false);
        }

        public void Render(BuildPreviewModel model, bool allowIncludedPartRemoval)
        {
            if (model == null)
            {
                RenderSafeEmpty();
                return;
            }

            bool showTarget = model.HasTarget;
            bool hasSelectedParts = model.HasAnySelectedPart;
            bool showBuildOutput = model.ShouldShowBuildOutput;
            bool showCost = model.ShouldShowCost;

            // The callout and the target summary are mutually exclusive. A model with no target
            // shows the callout and hides the summary, while the other three groups follow their
            // own model flags whatever the target state.
            SetTargetGroups(
                !showTarget,
                showTarget,
                hasSelectedParts,
                showBuildOutput,
                showCost);

            if (showTarget && targetSelectedView != null)
            {
                targetSelectedView.Render(model);
            }

            RenderIncludedParts(model, hasSelectedParts, allowIncludedPartRemoval);
            RenderBuildOutput(model, showBuildOutput);

            if (costView != null)
            {
                // Unlike the other groups, the cost view gets the model whatever ShouldShowCost
                // says; that flag only set its visibility above.
                costView.Render(model);
            }
        }

        private void BindPreviewListeners()
        {
            if (listenerBound)
            {
                return;
            }

            if (selectTargetView != null)
            {
                selectTargetView.SelectTargetClicked += HandleTargetSelectionRequested;
            }

            if (targetSelectedView != null)
            {
                targetSelectedView.SwitchTargetClicked += HandleTargetSelectionRequested;
            }

            if (costView != null)
            {
                costView.BuyBuildClicked += HandleBuyBuildRequested;
            }

            // The flag is set even when no child view is assigned, so a later call does not bind
            // views assigned afterwards.
            listenerBound = true;
        }

        private void UnbindPreviewListeners()
        {
            if (!listenerBound)
            {
                return;
            }

            if (selectTargetView != null)
            {
                selectTargetView.SelectTargetClicked -= HandleTargetSelectionRequested;
            }

            if (targetSelectedView != null)
            {
                targetSelectedView.SwitchTargetClicked -= HandleTargetSelectionRequested;
            }

            if (costView != null)
            {
                costView.BuyBuildClicked -= HandleBuyBuildRequested;
            }

            // Clearing the flag lets a later BindPreviewListeners call attach the handlers again.
            listenerBound = false;
        }

        private void RenderIncludedParts(BuildPreviewModel model, bool visible, bool allowIncludedPartRemoval)
        {
            if (includedPartsView == null)
            {
                return;
            }

            if (visible && model != null)
            {
                // The removal callback and the hint text go together. With removal off, the view
                // gets a null callback and an empty hint.
                includedPartsView.Render(
                    model.IncludedParts,
                    allowIncludedPartRemoval ? HandleIncludedPartRemovalRequested : (Action<PcComponentType>)null,
                    allowIncludedPartRemoval ? Loc.Get("pcstore.build.remove_part_hint") : string.Empty);
                return;
            }

            includedPartsView.SetVisible(false);
        }

        private void RenderBuildOutput(BuildPreviewModel model, bool visible)
        {
            if (buildOutputView == null)
            {
                return;
            }

            if (visible && model != null)
            {
                // A target that already has a PC uses the comparison variant, which also passes
                // the class delta sign. An empty slot uses the plain breakdown without it.
                if (model.TargetHasPc)
                {
                    buildOutputView.SetIncomeBreakdownComparisonValues(
                        model.OutputOverallQualityText,
                        model.OutputClassDeltaSign,
                        model.OldOutputIncomeText,
                        model.OutputIncomeDeltaText,
                        model.NewOutputIncomeText,
                        model.OutputIncomeDeltaSign);
                }
                else
                {
                    buildOutputView.SetIncomeBreakdownValues(
                        model.OutputOverallQualityText,
                        model.OldOutputIncomeText,
                        model.OutputIncomeDeltaText,
                        model.NewOutputIncomeText,
                        model.OutputIncomeDeltaSign);
                }

                // Boost tooltips are set in both branches, with old and new boosts side by side.
                buildOutputView.SetIncomeBoostTooltips(model.OldIncomeBoosts, model.NewIncomeBoosts);
                return;
            }

            buildOutputView.SetVisible(false);
        }

        private void HandleTargetSelectionRequested()
        {
            TargetSelectionRequested?.Invoke();
        }

        private void HandleBuyBuildRequested()
        {
            BuyBuildRequested?.Invoke();
        }

        private void HandleIncludedPartRemovalRequested(PcComponentType componentType)
        {
            IncludedPartRemovalRequested?.Invoke(componentType);
        }

        /// <summary>
        /// Callers pass the five flags in a fixed order: callout, target summary, included parts,
        /// build output, cost.
        /// </summary>
        private void SetTargetGroups(
            bool showSelectTarget,
            bool showTargetSelected,
            bool showIncludedParts,
            bool showBuildOutput,
            bool showCost)
        {
            if (selectTargetView != null)
            {
                selectTargetView.SetVisible(showSelectTarget);
            }

            if (targetSelectedView != null)
            {
                targetSelectedView.SetVisible(showTargetSelected);
            }

            if (includedPartsView != null)
            {
                includedPartsView.SetVisible(showIncludedParts);
            }

            if (buildOutputView != null)
            {
                buildOutputView.SetVisible(showBuildOutput);
            }

            if (costView != null)
            {
                costView.SetVisible(showCost);
            }
        }
    }
}
