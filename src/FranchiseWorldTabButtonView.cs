using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// One tab chip in the FranchiseWorldPanel header. A chip is the tab's button: shown or hidden,
    /// pressed while its tab is selected, a flashing face while the tab has something new and is not
    /// selected, a greyed label and no clicks while locked, and a tooltip whose text the panel sets.
    /// The panel owns which chips exist and what they do; the chip only renders.
    /// </summary>
    public sealed class FranchiseWorldTabButtonView : MonoBehaviour
    {
        [SerializeField] [Tooltip("Tab this button opens.")]
        FranchiseWorldTab tab;
        [SerializeField] [Tooltip("Button of the tab.")]
        Button button;
        [SerializeField] [Tooltip("Pressed look of the selected tab.")]
        GameObject pressedVisual;
        [SerializeField] [Tooltip("Flashing face shown while the tab has something new (it blinks through UiBlinkIndicator).")]
        GameObject newFlash;
        [SerializeField] [Tooltip("Tooltip of the tab (text set by the panel).")]
        TooltipTriggerView tooltip;
        [SerializeField] [Tooltip("Label of the tab (greyed while the tab is locked).")]
        TMP_Text label;
        [SerializeField] [Tooltip("Label colour of an open tab.")]
        Color labelColor = Color.black;
        [SerializeField] [Tooltip("Label colour of a locked tab (shown in place, not clickable; the lock reason is its tooltip).")]
        Color lockedLabelColor = new Color32(128, 128, 128, 255);

        Action<FranchiseWorldTab> clicked;

        public FranchiseWorldTab Tab => tab;

        public Button Button => button;

        public bool Locked { get; private set; }

        public void Initialize(Action<FranchiseWorldTab> onClick)
        {
            clicked = onClick;
            if (button != null)
            {
                // Removing first keeps repeated Initialize calls from adding a second listener.
                button.onClick.RemoveListener(HandleClicked);
                button.onClick.AddListener(HandleClicked);
            }
        }

        public void Render(bool visible, bool selected, bool isNew)
        {
            // A hidden chip deactivates its whole object, including the pressed look and the
            // flash.
            if (gameObject.activeSelf != visible) gameObject.SetActive(visible);
            if (pressedVisual != null && pressedVisual.activeSelf != selected) pressedVisual.SetActive(selected);
            // The new flash stays off on the selected tab even while isNew holds.
            bool flashing = isNew && !selected;
            if (newFlash != null && newFlash.activeSelf != flashing) newFlash.SetActive(flashing);
        }

        public void SetLocked(bool locked)
        {
            // Locked is recorded even without a button or label.
            Locked = locked;
            // When interactable equals locked, the button is out of step, so it is written only on
            // change.
            if (button != null && button.interactable == locked) button.interactable = !locked;
            var color = locked ? lockedLabelColor : labelColor;
            if (label != null && label.color != color) label.color = color;
        }

        public void SetTooltip(string title, string body)
        {
            if (tooltip != null) tooltip.SetTooltipContent(title, body);
        }

        void OnDestroy()
        {
            if (button != null) button.onClick.RemoveListener(HandleClicked);
        }

        void HandleClicked() => clicked?.Invoke(tab);
    }
}
