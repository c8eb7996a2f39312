// Stand-in for TextMesh Pro: text components (not the package itself; see README).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// A text's content and style. Nothing is drawn; sizes and the generated character data come
    /// from a plain estimate: every character is half an em wide, a line is 1.2 em high, lines
    /// break at '\n' and, when wrapping, where the width runs out. Rich-text tags take no room.
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        internal const float AdvanceRatio = 0.5f;
        internal const float AscenderRatio = 0.8f;
        internal const float DescenderRatio = -0.2f;
        private const float LineHeightRatio = 1.2f;

        [SerializeField]
        private string m_text = string.Empty;

        [SerializeField]
        private TMP_FontAsset m_fontAsset;

        [SerializeField]
        private Material m_sharedMaterial;

        [SerializeField]
        private float m_fontSize = 36f;

        [SerializeField]
        private float m_fontSizeBase = 36f;

        [SerializeField]
        private float m_fontSizeMin = 18f;

        [SerializeField]
        private float m_fontSizeMax = 72f;

        [SerializeField]
        private bool m_enableAutoSizing;

        [SerializeField]
        private FontStyles m_fontStyle = FontStyles.Normal;

        [SerializeField]
        private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;

        [SerializeField]
        private TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;

        [SerializeField]
        private TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;

        [SerializeField]
        private Vector4 m_margin;

        [SerializeField]
        private bool m_isRichText = true;

        [SerializeField]
        private bool m_parseCtrlCharacters = true;

        [SerializeField]
        private int m_maxVisibleCharacters = 99999;

        [SerializeField]
        private float m_lineSpacing;

        [SerializeField]
        private float m_paragraphSpacing;

        [SerializeField]
        private bool m_enableExtraPadding;

        // Generated state: a copy made by Instantiate generates its own.
        [NonSerialized]
        private TMP_TextInfo info;

        [NonSerialized]
        private bool dirty = true;

        [NonSerialized]
        private bool overflowing;

        [NonSerialized]
        private Bounds bounds;

        public event Action<TMP_TextInfo> OnPreRenderText;

        public override Color color
        {
            get { return base.color; }
            set
            {
                base.color = value;
                dirty = true;
            }
        }

        public virtual string text
        {
            get { return m_text; }
            set
            {
                m_text = value ?? string.Empty;
                dirty = true;
            }
        }

        public TMP_FontAsset font
        {
            get { return m_fontAsset; }
            set
            {
                m_fontAsset = value;
                dirty = true;
            }
        }

        /// <summary>The material set on the text, otherwise its font's.</summary>
        public virtual Material fontSharedMaterial
        {
            get { return m_sharedMaterial != null ? m_sharedMaterial : (m_fontAsset != null ? m_fontAsset.material : null); }
            set { m_sharedMaterial = value; }
        }

        public virtual Material fontMaterial
        {
            // Returns the shared material itself. TextMesh Pro instead makes and returns an
            // instance of it, so in this stub a change made through this property reaches every
            // text that shares the material.
            get { return fontSharedMaterial; }
            set { m_sharedMaterial = value; }
        }

        /// <summary>With auto-sizing on, the size the last generation settled on.</summary>
        public float fontSize
        {
            get { return m_fontSize; }
            set
            {
                m_fontSize = value;
                m_fontSizeBase = value;
                dirty = true;
            }
        }

        public float fontSizeMin
        {
            get { return m_fontSizeMin; }
            set
            {
                m_fontSizeMin = value;
                dirty = true;
            }
        }

        public float fontSizeMax
        {
            get { return m_fontSizeMax; }
            set
            {
                m_fontSizeMax = value;
                dirty = true;
            }
        }

        public bool enableAutoSizing
        {
            get { return m_enableAutoSizing; }
            set
            {
                m_enableAutoSizing = value;
                dirty = true;
            }
        }

        public FontStyles fontStyle
        {
            get { return m_fontStyle; }
            set
            {
                m_fontStyle = value;
                dirty = true;
            }
        }

        public TextAlignmentOptions alignment
        {
            get { return m_textAlignment; }
            set
            {
                m_textAlignment = value;
                dirty = true;
            }
        }

        public VerticalAlignmentOptions verticalAlignment
        {
            get { return (VerticalAlignmentOptions)((int)m_textAlignment & ~0xFF); }
            set { alignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF) | (int)value); }
        }

        public TextWrappingModes textWrappingMode
        {
            get { return m_TextWrappingMode; }
            set
            {
                m_TextWrappingMode = value;
                dirty = true;
            }
        }

        public TextOverflowModes overflowMode
        {
            get { return m_overflowMode; }
            set
            {
                // The mode is stored and marks the text for regeneration, but generation never
                // reads it. Unlike in TextMesh Pro, the text here is never truncated, ended with
                // an ellipsis or split into pages.
                m_overflowMode = value;
                dirty = true;
            }
        }

        /// <summary>Left, top, right, bottom.</summary>
        public virtual Vector4 margin
        {
            get { return m_margin; }
            set
            {
                m_margin = value;
                dirty = true;
            }
        }

        public bool richText
        {
            get { return m_isRichText; }
            set
            {
                m_isRichText = value;
                dirty = true;
            }
        }

        /// <summary>Whether a written "\n" (backslash, n) counts as a line break.</summary>
        public bool parseCtrlCharacters
        {
            get { return m_parseCtrlCharacters; }
            set
            {
                m_parseCtrlCharacters = value;
                dirty = true;
            }
        }

        public int maxVisibleCharacters
        {
            get { return m_maxVisibleCharacters; }
            // The value is only stored: it does not mark the text for regeneration, and generation
            // ignores it. TextMesh Pro hides the characters past this count.
            set { m_maxVisibleCharacters = value; }
        }

        public float lineSpacing
        {
            get { return m_lineSpacing; }
            set
            {
                m_lineSpacing = value;
                dirty = true;
            }
        }

        public float paragraphSpacing
        {
            get { return m_paragraphSpacing; }
            set
            {
                m_paragraphSpacing = value;
                dirty = true;
            }
        }

        public bool extraPadding
        {
            get { return m_enableExtraPadding; }
            // Only stored in this stub. TextMesh Pro uses it to pad the geometry of each
            // character.
            set { m_enableExtraPadding = value; }
        }

        /// <summary>The last generation's data, brought up to date first if the text changed.</summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                if (dirty)
                {
                    ForceMeshUpdate();
                }

                return Info;
            }
        }

        public bool isTextOverflowing
        {
            get
            {
                if (dirty)
                {
                    ForceMeshUpdate();
                }

                return overflowing;
            }
        }

        public Bounds textBounds
        {
            get
            {
                if (dirty)
                {
                    ForceMeshUpdate();
                }

                return bounds;
            }
        }

        public float preferredWidth
        {
            get { return GetPreferredValues().x; }
        }

        public void SetText(StringBuilder sourceText)
        {
            text = sourceText != null ? sourceText.ToString() : string.Empty;
        }

        /// <summary>Unwrapped width, and height when wrapped to the current rectangle.</summary>
        public Vector2 GetPreferredValues()
        {
            return new Vector2(Measure(m_text, 0f, m_fontSize).x, Measure(m_text, WrapWidth(), m_fontSize).y);
        }

        public Vector2 GetPreferredValues(string text)
        {
            return Measure(text, 0f, m_fontSize);
        }

        /// <summary>The size of text wrapped to width (no wrapping for 0 or infinity).</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            return Measure(text, width, m_fontSize);
        }

        /// <summary>
        /// Generates the text now: textInfo, textBounds, isTextOverflowing and, with auto-sizing
        /// on, fontSize; then raises OnPreRenderText. An inactive text is skipped unless
        /// ignoreActiveState, as in the package.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // forceTextReparsing is ignored here: every call parses the text again, as if it were
            // always true.
            if (!ignoreActiveState && !isActiveAndEnabled)
            {
                return;
            }

            dirty = false;
            if (m_enableAutoSizing)
            {
                m_fontSize = AutoSize();
            }

            Generate();
            Action<TMP_TextInfo> handler = OnPreRenderText;
            if (handler != null)
            {
                handler(info);
            }
        }

        // The vertices live in textInfo only; there is no mesh to push them to.
        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags)
        {
        }

        /// <summary>
        /// An empty body in this stub. In TextMesh Pro this hands the given mesh to the renderer of
        /// the text or sub-object at index.
        /// </summary>
        public void UpdateGeometry(Mesh mesh, int index)
        {
        }

        private TMP_TextInfo Info
        {
            get
            {
                if (info == null)
                {
                    info = new TMP_TextInfo(this);
                }

                return info;
            }
        }

        private float WrapWidth()
        {
            if (m_TextWrappingMode == TextWrappingModes.NoWrap || m_TextWrappingMode == TextWrappingModes.PreserveWhitespaceNoWrap)
            {
                return 0f;
            }

            RectTransform rect = rectTransform;
            return rect != null ? Mathf.Max(0f, rect.rect.width - m_margin.x - m_margin.z) : 0f;
        }

        private Vector2 Measure(string source, float width, float size)
        {
            var chars = new List<char>();
            Parse(source, chars, null);
            List<Line> lines = Layout(chars, width, size);
            float widest = 0f;
            foreach (Line line in lines)
            {
                widest = Mathf.Max(widest, line.Width);
            }

            return new Vector2(widest + m_margin.x + m_margin.z, BlockHeight(lines, size) + m_margin.y + m_margin.w);
        }

        // The largest whole size from the maximum down that fits the rectangle, but not below the minimum.
        private float AutoSize()
        {
            RectTransform rect = rectTransform;
            if (rect == null || rect.rect.width <= 0f || rect.rect.height <= 0f)
            {
                return m_fontSizeMax;
            }

            float width = rect.rect.width - m_margin.x - m_margin.z;
            float height = rect.rect.height - m_margin.y - m_margin.w;
            float wrap = WrapWidth();
            var chars = new List<char>();
            Parse(m_text, chars, null);
            for (float size = m_fontSizeMax; size > m_fontSizeMin; size -= 1f)
            {
                List<Line> lines = Layout(chars, wrap, size);
                float widest = 0f;
                foreach (Line line in lines)
                {
                    widest = Mathf.Max(widest, line.Width);
                }

                if (widest <= width + 0.01f && BlockHeight(lines, size) <= height + 0.01f)
                {
                    return size;
                }
            }

            return m_fontSizeMin;
        }

        private void Generate()
        {
            TMP_TextInfo result = Info;
            var chars = new List<char>();
            var links = new List<TMP_LinkInfo>();
            Parse(m_text, chars, links);
            float size = m_fontSize;
            float wrap = WrapWidth();
            List<Line> lines = Layout(chars, wrap, size);

            Rect area = rectTransform != null ? rectTransform.rect : new Rect();
            float left = area.xMin + m_margin.x;
            float right = area.xMax - m_margin.z;
            float top = area.yMax - m_margin.y;
            float bottom = area.yMin + m_margin.w;
            float blockHeight = BlockHeight(lines, size);
            int horizontal = (int)m_textAlignment & 0xFF;
            int vertical = (int)m_textAlignment & ~0xFF;
            float blockTop = top;
            if (vertical == (int)VerticalAlignmentOptions.Bottom || vertical == (int)VerticalAlignmentOptions.Baseline)
            {
                blockTop = bottom + blockHeight;
            }
            else if (vertical != (int)VerticalAlignmentOptions.Top)
            {
                blockTop = (top + bottom + blockHeight) * 0.5f;
            }

            int visible = 0;
            foreach (char c in chars)
            {
                if (!char.IsWhiteSpace(c) && !char.IsControl(c))
                {
                    visible++;
                }
            }

            var vertices = new Vector3[visible * 4];
            var colors = new Color32[visible * 4];
            Color32 tint = color;
            var characterInfo = new TMP_CharacterInfo[chars.Count];
            var lineInfo = new TMP_LineInfo[lines.Count];
            float advance = size * AdvanceRatio;
            float lineStep = LineStep(size);
            int vertex = 0;
            bool any = false;
            Vector3 min = Vector3.zero;
            Vector3 max = Vector3.zero;
            for (int l = 0; l < lines.Count; l++)
            {
                Line line = lines[l];
                float x = left;
                // Only the centre value (2) and the right value (4) move a line, so justified and
                // flush alignments are laid out as left here. TextMesh Pro spreads the words of
                // such lines across the width.
                if (horizontal == 2)
                {
                    x = (left + right - line.Width) * 0.5f;
                }
                else if (horizontal == 4)
                {
                    x = right - line.Width;
                }

                float baseline = blockTop - size * AscenderRatio - l * lineStep - line.ParagraphsBefore * m_paragraphSpacing * size * 0.01f;
                lineInfo[l] = new TMP_LineInfo
                {
                    baseline = baseline,
                    ascender = baseline + size * AscenderRatio,
                    descender = baseline + size * DescenderRatio
                };
                for (int i = line.Start; i < line.End; i++)
                {
                    char c = chars[i];
                    bool shown = !char.IsWhiteSpace(c) && !char.IsControl(c);
                    var bottomLeft = new Vector3(x, baseline + size * DescenderRatio, 0f);
                    var topRight = new Vector3(x + advance, baseline + size * AscenderRatio, 0f);
                    characterInfo[i] = new TMP_CharacterInfo
                    {
                        character = c,
                        isVisible = shown,
                        fontAsset = m_fontAsset,
                        materialReferenceIndex = 0,
                        vertexIndex = vertex,
                        origin = x,
                        xAdvance = c == '\n' ? x : x + advance,
                        bottomLeft = bottomLeft,
                        topRight = topRight
                    };
                    if (shown)
                    {
                        vertices[vertex] = bottomLeft;
                        vertices[vertex + 1] = new Vector3(bottomLeft.x, topRight.y, 0f);
                        vertices[vertex + 2] = topRight;
                        vertices[vertex + 3] = new Vector3(topRight.x, bottomLeft.y, 0f);
                        for (int k = 0; k < 4; k++)
                        {
                            colors[vertex + k] = tint;
                        }

                        vertex += 4;
                        min = any ? new Vector3(Mathf.Min(min.x, bottomLeft.x), Mathf.Min(min.y, bottomLeft.y), 0f) : bottomLeft;
                        max = any ? new Vector3(Mathf.Max(max.x, topRight.x), Mathf.Max(max.y, topRight.y), 0f) : topRight;
                        any = true;
                    }

                    if (c != '\n')
                    {
                        x += advance;
                    }
                }
            }

            result.textComponent = this;
            result.characterCount = chars.Count;
            result.characterInfo = characterInfo;
            result.lineCount = chars.Count == 0 ? 0 : lines.Count;
            result.lineInfo = lineInfo;
            result.linkCount = links.Count;
            result.linkInfo = links.ToArray();
            result.materialCount = 1;
            result.meshInfo = new[] { new TMP_MeshInfo { vertexCount = vertex, vertices = vertices, colors32 = colors } };
            bounds = new Bounds((min + max) * 0.5f, max - min);

            // Past the rectangle's height (or, unwrapped, its width) counts as overflowing.
            overflowing = false;
            if (area.height > 0f && blockHeight > top - bottom + 0.01f)
            {
                overflowing = true;
            }

            if (wrap <= 0f && area.width > 0f)
            {
                foreach (Line line in lines)
                {
                    overflowing |= line.Width > right - left + 0.01f;
                }
            }
        }

        private struct Line
        {
            public int Start;
            public int End;
            public float Width;
            public int ParagraphsBefore;
        }

        private float LineStep(float size)
        {
            return size * LineHeightRatio + m_lineSpacing * size * 0.01f;
        }

        private float BlockHeight(List<Line> lines, float size)
        {
            if (lines.Count == 0)
            {
                return 0f;
            }

            Line last = lines[lines.Count - 1];
            return size * LineHeightRatio + (lines.Count - 1) * LineStep(size) + last.ParagraphsBefore * m_paragraphSpacing * size * 0.01f;
        }

        // Splits at '\n' and, when width is positive and finite, before a word that would run past it.
        private static List<Line> Layout(List<char> chars, float width, float size)
        {
            var lines = new List<Line>();
            int count = chars.Count;
            if (count == 0)
            {
                return lines;
            }

            float advance = size * AdvanceRatio;
            bool wraps = width > 0f && !float.IsInfinity(width) && advance > 0f;
            int perLine = wraps ? Mathf.Max(1, Mathf.FloorToInt((width + 0.01f) / advance)) : int.MaxValue;
            int start = 0;
            int paragraphs = 0;
            while (true)
            {
                int end = start;
                while (end < count && chars[end] != '\n' && end - start < perLine)
                {
                    end++;
                }

                bool hard = end < count && chars[end] == '\n';
                int shown = end;
                int next = hard ? end + 1 : end;
                if (!hard && end < count)
                {
                    // Back up to the last space so the word moves down whole; the spaces at the
                    // break stay on this line and take no width.
                    int space = chars.LastIndexOf(' ', end - 1, end - start);
                    if (space > start)
                    {
                        next = space + 1;
                    }

                    while (next < count && chars[next] == ' ')
                    {
                        next++;
                    }

                    shown = Math.Min(end, next);
                    while (shown > start && chars[shown - 1] == ' ')
                    {
                        shown--;
                    }
                }

                lines.Add(new Line { Start = start, End = next, Width = (shown - start) * advance, ParagraphsBefore = paragraphs });
                if (hard)
                {
                    paragraphs++;
                }

                if (next >= count)
                {
                    if (hard)
                    {
                        // A final '\n' opens an empty last line.
                        lines.Add(new Line { Start = count, End = count, Width = 0f, ParagraphsBefore = paragraphs });
                    }

                    return lines;
                }

                start = next;
            }
        }

        /// <summary>The characters the text shows: tags left out, links noted, case applied.</summary>
        private void Parse(string source, List<char> output, List<TMP_LinkInfo> links)
        {
            if (string.IsNullOrEmpty(source))
            {
                return;
            }

            // The case styles are the only styles that change the result in this stub. TextMesh
            // Pro also applies others, such as bold and italic, to the glyphs.
            bool upper = (m_fontStyle & FontStyles.UpperCase) != 0;
            bool lower = (m_fontStyle & FontStyles.LowerCase) != 0;
            int linkStart = -1;
            string linkId = null;
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                // The written \n is the only escape turned into a character here. With this option
                // on, TextMesh Pro also reads others, such as \t and \r.
                if (c == '\\' && m_parseCtrlCharacters && i + 1 < source.Length && source[i + 1] == 'n')
                {
                    output.Add('\n');
                    i++;
                    continue;
                }

                if (c == '<' && m_isRichText)
                {
                    int close = source.IndexOf('>', i + 1);
                    string tag = close > i ? source.Substring(i + 1, close - i - 1) : null;
                    // Apart from link, /link and br, a tag is dropped here without any effect. In
                    // TextMesh Pro, tags such as size, color or b change the characters that
                    // follow them.
                    if (tag != null && IsTag(tag))
                    {
                        string name = tag.ToLowerInvariant();
                        if (name.StartsWith("link", StringComparison.Ordinal))
                        {
                            linkStart = output.Count;
                            int equals = tag.IndexOf('=');
                            linkId = equals >= 0 ? tag.Substring(equals + 1).Trim().Trim('"', '\'') : string.Empty;
                        }
                        else if (name == "/link" && linkStart >= 0)
                        {
                            links?.Add(new TMP_LinkInfo
                            {
                                linkId = linkId,
                                linkTextfirstCharacterIndex = linkStart,
                                linkTextLength = output.Count - linkStart
                            });
                            linkStart = -1;
                        }
                        else if (name == "br")
                        {
                            output.Add('\n');
                        }

                        i = close;
                        continue;
                    }
                }

                output.Add(upper ? char.ToUpperInvariant(c) : lower ? char.ToLowerInvariant(c) : c);
            }
        }

        // A tag starts with a letter, '/' or '#' and holds no further '<'.
        private static bool IsTag(string tag)
        {
            // Any text that passes this test is hidden as a tag, even a name TextMesh Pro does not
            // know. The package shows unknown tags as plain text.
            return tag.Length > 0 && (char.IsLetter(tag[0]) || tag[0] == '/' || tag[0] == '#') && tag.IndexOf('<') < 0;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>The world-space text component; the same state holder as the UI one.</summary>
    public class TextMeshPro : TMP_Text
    {
    }
}
