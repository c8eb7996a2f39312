/*
 * Drives one selectable PC component card in the store: name, icon, quality bar, price, class
 * triangle, selected/locked/upgrade markers and a hover tooltip. Awake wires the name gradient
 * animator, finds the button and class triangle, stops decorative graphics from taking pointer
 * raycasts and hides the upgrade marker. Initialize stores the selection callback and hooks the
 * button, after which a click reports the component last passed to Render. Each Render overload
 * fills in defaults and ends in the seven-argument one, which clears the upgrade-candidate flag,
 * so SetUpgradeCandidate must follow Render and precede SetAffordable for the marker to track
 * affordability.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public sealed class PCPartsComponentCardView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("UGUI button for selecting this component card. Resolved from this object or children when empty.")]
        private Button button;

        [SerializeField]
        [Tooltip("TextMeshPro label for the component display name.")]
        private TMP_Text PartName_TXT;

        [SerializeField]
        [Tooltip("Image used for the component icon.")]
        private Image Part_IMG;

        [SerializeField]
        [Tooltip("Class triangle shown for a valid component. Set its color in the Inspector.")]
        private Image ClassTriangle;

        [SerializeField]
        [Tooltip("Win98 segmented progress bar used for component quality.")]
        private Win98ProgressBar qualityProgressBar;

        [SerializeField]
        [Tooltip("TextMeshPro label for the formatted component price.")]
        private TMP_Text PartPrice_TXT;

        [SerializeField]
        [Tooltip("Optional visual enabled while this component card is selected.")]
        private GameObject selectedVisual;

        [SerializeField]
        [Tooltip("Optional visual enabled when this component is locked by research.")]
        private GameObject lockedVisual;

        [SerializeField]
        [Tooltip("Optional TextMeshPro label for the research lock reason.")]
        private TMP_Text lockedReasonText;

        [SerializeField]
        [Tooltip("Optional visual root shown when this part is a quality upgrade for the selected target PC.")]
        private GameObject upgradeAvailableVisual;

        /// <summary>
        /// Hex colours placed in rich-text color tags by BuildTooltipBody: grey for the click hint,
        /// dark red for the lock reason.
        /// </summary>
        private const string TooltipActionColor = "#707070";
        private const string TooltipBlockedColor = "#8B2E2E";

        /// <summary>
        /// Owned by this card for its whole life: Update ticks it every frame, OnDisable resets its
        /// frame and OnDestroy detaches it from the name label.
        /// </summary>
        private readonly SelectedCardNameGradientAnimator selectedNameAnimator = new SelectedCardNameGradientAnimator();

        private Action<PcComponentDefinitionAsset> componentSelected;
        private PcComponentDefinitionAsset component;
        private PcVisualDefaultsProvider visualDefaultsProvider;
        /// <summary>
        /// Keeps the missing-button warning to one log per card even though ResolveButton runs from
        /// Awake, Initialize and TryGetTargetRect.
        /// </summary>
        private bool warnedMissingButton;
        private TooltipTriggerView traitTooltip;
        /// <summary>
        /// Captured lazily on the first SetAffordable call, so switching back from the unaffordable
        /// colour restores whatever colour the label had at that moment.
        /// </summary>
        private Color priceBaseColor;
        private bool hasPriceBaseColor;
        /// <summary>
        /// Set only by SetUpgradeCandidate and cleared by every full Render; while true,
        /// SetAffordable also drives the upgrade marker.
        /// </summary>
        private bool upgradeCandidate;

        public PcComponentDefinitionAsset Component => component;

        private void Awake()
        {
            selectedNameAnimator.SetTarget(PartName_TXT);
            ResolveButton();
            ResolveClassTriangle();
            ConfigureDecorativeRaycasts();
            // The upgrade marker starts hidden until a Render or SetAffordable call says
            // otherwise.
            SetUpgradeAvailable(false);
        }

        private void Update()
        {
            selectedNameAnimator.Tick();
        }

        private void OnDisable()
        {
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

        public void Initialize(Action<PcComponentDefinitionAsset> listener)
        {
            componentSelected = listener;

            // With no button the listener is still stored, but nothing is hooked, so clicks never
            // reach HandleClicked.
            if (!ResolveButton())
            {
                return;
            }

            // Removing before adding keeps repeated Initialize calls from registering the handler
            // twice, which would fire the callback twice per click.
            button.onClick.RemoveListener(HandleClicked);
            button.onClick.AddListener(HandleClicked);
        }

        /// <summary>
        /// Shorthand overloads: unlocked, empty lock reason, no impact tags, no upgrade marker, and
        /// the component's own price.
        /// </summary>
        public void Render(PcComponentDefinitionAsset componentDefinition, bool selected)
        {
            Render(componentDefinition, selected, false, string.Empty);
        }

        public void Render(PcComponentDefinitionAsset componentDefinition, bool selected, bool locked, string lockedReason)
        {
            Render(componentDefinition, selected, locked, lockedReason, null);
        }

        public void Render(PcComponentDefinitionAsset componentDefinition, bool selected, bool locked, string lockedReason, IReadOnlyList<PCStoreImpactTagModel> impactTags)
        {
            Render(componentDefinition, selected, locked, lockedReason, impactTags, false);
        }

        public void Render(
            PcComponentDefinitionAsset componentDefinition,
            bool selected,
            bool locked,
            string lockedReason,
            IReadOnlyList<PCStoreImpactTagModel> impactTags,
            bool upgradeAvailable)
        {
            // A null component gets a zero price, but the final overload shows an empty price
            // label for null anyway.
            var displayPrice = componentDefinition != null ? componentDefinition.Price : BigDouble.Zero;
            Render(componentDefinition, selected, locked, lockedReason, impactTags, upgradeAvailable, displayPrice);
        }

        public void Render(
            PcComponentDefinitionAsset componentDefinition,
            bool selected,
            bool locked,
            string lockedReason,
            IReadOnlyList<PCStoreImpactTagModel> impactTags,
            bool upgradeAvailable,
            BigDouble displayPrice)
        {
            component = componentDefinition;
            upgradeCandidate = false;

            selectedNameAnimator.SetText(component != null ? component.DisplayName : string.Empty);
            SetIcon(component != null ? component.Icon : null);
            SetQuality(component != null ? component.Quality : 0);
            SetText(PartPrice_TXT, component != null ? BigDoubleFormatter.FormatMoneyCost(displayPrice) : string.Empty);
            // A locked card never looks selected, even when the caller passes selected as true.
            SetSelected(selected && !locked);
            SetLocked(locked, lockedReason);
            // The upgrade marker needs a component, no lock and the caller's flag; for example
            // upgradeAvailable true on a locked card still hides it.
            SetUpgradeAvailable(component != null && !locked && upgradeAvailable);
            SetClassTriangleVisible(component != null);
            // For a null component the triangle is hidden and its colour is left as it was.
            ApplyClassTriangleColor(component);

            if (button != null)
            {
                // Empty and locked cards cannot be clicked; HandleClicked also ignores clicks
                // while the component is null.
                button.interactable = component != null && !locked;
            }

            ResolveTraitTooltip();

            if (traitTooltip != null)
            {
                // Trait text comes from the runtime form of the asset; when the formatter returns
                // blank text the tooltip shows only the action line.
                var traitText = component != null ? ComponentTraitUiFormatter.FormatComponent(component.ToRuntimeDefinition()) : string.Empty;
                traitTooltip.SetTooltipContent(
                    component != null ? component.DisplayName : string.Empty,
                    BuildTooltipBody(component != null, locked, lockedReason, traitText));
            }
        }

        /// <summary>
        /// Builds the tooltip body below the title. Example: locked with a blank reason gives a
        /// bold dark-red localized locked line alone; unlocked with traits gives a grey italic
        /// click-to-select hint, a blank line, then the trait text.
        /// </summary>
        private static string BuildTooltipBody(bool hasComponent, bool locked, string lockedReason, string traitText)
        {
            if (!hasComponent)
            {
                return string.Empty;
            }

            var actionLine = locked
                ? $"<color={TooltipBlockedColor}><b>{(string.IsNullOrWhiteSpace(lockedReason) ? Loc.Get("pcstore.card.locked") : lockedReason)}</b></color>"
                : $"<color={TooltipActionColor}><i>{Loc.Get("pcstore.card.click_to_select")}</i></color>";

            if (!string.IsNullOrWhiteSpace(traitText))
            {
                return actionLine + "\n\n" + traitText;
            }

            return actionLine;
        }

        /// <summary>
        /// Reuses a tooltip trigger already on the button and adds one only in play mode, so
        /// edit-mode rendering does not add components to the prefab; with no button there is no
        /// tooltip.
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

        public void SetUpgradeCandidate(bool candidate)
        {
            upgradeCandidate = candidate;
        }

        /// <summary>
        /// For an upgrade candidate the marker follows affordability alone, even though Render hid
        /// it; otherwise only the price colour changes.
        /// </summary>
        public void SetAffordable(bool affordable)
        {
            if (upgradeCandidate)
            {
                SetUpgradeAvailable(affordable);
            }

            if (PartPrice_TXT == null)
            {
                return;
            }

            if (!hasPriceBaseColor)
            {
                priceBaseColor = PartPrice_TXT.color;
                hasPriceBaseColor = true;
            }

            PartPrice_TXT.color = affordable ? priceBaseColor : PCStorePriceStyle.UnaffordablePriceColor;
        }

        public void SetSelected(bool selected)
        {
            if (selectedVisual != null)
            {
                selectedVisual.SetActive(selected);
            }

            selectedNameAnimator.SetSelected(selected);
        }

        /// <summary>
        /// Returns false while the card is inactive; prefers the button's RectTransform when the
        /// button is active, falls back to the card's own, and succeeds only if the chosen rect is
        /// active.
        /// </summary>
        public bool TryGetTargetRect(out RectTransform target)
        {
            target = null;
            if (!gameObject.activeInHierarchy)
            {
                return false;
            }

            if (ResolveButton() && button != null && button.gameObject.activeInHierarchy)
            {
                target = button.transform as RectTransform;
            }

            if (target == null)
            {
                target = transform as RectTransform;
            }

            return target != null && target.gameObject.activeInHierarchy;
        }

        private void SetLocked(bool locked, string lockedReason)
        {
            if (lockedVisual != null)
            {
                lockedVisual.SetActive(locked);
            }

            SetText(lockedReasonText, locked ? lockedReason : string.Empty);
        }

        private void SetUpgradeAvailable(bool available)
        {
            if (upgradeAvailableVisual != null)
            {
                upgradeAvailableVisual.SetActive(available);
            }
        }

        private void HandleClicked()
        {
            if (component != null)
            {
                componentSelected?.Invoke(component);
            }
        }

        /// <summary>
        /// Checks the Inspector field, then this GameObject, then children including inactive ones,
        /// and caches the first match in the field.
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
                Debug.LogWarning("PCPartsComponentCardView could not find a Button on this GameObject or its children.", this);
            }

            return button != null;
        }

        /// <summary>
        /// When the field is empty, takes the first child Image, inactive ones included, whose
        /// GameObject is named exactly ClassTriangle.
        /// </summary>
        private void ResolveClassTriangle()
        {
            if (ClassTriangle != null)
            {
                return;
            }

            var images = GetComponentsInChildren<Image>(true);
            for (var index = 0; index < images.Length; index++)
            {
                if (images[index] != null && images[index].gameObject.name == "ClassTriangle")
                {
                    ClassTriangle = images[index];
                    return;
                }
            }
        }

        private void SetIcon(Sprite icon)
        {
            if (Part_IMG == null)
            {
                return;
            }

            Part_IMG.sprite = icon;
            Part_IMG.enabled = icon != null;
            // Set again on every icon change so the icon never blocks clicks meant for the button.
            Part_IMG.raycastTarget = false;
            SpriteStripAnimator.Bind(Part_IMG, icon);
        }

        private void SetQuality(int quality)
        {
            if (qualityProgressBar != null)
            {
                // The classifier maps the raw quality onto the bar's normalized range.
                qualityProgressBar.SetNormalizedValue(PcOverallVisualLevelClassifier.NormalizePartProgress(quality));
            }
        }

        private void SetClassTriangleVisible(bool visible)
        {
            if (ClassTriangle != null)
            {
                ClassTriangle.gameObject.SetActive(visible);
            }
        }

        private void ApplyClassTriangleColor(PcComponentDefinitionAsset componentDefinition)
        {
            if (ClassTriangle == null || componentDefinition == null)
            {
                return;
            }

            // The provider is cached in visualDefaultsProvider through the ref argument, so later
            // renders can reuse it.
            var visualDefaults = PcIconVisualResolver.ResolveVisualDefaults(this, ref visualDefaultsProvider);
            var palette = visualDefaults != null ? visualDefaults.ClassPalette : null;
            // The palette is keyed by quality; a hit binds the base colour and its cycle colours
            // to the triangle.
            if (palette != null && palette.TryGetEntry(componentDefinition.Quality, out var entry))
            {
                ClassColorCycleAnimator.Bind(ClassTriangle, entry.Color, entry.CycleColors);
                return;
            }

            // With no palette or no matching entry, any colour cycle bound for an earlier
            // component is stopped, so a reused card does not keep the old animation.
            ClassColorCycleAnimator.Stop(ClassTriangle);
        }

        /// <summary>
        /// Icon, triangle, upgrade marker, quality bar and selection/lock visuals must not take
        /// pointer raycasts, or they could catch pointer events meant for the button underneath.
        /// </summary>
        private void ConfigureDecorativeRaycasts()
        {
            if (Part_IMG != null)
            {
                Part_IMG.raycastTarget = false;
            }

            if (ClassTriangle != null)
            {
                ClassTriangle.raycastTarget = false;
            }

            DisableGraphicRaycasts(upgradeAvailableVisual);

            if (qualityProgressBar != null)
            {
                DisableGraphicRaycasts(qualityProgressBar.gameObject);
            }

            DisableGraphicRaycasts(selectedVisual);
            DisableGraphicRaycasts(lockedVisual);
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

            // Includes inactive children, so graphics that only appear later are already
            // non-blocking when shown.
            var graphics = target.GetComponentsInChildren<Graphic>(true);
            foreach (var graphic in graphics)
            {
                graphic.raycastTarget = false;
            }
        }
    }
}
