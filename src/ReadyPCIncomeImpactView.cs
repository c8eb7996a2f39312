/*
 * Shows how buying a previewed Ready PC changes a target PC: a class/quality line, plus either a
 * three-value income breakdown (current, change, total) or, when any of those three labels is
 * unassigned, one income label that shows the total. Render reads a ReadyPCInstallPreviewModel,
 * turns old/new quality and income deltas into signs of -1, 0 or 1, and passes them to
 * RenderIncomeBreakdown. That method colours values through a localized template and places a
 * tinted, rotated arrow sprite beside changed values. Arrow objects are built lazily under their
 * labels and cached; income boost tooltips are attached to the current and total labels and reused
 * across calls.
 */
using UnityEngine;
using TMPro;
using InternetCafeIdle.Numbers;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class ReadyPCIncomeImpactView : MonoBehaviour
    {
        /// <summary>
        /// Rich-text colours passed to the impact result template: upgrade for a positive delta
        /// sign, downgrade for negative, neutral for zero.
        /// </summary>
        private const string CompareUpgradeColor = "#23834B";
        private const string CompareDowngradeColor = "#8B2E2E";
        private const string CompareNeutralColor = "#707070";
        /// <summary>
        /// When Loc.Format returns this key unchanged, FormatImpactResult treats the entry as
        /// missing and falls back to built-in colour and bold markup.
        /// </summary>
        private const string ImpactResultLocalizationKey = "pcstore.preview.impact_result";
        /// <summary>
        /// Width and height of the square arrow in UI units; half of it is used to centre the arrow
        /// beside the text.
        /// </summary>
        private const float DirectionArrowSize = 54f;
        private const float DirectionArrowTextGap = 0f;
        private const float IncomeTooltipMaxWidth = 1300f;

        /// <summary>
        /// Same RGB as the rich-text upgrade and downgrade colours, so the arrow fill matches the
        /// coloured value text.
        /// </summary>
        private static readonly Color32 CompareUpgradeArrowColor = new Color32(35, 131, 75, 255);
        private static readonly Color32 CompareDowngradeArrowColor = new Color32(139, 46, 46, 255);

        [SerializeField]
        [Tooltip("Root GameObject for this income impact group. Uses this GameObject when empty.")]
        private GameObject root;

        [SerializeField]
        [FormerlySerializedAs("incomeDeltaText")]
        [Tooltip("TextMeshPro label for the Ready PC quality/class summary line.")]
        private TMP_Text classValueText;

        [Header("Income Breakdown Values")]
        [SerializeField]
        [FormerlySerializedAs("currentIncomeText")]
        [Tooltip("Optional TextMeshPro value label for PC income before the previewed purchase.")]
        private TMP_Text currentIncomeValueText;

        [SerializeField]
        [FormerlySerializedAs("manualImpactText")]
        [Tooltip("TextMeshPro value label for signed income change when the breakdown is configured. Falls back to the total income summary until then.")]
        private TMP_Text incomeChangeValueText;

        [SerializeField]
        [FormerlySerializedAs("totalIncomeText")]
        [Tooltip("Optional TextMeshPro value label for total PC income after the previewed purchase.")]
        private TMP_Text totalIncomeValueText;

        [SerializeField]
        [Tooltip("Optional upward-pointing sprite used beside changed Class, Income Change, and Total Income values. Assign the same compare arrow used by tooltips.")]
        private Sprite compareArrowSprite;

        /// <summary>
        /// Created by EnsureDirectionArrows under their value labels; each stays null while its
        /// label is unassigned, and every helper that touches them accepts null.
        /// </summary>
        private DirectionArrowVisual classDirectionArrow;
        private DirectionArrowVisual incomeDirectionArrow;
        private DirectionArrowVisual totalIncomeDirectionArrow;
        /// <summary>
        /// Triggers last applied by SetIncomeBoostTooltips, kept so a later call can clear a
        /// trigger left on a label that is no longer its target.
        /// </summary>
        private TooltipTriggerView currentIncomeTooltip;
        private TooltipTriggerView totalIncomeTooltip;

        /// <summary>
        /// Arrows are built first so the hide below also switches them off, leaving the group
        /// hidden and empty until the first render.
        /// </summary>
        private void Awake()
        {
            EnsureDirectionArrows();
            SetVisible(false);
        }

        public void Render(ReadyPCInstallPreviewModel model)
        {
            // A missing offer or target hides and clears the whole group.
            if (model == null || !model.HasSelectedOffer || !model.HasTarget)
            {
                SetVisible(false);
                return;
            }

            // A target with no parts has no quality to compare against, so the class line gets no
            // colour or arrow; the income sign is still passed for the breakdown labels.
            if (!model.TargetHasAnyParts)
            {
                SetIncomeBreakdownValues(
                    FormatClassValue(model.NewClassText, model.NewOverallQualityText),
                    model.OldOutputIncomeText,
                    model.OutputIncomeDeltaText,
                    model.NewOutputIncomeText,
                    GetBigDoubleDeltaSign(model.OutputIncomeDelta));
                SetIncomeBoostTooltips(model.OldIncomeBoosts, model.NewIncomeBoosts);
                return;
            }

            SetIncomeBreakdownComparisonValues(
                FormatClassValue(model.NewClassText, model.NewOverallQualityText),
                GetQualityDeltaSign(model),
                model.OldOutputIncomeText,
                model.OutputIncomeDeltaText,
                model.NewOutputIncomeText,
                GetBigDoubleDeltaSign(model.OutputIncomeDelta));
            SetIncomeBoostTooltips(model.OldIncomeBoosts, model.NewIncomeBoosts);
        }

        /// <summary>
        /// With all three breakdown labels assigned, the current tooltip goes on the current value
        /// and the after tooltip on the total value. Otherwise the current tooltip is dropped and
        /// the after tooltip goes on the income change label, which in that mode shows the total
        /// income. A breakdown that is null or has no positive base income yields an empty body,
        /// which clears the tooltip. The after body gets the current breakdown so FormatTooltip can
        /// compare against it.
        /// </summary>
        public void SetIncomeBoostTooltips(PcIncomeBoostBreakdown current, PcIncomeBoostBreakdown after)
        {
            bool hasSplitIncomeValues = HasCompleteIncomeBreakdown();
            currentIncomeTooltip = ApplyIncomeTooltip(
                hasSplitIncomeValues ? currentIncomeValueText : null,
                currentIncomeTooltip,
                "pcstore.income_bonus.title.current",
                current != null && current.BaseIncome > BigDouble.Zero ? current.FormatTooltip(null) : null);
            totalIncomeTooltip = ApplyIncomeTooltip(
                hasSplitIncomeValues ? totalIncomeValueText : incomeChangeValueText,
                totalIncomeTooltip,
                "pcstore.income_bonus.title.after",
                after != null && after.BaseIncome > BigDouble.Zero ? after.FormatTooltip(current) : null);
        }

        /// <summary>
        /// Moves, creates or clears the tooltip trigger for one label and returns the trigger to
        /// cache. A cached trigger on another object, or one left with no label, is emptied and
        /// dropped first. An existing component on the label is reused; a new one is added only
        /// while the application is playing and only when there is text to show. The label is made
        /// a raycast target so pointer hover can reach the trigger.
        /// </summary>
        private static TooltipTriggerView ApplyIncomeTooltip(
            TMP_Text valueText,
            TooltipTriggerView trigger,
            string titleKey,
            string body)
        {
            if (trigger != null && (valueText == null || trigger.gameObject != valueText.gameObject))
            {
                trigger.SetTooltipContent(string.Empty, string.Empty);
                trigger = null;
            }

            if (valueText == null)
            {
                return null;
            }

            if (trigger == null)
            {
                trigger = valueText.GetComponent<TooltipTriggerView>();
            }

            if (trigger == null && string.IsNullOrEmpty(body))
            {
                return null;
            }

            if (trigger == null && Application.isPlaying)
            {
                trigger = valueText.gameObject.AddComponent<TooltipTriggerView>();
            }

            if (trigger == null)
            {
                return null;
            }

            valueText.raycastTarget = true;
            trigger.SetTooltipMaxWidth(IncomeTooltipMaxWidth);

            // An empty body leaves the trigger in place but blank, so the next call can refill it
            // without adding another component.
            if (string.IsNullOrEmpty(body))
            {
                trigger.SetTooltipContent(string.Empty, string.Empty);
            }
            else
            {
                trigger.SetTooltipContent(Loc.Get(titleKey), body);
            }

            return trigger;
        }

        /// <summary>
        /// Two-value mode without comparison: the breakdown-only labels are cleared, and the income
        /// text goes into the income change label with no colour or arrow.
        /// </summary>
        public void SetValues(string classValue, string incomeValue)
        {
            SetVisible(true);
            EnsureDirectionArrows();
            ClearIncomeBreakdownTexts();
            RenderImpactValue(classValueText, classDirectionArrow, classValue, 0, false);
            RenderImpactValue(incomeChangeValueText, incomeDirectionArrow, incomeValue, 0, false);
        }

        /// <summary>
        /// Same as SetValues, but both values are wrapped in the impact colour for their signs, and
        /// an arrow is shown for each non-zero sign.
        /// </summary>
        public void SetComparisonValues(string classValue, int classDeltaSign, string incomeValue, int incomeDeltaSign)
        {
            SetVisible(true);
            EnsureDirectionArrows();
            ClearIncomeBreakdownTexts();
            RenderImpactValue(classValueText, classDirectionArrow, classValue, classDeltaSign, true);
            RenderImpactValue(incomeChangeValueText, incomeDirectionArrow, incomeValue, incomeDeltaSign, true);
        }

        /// <summary>
        /// Breakdown without a class comparison; when all three income labels exist they still get
        /// colour and arrows from incomeDeltaSign.
        /// </summary>
        public void SetIncomeBreakdownValues(
            string classValue,
            string currentIncomeValue,
            string incomeChangeValue,
            string totalIncomeValue,
            int incomeDeltaSign)
        {
            RenderIncomeBreakdown(
                classValue,
                0,
                false,
                currentIncomeValue,
                incomeChangeValue,
                totalIncomeValue,
                incomeDeltaSign);
        }

        public void SetIncomeBreakdownComparisonValues(
            string classValue,
            int classDeltaSign,
            string currentIncomeValue,
            string incomeChangeValue,
            string totalIncomeValue,
            int incomeDeltaSign)
        {
            RenderIncomeBreakdown(
                classValue,
                classDeltaSign,
                true,
                currentIncomeValue,
                incomeChangeValue,
                totalIncomeValue,
                incomeDeltaSign);
        }

        /// <summary>
        /// Toggles root, or this object when root is unassigned. Hiding also blanks every label and
        /// arrow, so stale values never show if the group reappears before a full render.
        /// </summary>
        public void SetVisible(bool visible)
        {
            (root != null ? root : gameObject).SetActive(visible);

            if (!visible)
            {
                SetText(classValueText, string.Empty);
                SetText(incomeChangeValueText, string.Empty);
                SetText(currentIncomeValueText, string.Empty);
                SetText(totalIncomeValueText, string.Empty);
                SetArrowVisible(classDirectionArrow, false);
                SetArrowVisible(incomeDirectionArrow, false);
                SetArrowVisible(totalIncomeDirectionArrow, false);
            }
        }

        /// <summary>
        /// Shared core of both breakdown setters. The single incomeDeltaSign drives both the change
        /// and total labels, so their arrows always point the same way.
        /// </summary>
        private void RenderIncomeBreakdown(
            string classValue,
            int classDeltaSign,
            bool hasClassComparison,
            string currentIncomeValue,
            string incomeChangeValue,
            string totalIncomeValue,
            int incomeDeltaSign)
        {
            SetVisible(true);
            EnsureDirectionArrows();

            RenderImpactValue(
                classValueText,
                classDirectionArrow,
                classValue,
                classDeltaSign,
                hasClassComparison);

            // Fallback when any breakdown label is missing: the total income goes into the income
            // change label and is coloured only when the class line is compared.
            if (!HasCompleteIncomeBreakdown())
            {
                SetText(currentIncomeValueText, string.Empty);
                SetText(totalIncomeValueText, string.Empty);
                SetArrowVisible(totalIncomeDirectionArrow, false);
                RenderImpactValue(
                    incomeChangeValueText,
                    incomeDirectionArrow,
                    totalIncomeValue,
                    incomeDeltaSign,
                    hasClassComparison);
                return;
            }

            // Current income is the baseline, so it is written as plain text with no colour or
            // arrow.
            SetText(currentIncomeValueText, SafeImpactValue(currentIncomeValue));
            RenderImpactValue(incomeChangeValueText, incomeDirectionArrow, incomeChangeValue, incomeDeltaSign, true);
            RenderImpactValue(totalIncomeValueText, totalIncomeDirectionArrow, totalIncomeValue, incomeDeltaSign, true);
        }

        private void ClearIncomeBreakdownTexts()
        {
            SetText(currentIncomeValueText, string.Empty);
            SetText(totalIncomeValueText, string.Empty);
            SetArrowVisible(totalIncomeDirectionArrow, false);
        }

        /// <summary>
        /// All three labels must be assigned; the result also decides which label receives the
        /// after tooltip.
        /// </summary>
        private bool HasCompleteIncomeBreakdown()
        {
            return currentIncomeValueText != null && incomeChangeValueText != null && totalIncomeValueText != null;
        }

        private void EnsureDirectionArrows()
        {
            classDirectionArrow = EnsureDirectionArrow(classValueText, classDirectionArrow, "ClassDirectionArrow");
            incomeDirectionArrow = EnsureDirectionArrow(incomeChangeValueText, incomeDirectionArrow, "IncomeDirectionArrow");
            totalIncomeDirectionArrow = EnsureDirectionArrow(totalIncomeValueText, totalIncomeDirectionArrow, "TotalIncomeDirectionArrow");
        }

        /// <summary>
        /// Builds one arrow under valueText unless it is already built or the label is missing. The
        /// outer object holds an Image used as a Mask with its graphic hidden, so the assigned
        /// sprite only shapes the child Fill image. Tinting the fill therefore colours the arrow in
        /// the sprite's silhouette. The arrow is anchored at the label's right-middle and created
        /// inactive.
        /// </summary>
        private DirectionArrowVisual EnsureDirectionArrow(TMP_Text valueText, DirectionArrowVisual current, string objectName)
        {
            if (valueText == null || current != null)
            {
                return current;
            }

            GameObject arrowObject = new GameObject(objectName, typeof(RectTransform), typeof(Image), typeof(Mask));
            arrowObject.layer = valueText.gameObject.layer;
            arrowObject.transform.SetParent(valueText.rectTransform, false);

            RectTransform rectTransform = arrowObject.GetComponent<RectTransform>();
            rectTransform.anchorMin = new Vector2(1f, 0.5f);
            rectTransform.anchorMax = new Vector2(1f, 0.5f);
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.sizeDelta = new Vector2(DirectionArrowSize, DirectionArrowSize);

            Image maskImage = arrowObject.GetComponent<Image>();
            maskImage.raycastTarget = false;
            maskImage.preserveAspect = true;

            Mask mask = arrowObject.GetComponent<Mask>();
            mask.showMaskGraphic = false;

            GameObject fillObject = new GameObject("Fill", typeof(RectTransform), typeof(Image))
            {
                layer = valueText.gameObject.layer
            };
            fillObject.transform.SetParent(rectTransform, false);

            RectTransform fillRectTransform = fillObject.GetComponent<RectTransform>();
            fillRectTransform.anchorMin = Vector2.zero;
            fillRectTransform.anchorMax = Vector2.one;
            fillRectTransform.offsetMin = Vector2.zero;
            fillRectTransform.offsetMax = Vector2.zero;

            Image fillImage = fillObject.GetComponent<Image>();
            fillImage.raycastTarget = false;

            arrowObject.SetActive(false);
            return new DirectionArrowVisual(arrowObject, rectTransform, maskImage, fillImage);
        }

        private void RenderImpactValue(
            TMP_Text text,
            DirectionArrowVisual arrow,
            string value,
            int deltaSign,
            bool hasComparison)
        {
            string safeValue = SafeImpactValue(value);
            SetText(text, hasComparison ? FormatImpactResult(safeValue, deltaSign) : safeValue);

            // No arrow for plain values, zero change, no sprite, or a missing label or arrow; the
            // text has already been written above.
            if (!hasComparison || deltaSign == 0 || compareArrowSprite == null || arrow == null || text == null)
            {
                SetArrowVisible(arrow, false);
                return;
            }

            arrow.MaskImage.sprite = compareArrowSprite;
            arrow.FillImage.color = deltaSign > 0
                ? CompareUpgradeArrowColor
                : CompareDowngradeArrowColor;
            // The sprite points up; a downgrade rotates it 180 degrees so it points down.
            arrow.RectTransform.localEulerAngles = new Vector3(0f, 0f, deltaSign > 0 ? 0f : 180f);

            text.ForceMeshUpdate(true, true);
            // The text is measured after a forced mesh update so the width reflects the value just
            // written.
            float preferredTextWidth = Mathf.Max(0f, text.GetPreferredValues(text.text).x);
            float leftTextInset = Mathf.Max(0f, text.margin.z);
            float textCenterY = text.textBounds.center.y;
            float rectCenterY = text.rectTransform.rect.center.y;
            // textBounds can be NaN or infinite when there is nothing to measure; in that case the
            // arrow stays centred vertically on the label.
            float verticalOffset = float.IsNaN(textCenterY) || float.IsInfinity(textCenterY)
                ? 0f
                : textCenterY - rectCenterY;
            // X is measured leftward from the label's right edge: margin.z, then text width, gap
            // and half the arrow. Example: margin.z 10 and width 200 give -(10 + 200 + 0 + 27) =
            // -237, so the arrow centre sits 237 units left of the right edge.
            arrow.RectTransform.anchoredPosition = new Vector2(
                -(leftTextInset + preferredTextWidth + DirectionArrowTextGap + (DirectionArrowSize * 0.5f)),
                verticalOffset);
            SetArrowVisible(arrow, true);
        }

        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                text.text = value ?? string.Empty;
            }
        }

        private static string FormatImpactResult(string value, int deltaSign)
        {
            // The template receives the colour first and the value second.
            string color = GetImpactDeltaColor(deltaSign);
            string text = Loc.Format(ImpactResultLocalizationKey, color, value);
            return text != ImpactResultLocalizationKey
                ? text
                : $"<color={color}><b>{value}</b></color>";
        }

        private static string FormatClassValue(string classText, string qualityText)
        {
            string safeClass = SafeImpactValue(classText);
            // A blank quality or "-" leaves only the class text; a blank class itself becomes "-"
            // through SafeImpactValue.
            return string.IsNullOrWhiteSpace(qualityText) || qualityText == "-"
                ? safeClass
                : Loc.Format("pcstore.preview.class_quality_bracketed", safeClass, qualityText);
        }

        private static string SafeImpactValue(string value)
        {
            // Blank or whitespace text shows as "-", so labels are never empty while visible.
            return string.IsNullOrWhiteSpace(value) ? "-" : value;
        }

        private static int GetQualityDeltaSign(ReadyPCInstallPreviewModel model)
        {
            if (model == null)
            {
                return 0;
            }

            // Example: old 0.6 and new 0.8 give 0.2 and a sign of 1; equal values give 0.
            float qualityDelta = model.NewOverallQuality - model.OldOverallQuality;
            if (qualityDelta > 0f)
            {
                return 1;
            }

            return qualityDelta < 0f ? -1 : 0;
        }

        /// <summary>
        /// BigDouble counterpart of GetQualityDeltaSign, used for the income delta.
        /// </summary>
        private static int GetBigDoubleDeltaSign(BigDouble delta)
        {
            if (delta > BigDouble.Zero)
            {
                return 1;
            }

            return delta < BigDouble.Zero ? -1 : 0;
        }

        private static string GetImpactDeltaColor(int deltaSign)
        {
            if (deltaSign > 0)
            {
                return CompareUpgradeColor;
            }

            return deltaSign < 0 ? CompareDowngradeColor : CompareNeutralColor;
        }

        private static void SetArrowVisible(DirectionArrowVisual arrow, bool visible)
        {
            if (arrow != null)
            {
                arrow.Root.SetActive(visible);
            }
        }

        /// <summary>
        /// Handles to one arrow's parts: Root toggles visibility, RectTransform places and rotates
        /// it, MaskImage takes the sprite and FillImage takes the colour.
        /// </summary>
        private sealed class DirectionArrowVisual
        {
            public DirectionArrowVisual(
                GameObject root,
                RectTransform rectTransform,
                Image maskImage,
                Image fillImage)
            {
                Root = root;
                RectTransform = rectTransform;
                MaskImage = maskImage;
                FillImage = fillImage;
            }

            public GameObject Root { get; }

            public RectTransform RectTransform { get; }

            public Image MaskImage { get; }

            public Image FillImage { get; }
        }
    }
}
