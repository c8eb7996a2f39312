/*
 * Renders the cafe's current name as a pixel-art sign made of two child sprites: a framed backing,
 * and a letter layer drawn one sorting order above it. The component follows the game root's
 * context-change, new-game and language events; each of these rebinds the context and, while
 * enabled, calls RefreshNow. RefreshNow lays the name out with a hidden TextMeshPro object and
 * rasterizes it on the GPU into a boolean coverage mask. It then crops the mask to its lit bounds,
 * sizes the board around the scaled ink plus frame and padding, and replaces both textures and
 * sprites. Generated objects are flagged DontSave and destroyed with the call that suits play or
 * edit mode.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.TextCore;

namespace InternetCafeIdle
{
    /// <summary>
    /// The cafe's name as it appears on its sign in CafeWorld: vinyl-sticker letters on a cream
    /// sign face inside a banded frame.
    ///
    /// The letters are not drawn by a font asset directly. They are lit pixel by pixel from a
    /// real TextMeshPro layout of the cafe name, so font fallbacks and character shaping behave
    /// as they do in the game's other TextMeshPro labels.
    ///
    /// Everything is authored in sign pixels (1/32 unit), so the backing sprite, the outline,
    /// the frame, the face and the letter pixels all work out to whole pixels.
    ///
    /// Each instance builds its own backing and letter textures.
    /// </summary>
    public sealed class CafeWorldNameSignView : MonoBehaviour
    {
        /// <summary>
        /// Sign pixels per world unit; the board sprite uses it directly and the letter sprite
        /// divides it by the letter scale.
        /// </summary>
        private const float PixelsPerUnit = 32f;
        /// <summary>
        /// World size of one sign pixel, 1/32 unit; the layout scale, the render target projection
        /// and the mask are all measured in it.
        /// </summary>
        private const float PixelSize = 1f / PixelsPerUnit;
        /// <summary>
        /// Columns or rows from the board edge to the face edge: the outline at index 0 and one
        /// frame pixel at index 1, so the face edge starts at index 2.
        /// </summary>
        private const int FrameThicknessPixels = 2;
        /// <summary>
        /// Extra interior sign pixels between the frame and the cream face.
        /// </summary>
        private const int FaceMarginPixels = 1;
        /// <summary>
        /// The mask render target is TextRows tall and starts two rows under the first line's
        /// baseline. It captures descenders up to two sign pixels deep and glyph tops up to twelve
        /// above the baseline; ink outside that band does not reach the mask.
        /// </summary>
        private const int RowsBelowBaseline = 2;
        private const int RowsAboveBaseline = 12;
        private const int TextRows = RowsBelowBaseline + RowsAboveBaseline;
        /// <summary>
        /// Letter height in sign pixels when the name produced no lit pixels.
        /// </summary>
        private const int FallbackTextRows = 9;
        /// <summary>
        /// Font size for the first layout pass, which only measures the line height; the second
        /// pass is scaled from it.
        /// </summary>
        private const float LayoutFontSize = 10f;
        /// <summary>
        /// Cached ID of the built-in screen-size vector, which RenderTextMask overrides while
        /// drawing.
        /// </summary>
        private static readonly int ScreenParamsId = Shader.PropertyToID("_ScreenParams");
        /// <summary>
        /// Opaque palette for the board, built with Hex from 0xRRGGBB literals.
        /// </summary>
        private static readonly Color32 OutlineColor = Hex(0x1E2126);
        private static readonly Color32 FrameLightColor = Hex(0xA9AFB8);
        private static readonly Color32 FrameBodyColor = Hex(0x7E858F);
        private static readonly Color32 FrameShadeColor = Hex(0x545A63);
        private static readonly Color32 FaceColor = Hex(0xD3C7A2);
        private static readonly Color32 FaceEdgeColor = Hex(0xBDB08A);

        /// <summary>
        /// When unassigned, the layout object keeps whatever font it already has.
        /// </summary>
        [SerializeField]
        [Tooltip("TMP font asset used to lay out the cafe name. Use a pixel font (Ari-W9500 SDF); its language fallbacks cover CJK names.")]
        private TMP_FontAsset nameFont;

        /// <summary>
        /// Used only in RasterizeName to size the second layout pass; the arithmetic is traced
        /// there.
        /// </summary>
        [SerializeField, Min(6)]
        [Tooltip("Native em size of the name font in sign pixels. Ari-W9500 is an 11-pixel font; a wrong value makes the letters uneven.")]
        private int fontPixelEmSize = 11;

        /// <summary>
        /// RefreshNow clamps this to 0.5–1 again before use, so values set from script outside the
        /// range act like the nearest bound.
        /// </summary>
        [SerializeField, Range(0.5f, 1f)]
        [Tooltip("Letter size relative to the font's native pixel size. Below 1 the letter pixels are finer than the CafeWorld pixels; the frame keeps the world pixel size.")]
        private float letterScale = 0.75f;

        [SerializeField]
        [Tooltip("Color of the vinyl letters on the cream sign face.")]
        private Color letterColor = new Color32(0x16, 0x22, 0x58, 0xFF);

        /// <summary>
        /// Added to the frame thickness and face margin on each side; with the defaults that is 2 +
        /// 1 + 6 = 9 pixels per side.
        /// </summary>
        [SerializeField, Min(0)]
        [Tooltip("Extra sign pixels kept between the frame and the letters on each side.")]
        private int horizontalPaddingPixels = 6;

        /// <summary>
        /// Added to the frame thickness and face margin at top and bottom; with the defaults that
        /// is 2 + 1 + 1 = 4 pixels each.
        /// </summary>
        [SerializeField, Range(0, 4)]
        [Tooltip("Extra sign pixels kept between the frame and the letters on the top and bottom.")]
        private int verticalPaddingPixels = 1;

        /// <summary>
        /// Lower bound for the board width; the ink width plus both paddings wins when it is
        /// larger.
        /// </summary>
        [SerializeField, Min(12)]
        [Tooltip("Minimum generated sign width in sign pixels, so short names still read as a sign.")]
        private int minBoardPixelWidth = 48;

        [SerializeField]
        [Tooltip("SpriteRenderer sorting order for the sign.")]
        private int boardSortingOrder = 60;

        /// <summary>
        /// Root whose events are currently subscribed; SubscribeToGameRoot compares against it to
        /// avoid double subscription and uses it to unsubscribe.
        /// </summary>
        private InternetCafeGameRoot subscribedGameRoot;
        /// <summary>
        /// Context whose state supplies the cafe name; null hides the sign on the next refresh.
        /// </summary>
        private InternetCafeGameContext context;
        private SpriteRenderer boardRenderer;
        private SpriteRenderer letterRenderer;
        /// <summary>
        /// Hidden TextMeshPro used only to lay out the name; it stays inactive except during
        /// RasterizeName.
        /// </summary>
        private TextMeshPro layoutText;
        /// <summary>
        /// Regenerated on each refresh and owned by this instance; DisposeBoardSprite destroys all
        /// four.
        /// </summary>
        private Texture2D boardTexture;
        private Sprite boardSprite;
        private Texture2D letterTexture;
        private Sprite letterSprite;
        /// <summary>
        /// Handle for the LanguageChanged subscription; non-null means subscribed, and disposing it
        /// unsubscribes.
        /// </summary>
        private System.IDisposable languageChangedSubscription;

        private void OnEnable()
        {
            // Subscribing does not stack. SubscribeToGameRoot returns early for the same root, and
            // BindLanguageChangedEvent returns early once a handle exists, so running this in both
            // OnEnable and Start adds no duplicate handlers.
            SubscribeToGameRoot();
            BindLanguageChangedEvent();
            BindCurrentContextOrClear();
        }

        private void Start()
        {
            // Repeating the binding in Start picks up a game root that had no instance yet when
            // OnEnable ran.
            SubscribeToGameRoot();
            BindLanguageChangedEvent();
            BindCurrentContextOrClear();
        }

        private void OnDisable()
        {
            // Drops the subscriptions and the context but keeps the generated sprites; re-enabling
            // rebinds and refreshes over them.
            ClearLanguageChangedEvent();
            UnsubscribeFromGameRoot();
            context = null;
        }

        private void OnDestroy()
        {
            ClearLanguageChangedEvent();
            // Only here are the generated textures and sprites destroyed.
            DisposeBoardSprite();
        }

        /// <summary>
        /// Re-renders the sign from scratch, including the backing and letter sprites. Safe to
        /// call from the editor.
        /// </summary>
        public void RefreshNow()
        {
            // Creates the child renderers and layout object on first use, so RefreshNow works
            // before any event has arrived.
            EnsureVisuals();

            string cafeName = context != null && context.State != null
                ? context.State.CafeName
                : null;
            // A null context, null state, or an empty or whitespace name hides both child objects
            // and leaves the previous sprites as they are.
            bool hasName = !string.IsNullOrWhiteSpace(cafeName);
            boardRenderer.gameObject.SetActive(hasName);
            letterRenderer.gameObject.SetActive(hasName);
            if (!hasName)
            {
                return;
            }

            boardRenderer.sortingOrder = boardSortingOrder;
            // Letters draw one order above the board so they sit on the face.
            letterRenderer.sortingOrder = boardSortingOrder + 1;

            // An empty mask gives zero-sized lit bounds; this happens with no graphics device, no
            // laid-out line or no font. The board is then sized from FallbackTextRows, and
            // RebuildSprites skips the letters.
            bool[] textMask = RasterizeName(cafeName, out int maskWidth);
            RectInt literalInk = FindLitBounds(textMask, maskWidth);
            float clampedScale = Mathf.Clamp(letterScale, 0.5f, 1f);
            // Worked example with defaults: ink of 40 × 11 at scale 0.75 gives a width of ceil(30)
            // = 30 and a height of ceil(8.25) = 9. The paddings are 9 and 4, so the board is
            // max(48, 30 + 18) = 48 by 9 + 8 = 17 pixels. With no ink it is 48 by ceil(6.75) + 8 =
            // 15.
            int maximumInkPixelWidth = literalInk.width > 0
                ? Mathf.CeilToInt(literalInk.width * clampedScale)
                : 0;
            int scaledTextHeight = Mathf.CeilToInt(
                (literalInk.height > 0 ? literalInk.height : FallbackTextRows) * clampedScale);
            int horizontalPadding = FrameThicknessPixels + FaceMarginPixels + horizontalPaddingPixels;
            int verticalPadding = FrameThicknessPixels + FaceMarginPixels + verticalPaddingPixels;
            int boardPixelWidth = Mathf.Max(
                minBoardPixelWidth,
                maximumInkPixelWidth + 2 * horizontalPadding);
            int boardPixelHeight = scaledTextHeight + 2 * verticalPadding;
            RebuildSprites(
                boardPixelWidth,
                boardPixelHeight,
                textMask,
                maskWidth,
                literalInk,
                clampedScale);
        }

        private void SubscribeToGameRoot()
        {
            // Looks up the singleton game root and moves the context and new-game handlers onto
            // it. A different or vanished root is unsubscribed first, and a null root leaves
            // nothing subscribed.
            InternetCafeGameRoot gameRoot = InternetCafeGameRoot.HasInstance
                ? InternetCafeGameRoot.Instance
                : null;
            if (subscribedGameRoot == gameRoot)
            {
                return;
            }

            UnsubscribeFromGameRoot();
            subscribedGameRoot = gameRoot;
            if (subscribedGameRoot == null)
            {
                return;
            }

            subscribedGameRoot.RuntimeContextChanged += HandleRuntimeContextChanged;
            subscribedGameRoot.NewGameWaitingForCafeName += HandleNewGameWaitingForCafeName;
        }

        private void UnsubscribeFromGameRoot()
        {
            if (subscribedGameRoot == null)
            {
                return;
            }

            subscribedGameRoot.RuntimeContextChanged -= HandleRuntimeContextChanged;
            subscribedGameRoot.NewGameWaitingForCafeName -= HandleNewGameWaitingForCafeName;
            subscribedGameRoot = null;
        }

        private void BindCurrentContextOrClear()
        {
            // Binds the root's current context when it has one, otherwise null; either way
            // BindContext refreshes while enabled.
            if (subscribedGameRoot != null && subscribedGameRoot.HasContext)
            {
                BindContext(subscribedGameRoot.Context);
                return;
            }

            BindContext(null);
        }

        private void BindLanguageChangedEvent()
        {
            // Skips when the component is inactive, when it is already subscribed, or when there
            // is no root whose event bus it can use.
            if (!isActiveAndEnabled || languageChangedSubscription != null || subscribedGameRoot == null)
            {
                return;
            }

            // Each LanguageChanged event rebuilds the sign from scratch.
            languageChangedSubscription = subscribedGameRoot.ApplicationEvents
                .Subscribe<LanguageChanged>(_ => RefreshNow());
        }

        private void ClearLanguageChangedEvent()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
        }

        private void HandleRuntimeContextChanged(InternetCafeGameContext runtimeContext)
        {
            BindContext(runtimeContext);
        }

        private void HandleNewGameWaitingForCafeName()
        {
            // A new game that is still waiting for a name unbinds the context, so the previous
            // name's sign is hidden until a context arrives.
            BindContext(null);
        }

        private void BindContext(InternetCafeGameContext runtimeContext)
        {
            // While disabled, the context is only stored; the sign refreshes on the next OnEnable
            // or Start.
            context = runtimeContext;
            if (isActiveAndEnabled)
            {
                RefreshNow();
            }
        }

        /// <summary>
        /// Creates the generated child objects per instance. They are flagged as generated so
        /// they are not saved into scenes or prefabs.
        /// </summary>
        private void EnsureVisuals()
        {
            // Each child is recreated only if it is missing, so this runs on every refresh and
            // also recovers when a child object has been destroyed.
            if (boardRenderer == null)
            {
                GameObject boardObject = new GameObject("CafeNameSignBoard");
                boardObject.hideFlags = HideFlags.DontSave;
                boardObject.transform.SetParent(transform, false);
                boardRenderer = boardObject.AddComponent<SpriteRenderer>();
            }

            if (letterRenderer == null)
            {
                GameObject letterObject = new GameObject("CafeNameSignLetters");
                letterObject.hideFlags = HideFlags.DontSave;
                letterObject.transform.SetParent(transform, false);
                letterRenderer = letterObject.AddComponent<SpriteRenderer>();
            }

            // The layout object is never shown. TMP_Text requires it to be active to run its
            // own layout, so it is activated only briefly around each rasterization and built
            // with hideFlags so it neither reaches a scene file nor a build.
            if (layoutText == null)
            {
                GameObject layoutObject = new GameObject("CafeNameSignLayoutText");
                layoutObject.hideFlags = HideFlags.DontSave;
                layoutObject.transform.SetParent(transform, false);
                layoutText = layoutObject.AddComponent<TextMeshPro>();
                // Left alignment, no wrapping and overflow keep the whole name on a single line,
                // the only line RenderTextMask reads.
                layoutText.alignment = TextAlignmentOptions.Left;
                layoutText.textWrappingMode = TextWrappingModes.NoWrap;
                layoutText.overflowMode = TextOverflowModes.Overflow;
                // Without a non-zero rect every character lays out to zero width.
                layoutText.rectTransform.sizeDelta = Vector2.one;
                layoutObject.SetActive(false);
            }
        }

        /// <summary>
        /// Lays out <paramref name="cafeName"/> with TextMeshPro, scaled to the font's native
        /// pixel size, and returns which pixels the text covers.
        /// </summary>
        private bool[] RasterizeName(string cafeName, out int maskWidth)
        {
            // maskWidth stays 0 on every early return, and FindLitBounds treats that as no ink.
            maskWidth = 0;
            // With the null graphics device, as in batch mode without graphics, nothing can be
            // drawn, so no mask is produced.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                return System.Array.Empty<bool>();
            }

            GameObject layoutObject = layoutText.gameObject;
            // The finally block deactivates the object again on every path, including exceptions.
            layoutObject.SetActive(true);
            try
            {
                if (nameFont != null)
                {
                    layoutText.font = nameFont;
                }

                // White text makes drawn coverage show up in the color channels as well as in
                // alpha, and the readback threshold checks both.
                layoutText.color = Color.white;
                layoutText.text = cafeName;
                layoutText.fontSize = LayoutFontSize;
                // First pass: lays the text out at LayoutFontSize to measure the first line's
                // height from ascender to descender.
                layoutText.ForceMeshUpdate(true, true);

                if (layoutText.textInfo.lineCount == 0 || layoutText.font == null)
                {
                    return System.Array.Empty<bool>();
                }

                FaceInfo face = layoutText.font.faceInfo;
                TMP_LineInfo firstLine = layoutText.textInfo.lineInfo[0];
                // Line heights scale linearly with fontSize. If the first pass gives height h, the
                // second size is 10 × em × (1/32) / (h × s), with s = pointSize / (ascentLine −
                // descentLine). That yields a line height of em/32 × (ascentLine − descentLine) /
                // pointSize units. For a single-font line this makes the face's point size span
                // fontPixelEmSize sign pixels, for example 11 pixels = 11/32 unit. The 0.001 floor
                // keeps a face with equal ascent and descent lines from dividing by zero.
                float atlasToEmScale = face.pointSize
                    / Mathf.Max(0.001f, face.ascentLine - face.descentLine);
                float nativeTextPixelHeight = (firstLine.ascender - firstLine.descender)
                    * atlasToEmScale;
                // A zero or negative measured height would make the second font size infinite or
                // negative, so it yields no mask.
                if (nativeTextPixelHeight <= 0f)
                {
                    return System.Array.Empty<bool>();
                }

                layoutText.fontSize = LayoutFontSize * fontPixelEmSize * PixelSize
                    / nativeTextPixelHeight;
                // Second pass: the meshes and character info now match the sign-pixel scale that
                // RenderTextMask rasterizes.
                layoutText.ForceMeshUpdate(true, true);
                return RenderTextMask(layoutText.textInfo, out maskWidth);
            }
            finally
            {
                layoutObject.SetActive(false);
            }
        }

        /// <summary>
        /// Draws TMP's own glyph meshes into a sign-pixel-sized render target with their own
        /// materials, then reads the coverage back. The global <c>_ScreenParams</c> is set to
        /// the target's size while drawing and restored in the finally block.
        /// </summary>
        private static bool[] RenderTextMask(TMP_TextInfo textInfo, out int maskWidth)
        {
            maskWidth = 0;

            // Horizontal extent of all characters in the text's local units, from the leftmost
            // origin to the furthest advance or glyph right edge. Trailing spaces and overhanging
            // glyphs therefore both widen the mask.
            float left = float.MaxValue;
            float right = float.MinValue;
            for (int i = 0; i < textInfo.characterCount; i++)
            {
                TMP_CharacterInfo info = textInfo.characterInfo[i];
                left = Mathf.Min(left, info.origin);
                right = Mathf.Max(right, Mathf.Max(info.xAdvance, info.topRight.x));
            }

            // No characters, or a run with no width, leaves right <= left and yields no mask.
            if (right <= left)
            {
                return System.Array.Empty<bool>();
            }

            // Adds one spare pixel column on the left. Example: if right − left is then 1.0 unit,
            // that is 32 pixels; subtracting 0.01 keeps a float result such as 32.0001 from
            // rounding up to 33, and the +1 gives 33 columns.
            left -= PixelSize;
            int maskWidth_ = Mathf.CeilToInt((right - left) / PixelSize - 0.01f) + 1;

            // Two rows below the baseline and twelve above it.
            float bottom = textInfo.lineInfo[0].baseline - RowsBelowBaseline * PixelSize;
            float top = bottom + TextRows * PixelSize;
            // Right edge chosen so that each render-target column is exactly one sign pixel wide.
            float atlasRight = left + maskWidth_ * PixelSize;

            // Temporary target with one texel per sign pixel, in linear space so the readback is
            // not color-converted before thresholding.
            RenderTexture renderTarget = RenderTexture.GetTemporary(
                maskWidth_,
                TextRows,
                0,
                RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.Linear);
            renderTarget.filterMode = FilterMode.Point;
            // The active target and the screen parameters are saved here and restored in the
            // finally block.
            RenderTexture previousTarget = RenderTexture.active;

            Vector4 previousScreenParams = Shader.GetGlobalVector(ScreenParamsId);
            Texture2D readback = null;
            CommandBuffer commands = new CommandBuffer
            {
                name = "CafeNameSignRasterize",
            };
            try
            {
                commands.SetRenderTarget(renderTarget);
                commands.ClearRenderTarget(true, true, Color.clear);
                // The identity view plus an orthographic projection maps the band [left,
                // atlasRight] × [bottom, top] of the text's local space onto the whole target. The
                // meshes are drawn with an identity model matrix because their vertices are
                // already in that space.
                commands.SetViewProjectionMatrices(
                    Matrix4x4.identity,
                    Matrix4x4.Ortho(left, atlasRight, bottom, top, -1f, 1f));
                // Follows Unity's layout of _ScreenParams (width, height, 1 + 1/width, 1 +
                // 1/height) for the target, so shaders that derive pixel size from it see sign
                // pixels instead of the screen.
                commands.SetGlobalVector(
                    ScreenParamsId,
                    new Vector4(
                        maskWidth_,
                        TextRows,
                        1f + 1f / maskWidth_,
                        1f + 1f / TextRows));

                // TextMeshPro keeps one mesh per material, for the primary font and for each
                // fallback font in use. Each mesh is drawn with its own material so fallback
                // glyphs render too; empty or missing entries are skipped.
                for (int materialSet = 0; materialSet < textInfo.meshInfo.Length; materialSet++)
                {
                    TMP_MeshInfo meshInfo = textInfo.meshInfo[materialSet];
                    if (meshInfo.mesh == null || meshInfo.material == null || meshInfo.vertexCount <= 0)
                    {
                        continue;
                    }

                    commands.DrawMesh(
                        meshInfo.mesh,
                        Matrix4x4.identity,
                        meshInfo.material,
                        0,
                        0);
                }

                // Runs immediately, so the target already holds the glyphs when ReadPixels runs
                // below.
                Graphics.ExecuteCommandBuffer(commands);

                // ReadPixels copies from the active render target, hence the switch.
                RenderTexture.active = renderTarget;
                readback = new Texture2D(maskWidth_, TextRows, TextureFormat.RGBA32, false, true);
                readback.ReadPixels(new Rect(0f, 0f, maskWidth_, TextRows), 0, 0, false);

                // Rows come back bottom first, so mask row 0 is the second row below the baseline;
                // a pixel counts as ink when any channel reaches 128 of 255.
                Color32[] pixels = readback.GetPixels32();
                bool[] textMask = new bool[pixels.Length];
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color32 pixel = pixels[i];
                    textMask[i] = System.Math.Max(
                        pixel.a,
                        System.Math.Max(pixel.r, System.Math.Max(pixel.g, pixel.b))) >= 128;
                }

                maskWidth = maskWidth_;
                return textMask;
            }
            finally
            {
                // Cleanup also runs on exceptions; the readback texture is destroyed because only
                // the bool mask is kept.
                Shader.SetGlobalVector(ScreenParamsId, previousScreenParams);
                RenderTexture.active = previousTarget;
                commands.Release();
                RenderTexture.ReleaseTemporary(renderTarget);
                DestroyGeneratedObject(readback);
            }
        }

        /// <summary>
        /// Returns the smallest rectangle, in mask pixels with y counted up from the bottom row,
        /// that holds every lit entry. An empty or unlit mask gives an all-zero rect. Example: lit
        /// pixels spanning x 3..42 and y 1..11 give RectInt(3, 1, 40, 11).
        /// </summary>
        private static RectInt FindLitBounds(bool[] textMask, int maskWidth)
        {
            if (maskWidth <= 0 || textMask.Length == 0)
            {
                return new RectInt(0, 0, 0, 0);
            }

            // Height is recovered from the length, since RenderTextMask produces exactly width ×
            // TextRows entries.
            int maskHeight = textMask.Length / maskWidth;
            int minX = int.MaxValue;
            int minY = int.MaxValue;
            int maxX = int.MinValue;
            int maxY = int.MinValue;
            for (int y = 0; y < maskHeight; y++)
            {
                for (int x = 0; x < maskWidth; x++)
                {
                    if (!textMask[y * maskWidth + x])
                    {
                        continue;
                    }

                    minX = Mathf.Min(minX, x);
                    maxX = Mathf.Max(maxX, x);
                    minY = Mathf.Min(minY, y);
                    maxY = Mathf.Max(maxY, y);
                }
            }

            // maxX still at int.MinValue means no pixel was lit.
            if (maxX < minX)
            {
                return new RectInt(0, 0, 0, 0);
            }

            return new RectInt(minX, minY, maxX - minX + 1, maxY - minY + 1);
        }

        /// <summary>
        /// Replaces both generated textures and their sprites, so a renamed cafe never shows a
        /// stale sign.
        /// </summary>
        private void RebuildSprites(
            int pixelWidth,
            int pixelHeight,
            bool[] textMask,
            int maskWidth,
            RectInt litBounds,
            float scale)
        {
            // Destroys the previous sprites and textures first, so repeated refreshes do not pile
            // up generated objects.
            DisposeBoardSprite();

            boardTexture = CreateBoardTexture(pixelWidth, pixelHeight);
            // Both sprites use a center pivot and share their parent's origin, which centers the
            // letters on the board.
            boardSprite = Sprite.Create(
                boardTexture,
                new Rect(0f, 0f, pixelWidth, pixelHeight),
                new Vector2(0.5f, 0.5f),
                PixelsPerUnit);
            boardSprite.name = "CafeNameSignBoard";
            boardRenderer.sprite = boardSprite;

            // Without ink the board is shown alone; DisposeBoardSprite has already cleared the
            // letter renderer.
            if (litBounds.width <= 0)
            {
                return;
            }

            // The crop keeps the mask's native resolution. A 40-pixel-wide crop at scale 0.75 uses
            // 42.67 pixels per unit and spans 0.9375 unit, which is the 30 sign pixels RefreshNow
            // reserved for it.
            letterTexture = CreateLetterTexture(textMask, maskWidth, litBounds);
            // The letter sprite's pixels per unit shrinks the letters by the letter scale.
            letterSprite = Sprite.Create(
                letterTexture,
                new Rect(0f, 0f, litBounds.width, litBounds.height),
                new Vector2(0.5f, 0.5f),
                PixelsPerUnit / scale);
            letterSprite.name = "CafeNameSignLetters";
            letterRenderer.sprite = letterSprite;
        }

        /// <summary>
        /// Lights only the pixels the layout marks as ink, cropped to the ink's bounds, with
        /// point filtering so the letters stay hard-edged.
        /// </summary>
        private Texture2D CreateLetterTexture(bool[] textMask, int maskWidth, RectInt litBounds)
        {
            Texture2D texture = new Texture2D(
                litBounds.width,
                litBounds.height,
                TextureFormat.RGBA32,
                false)
            {
                name = "CafeNameSignLetters",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };

            // Letter alpha is forced opaque so the vinyl reads solid whatever alpha the inspector
            // holds; unlit pixels keep the default transparent Color32.
            Color32 solid = letterColor;
            solid.a = 0xFF;
            Color32[] pixels = new Color32[litBounds.width * litBounds.height];
            for (int y = 0; y < litBounds.height; y++)
            {
                for (int x = 0; x < litBounds.width; x++)
                {
                    // Maps crop coordinates back into the full mask; both use bottom-first rows,
                    // so the crop is not flipped.
                    if (textMask[(litBounds.y + y) * maskWidth + litBounds.x + x])
                    {
                        pixels[y * litBounds.width + x] = solid;
                    }
                }
            }

            texture.SetPixels32(pixels);
            // Uploads without mipmaps and marks the texture as no longer readable, which releases
            // its CPU-side copy.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Draws the sign backing: a one-pixel outline around the edge, a frame whose second row
        /// from the top is light and whose second row from the bottom is shaded, and inside the
        /// frame a cream face with a darker one-pixel edge.
        /// </summary>
        private static Texture2D CreateBoardTexture(int width, int height)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = "CafeNameSignBoard",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };

            // Inner bounds are inclusive: the face edge color lies on them and the face fills the
            // area inside. Example for 48 × 15: outline at x 0, x 47, y 0 and y 14; frame at x 1,
            // x 46, y 1 and y 13; face edge at x 2, x 45, y 2 and y 12; face at x 3..44 by y
            // 3..11.
            int innerLeft = FrameThicknessPixels;
            int innerRight = width - 1 - FrameThicknessPixels;
            int innerBottom = FrameThicknessPixels;
            int innerTop = height - 1 - FrameThicknessPixels;

            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Color32 color;
                    // The outline test runs first, so the outer ring is always outline even where
                    // the frame bands would otherwise apply.
                    if (x == 0 || x == width - 1 || y == 0 || y == height - 1)
                    {
                        color = OutlineColor;
                    }
                    else if (x >= innerLeft && x <= innerRight && y >= innerBottom && y <= innerTop)
                    {
                        Color32 innerColor;
                        if (x == innerLeft || x == innerRight || y == innerBottom || y == innerTop)
                        {
                            innerColor = FaceEdgeColor;
                        }
                        else
                        {
                            innerColor = FaceColor;
                        }

                        color = innerColor;
                    }
                    else
                    {
                        Color32 frameColor;
                        // These tests only reach frame pixels, so they color the whole top and
                        // bottom frame rows, including the ends of the side frame columns.
                        if (y == height - 2)
                        {
                            frameColor = FrameLightColor;
                        }
                        else if (y == 1)
                        {
                            frameColor = FrameShadeColor;
                        }
                        else
                        {
                            frameColor = FrameBodyColor;
                        }

                        color = frameColor;
                    }

                    pixels[y * width + x] = color;
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return texture;
        }

        private void DisposeBoardSprite()
        {
            // Detaches the sprites from the renderers before destroying them, and nulls every
            // field so a later rebuild or a second dispose finds nothing left to destroy.
            if (boardRenderer != null)
            {
                boardRenderer.sprite = null;
            }

            if (letterRenderer != null)
            {
                letterRenderer.sprite = null;
            }

            DestroyGeneratedObject(boardSprite);
            boardSprite = null;

            DestroyGeneratedObject(boardTexture);
            boardTexture = null;

            DestroyGeneratedObject(letterSprite);
            letterSprite = null;

            DestroyGeneratedObject(letterTexture);
            letterTexture = null;
        }

        private static Color32 Hex(int rgb)
        {
            // Unpacks a 0xRRGGBB integer into an opaque Color32; bits above the lowest 24 are
            // ignored.
            return new Color32(
                (byte)((rgb >> 16) & 0xFF),
                (byte)((rgb >> 8) & 0xFF),
                (byte)(rgb & 0xFF),
                0xFF);
        }

        private static void DestroyGeneratedObject(Object target)
        {
            // Null or already-destroyed objects are skipped. Destroy is deferred and only allowed
            // in play mode, so edit-mode refreshes use DestroyImmediate.
            if (target == null)
            {
                return;
            }

            if (Application.isPlaying)
            {
                Destroy(target);
            }
            else
            {
                DestroyImmediate(target);
            }
        }
    }
}
