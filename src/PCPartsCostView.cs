/*
 * Shows the Buy and Install cost group for an install preview model and raises
 * BuyAndInstallClicked when its button is pressed. When a ReadyPCCostView or BuildCostView sits on
 * the same GameObject, this component steps aside: it unhooks its button listener, and Render and
 * SetVisible do nothing. Otherwise the group shows only when the model has both a target and a
 * selected component. The button label shows the model's price text, and the button is
 * interactable only when the model allows buying.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class PCPartsCostView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Root GameObject for the PC Parts cost group. Uses this GameObject when empty.")]
        private GameObject root;

        [SerializeField]
        [Tooltip("Optional explicit Buy and Install button. Preferred over child lookup when assigned.")]
        private Button BuyAndInstall_BTN;

        [SerializeField]
        [Tooltip("TextMeshPro label inside the Buy and Install button.")]
        private TMP_Text BuyAndInstallButtonTXT;

        /// <summary>
        /// Tracks whether the click handler is attached, so enabling again does not add it twice.
        /// </summary>
        private bool listenersBound;

        public event Action BuyAndInstallClicked;

        private void Awake()
        {
            if (HasSpecializedCostViewSibling())
            {
                RemoveButtonListener();
                return;
            }

            EnsureButtonListener();
            // The group starts hidden until a Render supplies a model with a target and a
            // selection.
            SetVisible(false);
        }

        private void OnEnable()
        {
            if (HasSpecializedCostViewSibling())
            {
                RemoveButtonListener();
                return;
            }

            EnsureButtonListener();
        }

        private void OnDestroy()
        {
            RemoveButtonListener();
        }

        public void Render(PcPartsInstallPreviewModel model)
        {
            if (HasSpecializedCostViewSibling())
            {
                return;
            }

            if (model == null || !model.HasTarget || !model.HasSelectedComponent)
            {
                SetVisible(false);
                return;
            }

            SetVisible(true);
            // Both Has checks already passed above, so this reduces to CanBuyAndInstall.
            var canAnyAction = model.HasSelectedComponent && model.HasTarget && model.CanBuyAndInstall;
            SetText(BuyAndInstallButtonTXT, model.PriceText);
            SetBuyAndInstallInteractable(canAnyAction);
        }

        public void SetVisible(bool visible)
        {
            if (HasSpecializedCostViewSibling())
            {
                return;
            }

            var target = root != null ? root : gameObject;
            // SetActive is called only when the state actually changes.
            if (target.activeSelf != visible)
            {
                target.SetActive(visible);
            }

            if (!visible)
            {
                // Hiding also disables the button, so it comes back non-interactable until the
                // next Render.
                SetBuyAndInstallInteractable(false);
            }
        }

        public bool TryGetBuyAndInstallTarget(out RectTransform target)
        {
            target = null;

            var activeRoot = root != null ? root : gameObject;
            // Without an assigned button, the first Button found among the children, including
            // inactive ones, is used; this method ignores the specialized-sibling check.
            var button = BuyAndInstall_BTN != null ? BuyAndInstall_BTN : GetComponentInChildren<Button>(true);
            if (!isActiveAndEnabled ||
                activeRoot == null ||
                !activeRoot.activeInHierarchy ||
                button == null ||
                !button.gameObject.activeInHierarchy)
            {
                return false;
            }

            target = button.transform as RectTransform;
            return target != null;
        }

        private bool HasSpecializedCostViewSibling()
        {
            return GetComponent<ReadyPCCostView>() != null || GetComponent<BuildCostView>() != null;
        }

        private void EnsureButtonListener()
        {
            if (listenersBound || BuyAndInstall_BTN == null)
            {
                return;
            }

            // Removing first keeps a single registration even if the handler was attached
            // elsewhere.
            BuyAndInstall_BTN.onClick.RemoveListener(HandleBuyAndInstallClicked);
            BuyAndInstall_BTN.onClick.AddListener(HandleBuyAndInstallClicked);
            listenersBound = true;
        }

        private void RemoveButtonListener()
        {
            if (BuyAndInstall_BTN != null)
            {
                BuyAndInstall_BTN.onClick.RemoveListener(HandleBuyAndInstallClicked);
            }
            listenersBound = false;
        }

        private void HandleBuyAndInstallClicked()
        {
            // The click sound is played before the event is raised, so it runs before any handler
            // reacts to the click.
            PlayBuyAndInstallClickSfxBeforeStateChanges();
            BuyAndInstallClicked?.Invoke();
        }

        private void PlayBuyAndInstallClickSfxBeforeStateChanges()
        {
            if (BuyAndInstall_BTN == null)
            {
                return;
            }

            var clickSfx = BuyAndInstall_BTN.GetComponent<ButtonClickSfx>();
            if (clickSfx != null)
            {
                clickSfx.PlayClickSfxBeforeStateChanges();
            }
        }

        private void SetBuyAndInstallInteractable(bool interactable)
        {
            if (BuyAndInstall_BTN != null && BuyAndInstall_BTN.interactable != interactable)
            {
                BuyAndInstall_BTN.interactable = interactable;
            }
        }

        private static void SetText(TMP_Text text, string value)
        {
            // Null becomes empty, and the label is assigned only when its text differs.
            value = value ?? string.Empty;
            if (text != null && text.text != value)
            {
                text.text = value;
            }
        }
    }
}
