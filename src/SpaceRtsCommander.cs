/*
 * Turns each frame's pointer, button and key input into selection changes, command-card presses
 * and orders sent to the simulation for one player, and keeps the camera, placement preview and
 * order marker in step. Feed sends a frame through PointerMove, the button and key handlers, and
 * Scroll. These handlers pick targets with Pick and change the selection through SetSelection and
 * SelectionChanged, or build commands with Make and send them through Sim.Issue, while Record and
 * Reject turn every outcome into a sound and a timed message. The command card is rebuilt from the
 * selection and Mode whenever it is read, and SlotBlock decides which slots are disabled.
 * AfterTick runs after each simulation tick to drop dead ids and count active play, and
 * ApplyToScene and DrawOverlay push the card, drag box, building ghost and marker to the renderer.
 */
using System;

namespace InternetCafeIdle
{
    public sealed partial class SpaceRtsCommander
    {
        /// <summary>
        /// Upper bound on the selection and on each control group; SetSelection, AddToSelection and
        /// the double-click and box scans all stop at this count.
        /// </summary>
        public const int MaxSelection = 32;
        /// <summary>
        /// Ten group arrays exist, but Digit only reads and writes groups 1 to 9, so it never fills
        /// group 0.
        /// </summary>
        public const int GroupCount = 10;
        /// <summary>
        /// While the pointer is within this many pixels of a screen edge, Scroll moves the camera
        /// towards that edge.
        /// </summary>
        public const int EdgeBand = 4;
        /// <summary>
        /// A 60 Hz frame (dt 1/60) moves the camera 8 px; ScrollStep carries fractions of a pixel
        /// over to the next frame.
        /// </summary>
        public const int ScrollPxPerSecond = 480;
        /// <summary>
        /// A world press becomes a drag once the pointer moves more than 4 px from the press point
        /// on either axis; a 4 px wobble still counts as a click.
        /// </summary>
        public const int DragThreshold = 4;
        /// <summary>
        /// A second click on the same picked id within this window selects every own unit of that
        /// kind on screen.
        /// </summary>
        public const float DoubleClickSeconds = 0.35f;
        /// <summary>
        /// Recalling the same group twice within this window also centres the camera on it.
        /// </summary>
        public const float GroupDoubleTapSeconds = 0.4f;
        /// <summary>
        /// Lifetime of a rejection message; Feed counts messageTime down and HasMessage checks it.
        /// </summary>
        public const float MessageSeconds = 2.5f;
        /// <summary>
        /// Lifetime of the order marker; DrawOverlay shrinks the diamond over three equal stages of
        /// it.
        /// </summary>
        public const float MarkerSeconds = 0.45f;
        /// <summary>
        /// Screen height in pixels, used to clamp the pointer and to place the bottom scroll band;
        /// the width comes from the blitter.
        /// </summary>
        private const int ScreenH = 480;
        /// <summary>
        /// World pixels per map tile; placement and Pick convert between pixels and tiles with it.
        /// </summary>
        private const int Tile = 16;

        /// <summary>
        /// Card index that Cancel takes in every card layout that offers it.
        /// </summary>
        public const int CancelSlot = 6;
        public const char CancelHotkey = 'C';
        /// <summary>
        /// Card index for Rally on the HQ, Barracks and Factory cards.
        /// </summary>
        public const int RallySlot = 7;
        public const char AttackHotkey = 'T';
        public const char StopHotkey = 'P';
        /// <summary>
        /// A hotkey can be shared because Letter only searches the current card: 'E' is ReturnCargo
        /// on a unit card and Worker on an HQ card, and 'P' is Stop for units and weapons research
        /// on a TechLab.
        /// </summary>
        public const char DeliverHotkey = 'E';
        public const char WorkerHotkey = 'E';
        public const char SiegeWalkerHotkey = 'G';
        public const char WeaponsHotkey = 'P';
        public const char ArmourHotkey = 'R';

        /// <summary>
        /// The width follows the blitter's surface, so ScreenToWorld and pointer clamping match
        /// what is drawn.
        /// </summary>
        private static int ScreenW { get { return SpaceRtsBlitter.Width; } }

        public readonly SpaceRtsSim Sim;
        public readonly SpaceRtsSimView View;
        /// <summary>
        /// Index of the player this commander acts for; it is passed to Sim.Player, Vision and
        /// CompleteMask and put into every command.
        /// </summary>
        public readonly int Player;
        public SpaceRtsCommanderMode Mode { get; private set; }
        /// <summary>
        /// When true, the Barracks and Factory cards leave out their second unit (Heavy and
        /// SiegeWalker).
        /// </summary>
        public bool Shareware;
        /// <summary>
        /// While set, Feed drops all input and cancels any press, and TooltipSlot reports no slot.
        /// </summary>
        public bool InputBlocked;

        private ISpaceRtsSoundHook sounds;
        /// <summary>
        /// Ids of the selected objects; only the first selectionCount entries count, and AfterTick
        /// compacts out ids the sim no longer finds.
        /// </summary>
        private readonly int[] selection = new int[MaxSelection];
        private int selectionCount;
        /// <summary>
        /// Units and Buildings mean own objects. Foreign is a single seen object of another owner:
        /// its card is empty, SmartOrder and CountWorkers ignore it, and Digit with ctrl will not
        /// save it.
        /// </summary>
        private SelectionKind selectionKind;
        /// <summary>
        /// Saved control groups, each a fixed 32-slot array whose length is kept in groupSize; ids
        /// are copied when saved and filtered by AliveGroup for life and ownership when recalled.
        /// </summary>
        private readonly int[][] groups = new int[GroupCount][];
        private readonly int[] groupSize = new int[GroupCount];
        /// <summary>
        /// Scratch arrays shared by many methods. bufferA collects candidate selections, recalled
        /// groups, non-workers in SplitOrder and the Cancel target; bufferB collects workers
        /// through CountWorkers. RefreshCard and SlotBlock also refill bufferB, so the contents
        /// hold only until the next such call.
        /// </summary>
        private readonly int[] bufferA = new int[MaxSelection];
        private readonly int[] bufferB = new int[MaxSelection];

        private int pointerX, pointerY;
        private bool pointerInside;
        /// <summary>
        /// Where the left button went down: a World press ends in a click or box select on release,
        /// and a Minimap press keeps centring the camera while the pointer moves.
        /// </summary>
        private PressKind press;
        private int pressX, pressY;
        private bool pressShift;
        private bool dragging;
        /// <summary>
        /// Set by PressSlot so that a letter key in the same frame cannot press a second slot after
        /// a mouse click already pressed one.
        /// </summary>
        private bool slotPressedThisFrame;
        /// <summary>
        /// Nine slots that RefreshCard rebuilds from scratch; CardSlot and TooltipSlot refresh them
        /// before reading.
        /// </summary>
        private readonly SpaceRtsCommandSlot[] card = new SpaceRtsCommandSlot[9];
        /// <summary>
        /// Sum of every dt passed to Feed, in seconds; the double-click and group double-tap
        /// windows are measured against it.
        /// </summary>
        private float clock;
        /// <summary>
        /// Starts 10 s in the past so the first click can never count as a repeat; lastGroupTime
        /// below starts the same way for group recalls.
        /// </summary>
        private float lastClickTime = -10f;
        private int lastClickId;
        private int lastGroup = -1;
        private float lastGroupTime = -10f;
        /// <summary>
        /// Fractional pixels of scroll not yet applied on each axis; an axis's remainder is reset
        /// when scrolling on it stops.
        /// </summary>
        private float scrollRestX, scrollRestY;

        /// <summary>
        /// Building chosen for placement. placeTileX/Y is its top-left tile, and placeValid holds
        /// the latest result of UpdatePlacement.
        /// </summary>
        private SpaceRtsBuildingKind placeKind;
        private int placeTileX, placeTileY;
        private bool placeValid;

        /// <summary>
        /// Position of the last order in world pixels; the marker is drawn while markerTime is
        /// positive.
        /// </summary>
        private SpaceRtsMarkerKind markerKind;
        private int markerX, markerY;
        private float markerTime;

        private SpaceRtsCommandResult messageResult;
        /// <summary>
        /// Incremented on each rejection, so a reader can tell a new message from a repeat of the
        /// same result.
        /// </summary>
        private int messageSerial;
        private float messageTime;

        /// <summary>
        /// Ticks after the last input that still count as active play in AfterTick; at 20 ticks per
        /// ActiveSeconds unit this is 45.
        /// </summary>
        public const int ActiveWindowTicks = 900;
        /// <summary>
        /// Starts at int.MaxValue so no tick counts as active until the first NoteActivity;
        /// AfterTick stops incrementing at that value, so the counter cannot wrap.
        /// </summary>
        private int ticksSinceActivity = int.MaxValue;

        /// <summary>
        /// A null sim or view throws. A null sound hook falls back to the silent instance, so
        /// sounds is never null and calls to it need no checks.
        /// </summary>
        public SpaceRtsCommander(SpaceRtsSim sim, SpaceRtsSimView view, int player, ISpaceRtsSoundHook soundHook = null)
        {
            Sim = sim ?? throw new ArgumentNullException("sim");
            View = view ?? throw new ArgumentNullException("view");
            Player = player;
            sounds = soundHook ?? SpaceRtsSilentSounds.Instance;
            // All ten group arrays are allocated up front so Digit can copy into any of them
            // without allocating.
            for (int i = 0; i < GroupCount; i++) groups[i] = new int[MaxSelection];
        }

