/*
 * Fills one value row from a ReportsValue: the localized name, the localized type label, and
 * DisplayValue shown as given, with an icon chosen by value type. Labels are assigned only when
 * their text differs. The tooltip trigger gets the localized name as its title and the localized
 * tooltip text as its body.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// One registry value pane row: value type icon, name, type and data columns. The name cell
    /// carries a tooltip trigger: the value's name as a bold title and its explanation as the body.
    /// </summary>
    public sealed class ReportsValueRowView : MonoBehaviour
    {
        [SerializeField, Tooltip("Small value type icon at the start of the Name column.")]
        private Image iconImage = null;
        [SerializeField, Tooltip("Name column label.")]
        private TMP_Text nameText = null;
        [SerializeField, Tooltip("Type column label (REG_SZ, REG_DWORD, ...).")]
        private TMP_Text typeText = null;
        [SerializeField, Tooltip("Data column label.")]
        private TMP_Text dataText = null;
        [SerializeField, Tooltip("Tooltip trigger on the row. Its title is the value name, its body the value's tooltip text.")]
        private TooltipTriggerView tooltipTrigger = null;
        [SerializeField, Tooltip("Icon for REG_SZ values (regedit \"ab\" icon).")]
        private Sprite stringIconSprite = null;
        [SerializeField, Tooltip("Icon for REG_DWORD and REG_BINARY values (regedit binary icon).")]
        private Sprite binaryIconSprite = null;

        public void Render(ReportsValue value)
        {
            // A null value leaves the row showing whatever it showed before.
            if (value == null)
            {
                return;
            }

            string name = Loc.Get(value.NameLocKey);
            if (iconImage != null)
            {
                // String values get the string icon, and every other type gets the binary icon.
                iconImage.sprite = value.Type == ReportsValueType.String ? stringIconSprite : binaryIconSprite;
            }

            SetText(nameText, name);
            SetText(typeText, Loc.Get(value.TypeLocKey));
            SetText(dataText, value.DisplayValue);

            if (tooltipTrigger != null)
            {
                tooltipTrigger.SetTooltipContent(name, Loc.Get(value.TooltipLocKey));
            }
        }

        private static void SetText(TMP_Text label, string text)
        {
            if (label != null && !string.Equals(label.text, text, System.StringComparison.Ordinal))
            {
                label.text = text;
            }
        }
    }
}
