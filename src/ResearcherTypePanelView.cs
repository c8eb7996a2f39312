using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Owned-researcher summary row for the AreaView boundary.
    /// Owns only visual labels; do not infer unlocks, hire affordability, prices,
    /// or entity spends from this row.
    /// </summary>
    public sealed class ResearcherTypePanelView : MonoBehaviour
    {
        bool warnedMissingReferences;
        [SerializeField]
        [Tooltip("Researcher type label.")]
        TMP_Text Type;
        [SerializeField]
        [Tooltip("Owned researcher count label.")]
        TMP_Text Count;
        [SerializeField]
        [Tooltip("Owned researcher output label.")]
        TMP_Text Output;

        /// <summary>
        /// Updates visuals only from AreaView's snapshot-derived values.
        /// It must not look up mutable state or change hire cost, unlock, count, output, or shell state.
        /// </summary>
        public void Refresh(string typeName, int count, string outputText)
        {
            WarnMissingReferences();

            SetText(Type, typeName);
            // Negative counts clamp to zero, so -2 shows as 0.
            SetText(Count, RegionalFormat.FormatInteger(Mathf.Max(0, count), true, null));
            SetText(Output, outputText);
        }

        /// <summary>
        /// This warns once, only when one of the three labels is unassigned.
        /// </summary>
        void WarnMissingReferences()
        {
            if (warnedMissingReferences)
            {
                return;
            }

            if (Type != null && Count != null && Output != null)
            {
                return;
            }

            warnedMissingReferences = true;
            Debug.LogWarning("ResearcherTypePanelView is missing one or more TMP references: Type, Count, Output.", this);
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