        public int SelectionCount { get { return selectionCount; } }
        /// <summary>
        /// Foreign and empty selections are not own; Digit refuses to save them into a group.
        /// </summary>
        public bool SelectionIsOwn { get { return selectionKind == SelectionKind.Units || selectionKind == SelectionKind.Buildings; } }
        /// <summary>
        /// Callers must keep index below SelectionCount; entries beyond it hold leftover ids.
        /// </summary>
        public int SelectionId(int index) { return selection[index]; }
        /// <summary>
        /// A group number out of range reports 0 instead of throwing.
        /// </summary>
        public int GroupSize(int group) { return group >= 0 && group < GroupCount ? groupSize[group] : 0; }
        public int CameraX { get { return View.Scene.CameraX; } }
        public int CameraY { get { return View.Scene.CameraY; } }
        public int PointerX { get { return pointerX; } }
        public int PointerY { get { return pointerY; } }
        /// <summary>
        /// A minimap press never counts as dragging, even when the pointer moves.
        /// </summary>
        public bool IsDragging { get { return press == PressKind.World && dragging; } }
        public SpaceRtsSimCommandKind LastCommandKind { get; private set; }
        public SpaceRtsCommandResult LastCommandResult { get; private set; }
        /// <summary>
        /// Record increments this for every order sent to the sim, whatever its result, so a reader
        /// can spot new commands.
        /// </summary>
        public int CommandSerial { get; private set; }
        public SpaceRtsCommandResult MessageResult { get { return messageResult; } }
        public int MessageSerial { get { return messageSerial; } }
        /// <summary>
        /// Also false before the first rejection, because messageSerial starts at 0.
        /// </summary>
        public bool HasMessage { get { return messageTime > 0f && messageSerial > 0; } }
        public SpaceRtsBuildingKind PlaceKind { get { return placeKind; } }
        public int PlaceTileX { get { return placeTileX; } }
        public int PlaceTileY { get { return placeTileY; } }
        public bool PlacementValid { get { return placeValid; } }
        /// <summary>
        /// Reports None once the marker has expired, even though markerKind keeps its last value.
        /// </summary>
        public SpaceRtsMarkerKind MarkerKind { get { return markerTime > 0f ? markerKind : SpaceRtsMarkerKind.None; } }
        /// <summary>
        /// Rebuilds the whole card on each call; slot must be from 0 to 8.
        /// </summary>
        public SpaceRtsCommandSlot CardSlot(int slot) { RefreshCard(); return card[slot]; }

        /// <summary>
        /// The slot whose tooltip should show. The hovered non-empty slot comes first, then the
        /// first slot marked Pressed (on this card only the build slot of the building being
        /// placed), and otherwise -1.
        /// </summary>
        public int TooltipSlot
        {
            get
            {
                if (InputBlocked) return -1;
                RefreshCard();
                int hover = pointerInside ? CardSlotAt(pointerX, pointerY) : -1;
                if (hover >= 0 && card[hover].Command != SpaceRtsCommand.None) return hover;
                for (int i = 0; i < card.Length; i++)
                {
                    if (card[i].Command != SpaceRtsCommand.None && card[i].Pressed) return i;
                }
                return -1;
            }
        }

        /// <summary>
        /// Maps the two research commands to their products. Every other command, Train included,
        /// gives None, so Train slots go through SpaceRtsSimStats.ProductOf instead.
        /// </summary>
        public static SpaceRtsProduct ResearchProduct(SpaceRtsCommand command)
        {
            switch (command)
            {
                case SpaceRtsCommand.UpgradeWeapons: return SpaceRtsProduct.UpgradeWeapons;
                case SpaceRtsCommand.UpgradeArmour: return SpaceRtsProduct.UpgradeArmour;
                default: return SpaceRtsProduct.None;
            }
        }

        public int ActiveTicks { get; private set; }
        /// <summary>
        /// Integer division counts 20 ticks as one second, so 39 ticks read as 1.
        /// </summary>
        public int ActiveSeconds { get { return ActiveTicks / 20; } }

        /// <summary>
        /// Restarts the activity window that AfterTick measures; input, camera moves, selection
        /// changes and every recorded order call this.
        /// </summary>
        public void NoteActivity() { ticksSinceActivity = 0; }
        public void SetSoundHook(ISpaceRtsSoundHook hook) { sounds = hook ?? SpaceRtsSilentSounds.Instance; }

        /// <summary>
        /// The world view runs from row 14 down to the console's top edge, which ProfileTop gives
        /// for each column, and spans the full screen width.
        /// </summary>
        public static bool InWorld(int x, int y)
        {
            return y >= 14 && y < SpaceRtsConsole.ProfileTop(x) && x >= 0 && x < ScreenW;
        }

        /// <summary>
        /// Screen row 14 is world row CameraY, matching the top edge in InWorld. For example,
        /// camera (100, 40) and screen (10, 20) give world (110, 46). Nothing is clamped, so screen
        /// points outside the view map to world points outside it.
        /// </summary>
        public void ScreenToWorld(int sx, int sy, out int wx, out int wy)
        {
            wx = sx + View.Scene.CameraX;
            wy = sy - 14 + View.Scene.CameraY;
        }

        public void WorldToScreen(int wx, int wy, out int sx, out int sy)
        {
            sx = wx - View.Scene.CameraX;
            sy = wy - View.Scene.CameraY + 14;
        }

        /// <summary>
        /// Returns false, with zeros, outside the minimap rectangle. Inside, the offset is scaled
        /// by map pixels over minimap pixels: on a 128-wide minimap of a 2048 px map, 64 px in
        /// gives world x 1024.
        /// </summary>
        public bool MinimapToWorld(int sx, int sy, out int wx, out int wy)
        {
            int x0, y0, w, h;
            MinimapRect(out x0, out y0, out w, out h);
            wx = wy = 0;
            if (sx < x0 || sy < y0 || sx >= x0 + w || sy >= y0 + h) return false;
            wx = (sx - x0) * View.Map.PixelWidth / w;
            wy = (sy - y0) * View.Map.PixelHeight / h;
            return true;
        }

        /// <summary>
        /// The inverse scaling, with no bounds check; integer division truncates toward zero.
        /// </summary>
        public void WorldToMinimap(int wx, int wy, out int sx, out int sy)
        {
            int x0, y0, w, h;
            MinimapRect(out x0, out y0, out w, out h);
            sx = x0 + wx * w / View.Map.PixelWidth;
            sy = y0 + wy * h / View.Map.PixelHeight;
        }

        /// <summary>
        /// Fits the map into a 128 by 128 box at (14, 348), keeping its aspect ratio and centring
        /// the short side. A 64 by 32 tile map gives w 128, h 64, x0 14 and y0 348 + 32 = 380.
        /// </summary>
        private void MinimapRect(out int x0, out int y0, out int w, out int h)
        {
            int tiles = View.Map.Width, tilesH = View.Map.Height;
            int longer = Math.Max(tiles, tilesH);
            w = tiles * 128 / longer;
            h = tilesH * 128 / longer;
            x0 = 14 + (128 - w) / 2;
            y0 = 348 + (128 - h) / 2;
        }

        /// <summary>
        /// Tests the nine 40 by 38 button rectangles from SpaceRtsConsole in slot order and returns
        /// the first hit, or -1.
        /// </summary>
        public static int CardSlotAt(int x, int y)
        {
            for (int slot = 0; slot < 9; slot++)
            {
                int cx, cy;
                SpaceRtsConsole.ButtonRect(slot, out cx, out cy);
                if (x >= cx && y >= cy && x < cx + 40 && y < cy + 38) return slot;
            }
            return -1;
        }

        /// <summary>
        /// Handles one frame in a fixed order: timers first, then the pointer position so that
        /// buttons act at the new spot, then presses, keys and the release, and scrolling last.
        /// </summary>
        public void Feed(in SpaceRtsInputFrame f, float dt)
        {
            clock += dt;
            // Timers count down even while input is blocked, so messages and markers still expire.
            if (messageTime > 0f) messageTime -= dt;
            if (markerTime > 0f) markerTime -= dt;
            slotPressedThisFrame = false;
            if (InputBlocked) { ResetPointer(); return; }
            // Only presses and keys count as activity here; moving the pointer alone does not.
            if (f.LeftDown || f.RightDown || f.Letters != 0 || f.Digits != 0) NoteActivity();
            PointerMove(f.X, f.Y, f.Inside);
            if (f.LeftDown) LeftDown(f.Shift);
            if (f.RightDown) RightDown();
            // Letters are skipped while ctrl is held, and also in a frame where a click already
            // pressed a slot.
            if (f.Letters != 0 && !f.Ctrl && !slotPressedThisFrame)
            {
                // Letters are tried from A upward, and only the first that presses a slot takes
                // effect; with M and T held on a unit card, M presses Move and T is dropped.
                for (int i = 0; i < 26; i++)
                {
                    if ((f.Letters & (1 << i)) != 0 && Letter((char)('A' + i))) break;
                }
            }
            // Every set digit bit from 1 to 9 is handled in turn; bit 0 is never read.
            if (f.Digits != 0)
            {
                for (int d = 1; d <= 9; d++)
                {
                    if ((f.Digits & (1 << d)) != 0) Digit(d, f.Shift, f.Ctrl);
                }
            }
            // The release comes after the press handlers, so a press and release in the same frame
            // still gives a click select.
            if (f.LeftUp) LeftUp(f.Shift);
            Scroll(f.ScrollX, f.ScrollY, dt);
        }

