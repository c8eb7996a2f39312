/*
 * Shows a comparison panel for installing a PC part onto a selected target PC. Render takes a
 * preview model and hides the panel when there is no target; otherwise it fills the icon, the
 * name, the old/new comparison rows, the income impact labels, the tags and the information panel.
 * SetVisible toggles the root and the switch-target button together, and when hiding it clears the
 * impact labels and tags. Awake and OnEnable bind one listener that forwards button clicks through
 * SwitchTargetClicked, and they turn off raycasts on decorative graphics. After Awake the panel
 * starts hidden.
 */
using UnityEngine;
using UnityEngine.UI; // 確保引用了UI
using TMPro;


namespace InternetCafeIdle
{
    public sealed class PCPartsInstallTargetView : MonoBehaviour
    {
        /// <summary>
        /// When left empty, SetVisible toggles this component's own GameObject, which deactivates
        /// this behaviour along with it.
        /// </summary>
        [SerializeField, Tooltip("Root GameObject for the target-aware install comparison group. Uses this GameObject when empty.")]
        private GameObject root;
        [SerializeField, Tooltip("Optional image for the selected target PC.")]
        private Image InstallTarget_IMG;
        [SerializeField, Tooltip("TextMeshPro label for the selected target PC.")]
        private TMP_Text InstallTarget_TXT;
        [SerializeField, Tooltip("Component old/new comparison row.")]
        private PCPartsCompareTextRowView componentRow;
        [SerializeField, Tooltip("Quality old/new comparison row.")]
        private PCPartsCompareQualityRowView qualityRow;
        [SerializeField, Tooltip("PC score old/new comparison row.")]
        private PCPartsCompareTextRowView pcScoreRow;
        [SerializeField, Tooltip("Revenue old/new comparison row.")]
        private PCPartsCompareTextRowView revenueRow;
        [SerializeField, Tooltip("Optional TextMeshPro label for the signed income delta.")]
        private TMP_Text incomeDeltaText;
        [SerializeField, Tooltip("Optional TextMeshPro label for manual-click income impact.")]
        private TMP_Text manualImpactText;
        [SerializeField, Tooltip("Optional TextMeshPro label for customer/passive income impact.")]
        private TMP_Text customerImpactText;
        [SerializeField, Tooltip("Optional root enabled when this preview has impact tags.")]
        private GameObject tagRoot;
        [SerializeField, Tooltip("Optional TextMeshPro label for compact preview impact tags.")]
        private TMP_Text tagText;
        [SerializeField, Tooltip("PC class old/new comparison row.")]
        private PCPartsCompareTextRowView pcClassRow;
        [SerializeField, Tooltip("Information panel for the install preview.")]
        private PCPartsInformationView informationView;
        /// <summary>
        /// When unassigned, EnsureButtonListener falls back to the first Button found under this
        /// object, including inactive ones.
        /// </summary>
        [SerializeField, Tooltip("Switch target button. No-op until target selection is implemented.")]
        private Button SwitchTarget_BTN;

        /// <summary>
        /// Set once a listener has been added; OnDestroy checks it before removing the handler.
        /// </summary>
        private bool listenerBound;
        /// <summary>
        /// Passed by ref to PcIconVisualResolver.ResolveVisualDefaults each time VisualDefaults is
        /// read, so that call can assign or reuse it.
        /// </summary>
        private PcVisualDefaultsProvider visualDefaultsProvider;

        /// <summary>
        /// Raised once per click of the switch-target button; what selection does is left to
        /// subscribers.
        /// </summary>
        public event System.Action SwitchTargetClicked;

        private void Awake()
        {
            EnsureButtonListener();
            ConfigureDecorativeRaycasts();
            SetVisible(false);
        }

        /// <summary>
        /// Awake and OnEnable both run on first activation, so EnsureButtonListener must tolerate
        /// being called twice.
        /// </summary>
        private void OnEnable()
        {
            EnsureButtonListener();
            ConfigureDecorativeRaycasts();
        }

        private void OnDestroy()
        {
            if (SwitchTarget_BTN != null && listenerBound)
                SwitchTarget_BTN.onClick.RemoveListener(HandleSwitchTargetClicked);
            listenerBound = false;
        }

