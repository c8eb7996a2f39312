/*
 * Plays a short timed blink on one Graphic and then turns itself off, so Update only runs between
 * Play and the end of a flash. The time field doubles as the state: a negative value means idle.
 * restOn decides whether the graphic rests shown or hidden, and every flash phase is measured
 * against that rest state.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Blinks a UI graphic a few times when its value changes (corner revenue total, region homes count) —
    /// three quick flashes, then it stops. It drives only the target graphic.
    /// </summary>
    public sealed class FranchiseWorldFlash : MonoBehaviour
    {
        [SerializeField, Min(1), Tooltip("How many times the graphic comes on.")]
        private int blinks = 3;

        [SerializeField, Min(0.02f), Tooltip("Seconds the graphic stays on each time (unscaled).")]
        private float onSeconds = 0.12f;

        [SerializeField, Min(0.02f), Tooltip("Seconds the graphic stays off between two blinks (unscaled).")]
        private float offSeconds = 0.12f;

        [SerializeField, Tooltip("The graphic that flashes (an overlay; off when idle).")]
        private UnityEngine.UI.Graphic target;

        [SerializeField, Tooltip("Off: an overlay that is hidden when idle and shows during the flash. On: a graphic that is shown when idle and blinks off during the flash (a label).")]
        private bool restOn;

        private float time = -1f;

        public bool IsFlashing => time >= 0f;

        private void Awake()
        {
            if (target != null)
            {
                target.enabled = restOn;
            }
            // The component stays disabled until Play, so Update costs nothing while idle.
            enabled = false;
        }

        public void Play()
        {
            if (target == null)
            {
                return;
            }
            // Calling Play during a flash restarts it from zero.
            time = 0f;
            target.enabled = restOn == false; // A flash starts away from the rest state.
            enabled = true;
        }

        /// <summary>
        /// Disabling the component mid-flash cancels the flash and puts the graphic back in its
        /// rest state.
        /// </summary>
        private void OnDisable()
        {
            time = -1f;
            if (target != null)
            {
                target.enabled = restOn;
            }
        }

        private void Update()
        {
            time += Time.unscaledDeltaTime;
            float period = onSeconds + offSeconds;
            // The flash ends after the last on phase, with no trailing off phase. For example, 3
            // blinks of 0.12 s on and 0.12 s off end at 3 × 0.24 − 0.12 = 0.6 s.
            if (time >= blinks * period - offSeconds)
            {
                time = -1f;
                target.enabled = restOn;
                enabled = false;
                return;
            }
            // The first onSeconds of each period is the on phase, and the inequality with restOn
            // inverts it for a graphic that rests shown. At time 0.15 with period 0.24, 0.15 is
            // not below 0.12, so an overlay is hidden.
            bool show = (time % period < onSeconds) != restOn;
            if (target.enabled != show)
            {
                target.enabled = show;
            }
        }
    }
}
