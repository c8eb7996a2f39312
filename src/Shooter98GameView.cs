/*
 * Hosts a Shooter98Game as a Unity UI overlay inside a given RectTransform, running it at a fixed
 * 35 Hz and presenting what it produces. Create builds the game, the root object, a frame texture,
 * text labels and a pool of audio voices. From then on Update runs UpdateFrame each frame:
 * relayout, key polling, latching input into fields, up to eight ticks that each take the latched
 * input and drain the game's sound board, then a render into the texture when needed and a refresh
 * of the TMP labels from the game's text layer. Pausing, disabling and losing focus stop ticking,
 * drop latched input and release the mouse lock. Close is the teardown path: it abandons an
 * unfinished game, stops audio, drops the language subscription, destroys the texture, raises
 * Closed at most once and destroys the root.
 */
namespace InternetCafeIdle
{
    using System;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    // The Shooter98 cabinet, as seen from its monitor: an overlay between the POST screen and the desktop.
    // It owns presentation and the fixed 35 Hz tick loop: uploading the rendered page, laying out the
    // TMP text and voicing the game's sound board. The game itself owns the logic.

    public sealed class Shooter98GameView : MonoBehaviour, ILicenceGame
    {
        /// <summary>
        /// Name given to the root GameObject that Create adds under the area.
        /// </summary>
        public const string RootName = "Shooter98GameView";
        /// <summary>
        /// Upper bound, in page pixels, for the frame width chosen by WidthForArea, so the page is
        /// at most 800 by 240.
        /// </summary>
        public const int MaxWidth = 800;

        // Design units per page pixel.
        private const float UnitsPerPixel = 4f;

        // Mouselook turn per horizontal mouse pixel.
        private const float MouseRadiansPerPixel = 0.0025f;

        // A stalled frame may not bring on an unbounded catch-up burst; past this the clock is
        // dropped.
        private const int MaxTicksPerFrame = 8;
        /// <summary>
        /// Size of the round-robin AudioSource pool; a ninth overlapping request reuses the voice
        /// that started eight requests earlier and cuts its clip off.
        /// </summary>
        private const int VoiceCount = 8;

        /// <summary>
        /// Polled once per frame in UpdateFrame and reset on creation and on Resume.
        /// </summary>
        private readonly Shooter98GameKeys keys = new Shooter98GameKeys();
        private Shooter98Game game;
        /// <summary>
        /// The delegate is created the first time a match is playing and then reused, so each frame
        /// feeds the same delegate rather than converting the method group again.
        /// </summary>
        private Func<char, LicenceCheat> typeCheat;
        private Shooter98GameTheme theme;
        private TMP_FontAsset titleFont;
        private TMP_FontAsset bodyFont;

        private RectTransform rootRect;          // the area the game fills; the player sees this much of it
        private RectTransform stage;             // the fixed design-unit box, scaled to cover the area
        /// <summary>
        /// The RawImage's rect, stretched over the stage; SetPointer maps screen points into it to
        /// get page coordinates.
        /// </summary>
        private RectTransform pictureRect;
        private RectTransform textRoot;
        /// <summary>
        /// Added to the root in Build; its root canvas decides which camera SetPointer uses.
        /// </summary>
        private Canvas ownCanvas;
        private RawImage picture;
        /// <summary>
        /// Always width by 240 RGBA32, matching upload byte for byte, since LoadRawTextureData
        /// takes the buffer as the texture's raw contents.
        /// </summary>
        private Texture2D frameTexture;
        private byte[] upload;
        /// <summary>
        /// Chosen once in Create and never changed: a later area resize only rescales the stage, it
        /// does not resize the texture or the buffer.
        /// </summary>
        private int width;
        /// <summary>
        /// A zero value forces the next UpdateLayout to recompute the scale.
        /// </summary>
        private Vector2 lastLayoutSize;
        /// <summary>
        /// One label per text item index, created lazily by NewLabel and disabled, not destroyed,
        /// when the layer has fewer items.
        /// </summary>
        private readonly TextMeshProUGUI[] labels = new TextMeshProUGUI[48];
        /// <summary>
        /// Together with textStale starting true, this forces the first ApplyText through the full
        /// layout path.
        /// </summary>
        private int shownTextVersion = -1;
        private bool textStale = true;
        /// <summary>
        /// Requests a render with no tick; it starts true so the first frame paints the page.
        /// </summary>
        private bool frameDirty = true;

        private AudioSource[] voices;
        /// <summary>
        /// Indexed by the game's sound id; a null entry means that effect plays silently.
        /// </summary>
        private AudioClip[] clips;
        private int nextVoice;
        /// <summary>
        /// Counts Play calls; only read through DebugSoundsPlayed.
        /// </summary>
        private int soundsPlayed;

