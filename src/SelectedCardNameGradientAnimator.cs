/*
 * Animates a selected label with a dark-blue band that sweeps left to right across it every 1.8
 * seconds of unscaled time while the base stays black. ApplyRichTextFrame rewrites the text as
 * per-character colour tags, and HandlePreRenderText, hooked to the label's pre-render event,
 * recolours each glyph's corner vertices by their horizontal position in the laid-out text. Tick
 * must be called each frame while selected to advance the band; ResetFrame restores the plain
 * source text. SetTarget swaps labels after unhooking the old one, and ClearTarget unhooks and
 * restores the current one.
 */
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>Keeps a selected heading readable while giving it a moving shine across the whole title.</summary>
    internal sealed class SelectedCardNameGradientAnimator
    {
        private const float CycleDurationSeconds = 1.8f;
        /// <summary>
        /// The band fades to nothing at this fraction of the text width either side of its centre.
        /// </summary>
        private const float HighlightHalfWidth = 0.42f;
        private const string HexDigits = "0123456789ABCDEF";
        private static readonly Color32 BaseColor = new Color32(0, 0, 0, 255);
        private static readonly Color32 HighlightColor = new Color32(0, 0, 128, 255);

        /// <summary>
        /// Reused for each frame's tagged string instead of building a new one.
        /// </summary>
        private readonly StringBuilder richTextBuilder = new StringBuilder(256);
        private TMP_Text label;
        /// <summary>
        /// The unstyled text; while selected, label.text holds the tagged copy built from it.
        /// </summary>
        private string sourceText = string.Empty;
        private bool selected;
        /// <summary>
        /// Both flags record that styled output may be on screen, letting ResetFrame skip work when
        /// nothing was applied.
        /// </summary>
        private bool gradientApplied;
        private bool richTextApplied;
        /// <summary>
        /// Raised only around ResetFrame's forced mesh rebuild so the pre-render hook leaves vertex
        /// colours alone.
        /// </summary>
        private bool suppressGradient;
        private float cycleStartTime;

        public void SetTarget(TMP_Text targetLabel)
        {
            // Retargeting the same label does nothing, keeping its source text and hook.
            if (label == targetLabel)
            {
                return;
            }

            ClearTarget();
            label = targetLabel;
            if (label != null)
            {
                // The label's current text becomes the source, and the hook recolours it on every
                // render from now on.
                sourceText = label.text ?? string.Empty;
                label.OnPreRenderText += HandlePreRenderText;
            }
        }

        /// <summary>Sets the source text and repaints the label, styled when selected.</summary>
        public void SetText(string value)
        {
            sourceText = value ?? string.Empty;
            if (label == null)
            {
                return;
            }

            // While selected, the new text is tagged at the current phase of the sweep rather than
            // shown plain.
            if (selected)
            {
                ApplyRichTextFrame(Time.unscaledTime - cycleStartTime);
            }
            else
            {
                label.text = sourceText;
            }
        }

        public void SetSelected(bool value)
        {
            if (selected == value)
            {
                // Repeated deselection still calls ResetFrame, which does nothing unless a styled
                // frame remains.
                if (!selected)
                {
                    ResetFrame();
                }

                return;
            }

            selected = value;

            if (!selected)
            {
                ResetFrame();
                return;
            }

            // Restarting the clock puts the band centre at the left edge, normalised position 0.
            cycleStartTime = Time.unscaledTime;
            ApplyRichTextFrame(0f);
        }

        public void Tick()
        {
            // An inactive or disabled label is skipped, so the band freezes until it shows again.
            if (!selected || label == null || !label.isActiveAndEnabled)
            {
                return;
            }

            ApplyRichTextFrame(Time.unscaledTime - cycleStartTime);
        }

        public void ResetFrame()
        {
            if (label == null || (!gradientApplied && !richTextApplied))
            {
                return;
            }

            suppressGradient = true;
            label.text = sourceText;
            // Rebuilds the mesh at once while suppressed, so the glyphs return to their normal
            // colours.
            label.ForceMeshUpdate(true);
            suppressGradient = false;
            gradientApplied = false;
            richTextApplied = false;
        }

        public void ClearTarget()
        {
            if (label != null)
            {
                ResetFrame();
                label.OnPreRenderText -= HandlePreRenderText;
            }

            label = null;
            sourceText = string.Empty;
            selected = false;
            gradientApplied = false;
            richTextApplied = false;
        }

        private void ApplyRichTextFrame(float elapsedSeconds)
        {
            if (label == null || string.IsNullOrEmpty(sourceText))
            {
                return;
            }

            // Phase in 0 to 1 across one cycle: 2.7 seconds elapsed wraps to 0.9 of 1.8, giving
            // 0.5; negative times clamp to 0.
            float normalizedTime = Mathf.Repeat(Mathf.Max(0f, elapsedSeconds), CycleDurationSeconds) / CycleDurationSeconds;
            int visibleCharacters = sourceText.Length;
            richTextBuilder.Clear();

            for (int index = 0; index < visibleCharacters; index++)
            {
                // Positions use each char's centre over the string length, spaces included: four
                // chars sit at 0.125, 0.375, 0.625 and 0.875.
                float normalizedCharacterPosition = (index + 0.5f) / visibleCharacters;
                float highlightWeight = GetHighlightWeight(normalizedCharacterPosition, normalizedTime);
                Color32 characterColor = Color32.Lerp(BaseColor, HighlightColor, highlightWeight);

                richTextBuilder.Append("<color=#");
                AppendHexByte(richTextBuilder, characterColor.r);
                AppendHexByte(richTextBuilder, characterColor.g);
                AppendHexByte(richTextBuilder, characterColor.b);
                richTextBuilder.Append('>');
                // Escaped so characters in the source cannot form tags of their own.
                AppendEscapedCharacter(richTextBuilder, sourceText[index]);
                richTextBuilder.Append("</color>");
            }

            label.text = richTextBuilder.ToString();
            richTextApplied = true;
        }

        private void HandlePreRenderText(TMP_TextInfo textInfo)
        {
            // Unselected or suppressed renders keep the mesh colours as generated.
            if (!selected || suppressGradient)
            {
                gradientApplied = false;
                return;
            }

            // No visible glyph or zero width leaves the colours untouched.
            if (!TryGetHorizontalBounds(textInfo, out float minX, out float maxX))
            {
                gradientApplied = false;
                return;
            }

            float elapsedSeconds = Time.unscaledTime - cycleStartTime;
            float normalizedTime = Mathf.Repeat(Mathf.Max(0f, elapsedSeconds), CycleDurationSeconds) / CycleDurationSeconds;
            // The label's own alpha is kept so fades still apply to the recoloured glyphs.
            byte alpha = (byte)Mathf.Clamp(Mathf.RoundToInt(label.color.a * 255f), 0, 255);
            var baseColor = new Color32(BaseColor.r, BaseColor.g, BaseColor.b, alpha);
            var highlightColor = new Color32(HighlightColor.r, HighlightColor.g, HighlightColor.b, alpha);

            for (int characterIndex = 0; characterIndex < textInfo.characterCount; characterIndex++)
            {
                TMP_CharacterInfo characterInfo = textInfo.characterInfo[characterIndex];
                if (!characterInfo.isVisible)
                {
                    continue;
                }

                int materialIndex = characterInfo.materialReferenceIndex;
                int vertexIndex = characterInfo.vertexIndex;
                if (materialIndex < 0 || materialIndex >= textInfo.meshInfo.Length)
                {
                    continue;
                }

                TMP_MeshInfo meshInfo = textInfo.meshInfo[materialIndex];
                Vector3[] vertices = meshInfo.vertices;
                Color32[] colors = meshInfo.colors32;
                // Each glyph quad uses four vertices from vertexIndex; a quad that would run past
                // either array is skipped.
                if (vertices == null || colors == null || vertexIndex < 0 || vertexIndex + 3 >= vertices.Length || vertexIndex + 3 >= colors.Length)
                {
                    continue;
                }

                for (int cornerIndex = 0; cornerIndex < 4; cornerIndex++)
                {
                    int currentVertexIndex = vertexIndex + cornerIndex;
                    // Each corner gets its own weight, so the band shades across a glyph: with
                    // bounds 0 to 200, a vertex at x 50 maps to 0.25.
                    float normalizedX = Mathf.InverseLerp(minX, maxX, vertices[currentVertexIndex].x);
                    float highlightWeight = GetHighlightWeight(normalizedX, normalizedTime);
                    colors[currentVertexIndex] = Color32.Lerp(baseColor, highlightColor, highlightWeight);
                }
            }

            gradientApplied = true;
        }

        /// <summary>
        /// Weight 1 at the band centre falling smoothly to 0 at the half-width: distance 0.21 gives
        /// 0.21 / 0.42 = 0.5, SmoothStep 0.5, weight 0.5. The band does not wrap, so near either
        /// end of the sweep only one side is lit.
        /// </summary>
        private static float GetHighlightWeight(float normalizedX, float highlightCenter)
        {
            float distance = Mathf.Abs(normalizedX - highlightCenter);
            return 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(distance / HighlightHalfWidth));
        }

        /// <summary>
        /// High nibble first, then low: 128 appends "80".
        /// </summary>
        private static void AppendHexByte(StringBuilder builder, byte value)
        {
            builder.Append(HexDigits[value >> 4]);
            builder.Append(HexDigits[value & 0x0F]);
        }

        private static void AppendEscapedCharacter(StringBuilder builder, char character)
        {
            switch (character)
            {
                case '<':
                    builder.Append("&lt;");
                    return;
                case '>':
                    builder.Append("&gt;");
                    return;
                case '&':
                    builder.Append("&amp;");
                    return;
                default:
                    builder.Append(character);
                    return;
            }
        }

        /// <summary>
        /// Spans the visible glyphs from their leftmost bottom-left x to their rightmost top-right
        /// x; invisible characters such as spaces don't widen it.
        /// </summary>
        private static bool TryGetHorizontalBounds(TMP_TextInfo textInfo, out float minX, out float maxX)
        {
            minX = float.PositiveInfinity;
            maxX = float.NegativeInfinity;

            if (textInfo == null || textInfo.characterCount <= 0)
            {
                return false;
            }

            for (int characterIndex = 0; characterIndex < textInfo.characterCount; characterIndex++)
            {
                TMP_CharacterInfo characterInfo = textInfo.characterInfo[characterIndex];
                if (!characterInfo.isVisible)
                {
                    continue;
                }

                minX = Mathf.Min(minX, characterInfo.bottomLeft.x);
                maxX = Mathf.Max(maxX, characterInfo.topRight.x);
            }

            // Fails when no visible glyph was found or the width is not above epsilon, which keeps
            // InverseLerp from dividing by zero.
            return !float.IsInfinity(minX) && maxX - minX > Mathf.Epsilon;
        }
    }
}
