/*
 * Turns pointer input on one Selectable into events. PressChanged reports the start and end of a
 * left-button hold, and BlockedClick reports a left click on a control that is not interactable.
 * In repeat mode, holding fires the Button's onClick again and again after a delay. Ensure reuses
 * a relay already on the object, and EnsureRepeat also switches repeating on. The held flag is
 * shared by the pointer handlers, OnDisable and the coroutine. Each way of ending a hold stops the
 * coroutine and sends PressChanged(false) once.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // Pointer state + hold-repeat for one Auto Builder inspector button.
    public sealed class AutoBuilderPointerRelay : MonoBehaviour,
        IPointerDownHandler, IPointerUpHandler, IPointerExitHandler, IPointerClickHandler
    {
        /// <summary>
        /// With these values, a one-second hold fires repeats at about 0.4, 0.52, 0.64, 0.76, 0.88
        /// and 1.0 seconds, six in all.
        /// </summary>
        private const float RepeatDelaySeconds = 0.4f;
        private const float RepeatIntervalSeconds = 0.12f;

        public event Action<bool> PressChanged;
        public event Action BlockedClick;

        private Selectable selectable;
        private bool repeats;
        private bool held;
        private Coroutine repeatRoutine;

        public static AutoBuilderPointerRelay Ensure(Selectable target)
        {
            if (target == null)
            {
                return null;
            }
            AutoBuilderPointerRelay relay = target.GetComponent<AutoBuilderPointerRelay>();
            if (relay == null)
            {
                relay = target.gameObject.AddComponent<AutoBuilderPointerRelay>();
            }
            // The target is assigned on every call, so an existing relay is pointed at the
            // Selectable passed in.
            relay.selectable = target;
            return relay;
        }

        public static AutoBuilderPointerRelay EnsureRepeat(Button target)
        {
            AutoBuilderPointerRelay relay = Ensure(target);
            if (relay != null)
            {
                // Nothing here sets repeats back to false, so once a relay repeats it keeps
                // repeating.
                relay.repeats = true;
            }
            return relay;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Right or middle presses, and presses on a non-interactable control, leave held
            // false, so no tint and no repeat follow.
            if (eventData.button != PointerEventData.InputButton.Left || !IsInteractable())
            {
                return;
            }
            held = true;
            PressChanged?.Invoke(true);
            if (repeats)
            {
                // Stopping first guarantees at most one repeat coroutine per relay.
                StopRepeat();
                repeatRoutine = StartCoroutine(RepeatWhileHeld());
            }
        }

        public void OnPointerUp(PointerEventData eventData) => Release();
        /// <summary>
        /// Leaving the control ends the hold and the repeating even while the button is still down.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData) => Release();

        public void OnPointerClick(PointerEventData eventData)
        {
            // A left click on a control that is not interactable counts as a blocked click.
            if (eventData.button == PointerEventData.InputButton.Left &&
                selectable != null && !selectable.IsInteractable())
            {
                BlockedClick?.Invoke();
            }
        }

        private void OnDisable()
        {
            StopRepeat();
            // The held check sends false only if a hold is still open, so Release and OnDisable
            // never both report it.
            if (held)
            {
                held = false;
                PressChanged?.Invoke(false);
            }
        }

        private IEnumerator RepeatWhileHeld()
        {
            // The timer counts down by unscaled frame deltas.
            float repeatTimer = RepeatDelaySeconds;
            while (held && IsInteractable())
            {
                // Yielding before subtracting means the frame of the press itself does not count
                // toward the delay.
                yield return null;
                repeatTimer -= Time.unscaledDeltaTime;
                if (repeatTimer <= 0f)
                {
                    // Adding the interval keeps leftover time: at 0.05 left, a 0.1 s frame takes
                    // it to -0.05, one click fires and the timer becomes 0.07.
                    repeatTimer += RepeatIntervalSeconds;
                    // Held and interactivity are checked again because an earlier click may have
                    // locked the control; only Buttons are clicked.
                    if (held && selectable is Button button && button.IsInteractable())
                    {
                        button.onClick.Invoke();
                    }
                }
            }
            // Cleared when the loop ends by itself, so StopRepeat does not try to stop a finished
            // routine.
            repeatRoutine = null;
        }

        private void StopRepeat()
        {
            if (repeatRoutine != null)
            {
                StopCoroutine(repeatRoutine);
                repeatRoutine = null;
            }
        }

        private void Release()
        {
            StopRepeat();
            // A second release, such as an exit after an up, sends nothing.
            if (!held)
            {
                return;
            }
            held = false;
            PressChanged?.Invoke(false);
        }

        private bool IsInteractable()
        {
            return selectable != null && selectable.IsInteractable();
        }
    }
}
