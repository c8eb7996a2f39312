using TMPro;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Owns a single included-part name/value row in the Dashboard selected PC details panel.
    /// </summary>
    public sealed class DashboardPartRowView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("TextMeshPro label for the included part type.")]
        private TMP_Text PartType_TXT = null;

        [SerializeField]
        [Tooltip("TextMeshPro label for the included part display name.")]
        private TMP_Text PartName_TXT = null;

        /// <summary>
        /// Refreshes the row text values.
        /// </summary>
        /// <param name="partType">Display label for the included part type.</param>
        /// <param name="partName">Display name for the included part.</param>
        public void Refresh(string partType, string partName)
        {
            SetText(PartType_TXT, partType);
            SetText(PartName_TXT, partName);
        }

        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                // A null value clears the label instead of leaving old text, and labels that are
                // not assigned are skipped.
                text.text = value ?? string.Empty;
            }
        }
    }
}
