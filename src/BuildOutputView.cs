/*
 * Shows overall quality and PC income texts from a preview model. It hides the group when there is
 * no model or the model says not to show build output, and the group starts hidden in Awake.
 */
using TMPro;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class BuildOutputView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Root GameObject for this Build output group. Uses this GameObject when empty.")]
        private GameObject root;

        [SerializeField]
        [Tooltip("TextMeshPro label for overall quality output.")]
        private TMP_Text overallQualityText;

        [SerializeField]
        [Tooltip("TextMeshPro label for PC income output.")]
        private TMP_Text pcIncomeText;

        private void Awake()
        {
            SetVisible(false);
        }

        public void Render(BuildPreviewModel model)
        {
            if (model == null || !model.ShouldShowBuildOutput)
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
            // Falls back to this component's own GameObject when no root is assigned.
            GameObject target = root != null ? root : gameObject;
            target.SetActive(visible);
            // Hiding also clears both labels, so stale text never appears if the group is
            // activated again before the next Render.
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
                text.text = value ?? string.Empty;
            }
        }
    }
}
