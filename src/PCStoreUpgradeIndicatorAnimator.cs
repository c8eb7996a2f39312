/*
 * Runs an attention effect on an availability indicator. While the indicator is available, the
 * icon swaps between its normal and attention sprites in timed bursts, and each visible label
 * character bobs on a sine wave. The host binds an icon, label and attention sprite with
 * SetTargets, switches the effect with SetAvailable, and calls Tick every frame to advance it.
 * Timing uses unscaled time, so changing Time.timeScale does not freeze it. ResetFrame restores
 * the normal sprite and the label's unmodified mesh. A missing icon, normal sprite or attention
 * sprite forces the indicator to unavailable.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Shared blink and letter-wave animation for Upgrade and Install availability indicators.
    /// </summary>
    internal sealed class PCStoreUpgradeIndicatorAnimator
    {
        private const float BlinkIntervalSeconds = 0.5f;
        /// <summary>
        /// One cycle is a 1.2 s burst followed by 0.75 s of rest, 1.95 s in total. During the burst
        /// the sprite switches every 0.5 s.
        /// </summary>
        private const float BurstDurationSeconds = 1.2f;
        private const float RestDurationSeconds = 0.75f;
        /// <summary>
        /// Each character moves at most 1 unit up or down, a full wave takes 0.8 s, and
        /// neighbouring characters are 0.65 rad apart in phase.
        /// </summary>
        private const float TextWaveAmplitudePixels = 1f;
        private const float TextWaveCycleSeconds = 0.8f;
        private const float TextWaveCharacterPhaseRadians = 0.65f;

        private Image icon;
        private TMP_Text label;
        private Sprite attentionIconSprite;
        /// <summary>
        /// Sprite restored outside attention frames. It is captured from the icon only while the
        /// effect is off.
        /// </summary>
        private Sprite normalIconSprite;
        private bool available;
        /// <summary>
        /// Unscaled time when the indicator last became available. Both the blink and the wave are
        /// measured from it.
        /// </summary>
        private float cycleStartTime;
        /// <summary>
        /// Records whether the label vertices were moved, so ResetLabelWave rebuilds the mesh only
        /// when needed.
        /// </summary>
        private bool labelWaveApplied;

        public bool IsAvailable
        {
            get { return available; }
        }

        public void SetTargets(Image targetIcon, TMP_Text targetLabel, Sprite targetAttentionIcon)
        {
            if (icon != targetIcon)
            {
                // Puts the old icon back to its normal sprite before switching, then records the
                // new icon's current sprite as its normal sprite.
                ApplyAttentionIcon(false);
                icon = targetIcon;
                normalIconSprite = icon != null ? icon.sprite : null;
            }
            else if (!available && icon != null && icon.sprite != null && icon.sprite != attentionIconSprite)
            {
                // While inactive, a sprite set from outside on the same icon becomes the new
                // normal sprite. The attention sprite is excluded so it is never taken for the
                // normal one.
                normalIconSprite = icon.sprite;
            }

            if (label != targetLabel)
            {
                // The old label is restored before the reference changes, because ResetLabelWave
                // only acts on the current label.
                ResetLabelWave();
                label = targetLabel;
                labelWaveApplied = false;
            }

            attentionIconSprite = targetAttentionIcon;
            if (icon != null)
            {
                icon.raycastTarget = false;
            }
        }

        public void SetAvailable(bool value)
        {
            // All three are required for the effect to run; if any is missing the indicator is
            // forced off.
            if (icon == null || normalIconSprite == null || attentionIconSprite == null)
            {
                available = false;
                ResetFrame();
                return;
            }

            if (available == value)
            {
                // Repeating the current value refreshes or resets the frame without resetting
                // cycleStartTime, so repeated SetAvailable(true) calls do not restart the blink.
                if (available)
                {
                    Refresh();
                }
                else
                {
                    ResetFrame();
                }

                return;
            }

            available = value;
            if (available)
            {
                // Only the transition to available restarts the cycle, so each new availability
                // begins with an attention frame.
                cycleStartTime = Time.unscaledTime;
                Refresh();
            }
            else
            {
                ResetFrame();
            }
        }

        public void Tick()
        {
            if (!available)
            {
                return;
            }

            Refresh();
        }

        public void ResetFrame()
        {
            ApplyAttentionIcon(false);
            ResetLabelWave();
        }

        private void Refresh()
        {
            if (icon == null || normalIconSprite == null || attentionIconSprite == null)
            {
                available = false;
                ResetFrame();
                return;
            }

            float elapsed = Time.unscaledTime - cycleStartTime;
            float burstElapsed = GetBurstElapsedSeconds(elapsed);
            // Example: elapsed 2.5 s gives Repeat(2.5, 1.95) = 0.55, which is in the burst, at
            // blink step 1, so the normal sprite shows. Elapsed 1.5 s is past 1.2, so the rest
            // phase shows the normal sprite.
            bool inBurst = burstElapsed < BurstDurationSeconds;

            ApplyAttentionIcon(inBurst && IsAttentionFrame(burstElapsed));
            ApplyLabelWave(elapsed);
        }

        private void ApplyAttentionIcon(bool attentionFrame)
        {
            if (icon == null)
            {
                return;
            }

            Sprite nextSprite = attentionFrame ? attentionIconSprite : normalIconSprite;
            if (nextSprite != null)
            {
                icon.sprite = nextSprite;
            }
        }

        private void ApplyLabelWave(float elapsedSeconds)
        {
            if (label == null)
            {
                ResetLabelWave();
                return;
            }

            // Rebuilding the mesh first gives fresh vertex positions each frame, so offsets do not
            // pile up from one Tick to the next.
            label.ForceMeshUpdate();
            TMP_TextInfo textInfo = label.textInfo;
            if (textInfo == null || textInfo.characterCount <= 0)
            {
                labelWaveApplied = false;
                return;
            }

            // Converts time to radians over the 0.8 s wave cycle; for example, 0.4 s gives a phase
            // of π.
            float phase = elapsedSeconds / TextWaveCycleSeconds * Mathf.PI * 2f;
            for (int i = 0; i < textInfo.characterCount; i++)
            {
                TMP_CharacterInfo character = textInfo.characterInfo[i];
                if (!character.isVisible)
                {
                    continue;
                }

                int materialIndex = character.materialReferenceIndex;
                int vertexIndex = character.vertexIndex;
                if (materialIndex < 0 || materialIndex >= textInfo.meshInfo.Length)
                {
                    continue;
                }

                Vector3[] vertices = textInfo.meshInfo[materialIndex].vertices;
                // Each visible character uses four vertices starting at vertexIndex, so a
                // character whose four vertices do not all fit in the array is skipped.
                if (vertices == null || vertexIndex < 0 || vertexIndex + 3 >= vertices.Length)
                {
                    continue;
                }

                float yOffset = Mathf.Sin(phase + (i * TextWaveCharacterPhaseRadians)) * TextWaveAmplitudePixels;
                Vector3 offset = new Vector3(0f, yOffset, 0f);
                vertices[vertexIndex + 0] += offset;
                vertices[vertexIndex + 1] += offset;
                vertices[vertexIndex + 2] += offset;
                vertices[vertexIndex + 3] += offset;
            }

            // Writes the changed vertices back to each sub-mesh, one per material, and pushes them
            // to the renderer.
            int meshCount = Mathf.Min(textInfo.materialCount, textInfo.meshInfo.Length);
            for (int i = 0; i < meshCount; i++)
            {
                TMP_MeshInfo meshInfo = textInfo.meshInfo[i];
                if (meshInfo.mesh == null)
                {
                    continue;
                }

                meshInfo.mesh.vertices = meshInfo.vertices;
                label.UpdateGeometry(meshInfo.mesh, i);
            }

            labelWaveApplied = true;
        }

        private void ResetLabelWave()
        {
            if (label == null)
            {
                labelWaveApplied = false;
                return;
            }

            if (!labelWaveApplied)
            {
                return;
            }

            // Regenerates the text mesh from scratch and uploads the unmodified vertices, removing
            // the wave offsets.
            label.ForceMeshUpdate(true);
            label.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices);
            labelWaveApplied = false;
        }

        private static bool IsAttentionFrame(float burstElapsedSeconds)
        {
            // Steps 0, 1 and 2 start at 0, 0.5 and 1.0 s. The attention sprite shows from 0 to 0.5
            // s and from 1.0 to 1.2 s, and the normal sprite from 0.5 to 1.0 s.
            int blinkStep = Mathf.FloorToInt(burstElapsedSeconds / BlinkIntervalSeconds);
            return blinkStep % 2 == 0;
        }

        private static float GetBurstElapsedSeconds(float elapsedSeconds)
        {
            float cycleDuration = BurstDurationSeconds + RestDurationSeconds;
            // Negative elapsed time is clamped to 0, then wrapped into one 1.95 s cycle.
            return Mathf.Repeat(Mathf.Max(0f, elapsedSeconds), cycleDuration);
        }
    }
}
