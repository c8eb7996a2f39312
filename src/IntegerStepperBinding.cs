/*
 * Connects a pair of UI buttons to caller-supplied decrement and increment callbacks, and writes
 * text to an optional TextMeshPro label. Bind stores the callbacks and registers the private click
 * handlers, which forward to whatever callbacks are stored when the click arrives. Unbind removes
 * both handlers and clears the callbacks. Any unassigned button or label is skipped rather than
 * raising an error.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    [Serializable]
    public sealed class IntegerStepperBinding
    {
        [SerializeField]
        [Tooltip("Button that decreases the bound integer value.")]
        private Button decrementButton;

        [SerializeField]
        [Tooltip("Button that increases the bound integer value.")]
        private Button incrementButton;

        [SerializeField]
        [Tooltip("TextMeshPro label that displays the current integer value.")]
        private TMP_Text valueLabel;

        private Action decrementAction;
        private Action incrementAction;

        public void Bind(Action decrement, Action increment)
        {
            // Clearing first means a second Bind call replaces the previous callbacks instead of
            // adding another listener to each button.
            Unbind();

            decrementAction = decrement;
            incrementAction = increment;

            if (decrementButton != null)
            {
                decrementButton.onClick.AddListener(HandleDecrementClicked);
            }

            if (incrementButton != null)
            {
                incrementButton.onClick.AddListener(HandleIncrementClicked);
            }
        }

        public void Unbind()
        {
            if (decrementButton != null)
            {
                decrementButton.onClick.RemoveListener(HandleDecrementClicked);
            }

            if (incrementButton != null)
            {
                incrementButton.onClick.RemoveListener(HandleIncrementClicked);
            }

            decrementAction = null;
            incrementAction = null;
        }

        public void SetValue(int value, string prefix = "")
        {
            // A null prefix becomes empty, so SetValue(42, "$") shows "$42" and SetValue(42, null)
            // shows "42".
            SetText((prefix ?? string.Empty) + value.ToString());
        }

        public void SetText(string text)
        {
            if (valueLabel != null)
            {
                valueLabel.text = text ?? string.Empty;
            }
        }

        private void HandleDecrementClicked()
        {
            // The null-conditional call makes a click do nothing after Unbind, or after Bind was
            // given a null callback.
            decrementAction?.Invoke();
        }

        private void HandleIncrementClicked()
        {
            incrementAction?.Invoke();
        }
    }
}
