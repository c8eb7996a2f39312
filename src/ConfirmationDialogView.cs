/*
 * Shows a modal dialog with a title, a message and either confirm and cancel buttons or a single
 * acknowledge button, and runs the caller's callback for the button pressed. Show and ShowMessage
 * store the callbacks, fill the labels, bind the buttons and activate the modal root. A click
 * copies its callback, requests the click sound, hides the dialog (which clears both callbacks)
 * and then invokes the copy. Disabling or destroying the component unbinds the buttons and drops
 * any pending callbacks.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    [DisallowMultipleComponent]
    public sealed class ConfirmationDialogView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Modal layer shown while confirmation is required. Uses this GameObject when empty.")]
        private GameObject modalRoot;

        [SerializeField]
        [Tooltip("TextMeshPro label that displays the dialog title.")]
        private TMP_Text titleText;

        [SerializeField]
        [Tooltip("TextMeshPro label that displays the confirmation message.")]
        private TMP_Text messageText;

        [SerializeField]
        [Tooltip("TextMeshPro label on the confirmation button.")]
        private TMP_Text confirmButtonLabel;

        [SerializeField]
        [Tooltip("TextMeshPro label on the cancel button.")]
        private TMP_Text cancelButtonLabel;

        [SerializeField]
        [Tooltip("Button that accepts the pending confirmation.")]
        private Button confirmButton;

        [SerializeField]
        [Tooltip("Button that cancels the pending confirmation.")]
        private Button cancelButton;

        /// <summary>
        /// Set by Show or ShowMessage and nulled by Hide, OnDisable and OnDestroy; a click invokes
        /// only the value held at that moment.
        /// </summary>
        private Action confirmAction;
        private Action cancelAction;

        /// <summary>
        /// Uses activeInHierarchy, so an inactive parent also makes the dialog count as hidden.
        /// </summary>
        public bool IsVisible
        {
            get { return ResolveModalRoot().activeInHierarchy; }
        }

        private void OnEnable()
        {
            BindButtons();
        }

        private void OnDisable()
        {
            UnbindButtons();
            ClearActions();
        }

        private void OnDestroy()
        {
            UnbindButtons();
            ClearActions();
        }

        public void Show(string title, string message, string confirmLabel, string cancelLabel, Action confirm, Action cancel = null)
        {
            // Shows the cancel button again in case an earlier ShowMessage hid it.
            SetCancelButtonVisible(true);
            confirmAction = confirm;
            cancelAction = cancel;

            SetText(titleText, title);
            SetText(messageText, message);
            SetText(confirmButtonLabel, confirmLabel);
            SetText(cancelButtonLabel, cancelLabel);

            BindButtons();
            ResolveModalRoot().SetActive(true);
        }

        public void ShowMessage(string title, string message, string acknowledgeLabel, Action acknowledged = null)
        {
            // The cancel callback is dropped because the cancel button is hidden in this mode.
            confirmAction = acknowledged;
            cancelAction = null;

            SetText(titleText, title);
            SetText(messageText, message);
            SetText(confirmButtonLabel, acknowledgeLabel);
            SetText(cancelButtonLabel, string.Empty);
            SetCancelButtonVisible(false);

            BindButtons();
            ResolveModalRoot().SetActive(true);
        }

        /// <summary>
        /// When the modal root is this GameObject or one of its parents, deactivating it also runs
        /// OnDisable, which unbinds the buttons.
        /// </summary>
        public void Hide()
        {
            ClearActions();
            ResolveModalRoot().SetActive(false);
        }

        /// <summary>
        /// Changes only the message text; callbacks and visibility stay as they are.
        /// </summary>
        public void UpdateMessage(string message)
        {
            SetText(messageText, message);
        }

        /// <summary>
        /// Removing before adding keeps exactly one listener per button, even when Show binds and
        /// activating the root then triggers OnEnable, which binds again.
        /// </summary>
        private void BindButtons()
        {
            if (confirmButton != null)
            {
                confirmButton.onClick.RemoveListener(HandleConfirmClicked);
                confirmButton.onClick.AddListener(HandleConfirmClicked);
                ButtonClickSfx.Ensure(confirmButton);
            }

            if (cancelButton != null)
            {
                cancelButton.onClick.RemoveListener(HandleCancelClicked);
                cancelButton.onClick.AddListener(HandleCancelClicked);
                ButtonClickSfx.Ensure(cancelButton);
            }
        }

        private void UnbindButtons()
        {
            if (confirmButton != null)
            {
                confirmButton.onClick.RemoveListener(HandleConfirmClicked);
            }

            if (cancelButton != null)
            {
                cancelButton.onClick.RemoveListener(HandleCancelClicked);
            }
        }

        private void HandleConfirmClicked()
        {
            // The callback is read before Hide nulls both fields; invoking the copy afterwards
            // lets it open a new dialog without that dialog being hidden or cleared.
            Action action = confirmAction;
            // The click sound is requested before Hide changes the dialog's state.
            PlayClickSfxBeforeHide(confirmButton);
            Hide();
            if (action != null)
            {
                action();
            }
        }

        private void HandleCancelClicked()
        {
            Action action = cancelAction;
            PlayClickSfxBeforeHide(cancelButton);
            Hide();
            if (action != null)
            {
                action();
            }
        }

        /// <summary>
        /// Does nothing when the button is missing or has no ButtonClickSfx component.
        /// </summary>
        private static void PlayClickSfxBeforeHide(Button clickedButton)
        {
            if (clickedButton == null)
            {
                return;
            }

            ButtonClickSfx clickSfx = clickedButton.GetComponent<ButtonClickSfx>();
            if (clickSfx != null)
            {
                clickSfx.PlayClickSfxBeforeStateChanges();
            }
        }

        private void ClearActions()
        {
            confirmAction = null;
            cancelAction = null;
        }

        private void SetCancelButtonVisible(bool visible)
        {
            if (cancelButton != null)
            {
                cancelButton.gameObject.SetActive(visible);
            }
        }

        private GameObject ResolveModalRoot()
        {
            return modalRoot != null ? modalRoot : gameObject;
        }

        /// <summary>
        /// Missing labels are skipped, and null text is shown as empty.
        /// </summary>
        private static void SetText(TMP_Text label, string value)
        {
            if (label != null)
            {
                label.text = value ?? string.Empty;
            }
        }
    }
}
