/*
 * Shows the overall quality and income texts of the install preview, and only while a Ready PC
 * offer is selected. It starts hidden. Hiding also clears both labels, so stale values are not
 * shown when it reappears.
 */
using UnityEngine;
using TMPro;

namespace InternetCafeIdle
{
    public sealed class ReadyPCOutputView : MonoBehaviour
    {
        [SerializeField, Tooltip("Root GameObject for this Ready PC output group. Uses this GameObject when empty.")]
        private GameObject root;
        [SerializeField, Tooltip("TextMeshPro label for overall quality output.")]
        private TMP_Text overallQualityText;
        [SerializeField, Tooltip("TextMeshPro label for PC income output.")]
        private TMP_Text pcIncomeText;

        private void Awake()
        {
            SetVisible(false);
        }

        public void Render(ReadyPCInstallPreviewModel model)
        {
            // Hidden both when there is no model and when the model has no selected offer.
            if (model == null || !model.HasSelectedOffer)
            {
                SetVisible(false);
                return;
            }

            SetVisible(true);
            SetText(overallQualityText, model.OutputOverallQualityText);
            SetText(pcIncomeText, model.OutputRevenueText);
        }

        public void SetVisible(bool visible)
        {
            (root != null ? root : gameObject).SetActive(visible);
            if (!visible)
            {
                SetText(overallQualityText, string.Empty);
                SetText(pcIncomeText, string.Empty);
            }
        }

        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                // Null values are written as empty text.
                text.text = value ?? string.Empty;
            }
        }
    }
}
