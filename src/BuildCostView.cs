/*
 * Shows the selected build price and a Buy button from a preview model, and raises BuyBuildClicked
 * when the button is pressed. Render hides the group when there is no model or the model says not
 * to show the cost. Otherwise it fills the labels and enables the button only when the model has a
 * target and can buy. The group starts hidden in Awake, and the click handler is bound there and
 * again on each enable.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class BuildCostView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Root GameObject for the Build cost group. Uses this GameObject when empty.")]
        private GameObject root;

        [SerializeField]
        [Tooltip("TextMeshPro label for selected Build parts price.")]
        private TMP_Text priceText;

        [SerializeField]
        [Tooltip("Optional TextMeshPro label for final cost.")]
        private TMP_Text finalCostText;

        [SerializeField]
        [Tooltip("Optional Buy button. Enabled only when the core Build quote allows install.")]
        private Button buyButton;

        [SerializeField]
        [Tooltip("Optional TextMeshPro label inside the Buy button.")]
        private TMP_Text buyButtonText;

        public event Action BuyBuildClicked;

        private void Awake()
        {
            // Binding first lets SetVisible below reach a button that was found by child search
            // rather than assigned.
            BindButton();
            SetVisible(false);
        }

        private void OnEnable()
        {
            BindButton();
        }

        private void OnDestroy()
        {
            if (buyButton != null)
            {
                buyButton.onClick.RemoveListener(HandleBuyBuildClicked);
            }
        }

        public void Render(BuildPreviewModel model)
        {
            if (model == null || !model.ShouldShowCost)
            {
                SetVisible(false);
                return;
            }

            SetVisible(true);
            SetText(priceText, model.PriceText);
            // The final-cost label is cleared, and the final cost text is shown on the Buy
            // button's own label instead.
            SetText(finalCostText, string.Empty);
            bool buildAvailable = model.HasTarget && model.CanBuy;
            SetText(buyButtonText, model.FinalCostText);
            SetBuyButtonInteractable(buildAvailable);
        }

        public void SetVisible(bool visible)
        {
            GameObject target = root != null ? root : gameObject;
            if (target.activeSelf != visible)
            {
                target.SetActive(visible);
            }

            // The button is shown and hidden with the group. When hidden, it is also made
            // non-interactable, so it comes back disabled until the next Render decides.
            SetBuyButtonVisible(visible);
            if (!visible)
            {
                SetBuyButtonInteractable(false);
            }
        }

        private void BindButton()
        {
            if (buyButton == null)
            {
                // The true argument includes inactive children, so a button under a hidden group
                // is still found.
                buyButton = GetComponentInChildren<Button>(true);
            }

            if (buyButton != null)
            {
                // Removing before adding keeps a single listener even though both Awake and
                // OnEnable bind, so one click raises the event once.
                buyButton.onClick.RemoveListener(HandleBuyBuildClicked);
                buyButton.onClick.AddListener(HandleBuyBuildClicked);
            }
        }

        private void HandleBuyBuildClicked()
        {
            BuyBuildClicked?.Invoke();
        }

        private void SetBuyButtonInteractable(bool interactable)
        {
            if (buyButton != null && buyButton.interactable != interactable)
            {
                buyButton.interactable = interactable;
            }
        }

        private void SetBuyButtonVisible(bool visible)
        {
            if (buyButton != null && buyButton.gameObject.activeSelf != visible)
            {
                buyButton.gameObject.SetActive(visible);
            }
        }

        private static void SetText(TMP_Text text, string value)
        {
            value = value ?? string.Empty;
            if (text != null && text.text != value)
            {
                text.text = value;
            }
        }
    }
}