        private IDisposable languageChangedSubscription;

        /// <summary>
        /// True from the end of Create until Close or OnDestroy.
        /// </summary>
        private bool isOpen;
        private bool hostPaused;
        /// <summary>
        /// Marks a pause made by OnDisable, so OnEnable resumes only that pause and never lifts one
        /// the host made.
        /// </summary>
        private bool autoPaused;
        /// <summary>
        /// Once set it is never cleared; it stops re-entry into Close and ends the tick loop
        /// mid-frame.
        /// </summary>
        private bool closing;
        private bool cursorLocked;
        /// <summary>
        /// Set when the cursor is locked, so the next frame's mouse delta is ignored.
        /// </summary>
        private bool lockSettling;
        /// <summary>
        /// Real time in seconds not yet spent on ticks; each tick subtracts TickSeconds.
        /// </summary>
        private double accumulator;
        /// <summary>
        /// About 0.0286 seconds per tick.
        /// </summary>
        private static readonly double TickSeconds = 1.0 / 35.0;

        /// <summary>
        /// Held axes in the range -1000 to 1000, set by LatchInput and not cleared by TakeInput, so
        /// every tick in a frame sees the same held state.
        /// </summary>
        private short forward;
        private short strafe;
        private short turn;
        private bool fire;
        private bool use;
        private bool run;
        /// <summary>
        /// Sticky presses: set by LatchInput, kept until the next TakeInput, so a tap made and
        /// released within a frame still reaches a tick.
        /// </summary>
        private bool fireEdge;
        private bool useEdge;
        private float mouseYaw;
        /// <summary>
        /// -1 means no weapon slot was pressed; otherwise 0 to 8.
        /// </summary>
        private sbyte slot = -1;

        /// <summary>
        /// Menu presses, OR-ed in by LatchInput and consumed by the first TakeInput after them.
        /// </summary>
        private bool up;
        private bool down;
        private bool left;
        private bool right;
        private bool confirm;
        private bool anyKey;
        private bool click;
        private bool yes;
        private bool no;
        /// <summary>
        /// Page coordinates of the pointer, or -1 when it is outside the picture, missing or the
        /// cursor is locked.
        /// </summary>
        private int pointerX = -1;
        private int pointerY = -1;

        /// <summary>
        /// Raised at most once, from Close, and only if the view was open; the handlers are cleared
        /// afterwards.
        /// </summary>
        public event Action Closed;

        // True while the game is open, unpaused and active.
        public bool WantsKeyboard => isOpen && !hostPaused && isActiveAndEnabled;

        public Shooter98Game Game => game;

        // The frame width that matches the area's aspect at a 240-pixel page height, kept even and
        // between the definition's minimum and MaxWidth.
        public static int WidthForArea(Vector2 size, int minWidth)
        {
            // An odd minimum is rounded up to even, for example 321 becomes 322.
            int even = minWidth + (minWidth & 1);
            // A zero, negative or NaN area falls back to the even minimum.
            if (!(size.x > 0f) || !(size.y > 0f)) return even;
            // For a 1600 by 900 area: 240 × 1600 / 900 = 426.67, halved and rounded to 213,
            // doubled to 426, then clamped between the even minimum and 800.
            return Mathf.Clamp((int)Math.Round(240.0 * size.x / size.y / 2.0) * 2, even, MaxWidth);
        }

        public static Shooter98GameView Create(RectTransform area, Shooter98GameDefinition definition, Shooter98GameOptions options)
        {
            // With no area or definition nothing is created and null is returned.
            if (area == null || definition == null) return null;
            int width = WidthForArea(area.rect.size, definition.MinWidth);
            Shooter98Game core = new Shooter98Game(definition, width, options ?? new Shooter98GameOptions());
            Shooter98GameTheme assets = Shooter98GameTheme.Load(definition.Id);
            // Without a theme the view still runs, with the TextMeshPro default font and every
            // sound id mapped to no clip.
            if (assets == null)
                Debug.LogWarning("Shooter98 theme missing at Resources/InternetCafeIdle/Shooter98Theme_" + definition.Id + ": TextMeshPro default font, no sound.");

            // The root is stretched over the area and made the last sibling, so it draws above the
            // area's other children.
            GameObject root = new GameObject(RootName, typeof(RectTransform));
            RectTransform rt = (RectTransform)root.transform;
            rt.SetParent(area, false);
            Stretch(rt);
            rt.SetAsLastSibling();
            Shooter98GameView view = root.AddComponent<Shooter98GameView>();
            // Only Build and BuildSounds are guarded; the game's Closed handler is attached after
            // they succeed.
            try
            {
                view.theme = assets;
                view.rootRect = rt;
                view.titleFont = assets != null && assets.TitleFont != null ? assets.TitleFont : TMP_Settings.defaultFontAsset;
                view.bodyFont = assets != null && assets.BodyFont != null ? assets.BodyFont : TMP_Settings.defaultFontAsset;
                view.width = width;
                view.game = core;
                view.Build();
                view.BuildSounds();
            }
            catch
            {
                // A failed build must not leave a live root and a leaked texture behind it.
                view.closing = true;
                view.ReleaseTexture();
                UnityEngine.Object.Destroy(root);
                throw;
            }
            // When the game ends it closes the view through the same Close path the host uses.
            core.Closed += view.Close;
            view.isOpen = true;
            view.keys.Reset();
            // Key names are synced before the first frame so the game's first prompts already show
            // the bound keys.
            view.SyncKeyNames();
            view.BindLanguageChangedEvent();
            return view;
        }

