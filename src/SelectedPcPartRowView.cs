/*
 * Shows one installed PC part as a clickable row in a Unity UI: an icon, a class-colored triangle,
 * a rich-text tooltip and an optional "upgrade available" highlight. A click passes the row's
 * component type to a listener. Initialize supplies the click callback and the optional action
 * text, Render fills the row from a SelectedPcPartSnapshot, and Clear empties it and drops the
 * callback. The upgrade highlight turns on two visual roots, pulses one of them in scale with a
 * coroutine on unscaled time, and recolors per-image material clones from the class palette; those
 * clones are undone and destroyed when the row is destroyed. The tooltip text comes from static
 * helpers with a standard layout and a compare layout. A snapshot of the last inputs, keyed by a
 * nonzero epoch, lets Render skip rebuilding a tooltip that would come out the same.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class SelectedPcPartRowView : MonoBehaviour
    {
        /// <summary>
        /// One entry per Image whose material was swapped for a runtime clone. An empty list means
        /// no clones exist. EnsureUpgradeVisualMaterials fills it lazily, and only
        /// ReleaseUpgradeVisualMaterials empties it, after undoing each swap.
        /// </summary>
        private readonly List<UpgradeVisualMaterialBinding> upgradeVisualMaterialBindings =
            new List<UpgradeVisualMaterialBinding>();

        /// <summary>
        /// Property IDs are looked up once per type. An image's material is recolored only if it
        /// has both the fill and stripe properties; stripe strength is optional and is written only
        /// where the material has it.
        /// </summary>
        private static readonly int UpgradeFillColorId = Shader.PropertyToID("_FillColor");
        private static readonly int UpgradeStripeColorId = Shader.PropertyToID("_StripeColor");
        private static readonly int UpgradeStripeStrengthId = Shader.PropertyToID("_StripeStrength");
        /// <summary>
        /// The stripe color is the class color moved this fraction toward white on each channel.
        /// For example, a red channel of 0.2 becomes Lerp(0.2, 1, 0.25) = 0.4, and alpha is kept.
        /// </summary>
        private const float UpgradeStripeLightenAmount = 0.25f;
        private const float UpgradeStripeStrength = 1f;
        /// <summary>
        /// One pulse lasts grow 0.16 + hold 0.08 + return 0.28 = 0.52 seconds at its longest, then
        /// waits 5 seconds, so a new pulse starts about every 5.52 seconds. At its peak the visual
        /// is 1.15 times its rest scale.
        /// </summary>
        private const float UpgradeAvailablePulseIntervalSeconds = 5f;
        private const float UpgradeAvailablePulseGrowSeconds = 0.16f;
        private const float UpgradeAvailablePulseHoldSeconds = 0.08f;
        private const float UpgradeAvailablePulseReturnSeconds = 0.28f;
        private const float UpgradeAvailablePulseScale = 1.15f;
        /// <summary>
        /// Hex strings are placed into rich-text color tags. The upgrade color also tints income
        /// values and positive deltas. The neutral color is used for Same and Changed statuses and
        /// for a zero income delta.
        /// </summary>
        private const string CompareUpgradeColor = "#23834B";
        private const string CompareDowngradeColor = "#8B2E2E";
        private const string CompareNeutralColor = "#707070";
        private const string TooltipLabelColor = "#53606B";
        private const string TooltipAccentColor = "#285A8C";

        [SerializeField]
        [Tooltip("Button used to inspect this included part. Resolved from this GameObject when empty.")]
        private Button button;

        /// <summary>
        /// A child named "PartIcon" is accepted as well. When the icon is found by that scan, its
        /// sprite at that moment becomes the fallback icon used when the UI root has no icon for
        /// the part.
        /// </summary>
        [SerializeField]
        [Tooltip("Image used for the included part icon. Resolved from a PartIMG child when empty.")]
        private Image partIcon;

        [SerializeField]
        [Tooltip("Class triangle image for this included part. Its color is set from the class palette based on part quality.")]
        private Image classTriangle;

        /// <summary>
        /// The trigger is added only while playing, and never during Awake.
        /// </summary>
        [SerializeField]
        [Tooltip("Existing tooltip trigger used for this included part button. Added automatically when empty.")]
        private TooltipTriggerView tooltipTrigger;

        /// <summary>
        /// Only this root pulses in scale. Both roots are shown and hidden together, and both are
        /// scanned for recolorable materials.
        /// </summary>
        [SerializeField]
        [Tooltip("Optional visual root shown when this installed part has a currently affordable upgrade.")]
        private GameObject upgradeAvailableVisual;

        [SerializeField]
        [Tooltip("Optional shader visual root shown when this installed part has a currently affordable upgrade.")]
        private GameObject upgradeAvailableVisualShader;

        /// <summary>
        /// A null callback leaves the button non-interactable and makes clicks do nothing. Clear
        /// sets it to null, so a row needs Initialize again after Clear before it can be clicked.
        /// </summary>
        private Action<PcComponentType> clicked;
        private string clickActionText;
        private PcComponentType componentType;
        /// <summary>
        /// The fallback sprite used when InternetCafeUiRoot is missing or has no icon for the
        /// component id.
        /// </summary>
        private Sprite configuredIcon;
        private bool hasPart;
        /// <summary>
        /// The rest scale is cached once, at the first pulse start. Later pulses and stops then
        /// restore the same baseline and never a scale taken mid-pulse.
        /// </summary>
        private bool hasUpgradeAvailableVisualRestScale;
        private bool isUpgradeAvailable;
        private Coroutine upgradeAvailablePulseRoutine;
        private Vector3 upgradeAvailableVisualRestScale;
        private PcVisualDefaultsProvider visualDefaultsProvider;
        /// <summary>
        /// The child scan runs at most once, even when it finds neither image.
        /// </summary>
        private bool imageReferencesScanned;
        /// <summary>
        /// Records which Button already has the click listener, so repeated Initialize calls don't
        /// bind it again.
        /// </summary>
        private Button boundButton;
        /// <summary>
        /// The action hover colors are written once and are not reverted afterwards.
        /// </summary>
        private bool removalHoverColorsApplied;

        /// <summary>
        /// These fields hold the inputs of the last tooltip build. IsTooltipCurrent compares new
        /// inputs against them to decide whether SetTooltipContent can be skipped.
        /// </summary>
        private bool hasTooltipSnapshot;
        private SelectedPcPartSnapshot tooltipSnapshotPart;
        private int tooltipSnapshotEpoch;
        private bool tooltipSnapshotUpgrade;
        private bool tooltipSnapshotClickable;
        private string tooltipSnapshotClickText;
        private TooltipTriggerView tooltipSnapshotTrigger;

        /// <summary>
        /// Resolves references without adding a tooltip trigger, hides the upgrade visuals and
        /// binds the click listener before any Initialize call.
        /// </summary>
        private void Awake()
        {
            ResolveReferences(allowAddMissingTooltipTrigger: false);
            ConfigureDecorativeRaycasts();
            SetUpgradeAvailable(false);
            BindButton();
        }

        /// <summary>
        /// Resolves again, this time allowing a TooltipTriggerView to be added. Raycast settings
        /// are then applied to any images resolved since Awake.
        /// </summary>
        private void Start()
        {
            ResolveReferences();
            ConfigureDecorativeRaycasts();
        }

        /// <summary>
        /// Unity stops an object's coroutines when it is disabled. Going through
        /// SetUpgradeAvailable(false) clears the stored routine handle and restores the rest scale.
        /// Without it, the stale handle would stop StartUpgradeAvailablePulse from ever restarting
        /// the pulse. The highlight stays hidden until the next Render passes true.
        /// </summary>
        private void OnDisable()
        {
            SetUpgradeAvailable(false);
        }

        /// <summary>
        /// Undoes each material swap and destroys the clones, so they don't outlive the row.
        /// </summary>
        private void OnDestroy()
        {
            if (button != null)
            {
                button.onClick.RemoveListener(HandleClicked);
            }

            ReleaseUpgradeVisualMaterials();
        }

        /// <summary>
        /// With empty action text, the tooltip falls back to the localized browse-upgrades line,
        /// which uses the part title.
        /// </summary>
        public void Initialize(Action<PcComponentType> clickListener)
        {
            Initialize(clickListener, string.Empty);
        }

        /// <summary>
        /// Safe to call repeatedly. The listener is added once per Button instance. The hover
        /// colors are applied the first time a callback and nonempty action text are both present.
        /// Null action text is stored as empty.
        /// </summary>
        public void Initialize(Action<PcComponentType> clickListener, string localizedClickActionText)
        {
            clicked = clickListener;
            clickActionText = localizedClickActionText ?? string.Empty;
            ResolveReferences();
            BindButton();
            ApplyActionHoverColors();
        }

        /// <summary>
        /// Runs only when there is a button, a callback and custom action text, and only once.
        /// Normal is white, highlighted and selected share the same lighter tint, and pressed is
        /// the darkest of the three.
        /// </summary>
        private void ApplyActionHoverColors()
        {
            if (removalHoverColorsApplied || button == null || clicked == null || string.IsNullOrEmpty(clickActionText))
            {
                return;
            }

            removalHoverColorsApplied = true;
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f);
            colors.pressedColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 1f);
            colors.selectedColor = colors.highlightedColor;
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.1f;
            button.colors = colors;
        }

        /// <summary>
        /// Renders with no upgrade highlight and epoch 0, so the tooltip is always rebuilt.
        /// </summary>
        public void Render(SelectedPcPartSnapshot part)
        {
            RenderInternal(part, false);
        }

        public void Render(SelectedPcPartSnapshot part, bool hasAffordableUpgrade)
        {
            RenderInternal(part, hasAffordableUpgrade);
        }

        /// <summary>
        /// A nonzero epoch allows the tooltip to be cached. Changing the epoch forces a rebuild
        /// even when every snapshot field matches.
        /// </summary>
        internal void Render(
            SelectedPcPartSnapshot part,
            bool hasAffordableUpgrade,
            int tooltipEpoch)
        {
            RenderInternal(part, hasAffordableUpgrade, tooltipEpoch);
        }

        /// <summary>
        /// References are resolved first so the icon, triangle and trigger exist before they are
        /// written. Material colors are set before SetUpgradeAvailable activates the roots. Cloning
        /// works while the roots are still inactive, because the scan includes inactive objects and
        /// checks only each child's own active flag.
        /// </summary>
        private void RenderInternal(
            SelectedPcPartSnapshot part,
            bool hasAffordableUpgrade,
            int tooltipEpoch = 0)
        {
            ResolveReferences();

            // hasPart lets HandleClicked forward clicks. The stored type is what gets passed to
            // the listener.
            componentType = part.ComponentType;
            hasPart = true;
            ApplyUpgradeAvailableColors(part, hasAffordableUpgrade);
            SetUpgradeAvailable(hasAffordableUpgrade);

            // The icon is looked up by component id on the UI root. When the root is missing or
            // the lookup fails, the configured fallback sprite replaces whatever the lookup wrote.
            Sprite iconSprite = null;
            InternetCafeUiRoot uiRoot = InternetCafeUiRoot.Instance;
            if (uiRoot == null || !uiRoot.TryGetPcComponentIcon(part.ComponentId, out iconSprite))
            {
                iconSprite = configuredIcon;
            }

            if (partIcon != null)
            {
                partIcon.sprite = iconSprite;
                // With no sprite at all, the icon image is hidden instead of showing an empty
                // graphic.
                partIcon.enabled = iconSprite != null;
                SpriteStripAnimator.Bind(partIcon, iconSprite);
            }

            if (classTriangle != null)
            {
                classTriangle.enabled = true;
                ApplyClassTriangleColor(part);
            }

            // The tooltip is rebuilt unless a cached build from identical inputs exists.
            // RememberTooltip then records the inputs just used.
            if (tooltipTrigger != null
                && !IsTooltipCurrent(part, hasAffordableUpgrade, tooltipEpoch))
            {
                tooltipTrigger.SetTooltipContent(
                    GetTooltipTitle(part),
                    BuildTooltipBodyWithAction(part, clicked != null, clickActionText, hasAffordableUpgrade),
                    BuildTooltipIconCompareContent(part, uiRoot, iconSprite));
                RememberTooltip(part, hasAffordableUpgrade, tooltipEpoch);
            }

            if (button != null)
            {
                // The row is clickable only while a callback is set.
                button.interactable = clicked != null;
            }
        }

        /// <summary>
        /// Epoch 0 never counts as current. Compare tooltips never count as current, because they
        /// depend on compare fields and icons that the snapshot does not record. Otherwise every
        /// tooltip input is compared, with strings compared ordinally.
        /// </summary>
        private bool IsTooltipCurrent(
            SelectedPcPartSnapshot part,
            bool hasAffordableUpgrade,
            int tooltipEpoch)
        {
            return tooltipEpoch != 0
                && hasTooltipSnapshot
                && !part.HasCompareTooltip
                && tooltipSnapshotEpoch == tooltipEpoch
                && tooltipSnapshotUpgrade == hasAffordableUpgrade
                && tooltipSnapshotClickable == (clicked != null)
                && ReferenceEquals(tooltipSnapshotTrigger, tooltipTrigger)
                && string.Equals(tooltipSnapshotClickText, clickActionText, StringComparison.Ordinal)
                && tooltipSnapshotPart.WasSkipped == part.WasSkipped
                && tooltipSnapshotPart.SkipReason == part.SkipReason
                && string.Equals(tooltipSnapshotPart.PartName, part.PartName, StringComparison.Ordinal)
                && string.Equals(tooltipSnapshotPart.PartTitle, part.PartTitle, StringComparison.Ordinal)
                && string.Equals(tooltipSnapshotPart.QualityText, part.QualityText, StringComparison.Ordinal)
                && string.Equals(tooltipSnapshotPart.QualityClassText, part.QualityClassText, StringComparison.Ordinal)
                && string.Equals(tooltipSnapshotPart.IncomeContributionText, part.IncomeContributionText, StringComparison.Ordinal)
                && string.Equals(tooltipSnapshotPart.IncomeContributionLabel, part.IncomeContributionLabel, StringComparison.Ordinal)
                && string.Equals(tooltipSnapshotPart.BaseValueText, part.BaseValueText, StringComparison.Ordinal)
                && string.Equals(tooltipSnapshotPart.TraitText, part.TraitText, StringComparison.Ordinal);
        }

        /// <summary>
        /// The snapshot is marked usable only for a nonzero epoch and a non-compare part. Otherwise
        /// the next Render rebuilds the tooltip.
        /// </summary>
        private void RememberTooltip(
            SelectedPcPartSnapshot part,
            bool hasAffordableUpgrade,
            int tooltipEpoch)
        {
            hasTooltipSnapshot = tooltipEpoch != 0 && !part.HasCompareTooltip;
            tooltipSnapshotPart = part;
            tooltipSnapshotEpoch = tooltipEpoch;
            tooltipSnapshotUpgrade = hasAffordableUpgrade;
            tooltipSnapshotClickable = clicked != null;
            tooltipSnapshotClickText = clickActionText;
            tooltipSnapshotTrigger = tooltipTrigger;
        }

        /// <summary>
        /// Besides blanking the visuals, this drops the callback, the action text and the tooltip
        /// snapshot. The next Render therefore rebuilds the tooltip and leaves the button disabled
        /// until Initialize runs again. Existing material clones are kept for reuse.
        /// </summary>
        public void Clear()
        {
            hasPart = false;
            hasTooltipSnapshot = false;
            clicked = null;
            clickActionText = string.Empty;
            SetUpgradeAvailable(false);

            if (partIcon != null)
            {
                partIcon.sprite = null;
                partIcon.enabled = false;
            }

            if (classTriangle != null)
            {
                classTriangle.enabled = false;
                ClassColorCycleAnimator.Stop(classTriangle);
            }

            if (tooltipTrigger != null)
            {
                tooltipTrigger.SetTooltipContent(string.Empty, string.Empty);
            }

            if (button != null)
            {
                button.interactable = false;
            }
        }

        /// <summary>
        /// Clicks on a cleared row, or on a row without a callback, are ignored. The type passed is
        /// the one stored by the last Render.
        /// </summary>
        private void HandleClicked()
        {
            if (!hasPart || clicked == null)
            {
                return;
            }

            clicked(componentType);
        }

        /// <summary>
        /// The RemoveListener before AddListener keeps one listener even if this button was bound
        /// earlier without being tracked. boundButton skips the work when the same instance is seen
        /// again.
        /// </summary>
        private void BindButton()
        {
            if (button == null || ReferenceEquals(boundButton, button))
            {
                return;
            }

            button.onClick.RemoveListener(HandleClicked);
            button.onClick.AddListener(HandleClicked);
            boundButton = button;
        }

        /// <summary>
        /// Cheap to call often. Each step fills only fields that are still null, and the child scan
        /// runs once. Awake passes false so no component is added that early.
        /// </summary>
        private void ResolveReferences(bool allowAddMissingTooltipTrigger = true)
        {
            if (button == null)
            {
                button = GetComponent<Button>();
            }

            // The scan includes inactive children. The first image named "PartIMG" or "PartIcon"
            // becomes the icon. The continue keeps that same image from also becoming the
            // triangle.
            if (!imageReferencesScanned && (partIcon == null || classTriangle == null))
            {
                imageReferencesScanned = true;
                Image[] images = GetComponentsInChildren<Image>(true);
                for (int i = 0; i < images.Length; i++)
                {
                    Image image = images[i];
                    if (image == null)
                    {
                        continue;
                    }

                    if (partIcon == null && (image.gameObject.name == "PartIMG" || image.gameObject.name == "PartIcon"))
                    {
                        partIcon = image;
                        configuredIcon = partIcon.sprite;
                        continue;
                    }

                    if (classTriangle == null && image.gameObject.name == "ClassTriangle")
                    {
                        classTriangle = image;
                    }
                }
            }

            // Covers an icon assigned in the inspector: its authored sprite is captured as the
            // fallback the first time it is seen.
            if (configuredIcon == null && partIcon != null)
            {
                configuredIcon = partIcon.sprite;
            }

            if (tooltipTrigger == null)
            {
                tooltipTrigger = GetComponent<TooltipTriggerView>();
            }

            // Not added in edit mode, so editor-time calls never attach components.
            if (tooltipTrigger == null && allowAddMissingTooltipTrigger && Application.isPlaying)
            {
                tooltipTrigger = gameObject.AddComponent<TooltipTriggerView>();
            }
        }

        /// <summary>
        /// Quality01 is scaled to 0–100 and rounded; for example, 0.734 becomes 73.4 and then 73. A
        /// palette entry for that value binds the triangle animator with its color and cycle
        /// colors. A missing palette or entry stops the animator instead.
        /// </summary>
        private void ApplyClassTriangleColor(SelectedPcPartSnapshot part)
        {
            if (classTriangle == null)
            {
                return;
            }

            PcComponentClassPalette palette = ResolveClassPalette();
            int qualityClassValue = Mathf.RoundToInt(part.Quality01 * 100f);
            PcComponentClassEntry classEntry;
            if (palette != null && palette.TryGetEntry(qualityClassValue, out classEntry))
            {
                ClassColorCycleAnimator.Bind(classTriangle, classEntry.Color, classEntry.CycleColors);
                return;
            }

            ClassColorCycleAnimator.Stop(classTriangle);
        }

        /// <summary>
        /// Returns early when there is no upgrade and nothing was ever cloned, so rows that never
        /// showed an upgrade never clone materials. Otherwise the clones are ensured, then either
        /// recolored from the class color or reset to their captured originals.
        /// </summary>
        private void ApplyUpgradeAvailableColors(SelectedPcPartSnapshot part, bool hasAffordableUpgrade)
        {
            if (!hasAffordableUpgrade && upgradeVisualMaterialBindings.Count == 0)
            {
                return;
            }

            EnsureUpgradeVisualMaterials();

            Color classColor;
            // With no upgrade, or no palette color for the rounded quality, the originals are
            // restored. The same rounding is used as for the triangle color.
            if (!hasAffordableUpgrade || !TryGetClassColor(Mathf.RoundToInt(part.Quality01 * 100f), out classColor))
            {
                ResetUpgradeAvailableColors();
                return;
            }

            // Each channel moves a quarter of the way toward 1; for example, a class color of
            // (0.2, 0.6, 1.0) gives a stripe of (0.4, 0.7, 1.0).
            Color stripeColor = new Color(
                Mathf.Lerp(classColor.r, 1f, UpgradeStripeLightenAmount),
                Mathf.Lerp(classColor.g, 1f, UpgradeStripeLightenAmount),
                Mathf.Lerp(classColor.b, 1f, UpgradeStripeLightenAmount),
                classColor.a);

            for (int i = 0; i < upgradeVisualMaterialBindings.Count; i++)
            {
                Material material = upgradeVisualMaterialBindings[i].RuntimeMaterial;
                if (material == null)
                {
                    continue;
                }

                material.SetColor(UpgradeFillColorId, classColor);
                material.SetColor(UpgradeStripeColorId, stripeColor);

                // Stripe strength is set only where the material supports it; other materials keep
                // the fill and stripe changes alone.
                if (material.HasProperty(UpgradeStripeStrengthId))
                {
                    material.SetFloat(UpgradeStripeStrengthId, UpgradeStripeStrength);
                }
            }
        }

        /// <summary>
        /// On a miss this returns false with white as the out value. The caller treats false as a
        /// reason to reset the colors.
        /// </summary>
        private bool TryGetClassColor(int quality, out Color color)
        {
            PcComponentClassPalette palette = ResolveClassPalette();
            if (palette != null && palette.TryGetColor(quality, out color))
            {
                return true;
            }

            color = Color.white;
            return false;
        }

        /// <summary>
        /// visualDefaultsProvider is passed by ref, so the resolver can update this field between
        /// calls. A null result from the resolver yields a null palette.
        /// </summary>
        private PcComponentClassPalette ResolveClassPalette()
        {
            PcVisualDefaults visualDefaults = PcIconVisualResolver.ResolveVisualDefaults(this, ref visualDefaultsProvider);
            return visualDefaults != null ? visualDefaults.ClassPalette : null;
        }

        /// <summary>
        /// Once any binding exists, no rescan happens, so images added or activated later are not
        /// picked up. If neither root yields a binding, the scan repeats on every call.
        /// </summary>
        private void EnsureUpgradeVisualMaterials()
        {
            if (upgradeVisualMaterialBindings.Count > 0)
            {
                return;
            }

            AddUpgradeVisualMaterialBindings(upgradeAvailableVisual);
            AddUpgradeVisualMaterialBindings(upgradeAvailableVisualShader);
        }

        /// <summary>
        /// Skips the root's own image, children whose own active flag is off, images already bound,
        /// and materials lacking the fill or stripe property. Each remaining image gets its own
        /// material copy, so recoloring one row leaves the shared material untouched. The original
        /// material, image color and fill and stripe colors are kept for undoing.
        /// </summary>
        private void AddUpgradeVisualMaterialBindings(GameObject visualRoot)
        {
            if (visualRoot == null)
            {
                return;
            }

            Image[] visualImages = visualRoot.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < visualImages.Length; i++)
            {
                Image image = visualImages[i];
                if (image == null || image.gameObject == visualRoot || !image.gameObject.activeSelf)
                {
                    continue;
                }

                if (HasUpgradeVisualMaterialBinding(image))
                {
                    continue;
                }

                Material originalMaterial = image.material;
                if (originalMaterial == null
                    || !originalMaterial.HasProperty(UpgradeFillColorId)
                    || !originalMaterial.HasProperty(UpgradeStripeColorId))
                {
                    continue;
                }

                // The Material copy constructor clones the original's shader and property values.
                // The suffix marks the clone by name.
                Material runtimeMaterial = new Material(originalMaterial)
                {
                    name = originalMaterial.name + " (Runtime)"
                };

                Color originalImageColor = image.color;
                Color originalFillColor = originalMaterial.GetColor(UpgradeFillColorId);
                Color originalStripeColor = originalMaterial.GetColor(UpgradeStripeColorId);

                image.material = runtimeMaterial;
                // The image color is set to white while the clone is in use. OriginalImageColor
                // keeps the authored value for ReleaseUpgradeVisualMaterials.
                image.color = Color.white;

                upgradeVisualMaterialBindings.Add(new UpgradeVisualMaterialBinding(
                    image,
                    originalMaterial,
                    runtimeMaterial,
                    originalImageColor,
                    originalFillColor,
                    originalStripeColor));
            }
        }

        /// <summary>
        /// A linear search by reference identity.
        /// </summary>
        private bool HasUpgradeVisualMaterialBinding(Image image)
        {
            for (int i = 0; i < upgradeVisualMaterialBindings.Count; i++)
            {
                if (ReferenceEquals(upgradeVisualMaterialBindings[i].Image, image))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Restores the fill and stripe colors captured at clone time. Stripe strength is copied
        /// from the original material's current value, when it has that property.
        /// </summary>
        private void ResetUpgradeAvailableColors()
        {
            for (int i = 0; i < upgradeVisualMaterialBindings.Count; i++)
            {
                UpgradeVisualMaterialBinding binding = upgradeVisualMaterialBindings[i];
                if (binding.RuntimeMaterial == null)
                {
                    continue;
                }

                binding.RuntimeMaterial.SetColor(UpgradeFillColorId, binding.OriginalFillColor);
                binding.RuntimeMaterial.SetColor(UpgradeStripeColorId, binding.OriginalStripeColor);

                if (binding.OriginalMaterial != null && binding.OriginalMaterial.HasProperty(UpgradeStripeStrengthId))
                {
                    binding.RuntimeMaterial.SetFloat(UpgradeStripeStrengthId, binding.OriginalMaterial.GetFloat(UpgradeStripeStrengthId));
                }
            }
        }

        /// <summary>
        /// An image gets its original material and color back only if it still uses this row's
        /// clone, so a material assigned elsewhere is left alone. Destroy is used in play mode and
        /// DestroyImmediate in edit mode, where Unity does not allow Destroy. Clearing the list
        /// means the next upgrade clones again.
        /// </summary>
        private void ReleaseUpgradeVisualMaterials()
        {
            for (int i = 0; i < upgradeVisualMaterialBindings.Count; i++)
            {
                UpgradeVisualMaterialBinding binding = upgradeVisualMaterialBindings[i];
                if (binding.Image != null && ReferenceEquals(binding.Image.material, binding.RuntimeMaterial))
                {
                    binding.Image.material = binding.OriginalMaterial;
                    binding.Image.color = binding.OriginalImageColor;
                }

                if (binding.RuntimeMaterial == null)
                {
                    continue;
                }

                if (Application.isPlaying)
                {
                    Destroy(binding.RuntimeMaterial);
                }
                else
                {
                    DestroyImmediate(binding.RuntimeMaterial);
                }
            }

            upgradeVisualMaterialBindings.Clear();
        }

        /// <summary>
        /// Decorative graphics, including every graphic under both upgrade roots, are excluded from
        /// raycasts so pointer hits go to the row rather than to them.
        /// </summary>
        private void ConfigureDecorativeRaycasts()
        {
            if (partIcon != null)
            {
                partIcon.raycastTarget = false;
            }

            if (classTriangle != null)
            {
                classTriangle.raycastTarget = false;
            }

            if (upgradeAvailableVisual != null)
            {
                Graphic[] graphics = upgradeAvailableVisual.GetComponentsInChildren<Graphic>(true);
                for (int i = 0; i < graphics.Length; i++)
                {
                    graphics[i].raycastTarget = false;
                }
            }

            if (upgradeAvailableVisualShader != null)
            {
                Graphic[] graphics = upgradeAvailableVisualShader.GetComponentsInChildren<Graphic>(true);
                for (int i = 0; i < graphics.Length; i++)
                {
                    graphics[i].raycastTarget = false;
                }
            }
        }

        /// <summary>
        /// isUpgradeAvailable is read on every frame by the pulse coroutines and ends them once
        /// false. Both roots are shown or hidden together, but only the non-shader root pulses.
        /// </summary>
        private void SetUpgradeAvailable(bool available)
        {
            isUpgradeAvailable = available;

            if (upgradeAvailableVisual != null)
            {
                upgradeAvailableVisual.SetActive(available);
            }
            if (upgradeAvailableVisualShader != null)
            {
                upgradeAvailableVisualShader.SetActive(available);
            }

            if (available)
            {
                StartUpgradeAvailablePulse();
            }
            else
            {
                StopUpgradeAvailablePulse();
            }
        }

        /// <summary>
        /// Needs the pulsing root, no routine already running, and an active and enabled component,
        /// because coroutines cannot start on an inactive object.
        /// </summary>
        private void StartUpgradeAvailablePulse()
        {
            if (upgradeAvailableVisual == null || upgradeAvailablePulseRoutine != null || !isActiveAndEnabled)
            {
                return;
            }

            CacheUpgradeAvailableVisualRestScale();
            upgradeAvailablePulseRoutine = StartCoroutine(PlayUpgradeAvailablePulseLoop());
        }

        /// <summary>
        /// Stopping mid-pulse would leave the visual enlarged, so the cached rest scale is written
        /// back.
        /// </summary>
        private void StopUpgradeAvailablePulse()
        {
            if (upgradeAvailablePulseRoutine != null)
            {
                StopCoroutine(upgradeAvailablePulseRoutine);
                upgradeAvailablePulseRoutine = null;
            }

            if (upgradeAvailableVisual != null && hasUpgradeAvailableVisualRestScale)
            {
                upgradeAvailableVisual.transform.localScale = upgradeAvailableVisualRestScale;
            }
        }

        private void CacheUpgradeAvailableVisualRestScale()
        {
            if (upgradeAvailableVisual == null || hasUpgradeAvailableVisualRestScale)
            {
                return;
            }

            upgradeAvailableVisualRestScale = upgradeAvailableVisual.transform.localScale;
            hasUpgradeAvailableVisualRestScale = true;
        }

        /// <summary>
        /// Runs until the flag drops or the visual is gone. A realtime wait keeps pulses going when
        /// timeScale is 0. The handle is cleared on a natural exit so a later start is allowed.
        /// </summary>
        private IEnumerator PlayUpgradeAvailablePulseLoop()
        {
            while (isUpgradeAvailable && upgradeAvailableVisual != null)
            {
                yield return PlayUpgradeAvailablePulse();
                yield return new WaitForSecondsRealtime(UpgradeAvailablePulseIntervalSeconds);
            }

            upgradeAvailablePulseRoutine = null;
        }

        /// <summary>
        /// Grow eases from 1 to 1.15 with SmoothStep, hold stays at 1.15, and return eases back to
        /// 1. For example, elapsed 0.08 gives t = 0.5 and a scale of 1.075; 0.20 is in the hold at
        /// 1.15; 0.38 gives t = (0.38 − 0.24) / 0.28 = 0.5 and 1.075 again. The rest scale is
        /// restored at the end or on early exit.
        /// </summary>
        private IEnumerator PlayUpgradeAvailablePulse()
        {
            float elapsedSeconds = 0f;
            float durationSeconds = UpgradeAvailablePulseGrowSeconds
                + UpgradeAvailablePulseHoldSeconds
                + UpgradeAvailablePulseReturnSeconds;
            Transform visualTransform = upgradeAvailableVisual.transform;

            while (elapsedSeconds < durationSeconds && isUpgradeAvailable)
            {
                elapsedSeconds += Time.unscaledDeltaTime;
                float scaleMultiplier;

                if (elapsedSeconds <= UpgradeAvailablePulseGrowSeconds)
                {
                    float t = Mathf.Clamp01(elapsedSeconds / UpgradeAvailablePulseGrowSeconds);
                    scaleMultiplier = Mathf.Lerp(1f, UpgradeAvailablePulseScale, Mathf.SmoothStep(0f, 1f, t));
                }
                else if (elapsedSeconds <= UpgradeAvailablePulseGrowSeconds + UpgradeAvailablePulseHoldSeconds)
                {
                    scaleMultiplier = UpgradeAvailablePulseScale;
                }
                else
                {
                    float t = Mathf.Clamp01((elapsedSeconds - UpgradeAvailablePulseGrowSeconds - UpgradeAvailablePulseHoldSeconds) / UpgradeAvailablePulseReturnSeconds);
                    scaleMultiplier = Mathf.Lerp(UpgradeAvailablePulseScale, 1f, Mathf.SmoothStep(0f, 1f, t));
                }

                visualTransform.localScale = upgradeAvailableVisualRestScale * scaleMultiplier;
                yield return null;
            }

            if (upgradeAvailableVisual != null && hasUpgradeAvailableVisualRestScale)
            {
                upgradeAvailableVisual.transform.localScale = upgradeAvailableVisualRestScale;
            }
        }

        /// <summary>
        /// Delegates with empty action text, so an included action line uses the default
        /// browse-upgrades text.
        /// </summary>
        private static string BuildTooltipBody(
            SelectedPcPartSnapshot part,
            bool includeBrowseAction,
            bool hasAffordableUpgrade)
        {
            return BuildTooltipBodyWithAction(part, includeBrowseAction, string.Empty, hasAffordableUpgrade);
        }

        /// <summary>
        /// Both layouts end in the same order: skipped notice, upgrade notice, body, action line.
        /// In compare mode the notices are prepended before the action is appended. In standard
        /// mode the action is appended first, but the result reads the same.
        /// </summary>
        private static string BuildTooltipBodyWithAction(
            SelectedPcPartSnapshot part,
            bool includeBrowseAction,
            string localizedClickActionText,
            bool hasAffordableUpgrade)
        {
            if (part.HasCompareTooltip)
            {
                return AppendClickAction(
                    PrependSkippedNotice(part, PrependUpgradeAvailableNotice(BuildCompareTooltipBody(part), hasAffordableUpgrade)),
                    part,
                    includeBrowseAction,
                    localizedClickActionText);
            }

            // When class text is present, a different localized key shows the score together with
            // the class.
            string qualityText = Loc.Format("dashboard.selected_pc.part.quality_score", part.QualityText);
            if (!string.IsNullOrWhiteSpace(part.QualityClassText))
            {
                qualityText = Loc.Format(
                    "dashboard.selected_pc.part.quality_score_with_class",
                    part.QualityText,
                    part.QualityClassText);
            }

            // The type and quality lines are always present. Income, base value and trait lines
            // are added only when their text is not blank, and trait text is appended raw.
            string body = FormatTooltipField(Loc.Get("common.type"), part.PartTitle)
                + "\n"
                + FormatTooltipField(Loc.Get("common.quality"), FormatTooltipAccent(qualityText));

            if (!string.IsNullOrWhiteSpace(part.IncomeContributionText))
            {
                body += "\n" + FormatTooltipField(GetContributionLabel(part), FormatTooltipIncome(part.IncomeContributionText));
            }

            if (!string.IsNullOrWhiteSpace(part.BaseValueText))
            {
                body += "\n" + FormatTooltipField(Loc.Get("common.base_value"), part.BaseValueText);
            }

            if (!string.IsNullOrWhiteSpace(part.TraitText))
            {
                body += "\n" + part.TraitText;
            }

            body = AppendClickAction(body, part, includeBrowseAction, localizedClickActionText);
            return PrependSkippedNotice(part, PrependUpgradeAvailableNotice(body, hasAffordableUpgrade));
        }

        /// <summary>
        /// Blank custom text falls back to the localized browse line for the part title. The action
        /// goes after a blank line, in italics, colored with the same value as the neutral color.
        /// </summary>
        private static string AppendClickAction(
            string body,
            SelectedPcPartSnapshot part,
            bool includeAction,
            string localizedClickActionText)
        {
            if (!includeAction)
            {
                return body;
            }

            string actionText = string.IsNullOrWhiteSpace(localizedClickActionText)
                ? Loc.Format("dashboard.selected_pc.part.browse_upgrades", part.PartTitle)
                : localizedClickActionText;
            return body + "\n\n<color=#707070><i>" + actionText + "</i></color>";
        }

        /// <summary>
        /// The notice uses the income formatting and sits above the body after a blank line.
        /// </summary>
        private static string PrependUpgradeAvailableNotice(string body, bool hasAffordableUpgrade)
        {
            if (!hasAffordableUpgrade)
            {
                return body;
            }

            string notice = FormatTooltipIncome(Loc.Get("dashboard.selected_pc.part.upgrade_available"));
            return notice + "\n\n" + body;
        }

        /// <summary>
        /// The localized skipped line, with its reason, is placed above everything else, including
        /// the upgrade notice.
        /// </summary>
        private static string PrependSkippedNotice(SelectedPcPartSnapshot part, string body)
        {
            if (!part.WasSkipped)
            {
                return body;
            }

            return Loc.Format("pcstore.build.skipped_reason", GetSkipReasonText(part.SkipReason)) + "\n\n" + body;
        }

        /// <summary>
        /// Any reason not listed here maps to the generic install-unavailable message.
        /// </summary>
        private static string GetSkipReasonText(PcComponentInstallFailureReason failureReason)
        {
            switch (failureReason)
            {
                case PcComponentInstallFailureReason.ComponentAlreadyInstalled:
                    return Loc.Get("pcstore.message.component_already_installed");
                case PcComponentInstallFailureReason.ComponentNotAnUpgrade:
                    return Loc.Get("pcstore.message.component_not_upgrade");
                case PcComponentInstallFailureReason.ComponentLockedByResearch:
                    return Loc.Get("pcstore.message.component_locked_research");
                case PcComponentInstallFailureReason.InvalidComponentCategory:
                    return Loc.Get("pcstore.message.component_category_not_installable");
                case PcComponentInstallFailureReason.MissingComponent:
                    return Loc.Get("pcstore.message.component_required");
                default:
                    return Loc.Get("pcstore.message.build_install_unavailable");
            }
        }

        /// <summary>
        /// There are three layouts. Same shows the installed part name. An empty old slot shows
        /// current as empty plus the new name. Any other status shows the current and new names.
        /// Each then appends the output share, income delta and trait lines in that order.
        /// </summary>
        private static string BuildCompareTooltipBody(SelectedPcPartSnapshot part)
        {
            string statusText = GetCompareStatusText(part);
            string statusColor = GetCompareStatusColor(part.CompareStatus);
            string status = "<color=" + statusColor + "><b>" + statusText + "</b></color>";
            string newPartName = FormatComparePartName(part.PartName);

            if (part.CompareStatus == ReadyPcPartCompareStatus.Same)
            {
                string sameBody = status
                    + "\n"
                    + FormatTooltipField(Loc.Get("common.installed"), FormatComparePartName(part.CompareOldPartName));
                sameBody = AppendOutputShareLine(sameBody, part);
                sameBody = AppendCompareIncomeLine(sameBody, GetCompareIncomeResultText(part));
                return AppendTraitCompareLine(sameBody, part);
            }

            if (part.CompareOldIsEmpty)
            {
                string installBody = status
                    + "\n"
                    + FormatTooltipField(Loc.Get("common.current"), Loc.Get("common.empty"))
                    + "\n"
                    + FormatTooltipField(Loc.Get("common.new"), FormatTooltipAccent(newPartName));
                installBody = AppendOutputShareLine(installBody, part);
                installBody = AppendCompareIncomeLine(installBody, GetCompareIncomeResultText(part));
                return AppendTraitCompareLine(installBody, part);
            }

            string diffBody = status
                + "\n"
                + FormatTooltipField(Loc.Get("common.current"), FormatComparePartName(part.CompareOldPartName))
                + "\n"
                + FormatTooltipField(Loc.Get("common.new"), FormatTooltipAccent(newPartName));
            diffBody = AppendOutputShareLine(diffBody, part);
            diffBody = AppendCompareIncomeLine(diffBody, GetCompareIncomeResultText(part));
            return AppendTraitCompareLine(diffBody, part);
        }

        /// <summary>
        /// A trait delta always wins. Otherwise the plain trait text is shown only for Same, where
        /// the part itself does not change.
        /// </summary>
        private static string AppendTraitCompareLine(string body, SelectedPcPartSnapshot part)
        {
            if (!string.IsNullOrWhiteSpace(part.CompareTraitDeltaText))
            {
                return body + "\n\n" + part.CompareTraitDeltaText;
            }

            if (part.CompareStatus != ReadyPcPartCompareStatus.Same || string.IsNullOrWhiteSpace(part.TraitText))
            {
                return body;
            }

            return body + "\n\n" + part.TraitText;
        }

        private static string GetCompareStatusText(SelectedPcPartSnapshot part)
        {
            switch (part.CompareStatus)
            {
                case ReadyPcPartCompareStatus.New:
                    return Loc.Get("dashboard.selected_pc.part.compare.new");
                case ReadyPcPartCompareStatus.Same:
                    return Loc.Get("dashboard.selected_pc.part.compare.same");
                case ReadyPcPartCompareStatus.Upgrade:
                    return Loc.Get("dashboard.selected_pc.part.compare.upgrade");
                case ReadyPcPartCompareStatus.Downgrade:
                    return Loc.Get("dashboard.selected_pc.part.compare.downgrade");
                default:
                    return Loc.Get("dashboard.selected_pc.part.compare.changed");
            }
        }

        /// <summary>
        /// Downgrade gets the downgrade color, Same and Changed get neutral, and New, Upgrade and
        /// any other status get the upgrade color.
        /// </summary>
        private static string GetCompareStatusColor(ReadyPcPartCompareStatus status)
        {
            if (status == ReadyPcPartCompareStatus.Downgrade)
            {
                return CompareDowngradeColor;
            }

            if (status == ReadyPcPartCompareStatus.Same || status == ReadyPcPartCompareStatus.Changed)
            {
                return CompareNeutralColor;
            }

            return CompareUpgradeColor;
        }

        /// <summary>
        /// The income delta line is colored by its sign. Blank delta text produces an empty line,
        /// which AppendCompareIncomeLine then drops.
        /// </summary>
        private static string GetCompareIncomeResultText(SelectedPcPartSnapshot part)
        {
            if (!string.IsNullOrWhiteSpace(part.CompareIncomeDeltaText))
            {
                string incomeColor = GetIncomeDeltaColor(part.CompareIncomeDeltaSign);
                return "<color=" + incomeColor + "><b>" + Loc.Format(
                    "pcstore.part.tooltip.change",
                    SafeTooltipValue(part.CompareIncomeDeltaText)) + "</b></color>";
            }

            return string.Empty;
        }

        private static string AppendCompareIncomeLine(string body, string incomeLine)
        {
            if (!string.IsNullOrWhiteSpace(incomeLine))
            {
                return body + "\n" + incomeLine;
            }

            return body;
        }

        /// <summary>
        /// The output share is shown only when there is no income delta, so a compare tooltip shows
        /// one of the two lines and never both.
        /// </summary>
        private static string AppendOutputShareLine(string body, SelectedPcPartSnapshot part)
        {
            if (!string.IsNullOrWhiteSpace(part.CompareIncomeDeltaText)
                || string.IsNullOrWhiteSpace(part.IncomeContributionText))
            {
                return body;
            }

            return body + "\n" + FormatTooltipField(
                GetContributionLabel(part),
                FormatTooltipIncome(part.IncomeContributionText));
        }

        /// <summary>
        /// A custom label wins; a blank label falls back to the localized output-share label.
        /// </summary>
        private static string GetContributionLabel(SelectedPcPartSnapshot part)
        {
            return !string.IsNullOrWhiteSpace(part.IncomeContributionLabel)
                ? part.IncomeContributionLabel
                : Loc.Get("common.output_share");
        }

        /// <summary>
        /// A positive sign takes the upgrade color, a negative sign the downgrade color, and zero
        /// the neutral color.
        /// </summary>
        private static string GetIncomeDeltaColor(int deltaSign)
        {
            if (deltaSign > 0)
            {
                return CompareUpgradeColor;
            }

            if (deltaSign < 0)
            {
                return CompareDowngradeColor;
            }

            return CompareNeutralColor;
        }

        /// <summary>
        /// Icons are compared only for compare tooltips whose part actually changes. The old icon
        /// stays null when the slot was empty, the root is missing, the id is blank or the lookup
        /// fails. The new icon is the one Render already resolved.
        /// </summary>
        private static TooltipIconCompareContent BuildTooltipIconCompareContent(
            SelectedPcPartSnapshot part,
            InternetCafeUiRoot uiRoot,
            Sprite newIcon)
        {
            if (!part.HasCompareTooltip
                || part.CompareStatus == ReadyPcPartCompareStatus.Same
                || part.CompareIsSamePart)
            {
                return TooltipIconCompareContent.None;
            }

            Sprite oldIcon = null;
            if (!part.CompareOldIsEmpty && uiRoot != null && !string.IsNullOrWhiteSpace(part.CompareOldComponentId))
            {
                uiRoot.TryGetPcComponentIcon(part.CompareOldComponentId, out oldIcon);
            }

            return new TooltipIconCompareContent(oldIcon, newIcon);
        }

        /// <summary>
        /// Compare tooltips are titled with the part title, shown as "-" when blank. Standard
        /// tooltips use the part name as given.
        /// </summary>
        private static string GetTooltipTitle(SelectedPcPartSnapshot part)
        {
            return part.HasCompareTooltip ? SafeTooltipValue(part.PartTitle) : part.PartName;
        }

        private static string FormatComparePartName(string partName)
        {
            return SafeTooltipValue(partName);
        }

        /// <summary>
        /// The label is shown as "-" when blank, passed through the localized label template, then
        /// made bold and given the label color.
        /// </summary>
        private static string FormatTooltipLabel(string label)
        {
            return "<color=" + TooltipLabelColor + "><b>" + Loc.Format(
                "dashboard.selected_pc.part.tooltip_label",
                SafeTooltipValue(label))
                + "</b></color>";
        }

        /// <summary>
        /// The localized field template places the formatted label next to the value; the value is
        /// inserted as given.
        /// </summary>
        private static string FormatTooltipField(string label, string value)
        {
            return Loc.Format(
                "dashboard.selected_pc.part.tooltip_field",
                FormatTooltipLabel(label),
                value);
        }

        private static string FormatTooltipAccent(string value)
        {
            return "<color=" + TooltipAccentColor + "><b>" + SafeTooltipValue(value) + "</b></color>";
        }

        private static string FormatTooltipIncome(string value)
        {
            return "<color=" + CompareUpgradeColor + "><b>" + SafeTooltipValue(value) + "</b></color>";
        }

        /// <summary>
        /// Blank or null values become "-", so a tooltip field never renders empty.
        /// </summary>
        private static string SafeTooltipValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value;
        }

        /// <summary>
        /// Holds everything needed to undo one material swap: the image, both materials, and the
        /// image, fill and stripe colors captured before the clone was applied.
        /// </summary>
        private sealed class UpgradeVisualMaterialBinding
        {
            public UpgradeVisualMaterialBinding(
                Image image,
                Material originalMaterial,
                Material runtimeMaterial,
                Color originalImageColor,
                Color originalFillColor,
                Color originalStripeColor)
            {
                Image = image;
                OriginalMaterial = originalMaterial;
                RuntimeMaterial = runtimeMaterial;
                OriginalImageColor = originalImageColor;
                OriginalFillColor = originalFillColor;
                OriginalStripeColor = originalStripeColor;
            }

            public Image Image { get; }
            public Material OriginalMaterial { get; }
            public Material RuntimeMaterial { get; }
            public Color OriginalImageColor { get; }
            public Color OriginalFillColor { get; }
            public Color OriginalStripeColor { get; }
        }
    }
}
