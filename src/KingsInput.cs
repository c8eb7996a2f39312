/*
 * Turns keyboard and mouse state into one 64-bit engine mask per poll and into a KingsInputFrame
 * in grid space. Poll reads devices through the Input System, or the legacy Input API for a device
 * the Input System lacks. It then ORs in script-held bits and derives press and release edges
 * against the previous poll. Letter keys go through SpaceRtsKeyLayout, which EnsureLayout rebuilds
 * when the keyboard or its layout changes. Reset re-bases the edge history on the keys down now,
 * so keys already held do not count as presses on the next Poll.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace InternetCafeIdle
{
    // Everything the engine saw of the player during one tick, sampled from the device immediately before the tick.
    // X/Y are in 640x480 grid space with origin at the top-left of the grid; Inside is false outside the stage.
    public struct KingsInputFrame
    {
        /// <summary>
        /// These are floored grid coordinates. Both are -1 when no pointer could be mapped onto the
        /// stage, and Inside then stays false.
        /// </summary>
        public int X;
        public int Y;
        public bool Inside;
        /// <summary>
        /// Each is -1, 0 or +1 from held arrow or WASD keys. Opposite keys held together cancel to
        /// 0.
        /// </summary>
        public int ScrollX;
        public int ScrollY;
        /// <summary>
        /// LeftDown and RightDown are press edges this tick and LeftUp is the release edge, while
        /// Shift and Ctrl report held state.
        /// </summary>
        public bool LeftDown;
        public bool LeftUp;
        public bool RightDown;
        public bool Shift;
        public bool Ctrl;
        public int Letters; // bit 0='a'..25='z'
        public int Digits; // bit 0='0'..9='9'
    }

    // Polled keyboard/mouse state as engine bit holds plus per-tick edges ("went down this tick").
    // Letter keys are translated through a layout table rebuilt from the device's keyboard layout.
    internal sealed class KingsKeys
    {
        /// <summary>
        /// Engine bits 36 to 45 sit above the 26 letter bits (0 to 25) and the 10 digit bits (26 to
        /// 35), so one ulong carries every key the engine reads.
        /// </summary>
        public const ulong Up = 1ul << 36;
        public const ulong Down = 1ul << 37;
        public const ulong Left = 1ul << 38;
        public const ulong Right = 1ul << 39;
        public const ulong Escape = 1ul << 40;
        public const ulong Enter = 1ul << 41;
        public const ulong Shift = 1ul << 42;
        public const ulong Ctrl = 1ul << 43;
        public const ulong MouseLeft = 1ul << 44;
        public const ulong MouseRight = 1ul << 45;

        // Engine bit of a letter, 'a'..'z'.
        public static ulong Letter(char c)
        {
            // Upper-casing first maps both cases to one bit: 'c' and 'C' both give 'C' - 'A' = 2,
            // so bit 2.
            return 1ul << (char.ToUpperInvariant(c) - 'A');
        }

        public static ulong Digit(int d)
        {
            // Digits follow the letters: Digit(0) is bit 26 and Digit(9) is bit 35, just below Up.
            return 1ul << (26 + d);
        }

        // US key ids in a..z order, resolved through the active device layout (see SpaceRtsKeyLayout).
        private static readonly Key[] LetterKeys =
        {
            Key.A, Key.B, Key.C, Key.D, Key.E, Key.F, Key.G, Key.H, Key.I, Key.J,
            Key.K, Key.L, Key.M, Key.N, Key.O, Key.P, Key.Q, Key.R, Key.S, Key.T,
            Key.U, Key.V, Key.W, Key.X, Key.Y, Key.Z
        };
        private static readonly Key[] DigitKeys = { Key.Digit0, Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5, Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9 };
        /// <summary>
        /// Shared by all instances and filled on the first layout rebuild with the Key enum values
        /// of LetterKeys in a..z order.
        /// </summary>
        private static int[] usKeyIds;
        private readonly SpaceRtsKeyLayout layout = new SpaceRtsKeyLayout();
        /// <summary>
        /// Scratch buffers reused across rebuilds. They only grow, to the largest key count seen,
        /// so a later rebuild on the same device allocates nothing.
        /// </summary>
        private int[] candidateKeys = new int[0];
        private string[] candidateNames = new string[0];

        public SpaceRtsKeyLayout Layout { get { return layout; } }

        // Last device pointer position in screen space.
        public Vector2 DevicePointer { get; private set; }
        public bool HasDevicePointer { get; private set; }

        /// <summary>
        /// Device-plus-script bits from the last Poll or Reset, used to find press and release
        /// edges.
        /// </summary>
        private ulong previous;
        /// <summary>
        /// Bits queued by Inject. They join the next Poll's Pressed edges once and are then
        /// cleared.
        /// </summary>
        private ulong injected;

        public ulong Held { get; private set; }
        public ulong Pressed { get; private set; }

        // Engine bits held by script this frame, OR-ed over device state.
        public ulong ScriptHeld { get; set; }

        // Skips reading the devices when sampling; only script bits and the script pointer count.
        public bool IgnoreDevices { get; set; }

        /// <summary>
        /// When set, ScriptPointerX/Y replace the device pointer as grid coordinates and
        /// HasDevicePointer reads false.
        /// </summary>
        public bool HasScriptPointer { get; set; }
        public int ScriptPointerX { get; set; }
        public int ScriptPointerY { get; set; }

        public bool WasPressed(ulong bits)
        {
            return (Pressed & bits) != 0;
        }

        // Reports a press detected elsewhere as a Pressed edge on the next poll.
        public void Inject(ulong bits)
        {
            injected |= bits;
        }

        // Samples the device once. `stage` is the UI rect whose local space is grid space (local x = X, local y = Y from the top).
        public KingsInputFrame Poll(RectTransform stage, Camera uiCamera)
        {
            Vector2 pointer = Vector2.zero;
            bool platformPointer = false;
            // ScriptHeld is ORed in after the device read, so script bits still count when
            // IgnoreDevices is set.
            ulong current = (IgnoreDevices ? 0UL : ReadDevices(out pointer, out platformPointer)) | ScriptHeld;
            DevicePointer = pointer;
            HasDevicePointer = platformPointer && !HasScriptPointer;

            // This parses as (current & ~previous) | injected. A bit is pressed when it was up
            // last poll and is down now, or when it was injected, even if it is still held.
            ulong edges = current & ~previous | injected;
            // Released uses only real state, so an injected bit never produces a release edge.
            ulong released = ~current & previous;
            // Clearing here means an injected press is reported by exactly one Poll.
            injected = 0;
            previous = current;
            Held = current;
            Pressed = edges;

            KingsInputFrame frame = default(KingsInputFrame);
            if (HasScriptPointer)
            {
                frame.X = ScriptPointerX;
                frame.Y = ScriptPointerY;
                // A script pointer is taken as grid coordinates directly and counts as inside only
                // while X is below KingsBlitter.Width and Y below 480.
                frame.Inside = frame.X >= 0 && frame.Y >= 0 && frame.X < KingsBlitter.Width && frame.Y < 480;
            }
            else
            {
                Vector2 local;
                // The screen pointer is mapped into the stage's local space through the UI camera.
                // When that fails, or there is no pointer or stage, X and Y fall back to -1.
                if (platformPointer && stage != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(stage, pointer, uiCamera, out local))
                {
                    Rect rect = stage.rect;
                    frame.X = Mathf.FloorToInt(local.x - rect.xMin);
                    // Local y grows upward, so grid Y is the distance below the rect's top edge.
                    // With yMax = 240, a local y of 240 gives Y = 0, and -239.5 gives floor(479.5)
                    // = 479.
                    frame.Y = Mathf.FloorToInt(rect.yMax - local.y);
                    frame.Inside = frame.X >= 0 && frame.Y >= 0 && frame.X < KingsBlitter.Width && frame.Y < 480;
                }
                else
                {
                    frame.X = -1;
                    frame.Y = -1;
                }
            }
            frame.LeftDown = (edges & MouseLeft) != 0;
            frame.LeftUp = (released & MouseLeft) != 0;
            frame.RightDown = (edges & MouseRight) != 0;
            frame.Shift = (current & Shift) != 0;
            frame.Ctrl = (current & Ctrl) != 0;
            // Letters and Digits carry press edges, not held state. The low 26 bits are a..z, and
            // the next 10 bits, shifted down, are 0..9.
            frame.Letters = (int)(edges & 0x3FFFFFFUL);
            frame.Digits = (int)((edges >> 26) & 0x3FF);

            // Each scroll direction accepts an arrow key or its WASD letter bit. Both are read
            // from held state, so scrolling continues while the key stays down.
            const ulong scrollRight = Right | 1UL << ('D' - 'A');
            const ulong scrollLeft = Left | 1UL << ('A' - 'A');
            const ulong scrollDown = Down | 1UL << ('S' - 'A');
            const ulong scrollUp = Up | 1UL << ('W' - 'A');
            frame.ScrollX = ((current & scrollRight) != 0 ? 1 : 0) - ((current & scrollLeft) != 0 ? 1 : 0);
            frame.ScrollY = ((current & scrollDown) != 0 ? 1 : 0) - ((current & scrollUp) != 0 ? 1 : 0);
            return frame;
        }

        public void Reset()
        {
            Vector2 pointer;
            bool present;
            ulong current = IgnoreDevices ? 0UL : ReadDevices(out pointer, out present);
            // ScriptHeld is folded in as well, so keys or script bits already down when Reset runs
            // are not seen as presses by the next Poll. Held and Pressed read empty until then.
            previous = current | ScriptHeld;
            injected = 0;
            Held = 0;
            Pressed = 0;
        }

        private void EnsureLayout(Keyboard keyboard)
        {
            // Rebuild only when the device or its layout changes.
            string identifier = keyboard.keyboardLayout;
            if (layout.IsCurrent(keyboard, identifier)) return;

            // 'a'..'z' in order, built once.
            if (usKeyIds == null)
            {
                usKeyIds = new int[LetterKeys.Length];
                for (int i = 0; i < LetterKeys.Length; i++) usKeyIds[i] = (int)LetterKeys[i];
            }

            // allKeys may hold nulls.
            var allKeys = keyboard.allKeys;
            if (candidateKeys.Length < allKeys.Count)
            {
                candidateKeys = new int[allKeys.Count];
                candidateNames = new string[allKeys.Count];
            }
            // This counts only non-null keys. The first candidates entries of both buffers are
            // valid, and later entries may be stale from an earlier rebuild, which is why the
            // count goes to Rebuild.
            int candidates = 0;
            for (int i = 0; i < allKeys.Count; i++)
            {
                KeyControl key = allKeys[i];
                if (key == null) continue;
                candidateKeys[candidates] = (int)key.keyCode;
                candidateNames[candidates] = key.displayName;
                candidates++;
            }
            layout.Rebuild(keyboard, identifier, candidates, candidateKeys, candidateNames, usKeyIds);
        }

        private ulong ReadDevices(out Vector2 pointer, out bool hasPointer)
        {
            ulong bits = 0;
            bool hasKeyboard = false;
            pointer = Vector2.zero;
            hasPointer = false;
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                hasKeyboard = true;
                EnsureLayout(keyboard);
                // Bit i stands for letter i as translated by the layout. Ids not above zero are
                // skipped, so those letters always read as up.
                for (int i = 0; i < 26; i++)
                {
                    int key = layout.KeyOf(i);
                    if (key > 0 && keyboard[(Key)key].isPressed) bits |= 1UL << i;
                }
                // Digits use the fixed DigitKeys ids, with no layout translation.
                for (int i = 0; i < DigitKeys.Length; i++) if (keyboard[DigitKeys[i]].isPressed) bits |= Digit(i);
                if (keyboard.upArrowKey.isPressed) bits |= Up;
                if (keyboard.downArrowKey.isPressed) bits |= Down;
                if (keyboard.leftArrowKey.isPressed) bits |= Left;
                if (keyboard.rightArrowKey.isPressed) bits |= Right;
                if (keyboard.escapeKey.isPressed) bits |= Escape;
                // Both Enter keys map to one engine bit, as do the combined shiftKey and ctrlKey
                // controls for either side.
                if (keyboard.enterKey.isPressed || keyboard.numpadEnterKey.isPressed) bits |= Enter;
                if (keyboard.shiftKey.isPressed) bits |= Shift;
                if (keyboard.ctrlKey.isPressed) bits |= Ctrl;
            }
            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                hasPointer = true;
                // This is a screen-space pixel position, mapped to grid space later in Poll.
                pointer = mouse.position.ReadValue();
                if (mouse.leftButton.isPressed) bits |= MouseLeft;
                if (mouse.rightButton.isPressed) bits |= MouseRight;
            }

            // With no Input System keyboard, the legacy Input API is read instead. KeyCode.A to Z
            // and Alpha0 to 9 are contiguous, so offsetting by i reaches each key, but letters
            // here get no layout translation.
            if (!hasKeyboard)
            {
                for (int i = 0; i < 26; i++) if (Input.GetKey(KeyCode.A + i)) bits |= 1UL << i;
                for (int i = 0; i < 10; i++) if (Input.GetKey(KeyCode.Alpha0 + i)) bits |= Digit(i);
                if (Input.GetKey(KeyCode.UpArrow)) bits |= Up;
                if (Input.GetKey(KeyCode.DownArrow)) bits |= Down;
                if (Input.GetKey(KeyCode.LeftArrow)) bits |= Left;
                if (Input.GetKey(KeyCode.RightArrow)) bits |= Right;
                if (Input.GetKey(KeyCode.Escape)) bits |= Escape;
                if (Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter)) bits |= Enter;
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) bits |= Shift;
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) bits |= Ctrl;
            }
            // The legacy mouse is read only when no Input System mouse was found and the platform
            // reports a mouse present.
            if (!hasPointer && Input.mousePresent)
            {
                hasPointer = true;
                pointer = Input.mousePosition;
                if (Input.GetMouseButton(0)) bits |= MouseLeft;
                if (Input.GetMouseButton(1)) bits |= MouseRight;
            }
            return bits;
        }
    }
}
