/*
 * Cycles an Image's color through a list over time, or sets one static color when the list has
 * fewer than two entries. Bind finds or adds the component on the Image's GameObject and passes
 * the colors to Play, which copies them and applies the color for the current time at once. Each
 * Update picks the color through the shared frame selector. Cycling stops as soon as the Image's
 * color no longer matches the last color written.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    [DisallowMultipleComponent]
    public sealed class ClassColorCycleAnimator : MonoBehaviour
    {
        /// <summary>
        /// Grows only when a longer list arrives; entries at colorCount and beyond are stale and
        /// never read.
        /// </summary>
        private Color[] colors = Array.Empty<Color>();
        private Image targetImage;
        private int colorCount;
        private Color appliedColor;

        public static void Bind(Image image, Color staticColor, IReadOnlyList<Color> cycleColors)
        {
            if (image == null)
            {
                return;
            }

            image.TryGetComponent(out ClassColorCycleAnimator animator);
            // With zero or one color there is nothing to cycle, so any existing animator is halted
            // and the static color is applied.
            if (cycleColors == null || cycleColors.Count < 2)
            {
                if (animator != null)
                {
                    animator.StopCycle();
                }

                image.color = staticColor;
                return;
            }

            if (animator == null)
            {
                animator = image.gameObject.AddComponent<ClassColorCycleAnimator>();
            }

            animator.Play(image, cycleColors);
        }

        /// <summary>
        /// Uses the sprite strip's frame rate, so color steps follow the same timing as sprite
        /// frames.
        /// </summary>
        public static int SelectColorIndex(double timeSeconds, int count)
        {
            return SpriteStripAnimator.SelectFrame(timeSeconds, SpriteStripAnimator.FramesPerSecond, count);
        }

        public static void Stop(Image image)
        {
            if (image != null && image.TryGetComponent(out ClassColorCycleAnimator animator))
            {
                animator.StopCycle();
            }
        }

        private void Play(Image image, IReadOnlyList<Color> cycleColors)
        {
            targetImage = image;
            if (colors.Length < cycleColors.Count)
            {
                colors = new Color[cycleColors.Count];
            }

            for (int index = 0; index < cycleColors.Count; index++)
            {
                colors[index] = cycleColors[index];
            }

            colorCount = cycleColors.Count;
            enabled = true;
            ApplyCurrentColor();
        }

        private void StopCycle()
        {
            colorCount = 0;
            // Only turns Update off; the Image keeps the last color it showed.
            enabled = false;
        }

        private void Update()
        {
            if (colorCount < 2 || targetImage == null)
            {
                StopCycle();
                return;
            }

            // Other code may have changed the graphic color since the last frame.
            if (targetImage.color != appliedColor)
            {
                StopCycle();
                return;
            }

            // A hidden or culled Image keeps its color and the cycle stays armed, resuming once
            // the Image is visible.
            if (!targetImage.isActiveAndEnabled || targetImage.canvasRenderer.cull)
            {
                return;
            }

            ApplyCurrentColor();
        }

        private void ApplyCurrentColor()
        {
            Color next = colors[SelectColorIndex(Time.timeAsDouble, colorCount)];
            // The Image is written only when the color changes, but appliedColor is always
            // recorded for the check in Update.
            if (targetImage.color != next)
            {
                targetImage.color = next;
            }

            appliedColor = next;
        }
    }
}
