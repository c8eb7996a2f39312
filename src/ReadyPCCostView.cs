/*
 * Shows the price and the Buy and Install button for the selected Ready PC and target, and
 * republishes button clicks as the BuyAndInstallClicked event. Render hides the whole group unless
 * the preview model has both a target and a selected offer. Otherwise it fills both labels and
 * enables the button only when the model allows the install. The button is found in children when
 * unassigned and is rebound on Awake and on each OnEnable.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class ReadyPCCostView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Root GameObject for the Ready PC cost group. Uses this GameObject when empty.")]
        private GameObject root;

        [SerializeField]
        [Tooltip("TextMeshPro label for Ready PC price.")]
        private TMP_Text priceText;

        [SerializeField]
        [Tooltip("Optional Buy and Install button. Enabled only when the core Ready PC quote allows install.")]
        private Button buyAndInstallButton;

        [SerializeField]
        [Tooltip("TextMeshPro label inside the Buy and Install button.")]
        private TMP_Text buyAndInstallButtonText;

        /// <summary>
        /// Raised on each button click and carries no data.
        /// </summary>
        public event Action BuyAndInstallClicked;

        /// <summary>
        /// Returns false when there is no button or it is inactive, so callers pointing at it skip
        /// a hidden group.
        /// </summary>
        public bool TryGetBuyAndInstallTarget(out RectTransform target)
        {
            target = buyAndInstallButton != null ? buyAndInstallButton.transform as RectTransform : null;
            return target != null && target.gameObject.activeInHierarchy;
        }

        private void Awake()
        {
            BindButton();
            // Starts hidden until the first Render with a usable model.
            SetVisible(false);
        }

        private void OnEnable()
        {
            // Rebinding here is harmless because BindButton removes the listener before adding it.
            BindButton();
        }

        private void OnDestroy()
        {
            if (buyAndInstallButton != null)
            {
                buyAndInstallButton.onClick.RemoveListener(HandleBuyAndInstallClicked);
            }
        }

        public void Render(ReadyPCInstallPreviewModel model)
        {
            if (model == null || !model.HasTarget || !model.HasSelectedOffer)
            {
                SetVisible(false);
                return;
            }

            SetVisible(true);
            SetText(priceText, model.PriceText);
            SetText(buyAndInstallButtonText, model.FinalCostText);
            // The price label shows the price text, while the button label shows the final cost
            // text.
            SetBuyButtonInteractable(model.CanBuyAndInstall);
        }

        /// <summary>
        /// Hiding also hides and disables the button. A later SetVisible(true) without a Render
        /// therefore shows the button but leaves it non-interactable.
        /// </summary>
        public void SetVisible(bool visible)
        {
            GameObject target = root != null ? root : gameObject;
            if (target.activeSelf != visible)
            {
                target.SetActive(visible);
            }

            SetBuyButtonVisible(visible);
            if (!visible)
            {
                SetBuyButtonInteractable(false);
            }
        }

        private void BindButton()
        {
            if (buyAndInstallButton == null)
            {
                buyAndInstallButton = GetComponentInChildren<Button>(true);
            }

            if (buyAndInstallButton != null)
            {
                buyAndInstallButton.onClick.RemoveListener(HandleBuyAndInstallClicked);
                buyAndInstallButton.onClick.AddListener(HandleBuyAndInstallClicked);
            }
        }

        private void HandleBuyAndInstallClicked()
        {
            BuyAndInstallClicked?.Invoke();
        }

        private void SetBuyButtonInteractable(bool interactable)
        {
            // Assigns only on change, avoiding redundant UI updates on every Render.
            if (buyAndInstallButton != null && buyAndInstallButton.interactable != interactable)
            {
                buyAndInstallButton.interactable = interactable;
            }
        }

        private void SetBuyButtonVisible(bool visible)
        {
            if (buyAndInstallButton != null && buyAndInstallButton.gameObject.activeSelf != visible)
            {
                buyAndInstallButton.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Null becomes empty, and the label is written only when its text differs.
        /// </summary>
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
