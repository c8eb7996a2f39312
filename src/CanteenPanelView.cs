/*
 * Declares the Canteen line panel's Editor-wired references and tuning values: the menu list's row
 * template and status bar, the selected item's icon, texts, tooltips, stat rows and Buy / Upgrade
 * button, the till and journal readouts, the per-item icons, the colours and two refresh
 * intervals. The class declares only serialized fields, no methods. Every field is private and
 * gets its value through Unity serialization from the scene or prefab, so renaming a field drops
 * the value already assigned in the Editor.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// The Canteen line's UI, wired in the Editor: the menu list with its status bar, the selected item's details
    /// with its stat rows and Buy / Upgrade button, the till readouts and the sales journal.
    /// </summary>
    public sealed class CanteenPanelView : MonoBehaviour
    {
        /// <summary>
        /// Pairs a catalog key with its sprite. Serializable lets Unity show and save an array of
        /// these in the Inspector. Keys are plain strings, so a mistyped key is not caught at
        /// compile time.
        /// </summary>
        [Serializable]
        struct ItemIcon
        {
            [Tooltip("Catalog key of the item, for example Tea or PizzaSlice.")]
            public string itemKey;
            [Tooltip("24x24 item icon.")]
            public Sprite icon;
        }

        [Header("Menu list")]
        [SerializeField]
        [Tooltip("Disabled menu row used as the template for every catalog item. Clones stack below its position.")]
        CanteenItemRowView rowTemplate;
        [SerializeField]
        [Tooltip("Status bar label under the menu list.")]
        TMP_Text statusText;

        [Header("Selected item")]
        [SerializeField]
        [Tooltip("Large icon of the selected item.")]
        Image detailsIcon;
        [SerializeField]
        [Tooltip("Selected item name.")]
        TMP_Text detailsNameText;
        [SerializeField]
        [Tooltip("Selected item level line.")]
        TMP_Text detailsLevelText;
        [SerializeField]
        [Tooltip("Tooltip trigger on the selected item header, with the item description.")]
        TooltipTriggerView detailsHeaderTooltip;
        [SerializeField]
        [Tooltip("Selected item description paragraph.")]
        TMP_Text detailsDescriptionText;
        [SerializeField]
        [Tooltip("Buy chance value label.")]
        TMP_Text chanceValueText;
        [SerializeField]
        [Tooltip("Revenue now --> after the next level value label.")]
        TMP_Text revenueValueText;
        [SerializeField]
        [Tooltip("All-time sales value label.")]
        TMP_Text soldValueText;
        [SerializeField]
        [Tooltip("Tooltip trigger on the Buy chance row.")]
        TooltipTriggerView chanceTooltip;
        [SerializeField]
        [Tooltip("Tooltip trigger on the Revenue row.")]
        TooltipTriggerView revenueTooltip;
        [SerializeField]
        [Tooltip("Tooltip trigger on the Sold row.")]
        TooltipTriggerView soldTooltip;
        [SerializeField]
        [Tooltip("Shown where the stat rows are while the selected item is locked by research: which research adds it.")]
        TMP_Text lockedInfoText;
        [SerializeField]
        [Tooltip("Buy / Upgrade button of the selected item.")]
        Button buyButton;
        [SerializeField]
        [Tooltip("Buy / Upgrade button label with the price.")]
        TMP_Text buyButtonText;

        [Header("Till")]
        [SerializeField]
        [Tooltip("Till readout: Canteen money per second over the last minute.")]
        TMP_Text tillRevenueText;
        [SerializeField]
        [Tooltip("Till readout: Canteen sales in the last minute.")]
        TMP_Text tillSalesText;
        [SerializeField]
        [Tooltip("Till readout: all money the Canteen has ever taken.")]
        TMP_Text tillTotalText;
        [SerializeField]
        [Tooltip("Tooltip trigger on the till.")]
        TooltipTriggerView tillTooltip;

        [Header("Journal")]
        [SerializeField]
        [Tooltip("Receipt column with the game time of each recent sale, newest first.")]
        TMP_Text journalTimeText;
        [SerializeField]
        [Tooltip("Receipt column with the item name of each recent sale, or the empty-state line.")]
        TMP_Text journalItemText;
        [SerializeField]
        [Tooltip("Receipt column with the amount of each recent sale.")]
        TMP_Text journalAmountText;
        [SerializeField]
        [Tooltip("Grey line centred on the receipt paper while there are no sales. Optional; without it the line goes in the item column.")]
        TMP_Text journalEmptyText;
        [SerializeField]
        [Tooltip("Tooltip trigger on the journal.")]
        TooltipTriggerView journalTooltip;

        /// <summary>
        /// Starts as an empty array rather than null, so a freshly added component holds zero icons
        /// until the Inspector fills it.
        /// </summary>
        [SerializeField]
        [Tooltip("Icon of each catalog item, matched by key.")]
        ItemIcon[] itemIcons = Array.Empty<ItemIcon>();
        /// <summary>
        /// Also starts as an empty array. It holds whole GameObjects, so each row's label and value
        /// are grouped under one object.
        /// </summary>
        [SerializeField]
        [Tooltip("Stat rows (Buy chance, Revenue, Sold) hidden while the selected item is locked by research.")]
        GameObject[] statRows = Array.Empty<GameObject>();

        [Header("Look")]
        [SerializeField]
        [Tooltip("Text colour of enabled labels.")]
        Color normalTextColor = Color.black;
        /// <summary>
        /// The default is a fully opaque mid grey (0.5 on each channel, alpha 1), distinct from the
        /// black used for normal text.
        /// </summary>
        [SerializeField]
        [Tooltip("Text colour of the disabled Buy / Upgrade button and locked details.")]
        Color disabledTextColor = new Color(0.5f, 0.5f, 0.5f, 1.0f);
        /// <summary>
        /// The default tint is white with alpha 0.35. An Image multiplies its sprite by this
        /// colour, so the sprite keeps its own colours and is drawn at about a third of full
        /// opacity.
        /// </summary>
        [SerializeField]
        [Tooltip("Icon tint of a selected item that is still locked by research.")]
        Color lockedIconColor = new Color(1.0f, 1.0f, 1.0f, 0.35f);

        /// <summary>
        /// The Min attribute only limits what the Inspector accepts, here no less than 0.1 seconds.
        /// A script could still assign a lower value.
        /// </summary>
        [SerializeField]
        [Tooltip("Seconds between refreshes while the panel is open. Canteen events also refresh it right away.")]
        [Min(0.1f)]
        float refreshIntervalSeconds = 1.0f;
        /// <summary>
        /// Unlike the refresh interval, 0 is allowed here. With the default of 0.25 seconds, at
        /// most four wallet-caused refreshes fit into one second.
        /// </summary>
        [SerializeField]
        [Tooltip("Minimum seconds between refreshes caused by wallet changes (Buy button affordability).")]
        [Min(0)]
        float walletRefreshIntervalSeconds = 0.25f;
    }
}
