/*
 * Shows or hides the selected PC's session block from a dashboard snapshot, then fills its
 * localized titles, customer status, progress bar and revenue text. Render is the only entry
 * point. Every serialized reference is optional, and the helpers skip any that are unassigned.
 */
using TMPro;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Renders the current session's customer, progress and revenue for the selected PC.
    /// </summary>
    public sealed class SelectedPcSessionView : MonoBehaviour
    {
        [SerializeField, Tooltip("TextMeshPro title label for the selected PC session area.")]
        private TMP_Text SessionTitle;
        [SerializeField, Tooltip("TextMeshPro title label shown as 'Customer:'.")]
        private TMP_Text SessionCustomerTitleTXT;
        [SerializeField, Tooltip("TextMeshPro label showing the current customer's Cafe Log name or session status.")]
        private TMP_Text SessionCustomerValueTXT;
        [SerializeField, Tooltip("TextMeshPro title label shown as 'Time left:'.")]
        private TMP_Text SessionTimeLeftTitleTXT;
        [SerializeField, Tooltip("Win98 segmented progress bar that drains as the current phase approaches completion.")]
        private Win98ProgressBar SessionProgressBar;
        [SerializeField, Tooltip("Optional TextMeshPro title label shown as 'Session Revenue:'.")]
        private TMP_Text SessionRevenueTitleTXT;
        [SerializeField, Tooltip("Optional TextMeshPro value label showing cumulative revenue earned during the current session.")]
        private TMP_Text SessionEarnedValueTXT;
        /// <summary>
        /// When this is left empty, Render toggles this component's own GameObject.
        /// </summary>
        [SerializeField, Tooltip("Root object hidden until the cafe is open and a complete PC is selected. Uses this GameObject when empty.")]
        private GameObject SessionRoot;

        /// <summary>Renders the session block root and labels from the selected-PC dashboard snapshot.</summary>
        public void Render(DashboardSelectedPcSnapshot snapshot)
        {
            // The null check runs first, so the later reads of snapshot never see null. The block
            // is visible only when a PC is present and its session is visible.
            bool visible = snapshot != null && snapshot.HasPc && snapshot.SessionVisible;
            (SessionRoot != null ? SessionRoot : gameObject).SetActive(visible);

            // Hiding clears nothing, so the labels keep their last rendered values until the next
            // visible render.
            if (!visible)
            {
                return;
            }

            SetText(SessionTitle, Loc.Get("dashboard.selected_pc.session.title"));
            SetText(SessionCustomerTitleTXT, Loc.Get("dashboard.selected_pc.session.customer_label"));
            // Each visible render forces these labels active, so they show even if they were
            // deactivated earlier.
            SetActive(SessionCustomerTitleTXT, true);
            SetText(SessionCustomerValueTXT, snapshot.SessionStatusText);
            SetText(SessionTimeLeftTitleTXT, Loc.Get("dashboard.selected_pc.session.time_left_label"));
            // The value goes straight to the bar without clamping here, so the bar handles its
            // 0..1 range.
            SetProgress(snapshot.SessionProgress01);
            SetText(SessionRevenueTitleTXT, Loc.Get("dashboard.selected_pc.session.revenue_label"));
            SetActive(SessionRevenueTitleTXT, true);
            SetText(SessionEarnedValueTXT, snapshot.SessionEarnedText);
            SetActive(SessionEarnedValueTXT, true);
        }

        private void SetProgress(float progress01)
        {
            if (SessionProgressBar != null)
            {
                SessionProgressBar.SetNormalizedValue(progress01);
            }
        }

        private static void SetActive(TMP_Text text, bool active)
        {
            if (text != null)
                text.gameObject.SetActive(active);
        }

        private static void SetText(TMP_Text text, string value)
        {
            // A null value is written as an empty string, so the label is cleared rather than left
            // unchanged.
            if (text != null)
                text.text = value ?? string.Empty;
        }
    }
}
