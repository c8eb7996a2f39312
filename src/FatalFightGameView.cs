/*
 * Runs a fighting game as a full screen uGUI layer built by Create, hidden until Open. Open sizes
 * an RGBA texture to the window's aspect and creates the screen renderer and the game controller
 * for that width. Each frame, Update polls keys, ticks the controller, plays its sound cues, keeps
 * the text layer in step with the controller's labels, and copies the rendered raster into the
 * texture about thirty times a second. Host pauses and the object being disabled both go through
 * Pause and Resume. Host callbacks are guarded so an exception is logged instead of ending the
 * run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace InternetCafeIdle
{
    /// <summary>
    /// The FATAL FIGHT screen: a 240 line picture whose width follows the window's aspect, scaled to fill the window,
    /// with the text of each screen laid over it. Closing stops the sound, frees the frame texture and fires Closed
    /// once. Everything else connects only through the host delegates in the options.
    /// </summary>
    public sealed class FatalFightGameView : MonoBehaviour, ILicenceGame
    {
        /// <summary>
        /// Name given to the root object that Create builds.
        /// </summary>
        public const string RootName = "FatalFightGameView";
        /// <summary>
        /// Name given to the texture that EnsureFrameSize creates.
        /// </summary>
        public const string FrameTextureName = "FatalFightFrame";

        /// <summary>
        /// Longest step, in seconds, passed to a tick, so a long hitch advances the game by at most
        /// a tenth of a second.
        /// </summary>
        const float MaxFrameDelta = 0.1f;
        /// <summary>
        /// The picture is redrawn at most this often unless pictureDirty asks for an immediate
        /// redraw.
        /// </summary>
        const float PictureInterval = 1f / 30f;
        const int MinFrameWidth = 320;
        const int MaxFrameWidth = 512;

        /// <summary>
        /// Pool of text lines. Entries are reused across rebuilds, and only the first usedLines
        /// belong to the current screen.
        /// </summary>
        readonly List<LabelLine> lines = new List<LabelLine>();
        int usedLines;
        /// <summary>
        /// Starts at -1 so it differs from any LayoutVersion until RebuildLabels has stored one.
        /// </summary>
        int shownLayoutVersion = -1;
        FatalFightTheme theme;
        TMP_FontAsset titleFont;
        TMP_FontAsset bodyFont;
        RectTransform rootRect;
        RectTransform stage;
        RectTransform labelRoot;
        RawImage frameImage;
        Texture2D frameTexture;
        /// <summary>
        /// One row-flipped copy of the raster, sized frameWidth by 240 and reused on every upload.
        /// </summary>
        Color32[] uploadBuffer;
        /// <summary>
        /// Fixed for the whole run, because EnsureFrameSize is only called from Open; later window
        /// resizes change only the stage scale.
        /// </summary>
        int frameWidth;
        FatalFightSoundBoard sound;
        FatalFightRoster roster;
        FatalFightGameController game;
        /// <summary>
        /// Cached delegate for game.TypeCheat, so feeding cheat typing each frame does not build a
        /// new delegate from the method group.
        /// </summary>
        Func<char, LicenceCheat> typeCheat;
        /// <summary>The frame in which Escape was last seen, so a back press and a polled Escape in the same frame
        /// count only once.</summary>
        int lastBackFrame = -1;
        /// <summary>
        /// Created in Open with the same frameWidth as the controller. Upload rejects any raster
        /// whose width differs.
        /// </summary>
        FatalFightScreenRenderer screens;
        IDisposable languageChangedSubscription;
        /// <summary>
        /// Replaced in Open. The default instance keeps options non-null before then, so SlotText
        /// and HandleMatchFinished can read it.
        /// </summary>
        FatalFightLaunchOptions options = new FatalFightLaunchOptions();
        readonly FatalFightKeys keys = new FatalFightKeys();

        bool isOpen;
        bool closing;
        bool hostPaused;
        /// <summary>
        /// Set only when OnDisable paused the game, so OnEnable resumes what it paused itself and
        /// never undoes a host pause.
        /// </summary>
        bool autoPaused;
        bool rebuildPending;
        /// <summary>
        /// Forces DrawPicture on the next Update, even while host paused or before the 1/30 s
        /// interval has passed.
        /// </summary>
        bool pictureDirty;
        float pictureTimer;
        Vector2 lastLayoutSize;
        FatalFightMatchResult lastResult;

        /// <summary>Debugging aid: a fixed seed makes runs reproducible. 0 takes the clock.</summary>
        internal uint DebugSeed { get; set; }

        /// <summary>Debugging aid: simulate this many ticks per frame. Synthetic input is assumed.</summary>
        internal int DebugSpeed { get; set; } = 1;

        /// <summary>Debugging aid: the key state, so a harness can press keys.</summary>
        internal FatalFightKeys DebugKeys { get { return keys; } }

        /// <summary>Debugging aid: the sound board, so a harness can check what was played.</summary>
        internal FatalFightSoundBoard DebugSound { get { return sound; } }

        internal FatalFightGameController DebugGame { get { return game; } }
        internal FatalFightMatchResult DebugLastResult { get { return lastResult; } }
        internal int DebugFrameWidth { get { return frameWidth; } }
        internal string DebugScreenName { get { return game == null ? "None" : game.Screen.ToString(); } }

        public event Action Closed;
        public event Action<FatalFightMatchResult> MatchFinished;
        public bool IsOpen { get { return isOpen; } }
        /// <summary>
        /// The game takes keys only while open, not paused by the host, and its object is active
        /// and enabled.
        /// </summary>
        public bool WantsKeyboard { get { return isOpen && !hostPaused && isActiveAndEnabled; } }

        /// <summary>True while a match is on screen, paused or not. A pause button only makes sense then.</summary>
        public bool IsInMatch
        {
            get { return isOpen && game != null && (game.Screen == FatalFightScreen.Fight || game.Screen == FatalFightScreen.Paused); }
        }

        /// <summary>
        /// Creates the full screen layer under the given parent and keeps it closed until Open is called.
        /// </summary>
        public static FatalFightGameView Create(Transform parent)
        {
            // A null parent yields null, not a view.
            if (parent == null)
            {
                return null;
            }

            // A missing theme is not fatal. Both fonts fall back to the TextMeshPro default, and
            // the sound board is given the null theme.
            FatalFightTheme resolved = FatalFightTheme.Load();
            if (resolved == null)
            {
                Debug.LogWarning("FATAL FIGHT theme is missing at Resources/InternetCafeIdle/FatalFightTheme. Run Tools/Internet Cafe Idle/FATAL FIGHT/Build Theme Asset. Using the TextMeshPro default font.");
            }

            RectTransform root = FatalFightUi.CreateRect(RootName, parent);
            FatalFightUi.Stretch(root);
            // The layer is the parent's last child so it draws over its siblings. It stays
            // inactive, so Update does nothing until Open.
            root.SetAsLastSibling();
            root.gameObject.SetActive(false);

            FatalFightGameView view = root.gameObject.AddComponent<FatalFightGameView>();
            view.theme = resolved;
            view.rootRect = root;
            view.titleFont = resolved != null && resolved.TitleFont != null ? resolved.TitleFont : TMP_Settings.defaultFontAsset;
            view.bodyFont = resolved != null && resolved.BodyFont != null ? resolved.BodyFont : TMP_Settings.defaultFontAsset;
            view.Build();
            return view;
        }

        /// <summary>
        /// Starts a run. Ignored while already open or once closing has begun.
        /// </summary>
        public void Open(FatalFightLaunchOptions launchOptions)
        {
            // Close sets closing and never clears it, so a view cannot be reopened once closing
            // has begun.
            if (closing || rootRect == null || isOpen)
            {
                return;
            }

            options = launchOptions ?? new FatalFightLaunchOptions();
            // Must come before the renderer and controller are built, since both take frameWidth.
            EnsureFrameSize();
            roster = roster ?? FatalFightRoster.CreateDefault();
            screens = new FatalFightScreenRenderer(roster, frameWidth);
            // With DebugSeed at 0 the clock is used, and OR-ing in 1 keeps the seed odd and so
            // never zero.
            uint seed = DebugSeed != 0 ? DebugSeed : unchecked((uint)Environment.TickCount | 1u);
            game = new FatalFightGameController(roster, keys, options.Shareware, frameWidth, seed, FatalFightSessionMemory.App);
            game.QuitToDesktop += HandleQuitToDesktop;
            game.MatchFinished += HandleMatchFinished;

            // The flags are set before the object is activated, because OnEnable reads isOpen and
            // autoPaused.
            isOpen = true;
            hostPaused = false;
            autoPaused = false;
            gameObject.SetActive(true);
            transform.SetAsLastSibling();

            // Drops key state left from before, and queues a label rebuild and a redraw for the
            // first Update.
            keys.Reset();
            rebuildPending = true;
            pictureDirty = true;
        }

        /// <summary>Closes the layer, fires Closed once if it was open and destroys the object.</summary>
        public void Close()
        {
            if (closing)
            {
                return;
            }

            closing = true;
            bool wasOpen = isOpen;
            // isOpen is cleared before Destroy, so OnDisable does not pause or mark autoPaused
            // while the object goes away.
            isOpen = false;

            // Unhooking first means that nothing the controller raises during Shutdown reaches
            // this view.
            if (game != null)
            {
                game.QuitToDesktop -= HandleQuitToDesktop;
                game.MatchFinished -= HandleMatchFinished;
                game.Shutdown();
            }

            if (sound != null)
            {
                sound.StopAll();
            }

            // OnDestroy calls ReleaseTexture again, and that second call finds both fields cleared
            // and does nothing.
            ReleaseTexture();

            // Closed fires only when a run was open. Clearing both events afterwards means no
            // handler is called after closing.
            if (wasOpen && Closed != null)
            {
                Closed();
            }

            Closed = null;
            MatchFinished = null;
            Destroy(gameObject);
        }

        /// <summary>
        /// A host pause. A second call while already paused does nothing.
        /// </summary>
        public void Pause()
        {
            if (!isOpen || hostPaused)
            {
                return;
            }

            hostPaused = true;
            if (game != null)
            {
                game.Pause();
            }

            // Update skips ticking while paused but still rebuilds labels and draws one picture,
            // so the paused state is shown.
            rebuildPending = true;
            pictureDirty = true;
            if (sound != null)
            {
                sound.SetPaused(true);
            }
        }

        public void Resume()
        {
            if (!isOpen || !hostPaused)
            {
                return;
            }

            // Only the host pause and the sound are lifted here. Keys are reset so a key held
            // through the pause is not read as pressed.
            hostPaused = false;
            if (sound != null)
            {
                sound.SetPaused(false);
            }

            keys.Reset();
        }

        /// <summary>Handles the back button as Escape while the game has the keyboard.</summary>
        public bool TryHandleEscape()
        {
            if (!WantsKeyboard)
            {
                return false;
            }

            // Update records lastBackFrame when it polls Escape. So in a frame that has already
            // seen Escape, a back press is not injected a second time, yet it still reports itself
            // handled.
            if (lastBackFrame != Time.frameCount)
            {
                lastBackFrame = Time.frameCount;
                keys.Inject(FatalFightKey.Escape);
            }

            return true;
        }

        /// <summary>
        /// Runs on every activation, including the first one from Open, so the language
        /// subscription is bound whenever the object is active.
        /// </summary>
        void OnEnable()
        {
            BindLanguageChangedEvent();
            // Resumes only a pause that OnDisable made.
            if (autoPaused)
            {
                autoPaused = false;
                Resume();
            }

            if (isOpen)
            {
                rebuildPending = true;
            }
        }

        void OnDisable()
        {
            ClearLanguageChangedEvent();
            // Pauses a running game when its object is disabled, and leaves a host pause as it is.
            if (isOpen && !hostPaused)
            {
                Pause();
                autoPaused = true;
            }
        }

        void OnDestroy()
        {
            ClearLanguageChangedEvent();
            if (sound != null)
            {
                sound.StopAll();
            }

            ReleaseTexture();
        }

        /// <summary>
        /// Detaches the texture from the image before destroying it, and clears the field so
        /// repeated calls do nothing.
        /// </summary>
        void ReleaseTexture()
        {
            if (frameImage != null)
            {
                frameImage.texture = null;
            }

            if (frameTexture != null)
            {
                Destroy(frameTexture);
                frameTexture = null;
            }
        }

        void BindLanguageChangedEvent()
        {
            // Subscribes only once and only when the game root exists. A language change just
            // flags a rebuild, so the labels resolve again in the new language.
            if (languageChangedSubscription == null && InternetCafeGameRoot.HasInstance)
            {
                languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ => rebuildPending = true);
            }
        }

        void ClearLanguageChangedEvent()
        {
            if (languageChangedSubscription != null)
            {
                languageChangedSubscription.Dispose();
                languageChangedSubscription = null;
            }
        }

        void Build()
        {
            Canvas canvas = gameObject.AddComponent<Canvas>();
            // Adds the extra vertex channels that TextMeshPro text on this canvas can read.
            canvas.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.Normal | AdditionalCanvasShaderChannels.Tangent;
            gameObject.AddComponent<GraphicRaycaster>();

            // Created first, a black full-window image that catches pointer raycasts, so clicks do
            // not pass to the interface underneath.
            RectTransform inputRect = FatalFightUi.CreateRect("FatalFightInputBlock", rootRect);
            Graphic inputBlock = inputRect.gameObject.AddComponent<Image>();
            FatalFightUi.Stretch(inputBlock.rectTransform);
            inputBlock.color = FatalFightUi.Black;
            inputBlock.raycastTarget = true;

            // The stage is centred and sized in EnsureFrameSize. Its labels child is created after
            // the picture, so the text draws over it.
            stage = FatalFightUi.CreateRect("FatalFightStage", rootRect);
            stage.anchorMin = new Vector2(0.5f, 0.5f);
            stage.anchorMax = new Vector2(0.5f, 0.5f);
            stage.pivot = new Vector2(0.5f, 0.5f);
            stage.anchoredPosition = Vector2.zero;

            RectTransform pictureRect = FatalFightUi.CreateRect("FatalFightPicture", stage);
            frameImage = pictureRect.gameObject.AddComponent<RawImage>();
            FatalFightUi.Stretch(frameImage.rectTransform);
            frameImage.color = Color.white;
            frameImage.raycastTarget = false;

            labelRoot = FatalFightUi.CreateRect("FatalFightLabels", stage);
            FatalFightUi.Stretch(labelRoot);

            // The sound board is built here, once per view, and not in Open.
            sound = new FatalFightSoundBoard(transform, theme);
        }

        /// <summary>
        /// The frame is 240 lines tall and as wide as the aspect asks, rounded to an even width and kept between
        /// 320 and 512 columns.
        /// </summary>
        internal static int WidthForAspect(float aspect)
        {
            // Also catches NaN, since any comparison with NaN is false, and returns a fixed width
            // of 394.
            if (!(aspect > 0f))
            {
                return 394;
            }

            // Half the width is rounded, then doubled, so the result is even. For 16:9, 240 ×
            // 1.778 × 0.5 = 213.3, rounded to 213, giving 426. For 4:3 the result is 320. For
            // 21:9, 560 is clamped to 512. For a square window, 240 is raised to 320.
            return Mathf.Clamp(2 * Mathf.RoundToInt(240f * aspect * 0.5f), MinFrameWidth, MaxFrameWidth);
        }

        void EnsureFrameSize()
        {
            Vector2 area = rootRect.rect.size;
            // A window with no size yet, such as an inactive layout, gets the same fixed width of
            // 394.
            int want = area.x > 0f && area.y > 0f ? WidthForAspect(area.x / area.y) : 394;
            // An existing texture of the right width is kept.
            if (want == frameWidth && frameTexture != null)
            {
                return;
            }

            ReleaseTexture();
            frameWidth = want;
            frameTexture = new Texture2D(frameWidth, 240, TextureFormat.RGBA32, false)
            {
                name = FrameTextureName,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave
            };
            uploadBuffer = new Color32[frameWidth * 240];
            frameImage.texture = frameTexture;
            // Two stage units per frame pixel, matching the zoom of 2 in ShowLine, so text and
            // picture share one coordinate space.
            stage.sizeDelta = new Vector2(frameWidth * 2f, 480f);
            pictureDirty = true;
            // Clearing the remembered size makes UpdateLayout recompute the scale for the new
            // stage size, even if the window has not changed.
            lastLayoutSize = Vector2.zero;
            UpdateLayout();
        }

        void UpdateLayout()
        {
            if (rootRect == null || stage == null)
            {
                return;
            }

            Vector2 area = rootRect.rect.size;
            // The scale is recomputed only when the window size changes.
            if (area == lastLayoutSize)
            {
                return;
            }

            lastLayoutSize = area;
            Vector2 size = stage.sizeDelta;
            // Uses the larger ratio, so the picture covers the window and the overflow on one axis
            // is cropped. For a 1920×1080 window and an 852×480 stage, 1920/852 = 2.254 beats
            // 1080/480 = 2.25, giving a drawn size of 1920×1081.7.
            float fit = size.x > 0f && size.y > 0f ? Mathf.Max(area.x / size.x, area.y / size.y) : 1f;
            if (!(fit > 0f))
            {
                fit = 1f;
            }

            stage.localScale = new Vector3(fit, fit, 1f);
        }

        void Update()
        {
            if (!isOpen || game == null)
            {
                return;
            }

            // A rebuild runs even while paused, so language changes and the pause screen still
            // reach the text.
            if (rebuildPending)
            {
                RebuildLabels();
            }

            if (hostPaused)
            {
                if (pictureDirty)
                {
                    DrawPicture();
                }

                return;
            }

            // Unscaled time keeps the game running at its own pace whatever Time.timeScale is set
            // to.
            float delta = Mathf.Min(Time.unscaledDeltaTime, MaxFrameDelta);
            UpdateLayout();

            keys.Poll();
            // Records a polled Escape so TryHandleEscape later in the same frame does not inject a
            // second one.
            if (keys.EscapePressed)
            {
                lastBackFrame = Time.frameCount;
            }

            // Cheat typing is fed only while a fight is on screen.
            if (game.Screen == FatalFightScreen.Fight)
            {
                if (typeCheat == null)
                {
                    typeCheat = game.TypeCheat;
                }

                LicenceCheatTyping.Feed(typeCheat);
            }

            int loops = Mathf.Max(1, DebugSpeed);
            // The isOpen check stops the loop once a tick has closed the view, for example through
            // QuitToDesktop.
            for (int i = 0; i < loops && isOpen; i++)
            {
                // With DebugSpeed above 1, key presses count only on the first tick of the frame,
                // not once per tick.
                keys.SuppressPresses = i > 0;
                game.Tick(delta);
                if (isOpen)
                {
                    PlayCues();
                }
            }

            keys.SuppressPresses = false;
            // A tick may have closed and destroyed the view, so labels and picture are left alone
            // then.
            if (!isOpen)
            {
                return;
            }

            UpdateLabels(delta);
            pictureTimer += delta;
            if (pictureDirty || pictureTimer >= PictureInterval)
            {
                // Carries the remainder over into the next interval. At 60 fps, two steps of
                // 0.0167 s reach 0.0333 and draw. With a 0.05 s step the timer keeps 0.05 % 0.0333
                // = 0.0167. A dirty redraw before the interval leaves the timer as it was.
                pictureTimer = pictureTimer >= PictureInterval ? pictureTimer % PictureInterval : pictureTimer;
                DrawPicture();
            }
        }

        void PlayCues()
        {
            // Reads the controller's feedback after each tick and plays each queued sound. It
            // plays nothing when no sound board exists.
            FatalFightFeedback feedback = game.Feedback;
            for (int i = 0; i < feedback.SoundCount; i++)
            {
                if (sound != null)
                {
                    sound.Play(feedback.Sound(i).Sound);
                }
            }
        }

        void HandleQuitToDesktop()
        {
            Close();
        }

        void HandleMatchFinished(FatalFightMatchResult result)
        {
            // Kept for DebugLastResult.
            lastResult = result;

            bool paid = false;
            // Each host callback is guarded on its own, so a throwing prize award still lets
            // MatchFinished fire, and the other way round.
            try
            {
                paid = options.AwardPrize != null && options.AwardPrize(result);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception, this);
            }

            try
            {
                if (MatchFinished != null)
                {
                    MatchFinished(result);
                }
            }
            catch (Exception exception)
            {
                Debug.LogException(exception, this);
            }

            // The game is told of a payout only when AwardPrize returned true.
            if (paid && game != null)
            {
                game.Feedback.PrizePaid();
            }

            // A payout may change the host's prize lines, so they are compared on the next
            // UpdateLabels and not a second later.
            RequestPrizeRefresh();
        }

        const float PrizeRefreshSeconds = 1f;
        float prizeTimer;

        /// <summary>A prize may have changed, so the figures lines are compared on the next update.</summary>
        void RequestPrizeRefresh()
        {
            // Setting the timer straight to the threshold makes the next UpdateLabels compare at
            // once.
            prizeTimer = PrizeRefreshSeconds;
        }

        void UpdateLabels(float dt)
        {
            IReadOnlyList<FatalFightLabel> labels = game.Labels;
            // A new layout from the controller means a different set of labels, so the lines are
            // rebuilt and the visibility pass is left to the rebuild.
            if (game.LayoutVersion != shownLayoutVersion)
            {
                RebuildLabels();
                return;
            }

            // Resolving and comparing the figures lines allocates, so it is done once a second only.
            prizeTimer += dt;
            if (prizeTimer >= PrizeRefreshSeconds)
            {
                prizeTimer = 0f;
                // A change of any slot text rebuilds the whole screen, because one slot may now
                // wrap onto more or fewer lines.
                if (labels.Count > 0 && SlotTextsChanged(labels))
                {
                    RebuildLabels();
                    return;
                }
            }

            // Visibility is rechecked every frame, but a line's active state is touched only when
            // it changes.
            for (int i = 0; i < usedLines; i++)
            {
                LabelLine line = lines[i];
                bool visible = FatalFightScreenRenderer.LabelVisible(game, line.Label);
                if (visible != line.Visible)
                {
                    line.Visible = visible;
                    line.Root.gameObject.SetActive(visible);
                }
            }
        }

        /// <summary>
        /// Lays the labels of the current screen onto the text layer, one line per text line, resolving each against
        /// the language and the host. Lines left over from an earlier screen are hidden.
        /// </summary>
        void RebuildLabels()
        {
            rebuildPending = false;
            usedLines = 0;
            if (game != null && labelRoot != null)
            {
                IReadOnlyList<FatalFightLabel> labels = game.Labels;
                shownLayoutVersion = game.LayoutVersion;
                // Cleared before resolving, because Resolve stores each slot text it meets again.
                // A slot missing from the new screen stays null.
                shownPreMatch = null;
                shownFinal = null;
                shownLadder = null;

                for (int i = 0; i < labels.Count; i++)
                {
                    FatalFightLabel label = labels[i];
                    string resolved = Resolve(label);
                    // Labels that resolve to null or empty, such as a slot whose host provider is
                    // absent or threw, get no line.
                    if (string.IsNullOrEmpty(resolved))
                    {
                        continue;
                    }

                    // Each written line of a label takes its own pooled line, and the index of
                    // that line moves it down by one line height in ShowLine.
                    string[] written = resolved.Split('\n');
                    for (int line = 0; line < written.Length; line++)
                    {
                        ShowLine(NextLine(), label, written[line], line);
                    }
                }
            }

            // Pool entries beyond this screen's lines are hidden and marked invisible, so the
            // visibility pass skips them.
            for (int i = usedLines; i < lines.Count; i++)
            {
                if (lines[i].Root.gameObject.activeSelf)
                {
                    lines[i].Root.gameObject.SetActive(false);
                }

                lines[i].Visible = false;
            }

            // Starts a fresh one-second wait before the slot texts are compared again.
            prizeTimer = 0f;
        }

        /// <summary>A black outline behind each letter, one frame pixel in four directions, under the face itself.</summary>
        static readonly Vector2[] EdgeOffsets = { new Vector2(-1f, 0f), new Vector2(1f, 0f), new Vector2(0f, -1f), new Vector2(0f, 1f) };

        LabelLine NextLine()
        {
            // A pooled line is reused when one is free.
            if (usedLines < lines.Count)
            {
                return lines[usedLines++];
            }

            LabelLine line = new LabelLine();
            line.Root = FatalFightUi.CreateRect("FatalFightLabel" + lines.Count, labelRoot);
            line.Edges = new TextMeshProUGUI[EdgeOffsets.Length];
            for (int i = 0; i < EdgeOffsets.Length; i++)
            {
                // The edge copies are created before the face, so the face is the last child and
                // draws on top of its outline.
                line.Edges[i] = FatalFightUi.Label("Edge", line.Root);
            }

            line.Face = FatalFightUi.Label("Face", line.Root);
            lines.Add(line);
            usedLines++;
            return line;
        }

        void ShowLine(LabelLine line, FatalFightLabel label, string text, int lineIndex)
        {
            // Frame-pixel box per anchor, for a 426-wide frame. Left at 20 gives x 20 and width
            // 406. Right at 400 gives x 0 and width 400, with the text ending at the anchor.
            // Centre at 100 gives half = min(100, 326) = 100, so x 0 and width 200, a box centred
            // on the anchor.
            int anchor = label.AnchorX(frameWidth);
            int x;
            int width;
            TextAlignmentOptions alignment;
            switch (label.Anchor)
            {
                case FatalFightAnchor.Left:
                    x = anchor;
                    width = frameWidth - anchor;
                    alignment = TextAlignmentOptions.TopLeft;
                    break;

                case FatalFightAnchor.Right:
                    x = 0;
                    width = anchor;
                    alignment = TextAlignmentOptions.TopRight;
                    break;

                default:
                    int half = Math.Min(anchor, frameWidth - anchor);
                    x = anchor - half;
                    width = 2 * half;
                    alignment = TextAlignmentOptions.Top;
                    break;
            }

            int height = FatalFightScreenArt.LabelLineHeight(label.Style);
            float zoom = 2f;
            // Frame pixels become stage units by the zoom. A label at Y 100 whose line height is
            // 12 puts its second line at 112, which is 224 units. Math.Max keeps a right anchor of
            // 0 from giving a rect of zero width.
            FatalFightUi.Place(line.Root, x * zoom, (label.Y + lineIndex * height) * zoom, Math.Max(1, width) * zoom, height * zoom);

            TMP_FontAsset font = FatalFightScreenArt.LabelUsesDisplayFont(label.Style) ? titleFont : bodyFont;
            float fontSize = FatalFightScreenArt.LabelSize(label.Style) * zoom;
            Color32 colour = ColourOf(label.Style);

            for (int i = 0; i < line.Edges.Length; i++)
            {
                // Each edge is a black copy shifted one frame pixel (two stage units) left, right,
                // up or down.
                SetText(line.Edges[i], font, fontSize, FatalFightUi.Black, alignment, EdgeOffsets[i] * zoom, text);
            }

            SetText(line.Face, font, fontSize, colour, alignment, Vector2.zero, text);

            line.Label = label;
            // Visibility is decided as the line is laid out, and UpdateLabels then keeps it
            // current.
            line.Visible = FatalFightScreenRenderer.LabelVisible(game, label);
            line.Root.gameObject.SetActive(line.Visible);
        }

        /// <summary>
        /// Auto sizing may shrink a line to no less than this share of its size.
        /// </summary>
        const float MinFontShare = 0.7f;

        static void SetText(TextMeshProUGUI text, TMP_FontAsset font, float size, Color32 colour, TextAlignmentOptions alignment, Vector2 offset, string value)
        {
            FatalFightUi.Stretch(text.rectTransform);
            // Negates the Y of the offset. Because the four edge offsets come in mirrored pairs,
            // the outline is the same either way.
            text.rectTransform.anchoredPosition = new Vector2(offset.x, -offset.y);

            // The font is assigned only when it differs from the current one.
            if (font != null && text.font != font)
            {
                text.font = font;
            }

            // Auto sizing lets a long line shrink to fit its box. A 32-unit label can shrink to
            // 22.4 units but never grows past 32.
            text.enableAutoSizing = true;
            text.fontSizeMax = size;
            text.fontSizeMin = size * MinFontShare;
            text.fontSize = size;
            text.color = colour;
            text.alignment = alignment;
            text.text = value;
        }

        /// <summary>The colour of each label style.</summary>
        static Color32 ColourOf(FatalFightLabelStyle style)
        {
            // Title, selected item and big text share the pale letter colour. Small and hint text
            // use stone, and any other style falls to the default.
            switch (style)
            {
                case FatalFightLabelStyle.Title:
                case FatalFightLabelStyle.ItemSelected:
                case FatalFightLabelStyle.Big:
                    return FatalFightPalette.LetterPale;

                case FatalFightLabelStyle.Heading:
                    return FatalFightPalette.StoneWhite;

                case FatalFightLabelStyle.Small:
                case FatalFightLabelStyle.Hint:
                    return FatalFightPalette.Stone;

                default:
                    return FatalFightPalette.StoneLight;
            }
        }

        /// <summary>Resolves a label: a slot filled by the host, a plain key, or a key formatted with its arguments.</summary>
        string Resolve(FatalFightLabel label)
        {
            // A label with no key is a host slot. Its text is remembered so SlotTextsChanged can
            // tell when it changes.
            if (label.Key == null)
            {
                string value = SlotText(label.Slot);
                // The figures lines are remembered so a change of value can rebuild the screen once.
                switch (label.Slot)
                {
                    case FatalFightLabelSlot.PreMatchPrize: shownPreMatch = value; break;
                    case FatalFightLabelSlot.FinalPrize: shownFinal = value; break;
                    case FatalFightLabelSlot.LadderBonus: shownLadder = value; break;
                }

                return value;
            }

            if (label.Args == null || label.Args.Length == 0)
            {
                return Loc.Get(label.Key);
            }

            object[] args = new object[label.Args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                FatalFightLabelArg arg = label.Args[i];
                // An argument with a key is localised. One without a key uses its plain text, and
                // null text becomes empty.
                args[i] = arg.Key != null ? Loc.Get(arg.Key) : arg.Text ?? string.Empty;
            }

            return Loc.Format(label.Key, args);
        }

        /// <summary>
        /// The figures lines as last shown. They are compared once a second, so a changed prize appears without a
        /// rebuild every frame.
        /// </summary>
        string shownPreMatch;
        string shownFinal;
        string shownLadder;

        bool SlotTextsChanged(IReadOnlyList<FatalFightLabel> labels)
        {
            for (int i = 0; i < labels.Count; i++)
            {
                FatalFightLabel label = labels[i];
                // Keyed labels are skipped. Only host slots can change without a new layout.
                if (label.Key != null)
                {
                    continue;
                }

                string now = SlotText(label.Slot);
                string then = label.Slot == FatalFightLabelSlot.PreMatchPrize ? shownPreMatch
                    : label.Slot == FatalFightLabelSlot.FinalPrize ? shownFinal
                    : label.Slot == FatalFightLabelSlot.LadderBonus ? shownLadder : null;
                // A slot outside the three known ones yields null now and null then, so it never
                // counts as changed.
                if (!string.Equals(now, then, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        string SlotText(FatalFightLabelSlot slot)
        {
            // Host providers are called through SafeLine, so a missing or throwing one yields
            // null.
            switch (slot)
            {
                case FatalFightLabelSlot.PreMatchPrize:
                    return SafeLine(options.PreMatchPrizeLine);

                case FatalFightLabelSlot.FinalPrize:
                    return SafeLine(options.FinalPrizeLine);

                case FatalFightLabelSlot.LadderBonus:
                    return SafeLine(options.LadderBonusLine);

                default:
                    return null;
            }
        }

        string SafeLine(Func<string> provider)
        {
            if (provider == null)
            {
                return null;
            }

            try
            {
                // Any exception from the host provider is logged against this view, and the line
                // then counts as empty.
                return provider();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception, this);
                return null;
            }
        }

        void DrawPicture()
        {
            // Cleared first, so a frame with no renderer yet still drops the request and does not
            // retry every frame.
            pictureDirty = false;
            if (screens == null)
            {
                return;
            }

            screens.Render(game);
            Upload(screens.Raster);
        }

        void Upload(FatalFightRaster raster)
        {
            // Nothing is uploaded unless the texture exists and the raster has this frame's width.
            if (frameTexture == null || raster == null || raster.Width != frameWidth)
            {
                return;
            }

            int width = raster.Width;
            int height = 240;
            for (int y = 0; y < height; y++)
            {
                // Copies one row at a time, reversed, because SetPixels32 fills the texture from
                // its bottom row up. Raster row 0 lands in buffer row 239.
                Array.Copy(raster.Color, y * width, uploadBuffer, (height - 1 - y) * width, width);
            }

            frameTexture.SetPixels32(uploadBuffer);
            // Uploads without generating mipmaps, since the texture has none.
            frameTexture.Apply(false);
        }

        /// <summary>Debugging aid: whether the picture covers the window without reaching far beyond it.</summary>
        internal bool DebugPictureCoversArea(out string detail)
        {
            // Brings the scale up to date first, so the check sees the current window.
            UpdateLayout();
            Vector2 area = rootRect.rect.size;
            float scale = stage.localScale.x;
            Vector2 drawn = stage.sizeDelta * scale;
            // One frame pixel measured in window units (two stage units times the scale). Even
            // frame widths and cover scaling should keep any overflow below this. In the 1920×1080
            // example the overflow is 1.7 against a tolerance of 4.5.
            float tolerance = 2f * scale;

            // The picture may not be much bigger than the window in either direction.
            bool covers = drawn.x >= area.x - 0.01f && drawn.y >= area.y - 0.01f;
            bool fits = drawn.x - area.x < tolerance && drawn.y - area.y < tolerance;
            // Also requires the stage to be centred, scaled evenly on both axes, and backed by a
            // texture of the current frame size.
            bool frame = stage.anchoredPosition == Vector2.zero && Mathf.Approximately(stage.localScale.y, scale)
                && frameTexture != null && frameTexture.width == frameWidth && frameTexture.height == 240;
            detail = "frame " + frameWidth + "x" + 240 + ", area " + area.x.ToString("0.#") + "x" + area.y.ToString("0.#")
                + ", picture " + drawn.x.ToString("0.#") + "x" + drawn.y.ToString("0.#") + ", scale " + scale.ToString("0.###");
            return covers && fits && frame;
        }

        /// <summary>
        /// One pooled text line: its root, its four outline copies, its face, and the label it last
        /// showed with that label's visibility.
        /// </summary>
        sealed class LabelLine
        {
            public RectTransform Root;
            public TextMeshProUGUI Face;
            public TextMeshProUGUI[] Edges;
            public FatalFightLabel Label;
            public bool Visible;
        }
    }
}
