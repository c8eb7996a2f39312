/*
 * Shows a pixel-exact live picture of one followed vending machine, rebuilt every LateUpdate from
 * the current game context. FindShownMachine decides whether there is a signal. EnsureTexture
 * sizes the render texture and UV rect from the first feed image's on-screen size. FrameMachine
 * then places the orthographic camera using the textureWidth and textureHeight that EnsureTexture
 * just stored, so it must run after a successful EnsureTexture. The context comes from game root
 * events: it is bound on enable and start, and cleared on disable and when a new game waits for a
 * cafe name.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // Live camera feed of one vending machine. An orthographic camera films the shown world machine and its
    // queue into a point-filtered render texture, which the feed RawImages show. This happens while the
    // machine is owned and shown and its hall is open; otherwise the images take the no-signal colour and
    // the no-signal object shows. On-screen texts get a shadow copy and eight outline copies.
        [DisallowMultipleComponent]
        public sealed class CanteenMachineCamFeedView : MonoBehaviour
        {
            /// <summary>
            /// Upper bound for each texture side in texels; it is cast to int for the clamps in
            /// EnsureTexture.
            /// </summary>
            private const float MaximumTextureSize = 1024f;

            /// <summary>
            /// Shader ids are looked up once and used on the per-image material copies made in
            /// ApplyScanlineDensity.
            /// </summary>
            private static readonly int ScanlineDensityId = Shader.PropertyToID("_ScanlineDensity");
            private static readonly int ScanlineSpeedId = Shader.PropertyToID("_ScanlineSpeed");
            private static readonly int HorizontalJitterId = Shader.PropertyToID("_HorizontalJitter");

            /// <summary>
            /// The whole texture; used with no signal and as the starting feedUvRect before any
            /// texture is sized.
            /// </summary>
            private static readonly Rect FullUvRect = new Rect(0f, 0f, 1f, 1f);

            // The eight directions of the outline copies around an on-screen text.
            private static readonly Vector2[] OutlineDirections = new Vector2[]
            {
                new Vector2(-1f, 1f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(-1f, 0f),
                new Vector2(1f, 0f), new Vector2(-1f, -1f), new Vector2(0f, -1f), new Vector2(1f, -1f),
            };

            /// <summary>
            /// Feed images are matched to feedMaterials by index, and only the first non-null entry
            /// is measured for texture size and on-screen text offsets.
            /// </summary>
            [Header("Feed")]
            [SerializeField]
            [Tooltip(
                "RawImages that show the machine cam texture (plain feed, CCTV overlay). The first one sets the picture size."
            )]
            private RawImage[] feedImages = new RawImage[0];

            [SerializeField]
            [Tooltip("RawImage colour while the cam is live.")]
            private Color signalColor = Color.white;

            [SerializeField]
            [Tooltip("RawImage colour while there is no signal.")]
            private Color noSignalColor = Color.black;

            /// <summary>
            /// Its active state is written only when it is wrong for the current signal.
            /// </summary>
            [SerializeField]
            [Tooltip("Shown while there is no signal (the shown machine is not owned or its room is closed), hidden while the cam is live.")]
            private GameObject noSignalObject;

            /// <summary>
            /// With no camera there is never a signal: LateUpdate and HasSignal both treat a
            /// missing camera as no feed.
            /// </summary>
            [Header("Camera")]
            [SerializeField]
            [Tooltip(
                "Orthographic camera that films the cafe world (culling mask like the Cafe View camera). Keep it disabled in the scene; it is enabled only while this feed is live."
            )]
            private Camera rigCamera;

            /// <summary>
            /// Scanned in array order; the first entry whose key matches and which is shown in an
            /// opened hall wins.
            /// </summary>
            [SerializeField]
            [Tooltip("World machines this cam can show, matched to the open page by machine key.")]
            private CafeWorldVendingMachineView[] worldMachines = new CafeWorldVendingMachineView[0];

            /// <summary>
            /// Crop size in world units is texels times this value, e.g. a 240 by 135 texture at
            /// 0.03 covers 7.2 by 4.05 units.
            /// </summary>
            [SerializeField]
            [Min(0.001f)]
            [Tooltip(
                "World units per cafe sprite pixel (sprite pixels per unit 100 x object scale 3 = 0.03). One texture pixel is one world pixel."
            )]
            private float worldUnitsPerTexel = 0.03f;

            /// <summary>
            /// Example: a feed 540 screen pixels tall with 120 wanted gives 540/120 = 4.5, which
            /// Mathf.RoundToInt makes 4 pixels per texel, so the texture is 135 rows, not 120.
            /// </summary>
            [SerializeField]
            [Min(16)]
            [Tooltip(
                "Wanted picture height in texture pixels. The whole number of screen pixels per texel nearest to it is used."
            )]
            private int targetTexelHeight = 120;

            /// <summary>
            /// At 0.03 units per texel, the default 2 texels widen the span by 0.06 units at top
            /// and bottom.
            /// </summary>
            [SerializeField]
            [Min(0)]
            [Tooltip("Texels kept free above the machine and below the first queue place.")]
            private int frameMarginTexels = 2;

            [Header("On-screen text")]
            [SerializeField]
            [Tooltip(
                "CCTV on-screen texts on the feed (CAM n, REC) that get a hard black outline (eight runtime copies, half a feed texel around the text) and the shadow below."
            )]
            private TMP_Text[] osdLabels = new TMP_Text[0];

            [SerializeField]
            [Tooltip(
                "Black copy under each on-screen text (same index, sibling drawn before it), one feed texel down and right; the eight outline copies are cloned from it at runtime. Text, font and visibility follow the text."
            )]
            private TMP_Text[] osdShadows = new TMP_Text[0];

            /// <summary>
            /// One array of eight outline copies per label and shadow pair, made lazily on first
            /// use; the outer array is rebuilt when the pair count changes.
            /// </summary>
            private TMP_Text[][] osdOutlines = new TMP_Text[0][];

            /// <summary>
            /// Found on first use and then reused for every machine; while none is found, the
            /// lookup repeats on each call.
            /// </summary>
            private CafeHallStageView hallStage;
            /// <summary>
            /// Per-image material copies, index-aligned with feedImages, destroyed in OnDestroy.
            /// </summary>
            private Material[] feedMaterials = new Material[0];
            /// <summary>
            /// Kept so events are removed from the same root they were added to.
            /// </summary>
            private InternetCafeGameRoot subscribedGameRoot;
            /// <summary>
            /// Null while no game is running, which makes FindShownMachine return null.
            /// </summary>
            private InternetCafeGameContext context;
            private RenderTexture outputTexture;
            /// <summary>
            /// Computed in EnsureTexture so the images show only the centred part the display
            /// covers.
            /// </summary>
            private Rect feedUvRect = FullUvRect;
            /// <summary>
            /// Last measured on-screen size in pixels; any exact change re-derives the texture size
            /// and UV rect.
            /// </summary>
            private Vector2 measuredPixels;
            /// <summary>
            /// Texture size in texels, also read by FrameMachine to size the crop.
            /// </summary>
            private int textureWidth;
            private int textureHeight;
            /// <summary>
            /// Null or empty means no signal.
            /// </summary>
            private string machineKey;

            public bool HasSignal
            {
                // Does not check the render texture, so LateUpdate can still find no signal when
                // EnsureTexture fails.
                get { return FindShownMachine() != null && rigCamera != null; }
            }

            // The machine key the feed follows, matched to one world machine each frame.
            public void SetMachine(string machine)
            {
                // Takes effect on the next LateUpdate, with no immediate refresh.
                machineKey = machine;
            }


            private void OnEnable()
            {
                // Subscribes first so that BindCurrentContextOrClear reads the root just hooked.
                SubscribeToGameRoot();
                BindCurrentContextOrClear();
            }

            private void Start()
            {
                // Repeats the binding; SubscribeToGameRoot returns at once when the root is
                // unchanged, and picks up a root that appeared after OnEnable.
                SubscribeToGameRoot();
                BindCurrentContextOrClear();
            }

            private void OnDisable()
            {
                UnsubscribeFromGameRoot();
                // Clears the context and shows the no-signal state while the render texture is
                // kept for a later re-enable.
                context = null;
                SetCameraLive(false);
                ApplyFeed(false);
            }

            private void OnDestroy()
            {
                // Frees the render texture and the runtime material copies, which are not kept
                // with the scene.
                ReleaseTexture();
                for (int index = 0; index < feedMaterials.Length; index += 1)
                {
                    if (feedMaterials[index] != null)
                    {
                        Destroy(feedMaterials[index]);
                    }
                }
            }

            // Turns the camera on or off, updates the images and frames the shown machine each frame.
            private void LateUpdate()
            {
                // A missing camera skips the machine search entirely.
                CafeWorldVendingMachineView machine = rigCamera != null ? FindShownMachine() : null;
                // The texture is sized or created only when there is a machine to film, so a
                // failed EnsureTexture also counts as no signal.
                bool live = machine != null && EnsureTexture();
                SetCameraLive(live);
                ApplyFeed(live);
                if (live)
                {
                    // Runs after EnsureTexture so the crop uses the texture size just computed.
                    FrameMachine(machine);
                }

                // Runs with or without a signal, so the on-screen texts stay in step either way.
                UpdateOsdShadows();
            }

            // Keeps each on-screen text's black copies in step with the text. The shadow copy sits one texel
            // down and right of the label. The outline copies sit half a texel around it. All copies take the
            // label's text, font and visibility.
            private void UpdateOsdShadows()
            {
                // Labels and shadows pair by index; entries beyond the shorter array are ignored.
                int count = Mathf.Min(osdLabels.Length, osdShadows.Length);
                if (count == 0)
                {
                    return;
                }

                if (osdOutlines.Length != count)
                {
                    osdOutlines = new TMP_Text[count][];
                }

                RawImage image = FirstFeedImage();
                Canvas canvas = image != null ? image.canvas : null;
                // Falls back to 1 when there is no canvas, so the divisions below never divide by
                // zero.
                float scaleFactor = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
                float displayedFeedHeight = image != null ? image.rectTransform.rect.height * scaleFactor : 0f;
                // Same pixels-per-texel formula as EnsureTexture, so one shadow step equals one
                // feed texel on screen; with no feed image it is 1 pixel.
                int texelPixels = Mathf.Max(1, Mathf.RoundToInt(displayedFeedHeight / Mathf.Max(16, targetTexelHeight)));
                // Screen pixels are divided by the canvas scale because anchoredPosition is in
                // canvas units; e.g. 4 pixels at scale 2 become 2 units.
                Vector2 shadowOffset = new Vector2(texelPixels / scaleFactor, -texelPixels / scaleFactor);
                // Half a texel, at least one pixel: 4 pixels gives 2, and 1 pixel gives
                // RoundToInt(0.5) = 0, which is raised to 1.
                float outlineOffset = Mathf.Max(1, Mathf.RoundToInt(texelPixels * 0.5f)) / scaleFactor;
                for (int index = 0; index < count; index += 1)
                {
                    TMP_Text label = osdLabels[index];
                    TMP_Text shadow = osdShadows[index];
                    if (label == null || shadow == null)
                    {
                        continue;
                    }

                    if (osdOutlines[index] == null)
                    {
                        // Clones are made from the shadow the first time the pair is valid.
                        osdOutlines[index] = CreateOutlineCopies(shadow);
                    }

                    // Uses activeSelf, not activeInHierarchy, so hiding a parent alone does not
                    // hide the copies.
                    bool visible = label.gameObject.activeSelf && label.enabled;
                    Vector2 anchored = label.rectTransform.anchoredPosition;
                    // Offsets are added to the label's own anchoredPosition, so copies line up
                    // only when they share the label's parent space and anchors.
                    FollowLabel(label, shadow, visible, anchored + shadowOffset);
                    TMP_Text[] outlines = osdOutlines[index];
                    for (int direction = 0; direction < outlines.Length; direction += 1)
                    {
                        Vector2 step = OutlineDirections[direction];
                        // Diagonal steps move the full offset on both axes, e.g. (-2, 2) canvas
                        // units for a 2-unit offset.
                        FollowLabel(label, outlines[direction], visible, anchored + (step * outlineOffset));
                    }
                }
            }

            // Clones the shadow copy once per outline direction under the same parent. Each clone is placed at
            // the shadow's sibling index.
            private static TMP_Text[] CreateOutlineCopies(TMP_Text shadow)
            {
                TMP_Text[] outlines = new TMP_Text[OutlineDirections.Length];
                Transform parent = shadow.transform.parent;
                for (int index = 0; index < outlines.Length; index += 1)
                {
                    // The clone starts as a full copy of the shadow; FollowLabel later overwrites
                    // its font, size, text and position.
                    TMP_Text copy = Instantiate(shadow, parent);
                    copy.name = shadow.name + "Outline" + index.ToString();
                    copy.raycastTarget = false;
                    // Inserting at the shadow's index pushes the shadow after each clone, so all
                    // eight clones draw before the shadow.
                    copy.transform.SetSiblingIndex(shadow.transform.GetSiblingIndex());
                    outlines[index] = copy;
                }

                return outlines;
            }

            /// <summary>
            /// Each property is written only when it differs, so unchanged frames do not mark the
            /// text for regeneration.
            /// </summary>
            private static void FollowLabel(TMP_Text label, TMP_Text copy, bool visible, Vector2 position)
            {
                if (copy == null)
                {
                    return;
                }

                if (copy.gameObject.activeSelf != visible)
                {
                    // Activation is set before the visibility return, so a hidden label hides its
                    // copies.
                    copy.gameObject.SetActive(visible);
                }

                if (!visible)
                {
                    // Hidden copies are not synced; they catch up on the first visible frame.
                    return;
                }

                if (copy.font != label.font)
                {
                    copy.font = label.font;
                }

                // Font sizes are floats, so a near match counts as equal.
                if (!Mathf.Approximately(copy.fontSize, label.fontSize))
                {
                    copy.fontSize = label.fontSize;
                }

                if (!string.Equals(copy.text, label.text, StringComparison.Ordinal))
                {
                    copy.text = label.text;
                }

                RectTransform rect = copy.rectTransform;
                if (rect.anchoredPosition != position)
                {
                    rect.anchoredPosition = position;
                }
            }

            // Returns the world machine the feed follows. This is the machine whose key matches, while it is
            // owned and shown and its hall has been opened. Returns null otherwise.
            private CafeWorldVendingMachineView FindShownMachine()
            {
                CanteenService canteen = context != null ? context.Canteen : null;
                // Ownership is checked by key once, before any world machine is looked at.
                if (canteen == null || string.IsNullOrEmpty(machineKey) || !canteen.IsMachineOwned(machineKey))
                {
                    return null;
                }

                for (int index = 0; index < worldMachines.Length; index += 1)
                {
                    CafeWorldVendingMachineView machine = worldMachines[index];
                    // The key compare is ordinal, so case and culture matter.
                    if (machine != null
                        && string.Equals(machine.MachineKey, machineKey, StringComparison.Ordinal)
                        && machine.IsShown
                        && IsMachineRoomOpened(machine))
                    {
                        return machine;
                    }
                }

                return null;
            }

            // The cafe hall has been opened for the machine. A world without a hall stage counts as opened.
            private bool IsMachineRoomOpened(CafeWorldVendingMachineView machine)
            {
                if (hallStage == null)
                {
                    // Searches inactive objects as well; the stage found under the first machine's
                    // world view is then used for all machines.
                    CafeWorldView worldView = machine.GetComponentInParent<CafeWorldView>(true);
                    hallStage = worldView != null ? worldView.GetComponentInChildren<CafeHallStageView>(true) : null;
                }

                // Without a stage every machine counts as in an opened hall.
                return hallStage == null || hallStage.IsOpenedFor(machine.gameObject);
            }

            // Frames the machine and its queue, from the machine's top to the first place's bottom, with a few
            // free texels at top and bottom. The crop is centred on the machine and snapped to whole texel
            // edges. The orthographic size follows from the texture height.
            private void FrameMachine(CafeWorldVendingMachineView machine)
            {
                // World-space bounds of the machine's renderer; its top and centre set the crop.
                Bounds machineBounds = machine.MachineRenderer.bounds;
                float texel = worldUnitsPerTexel;
                float margin = frameMarginTexels * texel;
                // The queue transform wins over the customer spot; with neither, the machine's own
                // bottom is used.
                Transform queueStart = machine.CustomerQueue != null ? machine.CustomerQueue : machine.CustomerSpot;
                // Min keeps the machine's foot in frame even when the queue point is above it.
                float bottom = queueStart != null
                    ? Mathf.Min(queueStart.position.y, machineBounds.min.y) - margin
                    : machineBounds.min.y - margin;
                float top = machineBounds.max.y + margin;
                // The crop size comes from the texture, not from the top-to-bottom span, so a span
                // taller than the crop is cut at both ends.
                float cropWidth = textureWidth * texel;
                float cropHeight = textureHeight * texel;
                // Snapping to whole texels keeps sprite pixels on texture pixels: centre 1.0,
                // width 4.8 gives (1.0 - 2.4) / 0.03 = -46.67, rounded to -47, so the left edge is
                // -1.41.
                float cropLeft = Mathf.Round((machineBounds.center.x - cropWidth * 0.5f) / texel) * texel;
                // Vertically the crop is centred on the middle of the margined span, then snapped
                // the same way.
                float cropBottom = Mathf.Round((((bottom + top) * 0.5f) - cropHeight * 0.5f) / texel) * texel;
                Transform rigTransform = rigCamera.transform;
                // The camera sits at the crop centre and keeps its own depth.
                Vector3 position = new Vector3(
                    cropLeft + (cropWidth * 0.5f),
                    cropBottom + (cropHeight * 0.5f),
                    rigTransform.position.z
                );
                if (rigTransform.position != position)
                {
                    rigTransform.position = position;
                }

                // Half the crop height, e.g. 135 rows at 0.03 give 4.05 units and a size of 2.025.
                float cameraSize = cropHeight * 0.5f;
                // Writes only when the camera is not orthographic or the size differs.
                if (!rigCamera.orthographic || !Mathf.Approximately(rigCamera.orthographicSize, cameraSize))
                {
                    rigCamera.orthographic = true;
                    rigCamera.orthographicSize = cameraSize;
                }
            }

            // Each texel covers a whole number of screen pixels, taken from the wanted picture height. The
            // texture covers the displayed image at that size, up to the texture limit. The UV rect centres the
            // part that is shown. The texture is rebuilt only when its size changes.
            private bool EnsureTexture()
            {
                RawImage first = FirstFeedImage();
                Canvas canvas = first != null ? first.canvas : null;
                // Without a canvas there is no screen size to match, so the feed is not live.
                if (canvas == null)
                {
                    return false;
                }

                // Rect size times the canvas scale gives the size in screen pixels.
                Vector2 displayedPixels = first.rectTransform.rect.size * canvas.scaleFactor;
                // A collapsed layout gives no signal instead of a texture of zero size.
                if (displayedPixels.x < 1f || displayedPixels.y < 1f)
                {
                    return false;
                }

                if (outputTexture == null || displayedPixels != measuredPixels)
                {
                    measuredPixels = displayedPixels;
                    int texelPixels = Mathf.Max(1, Mathf.RoundToInt(displayedPixels.y / Mathf.Max(16, targetTexelHeight)));
                    // The 0.01 tolerance keeps an exact quotient from growing by one, e.g. 540/4 =
                    // 135 gives CeilToInt(134.99) = 135; each side is clamped to 2 through 1024.
                    int width = Mathf.Clamp(Mathf.CeilToInt(displayedPixels.x / texelPixels - 0.01f), 2, (int)MaximumTextureSize);
                    int height = Mathf.Clamp(Mathf.CeilToInt(displayedPixels.y / texelPixels - 0.01f), 2, (int)MaximumTextureSize);
                    // A texture slightly larger than the display is shown in part: 961 pixels at 4
                    // per texel need 241 texels, which cover 961/964 = 0.997, so the UV rect
                    // starts at 0.0016.
                    float coveredWidth = Mathf.Min(1f, displayedPixels.x / (texelPixels * width));
                    float coveredHeight = Mathf.Min(1f, displayedPixels.y / (texelPixels * height));
                    feedUvRect = new Rect(
                        (1f - coveredWidth) * 0.5f,
                        (1f - coveredHeight) * 0.5f,
                        coveredWidth,
                        coveredHeight
                    );
                    // The UV rect above is refreshed on every size change, but the texture is
                    // replaced only when its texel size changes.
                    if (outputTexture == null || width != textureWidth || height != textureHeight)
                    {
                        ReleaseTexture();
                        textureWidth = width;
                        textureHeight = height;
                        // Point filtering and a single sample keep texels hard-edged; the texture
                        // has a 16-bit depth buffer.
                        outputTexture = new RenderTexture(width, height, 16, RenderTextureFormat.ARGB32)
                        {
                            name = "CanteenMachineCam",
                            filterMode = FilterMode.Point,
                            wrapMode = TextureWrapMode.Clamp,
                            useMipMap = false,
                            antiAliasing = 1,
                            hideFlags = HideFlags.DontSave,
                        };
                        // Scanline count changes only when the row count does, so it is set only
                        // on rebuild.
                        ApplyScanlineDensity(height);
                    }
                }

                // Covers a first use or a lost texture; if creation fails the frame has no signal.
                if (!outputTexture.IsCreated() && !outputTexture.Create())
                {
                    return false;
                }

                if (rigCamera.targetTexture != outputTexture)
                {
                    // Reassigned only when different, which also restores the target after
                    // ReleaseTexture cleared it.
                    rigCamera.targetTexture = outputTexture;
                }

                return true;
            }

            private RawImage FirstFeedImage()
            {
                for (int index = 0; index < feedImages.Length; index += 1)
                {
                    if (feedImages[index] != null)
                    {
                        return feedImages[index];
                    }
                }

                return null;
            }

            // Gives each feed image its own copy of its scanline material. The copy gets one scanline per
            // texture row, with scanline roll and horizontal jitter turned off.
            private void ApplyScanlineDensity(int rows)
            {
                // Keeps the material array index-aligned with feedImages.
                if (feedMaterials.Length != feedImages.Length)
                {
                    feedMaterials = new Material[feedImages.Length];
                }

                for (int index = 0; index < feedImages.Length; index += 1)
                {
                    RawImage image = feedImages[index];
                    if (image == null)
                    {
                        continue;
                    }

                    if (feedMaterials[index] == null)
                    {
                        Material source = image.material;
                        // Images with no material, the default UI material, or a material without
                        // the density property keep their material; they are checked again on the
                        // next rebuild.
                        if (source == null || source == image.defaultMaterial || !source.HasProperty(ScanlineDensityId))
                        {
                            continue;
                        }

                        // Works on a copy, so the shared material asset and its other users are
                        // left unchanged.
                        feedMaterials[index] = new Material(source)
                        {
                            name = source.name + " (Machine Cam)",
                            hideFlags = HideFlags.DontSave,
                        };
                        image.material = feedMaterials[index];
                    }

                    // One scanline per texture row, e.g. 135 for a 135-row texture.
                    feedMaterials[index].SetFloat(ScanlineDensityId, rows);
                    feedMaterials[index].SetFloat(ScanlineSpeedId, 0f);
                    feedMaterials[index].SetFloat(HorizontalJitterId, 0f);
                }
            }

            private void ReleaseTexture()
            {
                // The camera is detached first so it never targets a destroyed texture.
                if (rigCamera != null && rigCamera.targetTexture == outputTexture)
                {
                    rigCamera.targetTexture = null;
                }

                if (outputTexture == null)
                {
                    return;
                }

                // Frees the GPU memory before destroying the texture object.
                outputTexture.Release();
                Destroy(outputTexture);
                outputTexture = null;
            }

            private void SetCameraLive(bool live)
            {
                // Enables the camera only while live and writes only on change.
                if (rigCamera != null && rigCamera.enabled != live)
                {
                    rigCamera.enabled = live;
                }
            }

            // With no signal, the RawImages keep their material but lose the texture. They take the no-signal
            // colour and the full UV rect, and the no-signal object is shown.
            private void ApplyFeed(bool signal)
            {
                // The cast gives both branches of the conditional the type Texture.
                Texture texture = signal ? (Texture)outputTexture : null;
                Color color = signal ? signalColor : noSignalColor;
                Rect uvRect = signal ? feedUvRect : FullUvRect;
                for (int index = 0; index < feedImages.Length; index += 1)
                {
                    RawImage image = feedImages[index];
                    if (image == null)
                    {
                        continue;
                    }

                    if (image.texture != texture)
                    {
                        image.texture = texture;
                    }

                    if (image.uvRect != uvRect)
                    {
                        image.uvRect = uvRect;
                    }

                    if (image.color != color)
                    {
                        image.color = color;
                    }
                }

                // activeSelf equal to signal means the object is in the wrong state for this
                // frame.
                if (noSignalObject != null && noSignalObject.activeSelf == signal)
                {
                    noSignalObject.SetActive(!signal);
                }
            }

            private void SubscribeToGameRoot()
            {
                // HasInstance is checked first so Instance is read only while a root exists.
                InternetCafeGameRoot gameRoot = InternetCafeGameRoot.HasInstance ? InternetCafeGameRoot.Instance : null;
                if (subscribedGameRoot == gameRoot)
                {
                    return;
                }

                // Old handlers are removed before a new root is hooked, so handlers stay on only
                // one root at a time.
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
                // Clearing the field lets the next SubscribeToGameRoot see a change and hook the
                // root again.
                subscribedGameRoot = null;
            }

            private void BindCurrentContextOrClear()
            {
                // Without a context the feed has no signal until RuntimeContextChanged brings one.
                context = subscribedGameRoot != null && subscribedGameRoot.HasContext ? subscribedGameRoot.Context : null;
            }

            private void HandleRuntimeContextChanged(InternetCafeGameContext runtimeContext)
            {
                // The new context takes effect on the next LateUpdate.
                context = runtimeContext;
            }

            private void HandleNewGameWaitingForCafeName()
            {
                // While a new game waits for a cafe name, the feed has no signal.
                context = null;
            }
        }
    }
