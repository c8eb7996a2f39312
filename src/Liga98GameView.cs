/*
 * Hosts the LIGA 98 controller in a Unity UI canvas. Create builds a hidden hierarchy: an input
 * blocker, and a centred stage holding the picture and a label layer. Open sizes a 240-pixel-high
 * frame texture whose width follows the area's aspect, seeds a new controller and shows the view.
 * Each Update polls keys, ticks the game, plays its sound cues, refreshes the TextMeshPro labels
 * and, when due, has the composer draw into a raster that is copied into the texture. Labels are
 * rebuilt on a new layout version, a language change, a pause or a changed prize text. Match
 * results go to the launch options' AwardPrize before the MatchFinished event.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Hosts the LIGA 98 game in one uniform-scale stage, with every frame
    /// pixel two UI units. The title screen, the match and the controls sheet
    /// are screens of the same game controller.
    /// </summary>
    public sealed class Liga98GameView : MonoBehaviour, ILicenceGame
    {
        public const string RootName = "Liga98GameView";
        public const string FrameTextureName = "Liga98Frame";
        public event Action Closed;
        public event Action<Liga98MatchResult> MatchFinished;

        /// <summary>
        /// Caps one tick, so a 2-second hitch advances the game by only 0.1 s.
        /// </summary>
        const float MaxFrameDelta = 0.1f;
        /// <summary>
        /// Least time between redraws when nothing forces one, about 33 ms.
        /// </summary>
        const float PictureInterval = 1f / 30f;
        /// <summary>
        /// With the height fixed at 240, these widths bound the picture to aspects from 4:3
        /// (320/240) to 2.4:1 (576/240).
        /// </summary>
        const int MinFrameWidth = 320;
        const int MaxFrameWidth = 576;
        /// <summary>
        /// Interval in seconds between prize-text checks in UpdateLabels.
        /// </summary>
        const float PrizeRefreshSeconds = 1f;
        /// <summary>
        /// Auto-sizing may shrink a label to half its style size and no smaller.
        /// </summary>
        const float MinFontShare = 0.5f;
        /// <summary>
        /// The title prompt shows for 30 screen frames and then hides for 30: frames 0–29 are
        /// shown, 30–59 hidden.
        /// </summary>
        const int BlinkFrames = 30;

        Liga98Theme theme;
        TMP_FontAsset titleFont;
        TMP_FontAsset bodyFont;
        RectTransform rootRect;
        RectTransform stage;
        RectTransform labelRoot;
        RawImage frameImage;
        Texture2D frameTexture;
        /// <summary>
        /// Scratch pixels for one frame, frameWidth × 240, reused by every upload.
        /// </summary>
        Color32[] uploadBuffer;
        int frameWidth;
        Liga98SoundBoard sound;
        Liga98GameController game;
        /// <summary>
        /// Cached from the game on the first match frame and fed to cheat typing on each match
        /// frame.
        /// </summary>
        Func<char, LicenceCheat> typeCheat;
        Dunk98Raster raster;
        Liga98FrameComposer composer;
        readonly List<LabelLine> lines = new List<LabelLine>();
        /// <summary>
        /// Count of entries at the front of lines that hold the current labels; later entries are
        /// pooled and hidden.
        /// </summary>
        int usedLines;
        // Layout version of the game's labels that the shown lines belong to.
        int shownLayoutVersion = -1;
        bool isOpen;
        bool closing;
        bool hostPaused;
        bool autoPaused;
        /// <summary>
        /// Set by Open, Pause, OnEnable and language changes, so the next Update rebuilds labels
        /// before anything else.
        /// </summary>
        bool rebuildPending;
        /// <summary>
        /// Forces a redraw on the next Update, even while paused.
        /// </summary>
        bool pictureDirty;
        float pictureTimer;
        Vector2 lastLayoutSize;
        Liga98LaunchOptions options = new Liga98LaunchOptions();
        readonly Liga98Keys keys = new Liga98Keys();
        /// <summary>
        /// Frame in which Escape was already handled, by polling or by TryHandleEscape, so at most
        /// one Back is injected per frame.
        /// </summary>
        int lastBackFrame = -1;
        Liga98MatchResult lastResult;
        int matchFinishedCount;
        float prizeTimer;
        /// <summary>
        /// Prize texts as last resolved, compared with fresh provider output to detect a changed
        /// line.
        /// </summary>
        string shownFinal;
        string shownPreMatch;

        /// <summary>
        /// Makes the next label update re-check the prize lines.
        /// </summary>
        void RequestPrizeRefresh()
        {
            // Setting the timer to a full interval makes the next UpdateLabels check at once
            // rather than up to a second later.
            prizeTimer = PrizeRefreshSeconds;
        }

        void UpdateLabels(float dt)
        {
            IReadOnlyList<Liga98Label> labels = game.Labels;
            if (game.LayoutVersion != shownLayoutVersion)
            {
                // The shown lines came from another label set.
                RebuildLabels();
                return;
            }
            prizeTimer += dt;
            // Once per interval the prize providers are asked again. Any difference rebuilds every
            // line, because a null text drops a line and a new text needs one.
            if (prizeTimer >= PrizeRefreshSeconds)
            {
                prizeTimer = 0f;
                if (labels.Count > 0 && SlotTextsChanged(labels))
                {
                    // A prize line appeared, changed or went away.
                    RebuildLabels();
                    return;
                }
            }
            // Without a rebuild, only visibility is refreshed, which drives the blinking prompt
            // and the tag-following labels.
            for (int i = 0; i < usedLines; i++)
            {
                LabelLine line = lines[i];
                bool visible = LabelVisible(line.Label);
                if (visible != line.Visible)
                {
                    line.Visible = visible;
                    line.Root.gameObject.SetActive(visible);
                }
            }
        }

        bool LabelVisible(Liga98Label label)
        {
            if (game.Screen == Liga98Screen.Title &&
                label.Key == "liga98.title.press_key")
                return (game.ScreenFrames / BlinkFrames) % 2 == 0;
            // A label that follows the tag box shows only while the composer reports the tag
            // visible, and stays hidden while there is no composer.
            return !label.Follow || (composer != null && composer.TagVisible);
        }

        /// <summary>
        /// Moves every label that follows the composer's tag box to the box's
        /// current position.
        /// </summary>
        void UpdateFollowLabels()
        {
            for (int i = 0; i < usedLines; i++)
            {
                LabelLine line = lines[i];
                if (!line.Label.Follow) continue;
                bool visible = LabelVisible(line.Label);
                if (visible)
                {
                    Liga98UiRect box = composer.TagBox;
                    // The tag box is in frame pixels; each frame pixel is two UI units on the
                    // stage.
                    const float M = 2f;
                    Liga98Ui.Place(line.Root, box.X * M, box.Y * M,
                                   box.W * M, box.H * M);
                }
                if (visible != line.Visible)
                {
                    line.Visible = visible;
                    line.Root.gameObject.SetActive(visible);
                }
            }
        }

        void RebuildLabels()
        {
            rebuildPending = false;
            // Lines are reused from the front of the pool in label order; none is destroyed.
            usedLines = 0;
            if (game != null && labelRoot != null)
            {
                // Record the layout version these lines belong to;
                // UpdateLabels rebuilds when the game moves on.
                IReadOnlyList<Liga98Label> labels = game.Labels;
                shownLayoutVersion = game.LayoutVersion;
                // Resolve refills the shown prize lines.
                shownFinal = null;
                shownPreMatch = null;
                for (int i = 0; i < labels.Count; i++)
                {
                    Liga98Label label = labels[i];
                    string text = Resolve(label);
                    // A label with no text gets no line.
                    if (string.IsNullOrEmpty(text)) continue;
                    // Newlines become spaces, so each label renders as a single line.
                    ShowLine(NextLine(), label, text.Replace('\n', ' '));
                }
            }
            // Leftover lines from a longer label set are hidden, since the update loops only visit
            // used lines.
            for (int i = usedLines; i < lines.Count; i++)
            {
                if (lines[i].Root.gameObject.activeSelf)
                    lines[i].Root.gameObject.SetActive(false);
                lines[i].Visible = false;
            }
            // Any rebuild pushes the next prize check a full interval away.
            prizeTimer = 0f;
        }

        LabelLine NextLine()
        {
            // Creates a new line only when the pool is used up. Edge texts are created before the
            // face, so the face is drawn on top of them.
            if (usedLines < lines.Count) return lines[usedLines++];

            LabelLine line = new LabelLine
            {
                Root = Liga98Ui.CreateRect("Liga98Label" + lines.Count,
                                           labelRoot)
            };
            line.Edges = new TextMeshProUGUI[EdgeOffsets.Length];
            for (int i = 0; i < EdgeOffsets.Length; i++)
                line.Edges[i] = Liga98Ui.Label("Edge", line.Root);
            line.Face = Liga98Ui.Label("Face", line.Root);
            lines.Add(line);
            usedLines++;
            return line;
        }

        void ShowLine(LabelLine line, Liga98Label label, string text)
        {
            // Left and Right anchors map directly; every other anchor is centred.
            TextAlignmentOptions alignment = label.Anchor == Liga98Anchor.Left
                ? TextAlignmentOptions.Left
                : label.Anchor == Liga98Anchor.Right
                    ? TextAlignmentOptions.Right
                    : TextAlignmentOptions.Center;
            Liga98UiRect box = label.Box;
            const float metrics = 2f;
            // Zero or negative box sizes are raised to one frame pixel so the rect is never empty.
            Liga98Ui.Place(line.Root,
                           box.X * metrics,
                           box.Y * metrics,
                           Math.Max(1, box.W) * metrics,
                           Math.Max(1, box.H) * metrics);
            TMP_FontAsset font = Liga98Layout.UsesDisplayFont(label.Style) ? titleFont : bodyFont;
            float size = Liga98Layout.FontSize(label.Style) * metrics;
            Color32 face = Liga98Layout.Ink(label.Style);
            // Four black copies shifted one frame pixel left, right, up and down form an outline
            // behind the coloured face.
            for (int edge = 0; edge < line.Edges.Length; edge++)
                SetText(line.Edges[edge], font, size, Liga98Ui.Black,
                        alignment, EdgeOffsets[edge] * metrics, text);
            SetText(line.Face, font, size, face, alignment,
                    Vector2.zero, text);
            line.Label = label;
            line.Visible = LabelVisible(label);
            line.Root.gameObject.SetActive(line.Visible);
        }

        static void SetText(TextMeshProUGUI text, TMP_FontAsset font, float size,
                            Color32 colour, TextAlignmentOptions alignment,
                            Vector2 offset, string value)
        {
            RectTransform rect = Liga98Ui.Stretch(text.rectTransform);
            // The text rect reaches one font size above and below the line box, giving auto-sizing
            // vertical room before it shrinks the text.
            rect.offsetMin = new Vector2(0f, -size);
            rect.offsetMax = new Vector2(0f, size);
            rect.anchoredPosition = new Vector2(offset.x, -offset.y);
            // The font is assigned only when it differs from the current one.
            if (font != null && text.font != font)
                text.font = font;
            text.enableAutoSizing = true;
            text.fontSizeMax = size;
            text.fontSizeMin = size * MinFontShare;
            text.fontSize = size;
            text.color = colour;
            text.alignment = alignment;
            text.text = value;
        }

        string Resolve(Liga98Label label)
        {
            // Keyless labels are prize slots filled from the launch options. Their text is
            // remembered here for SlotTextsChanged.
            if (label.Key == null)
            {
                string text = SlotText(label.Slot);
                if (label.Slot == Liga98LabelSlot.FinalPrize) shownFinal = text;
                else if (label.Slot == Liga98LabelSlot.PreMatchPrize) shownPreMatch = text;
                return text;
            }
            if (label.Args == null || label.Args.Length == 0)
                return Loc.Get(label.Key);
            object[] args = new object[label.Args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                Liga98LabelArg argument = label.Args[i];
                // Each argument is either a localization key or literal text; a null literal
                // becomes empty.
                args[i] = argument.Key != null
                    ? Loc.Get(argument.Key)
                    : (argument.Text ?? string.Empty);
            }
            return Loc.Format(label.Key, args);
        }

        bool SlotTextsChanged(IReadOnlyList<Liga98Label> labels)
        {
            for (int i = 0; i < labels.Count; i++)
            {
                Liga98Label label = labels[i];
                // Only keyless slot labels can change without a new layout version.
                if (label.Key != null) continue;
                string text = SlotText(label.Slot);
                // Slots other than the two prize slots compare null with null from SlotText, so
                // they never trigger a rebuild.
                string shown = label.Slot == Liga98LabelSlot.FinalPrize ? shownFinal :
                               label.Slot == Liga98LabelSlot.PreMatchPrize ? shownPreMatch : null;
                if (!string.Equals(text, shown, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        string SlotText(Liga98LabelSlot slot)
        {
            switch (slot)
            {
                case Liga98LabelSlot.PreMatchPrize: return SafeLine(options.PreMatchPrizeLine);
                case Liga98LabelSlot.FinalPrize: return SafeLine(options.FinalPrizeLine);
                default: return null;
            }
        }

        string SafeLine(Func<string> provider)
        {
            // A throwing provider is logged and treated as having no text, so the line hides and
            // the view's Update continues.
            if (provider == null) return null;
            try { return provider(); }
            catch (Exception exception)
            {
                Debug.LogException(exception, this);
                return null;
            }
        }

        static readonly Vector2[] EdgeOffsets = new[]
        {
            new Vector2(-1f, 0f), new Vector2(1f, 0f),
            new Vector2(0f, -1f), new Vector2(0f, 1f)
        };

        /// <summary>
        /// One pooled label: a root rect, a face text over its edge texts, the label it shows, and
        /// its last applied visibility.
        /// </summary>
        sealed class LabelLine
        {
            public RectTransform Root;
            public TextMeshProUGUI Face;
            public TextMeshProUGUI[] Edges;
            public Liga98Label Label;
            public bool Visible;
        }

        public bool IsOpen { get { return isOpen; } }
        // Only a live, unpaused view takes the keys.
        public bool WantsKeyboard { get { return isOpen && !hostPaused && isActiveAndEnabled; } }
        public bool IsInMatch { get { return isOpen && game != null && game.MatchInProgress; } }

        /// <summary>
        /// Creates the view under the given parent, inactive until Open.
        /// </summary>
        public static Liga98GameView Create(Transform parent)
        {
            // With no theme the view still builds, and both fonts fall back to TextMeshPro's
            // default.
            if (parent == null) return null;

            Liga98Theme theme = Liga98Theme.Load();
            if (theme == null)
                Debug.LogWarning("LIGA 98 theme is missing at Resources/" +
                    "InternetCafeIdle/Liga98Theme. Run Tools/Internet Cafe " +
                    "Idle/LIGA 98/Build Theme Asset. Using the TextMeshPro " +
                    "default font.");

            RectTransform rootRect = Liga98Ui.CreateRect(RootName, parent);
            Liga98Ui.Stretch(rootRect);
            rootRect.SetAsLastSibling();
            // The root starts inactive, so no Update runs before Open activates it. As last
            // sibling it draws in front of its siblings.
            rootRect.gameObject.SetActive(false);

            Liga98GameView view = rootRect.gameObject.AddComponent<Liga98GameView>();
            view.theme = theme;
            view.rootRect = rootRect;
            // Theme fonts win; otherwise the TextMeshPro default font is used.
            view.titleFont = theme != null && theme.TitleFont != null
                ? theme.TitleFont
                : TMP_Settings.defaultFontAsset;
            view.bodyFont = theme != null && theme.BodyFont != null
                ? theme.BodyFont
                : TMP_Settings.defaultFontAsset;
            view.Build();
            return view;
        }

        /// <summary>
        /// Sizes the frame for the current aspect, starts a new game and
        /// shows the view.
        /// </summary>
        public void Open(Liga98LaunchOptions launchOptions)
        {
            // Ignored while closing, when the root is missing or when already open; Close destroys
            // the object, so a view opens at most once.
            if (closing || rootRect == null || isOpen) return;

            options = launchOptions ?? new Liga98LaunchOptions();
            // The frame size must be settled first, because the raster, composer and controller
            // all take frameWidth.
            EnsureFrameSize();
            raster = new Dunk98Raster(frameWidth);
            composer = new Liga98FrameComposer(frameWidth);
            // OR-ing in 1 makes the tick-based seed odd, so it is never zero. A non-zero DebugSeed
            // replaces it for repeatable games.
            uint seed = DebugSeed != 0u ? DebugSeed : unchecked((uint)Environment.TickCount | 1u);
            game = new Liga98GameController(keys, frameWidth, seed, options.Shareware);
            game.QuitToDesktop += HandleQuitToDesktop;
            game.MatchFinished += HandleMatchFinished;
            isOpen = true;
            hostPaused = false;
            autoPaused = false;
            gameObject.SetActive(true);
            transform.SetAsLastSibling();
            keys.Reset();
            rebuildPending = true;
            pictureDirty = true;
        }

        /// <summary>
        /// Shuts the game down, releases the frame and destroys the view.
        /// </summary>
        public void Close()
        {
            // The closing flag makes Close run once, even when it is reached again through the
            // quit event or a Closed handler.
            if (closing) return;
            closing = true;
            bool wasOpen = isOpen;
            isOpen = false;
            if (game != null)
            {
                // Handlers are removed only after Shutdown; a quit event raised during it finds
                // closing already set.
                game.Shutdown();
                game.QuitToDesktop -= HandleQuitToDesktop;
                game.MatchFinished -= HandleMatchFinished;
            }
            sound?.StopAll();
            ReleaseTexture();
            // Closed fires only if the view was open. Both events are then cleared so no listener
            // is kept by the destroyed object.
            if (wasOpen && Closed != null) Closed();
            Closed = null;
            MatchFinished = null;
            Destroy(gameObject);
        }

        public void Pause()
        {
            if (!isOpen || hostPaused) return;
            hostPaused = true;
            game?.Pause();
            // Marks labels and picture dirty so the paused state is drawn once, since paused
            // Updates draw only when dirty.
            rebuildPending = true;
            pictureDirty = true;
            sound?.SetPaused(true);
        }

        public void Resume()
        {
            if (!isOpen || !hostPaused) return;
            hostPaused = false;
            sound?.SetPaused(false);
            // Keys and game input are cleared so presses made while paused do not act after
            // resuming.
            keys.Reset();
            game?.ClearInput();
        }

        public bool TryHandleEscape()
        {
            // Returns true whenever the view wants the keyboard, even if Back was already sent
            // this frame, so the host treats Escape as used.
            if (!WantsKeyboard) return false;
            if (lastBackFrame != Time.frameCount)
            {
                lastBackFrame = Time.frameCount;
                keys.Inject(Liga98Key.Back);
            }
            return true;
        }

        void OnEnable()
        {
            BindLanguageChangedEvent();
            // Only a pause made by OnDisable is undone here; a pause requested by the host stays.
            if (autoPaused)
            {
                autoPaused = false;
                Resume();
            }
            if (isOpen) rebuildPending = true;
        }

        void OnDisable()
        {
            ClearLanguageChangedEvent();
            // Disabling a running view pauses it and marks the pause as automatic, so re-enabling
            // resumes it.
            if (isOpen && !hostPaused)
            {
                Pause();
                autoPaused = true;
            }
        }

        void OnDestroy()
        {
            ClearLanguageChangedEvent();
            sound?.StopAll();
            // Also releases the texture when the object is destroyed without Close.
            ReleaseTexture();
        }

        void ReleaseTexture()
        {
            if (frameImage != null) frameImage.texture = null;
            if (frameTexture != null)
            {
                Destroy(frameTexture);
                frameTexture = null;
            }
        }

        System.IDisposable languageChangedSubscription;

        void BindLanguageChangedEvent()
        {
            // Subscribes once, and only when the game root exists. A language change just
            // schedules a label rebuild for the next Update.
            if (languageChangedSubscription == null &&
                InternetCafeGameRoot.HasInstance)
            {
                languageChangedSubscription =
                    InternetCafeGameRoot.Instance.ApplicationEvents
                        .Subscribe<LanguageChanged>(_ =>
                        {
                            rebuildPending = true;
                        });
            }
        }

        void ClearLanguageChangedEvent()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
        }

        void Build()
        {
            Canvas canvas = gameObject.AddComponent<Canvas>();
            // TextMeshPro shaders use these extra vertex channels, which a canvas does not pass by
            // default.
            canvas.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1 |
                                               AdditionalCanvasShaderChannels.Normal |
                                               AdditionalCanvasShaderChannels.Tangent;
            gameObject.AddComponent<GraphicRaycaster>();

            // A full-area black image takes raycasts, so clicks do not reach UI behind the game
            // and the area outside the stage is black.
            Image inputBlock = Liga98Ui.CreateRect("Liga98InputBlock", rootRect)
                                      .gameObject.AddComponent<Image>();
            Liga98Ui.Stretch(inputBlock.rectTransform);
            inputBlock.color = Liga98Ui.Black;
            inputBlock.raycastTarget = true;

            // The stage is centred with a centre pivot, so uniform scaling grows it evenly in
            // every direction.
            stage = Liga98Ui.CreateRect("Liga98Stage", rootRect);
            stage.anchorMin = new Vector2(0.5f, 0.5f);
            stage.anchorMax = new Vector2(0.5f, 0.5f);
            stage.pivot = new Vector2(0.5f, 0.5f);
            stage.anchoredPosition = Vector2.zero;

            frameImage = Liga98Ui.CreateRect("Liga98Picture", stage)
                                 .gameObject.AddComponent<RawImage>();
            Liga98Ui.Stretch(frameImage.rectTransform);
            frameImage.color = Color.white;
            frameImage.raycastTarget = false;

            labelRoot = Liga98Ui.CreateRect("Liga98Labels", stage);
            Liga98Ui.Stretch(labelRoot);

            sound = new Liga98SoundBoard(transform, theme);
        }

        internal static int WidthForAspect(float aspect)
        {
            // A zero, negative or NaN aspect falls back to the minimum width.
            if (!(aspect > 0f)) return MinFrameWidth;
            return Mathf.Clamp(Dunk98Raster.WidthForAspect(aspect),
                               MinFrameWidth, MaxFrameWidth);
        }

        void EnsureFrameSize()
        {
            Vector2 rect = rootRect.rect.size;
            int width = rect.x > 0f && rect.y > 0f
                ? WidthForAspect(rect.x / rect.y)
                : MinFrameWidth;
            // Nothing is rebuilt when the width is unchanged and a texture exists.
            if (width == frameWidth && frameTexture != null) return;

            ReleaseTexture();
            frameWidth = width;
            // The texture has no mipmaps. Point filtering keeps each frame pixel a sharp block.
            frameTexture = new Texture2D(
                frameWidth, 240,
                TextureFormat.RGBA32, false)
            {
                name = FrameTextureName
            };
            frameTexture.filterMode = FilterMode.Point;
            frameTexture.wrapMode = TextureWrapMode.Clamp;
            frameTexture.hideFlags = HideFlags.DontSave;
            uploadBuffer = new Color32[frameWidth * 240];
            frameImage.texture = frameTexture;

            // An aspect-changing resize changes width; letterboxing is forbidden.
            stage.sizeDelta = new Vector2(frameWidth * 2f, 480f);

            pictureDirty = true;
            // Clearing the last size forces UpdateLayout to rescale for the new stage size.
            lastLayoutSize = Vector2.zero;
            UpdateLayout();
        }

        void UpdateLayout()
        {
            if (rootRect == null || stage == null) return;
            Vector2 area = rootRect.rect.size;
            if (area == lastLayoutSize) return;
            lastLayoutSize = area;

            Vector2 native = stage.sizeDelta;
            // The larger ratio wins, so the stage covers the area and spills past it on one axis.
            // For example, a 640 × 480 stage in a 1920 × 1000 area scales by max(3, 2.08) = 3,
            // giving 1920 × 1440.
            float scale = native.x > 0f && native.y > 0f
                ? Mathf.Max(area.x / native.x, area.y / native.y)
                : 1f;
            // Guards against a NaN or zero scale.
            if (!(scale > 0f)) scale = 1f;
            stage.localScale = new Vector3(scale, scale, 1f);
        }

        void Update()
        {
            if (!isOpen || game == null) return;
            // Labels rebuild before the pause check, so a language change during a pause shows at
            // once.
            if (rebuildPending) RebuildLabels();

            if (hostPaused)
            {
                // While paused the game does not tick, and the picture is redrawn only when marked
                // dirty.
                if (pictureDirty) DrawPicture();
                return;
            }

            // Unscaled time keeps the game running at normal speed whatever Time.timeScale is.
            float dt = Mathf.Min(Time.unscaledDeltaTime, MaxFrameDelta);
            UpdateLayout();
            keys.Poll();
            // The controls screen prints the current key bindings.
            SyncKeyNames();
            if (keys.EscapePressed) lastBackFrame = Time.frameCount;

            if (game.Screen == Liga98Screen.Match)
            {
                if (typeCheat == null) typeCheat = game.TypeCheat;
                LicenceCheatTyping.Feed(typeCheat);
            }

            // Tick may raise QuitToDesktop, which closes and destroys the view, hence the isOpen
            // check right after it.
            game.Tick(dt);
            if (!isOpen) return;
            PlayCues();
            UpdateLabels(dt);
            pictureTimer += dt;
            bool moving = game.PitchOnScreen;
            // Redraws every frame while the pitch is on screen. Otherwise it draws about 30 times
            // a second, plus whenever the picture is dirty.
            if (pictureDirty || moving || pictureTimer >= PictureInterval)
            {
                // Keep the timer below one interval after a timed draw.
                pictureTimer = pictureTimer >= PictureInterval ? pictureTimer % PictureInterval : pictureTimer;
                DrawPicture();
            }
            // Runs on every unpaused frame after the draw step, whether or not a draw happened.
            UpdateFollowLabels();
        }

        // Pushes the printed names of the pass, shoot and sprint bindings to
        // the controls screen while it is shown.
        void SyncKeyNames()
        {
            if (game.Screen != Liga98Screen.Controls) return;
            // Slots 0, 1 and 2 receive the pass, shoot and sprint names in that order.
            game.SetKeyName(0, keys.PrintedName(Liga98Key.Pass));
            game.SetKeyName(1, keys.PrintedName(Liga98Key.Shoot));
            game.SetKeyName(2, keys.PrintedName(Liga98Key.Sprint));
        }

        void PlayCues()
        {
            Liga98Feedback feedback = game.Feedback;
            // Each sound queued in this tick's feedback is played, then the loops are set from the
            // same feedback.
            for (int i = 0; i < feedback.SoundCount; i++)
            {
                Liga98SoundEvent cue = feedback.Sound(i);
                sound?.Play(cue.Sound);
            }
            sound?.SetLoops(feedback);
        }

        void HandleQuitToDesktop()
        {
            Close();
        }

        void HandleMatchFinished(Liga98MatchResult result)
        {
            lastResult = result;
            matchFinishedCount++;
            // Each call is guarded separately, so a throwing prize award still lets MatchFinished
            // listeners run, and neither stops the game's tick.
            try { if (options.AwardPrize != null) options.AwardPrize(result); }
            catch (Exception exception) { Debug.LogException(exception, this); }
            try { MatchFinished?.Invoke(result); }
            catch (Exception exception) { Debug.LogException(exception, this); }
            // The award may have changed the prize line; check it on the
            // next label update.
            RequestPrizeRefresh();
        }

        void DrawPicture()
        {
            // Cleared first, so a missing raster or composer does not leave a redraw pending every
            // frame.
            pictureDirty = false;
            if (raster == null || composer == null || game == null) return;
            composer.Draw(raster, game);
            Upload(raster);
        }

        void Upload(Dunk98Raster source)
        {
            // Skips the upload when the raster's width no longer matches the texture, so the
            // buffer and texture sizes agree.
            if (frameTexture == null || source == null ||
                source.Width != frameWidth) return;
            source.CopyScaled(uploadBuffer, 1, true);
            frameTexture.SetPixels32(uploadBuffer);
            frameTexture.Apply(false);
        }

        internal uint DebugSeed { get; set; }
        internal Liga98Keys DebugKeys { get { return keys; } }
        internal Liga98SoundBoard DebugSound { get { return sound; } }
        internal Liga98GameController DebugGame { get { return game; } }
        internal Liga98MatchResult DebugLastResult { get { return lastResult; } }
        internal int DebugMatchFinishedCount { get { return matchFinishedCount; } }
        internal int DebugFrameWidth { get { return frameWidth; } }
        internal string DebugScreenName
        {
            get { return game == null ? "None" : game.Screen.ToString(); }
        }
        internal bool DebugPictureCoversArea(out string detail)
        {
            // Checks that the scaled stage covers the area to within 0.01 units and overshoots by
            // less than one frame pixel (2 units × scale) on each axis. It also checks that the
            // stage is centred and uniformly scaled, and that the texture matches the frame size.
            UpdateLayout();
            Vector2 area = rootRect.rect.size;
            float scale = stage.localScale.x;
            Vector2 covered = stage.sizeDelta * scale;
            float maxOverscan = 2f * scale;
            bool covers = covered.x >= area.x - 0.01f && covered.y >= area.y - 0.01f;
            bool bounded = covered.x - area.x < maxOverscan &&
                           covered.y - area.y < maxOverscan;
            bool uniformStage = stage.anchoredPosition == Vector2.zero &&
                                Mathf.Approximately(stage.localScale.y, scale) &&
                                frameTexture != null &&
                                frameTexture.width == frameWidth &&
                                frameTexture.height == 240;
            detail = "frame " + frameWidth + "x" + 240 +
                     ", area " + area.x.ToString("0.#") + "x" +
                     area.y.ToString("0.#") + ", picture " +
                     covered.x.ToString("0.#") + "x" + covered.y.ToString("0.#") +
                     ", scale " + scale.ToString("0.###");
            return covers && bounded && uniformStage;
        }
    }
}
