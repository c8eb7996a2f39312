using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Researcher hire row for AreaView.
    /// Owns the loose staff hire row's unity references and labels.
    /// Does not own hire cost, currency spend, research completion, or unlock state.
    /// </summary>
    public sealed class ResearcherHirePanelView : MonoBehaviour
    {
        /// <summary>
        /// Set after the first warning, so the log fires once per instance.
        /// </summary>
        bool warnedMissingReferences;
        [SerializeField]
        [Tooltip("Optional intern preview image.")]
        Image IMG;
        [SerializeField]
        [Tooltip("Researcher hire display name label.")]
        TMP_Text Name;
        [SerializeField]
        [Tooltip("Button used to hire an intern.")]
        Button HireInternBTN;
        [SerializeField]
        [Tooltip("TextMeshPro price label for the intern hire button.")]
        TMP_Text HireInternPriceTXT;

        public Button HireButton => HireInternBTN;

        /// <summary>
        /// Updates the hire row from AreaView's precomputed research/hire snapshot.
        /// Affordability and hire cost are computed by the caller.
        /// </summary>
        public void Refresh(string displayName, string priceText, bool canHire)
        {
            WarnMissingReferences();
            SetText(Name, displayName);
            SetText(HireInternPriceTXT, priceText);

            if (HireInternBTN != null)
            {
                HireInternBTN.interactable = canHire;
            }

            // Turned off on every refresh, so the preview image never takes pointer hits meant for
            // the row.
            if (IMG != null)
            {
                IMG.raycastTarget = false;
            }
        }

        /// <summary>
        /// Adds the command callback to the hire button once, replacing an earlier
        /// registration of the same callback; this area must not mutate purchase state.
        /// </summary>
        public void AddHireListener(UnityEngine.Events.UnityAction action)
        {
            // A missing button or a null action is ignored rather than logged.
            if (HireInternBTN == null || action == null)
            {
                return;
            }

            HireInternBTN.onClick.RemoveListener(action);
            HireInternBTN.onClick.AddListener(action);
        }

        public void RemoveHireListener(UnityEngine.Events.UnityAction action)
        {
            if (HireInternBTN != null && action != null)
            {
                HireInternBTN.onClick.RemoveListener(action);
            }
        }

        /// <summary>
        /// This warns only when Name, the button or the price label is missing, because IMG is
        /// optional.
        /// </summary>
        void WarnMissingReferences()
        {
            if (warnedMissingReferences)
            {
                return;
            }

            if (Name != null && HireInternBTN != null && HireInternPriceTXT != null)
            {
                return;
            }

            warnedMissingReferences = true;
            Debug.LogWarning("ResearcherHirePanelView is missing one or more references: Name, HireInternBTN, HireInternPriceTXT.", this);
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