        /// <summary>
        /// Does nothing if the view is closed or already paused.
        /// </summary>
        public void Pause()
        {
            if (!isOpen || hostPaused) return;
            hostPaused = true;
            game.HostPause();
            frameDirty = true; // the PAUSED banner is painted
            // Held keys are dropped so nothing stays pressed through the pause.
            ClearInput();
            // Voices are paused rather than stopped, so Resume continues them where they were.
            for (int i = 0; voices != null && i < voices.Length; i++) voices[i].Pause();
            ReleaseCursor();
        }

        /// <summary>
        /// Does nothing unless the view is open and paused by Pause.
        /// </summary>
        public void Resume()
        {
            if (!isOpen || !hostPaused) return;
            hostPaused = false;
            accumulator = 0.0; // no ticks are owed for the time spent elsewhere
            frameDirty = true; // the PAUSED banner is lifted
            ClearInput();
            // The latched fields and the key tracker both start over.
            keys.Reset();
            for (int i = 0; voices != null && i < voices.Length; i++) voices[i].UnPause();
        }

        /// <summary>
        /// Returns false when the view is not taking keyboard input, leaving Escape to the host.
        /// </summary>
        public bool TryHandleEscape()
        {
            if (!WantsKeyboard) return false;
            game.Back();
            frameDirty = true;
            // Sounds queued by Back are played at once instead of waiting for the next tick.
            PlaySounds();
            return true;
        }

        public void Close()
        {
            // Close can be reached again, from the game's Closed event or from UpdateFrame's error
            // path; the guard makes later calls return.
            if (closing) return;
            closing = true;
            // Captured before isOpen is cleared, so Closed is raised only when the view had been
            // open.
            bool raise = isOpen;
            isOpen = false;
            // If Abandon raises the game's Closed event, the resulting Close call returns at the
            // guard above.
            if (game != null && !game.IsClosed)
                game.Abandon(); // leaving the computer is surrender, not a result
            ReleaseCursor();
            for (int i = 0; voices != null && i < voices.Length; i++) voices[i].Stop();
            ClearLanguageChangedEvent();
            ReleaseTexture();
            if (raise) Closed?.Invoke();
            Closed = null;
            // Destroy takes effect at the end of the frame; OnDestroy then finds closing set and
            // skips Abandon.
            Destroy(gameObject);
        }

        // — inspection seams for tests.

        internal Shooter98GameKeys DebugKeys => keys;
        /// <summary>
        /// Read-only views of internal state.
        /// </summary>
        internal int DebugFrameWidth => width;
        internal int DebugSoundsPlayed => soundsPlayed;
        internal bool DebugCursorLocked => cursorLocked;

        // True when the picture covers the whole area, overhangs it by less than one page pixel,
        // and is centred with a uniform scale.
        internal bool DebugPictureCoversArea(out string detail)
        {
            lastLayoutSize = Vector2.zero; // force the same relayout the next frame would perform
            UpdateLayout();
            Vector2 area = rootRect.rect.size;
            // The scale is read from x only; centred checks that y matches it.
            float scale = stage.localScale.x;
            Vector2 picture = stage.sizeDelta * scale;
            const float slack = 0.01f;
            // One page pixel in area units; for a 1600 by 900 area with width 426 the stage is
            // 1704 by 960, scale is 0.939, the picture is 1600 by 901.4 and the 1.4 overhang is
            // under 3.76.
            float overhang = UnitsPerPixel * scale; // one page pixel
            bool covers = picture.x >= area.x - slack && picture.y >= area.y - slack;
            bool trimmed = picture.x - area.x < overhang + slack && picture.y - area.y < overhang + slack;
            bool centred = stage.anchoredPosition == Vector2.zero && Mathf.Approximately(stage.localScale.y, scale);
            // Numbers use the invariant culture so the detail text does not change with the
            // machine's locale.
            detail = "frame " + width + "x" + 240
                + ", area " + area.x.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "x" + area.y.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                + ", picture " + picture.x.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "x" + picture.y.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                + ", scale " + scale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            return covers && trimmed && centred;
        }