        /// <summary>
        /// Drops a pending press or drag without selecting anything.
        /// </summary>
        public void ResetPointer() { press = PressKind.None; dragging = false; }

        /// <summary>
        /// Clamps the pointer to the screen and turns a world press into a drag once it passes
        /// DragThreshold. While a minimap press is held, it keeps centring the camera under the
        /// pointer.
        /// </summary>
        public void PointerMove(int x, int y, bool inside)
        {
            pointerX = Clamp(x, 0, ScreenW - 1);
            pointerY = Clamp(y, 0, ScreenH - 1);
            pointerInside = inside;
            if (press == PressKind.World && !dragging)
            {
                if (Math.Abs(pointerX - pressX) > DragThreshold || Math.Abs(pointerY - pressY) > DragThreshold) dragging = true;
            }
            if (press == PressKind.Minimap)
            {
                int wx, wy;
                if (MinimapToWorld(pointerX, pointerY, out wx, out wy)) View.CentreOn(wx, wy);
            }
        }

        /// <summary>
        /// Tries the card first, then the minimap, then the world view; a press anywhere else is
        /// ignored.
        /// </summary>
        public void LeftDown(bool shift)
        {
            if (InputBlocked || !pointerInside) return;
            int slot = CardSlotAt(pointerX, pointerY);
            if (slot >= 0)
            {
                RefreshCard();
                // Clicking an empty slot does nothing but still uses up the press.
                if (card[slot].Command != SpaceRtsCommand.None) PressSlot(slot);
                return;
            }
            int wx, wy;
            if (MinimapToWorld(pointerX, pointerY, out wx, out wy))
            {
                // In a target mode the minimap point becomes the target with no picked object. In
                // Place mode a minimap click neither places nor scrolls.
                if (IsTargetMode(Mode)) { ExecuteTarget(wx, wy, 0); return; }
                if (Mode != SpaceRtsCommanderMode.Place) { press = PressKind.Minimap; View.CentreOn(wx, wy); }
                return;
            }
            if (!InWorld(pointerX, pointerY)) return;
            int ex, ey;
            ScreenToWorld(pointerX, pointerY, out ex, out ey);
            // Place and target modes act on the press itself; only normal mode starts a press that
            // LeftUp finishes.
            if (Mode == SpaceRtsCommanderMode.Place) { TryPlace(); return; }
            if (IsTargetMode(Mode)) { ExecuteTarget(ex, ey, Pick(ex, ey)); return; }
            press = PressKind.World;
            pressX = pointerX;
            pressY = pointerY;
            pressShift = shift;
            dragging = false;
        }

        /// <summary>
        /// Shift held at either the press or the release makes the selection additive. A release
        /// without a world press only clears the press state.
        /// </summary>
        public void LeftUp(bool shift)
        {
            if (press == PressKind.World && !InputBlocked)
            {
                if (dragging) BoxSelect(shift || pressShift);
                else ClickSelect(shift || pressShift);
            }
            press = PressKind.None;
            dragging = false;
        }

        /// <summary>
        /// The right button cancels a pending world press and backs out of placement or a target
        /// mode. Otherwise it gives a smart order at the minimap point (with no picked object) or
        /// at the world point under the pointer; right clicks on the card are ignored.
        /// </summary>
        public void RightDown()
        {
            if (InputBlocked || !pointerInside) return;
            if (press == PressKind.World) { press = PressKind.None; dragging = false; }
            // Place steps back to the build menu through CancelMode and target modes return to
            // Normal; no order is given on that click.
            if (Mode == SpaceRtsCommanderMode.Place || IsTargetMode(Mode)) { CancelMode(); return; }
            if (CardSlotAt(pointerX, pointerY) >= 0) return;
            int wx, wy;
            if (MinimapToWorld(pointerX, pointerY, out wx, out wy)) { SmartOrder(wx, wy, 0); return; }
            if (!InWorld(pointerX, pointerY)) return;
            int ex, ey;
            ScreenToWorld(pointerX, pointerY, out ex, out ey);
            SmartOrder(ex, ey, Pick(ex, ey));
        }

