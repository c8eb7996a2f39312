using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Mixed hire-row boundary with ResearchPanelView.
    /// Owns visual labels and HireButton component reference only.
    /// ResearchPanelView still owns hire cost and purchase inputs.
    /// ResearcherAreaView may read HireButton for panel-owned one-click hire wiring.
    /// </summary>
    public sealed class ResearcherHireRowView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Button used to hire this researcher type.")]
        Button hireButton;

        [SerializeField]
        [Tooltip("TextMeshPro price label for this hire row.")]
        TMP_Text priceText;

        [SerializeField]
        [Tooltip("Optional TextMeshPro row title label.")]
        TMP_Text titleText;

        public Button HireButton => hireButton;

        /// <summary>
        /// Refreshes the visual text and interactable state.
        /// Do not mutate hire cost, currency, counts, or unlocks here.
        /// </summary>
        public void Refresh(string title, string price, bool interactable)
        {
            SetText(titleText, title);
            SetText(priceText, price);

            if (hireButton != null)
            {
                hireButton.interactable = interactable;
            }
        }

        static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                text.text = value ?? string.Empty;
            }
        }
    }
}
