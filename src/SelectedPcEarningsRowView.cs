/*
 * Shows one earnings row. Render copies a snapshot's title, rate and total strings into three
 * TextMeshPro labels and stops the optional icon from taking raycasts. ResolveReferences runs on
 * Awake, on OnValidate and before each render. It scans child labels by object name and fills the
 * title and rate labels only when they are unassigned. The total label and the icon come only from
 * serialized fields.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class SelectedPcEarningsRowView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Optional icon image for this earnings row.")]
        private Image EarningsIMG;
        [SerializeField]
        [Tooltip("TextMeshPro label for the earnings row title.")]
        private TMP_Text EarningsTitleTXT;
        [SerializeField]
        [Tooltip("TextMeshPro label for the earnings rate value.")]
        private TMP_Text EarningsRateValueTXT;
        [SerializeField]
        [Tooltip("TextMeshPro label for the earnings total value.")]
        private TMP_Text EarningsTotalValueTXT;

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnValidate()
        {
            ResolveReferences();
        }

        public void Render(SelectedPcEarningsRowSnapshot row)
        {
            // Resolving again here lets Render find its labels even if it is called before Awake
            // has run on this object.
            ResolveReferences();

            if (EarningsIMG != null)
            {
                EarningsIMG.raycastTarget = false;
            }

            SetText(EarningsTitleTXT, row.Title);
            SetText(EarningsRateValueTXT, row.RateValue);
            SetText(EarningsTotalValueTXT, row.TotalValue);
        }

        private void ResolveReferences()
        {
            // The true argument includes inactive children. Fields that are already assigned are
            // never overwritten by the scan.
            TMP_Text[] labels = GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < labels.Length; i++)
            {
                TMP_Text label = labels[i];
                if (label == null)
                {
                    continue;
                }

                string objectName = label.gameObject.name;
                if (EarningsTitleTXT == null && ContainsName(objectName, "Title"))
                {
                    EarningsTitleTXT = label;
                    // Moving on to the next label here stops a single label whose name contains
                    // both "Title" and "Rate" from filling both fields.
                    continue;
                }

                if (EarningsRateValueTXT == null && ContainsName(objectName, "Rate"))
                {
                    EarningsRateValueTXT = label;
                }
            }
        }

        private static bool ContainsName(string objectName, string value)
        {
            // This is a case-insensitive substring match, so an object named "EarningsRATE_TXT"
            // matches "Rate". Null or empty names never match.
            return !string.IsNullOrEmpty(objectName)
                && objectName.IndexOf(value, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                // A null value is written as an empty string.
                text.text = value ?? string.Empty;
            }
        }
    }
}
