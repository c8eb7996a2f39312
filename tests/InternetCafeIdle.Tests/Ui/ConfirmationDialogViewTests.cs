/*
 * Builds a ConfirmationDialogView by hand with two child buttons and wires them into its private
 * fields the way a scene would. It then clicks them to check that confirming runs its action once
 * and hides the dialog, and that an action may reopen it.
 */
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace InternetCafeIdle.Tests
{
    [Collection("Engine")]
    public class ConfirmationDialogViewTests
    {
        private readonly ConfirmationDialogView dialog;
        private readonly Button confirm;
        private readonly Button cancel;

        public ConfirmationDialogViewTests()
        {
            // A fresh random temp directory gives each test its own StandInPlayer state.
            StandInPlayer.Reset(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            var root = new GameObject("Dialog");
            root.SetActive(false);
            dialog = root.AddComponent<ConfirmationDialogView>();
            confirm = new GameObject("Confirm").AddComponent<Button>();
            cancel = new GameObject("Cancel").AddComponent<Button>();
            confirm.transform.SetParent(root.transform);
            cancel.transform.SetParent(root.transform);
            // The scene wires the dialog's buttons.
            Wire("confirmButton", confirm);
            Wire("cancelButton", cancel);
        }

        [Fact]
        public void ConfirmRunsTheActionOnceAndHides()
        {
            int confirmed = 0;
            int cancelled = 0;
            dialog.Show("Quit", "Quit the game?", "Yes", "No", () => confirmed++, () => cancelled++);
            Assert.True(dialog.IsVisible);

            Click(confirm);

            Assert.Equal(1, confirmed);
            Assert.Equal(0, cancelled);
            Assert.False(dialog.IsVisible);
        }

        [Fact]
        public void AnActionMayOpenTheDialogAgain()
        {
            dialog.Show("First", "One", "Next", "No", () => dialog.ShowMessage("Second", "Two", "OK"));

            Click(confirm);

            // The dialog must still show after confirm, so hiding must not undo the ShowMessage
            // made inside the action; that one-button message leaves cancel inactive.
            Assert.True(dialog.IsVisible);
            Assert.False(cancel.gameObject.activeSelf);
        }

        /// <summary>
        /// Sets a private instance field by name; a renamed field makes GetField return null and
        /// the set throw.
        /// </summary>
        private void Wire(string field, object value)
        {
            typeof(ConfirmationDialogView)
                .GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(dialog, value);
        }

        private static void Click(Button button)
        {
            // A left-button pointer click makes the Button invoke its onClick listeners.
            button.OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
        }
    }
}