        /// <summary>
        /// Resumes only the pause that OnDisable made.
        /// </summary>
        private void OnEnable()
        {
            if (autoPaused)
            {
                autoPaused = false;
                Resume();
            }
        }

        /// <summary>
        /// Pauses only a running view and marks it automatic; the cursor is released in every case.
        /// </summary>
        private void OnDisable()
        {
            if (isOpen && !hostPaused)
            {
                autoPaused = true;
                Pause();
            }
            ReleaseCursor();
        }

        // Losing focus pauses a running match, and the ticks that never ran are not recovered.
        private void OnApplicationFocus(bool hasFocus)
        {
            // Gaining focus does nothing here.
            if (hasFocus || !isOpen || closing || game == null) return;
            // Only the game is paused; hostPaused stays false, so Update keeps calling
            // UpdateFrame.
            if (game.IsPlaying)
            {
                game.HostPause();
                frameDirty = true; // the PAUSED banner is painted
                // Drains any sounds the pause queued.
                PlaySounds();
            }
            ClearInput(); // a key released in the other window will never be seen in this one
            ReleaseCursor();
        }

        /// <summary>
        /// Handles destruction without Close, such as a parent being destroyed: the game is
        /// abandoned but Closed is not raised.
        /// </summary>
        private void OnDestroy()
        {
            if (!closing)
            {
                closing = true;
                isOpen = false;
                game?.Abandon();
            }
            ReleaseCursor();
            ClearLanguageChangedEvent();
            ReleaseTexture();
        }

        /// <summary>
        /// No frames run while closed, closing or paused by the host.
        /// </summary>
        private void Update()
        {
            if (!isOpen || closing || hostPaused || game == null) return;
            try
            {
                // An exception from a frame is logged and the view closes, so a failure is not
                // repeated every frame.
                UpdateFrame();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                ReleaseCursor();
                Close();
            }
        }

        private void UpdateFrame()
        {
            // Layout runs first so pointer mapping later in the frame uses the current rect.
            UpdateLayout();
            keys.Poll();
            SyncKeyNames();
            // Cheat codes are typed into the game only while a match is playing.
            if (game.IsPlaying)
            {
                if (typeCheat == null) typeCheat = game.TypeCheat;
                LicenceCheatTyping.Feed(typeCheat);
            }
            LatchInput();

            // A frame longer than 0.25 s counts as 0.25 s: at 35 Hz that is 8.75 ticks, so the
            // loop stops at 8 and the remainder is dropped below.
            accumulator += Math.Min(Time.unscaledDeltaTime, 0.25);
            int ticks = 0;
            // A tick can close the game and so the view, which ends the loop at once.
            while (accumulator >= TickSeconds && ticks < MaxTicksPerFrame && !closing)
            {
                Shooter98GameInput input = TakeInput();
                game.Tick(in input);
                PlaySounds();
                accumulator -= TickSeconds;
                ticks++;
            }
            // Once closed, the view renders nothing more.
            if (closing || game.IsClosed) return;
            // A frame that hit the cap owes nothing further, so no burst carries into the next
            // frame.
            if (ticks >= MaxTicksPerFrame) accumulator = 0.0;

            // The page is re-rendered only after a tick or when a repaint was requested.
            if (ticks > 0 || frameDirty)
            {
                frameDirty = false;
                game.Render();
                UploadFrame();
            }
            ApplyText();
            UpdateCursor();
        }

        // The game's prompts name the keys the player bound, and the binding can change while the
        // game is open, so the names are synced every frame.
        private void SyncKeyNames()
        {
            // Writes into the options' own array; positions 0 to 4 are expected to exist.
            string[] names = game.Options.KeyNames;
            SetKeyName(names, 0, Shooter98GameKey.Forward);
            SetKeyName(names, 1, Shooter98GameKey.Backward);
            SetKeyName(names, 2, Shooter98GameKey.StrafeLeft);
            SetKeyName(names, 3, Shooter98GameKey.StrafeRight);
            SetKeyName(names, 4, Shooter98GameKey.Use);
        }

