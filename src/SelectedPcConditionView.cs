/*
 * Fills the selected-PC condition panel from a prepared snapshot. Each Render call sets the
 * headings through Loc.Get, hides the repair title, button and caption and leaves the button
 * non-interactive, then shows the snapshot's status text and condition fraction. With no snapshot
 * or no PC it shows the common "na" text and an empty bar instead. Any serialized reference may be
 * unassigned, since the helpers skip null ones.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Right panel for the selected equipment status and condition.
    /// Receives already-built display data and does not inspect game state.
    /// </summary>
    public sealed class SelectedPcConditionView : MonoBehaviour
    {
        [SerializeField, Tooltip("TextMeshPro title label for the condition area.")]
        private TMP_Text ConditionTitle;

        [SerializeField, Tooltip("TextMeshPro title label for selected PC status.")]
        private TMP_Text SelectedPcStatusTitleTXT;

        [SerializeField, Tooltip("TextMeshPro value label for selected PC status.")]
        private TMP_Text SelectedPcStatusValueTXT;

        [SerializeField, Tooltip("TextMeshPro title label for selected PC condition.")]
        private TMP_Text SelectedPcConditionTitleTXT;

        [SerializeField, Tooltip("Win98 segmented progress bar for selected PC condition.")]
        private Win98ProgressBar ConditionProgressBar;

        [SerializeField, Tooltip("TextMeshPro title label for repair action.")]
        private TMP_Text SelectedPcRepairTitle;

        [SerializeField, Tooltip("Repair button for selected PC. Disabled in this phase.")]
        private Button SelectedPcRepairBTN;

        [SerializeField, Tooltip("TextMeshPro label for the repair button.")]
        private TMP_Text SelectedPcRepairBTNTXT;

        public void Render(DashboardSelectedPcSnapshot snapshot)
        {
            SetText(ConditionTitle, Loc.Get("dashboard.selected_pc.condition.title"));
            SetText(SelectedPcStatusTitleTXT, Loc.Get("common.status_label"));
            SetText(SelectedPcConditionTitleTXT, Loc.Get("dashboard.selected_pc.condition.label"));
            // Repair stays hidden and disabled on every render, whatever the snapshot holds.
            SetRepairVisible(false);

            if (SelectedPcRepairBTN != null)
            {
                SelectedPcRepairBTN.interactable = false;
            }

            // A null snapshot and a snapshot without a PC are treated the same.
            if (snapshot == null || !snapshot.HasPc)
            {
                SetText(SelectedPcStatusValueTXT, Loc.Get("common.na"));
                SetProgress(0f);
                return;
            }

            SetText(SelectedPcStatusValueTXT, snapshot.StatusText);
            // The fraction is passed to the bar unchanged.
            SetProgress(snapshot.ConditionProgress01);
        }

        private void SetRepairVisible(bool visible)
        {
            SetActive(SelectedPcRepairTitle, visible);
            SetActive(SelectedPcRepairBTN, visible);
            SetActive(SelectedPcRepairBTNTXT, visible);
        }

        private void SetProgress(float progress01)
        {
            if (ConditionProgressBar != null)
            {
                ConditionProgressBar.SetNormalizedValue(progress01);
            }
        }

        /// <summary>
        /// A null value is shown as an empty string.
        /// </summary>
        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                text.text = value ?? string.Empty;
            }
        }

        /// <summary>
        /// Takes any Component so the labels and the button share one helper; it toggles the whole
        /// GameObject.
        /// </summary>
        private static void SetActive(Component component, bool active)
        {
            if (component != null)
            {
                component.gameObject.SetActive(active);
            }
        }
    }
}
