/*
 * Shows the selected target slot in the right-side preview and raises SelectTargetClicked when its
 * confirm button is pressed. RenderTarget fills the labels, quality bar, icon, and the rating and
 * included-parts subviews from a snapshot, then enables the button. RenderNoSelection runs for a
 * null snapshot as well and shows localized prompt text, dashes and a disabled button. The button
 * is found and bound in Awake and again in OnEnable, and removing before adding keeps a single
 * handler. Subscribers decide what confirming does; this view only passes the click on.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Right-side Select/Switch PC target preview plus confirmation button.
    /// </summary>
    public sealed class PCStoreTargetPreviewView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Root GameObject for the target preview. Uses this GameObject when empty.")]
        private GameObject root;

        [SerializeField]
        [Tooltip("TextMeshPro label for the selected install target.")]
        private TMP_Text InstallTarget_TXT;

        [SerializeField]
        [Tooltip("Optional selected target image.")]
        private Image SelectTarget_IMG;

        [SerializeField]
        [Tooltip("Optional selected target text.")]
        private TMP_Text SelectTarget_TXT;

        [SerializeField]
        [Tooltip("Win98 segmented progress bar for target quality/score.")]
        private Win98ProgressBar targetQualityProgressBar;

        [SerializeField]
        [Tooltip("Optional TextMeshPro label for target quality/score.")]
        private TMP_Text qualityValueText;

        [SerializeField]
        [Tooltip("TextMeshPro label for target income.")]
        private TMP_Text incomeText;

        [SerializeField]
        [Tooltip("TextMeshPro label for target class.")]
        private TMP_Text classText;

        [SerializeField]
        [Tooltip("Selected PC rating area showing class and overall quality.")]
        private SelectedPcRatingView selectedRatingView;

        [SerializeField]
        [Tooltip("Included parts area for the selected target.")]
        private SelectedPcIncludedPartsView includedPartsView;

        [SerializeField]
        [Tooltip("Button that confirms the selected target slot.")]
        private Button SelectTarget_BTN;

        [SerializeField]
        [Tooltip("Optional TextMeshPro label inside the select target button.")]
        private TMP_Text SelectTargetButtonText;

        private PcVisualDefaultsProvider visualDefaultsProvider;
        /// <summary>
        /// True once a button has been bound. OnDestroy unbinds only when this is set.
        /// </summary>
        private bool listenerBound;

        /// <summary>
        /// Raised with no arguments, so subscribers must track which slot is selected themselves.
        /// </summary>
        public event Action SelectTargetClicked;

        private void Awake()
        {
            if (root == null)
            {
                // With no root assigned, showing and hiding act on this GameObject.
                root = gameObject;
            }

            EnsureButtonListener();
            ConfigureDecorativeRaycasts();
            // The view starts in the no-selection state until a RenderTarget call.
            RenderNoSelection();
        }

        private void OnEnable()
        {
            // Awake and OnEnable both run on first activation. Binding twice is harmless because
            // EnsureButtonListener removes the handler before adding it.
            EnsureButtonListener();
            ConfigureDecorativeRaycasts();
        }

        private void OnDestroy()
        {
            if (SelectTarget_BTN != null && listenerBound)
            {
                SelectTarget_BTN.onClick.RemoveListener(HandleSelectTargetClicked);
            }

            listenerBound = false;
        }

        public void RenderNoSelection()
        {
            // The no-selection state shows the preview rather than hiding it.
            SetVisible(true);
            SetText(InstallTarget_TXT, Loc.Get("pcstore.target_selection.prompt"));
            SetText(SelectTarget_TXT, Loc.Get("pcstore.target_selection.none"));
            // Dashes fill the value fields that have nothing to show without a target.
            SetText(qualityValueText, "-");
            SetText(incomeText, "-");
            SetText(classText, "-");
            SetText(SelectTargetButtonText, Loc.Get("pcstore.target_selection.confirm"));
            SetQuality(0f);
            SetIcon(null);
            // Keeps the confirm button disabled while no target is selected, so
            // SelectTargetClicked cannot be raised from the UI.
            SetButtonInteractable(false);

            if (selectedRatingView != null)
            {
                selectedRatingView.RenderNoPc();
            }

            if (includedPartsView != null)
            {
                includedPartsView.RenderNoPc();
            }
        }

        public void RenderTarget(PCStoreTargetSlotSnapshot snapshot)
        {
            RenderTarget(snapshot, null);
        }

        public void RenderTarget(PCStoreTargetSlotSnapshot snapshot, PcAffordableUpgradeSummary affordableUpgradeSummary)
        {
            if (snapshot == null)
            {
                // A null snapshot falls back to the full no-selection layout, which includes
                // disabling the button.
                RenderNoSelection();
                return;
            }

            SetVisible(true);
            // The same display name fills both the install-target label and the selected-target
            // label.
            SetText(InstallTarget_TXT, snapshot.TargetDisplayName);
            SetText(SelectTarget_TXT, snapshot.TargetDisplayName);
            SetText(qualityValueText, snapshot.QualityText);
            SetText(incomeText, snapshot.IncomeText);
            SetText(classText, snapshot.ClassText);
            // The button label is written on every render so that it matches the text set by
            // RenderNoSelection.
            SetText(SelectTargetButtonText, Loc.Get("pcstore.target_selection.confirm"));
            SetQuality(snapshot.Quality01);
            SetIcon(GetIcon(snapshot));
            // This checks only for a non-null snapshot, not snapshot.HasPc.
            SetButtonInteractable(true);

            if (selectedRatingView != null)
            {
                selectedRatingView.Render(snapshot);
            }

            if (includedPartsView != null)
            {
                // The upgrade summary reaches only the included-parts view, and it is null when
                // the one-argument overload is used.
                includedPartsView.Render(snapshot, affordableUpgradeSummary);
            }
        }

        public void SetVisible(bool visible)
        {
            // Falls back to this GameObject if root has not been assigned yet, which happens when
            // this is called before Awake.
            GameObject target = root != null ? root : gameObject;
            target.SetActive(visible);
        }

        private void HandleSelectTargetClicked()
        {
            SelectTargetClicked?.Invoke();
        }

        private void EnsureButtonListener()
        {
            if (SelectTarget_BTN == null)
            {
                // With no button assigned, the first Button found in the children, including
                // inactive ones, becomes the confirm button.
                SelectTarget_BTN = GetComponentInChildren<Button>(true);
            }

            if (SelectTarget_BTN != null)
            {
                SelectTarget_BTN.onClick.RemoveListener(HandleSelectTargetClicked);
                SelectTarget_BTN.onClick.AddListener(HandleSelectTargetClicked);
                // Set only when a button exists, so OnDestroy does not try to unbind a button that
                // was never found.
                listenerBound = true;
            }
        }

        private void SetButtonInteractable(bool interactable)
        {
            if (SelectTarget_BTN != null)
            {
                SelectTarget_BTN.interactable = interactable;
            }
        }

        private Sprite GetIcon(PCStoreTargetSlotSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return null;
            }

            // Uses the same resolver inputs as the target card, so the card and the preview show
            // the same icon for a slot.
            return PcIconVisualResolver.ResolveSlotIcon(VisualDefaults, snapshot.Icon, snapshot.HasPc, snapshot.IsComplete);
        }

        private PcVisualDefaults VisualDefaults
        {
            get { return PcIconVisualResolver.ResolveVisualDefaults(this, ref visualDefaultsProvider); }
        }

        private void SetIcon(Sprite icon)
        {
            if (SelectTarget_IMG == null)
            {
                return;
            }

            PcIconVisualResolver.ApplyIcon(SelectTarget_IMG, icon);
        }

        private void SetQuality(float quality01)
        {
            if (targetQualityProgressBar != null)
            {
                targetQualityProgressBar.SetNormalizedValue(quality01);
            }
        }

        private void ConfigureDecorativeRaycasts()
        {
            // The image and the progress bar are decorative, so they should not block clicks meant
            // for the confirm button.
            if (SelectTarget_IMG != null)
            {
                SelectTarget_IMG.raycastTarget = false;
            }

            if (targetQualityProgressBar != null)
            {
                DisableGraphicRaycasts(targetQualityProgressBar.gameObject);
            }
        }

        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                // A null value clears the label instead of leaving its old text.
                text.text = value ?? string.Empty;
            }
        }

        private static void DisableGraphicRaycasts(GameObject target)
        {
            if (target == null)
            {
                return;
            }

            // Includes inactive children, so progress-bar segments shown later also ignore
            // raycasts.
            Graphic[] graphics = target.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                graphics[i].raycastTarget = false;
            }
        }
    }
}