        public void Render(PcPartsInstallPreviewModel model)
        {
            // A null model and a model without a target are handled the same way: the panel hides
            // and the impact text is cleared.
            if (model == null || !model.HasTarget)
            {
                SetVisible(false);
                return;
            }

            SetVisible(true);
            SetIcon(GetIcon(model));
            SetText(InstallTarget_TXT, model.TargetDisplayName);

            // Every row is optional, and unassigned rows are skipped rather than throwing.
            if (componentRow != null)
                componentRow.Render(Loc.Get("pcstore.install_target.components"), model.OldComponentName, model.NewComponentName);
            if (qualityRow != null)
                qualityRow.Render(Loc.Get("common.quality"), model.OldQuality, model.OldQualityText, model.NewQuality, model.NewQualityText);
            if (pcScoreRow != null)
                pcScoreRow.Render(Loc.Get("pcstore.replace.pc_score"), model.OldPcScoreText, model.NewPcScoreText);
            if (revenueRow != null)
                revenueRow.Render(Loc.Get("pcstore.replace.manual"), model.OldRevenueText, model.NewRevenueText);
            SetText(incomeDeltaText, model.RevenueDeltaText);
            SetText(manualImpactText, model.ManualImpactText);
            SetText(customerImpactText, model.CustomerImpactText);
            // Tags are re-rendered on every Render, so an empty tag list also hides tagRoot.
            RenderTags(model.ImpactTags);
            if (pcClassRow != null)
                pcClassRow.Render(Loc.Get("pcstore.replace.pc_class"), model.OldClassText, model.NewClassText);
            if (informationView != null)
                informationView.Render(model);
        }

        /// <summary>
        /// Awake calls this with false, so the root stays inactive and the button non-interactable
        /// until a model with a target arrives.
        /// </summary>
        public void SetVisible(bool visible)
        {
            (root != null ? root : gameObject).SetActive(visible);
            if (SwitchTarget_BTN != null)
                SwitchTarget_BTN.interactable = visible;
            // Only the impact labels and tags are cleared here; the rows, icon and name keep their
            // last values until the next Render overwrites them.
            if (!visible)
            {
                SetText(incomeDeltaText, string.Empty);
                SetText(manualImpactText, string.Empty);
                SetText(customerImpactText, string.Empty);
                RenderTags(null);
            }
        }

        private void EnsureButtonListener()
        {
            if (SwitchTarget_BTN == null)
                SwitchTarget_BTN = GetComponentInChildren<Button>(true);

            if (SwitchTarget_BTN != null)
            {
                // Removing the handler before adding it means repeated calls leave exactly one
                // registration, so a click raises the event once.
                SwitchTarget_BTN.onClick.RemoveListener(HandleSwitchTargetClicked);
                SwitchTarget_BTN.onClick.AddListener(HandleSwitchTargetClicked);
                listenerBound = true;
            }
        }

        private void HandleSwitchTargetClicked()
        {
            SwitchTargetClicked?.Invoke();
        }

        /// <summary>
        /// The resolver chooses the sprite from the target's own icon, whether the target has a PC,
        /// whether it is complete, and the visual defaults.
        /// </summary>
        private Sprite GetIcon(PcPartsInstallPreviewModel model)
        {
            if (model == null) return null;

            return PcIconVisualResolver.ResolveSlotIcon(
                VisualDefaults,
                model.TargetIcon,
                model.TargetHasPc,
                model.TargetIsComplete);
        }

        private PcVisualDefaults VisualDefaults
        {
            get { return PcIconVisualResolver.ResolveVisualDefaults(this, ref visualDefaultsProvider); }
        }

        private void SetIcon(Sprite icon)
        {
            if (InstallTarget_IMG == null)
                return;

            PcIconVisualResolver.ApplyIcon(InstallTarget_IMG, icon);
        }

        /// <summary>
        /// Makes the target image and every graphic under tagRoot non-raycast, so they don't
        /// intercept pointer events.
        /// </summary>
        private void ConfigureDecorativeRaycasts()
        {
            if (InstallTarget_IMG != null)
                InstallTarget_IMG.raycastTarget = false;
            DisableGraphicRaycasts(tagRoot);
        }

        private void RenderTags(System.Collections.Generic.IReadOnlyList<PCStoreImpactTagModel> tags)
        {
            // A null list, as passed on hide, goes through the same formatter; tagRoot is shown
            // only when the resulting label has non-whitespace text.
            string tagLabel = PCStoreImpactAnalyzer.FormatTags(tags, 5);
            if (tagRoot != null)
                tagRoot.SetActive(!string.IsNullOrWhiteSpace(tagLabel));
            SetText(tagText, tagLabel);
        }

        private static void SetText(TMP_Text text, string value)
        {
            // Null values become empty strings and missing labels are ignored, so callers need no
            // null checks for optional fields.
            if (text != null)
                text.text = value ?? string.Empty;
        }

        private static void DisableGraphicRaycasts(GameObject target)
        {
            if (target == null) return;

            // Passing true includes inactive children, so graphics under a currently hidden
            // tagRoot are covered as well.
            Graphic[] graphics = target.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
                graphics[i].raycastTarget = false;
        }
    }
}
