/*
 * Shows a shared confirmation dialog while the settings service has a pending display change,
 * keeps its countdown text current, and hides it when the service reports completion. On enable it
 * subscribes to the service's three confirmation events, then shows the dialog at once if a change
 * is already pending, so a panel enabled mid-countdown still appears. The Keep and Revert buttons
 * forward the choice to the service. An ownership flag records whether this component opened the
 * shared dialog, and it gates countdown updates and hiding.
 */
#nullable enable
using UnityEngine;

namespace InternetCafeIdle
{
    [DisallowMultipleComponent]
    public sealed class DisplayChangeConfirmationPanelController : MonoBehaviour
    {
        private const string ConfirmationTitleKey = "settings.display_confirmation.title";
        private const string CountdownKey = "settings.display_confirmation.countdown";
        private const string KeepLabelKey = "settings.display_confirmation.keep";
        private const string RevertLabelKey = "settings.display_confirmation.revert";

        [SerializeField]
        [Tooltip("Shared ModalLayer confirmation dialog used for display keep/revert confirmation.")]
        private ConfirmationDialogView? confirmationDialog;

        private GameSettingsService? subscribedService;
        /// <summary>
        /// Set when ShowConfirmation opens the dialog and cleared on completion. While false,
        /// countdown updates and hiding leave the shared dialog untouched.
        /// </summary>
        private bool ownsConfirmationDialog;

        private void OnEnable()
        {
            SubscribeToService();
            RefreshFromService();
        }

        private void OnDisable()
        {
            UnsubscribeFromService();
        }

        private void OnDestroy()
        {
            UnsubscribeFromService();

            // Hides only a dialog this controller opened, so a shared dialog shown by someone else
            // stays up.
            if (ownsConfirmationDialog && confirmationDialog != null)
            {
                confirmationDialog.Hide();
            }
        }

        private void SubscribeToService()
        {
            // HasInstance is checked first, so with no service the controller ends up with null
            // and no handlers.
            GameSettingsService? service = GameSettingsService.HasInstance ? GameSettingsService.Instance : null;
            // The same service as before returns early, which keeps the handlers from being
            // attached twice.
            if (service == subscribedService)
            {
                return;
            }

            // Detaches from any previous service before switching, so no stale handlers remain.
            UnsubscribeFromService();
            subscribedService = service;

            if (subscribedService != null)
            {
                subscribedService.DisplayConfirmationRequested += HandleConfirmationRequested;
                subscribedService.DisplayConfirmationCountdownChanged += HandleCountdownChanged;
                subscribedService.DisplayConfirmationCompleted += HandleConfirmationCompleted;
            }
        }

        private void UnsubscribeFromService()
        {
            if (subscribedService != null)
            {
                subscribedService.DisplayConfirmationRequested -= HandleConfirmationRequested;
                subscribedService.DisplayConfirmationCountdownChanged -= HandleCountdownChanged;
                subscribedService.DisplayConfirmationCompleted -= HandleConfirmationCompleted;
            }

            subscribedService = null;
        }

        private void RefreshFromService()
        {
            // Covers a change that was requested while this component was disabled and missed the
            // Requested event.
            if (subscribedService != null && subscribedService.HasPendingDisplayChange)
            {
                ShowConfirmation(subscribedService.PendingDisplaySecondsRemaining);
            }
        }

        private void HandleConfirmationRequested()
        {
            if (subscribedService != null)
            {
                ShowConfirmation(subscribedService.PendingDisplaySecondsRemaining);
            }
        }

        private void HandleCountdownChanged(int secondsRemaining)
        {
            // Countdown ticks for a dialog this controller did not open are ignored.
            if (ownsConfirmationDialog && confirmationDialog != null)
            {
                confirmationDialog.UpdateMessage(FormatCountdown(secondsRemaining));
            }
        }

        private void HandleConfirmationCompleted(GameSettingsService.DisplayConfirmationResult result)
        {
            if (ownsConfirmationDialog && confirmationDialog != null)
            {
                confirmationDialog.Hide();
            }

            // Ownership is cleared even when the dialog was never shown, for example after a
            // missing-reference warning.
            ownsConfirmationDialog = false;
        }

        private void KeepChanges()
        {
            // With no subscribed service, the button click does nothing.
            subscribedService?.KeepPendingDisplayChanges();
        }

        private void RevertChanges()
        {
            subscribedService?.RevertPendingDisplayChanges();
        }

        private void ShowConfirmation(int secondsRemaining)
        {
            if (confirmationDialog == null)
            {
                Debug.LogWarning("DisplayChangeConfirmationPanelController requires a ConfirmationDialogView reference.", this);
                return;
            }

            // Ownership is set before Show so that later countdown ticks and completion act on
            // this dialog.
            ownsConfirmationDialog = true;
            confirmationDialog.Show(
                Loc.Get(ConfirmationTitleKey),
                FormatCountdown(secondsRemaining),
                Loc.Get(KeepLabelKey),
                Loc.Get(RevertLabelKey),
                KeepChanges,
                RevertChanges);
        }

        private string FormatCountdown(int secondsRemaining)
        {
            // Negative values clamp to zero, so -2 is shown as 0.
            return Loc.Format(CountdownKey, Mathf.Max(0, secondsRemaining));
        }
    }
}
