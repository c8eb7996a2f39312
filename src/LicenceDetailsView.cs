/*
 * Fills the Details page for one licence title from a LicenceService: header texts and disc,
 * bonus, requirements, income impact, edition cards and the Play button. Initialize wires the
 * cards' buy action and the Play action, and aligns the Play button once. Render then reads every
 * value fresh from the service on each call and hands each section to its own private renderer.
 * Each UI reference is skipped when it is unassigned. Internal accessors expose rects for tutorial
 * highlighting and the Play button for debugging.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Details page for the selected licence title.
    /// Shows the title's disc image (large disc when owned, slot when not), its name, owned
    /// edition, bonus, requirements, income impact and the edition cards. The host passes the
    /// selected title's disc and slot sprites to Render, so this script stays generic.
    /// </summary>
    public sealed class LicenceDetailsView : MonoBehaviour
    {
        [Header("Header")]
        [SerializeField]
        [Tooltip("Window title bar label.")]
        private TMP_Text titleBarText;

        [SerializeField]
        [Tooltip("Large disc image. Shows the empty slot while the title is not owned.")]
        private Image discImage;

        [SerializeField]
        [Tooltip("Title name label.")]
        private TMP_Text nameText;

        [SerializeField]
        [Tooltip("Owned edition label.")]
        private TMP_Text editionText;

        [SerializeField]
        [Tooltip("Current (or Shareware preview) bonus label.")]
        private TMP_Text bonusText;

        [Header("Requirements")]
        [SerializeField]
        [Tooltip("Required PC class value label.")]
        private TMP_Text pcClassValueText;

        /// <summary>
        /// Receives a value from 0 to 100 in RenderRequirements.
        /// </summary>
        [SerializeField]
        [Tooltip("Required Quality bar, full at PcOverallVisualLevelClassifier.FullProgressQuality.")]
        private Win98SegmentedProgressBar qualityBar;

        [SerializeField]
        [Tooltip("Tooltip trigger on the Requirements group.")]
        private TooltipTriggerView requirementsTooltip;

        [Header("Income Impact")]
        [SerializeField]
        [Tooltip("Cafe income value label.")]
        private TMP_Text cafeIncomeValueText;

        [SerializeField]
        [Tooltip("Supported PCs value label.")]
        private TMP_Text supportedPcsValueText;

        [SerializeField]
        [Tooltip("Income effect value label.")]
        private TMP_Text incomeEffectValueText;

        [SerializeField]
        [Tooltip("Total effect value label.")]
        private TMP_Text totalEffectValueText;

        [SerializeField]
        [Tooltip("Tooltip trigger on the Cafe income row.")]
        private TooltipTriggerView cafeIncomeTooltip;

        [SerializeField]
        [Tooltip("Tooltip trigger on the Supported PCs row.")]
        private TooltipTriggerView supportedPcsTooltip;

        [SerializeField]
        [Tooltip("Tooltip trigger on the Income effect row.")]
        private TooltipTriggerView incomeEffectTooltip;

        [SerializeField]
        [Tooltip("Tooltip trigger on the Total effect row.")]
        private TooltipTriggerView totalEffectTooltip;

        [Header("Editions")]
        [SerializeField]
        [Tooltip("Edition cards, one per edition.")]
        private LicenceEditionCardView[] editionCards = Array.Empty<LicenceEditionCardView>();

        [Header("Play")]
        [SerializeField]
        [Tooltip("Starts the selected title's game. Shown only while the title has a playable game and is owned in any edition. Optional.")]
        private Button playButton;

        [SerializeField]
        [Tooltip("Play button label.")]
        private TMP_Text playLabel;

        /// <summary>
        /// Set by Initialize. While it is null, Play clicks do nothing.
        /// </summary>
        private Action playCallback;

        /// <summary>Debug handle into the Details page. Null when absent.</summary>
        internal Button DebugPlayButton => playButton;

        /// <summary>Tutorial highlight targets. Null when absent.</summary>
        internal RectTransform TutorialRequirementsTarget =>
            requirementsTooltip != null ? requirementsTooltip.transform as RectTransform : null;

        /// <summary>
        /// Returns null while the button is hidden, so a tutorial is never pointed at an inactive
        /// Play button.
        /// </summary>
        internal RectTransform TutorialPlayButtonTarget =>
            playButton != null && playButton.gameObject.activeInHierarchy
                ? playButton.transform as RectTransform
                : null;

        /// <summary>
        /// Appends every active edition card's rect transform to <paramref name="into"/>.
        /// </summary>
        internal void CollectTutorialEditionCardTargets(List<RectTransform> into)
        {
            // Only cards active in the hierarchy are added, in array order. The list is appended
            // to and not cleared, so clearing it is up to the caller.
            for (int i = 0; i < editionCards.Length; i++)
            {
                LicenceEditionCardView card = editionCards[i];
                if (card != null && card.gameObject.activeInHierarchy)
                {
                    if (card.transform is RectTransform rect)
                    {
                        into.Add(rect);
                    }
                }
            }
        }

        public void Initialize(Action onBuyNextEdition, Action onPlay)
        {
            // Every non-null card gets the same action with no edition or title passed along, so
            // which purchase it makes is decided by the host.
            for (int i = 0; i < editionCards.Length; i++)
            {
                if (editionCards[i] != null)
                {
                    editionCards[i].Initialize(onBuyNextEdition);
                }
            }

            playCallback = onPlay;
            if (playButton != null)
            {
                // Removing before adding keeps a repeated Initialize from registering the handler
                // twice.
                playButton.onClick.RemoveListener(HandlePlayClicked);
                playButton.onClick.AddListener(HandlePlayClicked);
            }

            // Alignment happens only here. Later layout changes to either rect are not followed.
            AlignPlayButtonWithBonusLine();
        }

        /// <summary>
        /// Vertically centres the Play button on the bonus line when both share a parent and
        /// a single vertical anchor.
        /// </summary>
        private void AlignPlayButtonWithBonusLine()
        {
            RectTransform playRect = playButton != null
                ? playButton.transform as RectTransform : null;
            RectTransform bonusRect = bonusText != null ? bonusText.rectTransform : null;
            // The adjustment runs only when both rects share a parent and the same single vertical
            // anchor. In that case their anchoredPosition.y values are measured from the same line
            // and can be compared directly. In every other layout the button is left alone.
            if (playRect == null
                || bonusRect == null
                || playRect.parent != bonusRect.parent
                || playRect.anchorMin.y != playRect.anchorMax.y
                || bonusRect.anchorMin.y != bonusRect.anchorMax.y
                || playRect.anchorMin.y != bonusRect.anchorMin.y)
            {
                return;
            }

            // Converts a pivot-based position to a centre with centre = y + (0.5 - pivot.y) *
            // height, then solves the same formula for the button. Example: a bonus line at y -40
            // with pivot 0.5 has its centre at -40. A Play button 30 tall with pivot 1 is placed
            // at -40 - (-0.5 * 30) = -25, which puts its centre at -40.
            float bonusCenter = bonusRect.anchoredPosition.y
                + ((0.5f - bonusRect.pivot.y) * bonusRect.sizeDelta.y);
            float playY = bonusCenter - ((0.5f - playRect.pivot.y) * playRect.sizeDelta.y);
            // The write is skipped when the button is already aligned within float tolerance.
            if (!Mathf.Approximately(playRect.anchoredPosition.y, playY))
            {
                playRect.anchoredPosition = new Vector2(playRect.anchoredPosition.x, playY);
            }
        }

        public void Render(
            LicenceService licences,
            LicenceTitleDefinition title,
            Sprite disc,
            Sprite slot,
            bool canPlay,
            string playLabelKey = "licences.window.play")
        {
            // Without a service or title, nothing is updated and the page keeps whatever it last
            // showed.
            if (licences == null || title == null)
            {
                return;
            }

            string key = title.Key;
            string titleName = Loc.Get(title.NameKey);
            // An owned edition of 0 means not owned. Higher values are the edition number owned.
            int ownedEdition = licences.GetOwnedEdition(key);
            bool owned = ownedEdition > 0;

            SetText(titleBarText, titleName);
            SetText(nameText, titleName);

            if (discImage != null)
            {
                // A null sprite leaves the current image in place instead of blanking it.
                Sprite target = owned ? disc : slot;
                if (target != null && discImage.sprite != target)
                {
                    discImage.sprite = target;
                }
            }

            SetText(editionText, owned
                ? Loc.Get(LicenceBalance.GetEditionNameKey(ownedEdition))
                : Loc.Get("licences.window.not_owned"));

            // Shareware previews its bonus while the title is not owned.
            float bonus = licences.GetEditionBonus(
                key, owned ? ownedEdition : 1);
            // Owned bestsellers use the bestseller string, and every other case uses the plain
            // income string. In both cases the bonus fraction is multiplied by 100 before
            // formatting, so 0.25 is passed as 25.
            SetText(
                bonusText,
                owned && licences.IsBestseller(key)
                    ? Loc.Format(
                        "licences.bonus.bestseller",
                        RegionalFormat.FormatPercent(bonus * 100d, 0, 0))
                    : FormatBonus(bonus));

            // The same owned flag and owned edition are passed on, so the impact section and the
            // edition cards agree with the header.
            RenderRequirements(licences, title);
            RenderImpact(licences, title, owned);
            RenderEditions(licences, title, ownedEdition);
            RenderPlay(canPlay, playLabelKey);
        }

        private void RenderPlay(bool canPlay, string labelKey)
        {
            if (playButton == null)
            {
                return;
            }

            // Visibility follows canPlay alone. This method does not check ownership itself.
            if (playButton.gameObject.activeSelf != canPlay)
            {
                playButton.gameObject.SetActive(canPlay);
            }

            // A null or empty key falls back to the default Play label key.
            SetText(playLabel, Loc.Get(
                string.IsNullOrEmpty(labelKey) ? "licences.window.play" : labelKey));
        }

        private void HandlePlayClicked()
        {
            playCallback?.Invoke();
        }

        private void RenderRequirements(LicenceService licences, LicenceTitleDefinition title)
        {
            // Kept in a local because the tooltip below shows the same class name.
            string requiredClass = licences.GetRequirementClassName(title.Key);
            SetText(pcClassValueText, requiredClass);

            if (qualityBar != null)
            {
                // The required quality is divided by 209 and clamped before scaling to 100. So 100
                // fills about 47.8, and any value from 209 up fills the bar.
                qualityBar.SetValue(Mathf.Clamp01(title.RequiredQuality / 209f) * 100f);
            }

            if (requirementsTooltip != null)
            {
                requirementsTooltip.SetTooltipContent(
                    Loc.Get("licences.requirements.title"),
                    WithSoftwareRendering(
                        licences,
                        title,
                        Loc.Format(
                            "licences.requirements.tooltip",
                            RegionalFormat.FormatInteger(title.RequiredQuality, true),
                            requiredClass)));
            }
        }

        private void RenderImpact(LicenceService licences, LicenceTitleDefinition title, bool isOwned)
        {
            string key = title.Key;
            // Current cafe income per second. Whether it counts as the figure with or without this
            // title depends on ownership.
            BigDouble baseline = licences.GetCafeCustomerIncomePerSecond();
            BigDouble without;
            BigDouble with;
            if (isOwned)
            {
                // "The title's effect": baseline including it, against baseline without.
                without = licences.GetCafeCustomerIncomePerSecondWithout(key);
                with = baseline;
            }
            else
            {
                // Projected effect of buying the first edition.
                without = baseline;
                with = licences.GetCafeCustomerIncomePerSecondWithEdition(
                    key, 1);
            }

            // Clamped at zero, so a with-figure below the without-figure shows no change rather
            // than a negative delta.
            BigDouble incomeDelta = BigDouble.Max(BigDouble.Zero, with - without);
            // The percentage is relative to income without the title, and zero income shows 0
            // instead of dividing by zero. Example: 200/s without and 230/s with gives a delta of
            // 30 and 15%.
            double totalIncomeDeltaPercent =
                without > BigDouble.Zero ? BigDouble.Divide(incomeDelta, without).ToDouble() * 100.0 : 0d;

            SetText(
                cafeIncomeValueText,
                Loc.Format(
                    "licences.impact.cafe_income.value",
                    BigDoubleFormatter.FormatMoneyPerSecond(without),
                    BigDoubleFormatter.FormatMoneyPerSecond(with)));
            // Shows how many PCs support this title out of the cafe's total PC count.
            SetText(
                supportedPcsValueText,
                Loc.Format(
                    "licences.supported_count",
                    RegionalFormat.FormatInteger(licences.GetSupportedPcCount(key), true),
                    RegionalFormat.FormatInteger(licences.TotalPcCount, true)));
            SetText(
                incomeEffectValueText,
                BigDoubleFormatter.FormatSignedMoneyPerSecond(incomeDelta));
            SetText(
                totalEffectValueText,
                Loc.Format(
                    "licences.impact.total_effect.value",
                    RegionalFormat.FormatPercent(totalIncomeDeltaPercent, 0, 1)));

            // Each impact tooltip picks its owned or not-owned text from isOwned, so the
            // explanation matches which figure is the projection.
            SetTooltip(cafeIncomeTooltip, "licences.impact.title", Loc.Get(isOwned
                ? "licences.impact.cafe_income.tooltip.owned"
                : "licences.impact.cafe_income.tooltip.not_owned"));
            SetTooltip(
                supportedPcsTooltip,
                "licences.impact.title",
                WithSoftwareRendering(
                    licences,
                    title,
                    Loc.Format(
                        "licences.impact.supported_pcs.tooltip",
                        RegionalFormat.FormatInteger(title.RequiredQuality, true))));
            SetTooltip(incomeEffectTooltip, "licences.impact.title", Loc.Get(isOwned
                ? "licences.impact.income_effect.tooltip.owned"
                : "licences.impact.income_effect.tooltip.not_owned"));
            SetTooltip(totalEffectTooltip, "licences.impact.title", Loc.Get(isOwned
                ? "licences.impact.total_effect.tooltip.owned"
                : "licences.impact.total_effect.tooltip.not_owned"));
        }

        /// <summary>Appends the games-only software rendering note; no-op for non-games or
        /// when the quality margin is off.</summary>
        private static string WithSoftwareRendering(
            LicenceService licences, LicenceTitleDefinition title, string body)
        {
            // A margin of zero or less, or a title that is not a game, returns the body unchanged.
            int margin = licences.GameQualityMargin;
            if (margin <= 0 || !title.IsGame)
            {
                return body;
            }

            // The soft wall is the required quality minus the margin, floored at 0, and the first
            // problem value is one below the requirement. Example: a requirement of 120 with a
            // margin of 20 gives 100 and 119.
            int softWallQuality = Mathf.Max(0, title.RequiredQuality - margin);
            int firstProblemQuality = title.RequiredQuality - 1;
            return body + "\n" + Loc.Format(
                "licences.software_rendering.tooltip",
                RegionalFormat.FormatInteger(softWallQuality, true),
                RegionalFormat.FormatInteger(firstProblemQuality, true));
        }

        private void RenderEditions(LicenceService licences, LicenceTitleDefinition title, int owned)
        {
            // The next edition and affordability are read once and shared by all cards.
            int next = licences.GetNextEdition(title.Key);
            bool affordable = licences.CanAffordNextEdition(title.Key);
            string requirement = RegionalFormat.FormatInteger(title.RequiredQuality, true);

            for (int i = 0; i < editionCards.Length; i++)
            {
                LicenceEditionCardView card = editionCards[i];
                if (card == null)
                {
                    continue;
                }

                int edition = card.Edition;
                // Cards at or below the owned edition are Owned, the card equal to next is Next,
                // and all others are Locked. Example: with owned 1 and next 2, card 1 is Owned,
                // card 2 is Next and card 3 is Locked.
                LicenceEditionCardState state =
                    edition <= owned ? LicenceEditionCardState.Owned
                    : edition == next ? LicenceEditionCardState.Next
                    : LicenceEditionCardState.Locked;
                // Each card shows its own edition's bonus, whatever edition is owned.
                string bonus = RegionalFormat.FormatPercent(
                    licences.GetTitleBonus(title, edition) * 100d, 0, 0);
                // Locked cards get an empty price, so a price is looked up only for the Owned and
                // Next cards.
                string price = state == LicenceEditionCardState.Locked
                    ? string.Empty
                    : BigDoubleFormatter.FormatMoneyCost(
                        LicenceBalance.GetEditionPrice(title, edition));

                string tooltipBody;
                switch (state)
                {
                    case LicenceEditionCardState.Owned:
                        tooltipBody = Loc.Format(
                            "licences.edition.tooltip.owned", bonus, requirement);
                        break;
                    case LicenceEditionCardState.Next:
                        tooltipBody = Loc.Format(
                            "licences.edition.tooltip.next", bonus, requirement, price);
                        break;
                    // The locked tooltip names the edition just below this one, through edition -
                    // 1.
                    default:
                        tooltipBody = Loc.Format(
                            "licences.edition.tooltip.locked_hidden",
                            bonus,
                            requirement,
                            Loc.Get(LicenceBalance.GetEditionNameKey(edition - 1)));
                        break;
                }

                // Buying is enabled only on the Next card, and only while the service reports it
                // affordable.
                card.Render(
                    state,
                    Loc.Get(LicenceBalance.GetEditionNameKey(edition)),
                    Loc.Format("licences.bonus.income", bonus),
                    price,
                    state == LicenceEditionCardState.Next && affordable,
                    tooltipBody);
            }
        }

        /// <summary>
        /// Formats a bonus fraction as a whole-number income percent, as for the non-bestseller
        /// case above.
        /// </summary>
        private static string FormatBonus(float bonus)
        {
            return Loc.Format(
                "licences.bonus.income",
                RegionalFormat.FormatPercent(bonus * 100d, 0, 0));
        }

        /// <summary>
        /// Skips unassigned tooltip triggers and localises the title key before setting the
        /// content.
        /// </summary>
        private static void SetTooltip(TooltipTriggerView tooltip, string titleKey, string body)
        {
            if (tooltip != null)
            {
                tooltip.SetTooltipContent(Loc.Get(titleKey), body);
            }
        }

        /// <summary>
        /// Skips unassigned labels so that every field on the page stays optional.
        /// </summary>
        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                text.text = value;
            }
        }
    }
}