        private void SetKeyName(string[] names, int index, Shooter98GameKey key)
        {
            string name = keys.DisplayName(key);
            // An empty display name leaves the previous name in place, and an equal one is not
            // rewritten.
            if (!string.IsNullOrEmpty(name) && names[index] != name) names[index] = name;
        }

        private void LatchInput()
        {
            // Each axis is +1000, -1000, or 0 when neither or both keys are held.
            short Axis(Shooter98GameKey plus, Shooter98GameKey minus) =>
                (short)((keys.IsHeld(plus) ? 1000 : 0) - (keys.IsHeld(minus) ? 1000 : 0));
            forward = Axis(Shooter98GameKey.Forward, Shooter98GameKey.Backward);
            strafe = Axis(Shooter98GameKey.StrafeRight, Shooter98GameKey.StrafeLeft);
            turn = Axis(Shooter98GameKey.TurnRight, Shooter98GameKey.TurnLeft);
            // The mouse button fires only while a match is playing, so a menu click is not also a
            // shot.
            fire = keys.IsHeld(Shooter98GameKey.Fire) || (keys.MouseHeld && game.IsPlaying);
            use = keys.IsHeld(Shooter98GameKey.Use);
            // A short tap must reach the first tick even when it began and ended inside one frame —
            // but only while a match is live: accumulating across the menus, endscreens and panel
            // phases would turn a mash into a shot the instant the next match deals.
            if (game.IsPlaying)
            {
                fireEdge |= keys.WasPressed(Shooter98GameKey.Fire) || keys.MousePressed;
                useEdge |= keys.WasPressed(Shooter98GameKey.Use);
            }
            run = keys.IsHeld(Shooter98GameKey.Run);

            // Menu navigation takes presses of the movement keys; turning and strafing both count
            // as left and right.
            up |= keys.WasPressed(Shooter98GameKey.Forward);
            down |= keys.WasPressed(Shooter98GameKey.Backward);
            left |= keys.WasPressed(Shooter98GameKey.StrafeLeft) || keys.WasPressed(Shooter98GameKey.TurnLeft);
            right |= keys.WasPressed(Shooter98GameKey.StrafeRight) || keys.WasPressed(Shooter98GameKey.TurnRight);
            confirm |= keys.WasPressed(Shooter98GameKey.Confirm);
            yes |= keys.WasPressed(Shooter98GameKey.Yes);
            no |= keys.WasPressed(Shooter98GameKey.No);
            // Set by any key press and cleared by TakeInput.
            anyKey |= keys.AnyPressed;
            click |= keys.MousePressed;
            // Checked from Slot1 upward, so the highest slot pressed this frame wins.
            for (int s = 0; s < 9; s++)
                if (keys.WasPressed(Shooter98GameKey.Slot1 + s)) slot = (sbyte)s;

            // Mouselook counts only while the cursor is locked.
            // The frame after the lock is ignored: the warp to centre can report one spurious delta.
            if (cursorLocked && !lockSettling) mouseYaw += keys.MouseDeltaX * MouseRadiansPerPixel;
            // Cleared on every latch, so exactly one frame of mouse movement is skipped after
            // locking.
            lockSettling = false;

            SetPointer();
        }

        private void SetPointer()
        {
            // Reset every frame, so the pointer reads -1 unless the checks below place it.
            pointerX = -1;
            pointerY = -1;
            if (cursorLocked || pictureRect == null || !keys.HasPointer) return;
            Canvas canvas = ownCanvas != null ? ownCanvas.rootCanvas : null;
            // Screen-space overlay canvases take a null camera; other modes use the canvas's world
            // camera.
            Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(pictureRect, keys.PointerScreen, cam, out Vector2 local)) return;
            // The picture is the whole page, so this is the page coordinate, flipped from the UI's
            // bottom-left origin — and only while it is inside the drawn picture, where menus live.
            Rect r = pictureRect.rect;
            // For width 426, nx 0.5 and ny 0.25 give pointer 213, 60.
            float nx = (local.x - r.xMin) / r.width;
            float ny = (r.yMax - local.y) / r.height;
            if (nx >= 0f && nx < 1f && ny >= 0f && ny < 1f)
            {
                pointerX = (int)(nx * width);
                pointerY = (int)(ny * 240f);
            }
        }

