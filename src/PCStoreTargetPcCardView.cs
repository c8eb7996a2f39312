/*
 * Displays one target slot as a card in the Select/Switch PC layer and turns a click on it into a
 * slot selection on its owning layer view. Awake and Initialize both find a Button or Toggle, bind
 * listeners and turn off raycasts on decorative graphics, so the list view can call Initialize on
 * every render without stacking listeners. Render copies the snapshot's texts, icon, quality bar,
 * selected state and upgrade flag. It also stores the slot index that a later click passes to
 * owner.SelectSlot. When a Button exists it receives the clicks and the Toggle only shows state;
 * without a Button, the Toggle's value change drives selection.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Reusable owned PC target card for the folder-like Select/Switch PC layer.
    /// Renders name, quality, income, icon, selected state and upgrade availability for one target slot.
    /// </summary>
    public sealed class PCStoreTargetPcCardView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("UGUI button used to select this target slot. Resolved from this object or children when empty.")]
        private Button button;

        [SerializeField]
        [Tooltip("TextMeshPro label for this target slot name.")]
        private TMP_Text PCName_TXT;

        [SerializeField]
        [Tooltip("Optional PC or part image.")]
        private Image Part_IMG;

        [SerializeField]
        [Tooltip("Win98 segmented progress bar for target quality/score.")]
        private Win98ProgressBar qualityProgressBar;

        [SerializeField]
        [Tooltip("Optional TextMeshPro label for target quality/score.")]
        private TMP_Text QualityTXT;

        [SerializeField]
        [Tooltip("TextMeshPro label for target income.")]
        private TMP_Text Income_TXT;

        [SerializeField]
        [Tooltip("Toggle visual used to mark the selected target slot.")]
        private Toggle SelectedToggle;

        [SerializeField]
        [Tooltip("Optional extra visual enabled while this target slot is selected.")]
        private GameObject selectedVisual;

        [SerializeField]
        [Tooltip("Optional visual root shown when this PC has a currently affordable component upgrade.")]
        private GameObject upgradeAvailableVisual;

        /// <summary>
        /// Layer view that receives SelectSlot calls. It is set only by Initialize, so a card that
        /// was never initialized ignores clicks through the null-conditional call.
        /// </summary>
        private PCStoreSelectSwitchPcLayerView owner;
        private PcVisualDefaultsProvider visualDefaultsProvider;
        /// <summary>
        /// Slot passed on click. It is -1 when the last Render had no snapshot, and then
        /// HandleClicked does nothing.
        /// </summary>
        private int slotIndex = -1;
        /// <summary>
        /// Raised only while SetSelected writes the toggle, so setting the toggle from code is not
        /// treated as a user click.
        /// </summary>
        private bool suppressToggleCallback;
        /// <summary>
        /// Limits the missing-selectable warning to one log per card, even though ResolveSelectable
        /// runs in both Awake and Initialize.
        /// </summary>
        private bool warnedNoSelectable;

        private void Awake()
        {
            ResolveSelectable();
            AddListeners();
            // The upgrade badge stays hidden until a Render call turns it on.
            SetUpgradeAvailable(false);
            ConfigureDecorativeRaycasts();
        }

        private void OnDisable()
        {
            // Clears the upgrade badge so a card that is enabled again does not show its old badge
            // before the next Render.
            SetUpgradeAvailable(false);
        }

        private void OnDestroy()
        {
            // Unbinds both handlers because AddListeners may have bound either one.
            if (button != null)
            {
                button.onClick.RemoveListener(HandleClicked);
            }

            if (SelectedToggle != null)
            {
                SelectedToggle.onValueChanged.RemoveListener(HandleToggleChanged);
            }
        }

        /// <summary>
        /// The list view calls this on every render. Repeat calls do not add duplicate handlers
        /// because AddListeners removes each handler before adding it.
        /// </summary>
        public void Initialize(PCStoreSelectSwitchPcLayerView layerOwner)
        {
            owner = layerOwner;
            ResolveSelectable();
            AddListeners();
            ConfigureDecorativeRaycasts();
        }

        public void Render(PCStoreTargetSlotSnapshot snapshot, bool selected)
        {
            Render(snapshot, selected, false);
        }

        public void Render(PCStoreTargetSlotSnapshot snapshot, bool selected, bool hasAffordableUpgrade)
        {
            // A null snapshot stores -1, which makes clicks on this card do nothing.
            slotIndex = snapshot != null ? snapshot.SlotIndex : -1;

            SetText(PCName_TXT, snapshot != null ? snapshot.CardDisplayName : string.Empty);
            SetText(QualityTXT, snapshot != null ? snapshot.QualityText : string.Empty);
            SetText(Income_TXT, snapshot != null ? snapshot.IncomeText : string.Empty);
            SetIcon(GetIcon(snapshot));
            SetQuality(snapshot != null ? snapshot.Quality01 : 0f);
            SetSelected(selected);
            // The badge needs both a PC in the slot and the caller's flag, so an empty slot never
            // shows it even when hasAffordableUpgrade is true.
            SetUpgradeAvailable(snapshot != null && snapshot.HasPc && hasAffordableUpgrade);
            // Any non-null snapshot, including one for an empty slot, leaves the card clickable;
            // only a null snapshot disables it.
            SetInteractable(snapshot != null);
        }

        private void HandleClicked()
        {
            if (slotIndex < 0)
            {
                return;
            }

            owner?.SelectSlot(slotIndex);
        }

        private void HandleToggleChanged(bool isOn)
        {
            // Ignores toggle changes made while SetSelected is writing the state.
            if (suppressToggleCallback)
            {
                return;
            }

            HandleClicked();
        }

        private void SetSelected(bool selected)
        {
            // The flag guards the write alongside SetIsOnWithoutNotify, which already skips
            // onValueChanged.
            suppressToggleCallback = true;
            if (SelectedToggle != null)
            {
                SelectedToggle.SetIsOnWithoutNotify(selected);
            }

            suppressToggleCallback = false;

            if (selectedVisual != null)
            {
                selectedVisual.SetActive(selected);
            }
        }

        private void SetUpgradeAvailable(bool visible)
        {
            if (upgradeAvailableVisual != null)
            {
                upgradeAvailableVisual.SetActive(visible);
            }
        }

        private void SetInteractable(bool interactable)
        {
            if (button != null)
            {
                button.interactable = interactable;
            }

            if (SelectedToggle != null)
            {
                // The Toggle is interactable only when there is no Button, because only then does
                // it receive clicks. With a Button present it stays a passive indicator.
                SelectedToggle.interactable = button == null && interactable;
            }
        }

        private Sprite GetIcon(PCStoreTargetSlotSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return null;
            }

            // The resolver picks the sprite from the snapshot's icon together with its HasPc and
            // IsComplete flags.
            return PcIconVisualResolver.ResolveSlotIcon(VisualDefaults, snapshot.Icon, snapshot.HasPc, snapshot.IsComplete);
        }

        private PcVisualDefaults VisualDefaults
        {
            // The provider is cached in visualDefaultsProvider and passed by ref, so the resolver
            // can fill the field on first use and reuse it later.
            get { return PcIconVisualResolver.ResolveVisualDefaults(this, ref visualDefaultsProvider); }
        }

        private void SetIcon(Sprite icon)
        {
            if (Part_IMG == null)
            {
                return;
            }

            PcIconVisualResolver.ApplyIcon(Part_IMG, icon);
        }

        private void SetQuality(float quality01)
        {
            if (qualityProgressBar != null)
            {
                qualityProgressBar.SetNormalizedValue(quality01);
            }
        }

        /// <summary>
        /// Search order for each control is the field assigned in the Inspector, then this
        /// GameObject, then children including inactive ones.
        /// </summary>
        private void ResolveSelectable()
        {
            if (button == null)
            {
                button = GetComponent<Button>();
            }

            if (button == null)
            {
                button = GetComponentInChildren<Button>(true);
            }

            if (SelectedToggle == null)
            {
                SelectedToggle = GetComponent<Toggle>();
            }

            if (SelectedToggle == null)
            {
                SelectedToggle = GetComponentInChildren<Toggle>(true);
            }

            if (button == null && SelectedToggle == null && !warnedNoSelectable)
            {
                warnedNoSelectable = true;
                Debug.LogWarning("PCStoreTargetPcCardView requires a Button or Toggle selectable.", this);
            }
        }

        private void AddListeners()
        {
            if (button != null)
            {
                // Removing before adding keeps exactly one handler per button across repeated
                // Awake and Initialize calls.
                button.onClick.RemoveListener(HandleClicked);
                button.onClick.AddListener(HandleClicked);
            }

            if (SelectedToggle != null)
            {
                SelectedToggle.onValueChanged.RemoveListener(HandleToggleChanged);
                // The toggle handler is always removed but added back only when there is no
                // Button. A Button found later therefore turns off the toggle path.
                if (button == null)
                {
                    SelectedToggle.onValueChanged.AddListener(HandleToggleChanged);
                }
            }
        }

        private void ConfigureDecorativeRaycasts()
        {
            if (Part_IMG != null)
            {
                Part_IMG.raycastTarget = false;
            }

            if (qualityProgressBar != null)
            {
                DisableGraphicRaycasts(qualityProgressBar.gameObject);
            }

            // With a Button present, the toggle's graphics stop catching raycasts so clicks pass
            // through to the button.
            if (button != null && SelectedToggle != null)
            {
                DisableGraphicRaycasts(SelectedToggle.gameObject);
            }

            DisableGraphicRaycasts(selectedVisual);
            DisableGraphicRaycasts(upgradeAvailableVisual);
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

            // The true argument includes inactive children, so graphics hidden now also stop
            // catching raycasts when shown later.
            Graphic[] graphics = target.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                graphics[i].raycastTarget = false;
            }
        }
    }
}
