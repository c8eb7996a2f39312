/*
 * Draws a rolling ping graph as a UI Graphic that builds its own mesh: a background, a grid, a
 * faded fill under the line, a glow pass, a thin line, and a disc on the newest point. Render
 * stores the latest ping. When the sample version changes, it either replaces the history from a
 * snapshot list or pushes one sample into a ring buffer, and every Render call marks the mesh
 * dirty so OnPopulateMesh redraws. The samples and badSamples arrays run in parallel.
 * nextSampleIndex marks both the oldest entry and the next slot to write, and drawing walks from
 * there so that time runs left to right.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class PingStabilityGraphView : Graphic
    {
        [Header("Refs")]
        [SerializeField]
        [Tooltip("Optional graph rect. Assign this same RectTransform or leave empty.")]
        private RectTransform graphRect;

        [Header("Colors")]
        [SerializeField]
        [Tooltip("Graph background color.")]
        private Color backgroundColor = Color.black;

        [SerializeField]
        [Tooltip("Grid color.")]
        private Color gridColor = new Color32(0, 170, 70, 130);

        [SerializeField]
        [Tooltip("Normal ping line color.")]
        private Color normalLineColor = new Color32(255, 210, 0, 255);

        [SerializeField]
        [Tooltip("Bad ping spike line color.")]
        private Color badLineColor = new Color32(220, 35, 35, 255);

        [Header("Grid")]
        [SerializeField]
        [Min(1)]
        [Tooltip("Number of vertical green grid divisions drawn in the graph background.")]
        private int verticalGridDivisions = 6;

        [SerializeField]
        [Min(1)]
        [Tooltip("Number of horizontal green grid divisions drawn in the graph background.")]
        private int horizontalGridDivisions = 4;

        [Header("Time Axis")]
        [SerializeField]
        [Min(8)]
        [Tooltip("Number of rolling ping samples drawn.")]
        private int sampleCount = 48;

        [Header("Feel")]
        [SerializeField]
        [Range(0.5f, 0.9f)]
        [Tooltip("Highest graph height normal samples can reach. Bad spike samples can still use the full graph height.")]
        private float normalSampleTopPercent = 0.72f;

        [Header("Line")]
        [SerializeField]
        [Min(1f)]
        [Tooltip("Line thickness in pixels.")]
        private float lineThickness = 2f;

        private float[] samples;
        private bool[] badSamples;
        private int nextSampleIndex;
        /// <summary>
        /// This value seeds the buffers until the first Render, so the graph starts as a flat line
        /// at 180 ms.
        /// </summary>
        private float latestVisualPingMs = 180f;
        /// <summary>
        /// Starts at -1 so that the first Render with any other version is processed.
        /// </summary>
        private int lastSampleVersion = -1;
        private bool latestBadPing;
        /// <summary>
        /// Set to true once the buffer holds real data, so the fallback push path refills the
        /// history only once.
        /// </summary>
        private bool hasInitializedHistory;

        /// <summary>
        /// Pings are mapped linearly from 30 to 300 ms. Values outside this range are pinned to the
        /// bottom or top. The bottom 10 percent of the rect is kept as padding and serves as the
        /// fill baseline.
        /// </summary>
        private const float MinVisiblePingMs = 30f;
        private const float MaxVisiblePingMs = 300f;
        private const float VerticalPaddingPercent = 0.1f;

        protected override void Awake()
        {
            base.Awake();
            // With raycastTarget off, the graph does not catch pointer events meant for UI behind
            // it.
            raycastTarget = false;
            EnsureSamples();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            raycastTarget = false;
            EnsureSamples();
            SetVerticesDirty();
        }

        /// <summary>
        /// Mirrors the inspector attribute limits for edited values, then resizes the buffers and
        /// redraws in the editor.
        /// </summary>
        private void OnValidate()
        {
            sampleCount = Mathf.Max(8, sampleCount);
            verticalGridDivisions = Mathf.Max(1, verticalGridDivisions);
            horizontalGridDivisions = Mathf.Max(1, horizontalGridDivisions);
            normalSampleTopPercent = Mathf.Clamp(normalSampleTopPercent, 0.5f, 0.9f);
            lineThickness = Mathf.Max(1f, lineThickness);
            raycastTarget = false;
            EnsureSamples();
            SetVerticesDirty();
        }

        public void Render(
            int medianPingMs,
            int lineQualityPercent,
            float visualPingMs,
            bool isBadPing,
            IReadOnlyList<float> visualPingSamples,
            IReadOnlyList<bool> visualBadSamples,
            int sampleVersion,
            bool isPacketStormActive = false,
            float packetStormDurationSeconds = 0f)
        {
            // A visual ping of zero or less falls back to the median, with a floor of 1. Example:
            // visual 0 and median 45 gives 45. If both are 0 the result is 1.
            latestVisualPingMs = Mathf.Max(1f, visualPingMs > 0f ? visualPingMs : medianPingMs);
            latestBadPing = isBadPing;
            EnsureSamples();

            // Calls that repeat the same version only update the latest values and redraw, so the
            // history does not advance on every frame.
            if (sampleVersion != lastSampleVersion)
            {
                // A non-empty snapshot replaces the whole buffer. Otherwise one sample is
                // appended. The first time that happens, the whole buffer is filled with the
                // current ping so the graph does not start at the seed value.
                if (!CopySnapshotSamples(visualPingSamples, visualBadSamples))
                {
                    if (!hasInitializedHistory)
                    {
                        InitializeHistory();
                        hasInitializedHistory = true;
                    }

                    PushSnapshotSample(latestVisualPingMs, latestBadPing);
                }

                lastSampleVersion = sampleVersion;
            }

            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            EnsureSamples();

            // Both branches end up using this graphic's own rect.
            Rect rect = graphRect != null && graphRect == rectTransform ? graphRect.rect : rectTransform.rect;
            AddRect(vh, rect, backgroundColor);
            DrawGrid(vh, rect);
            DrawSamples(vh, rect);
        }

        private void EnsureSamples()
        {
            // When the size still matches, the history is kept. A reallocation resets the buffer
            // to a flat line with no bad flags and sets the read start to slot 0.
            if (samples != null &&
                samples.Length == sampleCount &&
                badSamples != null &&
                badSamples.Length == sampleCount)
            {
                return;
            }

            samples = new float[sampleCount];
            badSamples = new bool[sampleCount];
            nextSampleIndex = 0;
            FillSamples(Mathf.Max(1f, latestVisualPingMs));
        }

        private void FillSamples(float value)
        {
            if (samples == null || badSamples == null)
            {
                return;
            }

            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = value;
                badSamples[i] = false;
            }

            nextSampleIndex = 0;
        }

        private void InitializeHistory()
        {
            FillSamples(latestVisualPingMs);
        }

        /// <summary>
        /// Copies the newest entries that fit and pads the front with the oldest copied value.
        /// Example: with 48 slots and 10 source items, slots 0 to 37 get source[0] and slots 38 to
        /// 47 get source[0..9]. With 60 items, the copy starts at source[12] and there is no
        /// padding. Pings are floored at 1, and a missing or shorter bad list counts as not bad.
        /// The read start is reset to 0 because slot 0 now holds the oldest entry.
        /// </summary>
        private bool CopySnapshotSamples(IReadOnlyList<float> visualPingSamples, IReadOnlyList<bool> visualBadSamples)
        {
            if (visualPingSamples == null || visualPingSamples.Count <= 0)
            {
                return false;
            }

            EnsureSamples();
            int copiedCount = Mathf.Min(samples.Length, visualPingSamples.Count);
            int fillerCount = samples.Length - copiedCount;
            int sourceStart = visualPingSamples.Count - copiedCount;
            float fillerPing = Mathf.Max(1f, visualPingSamples[sourceStart]);
            bool fillerBad = HasBadSample(visualBadSamples, sourceStart);

            for (int i = 0; i < fillerCount; i++)
            {
                samples[i] = fillerPing;
                badSamples[i] = fillerBad;
            }

            for (int i = 0; i < copiedCount; i++)
            {
                int sourceIndex = sourceStart + i;
                int destinationIndex = fillerCount + i;
                samples[destinationIndex] = Mathf.Max(1f, visualPingSamples[sourceIndex]);
                badSamples[destinationIndex] = HasBadSample(visualBadSamples, sourceIndex);
            }

            nextSampleIndex = 0;
            hasInitializedHistory = true;
            return true;
        }

        private static bool HasBadSample(IReadOnlyList<bool> visualBadSamples, int index)
        {
            return visualBadSamples != null && index >= 0 && index < visualBadSamples.Count && visualBadSamples[index];
        }

        /// <summary>
        /// Writes over the oldest slot and then advances the start. The value just written
        /// therefore becomes the newest point, on the far right.
        /// </summary>
        private void PushSnapshotSample(float value, bool bad)
        {
            EnsureSamples();
            samples[nextSampleIndex] = Mathf.Max(1f, value);
            badSamples[nextSampleIndex] = bad;
            nextSampleIndex = (nextSampleIndex + 1) % samples.Length;
        }

        private void DrawGrid(VertexHelper vh, Rect rect)
        {
            int verticalDivisions = Mathf.Max(1, verticalGridDivisions);
            int horizontalDivisions = Mathf.Max(1, horizontalGridDivisions);

            for (int i = 1; i < verticalDivisions; i++)
            {
                float x = Mathf.Lerp(rect.xMin, rect.xMax, i / (float)verticalDivisions);
                float alphaMultiplier = i == verticalDivisions / 2 ? 0.9f : 0.42f;
                AddQuad(vh,
                    new Vector2(x, rect.yMin),
                    new Vector2(x, rect.yMax),
                    1f,
                    WithAlpha(gridColor, gridColor.a * alphaMultiplier));
            }

            for (int i = 1; i < horizontalDivisions; i++)
            {
                float y = Mathf.Lerp(rect.yMin, rect.yMax, i / (float)horizontalDivisions);
                AddQuad(vh,
                    new Vector2(rect.xMin, y),
                    new Vector2(rect.xMax, y),
                    1f,
                    WithAlpha(gridColor, gridColor.a * 0.62f));
            }

            AddOutline(vh, rect, 1f, WithAlpha(gridColor, gridColor.a * 0.9f));
        }

        /// <summary>
        /// Layers are added in the order fill, wide glow, thin line, then a halo and a solid dot on
        /// the newest sample, so each later layer sits on top of the earlier ones.
        /// </summary>
        private void DrawSamples(VertexHelper vh, Rect rect)
        {
            if (samples == null || samples.Length < 2)
            {
                return;
            }

            DrawSampleArea(vh, rect);
            DrawSampleLines(vh, rect, lineThickness * 3.5f, true);
            DrawSampleLines(vh, rect, lineThickness, false);

            Vector2 latestPoint = GetSamplePoint(rect, samples.Length - 1);
            Color latestColor = GetSampleBad(samples.Length - 1) ? badLineColor : normalLineColor;
            AddDisc(vh, latestPoint, lineThickness * 2.75f, WithAlpha(latestColor, latestColor.a * 0.22f));
            AddDisc(vh, latestPoint, Mathf.Max(1.5f, lineThickness * 0.9f), latestColor);
        }

        private void DrawSampleArea(VertexHelper vh, Rect rect)
        {
            float baselineY = Mathf.Lerp(rect.yMin, rect.yMax, VerticalPaddingPercent);
            Vector2 previousPoint = GetSamplePoint(rect, 0);
            bool previousBad = GetSampleBad(0);

            for (int i = 1; i < samples.Length; i++)
            {
                Vector2 point = GetSamplePoint(rect, i);
                bool bad = GetSampleBad(i);
                // A segment is drawn in the bad color when either of its endpoints is bad, so a
                // single spike colors both sides of it.
                Color lineColor = previousBad || bad ? badLineColor : normalLineColor;
                Color topColor = WithAlpha(lineColor, lineColor.a * 0.16f);
                // Each fill quad runs from the line color at 16 percent alpha down to full
                // transparency at the baseline.
                Color bottomColor = WithAlpha(lineColor, 0f);
                AddGradientFillSegment(vh, previousPoint, point, baselineY, topColor, bottomColor);
                previousPoint = point;
                previousBad = bad;
            }
        }

        private void DrawSampleLines(VertexHelper vh, Rect rect, float thickness, bool glow)
        {
            Vector2 previousPoint = GetSamplePoint(rect, 0);
            bool previousBad = GetSampleBad(0);

            for (int i = 1; i < samples.Length; i++)
            {
                Vector2 point = GetSamplePoint(rect, i);
                bool bad = GetSampleBad(i);
                Color lineColor = previousBad || bad ? badLineColor : normalLineColor;
                AddQuad(vh,
                    previousPoint,
                    point,
                    thickness,
                    glow ? WithAlpha(lineColor, lineColor.a * 0.18f) : lineColor);

                previousPoint = point;
                previousBad = bad;
            }
        }

        /// <summary>
        /// The x position is spread evenly, with the oldest sample at xMin and the newest at xMax.
        /// Example: a 165 ms ping gives 0.5 along the ping range. For a normal sample that becomes
        /// Lerp(0.1, 0.72, 0.5) = 0.41 of the height, or y = 41 in a rect from 0 to 100. A bad
        /// sample uses Lerp(0.1, 0.9, 0.5) = 0.5, or y = 50.
        /// </summary>
        private Vector2 GetSamplePoint(Rect rect, int orderedIndex)
        {
            int readIndex = (nextSampleIndex + orderedIndex) % samples.Length;
            float xPercent = orderedIndex / (float)(samples.Length - 1);
            float x = Mathf.Lerp(rect.xMin, rect.xMax, xPercent);
            float ping = samples[readIndex];
            float yPercent = Mathf.InverseLerp(MinVisiblePingMs, MaxVisiblePingMs, ping);
            yPercent = Mathf.Clamp01(yPercent);
            float sampleTopPercent = badSamples[readIndex] ? 0.9f : normalSampleTopPercent;
            float verticalPercent = Mathf.Lerp(VerticalPaddingPercent, sampleTopPercent, yPercent);
            float y = Mathf.Lerp(rect.yMin, rect.yMax, verticalPercent);
            return new Vector2(x, y);
        }

        private bool GetSampleBad(int orderedIndex)
        {
            int readIndex = (nextSampleIndex + orderedIndex) % badSamples.Length;
            return badSamples[readIndex];
        }

        private static void AddGradientFillSegment(
            VertexHelper vh,
            Vector2 start,
            Vector2 end,
            float baselineY,
            Color topColor,
            Color bottomColor)
        {
            int index = vh.currentVertCount;
            AddVert(vh, new Vector2(start.x, baselineY), bottomColor);
            AddVert(vh, start, topColor);
            AddVert(vh, end, topColor);
            AddVert(vh, new Vector2(end.x, baselineY), bottomColor);
            vh.AddTriangle(index, index + 1, index + 2);
            vh.AddTriangle(index + 2, index + 3, index);
        }

        /// <summary>
        /// Builds a thick segment as a rectangle offset by half the thickness on each side of the
        /// line. A near-zero direction is replaced with a horizontal one so the perpendicular can
        /// still be normalized.
        /// </summary>
        private static void AddQuad(VertexHelper vh, Vector2 start, Vector2 end, float thickness, Color color)
        {
            Vector2 direction = end - start;
            if (direction.sqrMagnitude <= 0.0001f)
            {
                direction = Vector2.right;
            }

            Vector2 normal = new Vector2(-direction.y, direction.x).normalized * (thickness * 0.5f);
            int index = vh.currentVertCount;
            AddVert(vh, start - normal, color);
            AddVert(vh, start + normal, color);
            AddVert(vh, end + normal, color);
            AddVert(vh, end - normal, color);
            vh.AddTriangle(index, index + 1, index + 2);
            vh.AddTriangle(index + 2, index + 3, index);
        }

        private static void AddOutline(VertexHelper vh, Rect rect, float thickness, Color color)
        {
            AddQuad(vh, new Vector2(rect.xMin, rect.yMin), new Vector2(rect.xMax, rect.yMin), thickness, color);
            AddQuad(vh, new Vector2(rect.xMax, rect.yMin), new Vector2(rect.xMax, rect.yMax), thickness, color);
            AddQuad(vh, new Vector2(rect.xMax, rect.yMax), new Vector2(rect.xMin, rect.yMax), thickness, color);
            AddQuad(vh, new Vector2(rect.xMin, rect.yMax), new Vector2(rect.xMin, rect.yMin), thickness, color);
        }

        /// <summary>
        /// Builds a triangle fan with 12 segments. It adds 13 rim vertices, the last one repeating
        /// the first angle, so the final triangle closes without wrapping the index.
        /// </summary>
        private static void AddDisc(VertexHelper vh, Vector2 center, float radius, Color color)
        {
            int centerIndex = vh.currentVertCount;
            AddVert(vh, center, color);
            const int segments = 12;

            for (int i = 0; i <= segments; i++)
            {
                float angle = i / (float)segments * Mathf.PI * 2f;
                Vector2 point = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                AddVert(vh, point, color);
            }

            for (int i = 0; i < segments; i++)
            {
                vh.AddTriangle(centerIndex, centerIndex + i + 1, centerIndex + i + 2);
            }
        }

        private static void AddRect(VertexHelper vh, Rect rect, Color color)
        {
            int index = vh.currentVertCount;
            AddVert(vh, new Vector2(rect.xMin, rect.yMin), color);
            AddVert(vh, new Vector2(rect.xMin, rect.yMax), color);
            AddVert(vh, new Vector2(rect.xMax, rect.yMax), color);
            AddVert(vh, new Vector2(rect.xMax, rect.yMin), color);
            vh.AddTriangle(index, index + 1, index + 2);
            vh.AddTriangle(index + 2, index + 3, index);
        }

        /// <summary>
        /// Color is a struct, so this changes and returns a copy and leaves the caller's color
        /// untouched.
        /// </summary>
        private static Color WithAlpha(Color color, float alpha)
        {
            color.a = alpha;
            return color;
        }

        private static void AddVert(VertexHelper vh, Vector2 position, Color color)
        {
            UIVertex vert = UIVertex.simpleVert;
            vert.position = position;
            vert.color = color;
            vh.AddVert(vert);
        }
    }
}
