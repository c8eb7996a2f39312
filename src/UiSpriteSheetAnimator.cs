using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // Plays a row of frame sprites on a UI Image on unscaled time. All frames should share the
    // same sprite rect size and pivot; only the Image's sprite changes per frame while the
    // RectTransform stays fixed.
    [RequireComponent(typeof(Image))]
    public sealed class UiSpriteSheetAnimator : MonoBehaviour
    {
        public enum PlaybackMode
        {
            Loop,
            PlayOnceThenRest
        }

        [SerializeField]
        [Tooltip("Frames in playback order. All frames should share the same sprite rect size and pivot.")]
        private List<Sprite> frames = new List<Sprite>();

        [SerializeField]
        [Tooltip("Image that shows the frames. Uses the Image on this object when empty.")]
        private Image targetImage;

        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Playback speed in frames per second (unscaled time).")]
        private float framesPerSecond = 10f;

        [SerializeField]
        [Tooltip("Loop plays the frames continuously. PlayOnceThenRest plays them once, rests, then repeats.")]
        private PlaybackMode mode = PlaybackMode.PlayOnceThenRest;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Shortest rest between plays in seconds (PlayOnceThenRest only).")]
        private float minRestSeconds = 3f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Longest rest between plays in seconds (PlayOnceThenRest only).")]
        private float maxRestSeconds = 6f;

        [SerializeField]
        [Tooltip("Sprite shown while resting and restored when disabled. Uses the Image's sprite at Awake when empty.")]
        private Sprite idleSprite;

        /// <summary>
        /// -1 means resting or not yet started. While resting, timer counts down the rest; while
        /// playing, it holds the time spent in the current frame.
        /// </summary>
        private int frameIndex = -1;
        private float timer;

        private void Awake()
        {
            ResolveImage();
            // Captured before any frame is shown, so it is the sprite the Image had when authored.
            if (idleSprite == null && targetImage != null)
            {
                idleSprite = targetImage.sprite;
            }
        }

        private void OnEnable()
        {
            frameIndex = -1;
            // Loop starts immediately; PlayOnceThenRest starts at the end of a rest window.
            timer = mode == PlaybackMode.Loop ? 0f : GetRandomRest();
        }

        private void OnDisable()
        {
            frameIndex = -1;
            ShowIdle();
        }

        private void OnValidate()
        {
            // Keeps the rest range ordered in the editor. GetRandomRest applies the same guard at
            // runtime.
            maxRestSeconds = Mathf.Max(minRestSeconds, maxRestSeconds);
        }

        // Starts one pass from the first frame. Disabled or empty sheets ignore it.
        public void PlayOnce()
        {
            if (!isActiveAndEnabled || frames == null || frames.Count == 0)
            {
                return;
            }

            // Calling this mid-play restarts from the first frame.
            frameIndex = 0;
            timer = 0f;
            ShowFrame(frameIndex);
        }

        private void Update()
        {
            if (frames == null || frames.Count == 0)
            {
                return;
            }

            float delta = Time.unscaledDeltaTime;
            if (frameIndex < 0)
            {
                // Resting between PlayOnceThenRest plays.
                timer -= delta;
                // Loop mode has no rest, so after enable it starts on the first update.
                if (mode == PlaybackMode.Loop || timer <= 0f)
                {
                    PlayOnce();
                }
                return;
            }

            // The 0.1 floor keeps a zero or negative rate from dividing by zero.
            float frameDuration = 1f / Mathf.Max(0.1f, framesPerSecond);
            // Example: at 10 fps with 4 frames the cap is 0.4s, so a 1s hitch advances at most one
            // full pass.
            timer = Mathf.Min(timer + delta, frameDuration * frames.Count);
            // while (not if): after a hitch more than one frame duration can elapse, and owed
            // frames must not be skipped. The clamp above bounds catch-up to one full play-through.
            while (timer >= frameDuration)
            {
                timer -= frameDuration;
                frameIndex++;
                if (frameIndex >= frames.Count)
                {
                    if (mode == PlaybackMode.Loop)
                    {
                        frameIndex = 0;
                    }
                    else
                    {
                        // Finishing a single pass shows the idle sprite and draws a new rest.
                        // Returning stops any catch-up from running into the rest.
                        frameIndex = -1;
                        timer = GetRandomRest();
                        ShowIdle();
                        return;
                    }
                }

                ShowFrame(frameIndex);
            }
        }

        private float GetRandomRest()
        {
            // Equal min and max give a fixed rest.
            return Random.Range(minRestSeconds, Mathf.Max(minRestSeconds, maxRestSeconds));
        }

        private void ShowFrame(int index)
        {
            ResolveImage();
            Sprite sprite = frames[index];
            // A null frame leaves the previous sprite showing while still taking its share of
            // time.
            if (targetImage != null && sprite != null)
            {
                targetImage.sprite = sprite;
            }
        }

        private void ShowIdle()
        {
            ResolveImage();
            if (targetImage != null && idleSprite != null)
            {
                targetImage.sprite = idleSprite;
            }
        }

        private void ResolveImage()
        {
            if (targetImage == null)
            {
                targetImage = GetComponent<Image>();
            }
        }
    }
}
