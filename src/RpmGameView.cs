using InternetCafeIdle;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // The racing game, hosted inside the cabinet monitor. It builds its whole UI from code:
    // labels are TextMeshPro, and the picture is one RawImage re-uploaded from the CPU raster.
    public sealed class RpmGameView : MonoBehaviour, ILicenceGame
    {
        public const string RootName = "RpmGameView";

        // Name of the Texture2D uploaded each frame.
        public const string FrameTextureName = "RpmFrame";

        /// <summary>
        /// This cap on dt bounds how far one Update can advance the game.
        /// </summary>
        private const float MaxFrameDelta = 0.1f;
        private const float PictureInterval = 1f / 30f;
        private const float PrizeRefreshSeconds = 1f;
        private const float MinFontShare = 0.7f;
        /// <summary>
        /// Counted in game screen frames, not in seconds.
        /// </summary>
        private const int BlinkFrames = 30;

        // Width bounds for the 240-row frame.
        private const int MinFrameWidth = 320;
        private const int MaxFrameWidth = 512;

        // Offsets of the black copies drawn around each label's face.
        private static readonly Vector2[] EdgeOffsets =
        {
            new Vector2(-1f, 0f),
            new Vector2(1f, 0f),
            new Vector2(0f, -1f),
            new Vector2(0f, 1f)
        };

        private RpmTheme theme;
        private TMP_FontAsset titleFont;
        private TMP_FontAsset bodyFont;
        private RectTransform rootRect;
        private RectTransform stage;
        private RectTransform labelRoot;
        private RawImage frameImage;
        private Texture2D frameTexture;
        private Color32[] uploadBuffer;
        private int frameWidth;
        private RpmSoundBoard sound;

        private RpmGameController game;
        private readonly RpmKeys keys = new RpmKeys();
        private Func<char, LicenceCheat> typeCheat;
        private RpmLaunchOptions options = new RpmLaunchOptions();
        private Dunk98Raster raster;
        private RpmFrameComposer composer;
        private IDisposable languageChangedSubscription;

        private readonly List<LabelLine> lines = new List<LabelLine>();
        /// <summary>
        /// The number of slots filled by the last rebuild. Slots from usedLines up to lines.Count
        /// are hidden spares.
        /// </summary>
        private int usedLines;

        private bool isOpen;
        private bool closing;
        private bool hostPaused;
        /// <summary>
        /// True when the pause came from OnDisable rather than from the host.
        /// </summary>
        private bool autoPaused;
        private bool rebuildPending;
        private int shownLayoutVersion = -1;
        private bool pictureDirty;
        private float pictureTimer;
        private float renderDelta;
        private Vector2 lastLayoutSize;
        private RpmRaceResult lastResult;

        // The frame on which Esc was last handled, so one press is not delivered twice.
        private int lastBackFrame = -1;

        // Counts toward the next check of the prize lines, which can change without the game's
        // layout version moving.
        private float prizeTimer;

        // The prize line text the on-screen labels are last drawn with.
        private string shownFinal;
        private string shownPreRace;

        public event Action Closed;

        // Raised when a race finishes, after the prize has been awarded.
        public event Action<RpmRaceResult> RaceFinished;

        public bool IsOpen => isOpen;
        public bool WantsKeyboard => isOpen && !hostPaused && isActiveAndEnabled;

        // A race is running or paused.
        public bool IsInRace => isOpen && game != null
            && (game.Screen == RpmScreen.Race || game.Screen == RpmScreen.Paused);

        // One label slot: the face text and its black edge copies.
        private sealed class LabelLine
        {
            public RectTransform Root;
            public TextMeshProUGUI Face;
            public TextMeshProUGUI[] Edges;
            public RpmLabel Label;
            public bool Visible;
        }

        // Makes the next UpdateLabels check the prize lines at once.
        private void RequestPrizeRefresh() => prizeTimer = PrizeRefreshSeconds;

        // Rebuilds the labels when the game's layout changed, or when a prize line would now read
        // differently; otherwise only updates which labels are shown.
        private void UpdateLabels(float dt)
        {
            var labels = game.Labels;

            // A rebuild already sets each slot's visibility, so the rest of the pass is skipped.
            if (game.LayoutVersion != shownLayoutVersion)
            {
                RebuildLabels();
                return;
            }

            prizeTimer += dt;

            if (prizeTimer >= PrizeRefreshSeconds)
            {
                prizeTimer = 0f;

                // With no labels there is nothing to compare, and the visibility pass below is a
                // no-op.
                if (labels.Count > 0 && SlotTextsChanged(labels))
                {
                    RebuildLabels();
                    return;
                }
            }

            for (int i = 0; i < usedLines; i++)
            {
                var line = lines[i];
                bool visible = LabelVisible(line.Label);

                if (visible != line.Visible)
                {
                    line.Visible = visible;
                    line.Root.gameObject.SetActive(visible);
                }
            }
        }

        // A title label is shown unless it is the press-a-key prompt on its off beat.
        private bool LabelVisible(RpmLabel label)
        {
            if (game.Screen == RpmScreen.Title && label.Key == "rpm.title.press_key")
                return game.ScreenFrames / BlinkFrames % 2 == 0;

            return game.IsLabelShown(label);
        }

        // Rebuilds the label slots from the game's current list. Slots are created once and then
        // only filled or hidden, so switching screens costs no GameObject churn.
        private void RebuildLabels()
        {
            rebuildPending = false;
            usedLines = 0;

            if (game != null && labelRoot != null)
            {
                var labels = game.Labels;
                shownLayoutVersion = game.LayoutVersion;
                // These are cleared so Resolve records only the prize lines present in this
                // layout; a prize slot that is absent stays null.
                shownFinal = null;
                shownPreRace = null;

                for (int i = 0; i < labels.Count; i++)
                {
                    var label = labels[i];
                    string text = Resolve(label);

                    // A null or empty text takes no slot, so a prize provider that returns null or
                    // throws hides its line.
                    if (string.IsNullOrEmpty(text))
                        continue;

                    // Each line after a '\n' takes its own slot, stacked lineIndex * lineHeight
                    // rows lower.
                    var lineText = text.Split('\n');

                    for (int l = 0; l < lineText.Length; l++)
                        ShowLine(NextLine(), label, lineText[l], l);
                }
            }

            for (int i = usedLines; i < lines.Count; i++)
            {
                if (lines[i].Root.gameObject.activeSelf)
                    lines[i].Root.gameObject.SetActive(false);

                lines[i].Visible = false;
            }

            // The next prize check then comes a full second after the rebuild, even when it was
            // asked for at once.
            prizeTimer = 0f;
        }

        // Returns the next free label slot, creating one when all are in use.
        private LabelLine NextLine()
        {
            if (usedLines < lines.Count)
                return lines[usedLines++];

            var line = new LabelLine()
            {
                Root = RpmUi.CreateRect("RpmLabel" + lines.Count.ToString(), labelRoot)
            };

            line.Edges = new TextMeshProUGUI[EdgeOffsets.Length];

            // The edges are created before the face, so as earlier siblings they are drawn beneath
            // it.
            for (int i = 0; i < EdgeOffsets.Length; i++)
                line.Edges[i] = RpmUi.Label("Edge", line.Root);

            line.Face = RpmUi.Label("Face", line.Root);
            lines.Add(line);
            usedLines++;
            return line;
        }

        // Places one line of one label. The anchor decides the column and which edge the text
        // hangs off; pixels are then converted into the 2x virtual box. The half inside the frame
        // is measured in pixels before the conversion.
        private void ShowLine(LabelLine line, RpmLabel label, string text, int lineIndex)
        {
            int anchor = label.AnchorX(frameWidth);
            int x, width;
            TextAlignmentOptions alignment;

            switch (label.Anchor)
            {
                case RpmAnchor.Left:
                    x = anchor;
                    width = frameWidth - anchor;
                    alignment = TextAlignmentOptions.TopLeft;
                    break;
                case RpmAnchor.Right:
                    x = 0;
                    width = anchor;
                    alignment = TextAlignmentOptions.TopRight;
                    break;
                default:
                    // A centred label gets the widest box that stays symmetric about the anchor
                    // and inside the frame. With frameWidth 400 and an anchor at 100, half is 100,
                    // so the box runs from 0 to 200.
                    int half = Math.Min(anchor, frameWidth - anchor);
                    x = anchor - half;
                    width = half * 2;
                    alignment = TextAlignmentOptions.Top;
                    break;
            }

            int lineHeight = LabelLineHeight(label.Style);
            // The stage is twice the frame size in virtual units, so frame-pixel positions, sizes
            // and edge offsets are all doubled.
            float scale = 2f;

            // Math.Max keeps the box at least one pixel wide when the anchor sits on a frame edge
            // and the width would be 0.
            RpmUi.Place(line.Root, x * scale, (label.Y + lineIndex * lineHeight) * scale,
                Math.Max(1, width) * scale, lineHeight * scale);

            var font = LabelUsesDisplayFont(label.Style) ? titleFont : bodyFont;
            float fontSize = LabelSize(label.Style) * scale;
            Color32 face = ColourOf(label.Style);

            for (int i = 0; i < line.Edges.Length; i++)
                SetText(line.Edges[i], font, fontSize, RpmUi.Black, alignment, EdgeOffsets[i] * scale, text);

            SetText(line.Face, font, fontSize, face, alignment, Vector2.zero, text);
            line.Label = label;
            line.Visible = LabelVisible(label);
            line.Root.gameObject.SetActive(line.Visible);
        }

        // Every field is reset on each build, so a slot reused from another screen cannot keep an
        // alignment, font or size it was never asked for.
        private static void SetText(TextMeshProUGUI text, TMP_FontAsset font, float size,
            Color32 colour, TextAlignmentOptions alignment, Vector2 offset, string value)
        {
            RpmUi.Stretch(text.rectTransform);
            text.rectTransform.anchoredPosition = new Vector2(offset.x, -offset.y);

            // The font is assigned only when it differs; a null font leaves the current one in
            // place.
            if (font != null && text.font != font)
                text.font = font;

            // Long lines shrink to fit, down to MinFontShare of the size.
            text.enableAutoSizing = true;
            text.fontSizeMax = size;
            text.fontSizeMin = size * MinFontShare;
            text.fontSize = size;

            text.color = colour;
            text.alignment = alignment;
            text.text = value;
        }

        /// <summary>
        /// The size is in frame pixels; ShowLine doubles it.
        /// </summary>
        private static int LabelSize(RpmLabelStyle style)
        {
            switch (style)
            {
                case RpmLabelStyle.Title:
                case RpmLabelStyle.Big:
                    return 22;

                case RpmLabelStyle.Heading:
                    return 16;

                case RpmLabelStyle.Small:
                case RpmLabelStyle.Hint:
                    return 8;

                case RpmLabelStyle.Hud:
                    return 6;

                default:
                    return 11;
            }
        }

        private static int LabelLineHeight(RpmLabelStyle style)
            => LabelSize(style) > 11 ? LabelSize(style) + 3 : 14;

        private static bool LabelUsesDisplayFont(RpmLabelStyle style)
            => style == RpmLabelStyle.Title || style == RpmLabelStyle.Big || style == RpmLabelStyle.Heading;

        private static Color32 ColourOf(RpmLabelStyle style)
        {
            switch (style)
            {
                case RpmLabelStyle.Title:
                case RpmLabelStyle.Heading:
                case RpmLabelStyle.Big:
                case RpmLabelStyle.Hud:
                    return RpmUiColors.Ice;

                case RpmLabelStyle.ItemSelected:
                    return RpmUiColors.Yellow;

                default:
                    return RpmUiColors.IceBlue;
            }
        }

        // A key-backed label goes through Loc, formatted when it carries arguments. A slot label
        // is resolved from the launch options and remembered for SlotTextsChanged.
        private string Resolve(RpmLabel label)
        {
            // A null key marks a slot label; resolving it also records the text that was drawn.
            if (label.Key == null)
            {
                string slot = SlotText(label.Slot);

                if (label.Slot == RpmLabelSlot.FinalPrize)
                    shownFinal = slot;
                else if (label.Slot == RpmLabelSlot.PreRacePrize)
                    shownPreRace = slot;

                return slot;
            }

            if (label.Args == null || label.Args.Length == 0)
                return Loc.Get(label.Key);

            var args = new object[label.Args.Length];

            for (int i = 0; i < args.Length; i++)
            {
                var arg = label.Args[i];
                // An argument without a key is literal text, and a null literal becomes an empty
                // string.
                args[i] = arg.Key == null ? arg.Text ?? string.Empty : Loc.Get(arg.Key);
            }

            return Loc.Format(label.Key, args);
        }

        // Reports whether a prize line now resolves to something other than the one last drawn,
        // since the game's layout version does not move when a prize line changes.
        private bool SlotTextsChanged(IReadOnlyList<RpmLabel> labels)
        {
            for (int i = 0; i < labels.Count; i++)
            {
                var label = labels[i];

                if (label.Key != null)
                    continue;

                string text = SlotText(label.Slot);

                string previous = label.Slot == RpmLabelSlot.FinalPrize ? shownFinal
                    : label.Slot == RpmLabelSlot.PreRacePrize ? shownPreRace : null;

                // Ordinal comparison. A label with any other slot resolves to null and compares
                // against null, so it never counts as changed.
                if (!string.Equals(text, previous, StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        private string SlotText(RpmLabelSlot slot)
        {
            switch (slot)
            {
                case RpmLabelSlot.PreRacePrize:  return SafeLine(options.PreRacePrizeLine);
                case RpmLabelSlot.FinalPrize:    return SafeLine(options.FinalPrizeLine);
                default:                         return null;
            }
        }

        // A provider reads caller state, so it is not trusted to stay up. Returning null hides the
        // line.
        private string SafeLine(Func<string> provider)
        {
            if (provider == null)
                return null;

            try
            {
                // Any exception is logged and the line is hidden, so it cannot stop Update.
                return provider();
            }
            catch (Exception e)
            {
                Debug.LogException(e, this);
                return null;
            }
        }

        // ------------------------------------------------------------------
        // Construction
        // ------------------------------------------------------------------

        // Builds the game view as a child of `parent`. Without a theme the view falls back to
        // TMP's default font.
        public static RpmGameView Create(Transform parent)
        {
            // A null parent yields no view.
            if (parent == null)
                return null;

            var theme = RpmTheme.Load();

            if (theme == null)
                Debug.LogWarning("RPM theme is missing at Resources/InternetCafeIdle/RpmTheme."
                    + " Run Tools/Internet Cafe Idle/RPM/Build Theme Asset. Using the TextMeshPro default font.");

            var rect = RpmUi.CreateRect(RootName, parent);
            RpmUi.Stretch(rect);
            rect.SetAsLastSibling();
            // The view stays inactive until Open, so neither OnEnable nor Update runs before Build
            // has finished.
            rect.gameObject.SetActive(false);

            var view = rect.gameObject.AddComponent<RpmGameView>();
            view.theme = theme;
            view.rootRect = rect;
            view.titleFont = theme != null && theme.TitleFont != null ? theme.TitleFont : TMP_Settings.defaultFontAsset;
            view.bodyFont = theme != null && theme.BodyFont != null ? theme.BodyFont : TMP_Settings.defaultFontAsset;
            view.Build();
            return view;
        }

        // Adds the canvas, the full-size input block, and the stage with its picture and label
        // layers.
        private void Build()
        {
            var canvas = gameObject.AddComponent<Canvas>();
            // TextMeshPro's UI shaders read these extra vertex channels, and a canvas that does
            // not request them strips them from the text meshes.
            canvas.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1
                | AdditionalCanvasShaderChannels.Normal
                | AdditionalCanvasShaderChannels.Tangent;
            gameObject.AddComponent<GraphicRaycaster>();

            // Covers the whole view and catches pointer input.
            var block = RpmUi.CreateRect("RpmInputBlock", rootRect);
            // The block is black and a raycast target, so pointer input never reaches whatever
            // lies behind the view.
            var blockImage = block.gameObject.AddComponent<Image>();
            RpmUi.Stretch(blockImage.rectTransform);
            blockImage.color = RpmUi.Black;
            blockImage.raycastTarget = true;

            stage = RpmUi.CreateRect("RpmStage", rootRect);
            stage.anchorMin = new Vector2(0.5f, 0.5f);
            stage.anchorMax = new Vector2(0.5f, 0.5f);
            stage.pivot = new Vector2(0.5f, 0.5f);
            stage.anchoredPosition = Vector2.zero;

            var picture = RpmUi.CreateRect("RpmPicture", stage);
            frameImage = picture.gameObject.AddComponent<RawImage>();
            RpmUi.Stretch(frameImage.rectTransform);
            frameImage.color = Color.white;
            // The picture does not take raycasts, because the block underneath already catches
            // them.
            frameImage.raycastTarget = false;

            labelRoot = RpmUi.CreateRect("RpmLabels", stage);
            RpmUi.Stretch(labelRoot);

            sound = new RpmSoundBoard(transform, theme);
        }

        // Width of the 240-row frame for the monitor's proportions.
        internal static int WidthForAspect(float aspect)
        {
            // The negated test also catches NaN, which the code treats like a non-positive aspect.
            if (!(aspect > 0f))
                return MinFrameWidth;

            return Mathf.Clamp(Dunk98Raster.WidthForAspect(aspect), MinFrameWidth, MaxFrameWidth);
        }

        // Recreates the texture and the upload buffer when the frame width for the view's
        // proportions has changed; label slots survive. The stage is then rescaled to cover the area.
        private void EnsureFrameSize()
        {
            var size = rootRect.rect.size;
            // A view with no size yet falls back to the minimum width.
            int width = size.x > 0f && size.y > 0f
                ? WidthForAspect(size.x / size.y)
                : MinFrameWidth;

            if (width == frameWidth && frameTexture != null)
                return;

            ReleaseTexture();

            frameWidth = width;
            frameTexture = new Texture2D(frameWidth, 240, TextureFormat.RGBA32, false)
            {
                name = FrameTextureName
            };
            // Point filtering keeps the pixels square when the picture is scaled up.
            frameTexture.filterMode = FilterMode.Point;
            frameTexture.wrapMode = TextureWrapMode.Clamp;
            frameTexture.hideFlags = HideFlags.DontSave;
            uploadBuffer = new Color32[frameWidth * 240];

            frameImage.texture = frameTexture;

            // The virtual stage is twice the frame, so a 400-wide frame gives an 800x480 stage.
            stage.sizeDelta = new Vector2(frameWidth * 2f, 240 * 2f);
            pictureDirty = true;
            // Zeroing the last size forces UpdateLayout to rescale for the new stage size.
            lastLayoutSize = Vector2.zero;
            UpdateLayout();
        }

        private void UpdateLayout()
        {
            if (rootRect == null || stage == null)
                return;

            var size = rootRect.rect.size;

            if (size == lastLayoutSize)
                return;

            lastLayoutSize = size;
            var virtualSize = stage.sizeDelta;
            // Taking the larger of the two ratios makes the stage cover the area and crops the
            // overshoot, rather than letterboxing. For example, an area of 1000x500 over a virtual
            // 800x480 gives max(1.25, 1.04) = 1.25, so the stage is 1000x600 and 50 units are cut
            // above and below.
            float scale = virtualSize.x > 0f && virtualSize.y > 0f
                ? Mathf.Max(size.x / virtualSize.x, size.y / virtualSize.y)
                : 1f;

            // This guards against NaN or a zero scale coming from a degenerate area.
            if (!(scale > 0f))
                scale = 1f;

            stage.localScale = new Vector3(scale, scale, 1f);
        }

        // ------------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------------

        // Starts a game. Ignored while one is open or the view is closing.
        public void Open(RpmLaunchOptions launchOptions)
        {
            if (closing || rootRect == null || isOpen)
                return;

            options = launchOptions ?? new RpmLaunchOptions();
            // This must come before the raster and the controller are created, because both take
            // frameWidth.
            EnsureFrameSize();

            var track = RpmTrackSaltcliff.Create();
            var cars = new RpmCarTable();
            var cpu = new RpmCpuDriver(track, cars);

            raster = new Dunk98Raster(frameWidth);
            composer = new RpmFrameComposer(track);

            // The OR with 1 keeps the seed non-zero. TickCount may be negative; the cast to uint
            // only reinterprets its bits.
            var seed = DebugSeed != 0 ? DebugSeed : (uint)(Environment.TickCount | 1);
            game = new RpmGameController(track, cars, cpu, keys, frameWidth, seed, options.Shareware);
            game.QuitToDesktop += HandleQuitToDesktop;
            game.RaceFinished += HandleRaceFinished;

            isOpen = true;
            hostPaused = false;
            autoPaused = false;
            // Activating the view runs OnEnable, which binds the language event and requests a
            // label rebuild.
            gameObject.SetActive(true);
            transform.SetAsLastSibling();

            // Keys are cleared so anything held while launching does not reach the first screen.
            keys.Reset();
            rebuildPending = true;
            pictureDirty = true;
        }

        // Stops the game and destroys this view, so the host's next Open builds a fresh one.
        // Re-entry is ignored.
        public void Close()
        {
            if (closing)
                return;

            closing = true;
            // Closed is raised only when a game was actually open. isOpen is cleared first, so the
            // OnDisable that Destroy triggers does not auto-pause.
            var wasOpen = isOpen;
            isOpen = false;

            if (game != null)
            {
                game.QuitToDesktop -= HandleQuitToDesktop;
                game.RaceFinished -= HandleRaceFinished;
                game.Shutdown();
            }

            sound?.StopAll();
            ReleaseTexture();

            if (wasOpen)
                Closed?.Invoke();

            // Subscribers are dropped so the destroyed view holds no references to its callers.
            Closed = null;
            RaceFinished = null;
            Destroy(gameObject);
        }

        // Freezes the game while a host overlay is up.
        public void Pause()
        {
            if (!isOpen || hostPaused)
                return;

            hostPaused = true;
            game?.Pause();

            // These flags make the host-paused branch of Update redraw the labels and the picture
            // once, then stop.
            rebuildPending = true;
            pictureDirty = true;
            sound?.SetPaused(true);
        }

        public void Resume()
        {
            if (!isOpen || !hostPaused)
                return;

            hostPaused = false;
            sound?.SetPaused(false);
            // Input held during the host overlay is dropped so it does not act once play resumes.
            keys.Reset();
            game?.ClearInput();
        }

        // Passes the host's Escape to the game as Back, at most once per frame. Returns false when
        // the game does not want the keyboard.
        public bool TryHandleEscape()
        {
            if (!WantsKeyboard)
                return false;

            if (lastBackFrame != Time.frameCount)
            {
                lastBackFrame = Time.frameCount;
                keys.Inject(RpmKey.Back);
            }

            // The host is told Escape was consumed even when this frame's Back was already
            // delivered.
            return true;
        }

        // ------------------------------------------------------------------
        // Frame
        // ------------------------------------------------------------------

        // A view disabled while open pauses itself, and resumes when it is enabled again.
        private void OnEnable()
        {
            BindLanguageChangedEvent();

            if (autoPaused)
            {
                // The flag is cleared before Resume so only the pause taken by OnDisable is
                // undone.
                autoPaused = false;
                Resume();
            }

            if (isOpen)
                rebuildPending = true;
        }

        private void OnDisable()
        {
            ClearLanguageChangedEvent();

            // Only a pause the view takes itself is marked as automatic; a pause the host holds
            // stays with the host.
            if (isOpen && !hostPaused)
            {
                Pause();
                autoPaused = true;
            }
        }

        private void OnDestroy()
        {
            ClearLanguageChangedEvent();
            sound?.StopAll();
            ReleaseTexture();
        }

        private void ReleaseTexture()
        {
            if (frameImage != null)
                frameImage.texture = null;

            if (frameTexture != null)
            {
                Destroy(frameTexture);
                frameTexture = null;
            }
        }

        private void BindLanguageChangedEvent()
        {
            // This guards against subscribing twice. Without a game root there is no subscription
            // at all.
            if (languageChangedSubscription != null || !InternetCafeGameRoot.HasInstance)
                return;

            languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents
                .Subscribe<LanguageChanged>(_ =>
                {
                    // This only flags the change; Update performs the rebuild on its next run.
                    rebuildPending = true;
                });
        }

        private void ClearLanguageChangedEvent()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
        }

        // ------------------------------------------------------------------
        // Game step
        // ------------------------------------------------------------------

        // Steps the game and draws the picture every frame during a race, and at most 30 times a
        // second otherwise.
        private void Update()
        {
            if (!isOpen || game == null)
                return;
            // Labels are rebuilt even while the host is paused, so a language change still shows.
            if (rebuildPending)
                RebuildLabels();
            if (hostPaused)
            {
                if (pictureDirty)
                    DrawPicture(0f);
                return;
            }

            // A long stall, such as after a hitch, advances the game at most 0.1 s in one step.
            float dt = Mathf.Min(Time.unscaledDeltaTime, MaxFrameDelta);

            UpdateLayout();

            keys.Poll();
            SyncKeyNames();

            // An Escape read here is not injected again by TryHandleEscape this frame.
            if (keys.EscapePressed)
                lastBackFrame = Time.frameCount;

            // Typed cheats are fed before the tick.
            if (game.Screen == RpmScreen.Race)
            {
                // The cheat delegate is fetched once and reused for the rest of this game.
                typeCheat ??= game.TypeCheat;
                LicenceCheatTyping.Feed(typeCheat);
            }

            game.Tick(dt);

            // Tick can raise QuitToDesktop, which closes and destroys this view, so nothing else
            // may run on it after that.
            if (!isOpen)
                return;

            PlayCues();
            UpdateLabels(dt);

            // renderDelta gathers all the time since the last draw, so a frame drawn after skipped
            // frames still animates by the full elapsed time.
            renderDelta += dt;
            pictureTimer += dt;

            bool racing = game.Screen == RpmScreen.Race;

            if (pictureDirty || racing || pictureTimer >= PictureInterval)
            {
                // The remainder is kept so the 30 Hz cadence does not drift. For example, a timer
                // of 0.05 draws and keeps 0.0167. A draw forced by pictureDirty or a race leaves a
                // timer that is still under the interval untouched.
                pictureTimer = pictureTimer >= PictureInterval ? pictureTimer % PictureInterval : pictureTimer;
                DrawPicture(renderDelta);
            }
        }

        private void SyncKeyNames()
        {
            if (game.Screen != RpmScreen.Controls)
                return;

            // Slots 0 to 3 take the printed names for Up, Down, Left and Right, and are filled
            // only on the Controls screen.
            game.SetKeyName(0, keys.PrintedName(RpmKey.Up));
            game.SetKeyName(1, keys.PrintedName(RpmKey.Down));
            game.SetKeyName(2, keys.PrintedName(RpmKey.Left));
            game.SetKeyName(3, keys.PrintedName(RpmKey.Right));
        }

        private void PlayCues()
        {
            var feedback = game.Feedback;

            for (int i = 0; i < feedback.SoundCount; i++)
                sound?.Play(feedback.Sound(i).Sound);

            sound?.SetLoops(feedback);
        }

        private void HandleQuitToDesktop()
        {
            Close();
        }

        // The award is paid before RaceFinished is raised.
        private void HandleRaceFinished(RpmRaceResult result)
        {
            lastResult = result;

            // Each callback has its own try, so a failing award still lets RaceFinished reach its
            // listeners, and neither failure stops the frame.
            try
            {
                options.AwardPrize?.Invoke(result);
            }
            catch (Exception e)
            {
                Debug.LogException(e, this);
            }

            try
            {
                RaceFinished?.Invoke(result);
            }
            catch (Exception e)
            {
                Debug.LogException(e, this);
            }

            // A paid prize may change the prize lines.
            RequestPrizeRefresh();
        }

        private void DrawPicture(float dt)
        {
            // Both flags are reset even when there is nothing to draw.
            pictureDirty = false;
            renderDelta = 0f;

            if (raster == null || composer == null || game == null)
                return;

            composer.Render(raster, game, dt);
            Upload(raster);
        }

        // The source is already the frame layout, so this is a 1:1 copy.
        private void Upload(Dunk98Raster source)
        {
            // A raster built for a different width is not uploaded into this texture.
            if (frameTexture == null || source == null || source.Width != frameWidth)
                return;

            // Texture2D rows start at the bottom, so the top-down raster is flipped while it is
            // copied at a scale of 1.
            source.CopyScaled(uploadBuffer, 1, bottomUp: true);
            frameTexture.SetPixels32(uploadBuffer);
            frameTexture.Apply(updateMipmaps: false);
        }

        // ------------------------------------------------------------------
        // Inspection surface for the play functions
        // ------------------------------------------------------------------

        // When non-zero, the next launch seeds the game with it so a play function can take
        // the same lap twice.
        internal uint DebugSeed { get; set; }

        internal RpmKeys DebugKeys => keys;
        internal RpmSoundBoard DebugSound => sound;
        internal RpmGameController DebugGame => game;
        internal RpmRaceResult DebugLastResult => lastResult;
        internal int DebugFrameWidth => frameWidth;
        internal string DebugScreenName => game == null ? "None" : game.Screen.ToString();

        // True when the picture covers the area and overshoots it by less than one frame pixel,
        // the stage is centred and evenly scaled, and the texture matches the frame size.
        internal bool DebugPictureCoversArea(out string detail)
        {
            UpdateLayout();

            var area = rootRect.rect.size;
            float scale = stage.localScale.x;
            var pictured = stage.sizeDelta * scale;
            // One frame pixel is 2 virtual units, which becomes 2 * scale on screen.
            float gap = 2f * scale;
            // 0.01 tolerates float round-off on the edge itself.
            bool covers = pictured.x >= area.x - 0.01f && pictured.y >= area.y - 0.01f;
            bool wholeMultiple = pictured.x - area.x < gap && pictured.y - area.y < gap;
            bool solid = stage.anchoredPosition == Vector2.zero
                && Mathf.Approximately(stage.localScale.y, scale)
                && frameTexture != null
                && frameTexture.width == frameWidth
                && frameTexture.height == 240;

            detail = "frame " + frameWidth + "x" + 240
                + ", area " + area.x.ToString("0.#") + "x" + area.y.ToString("0.#")
                + ", picture " + pictured.x.ToString("0.#") + "x" + pictured.y.ToString("0.#")
                + ", scale " + scale.ToString("0.###");

            return covers && wholeMultiple && solid;
        }
    }
}
