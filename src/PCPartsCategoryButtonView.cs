/*
 * Represents one clickable PC-part category row. It resolves its Button, reports its component
 * type to the listener given to Initialize, switches a selected background and label colour, and
 * drives an upgrade-available animation on its icon and label. A row whose type is not a gameplay
 * type deactivates itself in Awake and also ignores clicks. The animator is ticked on enable and
 * every frame while available, and reset on disable; its targets and sprite are set again on every
 * SetUpgradeAvailable call.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class PCPartsCategoryButtonView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("PC component category represented by this clickable row.")]
        private PcComponentType componentCategory;

        [SerializeField]
        [Tooltip("UGUI button for this category row. Resolved from this object or children when empty.")]
        private Button button;

        [SerializeField]
        [Tooltip("Visual background enabled while this category is selected.")]
        private GameObject ButtonActiveBG;

        [SerializeField]
        [Tooltip("Optional TextMeshPro category label.")]
        private TMPro.TMP_Text label;

        [SerializeField]
        [Tooltip("Optional category icon image.")]
        private Image icon;

        [SerializeField]
        [Tooltip("Optional legacy attention image. Its sprite is used as a fallback when the categories view has no shared upgrade icon assigned.")]
        private Image upgradeAvailableImage;

        /// <summary>
        /// One animator per row, used by Awake, the enable and disable callbacks, Update and
        /// SetUpgradeAvailable.
        /// </summary>
        private readonly PCStoreUpgradeIndicatorAnimator upgradeIndicatorAnimator = new PCStoreUpgradeIndicatorAnimator();
        private Action<PcComponentType> categorySelected;
        /// <summary>
        /// One-time warning flags, so each problem is logged once however often the method runs.
        /// </summary>
        private bool warnedMissingButton;
        private bool warnedMissingActiveBackground;

        public PcComponentType ComponentType => componentCategory;

        private void Awake()
        {
            // A non-gameplay row switches itself off before anything is wired.
            if (!PcComponentRules.IsGameplayComponentType(componentCategory))
            {
                gameObject.SetActive(false);
                return;
            }

            ResolveButton();
            // The icon, the legacy image and every Graphic under the active background stop
            // catching raycasts.
            ConfigureDecorativeRaycasts();
            ConfigureUpgradeIndicator();
            // The indicator starts off.
            upgradeIndicatorAnimator.SetAvailable(false);
            // The legacy image is hidden unless it is the icon itself, so its sprite serves only
            // as a fallback source.
            if (upgradeAvailableImage != null && upgradeAvailableImage != icon)
            {
                upgradeAvailableImage.enabled = false;
            }
        }

        private void OnEnable()
        {
            // The animator is ticked once on enable; after that, Update ticks it only while the
            // indicator is available.
            upgradeIndicatorAnimator.Tick();
        }

        private void OnDisable()
        {
            upgradeIndicatorAnimator.ResetFrame();
        }

        private void Update()
        {
            if (!upgradeIndicatorAnimator.IsAvailable)
            {
                return;
            }

            upgradeIndicatorAnimator.Tick();
        }

        private void OnDestroy()
        {
            if (button != null)
            {
                button.onClick.RemoveListener(HandleClicked);
            }
        }

        public void Initialize(Action<PcComponentType> listener)
        {
            categorySelected = listener;

            if (!ResolveButton())
            {
                return;
            }

            // Removing the handler before adding it keeps repeated Initialize calls from
            // registering it twice.
            button.onClick.RemoveListener(HandleClicked);
            button.onClick.AddListener(HandleClicked);
            ButtonClickSfx.Ensure(button);
        }

        public void SetSelected(bool selected)
        {
            SetLabelSelectedColor(selected);

            // The label colour changes even when the background is missing; only the background
            // part warns.
            if (ButtonActiveBG != null)
            {
                ButtonActiveBG.SetActive(selected);
                return;
            }

            if (!warnedMissingActiveBackground)
            {
                warnedMissingActiveBackground = true;
                Debug.LogWarning("PCPartsCategoryButtonView has no ButtonActiveBG assigned.", this);
            }
        }

        public void SetUpgradeAvailable(bool available)
        {
            // Without a shared sprite, the legacy image's sprite is used if there is one.
            SetUpgradeAvailable(available, null);
        }

        public void SetUpgradeAvailable(bool available, Sprite sharedUpgradeAvailableIcon)
        {
            // Targets are set again on every call, so a shared sprite given later replaces the
            // fallback.
            ConfigureUpgradeIndicator(sharedUpgradeAvailableIcon);
            upgradeIndicatorAnimator.SetAvailable(available);
        }

        private void HandleClicked()
        {
            // Clicks are guarded by the same check as Awake.
            if (!PcComponentRules.IsGameplayComponentType(componentCategory))
            {
                return;
            }

            categorySelected?.Invoke(componentCategory);
        }

        private bool ResolveButton()
        {
            if (button == null)
            {
                // Looks on this object first, then on children including inactive ones; the result
                // is kept in the field.
                button = GetComponent<Button>();
            }

            if (button == null)
            {
                button = GetComponentInChildren<Button>(true);
            }

            if (button == null && !warnedMissingButton)
            {
                warnedMissingButton = true;
                Debug.LogWarning("PCPartsCategoryButtonView could not find a Button on this GameObject or its children.", this);
            }

            return button != null;
        }

        private void ConfigureDecorativeRaycasts()
        {
            if (icon != null)
            {
                icon.raycastTarget = false;
            }

            if (upgradeAvailableImage != null)
            {
                upgradeAvailableImage.raycastTarget = false;
            }

            DisableGraphicRaycasts(ButtonActiveBG);
        }

        private void ConfigureUpgradeIndicator(Sprite sharedUpgradeAvailableIcon = null)
        {
            Sprite indicatorSprite = sharedUpgradeAvailableIcon;
            // The shared sprite from the categories view takes precedence, then the legacy image's
            // sprite, otherwise null.
            if (indicatorSprite == null && upgradeAvailableImage != null)
            {
                indicatorSprite = upgradeAvailableImage.sprite;
            }

            upgradeIndicatorAnimator.SetTargets(icon, label, indicatorSprite);
        }

        private void SetLabelSelectedColor(bool selected)
        {
            if (label != null)
            {
                // Selected rows get white text and all others black.
                label.color = selected ? Color.white : Color.black;
            }
        }

        private static void DisableGraphicRaycasts(GameObject target)
        {
            if (target == null)
            {
                return;
            }

            Graphic[] graphics = target.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                // Graphics under inactive children are included too, since the search passes true.
                graphics[i].raycastTarget = false;
            }
        }
    }
}
