/*
 * Drives one selectable Ready PC offer card. Initialize stores the selection callback and wires
 * the button; each Render call then stores the offer and pushes its name, icon, quality, price,
 * lock state, selection highlight, class triangle and tooltip into the serialized UI references.
 * The offer and lock state kept from the last Render control clicks, the selection highlight and
 * the upgrade badge set by SetAffordable, so callers should Render before SetSelected or
 * SetAffordable. When unassigned, the button and class triangle are looked up in children, and the
 * other optional widgets are skipped when null.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class ReadyPCCardView : MonoBehaviour
    {
        /// <summary>
        /// Rich-text colors used by BuildTooltipBody: the action color for the click prompt, the
        /// blocked color for the lock reason, and the hint color for the trait note.
        /// </summary>
        private const string TooltipActionColor = "#707070";
        private const string TooltipBlockedColor = "#8B2E2E";
        private const string TooltipHintColor = "#53606B";

        [SerializeField]
        [Tooltip("UGUI button for selecting this Ready PC card. Resolved from this object or children when empty.")]
        private Button button;

        [SerializeField]
        [Tooltip("Optional visual enabled while this Ready PC card is selected.")]
        private GameObject selectedVisual;

        [SerializeField]
        [Tooltip("TextMeshPro label for the Ready PC display name.")]
        private TMP_Text PCName_TXT;

        [SerializeField]
        [Tooltip("Image used for the Ready PC icon.")]
        private Image PC_IMG;
        [SerializeField]
        [Tooltip("Class triangle shown for a valid Ready PC offer. Set its color in the Inspector.")]
        private Image ClassTriangle;
        [SerializeField]
        [Tooltip("Win98 segmented progress bar used for overall Ready PC quality.")]
        private Win98ProgressBar qualityProgressBar;

        [SerializeField]
        [Tooltip("TextMeshPro label for the formatted Ready PC price.")]
        private TMP_Text PCPrice_TXT;

        [SerializeField]
        [Tooltip("Optional visual enabled when this Ready PC cannot be installed on the selected target.")]
        private GameObject lockedVisual;

        [SerializeField]
        [Tooltip("Optional TextMeshPro label for the Ready PC lock reason.")]
        private TMP_Text lockedReasonText;

        [SerializeField]
        [Tooltip("Optional visual root shown when this Ready PC improves the selected complete PC's revenue.")]
        private GameObject upgradeAvailableVisual;

        /// <summary>
        /// Owns the selected-state animation of the name label; Update ticks it each frame and
        /// OnDestroy clears its target.
        /// </summary>
        private readonly SelectedCardNameGradientAnimator selectedNameAnimator = new SelectedCardNameGradientAnimator();
        private Action<ReadyPcOffer> offerSelected;
        private ReadyPcOffer offer;
        private PcVisualDefaultsProvider visualDefaultsProvider;
        /// <summary>
        /// Set only through SetLocked. A locked card ignores clicks, cannot appear selected and
        /// never shows the upgrade badge.
        /// </summary>
        private bool locked;
        /// <summary>
        /// Cached from the impact tags of the last Render, so SetAffordable can decide the upgrade
        /// badge without receiving the tags again.
        /// </summary>
        private bool improvesRevenue;
        /// <summary>
        /// Limits the missing-button warning to one log per card, even though ResolveButton runs on
        /// every Initialize and on every interaction-target query.
        /// </summary>
        private bool warnedMissingButton;
        private TooltipTriggerView traitTooltip;
        /// <summary>
        /// The triangle's Inspector color, captured once and passed to the cycle animator as its
        /// base; the flag is needed because Color is a struct and has no null state.
        /// </summary>
        private Color classTriangleBaseColor;
        private bool hasClassTriangleBaseColor;
        /// <summary>
        /// The price label's Inspector color, restored when the offer becomes affordable again; the
        /// flag works the same way as the triangle's flag.
        /// </summary>
        private Color priceBaseColor;
        private bool hasPriceBaseColor;

        public ReadyPcOffer Offer
        {
            get { return offer; }
        }

        /// <summary>
        /// Yields the button's rect, or the card's own rect when there is no button. Returns false
        /// when that object is inactive in the hierarchy or is not a RectTransform.
        /// </summary>
        public bool TryGetInteractionTarget(out RectTransform target)
        {
            ResolveButton();
            target = button != null ? button.transform as RectTransform : transform as RectTransform;
            return target != null && target.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Raycasts are configured after ResolveClassTriangle, so a triangle found by name is
        /// included. Every card starts unlocked and without an upgrade badge.
        /// </summary>
        private void Awake()
        {
            selectedNameAnimator.SetTarget(PCName_TXT);
            ResolveButton();
            ResolveClassTriangle();
            ConfigureDecorativeRaycasts();
            SetLocked(false, string.Empty);
            SetUpgradeAvailable(false);
        }

        private void Update()
        {
            selectedNameAnimator.Tick();
        }

        private void OnDisable()
        {
            // Update stops ticking while the card is disabled, so the animator's frame is reset
            // here.
            selectedNameAnimator.ResetFrame();
        }

        private void OnDestroy()
        {
            selectedNameAnimator.ClearTarget();
            if (button != null)
            {
                button.onClick.RemoveListener(HandleClicked);
            }
        }

        /// <summary>
        /// The callback is stored even when no button is found. Removing the listener before adding
        /// it keeps exactly one HandleClicked listener across repeated Initialize calls.
        /// </summary>
        public void Initialize(Action<ReadyPcOffer> listener)
        {
            offerSelected = listener;

            if (!ResolveButton())
            {
                return;
            }

            button.onClick.RemoveListener(HandleClicked);
            button.onClick.AddListener(HandleClicked);
        }

        /// <summary>
        /// The shorter overloads forward with no impact tags and an empty lock reason, so those
        /// cards render unlocked and never count as improving revenue.
        /// </summary>
        public void Render(ReadyPcOffer readyPcOffer, bool selected)
        {
            Render(readyPcOffer, selected, null);
        }

        public void Render(ReadyPcOffer readyPcOffer, bool selected, IReadOnlyList<PCStoreImpactTagModel> impactTags)
        {
            Render(readyPcOffer, selected, impactTags, string.Empty);
        }

        /// <summary>
        /// The order matters. SetLocked runs before SetSelected, because selection is suppressed on
        /// locked cards, and before the button and tooltip updates, which both read locked. For
        /// example, a reason of "Slot occupied" with selected true leaves the card locked,
        /// unhighlighted and its button non-interactable.
        /// </summary>
        public void Render(ReadyPcOffer readyPcOffer, bool selected, IReadOnlyList<PCStoreImpactTagModel> impactTags, string lockedReason)
        {
            offer = readyPcOffer;
            improvesRevenue = HasRevenueGain(impactTags);
            selectedNameAnimator.SetText(offer != null ? offer.DisplayName : string.Empty);
            SetIcon(GetOfferIcon(offer));
            // A null offer renders blank name and price text and zero quality.
            SetQuality(offer != null ? offer.OverallQuality : 0);
            SetText(PCPrice_TXT, offer != null ? BigDoubleFormatter.FormatMoneyCost(offer.Price) : string.Empty);
            // A null, empty or whitespace-only reason unlocks the card.
            SetLocked(!string.IsNullOrWhiteSpace(lockedReason), lockedReason);
            SetSelected(selected);

            // The triangle is hidden for a null offer, and ApplyClassTriangleColor then returns
            // early, so no new color binding is made.
            SetClassTriangleVisible(offer != null);
            ApplyClassTriangleColor(offer);

            if (button != null)
            {
                button.interactable = offer != null && !locked;
            }

            // Runs on every Render but does real work only until a tooltip reference is cached.
            ResolveTraitTooltip();
            if (traitTooltip != null)
            {
                traitTooltip.SetTooltipContent(
                    offer != null ? offer.DisplayName : string.Empty,
                    BuildTooltipBody(offer != null, locked, lockedReason, HasAnyUnlockedComponentTrait()));
            }
        }

        /// <summary>
        /// Returns an empty body when there is no offer. A locked card shows its reason in bold
        /// blocked color, and falls back to the generic locked string when the reason is blank. An
        /// unlocked card shows the italic click prompt, plus a hint after a blank line when any
        /// component trait is unlocked.
        /// </summary>
        private static string BuildTooltipBody(bool hasOffer, bool locked, string lockedReason, bool showTraitHint)
        {
            if (!hasOffer)
            {
                return string.Empty;
            }

            string stateLine = locked
                ? "<color=" + TooltipBlockedColor + "><b>" + (string.IsNullOrWhiteSpace(lockedReason) ? Loc.Get("pcstore.card.locked") : lockedReason) + "</b></color>"
                : "<color=" + TooltipActionColor + "><i>" + Loc.Get("pcstore.card.click_to_select") + "</i></color>";

            if (!locked && showTraitHint)
            {
                return stateLine + "\n\n<color=" + TooltipHintColor + ">" + Loc.Get("pcstore.card.traits_in_included_parts") + "</color>";
            }

            return stateLine;
        }

        /// <summary>
        /// Returns false when the game context or its trait data is unavailable, so the hint is
        /// left out instead of failing.
        /// </summary>
        private static bool HasAnyUnlockedComponentTrait()
        {
            InternetCafeGameContext context;
            return InternetCafeGameRoot.TryGetContext(out context)
                && context != null
                && context.ComponentTraits != null
                && context.ComponentTraits.HasAnyUnlockedTrait;
        }

        /// <summary>
        /// Prefers an existing TooltipTriggerView on the button and adds one only in play mode, so
        /// no component is added outside play.
        /// </summary>
        private void ResolveTraitTooltip()
        {
            if (traitTooltip == null && button != null)
            {
                traitTooltip = button.GetComponent<TooltipTriggerView>();
            }

            if (traitTooltip == null && button != null && Application.isPlaying)
            {
                traitTooltip = button.gameObject.AddComponent<TooltipTriggerView>();
            }
        }

        /// <summary>
        /// Public so the owner can move the selection without a full Render. It uses the lock state
        /// from the last Render, so a locked card stays unhighlighted even when selected is true.
        /// </summary>
        public void SetSelected(bool selected)
        {
            bool effectiveSelected = selected && !locked;

            if (selectedVisual != null)
            {
                selectedVisual.SetActive(effectiveSelected);
            }

            selectedNameAnimator.SetSelected(effectiveSelected);
        }

        /// <summary>
        /// Rechecks the offer and the lock, so a click that reaches an empty or locked card selects
        /// nothing.
        /// </summary>
        private void HandleClicked()
        {
            if (offer != null && !locked)
            {
                offerSelected?.Invoke(offer);
            }
        }

        /// <summary>
        /// An assigned Inspector reference wins; otherwise the lookup checks this object first,
        /// then its children, inactive ones included.
        /// </summary>
        private bool ResolveButton()
        {
            if (button == null)
            {
                button = GetComponent<Button>();
            }

            if (button == null)
            {
                button = GetComponentInChildren<Button>(true);
            }

            if (button == null && !warnedMissingButton)
            {
                warnedMissingButton = true;
                Debug.LogWarning("ReadyPCCardView could not find a Button on this GameObject or its children.", this);
            }

            return button != null;
        }

        /// <summary>
        /// When none is assigned, falls back to the first child Image named exactly ClassTriangle,
        /// inactive ones included.
        /// </summary>
        private void ResolveClassTriangle()
        {
            if (ClassTriangle != null)
            {
                return;
            }

            Image[] images = GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++)
            {
                Image image = images[i];
                if (image != null && image.gameObject.name == "ClassTriangle")
                {
                    ClassTriangle = image;
                    return;
                }
            }
        }

        private void SetIcon(Sprite icon)
        {
            if (PC_IMG == null)
            {
                return;
            }

            PcIconVisualResolver.ApplyIcon(PC_IMG, icon);
        }

        private Sprite GetOfferIcon(ReadyPcOffer readyPcOffer)
        {
            if (readyPcOffer == null)
            {
                return null;
            }

            // The icon depends on the overall class, which is computed from the offer's quality
            // and components and passed along with the offer's own icon and the visual defaults.
            return PcIconVisualResolver.ResolveReadyPcIcon(VisualDefaults, readyPcOffer.Icon, PcOverallVisualLevelClassifier.ResolveClass(readyPcOffer.OverallQuality, readyPcOffer.Components));
        }

        private PcVisualDefaults VisualDefaults
        {
            // The cached provider field is passed by ref, so the resolver may update it.
            get { return PcIconVisualResolver.ResolveVisualDefaults(this, ref visualDefaultsProvider); }
        }
        private void SetQuality(int quality)
        {
            if (qualityProgressBar != null)
            {
                // The classifier maps the raw quality to the bar's normalized value; the value is
                // not divided here.
                qualityProgressBar.SetNormalizedValue(PcOverallVisualLevelClassifier.NormalizeProgress(quality));
            }
        }

        private void SetClassTriangleVisible(bool visible)
        {
            if (ClassTriangle != null)
            {
                ClassTriangle.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Binds the cycle colors of the offer's overall class from the palette to the triangle's
        /// animator. Null colors are passed when the defaults, the palette or the class entry are
        /// missing.
        /// </summary>
        private void ApplyClassTriangleColor(ReadyPcOffer readyPcOffer)
        {
            if (ClassTriangle == null || readyPcOffer == null)
            {
                return;
            }

            // Read once, before any binding changes the Image, so later renders keep the Inspector
            // color as the base.
            if (!hasClassTriangleBaseColor)
            {
                classTriangleBaseColor = ClassTriangle.color;
                hasClassTriangleBaseColor = true;
            }

            PcVisualDefaults visualDefaults = VisualDefaults;
            PcComponentClassPalette palette = visualDefaults != null ? visualDefaults.ClassPalette : null;
            PcComponentClass overallClass = PcOverallVisualLevelClassifier.ResolveClass(readyPcOffer.OverallQuality, readyPcOffer.Components);
            IReadOnlyList<Color> cycleColors = palette != null && palette.TryGetClassEntry(overallClass, out PcComponentClassEntry classEntry)
                ? classEntry.CycleColors
                : null;
            ClassColorCycleAnimator.Bind(ClassTriangle, classTriangleBaseColor, cycleColors);
        }

        private void SetLocked(bool value, string reason)
        {
            locked = value;
            if (lockedVisual != null)
            {
                lockedVisual.SetActive(locked);
            }

            SetText(lockedReasonText, locked ? reason : string.Empty);
        }

        public void SetAffordable(bool affordable)
        {
            // The upgrade badge also depends on the offer, lock state and impact tags from the last
            // Render, so call this after Render. Pinned starter offers never show it.
            SetUpgradeAvailable(affordable && offer != null && !locked && !offer.IsPinnedStarter && improvesRevenue);

            if (PCPrice_TXT == null)
            {
                return;
            }

            // Captured on the first call, so becoming affordable again restores the Inspector
            // color rather than the unaffordable color.
            if (!hasPriceBaseColor)
            {
                priceBaseColor = PCPrice_TXT.color;
                hasPriceBaseColor = true;
            }

            PCPrice_TXT.color = affordable ? priceBaseColor : PCStorePriceStyle.UnaffordablePriceColor;
        }

        /// <summary>
        /// The impact analyzer gives the manual-impact tag to every offer that raises the selected
        /// PC's revenue, and to no other.
        /// </summary>
        private static bool HasRevenueGain(IReadOnlyList<PCStoreImpactTagModel> impactTags)
        {
            // A null list and null entries are skipped, so they give false.
            for (int i = 0; impactTags != null && i < impactTags.Count; i++)
            {
                if (impactTags[i] != null && impactTags[i].Tag == PCStoreImpactTag.ManualImpact)
                {
                    return true;
                }
            }

            return false;
        }

        private void SetUpgradeAvailable(bool available)
        {
            // Toggles only when the active state differs.
            if (upgradeAvailableVisual != null && upgradeAvailableVisual.activeSelf != available)
            {
                upgradeAvailableVisual.SetActive(available);
            }
        }

        /// <summary>
        /// Stops the decorative icon, triangle, quality bar, lock text and overlays from
        /// intercepting pointer events meant for the card's button. The name and price labels are
        /// not changed here.
        /// </summary>
        private void ConfigureDecorativeRaycasts()
        {
            if (PC_IMG != null)
            {
                PC_IMG.raycastTarget = false;
            }

            if (ClassTriangle != null)
            {
                ClassTriangle.raycastTarget = false;
            }

            if (qualityProgressBar != null)
            {
                DisableGraphicRaycasts(qualityProgressBar.gameObject);
            }

            if (lockedReasonText != null)
            {
                lockedReasonText.raycastTarget = false;
            }

            DisableGraphicRaycasts(selectedVisual);
            DisableGraphicRaycasts(lockedVisual);
            DisableGraphicRaycasts(upgradeAvailableVisual);
        }

        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                text.text = value ?? string.Empty;
            }
        }

        private static void DisableGraphicRaycasts(GameObject target)
        {
            if (target == null)
            {
                return;
            }

            // Includes inactive descendants, so overlays that are hidden now are also covered once
            // they are shown.
            Graphic[] graphics = target.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                Graphic graphic = graphics[i];
                graphic.raycastTarget = false;
            }
        }
    }
}
