using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// One-component frame runner shared by every animated sprite strip. A target binds to its
    /// frames through a static registry, never through a serialized reference.
    ///
    /// Every frame derives from <c>Time.timeAsDouble</c>, so all bound targets share one clock.
    /// </summary>
    /// <remarks>
    /// Frames are looked up in the registry at bind time, so <see cref="Bind(Image, Sprite)"/>
    /// and <see cref="Bind(SpriteRenderer, Sprite)"/> must follow
    /// <see cref="RegisterStrips"/>. Binding a sprite with no registered strip stops any
    /// animator already on the target and leaves its sprite unchanged.
    /// </remarks>
    [DisallowMultipleComponent]
    public sealed class SpriteStripAnimator : MonoBehaviour
    {
        /// <summary>
        /// Default playback rate used until strips are registered.
        /// </summary>
        public const float DefaultFramesPerSecond = 4f;

        /// <summary>
        /// Each frame sprite maps to its whole strip, so binding any frame of a sequence animates
        /// it. A sprite found in several strips maps to the one registered last.
        /// </summary>
        private static readonly Dictionary<Sprite, Sprite[]> StripsByFrame = new Dictionary<Sprite, Sprite[]>();
        /// <summary>
        /// Bumped on each registration; bound animators compare it in Update and rebind lazily.
        /// </summary>
        private static int registryVersion;
        private static float sharedFramesPerSecond = DefaultFramesPerSecond;

        private Image targetImage;
        private SpriteRenderer targetRenderer;
        private Sprite[] frames;
        private Sprite appliedSprite;
        private int boundRegistryVersion;

        /// <summary>
        /// Current shared playback rate, in frames per second.
        /// </summary>
        public static float FramesPerSecond => sharedFramesPerSecond;

        /// <summary>
        /// Installs the strip table shared by every animated screen. Must run before any strip
        /// <see cref="Image"/> or <see cref="SpriteRenderer"/> binds itself.
        /// </summary>
        /// <param name="strips">
        /// Ordered animated sequences; every frame maps back to the whole sequence.
        /// </param>
        /// <param name="framesPerSecond">
        /// Speed applied to every registered sequence, at least 0.1.
        /// </param>
        public static void RegisterStrips(IReadOnlyList<SpriteStrip> strips, float framesPerSecond)
        {
            // Floored at 0.1 fps so a zero or negative rate can never freeze every strip.
            sharedFramesPerSecond = Mathf.Max(0.1f, framesPerSecond);
            // Replaces the whole table. Strips missing from the new call stop on their animators'
            // next Update.
            StripsByFrame.Clear();
            registryVersion++;
            for (var i = 0; strips != null && i < strips.Count; i++)
            {
                var frames = strips[i] != null ? strips[i].Frames : null;
                // Fewer than two frames is not an animation. The first frame must exist because it
                // fills gaps and is the lookup key when rebinding.
                if (frames == null || frames.Count < 2 || frames[0] == null)
                {
                    continue;
                }

                var array = new Sprite[frames.Count];
                for (var frameIndex = 0; frameIndex < array.Length; frameIndex++)
                {
                    // Null slots repeat the first frame to keep the timing. [A, null, C] becomes
                    // [A, A, C], so A shows for two frame periods.
                    array[frameIndex] = frames[frameIndex] != null ? frames[frameIndex] : frames[0];
                }

                for (var frameIndex = 0; frameIndex < array.Length; frameIndex++)
                {
                    StripsByFrame[array[frameIndex]] = array;
                }
            }
        }

        /// <summary>
        /// Looks a still frame up in the registry.
        /// </summary>
        /// <returns>True only for frames that belong to a registered, animated sequence.</returns>
        public static bool TryGetStrip(Sprite sprite, out Sprite[] strip)
        {
            strip = null;
            return sprite != null
                && StripsByFrame.TryGetValue(sprite, out strip)
                && strip != null
                && strip.Length > 1;
        }

        /// <summary>
        /// Index of the frame that is on screen at a given clock reading. Pure math with no
        /// Unity state, so the wrap-around is testable without standing up a scene.
        /// </summary>
        public static int SelectFrame(double timeSeconds, float framesPerSecond, int frameCount)
        {
            if (frameCount <= 1 || framesPerSecond <= 0f || double.IsNaN(timeSeconds)
                || double.IsInfinity(timeSeconds) || timeSeconds <= 0d)
            {
                return 0;
            }

            // Flooring before the modulo makes each frame hold for 1/fps seconds, and the long
            // cast keeps long run times from overflowing int. At 2.6 s, 4 fps and 3 frames:
            // floor(10.4) = 10, and 10 % 3 = 1.
            return (int)((long)Math.Floor(timeSeconds * framesPerSecond) % frameCount);
        }

        /// <summary>
        /// Binds a UGUI image to a registered strip. A still frame without a registered
        /// sequence detaches the animator instead, so a screen registered later is picked up on
        /// the next bind.
        /// </summary>
        public static void Bind(Image image, Sprite sprite)
        {
            if (image == null)
            {
                return;
            }

            // Reuses the component already on the target; the attribute allows only one per
            // GameObject.
            image.TryGetComponent(out SpriteStripAnimator animator);
            if (!TryGetStrip(sprite, out var strip))
            {
                if (animator != null)
                {
                    animator.Stop();
                }

                return;
            }

            if (animator == null)
            {
                animator = image.gameObject.AddComponent<SpriteStripAnimator>();
            }

            animator.Play(image, null, strip);
        }

        /// <summary>
        /// Binds a world-space sprite renderer to a registered strip.
        /// </summary>
        public static void Bind(SpriteRenderer renderer, Sprite sprite)
        {
            if (renderer == null)
            {
                return;
            }

            renderer.TryGetComponent(out SpriteStripAnimator animator);
            if (!TryGetStrip(sprite, out var strip))
            {
                if (animator != null)
                {
                    animator.Stop();
                }

                return;
            }

            if (animator == null)
            {
                animator = renderer.gameObject.AddComponent<SpriteStripAnimator>();
            }

            animator.Play(null, renderer, strip);
        }

        private void Play(Image image, SpriteRenderer renderer, Sprite[] strip)
        {
            targetImage = image;
            targetRenderer = renderer;
            frames = strip;
            boundRegistryVersion = registryVersion;
            // Records the sprite shown at bind time so the first Update does not mistake it for an
            // outside change.
            appliedSprite = GetTargetSprite();
            // Re-enables Update after an earlier Stop.
            enabled = true;
            ApplyCurrentFrame();
        }

        private void Stop()
        {
            frames = null;
            appliedSprite = null;
            enabled = false;
        }

        private bool RebindToRegistry()
        {
            boundRegistryVersion = registryVersion;
            // Looks up by the first frame, which registration never leaves null, and adopts the
            // new array even if its length changed.
            if (TryGetStrip(frames[0], out var refreshedStrip))
            {
                frames = refreshedStrip;
                return true;
            }

            // The registry no longer holds this strip. Only restore a still
            // image that is still the target's own current frame; a manually replaced sprite
            // already belongs to the external state and must not be overwritten.
            var stillFrame = frames[0];
            if (ContainsFrame(GetTargetSprite()) && stillFrame != null)
            {
                if (targetImage != null)
                {
                    targetImage.sprite = stillFrame;
                }
                else if (targetRenderer != null)
                {
                    targetRenderer.sprite = stillFrame;
                }
            }

            Stop();
            return false;
        }

        private void Update()
        {
            if (frames == null)
            {
                enabled = false;
                return;
            }

            // A sprite assigned from outside that is not part of the strip ends the animation;
            // staying bound would make subsequent frames ping-pong between the two assets.
            var currentSprite = GetTargetSprite();
            // A change to another frame of the same strip is tolerated; only a foreign sprite ends
            // the animation.
            if (currentSprite != appliedSprite && !ContainsFrame(currentSprite))
            {
                Stop();
                return;
            }

            // Runs after the foreign-sprite check, so a rebind never overwrites a sprite set from
            // outside.
            if (boundRegistryVersion != registryVersion && !RebindToRegistry())
            {
                return;
            }

            // Hidden or culled targets keep their current frame.
            if (targetImage != null ? (!targetImage.isActiveAndEnabled || targetImage.canvasRenderer.cull)
                                   : (targetRenderer == null || !targetRenderer.enabled || !targetRenderer.isVisible))
            {
                return;
            }

            ApplyCurrentFrame();
        }

        private void ApplyCurrentFrame()
        {
            // Time.timeAsDouble follows Time.timeScale, so strips pause with the game, and targets
            // sharing a strip stay in step.
            var frameIndex = SelectFrame(Time.timeAsDouble, sharedFramesPerSecond, frames.Length);
            var frame = frames[frameIndex];
            // When the frame is already on screen, only appliedSprite is resynced and the
            // redundant assignment is skipped.
            if (frame == null || frame == GetTargetSprite())
            {
                appliedSprite = GetTargetSprite();
                return;
            }

            if (targetImage != null)
            {
                targetImage.sprite = frame;
            }
            else if (targetRenderer != null)
            {
                targetRenderer.sprite = frame;
            }

            appliedSprite = frame;
        }

        private Sprite GetTargetSprite()
        {
            if (targetImage != null)
            {
                return targetImage.sprite;
            }

            return targetRenderer != null ? targetRenderer.sprite : null;
        }

        private bool ContainsFrame(Sprite sprite)
        {
            if (sprite == null || frames == null)
            {
                return false;
            }

            for (var i = 0; i < frames.Length; i++)
            {
                if (frames[i] == sprite)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
