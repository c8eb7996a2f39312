/*
 * Drives the preview panel for a selected Ready PC. The panel covers the item name, price and
 * icon, the select-target callout, the install target summary, the cost group, the included parts
 * and the income impact. Render picks one of three states from the model: nothing selected, an
 * offer without a target, or an offer with a target. SetTargetGroups then shows the matching child
 * groups. Clicks from the child views are forwarded as TargetSelectionRequested and
 * BuyAndInstallRequested, and the tutorial target lookups pass through to the install target and
 * cost views.
 */
using System;
using UnityEngine;
using TMPro;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class ReadyPCPreviewView : MonoBehaviour
    {
        [SerializeField, Tooltip("Root GameObject for the selected Ready PC item preview.")]
        private GameObject selectedItemRoot;
        [FormerlySerializedAs("iconImage")]
        [SerializeField, Tooltip("Image used for the selected Ready PC item.")]
        private Image selectedPcImage;
        [FormerlySerializedAs("nameText")]
        [SerializeField, Tooltip("TextMeshPro label for the selected Ready PC name.")]
        private TMP_Text selectedPcNameText;
        [SerializeField, Tooltip("TextMeshPro label for the selected Ready PC price.")]
        private TMP_Text selectedPcPriceText;
        [SerializeField, Tooltip("Select-target callout shown after selecting a Ready PC while no target PC exists.")]
        private PCPartsSelectTargetView selectTargetView;
        [SerializeField, Tooltip("Target summary shown after selecting a target slot.")]
        private ReadyPCInstallTargetView installTargetView;
        [SerializeField, Tooltip("Included parts shown for the selected Ready PC.")]
        private ReadyPCIncludedPartsView includedPartsView;
        [SerializeField, Tooltip("Cost group shown after a target is selected. Buy is disabled in this phase.")]
        private ReadyPCCostView costView;
        [SerializeField, Tooltip("Optional income impact view for the selected Ready PC.")]
        private ReadyPCIncomeImpactView incomeImpactView;

        private ReadyPcOffer selectedOffer;
        private PcVisualDefaultsProvider visualDefaultsProvider;
        private bool warnedMissingSelectedItemRoot;

        /// <summary>
        /// Raised both by the select-target callout and by the switch-target button.
        /// </summary>
        public event Action TargetSelectionRequested;
        public event Action BuyAndInstallRequested;

        /// <summary>
        /// Returns false, with a null target, when the cost view is not assigned.
        /// </summary>
        public bool TryGetBuyAndInstallTarget(out RectTransform target)
        {
            target = null;
            return costView != null && costView.TryGetBuyAndInstallTarget(out target);
        }

        public bool TryGetTargetDeskTutorialTarget(out RectTransform target)
        {
            target = null;
            return installTargetView != null && installTargetView.TryGetTutorialTarget(out target);
        }

        private void Awake()
        {
            BindPreviewListeners();
            ConfigureDecorativeRaycasts();
        }

        /// <summary>
        /// Binding again on enable leaves one subscription per event, because each handler is
        /// removed before it is added.
        /// </summary>
        private void OnEnable()
        {
            BindPreviewListeners();
        }

        /// <summary>
        /// Listeners stay bound while the view is disabled and are removed only here.
        /// </summary>
        private void OnDestroy()
        {
            UnbindPreviewListeners();
        }

        public void RenderNoSelection()
        {
            RenderTargetOnly(null);
        }

        /// <summary>
        /// Clears the selected offer, its item, its impact and the included parts. A null snapshot
        /// shows the select-target callout, while a snapshot shows the install target summary
        /// instead. The cost group is hidden in both cases.
        /// </summary>
        public void RenderTargetOnly(PCStoreTargetSlotSnapshot targetSnapshot)
        {
            selectedOffer = null;
            SetSelectedItemVisible(false);
            RenderSelectedItem(null);
            RenderImpact(null);
            RenderIncludedParts(null, false);
            SetTargetGroups(targetSnapshot == null, targetSnapshot != null, false);
            if (targetSnapshot != null && installTargetView != null)
            {
                installTargetView.Render(targetSnapshot);
            }
        }

        public void RenderSelectedOffer(ReadyPcOffer offer)
        {
            // Wraps the offer in the model built by NoTarget, so it follows the same path as
            // Render.
            Render(ReadyPCInstallPreviewModel.NoTarget(offer));
        }

        public void Render(ReadyPCInstallPreviewModel model)
        {
            ReadyPcOffer offer = model != null ? model.SelectedOffer : null;
            selectedOffer = offer;
            // A null model, or a model without an offer, falls back to the no-selection state.
            if (offer == null)
            {
                RenderNoSelection();
                return;
            }

            SetSelectedItemVisible(true);
            RenderSelectedItem(offer);
            RenderImpact(model);
            bool hasTarget = model != null && model.HasTarget;
            // Without a target, the callout is shown and the install summary and cost are hidden.
            // With a target, the callout is hidden and the other two are shown and rendered from
            // the model.
            SetTargetGroups(!hasTarget, hasTarget, hasTarget);
            if (hasTarget)
            {
                if (installTargetView != null)
                {
                    installTargetView.Render(model);
                }

                if (costView != null)
                {
                    costView.Render(model);
                }
            }
            // Shows the included parts only when there is a target and hides them otherwise.
            RenderIncludedParts(model, hasTarget);
        }

        private void RenderSelectedItem(ReadyPcOffer offer)
        {
            SetText(selectedPcNameText, offer != null ? offer.DisplayName : string.Empty);
            // The price is formatted as a money cost.
            SetText(selectedPcPriceText, offer != null ? Numbers.BigDoubleFormatter.FormatMoneyCost(offer.Price) : string.Empty);
            SetSelectedImage(GetOfferIcon(offer));
        }

        private void RenderImpact(ReadyPCInstallPreviewModel model)
        {
            if (incomeImpactView != null)
            {
                incomeImpactView.Render(model);
            }
        }

        private void RenderIncludedParts(ReadyPCInstallPreviewModel model, bool hasTarget)
        {
            if (includedPartsView == null)
            {
                return;
            }

            if (hasTarget && model != null)
            {
                includedPartsView.Render(model.NewIncludedParts);
                return;
            }

            includedPartsView.SetVisible(false);
        }

        /// <summary>
        /// Without a root the item cannot be hidden. A warning is logged once, and only when the
        /// item should be shown.
        /// </summary>
        private void SetSelectedItemVisible(bool visible)
        {
            if (selectedItemRoot != null)
            {
                selectedItemRoot.SetActive(visible);
                return;
            }

            if (visible && !warnedMissingSelectedItemRoot)
            {
                warnedMissingSelectedItemRoot = true;
                Debug.LogWarning("ReadyPCPreviewView requires a Selected Item Root reference to hide/show the selected Ready PC preview.", this);
            }
        }

        private void SetSelectedImage(Sprite icon)
        {
            if (selectedPcImage == null)
            {
                return;
            }

            PcIconVisualResolver.ApplyIcon(selectedPcImage, icon);
        }

        /// <summary>
        /// The icon is chosen from the shared visual defaults, the offer's own icon, and a visual
        /// class resolved from the offer's overall quality and components.
        /// </summary>
        private Sprite GetOfferIcon(ReadyPcOffer offer)
        {
            if (offer == null)
            {
                return null;
            }

            return PcIconVisualResolver.ResolveReadyPcIcon(
                VisualDefaults,
                offer.Icon,
                PcOverallVisualLevelClassifier.ResolveClass(offer.OverallQuality, offer.Components));
        }

        /// <summary>
        /// The provider field is passed by ref, so the resolver can assign it and later calls reuse
        /// it.
        /// </summary>
        private PcVisualDefaults VisualDefaults
        {
            get
            {
                return PcIconVisualResolver.ResolveVisualDefaults(this, ref visualDefaultsProvider);
            }
        }

        /// <summary>
        /// Keeps the image from blocking clicks on the controls under it.
        /// </summary>
        private void ConfigureDecorativeRaycasts()
        {
            if (selectedPcImage != null)
            {
                selectedPcImage.raycastTarget = false;
            }
        }

        private void BindPreviewListeners()
        {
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

        private void UnbindPreviewListeners()
        {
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

        /// <summary>
        /// Each group is optional, and a missing view is skipped.
        /// </summary>
        private void SetTargetGroups(bool showSelectTarget, bool showInstallTarget, bool showCost)
        {
            if (selectTargetView != null)
            {
                selectTargetView.SetVisible(showSelectTarget);
            }

            if (installTargetView != null)
            {
                installTargetView.SetVisible(showInstallTarget);
            }

            if (costView != null)
            {
                costView.SetVisible(showCost);
            }
        }

        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                text.text = value ?? string.Empty;
            }
        }
    }
}
