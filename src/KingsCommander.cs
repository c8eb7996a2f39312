using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// The Original Kingdom's playable commander layer: selection, groups, the
    /// command card, and the place/target cursor modes.
    ///
    /// <para>This class owns no game rules and no fixed-point maths. It turns harness
    /// input into a serialisable <see cref="KingsSimCommand"/> through the simulation's
    /// own issuing helpers, and the simulation still decides the result.</para>
    /// </summary>
    public sealed partial class KingsCommander
    {
        /// <summary>Selection is capped at 32.</summary>
        public const int MaxSelection = 32;
        /// <summary>
        /// Ten groups are kept, but only digits 1 to 9 reach them.
        /// </summary>
        public const int GroupCount = 10;

        /// <summary>Screen-edge scrolling band, in pixels.</summary>
        public const int EdgeBand = 4;
        /// <summary>Keyboard and edge scroll speed, in pixels per second.</summary>
        public const int ScrollPxPerSecond = 480;
        /// <summary>Drag distance before a left-click becomes a box select.</summary>
        public const int DragThreshold = 4;
        /// <summary>Two left-clicks within this time count as a double click.</summary>
        public const float DoubleClickSeconds = 0.35f;
        public const float GroupDoubleTapSeconds = 0.4f;
        /// <summary>How long a rejection or notice stays readable over the view.</summary>
        public const float MessageSeconds = 2.5f;
        /// <summary>How long a move or gather waypoint marker lingers at its destination.</summary>
        public const float MarkerSeconds = 0.45f;
        private static int ScreenW { get { return KingsBlitter.Width; } }
        private const int ScreenH = 480;
        private const int Tile = 16;

        public readonly KingsSim Sim;
        public readonly KingsSimView View;
        public readonly int Player;

        /// <summary>
        /// When set, the commands the shareware original withheld are not offered.
        /// </summary>
        public bool Shareware;

        /// <summary>
        /// While set, no input is consumed: no pointer, key or scroll reaches the
        /// world. Used while a panel is held over the view, so it cannot pan the
        /// camera or move the selection underneath it.
        /// </summary>
        public bool InputBlocked;

        /// <summary>
        /// Sound presentation of commands and selection. A null hook leaves the
        /// commander silent.
        /// </summary>
        private IKingsSoundHook sounds;

        // --- Selection -----------------------------------------------------------

        private readonly int[] selection = new int[32];
        /// <summary>
        /// The selection array is sized to MaxSelection, and selectionCount never exceeds it.
        /// </summary>
        private int selectionCount;
        private SelectionKind selectionKind;

        private readonly int[][] groups = new int[10][];
        private readonly int[] groupSize = new int[10];
        /// <summary>
        /// These are scratch buffers shared by group recall, orders and placement. Nothing in them
        /// survives from one call to the next.
        /// </summary>
        private readonly int[] bufferA = new int[32];
        private readonly int[] bufferB = new int[32];

        private enum SelectionKind : byte { None, Units, Buildings, Foreign }

        // --- Command card --------------------------------------------------------

        private readonly KingsCommandSlot[] card = new KingsCommandSlot[9];

        public const int CancelSlot = 6;
        public const char CancelHotkey = 'C';
        public const int RallySlot = 7;
        public const char RallyHotkey = 'R';
        public const char AttackHotkey = 'T';
        public const char StopHotkey = 'P';
        public const char DeliverHotkey = 'E';

        // --- Pointer -------------------------------------------------------------

        private int pointerX;
        private int pointerY;
        private bool pointerInside;

        private enum PressKind : byte { None, World, Minimap }
        private PressKind press;
        private int pressX;
        private int pressY;
        private bool pressShift;
        private bool dragging;

        /// <summary>Set when a button press already activated, so the same frame's letter does not re-fire it.</summary>
        private bool slotPressedThisFrame;

        private float clock;
        /// <summary>
        /// Starting ten seconds back means the first click can never count as a double click.
        /// </summary>
        private float lastClickTime = -10f;
        private int lastClickId;
        private int lastGroup = -1;
        private float lastGroupTime = -10f;

        // --- Camera --------------------------------------------------------------

        private float scrollRestX;
        private float scrollRestY;

        // --- Modes ---------------------------------------------------------------

        public SpaceRtsCommanderMode Mode { get; private set; }
        private SpaceRtsBuildingKind placeKind;
        private int placeTileX;
        private int placeTileY;
        private bool placeValid;

        // --- Messages and markers ------------------------------------------------

        private SpaceRtsMarkerKind markerKind;
        private int markerX;
        private int markerY;
        private float markerTime;

        /// <summary>The most recent command the simulation answered, whether accepted or refused.</summary>
        public SpaceRtsSimCommandKind LastCommandKind { get; private set; }
        public KingsCommandResult LastCommandResult { get; private set; }

        /// <summary>Counts every command issued, accepted or refused.</summary>
        public int CommandSerial { get; private set; }

        private KingsCommandResult messageResult;
        private bool messageCrowned;
        private int messageSerial;
        private float messageTime;

        // --- Accessors for harnesses and the presentation layer ------------------

        public int SelectionCount { get { return selectionCount; } }
        public int SelectionId(int index) { return selection[index]; }
        public bool SelectionIsOwn
        {
            get
            {
                return selectionKind == SelectionKind.Units ||
                       selectionKind == SelectionKind.Buildings;
            }
        }
        public int GroupSize(int group)
        {
            if (group < 0 || group >= GroupCount) return 0;
            return groupSize[group];
        }
        public int CameraX { get { return View.Scene.CameraX; } }
        public int CameraY { get { return View.Scene.CameraY; } }
        public int PointerX { get { return pointerX; } }
        public int PointerY { get { return pointerY; } }
        public bool IsDragging { get { return press == PressKind.World && dragging; } }
        public KingsCommandResult MessageResult { get { return messageResult; } }
        public bool MessageIsCrowned { get { return messageCrowned; } }
        public int MessageSerial { get { return messageSerial; } }
        /// <summary>
        /// messageSerial &gt; 0 keeps the message hidden until the first rejection.
        /// </summary>
        public bool HasMessage { get { return messageTime > 0f && messageSerial > 0; } }
        public SpaceRtsBuildingKind PlaceKind { get { return placeKind; } }
        public int PlaceTileX { get { return placeTileX; } }
        public int PlaceTileY { get { return placeTileY; } }
        public bool PlacementValid { get { return placeValid; } }
        /// <summary>
        /// An expired marker reads as None, though markerKind keeps its last value.
        /// </summary>
        public SpaceRtsMarkerKind MarkerKind { get { return markerTime > 0f ? markerKind : SpaceRtsMarkerKind.None; } }

        public KingsCommandSlot CardSlot(int slot)
        {
            // The card is refreshed on every read, so a caller never sees a stale slot.
            RefreshCard();
            return card[slot];
        }

        /// <summary>
        /// The slot whose tooltip is showing now: the slot under the pointer when there is
        /// one, otherwise a slot still pressed. -1 when the pointer hovers nothing
        /// and nothing is pressed.
        /// </summary>
        public int TooltipSlot
        {
            get
            {
                if (InputBlocked) return -1;
                RefreshCard();
                // If the hovered slot is empty, the tooltip falls back to any pressed slot.
                int hovered = pointerInside ? CardSlotAt(pointerX, pointerY) : -1;
                if (hovered >= 0 && card[hovered].Command != KingsCommand.None)
                    return hovered;
                for (int s = 0; s < card.Length; s++)
                    if (card[s].Command != KingsCommand.None && card[s].Pressed)
                        return s;
                return -1;
            }
        }

        /// <summary>The research a card command starts, or None.</summary>
        public static KingsProduct ResearchProduct(KingsCommand command)
        {
            switch (command)
            {
                case KingsCommand.Coronation:     return KingsProduct.Coronation;
                case KingsCommand.UpgradeWeapons: return KingsProduct.UpgradeWeapons;
                case KingsCommand.UpgradeArmour:  return KingsProduct.UpgradeArmour;
                default: return KingsProduct.None;
            }
        }

        // --- Activity clock ------------------------------------------------------

        /// <summary>World ticks with no command input since the last one.</summary>
        private int ticksSinceActivity = int.MaxValue;
        /// <summary>
        /// 900 ticks is 45 seconds at the 20 ticks a second that ActiveSeconds divides by.
        /// ticksSinceActivity starts at int.MaxValue, so there is no activity until the first
        /// input.
        /// </summary>
        public const int ActiveWindowTicks = 900;

        public KingsCommander(KingsSim sim, KingsSimView view, int player,
                              IKingsSoundHook soundHook = null)
        {
            // A null sim or view throws at once; a null sound hook becomes the silent one.
            Sim = sim ?? throw new ArgumentNullException("sim");
            View = view ?? throw new ArgumentNullException("view");
            Player = player;
            sounds = soundHook ?? KingsSilentSounds.Instance;
            // Every group is sized to MaxSelection up front, so assigning a group never allocates.
            for (int g = 0; g < GroupCount; g++) groups[g] = new int[MaxSelection];
        }

        /// <summary>
        /// Route command sound through a hook. Null selects the silent recorder, so
        /// harnesses and headless runs always have something valid to call.
        /// </summary>
        public void SetSoundHook(IKingsSoundHook hook)
        {
            sounds = hook ?? KingsSilentSounds.Instance;
        }

        /// <summary>Ticks of active play observed.</summary>
        public int ActiveTicks { get; private set; }
        /// <summary>Active play in whole seconds.</summary>
        public int ActiveSeconds { get { return ActiveTicks / 20; } }

        /// <summary>Note command input; the activity clock and idle state depend on it.</summary>
        public void NoteActivity() { ticksSinceActivity = 0; }

        /// <summary>Whether a screen point lies on the world view: below the top bar and
        /// above the console's profile at that column.</summary>
        public static bool InWorld(int x, int y)
        {
            // Rows above 16 belong to the top bar, matching the 16-row offset in ScreenToWorld.
            return y >= 16 && y < KingsConsole.ProfileTop(x) && x >= 0 && x < ScreenW;
        }

        // --- Coordinates ---------------------------------------------------------

        public void ScreenToWorld(int sx, int sy, out int wx, out int wy)
        {
            // Screen row 16 is world row CameraY. With the camera at (100, 200), screen (10, 16)
            // is world (110, 200).
            wx = sx + View.Scene.CameraX;
            wy = sy - 16 + View.Scene.CameraY;
        }

        public void WorldToScreen(int wx, int wy, out int sx, out int sy)
        {
            sx = wx - View.Scene.CameraX;
            sy = wy - View.Scene.CameraY + 16;
        }

        /// <summary>
        /// Minimap pixel to world position, or false outside the drawn map. The map is
        /// drawn scaled to its longer side, so the shorter side is letterboxed.
        /// </summary>
        public bool MinimapToWorld(int sx, int sy, out int wx, out int wy)
        {
            int x0, y0, w, h;
            MinimapRect(out x0, out y0, out w, out h);
            wx = wy = 0;
            if (sx < x0 || sy < y0 || sx >= x0 + w || sy >= y0 + h) return false;
            // sx - x0 lies between 0 and w - 1, so the result stays between 0 and PixelWidth - 1.
            wx = (sx - x0) * View.Map.PixelWidth / w;
            wy = (sy - y0) * View.Map.PixelHeight / h;
            return true;
        }

        public void WorldToMinimap(int wx, int wy, out int sx, out int sy)
        {
            int x0, y0, w, h;
            MinimapRect(out x0, out y0, out w, out h);
            sx = x0 + wx * w / View.Map.PixelWidth;
            sy = y0 + wy * h / View.Map.PixelHeight;
        }

        private void MinimapRect(out int x0, out int y0, out int w, out int h)
        {
            int mw = View.Map.Width;
            int mh = View.Map.Height;
            int span = Math.Max(mw, mh);
            // The map is scaled into a 112-pixel square by its longer side. A 64 by 32 tile map
            // gives w 112 and h 56, so y0 is 355 + 28 and the strips above and below stay empty.
            w = mw * 112 / span;
            h = mh * 112 / span;
            x0 = KingsConsole.MiniX + (112 - w) / 2;
            y0 = 355 + (112 - h) / 2;
        }

        /// <summary>The 3x3 command slot under a screen point, or -1.</summary>
        public static int CardSlotAt(int x, int y)
        {
            // Each button is 40 by 30 pixels, and the first slot that contains the point wins.
            for (int s = 0; s < 9; s++)
            {
                int sx, sy;
                KingsConsole.ButtonRect(s, out sx, out sy);
                if (x >= sx && y >= sy &&
                    x < sx + 40 && y < sy + 30)
                    return s;
            }
            return -1;
        }

        // --- Input ---------------------------------------------------------------

        /// <summary>Apply one frame's harness input; dt is the wall time it represents.</summary>
        public void Feed(in KingsInputFrame f, float dt)
        {
            // Timers run down even while input is blocked, so a message or marker does not outlive
            // a panel.
            clock += dt;
            if (messageTime > 0f) messageTime -= dt;
            if (markerTime > 0f) markerTime -= dt;
            slotPressedThisFrame = false;

            if (InputBlocked)
            {
                // The panel owns the frame: no scroll, no pointer, no button. The
                // press is dropped outright rather than deferred -- a click made while
                // the panel is open must not fire when it closes.
                ResetPointer();
                return;
            }

            // Command input only. Scrolling does not count as activity here.
            if (f.LeftDown || f.RightDown || f.Letters != 0 || f.Digits != 0)
                NoteActivity();

            // The pointer moves first, so this frame's press and release use this frame's
            // position.
            PointerMove(f.X, f.Y, f.Inside);
            // Buttons are handled before letters, so slotPressedThisFrame can stop a letter from
            // re-firing a slot just clicked.
            if (f.LeftDown) LeftDown(f.Shift);
            if (f.RightDown) RightDown();

            // A letter is a command hotkey only when Ctrl is not held and no button
            // already fired this frame.
            if (f.Letters != 0 && !f.Ctrl && !slotPressedThisFrame)
            {
                for (int i = 0; i < 26; i++)
                {
                    if ((f.Letters & (1 << i)) == 0) continue;
                    // Letters are tried from A upward and stop at the first that fires, so at most
                    // one hotkey acts per frame.
                    if (Letter((char)('A' + i))) break;
                }
            }
            // Digits 1 to 9 are bits 1 to 9. Every digit down this frame is applied in ascending
            // order, so with several held the highest one ends up recalled.
            if (f.Digits != 0)
                for (int d = 1; d <= 9; d++)
                    if ((f.Digits & (1 << d)) != 0) Digit(d, f.Shift, f.Ctrl);

            // Release is handled after press, so a press and release in the same frame still
            // completes a click.
            if (f.LeftUp) LeftUp(f.Shift);
            // Scrolling runs last, so a minimap press that began this frame already suppresses
            // edge scrolling.
            Scroll(f.ScrollX, f.ScrollY, dt);
        }

        /// <summary>
        /// Forget any half-finished click on the world, so releasing a button afterwards
        /// cannot complete a click that was started elsewhere.
        /// </summary>
        public void ResetPointer()
        {
            press = PressKind.None;
            dragging = false;
        }

        public void PointerMove(int x, int y, bool inside)
        {
            pointerX = Clamp(x, 0, ScreenW - 1);
            pointerY = Clamp(y, 0, ScreenH - 1);
            pointerInside = inside;

            // The drag test is in screen pixels and strict: moving 5 pixels along either axis
            // starts a drag, 4 does not.
            if (press == PressKind.World && !dragging)
            {
                // Movement under the drag threshold is still a click, so jitter never becomes a second order.
                if (Math.Abs(pointerX - pressX) > DragThreshold ||
                    Math.Abs(pointerY - pressY) > DragThreshold)
                    dragging = true;
            }
            // A press that began on the minimap keeps panning while it is held.
            int wx, wy;
            // MinimapToWorld fails once the pointer leaves the drawn map, so the view stops
            // following until the pointer returns.
            if (press == PressKind.Minimap && MinimapToWorld(pointerX, pointerY, out wx, out wy))
                View.CentreOn(wx, wy);
        }

        public void LeftDown(bool shift)
        {
            if (InputBlocked || !pointerInside) return;

            // The card is tested before the minimap and the world, so a button always wins over
            // whatever lies under it.
            int slot = CardSlotAt(pointerX, pointerY);
            if (slot >= 0)
            {
                // The command fires on press.
                RefreshCard();
                if (card[slot].Command != KingsCommand.None) PressSlot(slot);
                return;
            }

            int wx, wy;
            // The minimap is checked before the world view.
            if (MinimapToWorld(pointerX, pointerY, out wx, out wy))
            {
                // A target mode resolves from the minimap with no picked entity, so it always acts
                // on the point. In Place mode a minimap click does nothing.
                if (IsTargetMode(Mode))
                    ExecuteTarget(wx, wy, 0);
                else if (Mode != SpaceRtsCommanderMode.Place)
                {
                    press = PressKind.Minimap;
                    View.CentreOn(wx, wy);
                }
                return;
            }

            if (!InWorld(pointerX, pointerY)) return;
            int sx, sy;
            ScreenToWorld(pointerX, pointerY, out sx, out sy);

            if (Mode == SpaceRtsCommanderMode.Place) { TryPlace(); return; }
            if (IsTargetMode(Mode))
            {
                ExecuteTarget(sx, sy, Pick(sx, sy));
                return;
            }

            // Nothing is selected yet. LeftUp chooses between a click and a box depending on
            // whether the pointer passed the drag threshold.
            press = PressKind.World;
            pressX = pointerX;
            pressY = pointerY;
            pressShift = shift;
            dragging = false;
        }

        public void LeftUp(bool shift)
        {
            if (press == PressKind.World && !InputBlocked)
            {
                // Shift held at either press or release makes the selection additive.
                if (dragging) BoxSelect(shift || pressShift);
                else ClickSelect(shift || pressShift);
            }
            press = PressKind.None;
            dragging = false;
        }

        /// <summary>
        /// The secondary button cancels a place or target mode; otherwise it issues the
        /// smart order at the minimap or world point under the pointer.
        /// </summary>
        public void RightDown()
        {
            if (InputBlocked || !pointerInside) return;
            // A pending world press is dropped, so the later left release does not select
            // anything.
            if (press == PressKind.World) { press = PressKind.None; dragging = false; }

            if (Mode == SpaceRtsCommanderMode.Place || IsTargetMode(Mode)) { CancelMode(); return; }

            // Pointing at a command button never issues an order.
            if (CardSlotAt(pointerX, pointerY) >= 0) return;
            int wx, wy;
            if (MinimapToWorld(pointerX, pointerY, out wx, out wy)) { SmartOrder(wx, wy, 0); return; }

            if (!InWorld(pointerX, pointerY)) return;
            int sx, sy;
            ScreenToWorld(pointerX, pointerY, out sx, out sy);
            SmartOrder(sx, sy, Pick(sx, sy));
        }

        /// <summary>
        /// A command letter. Returns whether one fired.
        /// </summary>
        public bool Letter(char letter)
        {
            if (InputBlocked) return false;
            char key = char.ToUpperInvariant(letter);
            RefreshCard();
            // The first slot with a matching hotkey fires, and hotkeys are compared in upper case.
            for (int s = 0; s < card.Length; s++)
                if (card[s].Command != KingsCommand.None && card[s].Hotkey == key)
                {
                    PressSlot(s);
                    return true;
                }
            return false;
        }

        public void Digit(int digit, bool shift, bool ctrl)
        {
            if (InputBlocked) return;
            // Only digits 1 to 9 reach a group, so group 0 of the ten is never used.
            if (digit < 1 || digit > 9) return;
            if (ctrl)
            {
                // Assignment replaces the group with the whole current selection.
                if (SelectionIsOwn && selectionCount > 0)
                {
                    // Groups hold MaxSelection entries and the selection never exceeds that, so
                    // the copy always fits. Stale entries are kept here and filtered only on
                    // recall.
                    Array.Copy(selection, 0, groups[digit], 0, selectionCount);
                    groupSize[digit] = selectionCount;
                }
                return;
            }

            // A recalled group may have lost everything.
            KingsCommander.SelectionKind dead;
            int n = AliveGroup(digit, bufferA, out dead);
            // A group with nothing left alive and owned leaves the current selection untouched.
            if (n == 0) return;

            // Buildings append only when the group's first building has the same type as the
            // current first one. Otherwise the group replaces the selection.
            if (shift && selectionKind == dead)
            {
                // Holding Shift appends rather than replacing, for the same kind only.
                if (dead == SelectionKind.Units || SameBuildingKind(selection[0], bufferA[0]))
                {
                    for (int i = 0; i < n; i++) AddToSelection(bufferA[i]);
                    SelectionChanged();
                    return;
                }
            }

            // SetSelection also leaves any place or target mode.
            SetSelection(bufferA, n, dead);
            // Two presses of the same digit within 0.4 s centre the view. With lastGroup starting
            // at -1, the first recall never does.
            if (lastGroup == digit && clock - lastGroupTime <= GroupDoubleTapSeconds)
                CentreOnSelection();
            lastGroup = digit;
            lastGroupTime = clock;
        }

        /// <summary>Escape backs out of Place back to the build menu, then out of it.</summary>
        public bool CancelMode()
        {
            if (Mode == SpaceRtsCommanderMode.Normal) return false;
            // From Place the mode returns to the build menu rather than to Normal, so backing out
            // fully takes two presses. Normal returns false because there is nothing to back out
            // of.
            Mode = Mode == SpaceRtsCommanderMode.Place
                ? SpaceRtsCommanderMode.BuildMenu : SpaceRtsCommanderMode.Normal;
            placeValid = false;
            return true;
        }

        /// <summary>Arrow keys pan even while the mouse is outside the map.</summary>
        public void Scroll(int arrowsX, int arrowsY, float dt)
        {
            int dx = Clamp(arrowsX, -1, 1);
            int dy = Clamp(arrowsY, -1, 1);
            // Edge scrolling overrides the arrow key on that axis. It is off while a minimap press
            // is panning the view.
            if (pointerInside && press != PressKind.Minimap && !InputBlocked)
            {
                if (pointerX < EdgeBand) dx = -1;
                else if (pointerX >= ScreenW - EdgeBand) dx = 1;
                if (pointerY < EdgeBand) dy = -1;
                else if (pointerY >= ScreenH - EdgeBand) dy = 1;
            }
            int stepX = ScrollStep(dx, ref scrollRestX, dt);
            int stepY = ScrollStep(dy, ref scrollRestY, dt);
            if (stepX == 0 && stepY == 0) return;

            KingsScene scene = View.Scene;
            int oldX = scene.CameraX;
            int oldY = scene.CameraY;
            scene.CameraX += stepX;
            scene.CameraY += stepY;
            View.Map.ClampCamera(ref scene.CameraX, ref scene.CameraY,
                                 KingsConsole.ViewWidth,
                                 356);
            // Only movement that survives the map clamp counts as activity, so scrolling held
            // against the map edge does not.
            if (scene.CameraX != oldX || scene.CameraY != oldY) NoteActivity();
        }

        private static int ScrollStep(int dir, ref float rest, float dt)
        {
            // Releasing a direction drops the carried fraction, so the next scroll starts from a
            // whole pixel.
            if (dir == 0) { rest = 0f; return 0; }
            // Fractional pixels carry over between frames, so scroll speed does not depend on
            // frame rate. At 480 px/s and 144 frames a second, each frame adds 3.33, steps 3 and
            // keeps 0.33. The cast truncates toward zero, so a leftward remainder stays negative.
            rest += dir * ScrollPxPerSecond * dt;
            int step = (int)rest;
            rest -= step;
            return step;
        }

        // --- Scene publication ---------------------------------------------------

        /// <summary>
        /// Copy the derived command card into the scene, and resolve whatever temporary
        /// placement ghost the pointer is showing.
        /// </summary>
        public void ApplyToScene()
        {
            KingsScene scene = View.Scene;
            RefreshCard();
            for (int s = 0; s < card.Length; s++) scene.Console.Card[s] = card[s];

            scene.DragBox = IsDragging;
            if (scene.DragBox)
            {
                scene.DragX0 = pressX;
                // The box's rows are held between 16 and 371.
                scene.DragY0 = Clamp(pressY, 16, 371);
                scene.DragX1 = pointerX;
                scene.DragY1 = Clamp(pointerY, 16, 371);
            }

            // The ghost is a temporary scene object sized from the placement mode, never
            // an edit to a saved building.
            if (Mode == SpaceRtsCommanderMode.Place)
            {
                UpdatePlacement();
                // The ghost is skipped once the scene holds 256 objects.
                if (InWorld(pointerX, pointerY) && scene.ObjectCount < 256)
                {
                    var race = Sim.Player(Player).Faction;
                    KingsSceneObject ghost = scene.AddBuilding(race, Player, placeKind,
                        placeTileX, placeTileY, 0);
                    ghost.Ghost = true;
                }
            }
        }

        /// <summary>
        /// Overlays drawn over the world view: the waypoint markers and the placement
        /// grid. None of this is stored.
        /// </summary>
        public void DrawOverlay(KingsBlitter b, int tick)
        {
            // Drawing is clipped to the world view, so markers near its edge do not spill outside
            // it.
            b.SetClip(0, 16, KingsConsole.ViewWidth, 330);

            if (Mode == SpaceRtsCommanderMode.Place && InWorld(pointerX, pointerY))
                DrawPlacementGrid(b, tick);

            if (markerTime > 0f)
            {
                // The marker shrinks in three steps. markerTime runs from 0.45 down to 0, so phase
                // goes 0, 1, 2 and the radius goes 7, 5, 3. The clamp holds phase at 2 at the last
                // instant.
                int phase = Clamp((int)((MarkerSeconds - markerTime) * 3f / MarkerSeconds), 0, 2);
                int r = 7 - phase * 2;
                int cx, cy;
                WorldToScreen(markerX, markerY, out cx, out cy);
                byte c = markerKind == SpaceRtsMarkerKind.Attack ? MarkerAttack
                       : (markerKind == SpaceRtsMarkerKind.Gather ? MarkerGather
                       : (markerKind == SpaceRtsMarkerKind.Rally ? MarkerRally : MarkerMove));
                // The diamond is about half as tall as it is wide: a radius of 7 gives a
                // half-height of 4.
                int d = r / 2 + 1;
                b.Line(cx, cy - d, cx + r, cy, c);
                b.Line(cx + r, cy, cx, cy + d, c);
                b.Line(cx, cy + d, cx - r, cy, c);
                b.Line(cx - r, cy, cx, cy - d, c);
            }

            b.ResetClip();
        }

        private void DrawPlacementGrid(KingsBlitter b, int tick)
        {
            var race = Sim.Player(Player).Faction;
            int fp = KingsSimStats.Building(race, placeKind).Footprint;

            // The whole footprint is shown, not just the anchor tile. Each tile is
            // judged on its own, and blocked or unseen tiles are stippled.
            KingsSimGrid g = Sim.Grid;
            KingsFog fog = Sim.Vision(Player);
            int lv = g.Level(placeTileX, placeTileY);
            for (int ty = placeTileY; ty < placeTileY + fp; ty++)
            {
                for (int tx = placeTileX; tx < placeTileX + fp; tx++)
                {
                    bool ok = TilePlaceable(g, fog, tx, ty, lv);
                    int sx, sy;
                    WorldToScreen(tx * Tile, ty * Tile,
                                  out sx, out sy);
                    // tick & 1 alternates the stipple pattern every tick.
                    if (!ok)
                        b.StippleRect(sx + 1, sy + 1, 14, 14, GridBad, tick & 1);
                    b.RectOutline(sx, sy, Tile, Tile,
                                  ok ? GridOk : GridBad);
                }
            }
        }

        private static bool TilePlaceable(KingsSimGrid g, KingsFog fog, int tx, int ty, int level)
        {
            // An out-of-bounds or never-explored tile is refused before the flags are read, so idx
            // is always in range.
            if (!g.InBounds(tx, ty) || fog.Get(tx, ty) == 0) return false;
            int idx = ty * g.Width + tx;
            byte f = g.Flags[idx];
            // A tile must have bit 0 set, bits 2 and 3 clear, no occupant, and the same level as
            // the anchor tile.
            return (f & 1) != 0
                && (f & 12) == 0
                && g.Occupant[idx] == 0
                && g.Level(tx, ty) == level;
        }

        // --- Software cursor -----------------------------------------------------

        /// <summary>The cursor is software, drawn over the view.</summary>
        public KingsCursorKind CursorKind
        {
            get
            {
                if (!pointerInside || InputBlocked) return KingsCursorKind.None;
                // Anywhere outside the world or on a button shows the plain sword; only
                // TargetAttack turns it red there.
                bool overConsole = !InWorld(pointerX, pointerY) || CardSlotAt(pointerX, pointerY) >= 0;
                if (overConsole)
                    return Mode == SpaceRtsCommanderMode.TargetAttack ? KingsCursorKind.SwordRed : KingsCursorKind.Sword;
                if (Mode == SpaceRtsCommanderMode.Place) return KingsCursorKind.Placement;
                if (Mode == SpaceRtsCommanderMode.TargetAttack) return KingsCursorKind.SwordRed;
                int sx, sy;
                ScreenToWorld(pointerX, pointerY, out sx, out sy);
                int world = Pick(sx, sy);
                if (world != 0 && KingsSim.IsCrystalId(world))
                {
                    // Axe over wood, pick over any other resource.
                    int ri;
                    return Sim.TryGetNode(world, out ri) && Sim.Node(ri).Kind == KingsResource.Wood
                        ? KingsCursorKind.Axe : KingsCursorKind.Pick;
                }
                int ti;
                // The cursor turns red only when units are selected and the pointed entity belongs
                // to another player.
                if (world != 0 && selectionKind == SelectionKind.Units && Sim.TryGetSlot(world, out ti)
                    && Sim.Entity(ti).Owner != Player)
                    return KingsCursorKind.SwordRed;
                return KingsCursorKind.Sword;
            }
        }

        public void DrawCursor(KingsBlitter b)
        {
            KingsCursorKind kind = CursorKind;
            if (kind == KingsCursorKind.None || kind == KingsCursorKind.Placement) return;
            // The mask is drawn with its top-left corner at the pointer.
            b.ResetClip();
            DrawCursorSprite(b, kind, pointerX, pointerY);
        }

        /// <summary>
        /// One 16x16 cursor-kind mask, top-left corner at (x, y).
        /// </summary>
        public static void DrawCursorSprite(KingsBlitter b, KingsCursorKind kind, int x, int y)
        {
            byte[] art = CursorPixels(kind);
            if (art == null) return;
            for (int i = 0; i < CursorSize * CursorSize; i++)
                if (art[i] != 0) b.Put(x + i % CursorSize, y + i / CursorSize, art[i]);
        }

        // Built once: a 16x16 byte mask per kind (0 = transparent).
        public const int CursorSize = 16;
        private static byte[][] cursorArt;

        private static byte[] CursorPixels(KingsCursorKind kind)
        {
            // The masks are built on first use. Only kinds 1 to 4 get a mask, so any other value,
            // including 0, draws nothing.
            if (cursorArt == null)
            {
                cursorArt = new byte[6][];
                for (int k = 1; k <= 4; k++) cursorArt[k] = BuildCursor((KingsCursorKind)k);
            }
            int k2 = (byte)kind;
            return (k2 > 0 && k2 < cursorArt.Length) ? cursorArt[k2] : null;
        }

        /// <summary>
        /// Cursor masks: each kind draws a diagonal pixel silhouette, then a dark
        /// outline walks around it.
        /// </summary>
        private static byte[] BuildCursor(KingsCursorKind kind)
        {
            var art = new byte[CursorSize * CursorSize];
            // Palette ramps for the main body, the guard and the grip.
            int mainRamp = 1, guardRamp = 4, gripRamp = 2;
            int bladeRamp = kind == KingsCursorKind.SwordRed ? 8 : mainRamp;

            for (int y = 0; y < CursorSize; y++)
            for (int x = 0; x < CursorSize; x++)
            {
                // u runs along the main diagonal and v across it, so each shape lies at 45
                // degrees. Small u is the top-left, where the pointer sits.
                int u = x + y, v = x - y;
                byte px = 0;
                switch (kind)
                {
                    case KingsCursorKind.Sword:   // Diagonal blade, crossguard and grip.
                    case KingsCursorKind.SwordRed:
                        if (u <= 18 && (v == 0 || v == 1))
                            px = v == 1 ? KingsPalette.RampIndex(bladeRamp, kind == KingsCursorKind.SwordRed ? 6 : 28)
                                        : KingsPalette.RampIndex(bladeRamp, kind == KingsCursorKind.SwordRed ? 3 : 18);
                        else if ((u == 19 || u == 20) && v >= -5 && v <= 6)
                            px = KingsPalette.RampIndex(guardRamp, u == 19 ? 13 : 9);   // crossguard
                        else if (u >= 21 && u <= 25 && (v == 0 || v == 1))
                            px = KingsPalette.RampIndex(gripRamp, v == 1 ? 8 : 5);      // grip
                        else if (u >= 26 && u <= 28 && v >= -1 && v <= 2)
                            px = KingsPalette.RampIndex(guardRamp, u == 26 ? 12 : 8);   // pommel
                        break;
                    case KingsCursorKind.Axe:     // Diagonal haft with a blade across its upper half.
                    {
                        // c is the distance to one side of the haft. The blade is the triangle
                        // bounded by c <= u - 1 and c <= 13 - u.
                        int c = -v;
                        if (u >= 2 && u <= 11 && c >= 1 && c <= 6
                            && c <= u - 1 && c <= 13 - u)
                            px = c >= 5 || c >= u - 2 ? KingsPalette.RampIndex(mainRamp, 28)
                                                      : KingsPalette.RampIndex(mainRamp, 14);
                        else if (u >= 5 && u <= 8 && (v == 2 || v == 3))
                            px = KingsPalette.RampIndex(mainRamp, 10);                 // blade edge
                        else if (u >= 1 && u <= 28 && (v == 0 || v == 1))
                            px = KingsPalette.RampIndex(gripRamp, v == 1 ? 9 : 5);      // haft
                        break;
                    }
                    case KingsCursorKind.Pick:    // Arching beam with a point at each end.
                    {
                        // d folds v evenly around the two-pixel handle, and n grows with d
                        // squared, so the beam bends at both ends. d of 0 gives u 5, and d of 7
                        // gives u 9.
                        int d = v < 0 ? -v : v - 1;
                        int n = 5 + d * d / 12;
                        if (d <= 7 && (u == n || u == n + 1) && v >= -7 && v <= 8)
                            px = u == n ? KingsPalette.RampIndex(mainRamp, 26)
                                        : KingsPalette.RampIndex(mainRamp, 12);
                        else if (u >= 4 && u <= 28 && (v == 0 || v == 1))
                            px = KingsPalette.RampIndex(gripRamp, v == 1 ? 9 : 5);      // handle
                        break;
                    }
                }
                art[y * CursorSize + x] = px;
            }

            // A transparent cell next to the shape becomes outline.
            byte ink = KingsPalette.RampIndex(0, 1);
            // Edges are read from the untouched art and written to the copy, so outline pixels
            // never create more outline.
            var result = (byte[])art.Clone();
            for (int y = 0; y < CursorSize; y++)
                for (int x = 0; x < CursorSize; x++)
                {
                    if (art[y * CursorSize + x] != 0) continue;
                    bool edge = (x > 0 && art[y * CursorSize + x - 1] != 0)
                             || (x < CursorSize - 1 && art[y * CursorSize + x + 1] != 0)
                             || (y > 0 && art[(y - 1) * CursorSize + x] != 0)
                             || (y < CursorSize - 1 && art[(y + 1) * CursorSize + x] != 0);
                    if (edge) result[y * CursorSize + x] = ink;
                }
            return result;
        }

        // --- Internals -----------------------------------------------------------

        /// <summary>Apply the selection cap and record its kind. An empty set leaves the kind None.</summary>
        private void SetSelection(int[] ids, int count, SelectionKind kind)
        {
            // Counts past MaxSelection are cut, keeping the first 32 ids.
            selectionCount = Math.Min(count, MaxSelection);
            Array.Copy(ids, selection, selectionCount);
            selectionKind = selectionCount > 0 ? kind : SelectionKind.None;
            SelectionChanged();
        }

        private void ClearSelection()
        {
            // Clearing an already empty selection does nothing, so no sound plays and the mode is
            // not reset.
            if (selectionCount == 0) return;
            selectionCount = 0;
            selectionKind = SelectionKind.None;
            SelectionChanged();
        }

        private void AddToSelection(int id)
        {
            // Duplicates are ignored and ids past the cap are dropped without notice. The caller
            // must call SelectionChanged.
            for (int i = 0; i < selectionCount; i++)
                if (selection[i] == id) return;
            if (selectionCount < MaxSelection) selection[selectionCount++] = id;
        }

        private bool RemoveFromSelection(int id)
        {
            // Removal keeps the remaining ids in order. It does not call SelectionChanged.
            for (int i = 0; i < selectionCount; i++)
                if (selection[i] == id)
                {
                    Array.Copy(selection, i + 1, selection, i, selectionCount - i - 1);
                    selectionCount--;
                    return true;
                }
            return false;
        }

        private void SelectionChanged()
        {
            NoteActivity();
            // A pending mode does not survive a change of the selection it was entered with.
            Mode = SpaceRtsCommanderMode.Normal;
            placeValid = false;
            View.SetSelection(selection, selectionCount);
            sounds.SelectionChanged(selectionCount);
        }

        private bool SameBuildingKind(int idA, int idB)
        {
            int a, b;
            return Sim.TryGetSlot(idA, out a) && Sim.TryGetSlot(idB, out b)
                && Sim.Entity(a).Class == SpaceRtsEntityClass.Building
                && Sim.Entity(b).Class == SpaceRtsEntityClass.Building
                && Sim.Entity(a).Building == Sim.Entity(b).Building;
        }

        /// <summary>A building is targetable once identified; a unit only while lit.</summary>
        private bool IsVisibleForeign(in KingsEntity e)
        {
            if (e.Class == SpaceRtsEntityClass.Building) return Sim.CanTarget(Player, e.Id);
            // A unit is judged by the fog value of its tile, and only the value 2 counts.
            return Sim.Vision(Player).Get(KingsFx.ToTile(e.X), KingsFx.ToTile(e.Y)) == 2;
        }

        /// <summary>Copy a group's entries that are still alive and ours, setting its kind.</summary>
        private int AliveGroup(int group, int[] into, out SelectionKind kind)
        {
            kind = SelectionKind.None;
            int n = 0;
            int[] ids = groups[group];
            for (int i = 0; i < groupSize[group]; i++)
            {
                int slot;
                // Entries that died or changed owner are skipped, but the stored group is left as
                // it is.
                if (!Sim.TryGetSlot(ids[i], out slot) || Sim.Entity(slot).Owner != Player) continue;
                into[n++] = ids[i];
                // The kind comes from the first surviving entry; later entries do not change it.
                if (kind == SelectionKind.None)
                    kind = Sim.Entity(slot).Class == SpaceRtsEntityClass.Unit
                        ? SelectionKind.Units : SelectionKind.Buildings;
            }
            return n;
        }

        private void CentreOnSelection()
        {
            // Positions are summed as long, so adding up to 32 fixed-point coordinates cannot
            // overflow. Dead ids are skipped, and if all are dead the view stays put.
            long sx = 0, sy = 0;
            int n = 0;
            for (int i = 0; i < selectionCount; i++)
            {
                int slot;
                if (!Sim.TryGetSlot(selection[i], out slot)) continue;
                sx += Sim.Entity(slot).X;
                sy += Sim.Entity(slot).Y;
                n++;
            }
            if (n > 0)
                View.CentreOn(KingsFx.ToPx((int)(sx / n)), KingsFx.ToPx((int)(sy / n)));
        }

        /// <summary>True for the letters that scroll the view.</summary>
        public static bool IsScrollLetter(char letter)
        {
            char k = char.ToUpperInvariant(letter);
            return k == 'W' || k == 'A' || k == 'S' || k == 'D';
        }

        /// <summary>A building's build hotkey; 0 when it has none.</summary>
        public static char BuildHotkey(SpaceRtsBuildingKind kind)
        {
            switch (kind)
            {
                case SpaceRtsBuildingKind.Supply:  return 'O';
                case SpaceRtsBuildingKind.Barracks: return 'M';
                case SpaceRtsBuildingKind.Factory:  return 'Y';
                case SpaceRtsBuildingKind.TechLab:  return 'P';
                case SpaceRtsBuildingKind.Turret:   return 'T';
                default: return (char)0;
            }
        }

        /// <summary>
        /// The buildings the build menu offers.
        /// </summary>
        public static readonly SpaceRtsBuildingKind[] BuildOrder = new SpaceRtsBuildingKind[]
        {
            SpaceRtsBuildingKind.Supply, SpaceRtsBuildingKind.Barracks, SpaceRtsBuildingKind.Factory,
            SpaceRtsBuildingKind.TechLab, SpaceRtsBuildingKind.Turret,
        };

        private void Set(int slot, KingsCommand command, char hotkey, bool pressed)
        {
            card[slot] = new KingsCommandSlot { Command = command, Hotkey = hotkey, Pressed = pressed };
        }
        // --- The placement and targeting Orders ----------------------------------

        /// <summary>
        /// A target click: resolve one action from the clicked point, then clear
        /// targeting.
        /// </summary>
        private void ExecuteTarget(int wx, int wy, int pick)
        {
            SpaceRtsCommanderMode mode = Mode;
            // Mode is cleared before issuing, so a refused target click still ends targeting.
            Mode = SpaceRtsCommanderMode.Normal;
            // This is true for any live entity that is not a resource, whoever owns it. Each case
            // below checks ownership itself where it matters.
            bool enemyUnit = pick != 0 && !KingsSim.IsCrystalId(pick) && Sim.TryGetSlot(pick, out int targetSlot);

            switch (mode)
            {
                case SpaceRtsCommanderMode.TargetAttack:
                    // An attack on a specific entity happens only when another player owns it.
                    // Clicks on ground, resources or own entities fall through to an attack-move
                    // on the point.
                    if (enemyUnit && Sim.Entity(pick & 1023).Owner != Player)
                    {
                        if (IssueOn(SpaceRtsSimCommandKind.Attack, selection, selectionCount, pick, 0, 0)
                            == KingsCommandResult.Ok)
                            SetMarker(SpaceRtsMarkerKind.Attack, wx, wy);
                    }
                    else if (IssuePoint(SpaceRtsSimCommandKind.AttackMove, wx, wy) == KingsCommandResult.Ok)
                        SetMarker(SpaceRtsMarkerKind.Attack, wx, wy);
                    break;

                case SpaceRtsCommanderMode.TargetMove:
                    if (IssuePoint(SpaceRtsSimCommandKind.Move, wx, wy) == KingsCommandResult.Ok)
                        SetMarker(SpaceRtsMarkerKind.Move, wx, wy);
                    break;

                case SpaceRtsCommanderMode.TargetGather:
                case SpaceRtsCommanderMode.TargetRepair:
                {
                    bool gather = mode == SpaceRtsCommanderMode.TargetGather;
                    // Gather accepts a resource or any live entity; repair accepts only a live
                    // entity.
                    bool valid = gather ? pick != 0 && (KingsSim.IsCrystalId(pick) || enemyUnit)
                                     : enemyUnit;
                    int n = CountWorkers(bufferB, false);
                    // A selection with no peasants is reported as WrongKind before the target is
                    // judged.
                    if (!valid || n == 0)
                        Reject(n == 0 ? KingsCommandResult.WrongKind : KingsCommandResult.InvalidTarget);
                    else if (IssueOn(gather ? SpaceRtsSimCommandKind.Gather : SpaceRtsSimCommandKind.Repair,
                                     bufferB, n, pick, 0, 0) == KingsCommandResult.Ok)
                        SetMarker(SpaceRtsMarkerKind.Gather, wx, wy);
                    break;
                }

                case SpaceRtsCommanderMode.TargetRally:
                    // The rally carries the picked id as well as the point.
                    IssueRally(wx, wy, pick);
                    break;
            }
        }

        private void IssueRally(int wx, int wy, int pick)
        {
            KingsSimCommand c = KingsSimCommand.Make(SpaceRtsSimCommandKind.Rally, Player, selection, selectionCount);
            c.X = PointFx(wx, View.Map.PixelWidth);
            c.Y = PointFx(wy, View.Map.PixelHeight);
            c.TargetId = pick;
            if (Record(SpaceRtsSimCommandKind.Rally, Sim.Issue(in c)) == KingsCommandResult.Ok)
                SetMarker(SpaceRtsMarkerKind.Rally, wx, wy);
        }

        private void ReturnCargo()
        {
            int n = CountWorkers(bufferB, true);
            // With no peasant carrying anything, the order is refused outright.
            if (n == 0) { Reject(KingsCommandResult.NothingToDo); return; }

            // Carriers are grouped by their nearest drop-off, one order per group.
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                // Zero marks a carrier already put in an earlier group, which relies on no live id
                // being 0.
                if (bufferB[i] == 0) continue;
                int drop = NearestDropOff(bufferB[i]);
                int m = 0;
                for (int j = i; j < n; j++)
                {
                    if (bufferB[j] == 0) continue;
                    // The leader joins its own group unconditionally, so its drop-off is looked up
                    // only once.
                    if (j == i || NearestDropOff(bufferB[j]) == drop)
                    {
                        bufferA[m++] = bufferB[j];
                        bufferB[j] = 0;
                    }
                }
                // The carriers of this group are already zeroed, so they are neither retried under
                // another leader nor ordered.
                if (drop == 0) continue;   // nothing of this cargo has anywhere to go
                any = true;
                IssueOn(SpaceRtsSimCommandKind.Gather, bufferA, m, drop, 0, 0);
            }
            // The rejection comes only when no group had a drop-off. Each group that was issued
            // reports its own result through Record.
            if (!any) Reject(KingsCommandResult.InvalidTarget);
        }

        private void TrainProduct(KingsProduct product)
        {
            KingsSimCommand c = KingsSimCommand.Make(SpaceRtsSimCommandKind.Train, Player, selection, selectionCount);
            c.Product = product;
            Record(SpaceRtsSimCommandKind.Train, Sim.Issue(in c));
        }

        /// <summary>
        /// The slot of the first selected building that is unfinished or has a queue,
        /// or -1 when there is none.
        /// </summary>
        private int QueuedBuilding()
        {
            // This returns an entity slot, not an id.
            for (int i = 0; i < selectionCount; i++)
            {
                int slot;
                if (Sim.TryGetSlot(selection[i], out slot) && Sim.Entity(slot).Class == SpaceRtsEntityClass.Building
                    && (!Sim.Entity(slot).Complete || Sim.Entity(slot).QueueCount > 0))
                    return slot;
            }
            return -1;
        }

        // --- Placement -----------------------------------------------------------

        private void TryPlace()
        {
            // Placement is recomputed from the pointer, so a click never uses the tile from an
            // earlier frame.
            UpdatePlacement();
            if (!placeValid)
            {
                Reject(KingsCommandResult.Blocked);
                return;
            }
            int n = CountWorkers(bufferB, false);
            if (n == 0)
            {
                // Without a peasant to walk to the site the mode has nothing to hand
                // the simulation, so it is left rather than silently swallowing a click.
                Mode = SpaceRtsCommanderMode.Normal;
                Reject(KingsCommandResult.WrongKind);
                return;
            }

            int fp = KingsSimStats.Building(Sim.Player(Player).Faction, placeKind).Footprint;
            // This is the site centre in pixels. Anchor tile 5 with a 2-tile footprint gives 80 +
            // 16 = 96.
            int fx = KingsFx.FromPx(placeTileX * Tile + fp * Tile / 2);
            int fy = KingsFx.FromPx(placeTileY * Tile + fp * Tile / 2);

            // The worker closest to the site is placed at the front; ties keep
            // selection order.
            int nearest = 0;
            long best = long.MaxValue;
            for (int i = 0; i < n; i++)
            {
                int slot;
                // Every id here passed TryGetSlot in CountWorkers during this same call, so the
                // result is not checked again.
                Sim.TryGetSlot(bufferB[i], out slot);
                long d = KingsFx.DistSq(Sim.Entity(slot).X, Sim.Entity(slot).Y, fx, fy);
                // Strict less-than keeps the earliest of equally distant workers.
                if (d < best) { best = d; nearest = i; }
            }
            // Only two entries change places: the former first worker takes the nearest worker's
            // old index.
            int swap = bufferB[0];
            bufferB[0] = bufferB[nearest];
            bufferB[nearest] = swap;

            KingsSimCommand c = KingsSimCommand.Make(SpaceRtsSimCommandKind.Build, Player, bufferB, n);
            c.Building = placeKind;
            c.TileX = placeTileX;
            c.TileY = placeTileY;
            // On refusal the mode stays Place, so the player can click another spot.
            if (Record(SpaceRtsSimCommandKind.Build, Sim.Issue(in c)) == KingsCommandResult.Ok)
            {
                Mode = SpaceRtsCommanderMode.Normal;
                placeValid = false;
                SetMarker(SpaceRtsMarkerKind.Gather, KingsFx.ToPx(fx), KingsFx.ToPx(fy));
            }
        }

        private void UpdatePlacement()
        {
            var race = Sim.Player(Player).Faction;
            int fp = KingsSimStats.Building(race, placeKind).Footprint;
            int wx, wy;
            ScreenToWorld(pointerX, pointerY, out wx, out wy);
            // The anchor is chosen so the footprint is centred on the pointer, and adding half a
            // tile rounds to the nearest tile boundary. With a 2-tile footprint and the pointer at
            // world x 100, the anchor is tile 5 (100 - 16 + 8 = 92, then 92 / 16) and the
            // footprint covers pixels 80 to 111.
            placeTileX = FloorDiv(wx - fp * Tile / 2 + Tile / 2,
                                  Tile);
            placeTileY = FloorDiv(wy - fp * Tile / 2 + Tile / 2,
                                  Tile);
            // The pointer must be on the world view, the grid must accept the footprint, and every
            // footprint tile must be explored.
            placeValid = InWorld(pointerX, pointerY)
                && Sim.Grid.CanPlace(placeKind, fp, placeTileX, placeTileY) == KingsCommandResult.Ok
                && FootprintExplored(placeTileX, placeTileY, fp);
        }

        /// <summary>Whether every tile of the footprint has been explored.</summary>
        private bool FootprintExplored(int tx, int ty, int fp)
        {
            KingsFog fog = Sim.Vision(Player);
            for (int y = ty; y < ty + fp; y++)
                for (int x = tx; x < tx + fp; x++)
                    if (fog.Get(x, y) == 0) return false;
            return true;
        }

        // --- Orders --------------------------------------------------------------

        /// <summary>The selection's workers get the worker order; the rest move to the point.</summary>
        private KingsCommandResult SplitOrder(SpaceRtsSimCommandKind workerKind, int target,
                                              bool carryingOnly, int wx, int wy)
        {
            int n;
            if (carryingOnly)
            {
                int t;
                // A carrying-only order on a live target picks the carriers that match that
                // target's building. When the target id is gone, every carrying peasant is used
                // instead.
                n = Sim.TryGetSlot(target, out t)
                    ? CountCarriersFor(Sim.Entity(t).Building, bufferB) : CountWorkers(bufferB, true);
            }
            else n = CountWorkers(bufferB, false);

            // bufferA is overwritten here with the non-workers.
            int m = 0;
            for (int i = 0; i < selectionCount; i++)
                if (IndexOf(bufferB, n, selection[i]) < 0) bufferA[m++] = selection[i];

            KingsSimCommand c;
            KingsCommandResult wr;
            if (n > 0)
            {
                c = Make(workerKind, bufferB, n, target, 0, 0);
                wr = Sim.Issue(in c);
            }
            else wr = KingsCommandResult.WrongKind;
            if (m > 0)
            {
                c = Make(SpaceRtsSimCommandKind.Move, bufferA, m, 0,
                         PointFx(wx, View.Map.PixelWidth),
                         PointFx(wy, View.Map.PixelHeight));
                KingsCommandResult mr = Sim.Issue(in c);
                // When the worker order is refused but the move is accepted, the move is what gets
                // recorded, so a mixed selection is not reported as failed. Only one result is
                // recorded per call, so a refused move goes unrecorded when the worker order was
                // accepted.
                if (wr != KingsCommandResult.Ok && mr == KingsCommandResult.Ok)
                    return Record(SpaceRtsSimCommandKind.Move, mr);
            }
            return Record(workerKind, wr);
        }

        private KingsCommandResult IssuePoint(SpaceRtsSimCommandKind kind, int wx, int wy)
        {
            return IssueOn(kind, selection, selectionCount, 0,
                           PointFx(wx, View.Map.PixelWidth), PointFx(wy, View.Map.PixelHeight));
        }

        private KingsCommandResult IssueOn(SpaceRtsSimCommandKind kind, int[] ids, int count,
                                           int target, int x, int y)
        {
            KingsSimCommand c = Make(kind, ids, count, target, x, y);
            return Record(kind, Sim.Issue(in c));
        }

        private KingsSimCommand Make(SpaceRtsSimCommandKind kind, int[] ids, int count,
                                     int target, int x, int y)
        {
            KingsSimCommand c = KingsSimCommand.Make(kind, Player, ids, count);
            c.TargetId = target;
            c.X = x;
            c.Y = y;
            return c;
        }

        /// <summary>
        /// Every Issue, accepted or not, lands here, so a rejected command is never
        /// silent: the harness can read CommandSerial and LastCommandResult.
        /// </summary>
        private KingsCommandResult Record(SpaceRtsSimCommandKind kind, KingsCommandResult result)
        {
            NoteActivity();
            LastCommandKind = kind;
            LastCommandResult = result;
            CommandSerial++;
            // A refusal also goes through Reject, so it shows a message and plays the rejected
            // sound.
            if (result == KingsCommandResult.Ok) sounds.OrderAcknowledged(kind);
            else Reject(result);
            return result;
        }

        private void Reject(KingsCommandResult result)
        {
            messageResult = result;
            messageCrowned = false;
            // The serial changes with every rejection, so the same result twice in a row still
            // counts as new.
            messageSerial++;
            messageTime = MessageSeconds;
            sounds.OrderRejected(result);
        }

        private void SetMarker(SpaceRtsMarkerKind kind, int wx, int wy)
        {
            markerKind = kind;
            markerX = wx;
            markerY = wy;
            markerTime = MarkerSeconds;
        }

        // --- Helpers -------------------------------------------------------------

        /// <summary>Fill <paramref name="into"/> with the selection's peasants, optionally carrying cargo only.</summary>
        private int CountWorkers(int[] into, bool carryingOnly)
        {
            int n = 0;
            // Only a unit selection can hold workers.
            if (selectionKind != SelectionKind.Units) return 0;
            for (int i = 0; i < selectionCount; i++)
            {
                int slot;
                if (!Sim.TryGetSlot(selection[i], out slot) || Sim.Entity(slot).Unit != SpaceRtsUnitKind.Worker) continue;
                if (carryingOnly && Sim.Entity(slot).Carry <= 0) continue;
                into[n++] = selection[i];
            }
            return n;
        }

        private static KingsResource CargoOf(in KingsEntity e)
        {
            // A carrier with no cargo kind set reads as Gold.
            return e.CarryKind != KingsResource.None ? e.CarryKind : KingsResource.Gold;
        }

        /// <summary>Whether this entity needs repair: an unfinished or wounded building, or a wounded vehicle.</summary>
        private static bool NeedsRepair(in KingsEntity t)
        {
            // A unit counts only when it is a vehicle.
            if (t.Class != SpaceRtsEntityClass.Building) return KingsSimStats.IsVehicle(t.Unit) && t.Hp < t.MaxHp;
            return !t.Complete || t.Hp < t.MaxHp;
        }

        private static bool IsTargetMode(SpaceRtsCommanderMode mode)
        {
            return mode == SpaceRtsCommanderMode.TargetAttack || mode == SpaceRtsCommanderMode.TargetMove
                || mode == SpaceRtsCommanderMode.TargetGather || mode == SpaceRtsCommanderMode.TargetRepair
                || mode == SpaceRtsCommanderMode.TargetRally;
        }

        private static int IndexOf(int[] ids, int count, int id)
        {
            for (int i = 0; i < count; i++) if (ids[i] == id) return i;
            return -1;
        }

        private static int PointFx(int px, int limitPx)
        {
            // The pixel is clamped to the last one inside the map before conversion, so a point
            // off the edge is issued as the nearest edge point. The fixed offset is added after
            // conversion.
            return KingsFx.FromPx(Clamp(px, 0, limitPx - 1)) + 128;
        }

        private static int FloorDiv(int a, int b)
        {
            // This rounds toward negative infinity, unlike integer division. -1 / 16 gives -1 and
            // -17 / 16 gives -2, so a point left of or above the map falls on a negative tile
            // rather than on tile 0.
            if (a < 0) return -((-a + b - 1) / b);
            return a / b;
        }

        private static int Clamp(int v, int min, int max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        private static readonly byte MarkerMove = KingsPalette.RampIndex(0x12, 7);
        private static readonly byte MarkerAttack = KingsPalette.RampIndex(8, 5);
        private static readonly byte MarkerGather = KingsPalette.RampIndex(4, 12);
        private static readonly byte MarkerRally = KingsPalette.RampIndex(6, 12);
        private static readonly byte GridOk = 253;
        private static readonly byte GridBad = 252;
    }
}
