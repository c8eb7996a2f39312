/*
 * Shows a performance message and icon for a part-swap preview. Render with a delta maps Better,
 * Equal and Worse to their own icon and localized text, and any other value gets the select-target
 * prompt. Render with a model shows a blocked reason first, shows the unavailable text for a null
 * model or an Unknown delta, and otherwise passes the delta on. The icon is kept from taking
 * raycasts.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class PCPartsInformationView : MonoBehaviour
    {
        /// <summary>
        /// Localization keys passed to Loc.Get; only the select-target key is used for values
        /// outside the three known deltas.
        /// </summary>
        private const string ImprovedTextKey = "pcstore.preview.performance.improved";
        private const string UnchangedTextKey = "pcstore.preview.performance.unchanged";
        private const string DecreasedTextKey = "pcstore.preview.performance.decreased";
        private const string SelectTargetTextKey = "pcstore.preview.performance.select_target";
        private const string UnavailableTextKey = "pcstore.preview.performance.unavailable";

        [SerializeField]
        [Tooltip("Optional information icon image.")]
        private Image Info_IMG;

        [SerializeField]
        [Tooltip("TextMeshPro label for the performance information message.")]
        private TMP_Text Info_TXT;

        [SerializeField]
        [Tooltip("Icon used when the selected part improves performance.")]
        private Sprite betterIcon;

        [SerializeField]
        [Tooltip("Icon used when the selected part keeps performance equal.")]
        private Sprite equalIcon;

        [SerializeField]
        [Tooltip("Icon used when the selected part decreases performance.")]
        private Sprite worseIcon;

        private void Awake()
        {
            // Keeps the icon from taking raycasts even before any Render call.
            ConfigureDecorativeRaycasts();
        }

        public void Render(PcPartsPerformanceDelta delta)
        {
            switch (delta)
            {
                case PcPartsPerformanceDelta.Better:
                    SetIcon(betterIcon);
                    SetText(Info_TXT, Loc.Get(ImprovedTextKey));
                    break;
                case PcPartsPerformanceDelta.Equal:
                    SetIcon(equalIcon);
                    SetText(Info_TXT, Loc.Get(UnchangedTextKey));
                    break;
                case PcPartsPerformanceDelta.Worse:
                    SetIcon(worseIcon);
                    SetText(Info_TXT, Loc.Get(DecreasedTextKey));
                    break;
                // Unknown and any unlisted value both fall here.
                default:
                    SetIcon(equalIcon);
                    SetText(Info_TXT, Loc.Get(SelectTargetTextKey));
                    break;
            }
        }

        public void Render(PcPartsInstallPreviewModel model)
        {
            if (model == null)
            {
                RenderUnavailable();
                return;
            }

            // The blocked reason is shown as given, without localization, and takes priority over
            // the performance delta.
            if (!string.IsNullOrWhiteSpace(model.BlockedReasonText))
            {
                SetIcon(equalIcon);
                SetText(Info_TXT, model.BlockedReasonText);
                return;
            }

            // From a model, Unknown shows the unavailable text. Render(delta) alone would show
            // the select-target prompt.
            if (model.PerformanceDelta == PcPartsPerformanceDelta.Unknown)
            {
                RenderUnavailable();
                return;
            }

            Render(model.PerformanceDelta);
        }

        private void RenderUnavailable()
        {
            SetIcon(equalIcon);
            SetText(Info_TXT, Loc.Get(UnavailableTextKey));
        }

        /// <summary>
        /// A null sprite disables the image instead of drawing it with no sprite; raycasts are
        /// turned off again on every call.
        /// </summary>
        private void SetIcon(Sprite icon)
        {
            if (Info_IMG == null)
            {
                return;
            }

            Info_IMG.sprite = icon;
            Info_IMG.enabled = icon != null;
            Info_IMG.raycastTarget = false;
        }

        private void ConfigureDecorativeRaycasts()
        {
            if (Info_IMG != null)
            {
                Info_IMG.raycastTarget = false;
            }
        }

        private static void SetText(TMP_Text text, string value)
        {
            // A missing label is skipped, and null text becomes empty.
            if (text != null)
            {
                text.text = value ?? string.Empty;
            }
        }
    }
}
