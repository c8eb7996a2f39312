/*
 * Shows the selected component's icon, name and price in a summary group, from either a runtime
 * definition or an asset; only the asset path supplies an icon. The price is the game context's
 * purchase price when a context is available, otherwise the base price, and is formatted as money.
 * The root is also exposed as a tutorial highlight target.
 */
using InternetCafeIdle.Numbers;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class PCPartsSelectedItemView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Root GameObject for the selected item group. Uses this GameObject when empty.")]
        private GameObject root;

        [SerializeField]
        [Tooltip("Image used for the selected component icon.")]
        private Image Selected_IMG;

        [SerializeField]
        [Tooltip("TextMeshPro label used for the selected component name.")]
        private TMPro.TMP_Text Selected_TXT;

        [SerializeField]
        [Tooltip("TextMeshPro label used for the selected component price.")]
        private TMPro.TMP_Text SelectedPrice_TXT;

        /// <summary>
        /// Succeeds only when this component is active and enabled and the root is active in the
        /// hierarchy with a RectTransform. The target may still be assigned when false is returned.
        /// </summary>
        public bool TryGetTutorialTarget(out RectTransform target)
        {
            var targetObject = root != null ? root : gameObject;
            target = targetObject != null
                ? targetObject.transform as RectTransform
                : null;
            return isActiveAndEnabled && target != null && targetObject.activeInHierarchy;
        }

        private void Awake()
        {
            EnsureRoot();
            ConfigureDecorativeRaycasts();
        }

        public void Render(PcComponentDefinition component)
        {
            if (component == null)
            {
                RenderEmpty();
                return;
            }

            // A runtime definition carries no icon here, so the image is cleared and disabled.
            SetIcon(null);
            SetVisible(true);
            SetText(Selected_TXT, component.DisplayName);
            SetText(SelectedPrice_TXT, BigDoubleFormatter.FormatMoneyCost(ResolveDisplayPrice(component)));
        }

        public void Render(PcComponentDefinitionAsset component)
        {
            if (component == null)
            {
                RenderEmpty();
                return;
            }

            SetIcon(component.Icon);
            SetVisible(true);
            SetText(Selected_TXT, component.DisplayName);
            // The price goes through the runtime definition converted from the asset, so both
            // overloads use the same price rule.
            SetText(SelectedPrice_TXT, BigDoubleFormatter.FormatMoneyCost(ResolveDisplayPrice(component.ToRuntimeDefinition())));
        }

        /// <summary>
        /// Clears content but leaves visibility to the caller.
        /// </summary>
        public void RenderEmpty()
        {
            SetIcon(null);
            SetText(Selected_TXT, string.Empty);
            SetText(SelectedPrice_TXT, string.Empty);
        }

        public void SetVisible(bool visible)
        {
            EnsureRoot().SetActive(visible);
        }

        /// <summary>
        /// A null icon disables the image so an empty sprite is not drawn; the strip animator is
        /// rebound with whatever sprite is set.
        /// </summary>
        private void SetIcon(Sprite icon)
        {
            if (Selected_IMG == null)
            {
                return;
            }

            Selected_IMG.sprite = icon;
            Selected_IMG.enabled = icon != null;
            Selected_IMG.raycastTarget = false;
            SpriteStripAnimator.Bind(Selected_IMG, icon);
        }

        private void ConfigureDecorativeRaycasts()
        {
            if (Selected_IMG != null)
            {
                Selected_IMG.raycastTarget = false;
            }
        }

        private GameObject EnsureRoot()
        {
            if (root == null)
            {
                root = gameObject;
            }

            return root;
        }

        /// <summary>
        /// Null values display as empty text, and a missing label is skipped.
        /// </summary>
        private static void SetText(TMPro.TMP_Text text, string value)
        {
            if (text != null)
            {
                text.text = value ?? string.Empty;
            }
        }

        /// <summary>
        /// A null component prices at zero; without a game context the definition's BasePrice is
        /// used instead of the context's purchase price.
        /// </summary>
        private static BigDouble ResolveDisplayPrice(PcComponentDefinition component)
        {
            if (component == null)
            {
                return BigDouble.Zero;
            }

            if (!InternetCafeGameRoot.TryGetContext(out var context))
            {
                return component.BasePrice;
            }

            return context.GetComponentPurchasePrice(component);
        }
    }
}
