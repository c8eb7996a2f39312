/*
 * Sets the localized Modify PC label and keeps its button non-interactable on every render. The
 * snapshot passed to Render is not read.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class SelectedPcModifyPcView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Modify PC button. Disabled until PCStore target handoff exists.")]
        private Button ModifyPC_BTN;
        [SerializeField]
        [Tooltip("TextMeshPro label for Modify PC button.")]
        private TMP_Text ModifyPC_TXT;

        public void Render(DashboardSelectedPcSnapshot snapshot)
        {
            SetText(ModifyPC_TXT, Loc.Get("dashboard.selected_pc.modify_pc"));
            if (ModifyPC_BTN != null)
            {
                // Interactable is forced off on each call, so any change made elsewhere is undone
                // by the next render.
                ModifyPC_BTN.interactable = false;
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