        // Movement carries across frames as a rate and turning as a held axis, exactly as the keys
        // do; the discrete presses are consumed.
        private Shooter98GameInput TakeInput()
        {
            Shooter98GameInput input = Shooter98GameInput.None;
            input.Forward = forward;
            input.Strafe = strafe;
            input.Turn = turn;
            // A tap counts as fire for the tick that takes it even if the key is already up.
            input.Fire = fire || fireEdge;
            input.Use = use || useEdge;
            input.Run = run;
            input.MouseYaw = mouseYaw;
            input.Slot = slot;
            input.Up = up;
            input.Down = down;
            input.Left = left;
            input.Right = right;
            input.Confirm = confirm;
            input.Yes = yes;
            input.No = no;
            // A mouse click also counts as any key.
            input.AnyKey = anyKey || click;
            input.PointerX = pointerX;
            input.PointerY = pointerY;
            // A click counts as a pointer click only when it landed inside the picture.
            input.PointerClick = click && pointerX >= 0;

            // Presses and mouse turn go only to the first tick of a frame; later ticks in that
            // frame get held state alone.
            mouseYaw = 0f;
            slot = -1;
            fireEdge = useEdge = false;
            up = down = left = right = confirm = anyKey = click = yes = no = false;
            return input;
        }

        private void ClearInput()
        {
            // Clears the held state too, unlike TakeInput, so nothing stays pressed until the next
            // latch.
            forward = strafe = turn = 0;
            fire = use = run = false;
            fireEdge = useEdge = false;
            mouseYaw = 0f;
            slot = -1;
            up = down = left = right = confirm = anyKey = click = yes = no = false;
        }

        private void UpdateCursor()
        {
            // The cursor is locked only while a match plays, the view takes keyboard input and the
            // application has focus; otherwise it is released.
            if (game.IsPlaying && WantsKeyboard && Application.isFocused)
            {
                if (!cursorLocked)
                {
                    cursorLocked = true;
                    lockSettling = true;
                    Cursor.lockState = CursorLockMode.Locked;
                    Cursor.visible = false;
                }
            }
            else ReleaseCursor();
        }

