/*
 * Plays and draws a one-shot confetti effect on a UI canvas. The static Play call finds or creates
 * a single view under a host RectTransform, sizes it to the host's parent area (or to the host),
 * and starts a ConfettiPreset on it. Each Update advances unscaled time in capped steps, fires any
 * bursts and rain spawns that are due, moves a flat array of value-type pieces under gravity and
 * drag, and marks the mesh dirty. OnPopulateMesh then emits one grid-snapped quad per visible
 * piece. A run ends when every spawn time has passed and no pieces remain, or at the preset's hard
 * stop; the component then disables itself.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// A UI Graphic that renders a one-shot confetti blast — radial bursts from points plus a rain
    /// from the top — as square pixel art. Geometry is regenerated per frame as a vertex mesh (no
    /// per-piece Graphic/RectTransform components), because piece counts run into the hundreds.
    /// One per host: the first play lazily creates the child and reuses it on later plays (restarting
    /// re-seeds all stochastic state). The view covers the host's parent area when there is one.
    /// Pixel snapping uses rootCanvas.scaleFactor. Fire-and-forget: it never invokes callers.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ConfettiBurstView : MaskableGraphic
    {
        private const string ChildObjectName = "Confetti";
        /// <summary>
        /// Caps a single frame's step. A 0.3 s hitch advances the simulation by only 0.05 s, so the
        /// effect slows down instead of jumping.
        /// </summary>
        private const float MaxStepSeconds = 0.05f;
        /// <summary>
        /// Extra local distance beyond the view's half size. Rain spawns up to this far above the
        /// top edge, and pieces are culled once they pass this far to either side or below the
        /// bottom.
        /// </summary>
        private const float OffscreenMargin = 240f;
        /// <summary>
        /// Sway is faded in by clamp01((age - 0.5) * 1.5). It is zero before 0.5 s, 0.45 at age 0.8
        /// s, and full from about 1.17 s.
        /// </summary>
        private const float SwayFadeInStartSeconds = 0.5f;
        private const float SwayFadeInPerSecond = 1.5f;

        /// <summary>
        /// A value type held in an array, so the update loop copies each piece out, changes it and
        /// writes it back. X and Y are local to the view's centre.
        /// </summary>
        private struct Piece
        {
            public float X;
            public float Y;
            public float VelocityX;
            public float VelocityY;
            public float Age;
            public float DragScale;
            public float SwayAmplitude;
            public float SwayRadiansPerSecond;
            public float SwayPhase;
            public float TumblePhase;
            /// <summary>
            /// Size is counted in pixel-grid cells. ColorIndex indexes the preset's Palette.
            /// </summary>
            public byte WidthCells;
            public byte HeightCells;
            public byte ColorIndex;
        }

        /// <summary>
        /// Only the first pieceCount entries are live. Begin grows the array to the preset's
        /// PoolCapacity and never shrinks it, so one array serves every later play.
        /// </summary>
        private Piece[] pieces = Array.Empty<Piece>();
        private int pieceCount;
        /// <summary>
        /// Non-null while a run is in progress. Finish and OnDisable clear it, which stops Update
        /// and empties the mesh.
        /// </summary>
        private ConfettiPreset preset;
        private float elapsedSeconds;
        /// <summary>
        /// Half of the view's rect. It maps normalized burst origins to local positions and bounds
        /// rain spawns and culling.
        /// </summary>
        private Vector2 halfSize;
        private RectTransform areaRect;
        /// <summary>
        /// Forces RefreshSize on the first Update after Begin, because the layout may not have
        /// settled when Play sized the view.
        /// </summary>
        private bool sizeRechecked;
        /// <summary>
        /// One flag per burst so that each burst fires once per run.
        /// </summary>
        private bool[] burstFired = Array.Empty<bool>();
        /// <summary>
        /// Fractional rain spawns carried between frames, one entry per rain.
        /// </summary>
        private float[] rainCarry = Array.Empty<float>();

        /// <summary>
        /// Reports 0 when nothing is playing, whatever the last run reached.
        /// </summary>
        public float ElapsedSeconds => preset == null ? 0f : elapsedSeconds;
        public bool IsPlaying => preset != null;
        public int AlivePieces => pieceCount;

        protected override void Awake()
        {
            base.Awake();
            // Confetti never intercepts pointer events aimed at the UI beneath it.
            raycastTarget = false;
        }

        protected override void OnDisable()
        {
            // Disabling mid-run drops the run and its pieces; a later Play starts over through
            // Begin.
            preset = null;
            pieceCount = 0;
            base.OnDisable();
        }

        /// <summary>
        /// Find or create the confetti view that is a child of the host, fit it to the host's parent
        /// area (or the host itself) and play the preset on it.
        /// </summary>
        public static ConfettiBurstView Play(RectTransform host, int siblingIndex, ConfettiPreset preset)
        {
            // Invalid input returns null without touching the hierarchy. A palette is required
            // because NewPiece picks a color index from it.
            if (host == null || preset == null || preset.Palette == null || preset.Palette.Length == 0)
            {
                return null;
            }

            var view = (ConfettiBurstView)null;
            // Scans direct children only and keeps the first that has the component, whatever its
            // name.
            for (var childIndex = 0; childIndex < host.childCount && view == null; childIndex++)
            {
                host.GetChild(childIndex).TryGetComponent(out view);
            }

            if (view == null)
            {
                // A Graphic needs a CanvasRenderer to draw, and the copied layer keeps the child
                // on the same layer as the host.
                var childObject = new GameObject(ChildObjectName, typeof(RectTransform), typeof(CanvasRenderer))
                {
                    layer = host.gameObject.layer,
                };
                childObject.transform.SetParent(host, false);
                view = childObject.AddComponent<ConfettiBurstView>();
            }

            // The parent is used as the covered area only when it is a RectTransform; otherwise
            // the host's own rect is used.
            var areaRect = host.parent as RectTransform;
            // Centred anchors and pivot make sizeDelta equal the rect size and make position the
            // rect's centre.
            view.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            view.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            view.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            view.rectTransform.sizeDelta = areaRect != null ? areaRect.rect.size : host.rect.size;
            // Places the view's centre on the parent area's world-space centre, so it covers the
            // parent even though it is parented to the host.
            view.rectTransform.position = areaRect != null ? areaRect.TransformPoint(areaRect.rect.center) : host.position;
            // childCount includes the view itself, so the clamp runs from 0 to the last sibling.
            view.rectTransform.SetSiblingIndex(Mathf.Clamp(siblingIndex, 0, host.childCount - 1));
            view.areaRect = areaRect;
            view.Begin(preset);
            return view;
        }

        private void Begin(ConfettiPreset newPreset)
        {
            preset = newPreset;
            elapsedSeconds = 0f;
            pieceCount = 0;
            // The rect may still be zero-sized if layout has not run; Update rechecks it.
            halfSize = rectTransform.rect.size * 0.5f;
            sizeRechecked = false;

            // Grow only. GoldMaster needs 220 slots; HundredPercent needs 680 burst pieces plus
            // 274 rain pieces, 954 in all.
            var capacity = preset.PoolCapacity;
            if (pieces.Length < capacity)
            {
                pieces = new Piece[capacity];
            }

            if (burstFired.Length < preset.Bursts.Length)
            {
                burstFired = new bool[preset.Bursts.Length];
            }

            if (rainCarry.Length < preset.Rains.Length)
            {
                rainCarry = new float[preset.Rains.Length];
            }

            // The whole arrays are cleared, including entries left from a larger earlier preset.
            Array.Clear(burstFired, 0, burstFired.Length);
            Array.Clear(rainCarry, 0, rainCarry.Length);
            raycastTarget = false;
            // Re-enables Update after an earlier Finish turned the component off.
            enabled = true;
            SetVerticesDirty();
        }

        private void Update()
        {
            if (preset == null)
            {
                return;
            }

            // Runs on the first frame of a run and on any frame where the size is still
            // non-positive.
            if (!sizeRechecked || halfSize.x <= 0f || halfSize.y <= 0f)
            {
                RefreshSize();
            }

            // Unscaled time keeps the effect running while Time.timeScale is 0.
            var step = Mathf.Min(Time.unscaledDeltaTime, MaxStepSeconds);
            elapsedSeconds += step;

            SpawnDue(step);
            StepPieces(step);

            // GoldMaster's last spawn time is 0, so it ends once all 220 pieces have left the
            // area, or at 6 s at the latest. Finish returns before the mesh is marked dirty, since
            // disabling the component runs OnDisable.
            if ((elapsedSeconds >= preset.LastSpawnSeconds && pieceCount == 0)
                || elapsedSeconds >= preset.HardStopSeconds)
            {
                Finish();
                return;
            }

            SetVerticesDirty();
        }

        private void RefreshSize()
        {
            sizeRechecked = true;
            if (areaRect != null)
            {
                // Only a positive parent size is adopted. Otherwise the view keeps the size it
                // had.
                var areaSize = areaRect.rect.size;
                if (areaSize.x > 0f && areaSize.y > 0f)
                {
                    rectTransform.sizeDelta = areaSize;
                    rectTransform.position = areaRect.TransformPoint(areaRect.rect.center);
                }
            }

            // Recomputed even when the parent was not adopted, so a host-sized rect that has since
            // laid out is picked up.
            halfSize = rectTransform.rect.size * 0.5f;
        }

        private void Finish()
        {
            preset = null;
            pieceCount = 0;
            enabled = false;
        }

        private void SpawnDue(float step)
        {
            for (var index = 0; index < preset.Bursts.Length; index++)
            {
                // A burst fires on the first frame whose elapsed time reaches its start, even if
                // that frame overshoots the start.
                if (!burstFired[index] && elapsedSeconds >= preset.Bursts[index].StartSeconds)
                {
                    burstFired[index] = true;
                    SpawnBurst(preset.Bursts[index]);
                }
            }

            for (var index = 0; index < preset.Rains.Length; index++)
            {
                var rain = preset.Rains[index];
                // A rain accrues while the frame spanning (elapsed - step, elapsed] reaches its
                // window. At 70 pieces per second and 1/60 s steps it adds about 1.167 per frame,
                // spawning one piece and carrying 0.167.
                if (elapsedSeconds < rain.StartSeconds
                    || elapsedSeconds - step > rain.EndSeconds)
                {
                    continue;
                }

                // The full step is accrued even when the frame only partly overlaps the window.
                rainCarry[index] += rain.PiecesPerSecond * step;
                while (rainCarry[index] >= 1f)
                {
                    rainCarry[index] -= 1f;
                    SpawnRainPiece();
                }
            }
        }

        private void SpawnBurst(ConfettiBurstSpec burst)
        {
            // Origin is normalized across the view and LerpUnclamped allows values outside 0..1.
            // For example, y = -0.04 gives -1.08 times halfSize.y, a little below the bottom edge.
            var originX = Mathf.LerpUnclamped(-halfSize.x, halfSize.x, burst.Origin.x);
            var originY = Mathf.LerpUnclamped(-halfSize.y, halfSize.y, burst.Origin.y);

            // Once the pool is full, any remaining shots are dropped.
            for (var shot = 0; shot < burst.PieceCount && pieceCount < pieces.Length; shot++)
            {
                // Degrees are measured from the positive x axis, counter-clockwise. A range of 42
                // to 86 fires up and to the right.
                var angle = UnityEngine.Random.Range(burst.AngleMinDegrees, burst.AngleMaxDegrees) * Mathf.Deg2Rad;
                var speed = UnityEngine.Random.Range(burst.SpeedMin, burst.SpeedMax);
                var piece = NewPiece();
                piece.X = originX + UnityEngine.Random.Range(-preset.OriginJitter, preset.OriginJitter);
                piece.Y = originY + UnityEngine.Random.Range(-preset.OriginJitter, preset.OriginJitter);
                piece.VelocityX = Mathf.Cos(angle) * speed;
                piece.VelocityY = Mathf.Sin(angle) * speed;
                pieces[pieceCount++] = piece;
            }
        }

        private void SpawnRainPiece()
        {
            // Spawns past capacity are dropped; the carry has already been spent.
            if (pieceCount >= pieces.Length)
            {
                return;
            }

            var piece = NewPiece();
            piece.X = UnityEngine.Random.Range(-halfSize.x, halfSize.x);
            // Rain starts 40 to 240 units above the top edge, out of view, and falls in.
            piece.Y = halfSize.y + UnityEngine.Random.Range(40f, OffscreenMargin);
            piece.VelocityX = UnityEngine.Random.Range(-preset.RainSideSpeed, preset.RainSideSpeed);
            // Negated so that rain always moves downward.
            piece.VelocityY = -UnityEngine.Random.Range(preset.RainSpeedMin, preset.RainSpeedMax);
            pieces[pieceCount++] = piece;
        }

        private Piece NewPiece()
        {
            // The integer Random.Range excludes its max, hence the +1: widths 2 to 3 and heights 2
            // to 4 inclusive. Color indexes run from 0 to Length - 1. TumblePhase offsets the
            // piece within its four-frame cycle.
            return new Piece
            {
                DragScale = UnityEngine.Random.Range(preset.DragScaleMin, preset.DragScaleMax),
                SwayAmplitude = UnityEngine.Random.Range(preset.SwayAmplitudeMin, preset.SwayAmplitudeMax),
                SwayRadiansPerSecond = UnityEngine.Random.Range(preset.SwayRadiansPerSecondMin, preset.SwayRadiansPerSecondMax),
                SwayPhase = UnityEngine.Random.value * Mathf.PI * 2f,
                TumblePhase = UnityEngine.Random.value * 4f,
                WidthCells = (byte)UnityEngine.Random.Range(preset.PieceWidthCellsMin, preset.PieceWidthCellsMax + 1),
                HeightCells = (byte)UnityEngine.Random.Range(preset.PieceHeightCellsMin, preset.PieceHeightCellsMax + 1),
                ColorIndex = (byte)UnityEngine.Random.Range(0, preset.Palette.Length),
            };
        }

        private void StepPieces(float step)
        {
            // Gravity is applied as a velocity change per step. Drag becomes an exponential decay:
            // at a 1/60 s step, with Drag 2.6 and a DragScale of 1, the factor is exp(-0.0433),
            // about 0.958.
            var gravity = preset.Gravity * step;
            var drag = preset.Drag * step;
            var maxX = halfSize.x + OffscreenMargin;
            var floorY = -halfSize.y - OffscreenMargin;

            // Iterates backwards because removal moves the last live piece into the current slot.
            // That piece has already been stepped this frame, so no piece is skipped or stepped
            // twice.
            for (var index = pieceCount - 1; index >= 0; index--)
            {
                var piece = pieces[index];
                piece.VelocityY -= gravity;
                var factor = Mathf.Exp(-drag * piece.DragScale);
                piece.VelocityX *= factor;
                piece.VelocityY *= factor;
                piece.X += piece.VelocityX * step;
                piece.Y += piece.VelocityY * step;
                piece.Age += step;

                // Removes a piece only when it is below the floor and still falling, or past the
                // side margin. Pieces above the top are kept so that rain and high shots can come
                // back down.
                if ((piece.Y < floorY && piece.VelocityY < 0f)
                    || Mathf.Abs(piece.X) > maxX)
                {
                    pieces[index] = pieces[pieceCount - 1];
                    pieceCount--;
                    continue;
                }

                pieces[index] = piece;
            }
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();

            // The pixel grid and scale are taken from the root canvas.
            var canvas = this.canvas != null ? this.canvas.rootCanvas : null;
            if (preset == null || pieceCount == 0 || canvas == null || canvas.scaleFactor <= 0f)
            {
                return;
            }

            var scaleFactor = canvas.scaleFactor;
            // Cell size is in screen pixels. A 720-pixel-tall canvas with divisor 240 gives 3, and
            // the result never drops below 2.
            var cellSize = Mathf.Max(2f, Mathf.Round(canvas.pixelRect.height / Mathf.Max(1f, preset.PixelCellDivisor)));
            // The view's centre in screen pixels, used as the origin for snapping.
            var worldCenter = RectTransformUtility.WorldToScreenPoint(canvas.worldCamera, rectTransform.position);
            var maxX = halfSize.x + OffscreenMargin;
            var maxY = halfSize.y + OffscreenMargin;
            var quad = 0;

            for (var index = 0; index < pieceCount; index++)
            {
                var piece = pieces[index];
                // Pieces above the upper margin stay alive but are not drawn.
                if (piece.Y > maxY)
                {
                    continue;
                }

                // Sway only offsets the drawn X and is never stored back into the piece.
                var swayFade = Mathf.Clamp01((piece.Age - SwayFadeInStartSeconds) * SwayFadeInPerSecond);
                var x = piece.X + Mathf.Sin(piece.Age * piece.SwayRadiansPerSecond + piece.SwayPhase) * piece.SwayAmplitude * swayFade;
                if (Mathf.Abs(x) > maxX)
                {
                    continue;
                }

                // Narrowing to a sliver reads as the piece tumbling edge-on as it flies.
                var width = piece.WidthCells;
                var height = piece.HeightCells;
                // The frame value runs from 0 to 3. Frames 0 and 2 draw full size, 1 draws one
                // cell wide, and 3 draws one cell tall. At 6 frames per second a full cycle lasts
                // about 0.67 s.
                var frame = ((int)(piece.Age * preset.TumbleFramesPerSecond + piece.TumblePhase)) & 3;
                if (frame == 1)
                {
                    width = 1;
                }
                else if (frame == 3)
                {
                    height = 1;
                }

                // Snap the piece's corner to the cell grid in screen space, then convert the snapped
                // rectangle back to local coordinates.
                var left = Mathf.Round((worldCenter.x + x * scaleFactor) / cellSize) * cellSize;
                var bottom = Mathf.Round((worldCenter.y + piece.Y * scaleFactor) / cellSize) * cellSize;
                var localLeft = (left - worldCenter.x) / scaleFactor;
                var localBottom = (bottom - worldCenter.y) / scaleFactor;
                var localRight = (left + (width * cellSize) - worldCenter.x) / scaleFactor;
                var localTop = (bottom + (height * cellSize) - worldCenter.y) / scaleFactor;
                var color = preset.Palette[piece.ColorIndex];

                // Vertices go bottom-left, top-left, top-right, bottom-right. The two triangles
                // share the 0–2 diagonal, and quad counts vertices so that skipped pieces add
                // none.
                vh.AddVert(new Vector3(localLeft, localBottom, 0f), color, Vector2.zero);
                vh.AddVert(new Vector3(localLeft, localTop, 0f), color, Vector2.zero);
                vh.AddVert(new Vector3(localRight, localTop, 0f), color, Vector2.zero);
                vh.AddVert(new Vector3(localRight, localBottom, 0f), color, Vector2.zero);
                vh.AddTriangle(quad, quad + 1, quad + 2);
                vh.AddTriangle(quad + 2, quad + 3, quad);
                quad += 4;
            }
        }
    }

    /// <summary>
    /// How one confetti moment looks and plays. Piece sizes are measured in cells of the snapped
    /// output pixel. Timing is in seconds from Play() on unscaled time.
    /// </summary>
    [Serializable]
    public sealed class ConfettiPreset
    {
        /// <summary>Identifies the preset.</summary>
        public string Name;

        /// <summary>Colors picked uniformly at random per piece; repeats weight a color.</summary>
        public Color32[] Palette;

        /// <summary>
        /// One cell spans (canvas height / PixelCellDivisor) rounded to a whole pixel, floor 2.
        /// </summary>
        [Header("Look")]
        public float PixelCellDivisor = 240f;

        /// <summary>
        /// Inclusive ranges, in cells.
        /// </summary>
        public int PieceWidthCellsMin = 2;
        public int PieceWidthCellsMax = 3;

        public int PieceHeightCellsMin = 2;
        public int PieceHeightCellsMax = 4;

        /// <summary>
        /// Rate at which a piece steps through its four tumble frames.
        /// </summary>
        public float TumbleFramesPerSecond = 6f;

        [Header("Motion")]
        public float Gravity = 1500f;

        /// <summary>
        /// Exponential velocity decay rate per second, scaled for each piece by a random DragScale
        /// drawn from the range below.
        /// </summary>
        public float Drag = 2.6f;

        public float DragScaleMin = 0.8f;
        public float DragScaleMax = 1.3f;

        /// <summary>
        /// Sway gives a drawn-only sideways sine wave whose amplitude and angular speed are picked
        /// per piece.
        /// </summary>
        public float SwayAmplitudeMin = 20f;
        public float SwayAmplitudeMax = 70f;
        public float SwayRadiansPerSecondMin = 2f;
        public float SwayRadiansPerSecondMax = 4f;

        /// <summary>
        /// Each burst piece starts at a random offset of up to this much on each axis around its
        /// origin.
        /// </summary>
        public float OriginJitter = 80f;

        /// <summary>
        /// Rain pieces fall at a speed drawn from this range, with a sideways drift of up to
        /// RainSideSpeed either way.
        /// </summary>
        public float RainSpeedMin = 300f;
        public float RainSpeedMax = 600f;
        public float RainSideSpeed = 100f;

        /// <summary>Radial shots, each fired at its own start time.</summary>
        [Header("Timing")]
        public ConfettiBurstSpec[] Bursts = Array.Empty<ConfettiBurstSpec>();

        /// <summary>Top-down streams layered over the shots.</summary>
        public ConfettiRainSpec[] Rains = Array.Empty<ConfettiRainSpec>();

        /// <summary>
        /// Ends the run at this time even if pieces are still flying.
        /// </summary>
        public float HardStopSeconds = 8f;

        /// <summary>Largest number of pieces that can be live at once.</summary>
        public int PoolCapacity
        {
            get
            {
                // Adds every burst's count, plus, for each rain, ceil(span * rate) + 1. Removed
                // pieces are not counted against it. For HundredPercent: 680 + ceil(3.9 * 70) + 1
                // = 954.
                var capacity = 0;
                for (var index = 0; Bursts != null && index < Bursts.Length; index++)
                {
                    capacity += Mathf.Max(0, Bursts[index].PieceCount);
                }

                for (var index = 0; Rains != null && index < Rains.Length; index++)
                {
                    var span = Mathf.Max(0f, Rains[index].EndSeconds - Rains[index].StartSeconds);
                    capacity += Mathf.CeilToInt(span * Mathf.Max(0f, Rains[index].PiecesPerSecond)) + 1;
                }

                return capacity;
            }
        }

        /// <summary>Latest scheduled spawn time across all bursts and rains.</summary>
        public float LastSpawnSeconds
        {
            get
            {
                // The maximum of the burst start times and rain end times, never below 0. It is
                // 4.5 for HundredPercent and 0 for GoldMaster.
                var last = 0f;
                for (var index = 0; Bursts != null && index < Bursts.Length; index++)
                {
                    last = Mathf.Max(last, Bursts[index].StartSeconds);
                }

                for (var index = 0; Rains != null && index < Rains.Length; index++)
                {
                    last = Mathf.Max(last, Rains[index].EndSeconds);
                }

                return last;
            }
        }
    }

    /// <summary>
    /// The two milestone confetti moments.
    /// </summary>
    public static class ConfettiPresets
    {
        private static readonly Color32 Red = new Color32(255, 0, 0, 255);
        private static readonly Color32 Yellow = new Color32(255, 255, 0, 255);
        private static readonly Color32 Lime = new Color32(0, 255, 0, 255);
        private static readonly Color32 Aqua = new Color32(0, 255, 255, 255);
        private static readonly Color32 Fuchsia = new Color32(255, 0, 255, 255);
        private static readonly Color32 Blue = new Color32(0, 96, 255, 255);
        private static readonly Color32 White = new Color32(255, 255, 255, 255);

        /// <summary>
        /// Two radial blasts (110 pieces each) from the lower left and right edges, in a
        /// yellow-heavy palette.
        /// </summary>
        public static readonly ConfettiPreset GoldMaster = new ConfettiPreset
        {
            Name = nameof(GoldMaster),
            Palette = new[] { Yellow, Yellow, Yellow, White, White, Red, Aqua, Fuchsia, Lime },
            HardStopSeconds = 6f,
            Bursts = new[]
            {
                new ConfettiBurstSpec { StartSeconds = 0f, Origin = new Vector2(0.04f, -0.04f), PieceCount = 110, AngleMinDegrees = 42f, AngleMaxDegrees = 86f, SpeedMin = 3400f, SpeedMax = 5200f },
                new ConfettiBurstSpec { StartSeconds = 0f, Origin = new Vector2(0.96f, -0.04f), PieceCount = 110, AngleMinDegrees = 94f, AngleMaxDegrees = 138f, SpeedMin = 3400f, SpeedMax = 5200f },
            },
        };

        /// <summary>
        /// The "100 percent" moment: six radial blasts from the bottom edge in three waves, plus a
        /// rain from the top.
        /// </summary>
        public static readonly ConfettiPreset HundredPercent = new ConfettiPreset
        {
            Name = nameof(HundredPercent),
            Palette = new[] { Red, Yellow, Lime, Aqua, Fuchsia, Blue, White },
            HardStopSeconds = 13f,
            Bursts = new[]
            {
                new ConfettiBurstSpec { StartSeconds = 0f, Origin = new Vector2(0.04f, -0.04f), PieceCount = 110, AngleMinDegrees = 42f, AngleMaxDegrees = 86f, SpeedMin = 3400f, SpeedMax = 5200f },
                new ConfettiBurstSpec { StartSeconds = 0f, Origin = new Vector2(0.96f, -0.04f), PieceCount = 110, AngleMinDegrees = 94f, AngleMaxDegrees = 138f, SpeedMin = 3400f, SpeedMax = 5200f },
                new ConfettiBurstSpec { StartSeconds = 0.15f, Origin = new Vector2(0.30f, -0.04f), PieceCount = 110, AngleMinDegrees = 70f, AngleMaxDegrees = 100f, SpeedMin = 3300f, SpeedMax = 5000f },
                new ConfettiBurstSpec { StartSeconds = 0.15f, Origin = new Vector2(0.70f, -0.04f), PieceCount = 110, AngleMinDegrees = 80f, AngleMaxDegrees = 110f, SpeedMin = 3300f, SpeedMax = 5000f },
                new ConfettiBurstSpec { StartSeconds = 2.6f, Origin = new Vector2(0.04f, -0.04f), PieceCount = 120, AngleMinDegrees = 42f, AngleMaxDegrees = 86f, SpeedMin = 3400f, SpeedMax = 5200f },
                new ConfettiBurstSpec { StartSeconds = 2.6f, Origin = new Vector2(0.96f, -0.04f), PieceCount = 120, AngleMinDegrees = 94f, AngleMaxDegrees = 138f, SpeedMin = 3400f, SpeedMax = 5200f },
            },
            Rains = new[]
            {
                new ConfettiRainSpec { StartSeconds = 0.6f, EndSeconds = 4.5f, PiecesPerSecond = 70f },
            },
        };
    }
}
