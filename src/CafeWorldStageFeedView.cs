/*
 * Shows a stage's render texture on a set of RawImages and toggles a no-signal object while the
 * stage has no live texture. The view registers with the stage while it is enabled and exposes the
 * pixel size it wants, worked out from a rect's size, the root canvas scale and a resolution
 * scale. Every LateUpdate it reads the stage's signal state and output texture, then updates each
 * image's texture, UV rect and colour only where they differ.
 */
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Attaches UI <see cref="RawImage"/>s to a <see cref="CafeWorldStageView"/>'s output texture.
    /// Clears its RawImages when the stage has no signal, so the UI never shows a stale texture.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(1001)]
    public sealed class CafeWorldStageFeedView : MonoBehaviour
    {
        /// <summary>
        /// Upper bound for each requested dimension, whatever the rect size or canvas scale.
        /// </summary>
        private const int MaximumPixelSize = 2048;

        /// <summary>
        /// Whole-texture UVs, applied to each image while the signal is live.
        /// </summary>
        private static readonly Rect FullUvRect = new Rect(0f, 0f, 1f, 1f);

        [SerializeField]
        [Tooltip("Stage that renders this feed.")]
        private CafeWorldStageView stage;

        [SerializeField]
        [Tooltip("RawImages that show the stage texture (plain feed, CCTV overlay). They get the full texture (uvRect 0,0,1,1).")]
        private RawImage[] feedImages = new RawImage[0];

        [SerializeField]
        [Tooltip("Shown while there is no signal, hidden while the stage texture is live.")]
        private GameObject noSignalObject;

        [SerializeField]
        [Tooltip("Rect whose on-screen pixel size sets the stage texture size. Defaults to this RectTransform.")]
        private RectTransform sizeSource;

        /// <summary>
        /// Example: 0.5 halves each requested dimension before rounding.
        /// </summary>
        [SerializeField]
        [Range(0.25f, 1f)]
        [Tooltip("Stage texture resolution relative to the feed's on-screen pixel size.")]
        private float resolutionScale = 1f;

        [SerializeField]
        [Tooltip("RawImage colour while the stage texture is live.")]
        private Color signalColor = Color.white;

        [SerializeField]
        [Tooltip("RawImage colour while there is no signal (also the colour serialized in the scene, so the feed is black in edit mode).")]
        private Color noSignalColor = Color.black;

        /// <summary>
        /// Cached in OnEnable, and also fetched lazily in RequestedPixelSize, which may be read
        /// before OnEnable runs.
        /// </summary>
        private Canvas canvas;

        /// <summary>Stage texture size this view wants: the size source rect times the root canvas scale factor and the resolution scale.</summary>
        public Vector2Int RequestedPixelSize
        {
            get
            {
                // Returns zero when there is no rect to measure, including when this object has no
                // RectTransform.
                if (sizeSource == null)
                {
                    return Vector2Int.zero;
                }

                if (canvas == null)
                {
                    canvas = GetComponentInParent<Canvas>();
                }

                // The root canvas carries the scale factor for the whole hierarchy; with no
                // canvas, the rect size is used directly as pixels.
                float scaleFactor = canvas != null ? canvas.rootCanvas.scaleFactor : 1f;
                Rect rect = sizeSource.rect;
                // Example: a 400 by 225 rect, scale factor 1.5 and resolution scale 0.5 give 0.75,
                // so 300 by 168.75, which rounds to 300 by 169.
                float pixels = scaleFactor * resolutionScale;
                int width = Mathf.Clamp(Mathf.RoundToInt(rect.width * pixels), 0, MaximumPixelSize);
                int height = Mathf.Clamp(Mathf.RoundToInt(rect.height * pixels), 0, MaximumPixelSize);
                return new Vector2Int(width, height);
            }
        }

        private void Awake()
        {
            ResolveSizeSource();
        }

        private void OnEnable()
        {
            // Refreshed on every enable because the parent canvas may have changed while the view
            // was disabled.
            canvas = GetComponentInParent<Canvas>();
            if (stage != null)
            {
                // Paired with UnregisterViewer in OnDisable, so this view is registered only while
                // it is enabled.
                stage.RegisterViewer(this);
            }
        }

        private void OnDisable()
        {
            if (stage != null)
            {
                stage.UnregisterViewer(this);
            }
        }

        private void LateUpdate()
        {
            // The texture stays null when the stage is missing, reports no signal or has no output
            // texture, so hasSignal means a texture is actually available.
            RenderTexture texture = stage != null && stage.HasSignal ? stage.OutputTexture : null;
            bool hasSignal = texture != null;
            for (int index = 0; index < feedImages.Length; index++)
            {
                RawImage image = feedImages[index];
                if (image != null)
                {
                    ApplyToImage(image, texture, hasSignal);
                }
            }

            // Acts only when the object's state is wrong: active while the signal is live, or
            // inactive while it is not.
            if (noSignalObject != null && noSignalObject.activeSelf == hasSignal)
            {
                noSignalObject.SetActive(!hasSignal);
            }
        }

        private void ResolveSizeSource()
        {
            if (sizeSource == null)
            {
                sizeSource = transform as RectTransform;
            }
        }

        private void ApplyToImage(RawImage image, RenderTexture texture, bool signal)
        {
            if (image.texture != texture)
            {
                image.texture = texture;
            }

            // With no signal the UV rect is left as it is, since there is no texture to map.
            if (signal && image.uvRect != FullUvRect)
            {
                image.uvRect = FullUvRect;
            }

            // Without a texture the image draws as a flat block of this colour, black by default.
            Color color = signal ? signalColor : noSignalColor;
            if (image.color != color)
            {
                image.color = color;
            }
        }
    }
}