        private void ReleaseCursor()
        {
            // Only a lock this view made is undone, so a cursor locked by other code is left
            // alone.
            if (!cursorLocked) return;
            cursorLocked = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        // — representation

        private void Build()
        {
            ownCanvas = gameObject.AddComponent<Canvas>();
            // Adds the extra vertex channels that TextMeshPro's shaders read.
            ownCanvas.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.Normal | AdditionalCanvasShaderChannels.Tangent;
            gameObject.AddComponent<GraphicRaycaster>();

            // A black raycast target, so pointer events over the area stop at the overlay instead
            // of reaching UI behind it.
            Image backing = CreateRect("Shooter98Backing", rootRect).gameObject.AddComponent<Image>();
            Stretch(backing.rectTransform);
            backing.color = Color.black;
            backing.raycastTarget = true;

            stage = CreateRect("Shooter98Stage", rootRect);
            stage.anchorMin = new Vector2(0.5f, 0.5f);
            stage.anchorMax = new Vector2(0.5f, 0.5f);
            stage.pivot = new Vector2(0.5f, 0.5f);
            stage.anchoredPosition = Vector2.zero;
            // The stage is the page at 4 design units per pixel; UpdateLayout scales it to cover
            // the area.
            stage.sizeDelta = new Vector2(width * UnitsPerPixel, 240 * UnitsPerPixel);

            frameTexture = new Texture2D(width, 240, TextureFormat.RGBA32, false)
            {
                name = "Shooter98Frame",
            };
            // Point filtering keeps page pixels sharp when scaled up.
            frameTexture.filterMode = FilterMode.Point;
            frameTexture.wrapMode = TextureWrapMode.Clamp;
            // Kept from unloading when unused assets are freed; only ReleaseTexture destroys it.
            frameTexture.hideFlags = HideFlags.DontUnloadUnusedAsset | HideFlags.DontSave;
            upload = new byte[width * 240 * 4];

            picture = CreateRect("Shooter98Picture", stage).gameObject.AddComponent<RawImage>();
            pictureRect = picture.rectTransform;
            Stretch(pictureRect);
            picture.texture = frameTexture;
            picture.color = Color.white;
            // Not a raycast target; the backing takes pointer events instead.
            picture.raycastTarget = false;

            // Stretched over the stage, so label positions in design units line up with the
            // picture.
            textRoot = CreateRect("Shooter98Text", stage);
            Stretch(textRoot);
            lastLayoutSize = Vector2.zero;
            UpdateLayout();
        }

        private void UpdateLayout()
        {
            if (rootRect == null || stage == null) return;
            Vector2 area = rootRect.rect.size;
            // The scale is recomputed only when the area size changes.
            if (area == lastLayoutSize) return;
            lastLayoutSize = area;
            Vector2 coverage = stage.sizeDelta;
            // Cover scaling: the larger ratio fills both axes and overhangs along the other.
            float scale = Mathf.Max(area.x / coverage.x, area.y / coverage.y);
            if (!(scale > 0f)) scale = 1f; // a zero-size or degenerate area keeps the unit scale
            stage.localScale = new Vector3(scale, scale, 1f);
        }

        private void UploadFrame()
        {
            // Resolved bottom-up because a Unity texture stores its bottom row first.
            game.Renderer.Raster.ResolveRgba32(upload, game.Def.Palette, bottomUp: true);
            frameTexture.LoadRawTextureData(upload);
            // No mipmaps are built and the texture stays readable.
            frameTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        }

        // RawImage does not own its texture, so the reference is cleared before the texture is destroyed.
        private void ReleaseTexture()
        {
            if (picture != null) picture.texture = null;
            if (frameTexture != null)
            {
                Destroy(frameTexture);
                frameTexture = null;
            }
        }

        private void ApplyText()
        {
            Shooter98GameTextLayer layer = game.Text;
            // With the version unchanged and no language change, only literal items are compared
            // and rewritten; keyed items keep their resolved text.
            if (layer.Version == shownTextVersion && !textStale)
            {
                for (int i = 0; i < layer.Count; i++)
                {
                    string literal = layer.Items[i].Key == null ? layer.Items[i].Literal : null;
                    if (literal != null && labels[i] != null && !string.Equals(labels[i].text, literal, StringComparison.Ordinal))
                        labels[i].text = literal;
                }
                return;
            }
            shownTextVersion = layer.Version;
            textStale = false;
            uint[] rgb = game.Def.Palette.Rgb;
            for (int i = 0; i < labels.Length; i++)
            {
                if (i >= layer.Count)
                {
                    if (labels[i] != null && labels[i].enabled) labels[i].enabled = false;
                    continue;
                }
                ref Shooter98GameTextItem t = ref layer.Items[i];
                // Labels are reused by index and created only the first time an index is needed.
                TextMeshProUGUI label = labels[i] ?? (labels[i] = NewLabel(i));
                label.enabled = true;
                bool large = t.Size == Shooter98GameTextSize.Large;
                float size = Shooter98GameTextItem.LineHeight(t.Size) * UnitsPerPixel;
                label.font = large ? titleFont : bodyFont;
                label.fontSizeMax = size;
                label.fontSize = size;
                // Large text may shrink to the normal line height; other text to 60% of its size.
                label.fontSizeMin = large ? Shooter98GameTextItem.LineHeight(Shooter98GameTextSize.Normal) * UnitsPerPixel : size * 0.6f;
                // Only items with a box width auto-size.
                label.enableAutoSizing = t.Width > 0;
                label.textWrappingMode = !large && t.Width > 0 ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
                uint hex = rgb[(int)t.Colour];
                // The palette entry holds 0xRRGGBB, for example 0x3366CC gives red 0x33, green
                // 0x66, blue 0xCC; alpha is always opaque.
                label.color = new Color32((byte)(hex >> 16), (byte)(hex >> 8), (byte)hex, 255);
                RectTransform rt = label.rectTransform;
                float pivotX = t.Align == Shooter98GameTextAlign.Left ? 0f : t.Align == Shooter98GameTextAlign.Centre ? 0.5f : 1f;
                rt.pivot = new Vector2(pivotX, 1f);
                // Page y grows downward while the label is anchored at the top left, so y is
                // negated.
                rt.anchoredPosition = new Vector2(t.X * UnitsPerPixel, -t.Y * UnitsPerPixel);
                // Without a box width the label spans the whole page width.
                float boxWidth = (t.Width > 0 ? t.Width : width) * UnitsPerPixel;
                // Unboxed and large items get one line with 20% leading; boxed items get Lines
                // lines, or 4 when Lines is not set.
                float boxHeight = large || t.Width <= 0 ? 1.2f * size
                    : (t.Lines > 0 ? t.Lines : 4) * size;
                rt.sizeDelta = new Vector2(boxWidth, boxHeight);
                label.alignment = t.Align == Shooter98GameTextAlign.Left ? TextAlignmentOptions.TopLeft
                    : t.Align == Shooter98GameTextAlign.Centre ? TextAlignmentOptions.Top : TextAlignmentOptions.TopRight;
                string text = Resolve(in t);
                // Text is assigned only when it differs, avoiding a TMP rebuild each layout.
                if (!string.Equals(label.text, text, StringComparison.Ordinal)) label.text = text;
            }
        }

        private TextMeshProUGUI NewLabel(int index)
        {
            // Labels are anchored at the top-left of the text root, matching page coordinates.
            RectTransform rt = CreateRect("Shooter98Text" + index.ToString(System.Globalization.CultureInfo.InvariantCulture), textRoot);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            TextMeshProUGUI label = rt.gameObject.AddComponent<TextMeshProUGUI>();
            label.raycastTarget = false;
            // Rich text is off so composed text is shown exactly as written.
            label.richText = false;
            label.extraPadding = false;
            label.overflowMode = TextOverflowModes.Overflow;
            return label;
        }

        private static string Resolve(in Shooter98GameTextItem t)
        {
            // A key names a localised line, formatted with up to two arguments. Anything else is
            // literal text the game composed itself.
            if (t.Key == null) return t.Literal ?? string.Empty;
            // With no arguments the line is looked up without formatting.
            if (t.Arg0.Kind == Shooter98GameTextArgKind.None && t.Arg1.Kind == Shooter98GameTextArgKind.None)
                return Loc.Get(t.Key);
            return Loc.Format(t.Key, Arg(in t.Arg0), Arg(in t.Arg1));
        }

        private static object Arg(in Shooter98GameTextArg a)
        {
            switch (a.Kind)
            {
                case Shooter98GameTextArgKind.Key: return Loc.Get(a.Text);
                case Shooter98GameTextArgKind.Int: return RegionalFormat.FormatInteger(a.Value, true, null);
                // Seconds shown as minutes and two-digit seconds, for example 125 becomes 2:05.
                case Shooter98GameTextArgKind.Time: return (a.Value / 60).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + (a.Value % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
                case Shooter98GameTextArgKind.Literal: return a.Text ?? string.Empty;
                default: return string.Empty;
            }
        }

        // The locale can change while the game is open: authored lines are resolved when the text
        // is laid out, so a language change marks the text stale and it is resolved again.
        private void BindLanguageChangedEvent()
        {
            // Subscribes once, and only when the game root exists; without it the text is not
            // refreshed on a language change.
            if (languageChangedSubscription != null || !InternetCafeGameRoot.HasInstance) return;
            languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ => textStale = true);
        }

        private void ClearLanguageChangedEvent()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
        }

