using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // Generic blink for a UI Graphic (for example a small lamp) on unscaled time, so it blinks
    // at a steady real-time rate regardless of the game's time scale. Disabling the component
    // leaves the Graphic visible, so gate the blink by toggling the component.
    public sealed class UiBlinkIndicator : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Graphic that blinks, for example a small lamp Image.")]
        private Graphic target;

        [SerializeField]
        [Min(0.05f)]
        [Tooltip("Seconds the Graphic stays visible per blink (unscaled time).")]
        private float onSeconds = 0.5f;

        [SerializeField]
        [Min(0.05f)]
        [Tooltip("Seconds the Graphic stays hidden per blink (unscaled time).")]
        private float offSeconds = 0.5f;

        private float timer;
        private bool isOn;

        private void OnEnable()
        {
            // Each enable starts a fresh visible phase.
            timer = 0f;
            SetOn(true);
        }

        private void OnDisable()
        {
            SetOn(true);
        }

        private void Update()
        {
            float period = isOn ? onSeconds : offSeconds;
            timer += Time.unscaledDeltaTime;
            if (timer < period)
            {
                return;
            }

            // The overshoot carries into the next phase so the rhythm does not drift. Example:
            // with 0.5s phases, 0.62s elapsed toggles and keeps 0.12s. The carry is capped at one
            // period, so a long stall toggles only once that frame.
            timer = Mathf.Min(timer - period, period);
            SetOn(!isOn);
        }

        private void SetOn(bool on)
        {
            isOn = on;
            if (target != null)
            {
                target.enabled = on;
            }
        }
    }
}