        /// <summary>
        /// Case-insensitive: the first card slot with a matching hotkey is pressed. The return
        /// value tells Feed whether one was, so it can stop at the first useful letter.
        /// </summary>
        public bool Letter(char letter)
        {
            if (InputBlocked) return false;
            char upper = char.ToUpperInvariant(letter);
            RefreshCard();
            for (int slot = 0; slot < card.Length; slot++)
            {
                if (card[slot].Command != SpaceRtsCommand.None && card[slot].Hotkey == upper)
                {
                    PressSlot(slot);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ctrl saves the selection into a group, a plain digit recalls the group, and shift adds a
        /// recalled group to a matching selection.
        /// </summary>
        public void Digit(int digit, bool shift, bool ctrl)
        {
            if (InputBlocked || digit < 1 || digit > 9) return;
            if (ctrl)
            {
                if (SelectionIsOwn && selectionCount > 0)
                {
                    // Copies the ids as they are now; later selection changes do not alter the
                    // group.
                    Array.Copy(selection, groups[digit], selectionCount);
                    groupSize[digit] = selectionCount;
                }
                return;
            }
            SelectionKind kind;
            // A recall keeps only live members this player still owns; if none are left, nothing
            // changes, including the double-tap timer.
            int count = AliveGroup(digit, bufferA, out kind);
            if (count == 0) return;
            // For example, shift with a unit group while units are selected merges the two, while
            // a Barracks group with a Factory selected replaces the selection.
            if (shift && selectionKind == kind)
            {
                // Shift joins only the same kind; a mixed join is ignored.
                if (kind == SelectionKind.Units || SameBuildingKind(selection[0], bufferA[0]))
                {
                    for (int i = 0; i < count; i++) AddToSelection(bufferA[i]);
                    SelectionChanged();
                    return;
                }
            }
            // SetSelection also returns Mode to Normal through SelectionChanged.
            SetSelection(bufferA, count, kind);
            // For example, pressing 3 at clock 10.0 and again at 10.3 centres the camera on group
            // 3; a second press at 10.5 only reselects it.
            if (lastGroup == digit && clock - lastGroupTime <= GroupDoubleTapSeconds) CentreOnSelection();
            lastGroup = digit;
            lastGroupTime = clock;
        }

        /// <summary>
        /// Backs out one level: Place returns to the build menu, and every other mode, the build
        /// menu included, returns to Normal. Returns false only when already Normal.
        /// </summary>
        public bool CancelMode()
        {
            if (Mode == SpaceRtsCommanderMode.Normal) return false;
            Mode = Mode == SpaceRtsCommanderMode.Place ? SpaceRtsCommanderMode.BuildMenu : SpaceRtsCommanderMode.Normal;
            placeValid = false;
            return true;
        }

        /// <summary>
        /// Arrow input is clamped to -1..1 on each axis. While the pointer is in the window, edge
        /// scrolling overrides it, except during a minimap press or while input is blocked.
        /// </summary>
        public void Scroll(int arrowsX, int arrowsY, float dt)
        {
            int dx = Clamp(arrowsX, -1, 1), dy = Clamp(arrowsY, -1, 1);
            if (pointerInside && press != PressKind.Minimap && !InputBlocked)
            {
                if (pointerX < EdgeBand) dx = -1;
                else if (pointerX >= ScreenW - EdgeBand) dx = 1;
                if (pointerY < EdgeBand) dy = -1;
                else if (pointerY >= ScreenH - EdgeBand) dy = 1;
            }
            // For example, at 480 px/s with dt 0.01 the first frame moves 4 px and keeps 0.8, and
            // the next moves 5 px and keeps 0.6.
            int stepX = ScrollStep(dx, ref scrollRestX, dt);
            int stepY = ScrollStep(dy, ref scrollRestY, dt);
            if (stepX == 0 && stepY == 0) return;
            SpaceRtsScene scene = View.Scene;
            int oldX = scene.CameraX, oldY = scene.CameraY;
            scene.CameraX += stepX;
            scene.CameraY += stepY;
            // The camera is clamped to the map for a view ViewWidth wide and 350 tall, so at a map
            // edge the step can be undone.
            View.Map.ClampCamera(ref scene.CameraX, ref scene.CameraY, SpaceRtsConsole.ViewWidth, 350);
            // Activity is noted only if the clamped camera really moved, so scrolling against a
            // map edge does not keep play active.
            if (scene.CameraX != oldX || scene.CameraY != oldY) NoteActivity();
        }

        /// <summary>
        /// The cast truncates toward zero, so negative motion also keeps its remainder: -4.8 moves
        /// 4 px left and keeps -0.8. Stopping on an axis throws its remainder away.
        /// </summary>
        private static int ScrollStep(int dir, ref float rest, float dt)
        {
            if (dir == 0) { rest = 0f; return 0; }
            rest += dir * ScrollPxPerSecond * dt;
            int whole = (int)rest;
            rest -= whole;
            return whole;
        }

        /// <summary>
        /// Copies the card into the scene console, sets the drag box, and adds a ghost of the
        /// building being placed.
        /// </summary>
        public void ApplyToScene()
        {
            SpaceRtsScene scene = View.Scene;
            RefreshCard();
            for (int i = 0; i < card.Length; i++) scene.Console.Card[i] = card[i];
            scene.DragBox = IsDragging;
            if (scene.DragBox)
            {
                scene.DragX0 = pressX;
                // Box rows are clamped to 14..363 so the drawn box stays within the world view
                // rows; columns are not clamped here.
                scene.DragY0 = Clamp(pressY, 14, 363);
                scene.DragX1 = pointerX;
                scene.DragY1 = Clamp(pointerY, 14, 363);
            }
            if (Mode == SpaceRtsCommanderMode.Place)
            {
                UpdatePlacement();
                // The ghost is added only when the pointer is in the world view and the scene has
                // fewer than 256 objects.
                if (InWorld(pointerX, pointerY) && scene.ObjectCount < 256)
                {
                    SpaceRtsSceneObject ghost = scene.AddBuilding(Sim.Player(Player).Faction, Player, placeKind, placeTileX, placeTileY, 0);
                    ghost.Ghost = true;
                }
            }
        }

        /// <summary>
        /// Clips drawing to the world view, draws the placement footprint and then the order
        /// marker, and restores the clip.
        /// </summary>
        public void DrawOverlay(SpaceRtsBlitter b, int tick)
        {
            b.SetClip(0, 14, SpaceRtsConsole.ViewWidth, 326);
            if (Mode == SpaceRtsCommanderMode.Place && InWorld(pointerX, pointerY))
            {
                int fp = SpaceRtsSimStats.Building(Sim.Player(Player).Faction, placeKind).Footprint;
                int sx, sy;
                WorldToScreen(placeTileX * Tile, placeTileY * Tile, out sx, out sy);
                int px = fp * Tile;
                // A valid spot gets a plain outline. An invalid one gets a stippled fill whose
                // pattern flips with the tick's parity, plus an outline in the other colour.
                if (placeValid) b.RectOutline(sx, sy, px, px, 253);
                else { b.StippleRect(sx, sy, px, px, 252, tick & 1); b.RectOutline(sx, sy, px, px, 252); }
            }
            if (markerTime > 0f)
            {
                // Three equal stages over MarkerSeconds: markerTime 0.45 gives ring 0 and radius
                // 7, 0.30 gives ring 1 and radius 5, and 0.15 gives ring 2 and radius 3.
                int ring = Clamp((int)((MarkerSeconds - markerTime) * 3f / MarkerSeconds), 0, 2);
                int radius = 7 - ring * 2, sx, sy;
                WorldToScreen(markerX, markerY, out sx, out sy);
                byte colour = markerKind == SpaceRtsMarkerKind.Attack ? (byte)252
                              : markerKind == SpaceRtsMarkerKind.Gather ? (byte)254
                              : markerKind == SpaceRtsMarkerKind.Rally ? (byte)255 : (byte)253;
                // The diamond's half-height is half its radius plus one: radius 7 gives a
                // half-height of 4.
                int h = radius / 2 + 1;
                b.Line(sx, sy - h, sx + radius, sy, colour);
                b.Line(sx + radius, sy, sx, sy + h, colour);
                b.Line(sx, sy + h, sx - radius, sy, colour);
                b.Line(sx - radius, sy, sx, sy - h, colour);
            }
            b.ResetClip();
        }

        // ----- the command card ------------------------------------------

        /// <summary>
        /// Rebuilds the card from the selection and the mode: the build menu lists the
        /// structures, placement and target modes only offer Cancel, own units show their
        /// orders (workers their work too), own buildings what they train or research, with
        /// Cancel and Rally where they apply. A slot that cannot be used now is disabled; the
        /// shareware card has no advanced units.
        /// </summary>
        private void RefreshCard()
        {
            // Every slot starts empty, so any slot not set below has Command None and is skipped
            // by Letter, TooltipSlot and card clicks.
            for (int i = 0; i < card.Length; i++) card[i] = new SpaceRtsCommandSlot();
            if (Mode == SpaceRtsCommanderMode.BuildMenu || Mode == SpaceRtsCommanderMode.Place)
            {
                // Each slot's index is the building kind's number, from 0 through Turret; a slot
                // shows Pressed when its kind is the one being placed.
                for (int k = 0; k <= (int)SpaceRtsBuildingKind.Turret; k++)
                {
                    var kind = (SpaceRtsBuildingKind)k;
                    card[k] = new SpaceRtsCommandSlot { Command = SpaceRtsCommand.Place, Building = kind, Hotkey = BuildHotkey(kind),
                        Pressed = Mode == SpaceRtsCommanderMode.Place && placeKind == kind };
                }
                Set(CancelSlot, SpaceRtsCommand.Cancel, CancelHotkey, false);
            }
            else if (IsTargetMode(Mode))
            {
                // Target modes offer only Cancel, so any letter other than C does nothing.
                Set(CancelSlot, SpaceRtsCommand.Cancel, CancelHotkey, false);
            }
            else if (selectionKind == SelectionKind.Units)
            {
                Set(0, SpaceRtsCommand.Move, 'M', false);
                Set(1, SpaceRtsCommand.Stop, StopHotkey, false);
                Set(2, SpaceRtsCommand.Attack, AttackHotkey, false);
                // Worker orders appear when at least one selected unit is a worker, even in a
                // mixed selection; this call also refills bufferB.
                if (CountWorkers(bufferB, false) > 0)
                {
                    Set(3, SpaceRtsCommand.Gather, 'G', false);
                    Set(4, SpaceRtsCommand.Build, 'B', false);
                    Set(5, SpaceRtsCommand.Repair, 'R', false);
                    Set(8, SpaceRtsCommand.ReturnCargo, DeliverHotkey, false);
                }
            }
            else if (selectionKind == SelectionKind.Buildings && Sim.TryGetSlot(selection[0], out int b))
            {
                // Only the first selected building decides the card, even when several are
                // selected.
                ref readonly SpaceRtsEntity e = ref Sim.Entity(b);
                switch (e.Building)
                {
                    case SpaceRtsBuildingKind.HQ:
                        SetTrain(0, SpaceRtsUnitKind.Worker, WorkerHotkey);
                        break;
                    case SpaceRtsBuildingKind.Barracks:
                        SetTrain(0, SpaceRtsUnitKind.Trooper, 'T');
                        if (!Shareware) SetTrain(1, SpaceRtsUnitKind.Heavy, 'H');
                        break;
                    case SpaceRtsBuildingKind.Factory:
                        SetTrain(0, SpaceRtsUnitKind.Skimmer, 'K');
                        if (!Shareware) SetTrain(1, SpaceRtsUnitKind.SiegeWalker, SiegeWalkerHotkey);
                        break;
                    case SpaceRtsBuildingKind.TechLab:
                        Set(0, SpaceRtsCommand.UpgradeWeapons, WeaponsHotkey, false);
                        Set(1, SpaceRtsCommand.UpgradeArmour, ArmourHotkey, false);
                        break;
                }
                // Only the three production buildings get Rally; every own building, TechLab and
                // Supply included, gets Cancel.
                if (e.Building == SpaceRtsBuildingKind.HQ || e.Building == SpaceRtsBuildingKind.Barracks || e.Building == SpaceRtsBuildingKind.Factory)
                    Set(RallySlot, SpaceRtsCommand.Rally, 'Y', false);
                Set(CancelSlot, SpaceRtsCommand.Cancel, CancelHotkey, false);
            }
            // Disabled uses the same test that PressSlot applies, so pressing a disabled slot
            // other than Cancel is refused with a reason.
            for (int i = 0; i < card.Length; i++)
                if (card[i].Command != SpaceRtsCommand.None) card[i].Disabled = SlotBlock(i, out _) != SpaceRtsSlotBlock.None;
        }

        /// <summary>
        /// Train slots carry the unit kind; SlotBlock and PressSlot turn it into a product through
        /// SpaceRtsSimStats.ProductOf.
        /// </summary>
        private void SetTrain(int slot, SpaceRtsUnitKind unit, char hotkey)
        {
            card[slot] = new SpaceRtsCommandSlot { Command = SpaceRtsCommand.Train, Unit = unit, Hotkey = hotkey };
        }

        /// <summary>Why a card slot cannot be used right now, and the building it waits for.</summary>
        public SpaceRtsSlotBlock SlotBlock(int slot, out SpaceRtsBuildingKind needs)
        {
            // needs means something only with NeedsBuilding; otherwise it stays HQ. A slot index
            // out of range is never blocked.
            needs = SpaceRtsBuildingKind.HQ;
            if (slot < 0 || slot >= card.Length) return SpaceRtsSlotBlock.None;
            SpaceRtsCommandSlot s = card[slot];
            ref readonly SpaceRtsPlayerState me = ref Sim.Player(Player);
            int requires, cost;
            switch (s.Command)
            {
                case SpaceRtsCommand.Place:
                    requires = SpaceRtsSimStats.Building(me.Faction, s.Building).Requires;
                    cost = SpaceRtsSimStats.Building(me.Faction, s.Building).Cost;
                    break;
                case SpaceRtsCommand.Train:
                case SpaceRtsCommand.UpgradeWeapons:
                case SpaceRtsCommand.UpgradeArmour:
                {
                    SpaceRtsProduct p = s.Command == SpaceRtsCommand.Train ? SpaceRtsSimStats.ProductOf(s.Unit) : ResearchProduct(s.Command);
                    // Research already done reports Done and research in progress reports
                    // UnderWay. For example, WeaponsLevel 1 gives Done for the weapons slot, and
                    // ResearchingWeapons at level 0 gives UnderWay.
                    if (p == SpaceRtsProduct.UpgradeWeapons && (me.WeaponsLevel > 0 || me.ResearchingWeapons)
                        || p == SpaceRtsProduct.UpgradeArmour && (me.ArmourLevel > 0 || me.ResearchingArmour))
                        return me.WeaponsLevel > 0 && p == SpaceRtsProduct.UpgradeWeapons || me.ArmourLevel > 0 && p == SpaceRtsProduct.UpgradeArmour
                            ? SpaceRtsSlotBlock.Done : SpaceRtsSlotBlock.UnderWay;
                    requires = SpaceRtsSimStats.Requires(me.Faction, p);
                    cost = SpaceRtsSimStats.Cost(me.Faction, p);
                    break;
                }
                case SpaceRtsCommand.ReturnCargo:
                    // Return cargo is blocked when no selected worker carries anything.
                    return CountWorkers(bufferB, true) == 0 ? SpaceRtsSlotBlock.NoCargo : SpaceRtsSlotBlock.None;
                case SpaceRtsCommand.Cancel:
                    // Cancel is blocked only in Normal mode when no selected building is
                    // unfinished or has a queue; in any other mode it can always back out.
                    return Mode == SpaceRtsCommanderMode.Normal && QueuedBuilding() < 0 ? SpaceRtsSlotBlock.NothingQueued : SpaceRtsSlotBlock.None;
                default:
                    return SpaceRtsSlotBlock.None;
            }
            // requires is a bit mask indexed by building kind number, and any bit not in the
            // completed mask is missing. For example, requires 0b100 with complete 0b011 leaves
            // 0b100, so needs becomes kind 2.
            int missing = requires & ~Sim.CompleteMask(Player);
            if (missing != 0)
            {
                // The lowest missing kind among the first six is reported; requirements are
                // checked before cost.
                for (int k = 0; k < 6; k++)
                    if ((missing & (1 << k)) != 0) { needs = (SpaceRtsBuildingKind)k; break; }
                return SpaceRtsSlotBlock.NeedsBuilding;
            }
            return me.Crystals < cost ? SpaceRtsSlotBlock.Crystals : SpaceRtsSlotBlock.None;
        }

        /// <summary>Uses a card slot, by click or hotkey: a blocked one is refused with its reason.</summary>
        private void PressSlot(int slot)
        {
            // The flag is set first so Feed skips letters for the rest of this frame, even if the
            // press is then refused.
            slotPressedThisFrame = true;
            SpaceRtsCommandSlot s = card[slot];
            // The click sound plays for refused presses too.
            sounds.UiClick();
            SpaceRtsSlotBlock block = SlotBlock(slot, out _);
            // Cancel ignores its block so it can leave a mode. In Normal mode with nothing queued
            // it reaches the Cancel case below and is refused there.
            if (block != SpaceRtsSlotBlock.None && s.Command != SpaceRtsCommand.Cancel)
            {
                // UnderWay, NoCargo and NothingQueued all show as NothingToDo.
                Reject(block == SpaceRtsSlotBlock.Crystals ? SpaceRtsCommandResult.NotEnoughCrystals
                    : block == SpaceRtsSlotBlock.NeedsBuilding ? SpaceRtsCommandResult.MissingRequirement
                    : block == SpaceRtsSlotBlock.Done ? SpaceRtsCommandResult.AlreadyResearched : SpaceRtsCommandResult.NothingToDo);
                return;
            }
            switch (s.Command)
            {
                // Move, Attack, Gather, Repair and Rally only switch into a target mode; the next
                // left click sends the order through ExecuteTarget.
                case SpaceRtsCommand.Move: Mode = SpaceRtsCommanderMode.TargetMove; break;
                case SpaceRtsCommand.Attack: Mode = SpaceRtsCommanderMode.TargetAttack; break;
                case SpaceRtsCommand.Gather: Mode = SpaceRtsCommanderMode.TargetGather; break;
                case SpaceRtsCommand.Repair: Mode = SpaceRtsCommanderMode.TargetRepair; break;
                case SpaceRtsCommand.Rally: Mode = SpaceRtsCommanderMode.TargetRally; break;
                case SpaceRtsCommand.Build: Mode = SpaceRtsCommanderMode.BuildMenu; break;
                // Stop goes at once to the whole selection.
                case SpaceRtsCommand.Stop: IssueOn(SpaceRtsSimCommandKind.Stop, selection, selectionCount, 0, 0, 0); break;
                case SpaceRtsCommand.ReturnCargo: ReturnCargo(); break;
                case SpaceRtsCommand.Train: TrainProduct(SpaceRtsSimStats.ProductOf(s.Unit)); break;
                case SpaceRtsCommand.UpgradeWeapons:
                case SpaceRtsCommand.UpgradeArmour: TrainProduct(ResearchProduct(s.Command)); break;
                case SpaceRtsCommand.Place:
                    placeKind = s.Building;
                    Mode = SpaceRtsCommanderMode.Place;
                    // Computes the footprint position straight away, so the preview and placeValid
                    // are current before the next tick.
                    UpdatePlacement();
                    break;
                case SpaceRtsCommand.Cancel:
                    if (CancelMode()) break;
                    // The newest queue entry goes first; an unfinished building is pulled down.
                    int b = QueuedBuilding();
                    if (b < 0) { Reject(SpaceRtsCommandResult.NothingToDo); break; }
                    // The command is built over the selection with count 1; Ids is then pointed at
                    // bufferA, whose first entry is set to the building's own id.
                    SpaceRtsSimCommand c = Make(SpaceRtsSimCommandKind.Cancel, selection, 1, 0, 0, 0);
                    c.Ids = bufferA;
                    bufferA[0] = Sim.Entity(b).Id;
                    // A complete building cancels its last queue entry (QueueCount - 1); an
                    // unfinished one sends -1.
                    c.QueueSlot = Sim.Entity(b).Complete ? Sim.Entity(b).QueueCount - 1 : -1;
                    Record(SpaceRtsSimCommandKind.Cancel, Sim.Issue(in c));
                    break;
            }
        }

        // ----- selection and orders by pointer ---------------------------

        /// <summary>
        /// The id under a world pixel: a visible unit within its radius, else a building on its
        /// footprint (own, or foreign once seen), else a crystal node within 10 px; 0 for none.
        /// </summary>
        private int Pick(int wx, int wy)
        {
            // Converts the point to fixed point so it can be compared with entity positions.
            int fx = SpaceRtsFx.FromPx(wx), fy = SpaceRtsFx.FromPx(wy);
            int building = 0;
            // Scans every slot up to EntityHighWater, skipping empty slots and foreign objects the
            // player cannot see. A unit hit returns at once, so units win over buildings; a
            // building hit is only remembered, and the last matching slot wins.
            for (int s = 0; s < Sim.EntityHighWater; s++)
            {
                ref readonly SpaceRtsEntity e = ref Sim.Entity(s);
                if (e.Id == 0 || (e.Owner != Player && !IsVisibleForeign(in e))) continue;
                if (e.Class == SpaceRtsEntityClass.Unit)
                {
                    // Three pixels of slack around the unit's radius make small units easier to
                    // click.
                    int r = SpaceRtsFx.FromPx(SpaceRtsSimStats.Unit(e.Faction, e.Unit).Radius + 3);
                    if (SpaceRtsFx.DistSq(e.X, e.Y, fx, fy) <= (long)r * r) return e.Id;
                    continue;
                }
                int fp = SpaceRtsSimStats.Building(e.Faction, e.Building).Footprint;
                // FloorDiv keeps negative pixels on the right tile: -1 px is tile -1, not 0.
                int tx = FloorDiv(wx, Tile), ty = FloorDiv(wy, Tile);
                if (tx >= e.TileX && ty >= e.TileY && tx < e.TileX + fp && ty < e.TileY + fp) building = e.Id;
            }
            if (building != 0) return building;
            // Crystal nodes are tried only when no unit or building matched; empty nodes and nodes
            // on unexplored tiles are skipped.
            for (int n = 0; n < Sim.NodeCount; n++)
            {
                ref readonly SpaceRtsCrystalNode node = ref Sim.Node(n);
                if (node.Amount > 0 && Sim.Vision(Player).Get(node.TileX, node.TileY) != SpaceRtsFog.Unexplored
                    && SpaceRtsFx.DistSq(node.X, node.Y, fx, fy) <= (long)SpaceRtsFx.FromPx(10) * SpaceRtsFx.FromPx(10)) return node.Id;
            }
            return 0;
        }

        /// <summary>
        /// A click: an own unit or building is selected (shift toggles a unit in and out of a
        /// unit selection), a double click takes every own unit of that kind on screen, a seen
        /// foreign object is shown alone; empty ground clears unless shift is held.
        /// </summary>
        private void ClickSelect(bool additive)
        {
            int wx, wy;
            ScreenToWorld(pointerX, pointerY, out wx, out wy);
            int id = Pick(wx, wy);
            // A double click needs the same non-zero id within DoubleClickSeconds. The time and id
            // are stored even for empty clicks, so clicking ground in between breaks a double
            // click.
            bool doubleClick = id != 0 && id == lastClickId && clock - lastClickTime <= DoubleClickSeconds;
            lastClickId = id;
            lastClickTime = clock;
            // Crystal nodes cannot be selected; clicking one acts like clicking ground.
            if (id == 0 || SpaceRtsSim.IsCrystalId(id)) { if (!additive) ClearSelection(); return; }
            // The id masked with SlotMask gives the entity slot.
            ref readonly SpaceRtsEntity e = ref Sim.Entity(id & SpaceRtsSim.SlotMask);
            // A foreign object is shown alone, even with shift.
            if (e.Owner != Player) { bufferA[0] = id; SetSelection(bufferA, 1, SelectionKind.Foreign); return; }
            // An own building replaces the selection alone; shift has no effect for it.
            if (e.Class != SpaceRtsEntityClass.Unit) { bufferA[0] = id; SetSelection(bufferA, 1, SelectionKind.Buildings); return; }
            if (doubleClick)
            {
                int n = 0;
                // The double-click scan takes, in slot order and up to 32, own units of the
                // clicked unit's kind whose position lies inside the world view.
                for (int s = 0; s < Sim.EntityHighWater && n < MaxSelection; s++)
                {
                    ref readonly SpaceRtsEntity o = ref Sim.Entity(s);
                    WorldToScreen(SpaceRtsFx.ToPx(o.X), SpaceRtsFx.ToPx(o.Y), out int sx, out int sy);
                    if (o.Id != 0 && o.Owner == Player && o.Class == SpaceRtsEntityClass.Unit && o.Unit == e.Unit && InWorld(sx, sy))
                        bufferA[n++] = o.Id;
                }
                SetSelection(bufferA, n, SelectionKind.Units);
                return;
            }
            // Shift only toggles within a unit selection. Shift-clicking a unit while a building
            // or foreign object is selected falls through and selects that unit alone.
            if (additive && selectionKind == SelectionKind.Units)
            {
                if (!RemoveFromSelection(id)) AddToSelection(id);
                SelectionChanged();
                return;
            }
            bufferA[0] = id;
            SetSelection(bufferA, 1, SelectionKind.Units);
        }

        /// <summary>A drag box takes the own units inside it (added to a unit selection with
        /// shift); a box with none of them leaves the selection as it was.</summary>
        private void BoxSelect(bool additive)
        {
            // The corners are sorted so a drag in any direction gives the same box; unit pixel
            // positions are tested inclusively against it.
            int x0, y0, x1, y1;
            ScreenToWorld(Math.Min(pressX, pointerX), Math.Min(pressY, pointerY), out x0, out y0);
            ScreenToWorld(Math.Max(pressX, pointerX), Math.Max(pressY, pointerY), out x1, out y1);
            int n = 0;
            for (int s = 0; s < Sim.EntityHighWater && n < MaxSelection; s++)
            {
                ref readonly SpaceRtsEntity e = ref Sim.Entity(s);
                if (e.Id == 0 || e.Owner != Player || e.Class != SpaceRtsEntityClass.Unit) continue;
                int px = SpaceRtsFx.ToPx(e.X), py = SpaceRtsFx.ToPx(e.Y);
                if (px >= x0 && px <= x1 && py >= y0 && py <= y1) bufferA[n++] = e.Id;
            }
            // An empty box keeps the selection and leaves Mode unchanged.
            if (n == 0) return;
            // With shift, the box adds to a unit selection; a shifted box over a building
            // selection replaces it.
            if (additive && selectionKind == SelectionKind.Units)
            {
                for (int i = 0; i < n; i++) AddToSelection(bufferA[i]);
                SelectionChanged();
                return;
            }
            SetSelection(bufferA, n, SelectionKind.Units);
        }

        /// <summary>
        /// A right click does what the target suggests: own units attack a seen enemy, workers
        /// mine a crystal node, repair an own damaged building or deliver to an own HQ (the rest
        /// move there); otherwise they move to the point. Own production buildings set their
        /// rally point.
        /// </summary>
        private void SmartOrder(int wx, int wy, int pick)
        {
            // A building selection only sets rally points; foreign or empty selections get no
            // order.
            if (selectionKind == SelectionKind.Buildings) { IssueRally(wx, wy, pick); return; }
            if (selectionKind != SelectionKind.Units) return;
            int slot;
            if (pick != 0 && SpaceRtsSim.IsCrystalId(pick))
            {
                // Workers gather while the rest of the selection moves to the click point; the
                // marker appears only when SplitOrder reports Ok.
                if (SplitOrder(SpaceRtsSimCommandKind.Gather, pick, false, wx, wy) == SpaceRtsCommandResult.Ok) SetMarker(SpaceRtsMarkerKind.Gather, wx, wy);
                return;
            }
            if (pick != 0 && Sim.TryGetSlot(pick, out slot))
            {
                ref readonly SpaceRtsEntity t = ref Sim.Entity(slot);
                if (t.Owner != Player)
                {
                    // Every selected unit, workers included, attacks a foreign target.
                    if (IssueOn(SpaceRtsSimCommandKind.Attack, selection, selectionCount, pick, 0, 0) == SpaceRtsCommandResult.Ok)
                        SetMarker(SpaceRtsMarkerKind.Attack, wx, wy);
                    return;
                }
                // Repair is tried before delivery, so workers repair an unfinished or damaged HQ
                // instead of delivering to it.
                if (t.Class == SpaceRtsEntityClass.Building && NeedsRepair(in t) && CountWorkers(bufferB, false) > 0)
                {
                    SplitOrder(SpaceRtsSimCommandKind.Repair, pick, false, wx, wy);
                    return;
                }
                // Only workers carrying cargo deliver, and every other selected unit moves to the
                // point. No marker is set for repair or delivery.
                if (t.Class == SpaceRtsEntityClass.Building && t.Building == SpaceRtsBuildingKind.HQ && t.Complete && CountWorkers(bufferB, true) > 0)
                {
                    SplitOrder(SpaceRtsSimCommandKind.Gather, pick, true, wx, wy);
                    return;
                }
            }
            // Anything not handled above becomes a move order for the whole selection.
            if (IssuePoint(SpaceRtsSimCommandKind.Move, wx, wy) == SpaceRtsCommandResult.Ok) SetMarker(SpaceRtsMarkerKind.Move, wx, wy);
        }

        /// <summary>The id of the own complete HQ nearest a unit, or 0.</summary>
        private int NearestOwnHq(int unitId)
        {
            // An unknown unit id gives 0. Among own complete HQs the smallest squared distance
            // wins, and a tie keeps the earlier slot.
            if (!Sim.TryGetSlot(unitId, out int u)) return 0;
            int best = 0;
            long bestD = long.MaxValue;
            for (int s = 0; s < Sim.EntityHighWater; s++)
            {
                ref readonly SpaceRtsEntity e = ref Sim.Entity(s);
                if (e.Id == 0 || e.Owner != Player || e.Class != SpaceRtsEntityClass.Building || e.Building != SpaceRtsBuildingKind.HQ || !e.Complete) continue;
                long d = SpaceRtsFx.DistSq(e.X, e.Y, Sim.Entity(u).X, Sim.Entity(u).Y);
                if (d < bestD) { bestD = d; best = e.Id; }
            }
            return best;
        }

        /// <summary>
        /// After each sim tick: the dead leave the selection, placement is checked again, and
        /// the tick counts as active play while the last input is recent.
        /// </summary>
        public void AfterTick()
        {
            // Compacts the selection in place, keeping its order and dropping ids the sim no
            // longer finds.
            int before = selectionCount, n = 0;
            for (int i = 0; i < selectionCount; i++)
                if (Sim.TryGetSlot(selection[i], out _)) selection[n++] = selection[i];
            // The view is updated only when something was dropped; unlike SelectionChanged, this
            // leaves Mode and sounds alone.
            if (n != before)
            {
                selectionCount = n;
                if (n == 0) selectionKind = SelectionKind.None;
                View.SetSelection(selection, selectionCount);
            }
            // Placement is checked again every tick, so placeValid follows changes in the grid and
            // fog even when the pointer does not move.
            if (Mode == SpaceRtsCommanderMode.Place) UpdatePlacement();
            // A tick counts as active while fewer than ActiveWindowTicks ticks have passed since
            // the last NoteActivity.
            if (ticksSinceActivity < ActiveWindowTicks) ActiveTicks++;
            if (ticksSinceActivity < int.MaxValue) ticksSinceActivity++;
        }

        /// <summary>
        /// Copies at most 32 ids; an empty copy sets the kind to None whatever kind was passed.
        /// </summary>
        private void SetSelection(int[] ids, int count, SelectionKind kind)
        {
            selectionCount = Math.Min(count, MaxSelection);
            Array.Copy(ids, selection, selectionCount);
            selectionKind = selectionCount > 0 ? kind : SelectionKind.None;
            SelectionChanged();
        }

        /// <summary>
        /// Clearing an empty selection does nothing and keeps the current mode.
        /// </summary>
        private void ClearSelection()
        {
            if (selectionCount == 0) return;
            selectionCount = 0;
            selectionKind = SelectionKind.None;
            SelectionChanged();
        }

        /// <summary>
        /// Duplicates are ignored and ids past 32 are dropped silently; callers call
        /// SelectionChanged themselves afterwards.
        /// </summary>
        private void AddToSelection(int id)
        {
            for (int i = 0; i < selectionCount; i++) if (selection[i] == id) return;
            if (selectionCount < MaxSelection) selection[selectionCount++] = id;
        }

        /// <summary>
        /// Shifts the later ids down to keep their order; returns whether the id was present.
        /// </summary>
        private bool RemoveFromSelection(int id)
        {
            for (int i = 0; i < selectionCount; i++)
            {
                if (selection[i] == id)
                {
                    Array.Copy(selection, i + 1, selection, i, selectionCount - i - 1);
                    selectionCount--;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Every selection change counts as activity, drops any placement or target mode back to
        /// Normal, and tells the view and the sound hook.
        /// </summary>
        private void SelectionChanged()
        {
            NoteActivity();
            Mode = SpaceRtsCommanderMode.Normal;
            placeValid = false;
            View.SetSelection(selection, selectionCount);
            sounds.SelectionChanged(selectionCount);
        }

        /// <summary>
        /// False when either id is gone or either entity is not a building.
        /// </summary>
        private bool SameBuildingKind(int idA, int idB)
        {
            int a, b;
            return Sim.TryGetSlot(idA, out a) && Sim.TryGetSlot(idB, out b)
                && Sim.Entity(a).Class == SpaceRtsEntityClass.Building && Sim.Entity(b).Class == SpaceRtsEntityClass.Building
                && Sim.Entity(a).Building == Sim.Entity(b).Building;
        }

        /// <summary>
        /// A foreign building counts once Sim.CanTarget allows it; a foreign unit counts only while
        /// its tile is Visible.
        /// </summary>
        private bool IsVisibleForeign(in SpaceRtsEntity e)
        {
            if (e.Class == SpaceRtsEntityClass.Building) return Sim.CanTarget(Player, e.Id);
            return Sim.Vision(Player).Get(SpaceRtsFx.ToTile(e.X), SpaceRtsFx.ToTile(e.Y)) == SpaceRtsFog.Visible;
        }

        /// <summary>
        /// Copies the live members this player still owns into the buffer. The kind comes from the
        /// first such member, so a group saved from units reads as Units.
        /// </summary>
        private int AliveGroup(int group, int[] into, out SelectionKind kind)
        {
            kind = SelectionKind.None;
            int n = 0;
            int[] g = groups[group];
            for (int i = 0; i < groupSize[group]; i++)
            {
                int slot;
                if (Sim.TryGetSlot(g[i], out slot) && Sim.Entity(slot).Owner == Player)
                {
                    into[n++] = g[i];
                    if (kind == SelectionKind.None) kind = Sim.Entity(slot).Class == SpaceRtsEntityClass.Unit ? SelectionKind.Units : SelectionKind.Buildings;
                }
            }
            return n;
        }

        /// <summary>
        /// Averages the fixed-point positions of the live members, summing in longs, and centres
        /// the view on that point converted to pixels.
        /// </summary>
        private void CentreOnSelection()
        {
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
            if (n > 0) View.CentreOn(SpaceRtsFx.ToPx((int)(sx / n)), SpaceRtsFx.ToPx((int)(sy / n)));
        }

        /// <summary>
        /// Reports the four letters used for keyboard scrolling, in either case.
        /// </summary>
        public static bool IsScrollLetter(char letter)
        {
            char up = char.ToUpperInvariant(letter);
            return up == 'W' || up == 'A' || up == 'S' || up == 'D';
        }

        /// <summary>
        /// Any kind not listed, Turret included, gets 'T'.
        /// </summary>
        public static char BuildHotkey(SpaceRtsBuildingKind kind)
        {
            switch (kind)
            {
                case SpaceRtsBuildingKind.HQ: return 'Q';
                case SpaceRtsBuildingKind.Supply: return 'U';
                case SpaceRtsBuildingKind.Barracks: return 'R';
                case SpaceRtsBuildingKind.Factory: return 'F';
                case SpaceRtsBuildingKind.TechLab: return 'L';
                default: return 'T';
            }
        }

        /// <summary>
        /// Every call here passes pressed as false, so only build slots ever show as pressed.
        /// </summary>
        private void Set(int slot, SpaceRtsCommand command, char hotkey, bool pressed)
        {
            card[slot] = new SpaceRtsCommandSlot { Command = command, Hotkey = hotkey, Pressed = pressed };
        }

        /// <summary>
        /// Mode is reset to Normal before the order is sent, so a refused target still ends the
        /// mode.
        /// </summary>
        private void ExecuteTarget(int wx, int wy, int pick)
        {
            SpaceRtsCommanderMode mode = Mode;
            Mode = SpaceRtsCommanderMode.Normal;
            SpaceRtsCommandResult result;
            SpaceRtsMarkerKind marker = SpaceRtsMarkerKind.None;
            switch (mode)
            {
                case SpaceRtsCommanderMode.TargetAttack:
                    // A live foreign entity is attacked directly; anything else, whether ground,
                    // an own object or a crystal, becomes an attack-move to the point.
                    result = pick != 0 && !SpaceRtsSim.IsCrystalId(pick) && Sim.TryGetSlot(pick, out _) && Sim.Entity(pick & 1023).Owner != Player
                        ? IssueOn(SpaceRtsSimCommandKind.Attack, selection, selectionCount, pick, 0, 0)
                        : IssuePoint(SpaceRtsSimCommandKind.AttackMove, wx, wy);
                    marker = SpaceRtsMarkerKind.Attack;
                    break;
                case SpaceRtsCommanderMode.TargetMove:
                    result = IssuePoint(SpaceRtsSimCommandKind.Move, wx, wy);
                    marker = SpaceRtsMarkerKind.Move;
                    break;
                case SpaceRtsCommanderMode.TargetGather:
                case SpaceRtsCommanderMode.TargetRepair:
                {
                    bool gather = mode == SpaceRtsCommanderMode.TargetGather;
                    // Gather accepts a crystal node or any live entity, and Repair accepts only a
                    // live entity; ownership and damage are not checked here.
                    bool ok = gather
                        ? pick != 0 && SpaceRtsSim.IsCrystalId(pick) || pick != 0 && !SpaceRtsSim.IsCrystalId(pick) && Sim.TryGetSlot(pick, out _)
                        : pick != 0 && !SpaceRtsSim.IsCrystalId(pick) && Sim.TryGetSlot(pick, out _);
                    int workers = CountWorkers(bufferB, false);
                    // When the selection has no workers this reports WrongKind before the target
                    // is judged; otherwise a bad target reports InvalidTarget.
                    if (!ok || workers == 0) { Reject(workers == 0 ? SpaceRtsCommandResult.WrongKind : SpaceRtsCommandResult.InvalidTarget); return; }
                    // Only the workers get the order, and other selected units are left as they
                    // are. Repair uses the Gather marker too.
                    result = IssueOn(gather ? SpaceRtsSimCommandKind.Gather : SpaceRtsSimCommandKind.Repair, bufferB, workers, pick, 0, 0);
                    marker = SpaceRtsMarkerKind.Gather;
                    break;
                }
                case SpaceRtsCommanderMode.TargetRally:
                    IssueRally(wx, wy, pick);
                    return;
                default:
                    return;
            }
            if (result == SpaceRtsCommandResult.Ok) SetMarker(marker, wx, wy);
        }

        /// <summary>
        /// Sends the point, clamped to the map, and any picked id to the selected buildings; the
        /// marker appears only if the sim accepts.
        /// </summary>
        private void IssueRally(int wx, int wy, int pick)
        {
            SpaceRtsSimCommand c = SpaceRtsSimCommand.Make(SpaceRtsSimCommandKind.Rally, Player, selection, selectionCount);
            c.X = PointFx(wx, View.Map.PixelWidth);
            c.Y = PointFx(wy, View.Map.PixelHeight);
            c.TargetId = pick;
            SpaceRtsCommandResult result = Sim.Issue(in c);
            if (Record(SpaceRtsSimCommandKind.Rally, result) == SpaceRtsCommandResult.Ok) SetMarker(SpaceRtsMarkerKind.Rally, wx, wy);
        }

        /// <summary>
        /// Sends every carrying worker to the own complete HQ nearest the first of them, so all of
        /// them go to the same HQ.
        /// </summary>
        private void ReturnCargo()
        {
            int workers = CountWorkers(bufferB, true);
            if (workers == 0) { Reject(SpaceRtsCommandResult.NothingToDo); return; }
            int hq = NearestOwnHq(bufferB[0]);
            if (hq == 0) { Reject(SpaceRtsCommandResult.InvalidTarget); return; }
            IssueOn(SpaceRtsSimCommandKind.Gather, bufferB, workers, hq, 0, 0);
        }

        /// <summary>
        /// Issues the product for the whole selection, with the result going through Record.
        /// </summary>
        private void TrainProduct(SpaceRtsProduct product)
        {
            SpaceRtsSimCommand c = SpaceRtsSimCommand.Make(SpaceRtsSimCommandKind.Train, Player, selection, selectionCount);
            c.Product = product;
            Record(SpaceRtsSimCommandKind.Train, Sim.Issue(in c));
        }

        /// <summary>
        /// Returns a slot index, not an id: the first selected building that is unfinished or has a
        /// queue, or -1.
        /// </summary>
        private int QueuedBuilding()
        {
            for (int i = 0; i < selectionCount; i++)
            {
                int slot;
                if (Sim.TryGetSlot(selection[i], out slot) && Sim.Entity(slot).Class == SpaceRtsEntityClass.Building
                    && (!Sim.Entity(slot).Complete || Sim.Entity(slot).QueueCount > 0)) return slot;
            }
            return -1;
        }

        /// <summary>
        /// Checks placement again at click time, requires a worker, and sends the build order with
        /// the worker nearest the footprint centre first.
        /// </summary>
        private void TryPlace()
        {
            UpdatePlacement();
            if (!placeValid) { Reject(SpaceRtsCommandResult.Blocked); return; }
            int workers = CountWorkers(bufferB, false);
            // Without workers, placement ends in Normal mode rather than the build menu.
            if (workers == 0) { Mode = SpaceRtsCommanderMode.Normal; Reject(SpaceRtsCommandResult.WrongKind); return; }
            int fp = SpaceRtsSimStats.Building(Sim.Player(Player).Faction, placeKind).Footprint;
            // The footprint centre in fixed point: tile 5 with footprint 3 gives 5 * 16 + 24 = 104
            // px on that axis.
            int cx = SpaceRtsFx.FromPx(placeTileX * Tile + fp * Tile / 2), cy = SpaceRtsFx.FromPx(placeTileY * Tile + fp * Tile / 2);
            int nearest = 0;
            long best = long.MaxValue;
            for (int i = 0; i < workers; i++)
            {
                int slot;
                Sim.TryGetSlot(bufferB[i], out slot);
                long dist = SpaceRtsFx.DistSq(Sim.Entity(slot).X, Sim.Entity(slot).Y, cx, cy);
                if (dist < best) { best = dist; nearest = i; }
            }
            // Swaps the nearest worker into index 0 so it comes first in the Build command's id
            // list.
            int t = bufferB[0]; bufferB[0] = bufferB[nearest]; bufferB[nearest] = t;
            SpaceRtsSimCommand c = SpaceRtsSimCommand.Make(SpaceRtsSimCommandKind.Build, Player, bufferB, workers);
            c.Building = placeKind;
            c.TileX = placeTileX;
            c.TileY = placeTileY;
            // On success placement ends and the Gather marker shows at the footprint centre; on
            // failure the mode stays Place for another try.
            if (Record(SpaceRtsSimCommandKind.Build, Sim.Issue(in c)) == SpaceRtsCommandResult.Ok)
            {
                Mode = SpaceRtsCommanderMode.Normal;
                placeValid = false;
                SetMarker(SpaceRtsMarkerKind.Gather, SpaceRtsFx.ToPx(cx), SpaceRtsFx.ToPx(cy));
            }
        }

        /// <summary>
        /// Centres the footprint on the pointer: footprint 2 at world x 100 gives FloorDiv(100 - 16
        /// + 8, 16) = tile 5, which covers pixels 80 to 111.
        /// </summary>
        private void UpdatePlacement()
        {
            int fp = SpaceRtsSimStats.Building(Sim.Player(Player).Faction, placeKind).Footprint;
            int wx, wy;
            ScreenToWorld(pointerX, pointerY, out wx, out wy);
            placeTileX = FloorDiv(wx - fp * Tile / 2 + Tile / 2, Tile);
            placeTileY = FloorDiv(wy - fp * Tile / 2 + Tile / 2, Tile);
            // Valid only when the pointer is in the world view, the grid accepts the kind at that
            // spot and every footprint tile has been explored.
            placeValid = InWorld(pointerX, pointerY)
                && Sim.Grid.CanPlace(placeKind, fp, placeTileX, placeTileY) == SpaceRtsCommandResult.Ok
                && FootprintExplored(placeTileX, placeTileY, fp);
        }

        /// <summary>
        /// Any unexplored tile in the fp by fp square fails the check.
        /// </summary>
        private bool FootprintExplored(int tx, int ty, int fp)
        {
            SpaceRtsFog f = Sim.Vision(Player);
            for (int dy = 0; dy < fp; dy++)
            {
                for (int dx = 0; dx < fp; dx++) if (f.Get(tx + dx, ty + dy) == SpaceRtsFog.Unexplored) return false;
            }
            return true;
        }

        /// <summary>
        /// Gives workerKind to the workers (only carrying ones when asked) and a move to the point
        /// to every other selected unit.
        /// </summary>
        private SpaceRtsCommandResult SplitOrder(SpaceRtsSimCommandKind workerKind, int target, bool carryingOnly, int wx, int wy)
        {
            int workers = CountWorkers(bufferB, carryingOnly);
            int others = 0;
            // IndexOf against the worker list gathers the non-workers into bufferA.
            for (int i = 0; i < selectionCount; i++) if (IndexOf(bufferB, workers, selection[i]) < 0) bufferA[others++] = selection[i];
            SpaceRtsCommandResult workerResult = workers > 0 ? Sim.Issue(Make(workerKind, bufferB, workers, target, 0, 0)) : SpaceRtsCommandResult.WrongKind;
            if (others > 0)
            {
                SpaceRtsCommandResult otherResult = Sim.Issue(Make(SpaceRtsSimCommandKind.Move, bufferA, others, 0, PointFx(wx, View.Map.PixelWidth), PointFx(wy, View.Map.PixelHeight)));
                // The move result is recorded only when the worker order failed and the move
                // succeeded. Otherwise the worker result is recorded, including WrongKind when
                // there were no workers.
                if (workerResult != SpaceRtsCommandResult.Ok && otherResult == SpaceRtsCommandResult.Ok) return Record(SpaceRtsSimCommandKind.Move, otherResult);
            }
            return Record(workerKind, workerResult);
        }

        /// <summary>
        /// Sends a point order to the whole selection, with the point clamped to the map and
        /// converted to fixed point.
        /// </summary>
        private SpaceRtsCommandResult IssuePoint(SpaceRtsSimCommandKind kind, int wx, int wy)
        {
            return IssueOn(kind, selection, selectionCount, 0, PointFx(wx, View.Map.PixelWidth), PointFx(wy, View.Map.PixelHeight));
        }

        private SpaceRtsCommandResult IssueOn(SpaceRtsSimCommandKind kind, int[] ids, int count, int target, int x, int y)
        {
            return Record(kind, Sim.Issue(Make(kind, ids, count, target, x, y)));
        }

        private SpaceRtsSimCommand Make(SpaceRtsSimCommandKind kind, int[] ids, int count, int target, int x, int y)
        {
            SpaceRtsSimCommand c = SpaceRtsSimCommand.Make(kind, Player, ids, count);
            c.TargetId = target;
            c.X = x;
            c.Y = y;
            return c;
        }

        /// <summary>
        /// Every sim result passes through here: it counts as activity, is stored with its kind,
        /// increments CommandSerial, and plays an acknowledgement or becomes a rejection message.
        /// </summary>
        private SpaceRtsCommandResult Record(SpaceRtsSimCommandKind kind, SpaceRtsCommandResult result)
        {
            NoteActivity();
            LastCommandKind = kind;
            LastCommandResult = result;
            CommandSerial++;
            if (result == SpaceRtsCommandResult.Ok) sounds.OrderAcknowledged(kind);
            else Reject(result);
            return result;
        }

        /// <summary>
        /// Refusals made here without asking the sim call this directly, leaving CommandSerial and
        /// LastCommandResult unchanged.
        /// </summary>
        private void Reject(SpaceRtsCommandResult result)
        {
            messageResult = result;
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

        /// <summary>
        /// Only unit selections can have workers, and dead ids are skipped. The return value is the
        /// number of ids written to the front of into.
        /// </summary>
        private int CountWorkers(int[] into, bool carryingOnly)
        {
            int n = 0;
            if (selectionKind != SelectionKind.Units) return 0;
            for (int i = 0; i < selectionCount; i++)
            {
                int slot;
                if (Sim.TryGetSlot(selection[i], out slot) && Sim.Entity(slot).Unit == SpaceRtsUnitKind.Worker
                    && (!carryingOnly || Sim.Entity(slot).Carry > 0)) into[n++] = selection[i];
            }
            return n;
        }

        private static bool NeedsRepair(in SpaceRtsEntity t)
        {
            // A building needs repair when unfinished or damaged; a unit only when it is a vehicle
            // kind that has lost hp.
            if (t.Class == SpaceRtsEntityClass.Building) return !t.Complete || t.Hp < t.MaxHp;
            return SpaceRtsSimStats.IsVehicle(t.Unit) && t.Hp < t.MaxHp;
        }

        private static bool IsTargetMode(SpaceRtsCommanderMode mode)
        {
            return mode == SpaceRtsCommanderMode.TargetAttack || mode == SpaceRtsCommanderMode.TargetMove || mode == SpaceRtsCommanderMode.TargetGather || mode == SpaceRtsCommanderMode.TargetRepair || mode == SpaceRtsCommanderMode.TargetRally;
        }

        private static int IndexOf(int[] ids, int count, int id)
        {
            for (int i = 0; i < count; i++) if (ids[i] == id) return i;
            return -1;
        }

        /// <summary>
        /// Clamps the pixel into the map, converts it to fixed point and adds 128 fixed units.
        /// </summary>
        private static int PointFx(int px, int limitPx) { return SpaceRtsFx.FromPx(Clamp(px, 0, limitPx - 1)) + 128; }
        /// <summary>
        /// Rounds toward negative infinity for positive b: -1 / 16 gives -1 and -17 / 16 gives -2,
        /// where C# division would give 0 and -1.
        /// </summary>
        private static int FloorDiv(int a, int b) { return a < 0 ? -((-a + b - 1) / b) : a / b; }
        /// <summary>
        /// Requires min &lt;= max.
        /// </summary>
        private static int Clamp(int v, int min, int max) { return v < min ? min : v > max ? max : v; }

        private enum PressKind : byte { None, World, Minimap }
        private enum SelectionKind : byte { None, Units, Buildings, Foreign }
    }
}