        // — sound

        private void BuildSounds()
        {
            // Clips are matched to sound ids by clip name; the first clip for a name wins and
            // clips with no matching name are ignored.
            string[] names = game.Sounds.Names;
            clips = new AudioClip[names.Length];
            AudioClip[] pool = theme != null ? theme.SfxClips : null;
            for (int i = 0; pool != null && i < pool.Length; i++)
            {
                AudioClip clip = pool[i];
                int id = clip != null ? Array.IndexOf(names, clip.name) : -1;
                if (id >= 0 && clips[id] == null) clips[id] = clip;
            }

            // The holder is a child of the root, so the voices are destroyed with the view.
            GameObject holder = new GameObject("Shooter98Audio");
            holder.transform.SetParent(transform, false);
            voices = new AudioSource[VoiceCount];
            for (int i = 0; i < VoiceCount; i++)
            {
                AudioSource source = holder.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;
                // Fully 2D, so the volume does not depend on listener position.
                source.spatialBlend = 0f;
                source.outputAudioMixerGroup = theme != null ? theme.SfxGroup : null;
                voices[i] = source;
            }
        }

        private void PlaySounds()
        {
            Shooter98GameSoundBoard board = game.Sounds;
            // A closing view must not leave stale requests in the game that could be drained
            // later and play ghost sounds.
            if (closing)
            {
                board.Clear();
                return;
            }
            // Without a theme the base volume is 0.8.
            float volume = theme != null ? theme.EffectsVolume : 0.8f;
            for (int i = 0; i < board.Count && voices != null; i++)
            {
                Shooter98GameSoundRequest request = board.Requests[i];
                // Ids outside the clip table are treated as having no clip.
                AudioClip clip = request.Clip >= 0 && request.Clip < clips.Length ? clips[request.Clip] : null;
                if (clip == null) continue; // unrecorded or unwired effects stay silent
                AudioSource voice = voices[nextVoice];
                nextVoice = (nextVoice + 1) % voices.Length;
                voice.clip = clip;
                // Request volume is in thousandths: a base of 0.8 and 500 per mille give 0.4.
                voice.volume = volume * request.VolumePermille / 1000f;
                voice.Play();
                soundsPlayed++;
            }
            // Every request is dropped after draining, played or not.
            board.Clear();
        }

        private static RectTransform CreateRect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            return rt;
        }

        private static void Stretch(RectTransform rt)
        {
            // Makes the rect fill its parent exactly.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
    }
}
