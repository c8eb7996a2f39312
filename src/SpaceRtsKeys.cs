/*
 * Polls the keyboard and mouse into a 64-bit mask each frame and turns it into a
 * SpaceRtsInputFrame. Letters A–Z use bits 0–25, digits 0–9 use bits 26–35, and the named keys
 * start at bit 36. Poll ORs device state with ScriptHeld and finds this frame's presses and
 * releases by comparing against the previous poll. It also maps the pointer into top-left grid
 * coordinates. Letters are read through SpaceRtsKeyLayout, which is rebuilt when the keyboard or
 * its layout id changes, while digits and named keys use fixed keys. The Input System is read
 * first, and the legacy Input class covers a missing keyboard or mouse.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace InternetCafeIdle
{
    internal sealed class SpaceRtsKeys
    {
        /// <summary>
        /// Named keys sit above the 26 letter and 10 digit bits, so the frame's Letters and Digits
        /// can be cut from the low 36 bits without overlap.
        /// </summary>
        public const ulong Up = 1UL << 36;
        public const ulong Down = 1UL << 37;
        public const ulong Left = 1UL << 38;
        public const ulong Right = 1UL << 39;
        public const ulong Escape = 1UL << 40;
        public const ulong Enter = 1UL << 41;
        public const ulong Shift = 1UL << 42;
        public const ulong Ctrl = 1UL << 43;
        public const ulong MouseLeft = 1UL << 44;
        public const ulong MouseRight = 1UL << 45;

        private static readonly Key[] LetterKeys =
        {
            Key.A, Key.B, Key.C, Key.D, Key.E, Key.F, Key.G, Key.H, Key.I, Key.J,
            Key.K, Key.L, Key.M, Key.N, Key.O, Key.P, Key.Q, Key.R, Key.S, Key.T,
            Key.U, Key.V, Key.W, Key.X, Key.Y, Key.Z,
        };

        /// <summary>
        /// Index equals the digit, so DigitKeys[i] sets Digit(i).
        /// </summary>
        private static readonly Key[] DigitKeys =
        {
            Key.Digit0,
            Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5,
            Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9,
        };

        /// <summary>
        /// Shared by every instance and filled once, on the first layout rebuild, with the Key enum
        /// values of A–Z in alphabetical order.
        /// </summary>
        private static int[] usKeyIds;

        private readonly SpaceRtsKeyLayout layout = new SpaceRtsKeyLayout();
        /// <summary>
        /// Scratch buffers for the layout rebuild. They only ever grow, so a keyboard with fewer
        /// keys reuses the larger arrays and only the first used entries are meaningful.
        /// </summary>
        private int[] candidateKeys = new int[0];
        private string[] candidateNames = new string[0];
        /// <summary>
        /// Held mask from the last Poll or Reset, used as the baseline for press and release edges.
        /// </summary>
        private ulong previous;
        /// <summary>
        /// Bits added by Inject, reported as pressed on the next Poll only and then cleared.
        /// </summary>
        private ulong injected;

        public ulong Held { get; private set; }
        public ulong Pressed { get; private set; }
        /// <summary>
        /// ORed with device state on each poll, so scripted keys get the same press and release
        /// edges as real ones.
        /// </summary>
        public ulong ScriptHeld { get; set; }
        public bool IgnoreDevices { get; set; }
        /// <summary>
        /// When set, ScriptPointerX/Y replace the device pointer in the frame and HasDevicePointer
        /// reads false.
        /// </summary>
        public bool HasScriptPointer { get; set; }
        public int ScriptPointerX { get; set; }
        public int ScriptPointerY { get; set; }
        public SpaceRtsKeyLayout Layout { get { return layout; } }
        public Vector2 DevicePointer { get; private set; }
        public bool HasDevicePointer { get; private set; }

        /// <summary>
        /// The bit index is the letter's offset from 'A' after upper-casing: 'c' and 'C' both give
        /// 1UL &lt;&lt; 2. Only A–Z land in the letter bits.
        /// </summary>
        public static ulong Letter(char c) { return 1UL << (char.ToUpperInvariant(c) - 'A'); }
        /// <summary>
        /// Digits start after the 26 letter bits: digit 3 gives 1UL &lt;&lt; 29.
        /// </summary>
        public static ulong Digit(int d) { return 1UL << (26 + d); }
        public bool WasPressed(ulong bits) { return (Pressed & bits) != 0; }
        /// <summary>
        /// Injected bits bypass the edge test, so a press registers even for a key that is already
        /// held.
        /// </summary>
        public void Inject(ulong bits) { injected |= bits; }

        public SpaceRtsInputFrame Poll(RectTransform stage, Camera uiCamera)
        {
            Vector2 pointer = Vector2.zero;
            bool hasPointer = false;
            // With IgnoreDevices the device read is skipped entirely, so the pointer stays at zero
            // and counts as unavailable.
            ulong device = IgnoreDevices ? 0UL : ReadDevices(out pointer, out hasPointer);
            ulong held = device | ScriptHeld;
            DevicePointer = pointer;
            HasDevicePointer = hasPointer && !HasScriptPointer;

            // Example: if A was held last poll and A and B are held now, only B is pressed. A bit
            // that was set last poll and is clear now counts as released.
            ulong pressed = (held & ~previous) | injected;
            ulong released = (~held) & previous;
            injected = 0;
            previous = held;
            Held = held;
            Pressed = pressed;

            SpaceRtsInputFrame frame = new SpaceRtsInputFrame();
            if (HasScriptPointer)
            {
                frame.X = ScriptPointerX;
                frame.Y = ScriptPointerY;
                // Inside is tested against the grid size, not the stage rect, so a point past
                // SpaceRtsBlitter.Width or GridHeight is outside even if the rect is larger.
                frame.Inside = frame.X >= 0 && frame.Y >= 0 && frame.X < SpaceRtsBlitter.Width && frame.Y < SpaceRtsUi.GridHeight;
            }
            else if (hasPointer && stage != null)
            {
                Vector2 local;
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(stage, pointer, uiCamera, out local))
                {
                    Rect rect = stage.rect;
                    // Converts from local rect space to grid pixels with y growing downward. With
                    // rect xMin -320 and yMax 240, local (-320, 240) becomes (0, 0) and (-300,
                    // 200) becomes (20, 40).
                    frame.X = Mathf.FloorToInt(local.x - rect.xMin);
                    frame.Y = Mathf.FloorToInt(rect.yMax - local.y);
                    frame.Inside = frame.X >= 0 && frame.Y >= 0 && frame.X < SpaceRtsBlitter.Width && frame.Y < SpaceRtsUi.GridHeight;
                }
                else
                {
                    // -1 marks that no pointer position is usable, and Inside stays false.
                    frame.X = -1;
                    frame.Y = -1;
                }
            }
            else
            {
                frame.X = -1;
                frame.Y = -1;
            }

            // Button edges come from the same masks: LeftDown is set on the poll the button goes
            // down, and LeftUp on the poll it comes up.
            frame.LeftDown = (pressed & MouseLeft) != 0;
            frame.LeftUp = (released & MouseLeft) != 0;
            frame.RightDown = (pressed & MouseRight) != 0;
            frame.Shift = (held & Shift) != 0;
            frame.Ctrl = (held & Ctrl) != 0;
            // The low 26 pressed bits are letters, with bit 0 as A, and the next 10 are digits,
            // with bit 0 as digit 0.
            frame.Letters = (int)(pressed & 0x3FFFFFFUL);
            frame.Digits = (int)((pressed >> 26) & 0x3FFUL);

            ulong right = Right | Letter('D');
            ulong left = Left | Letter('A');
            ulong down = Down | Letter('S');
            ulong up = Up | Letter('W');
            // Arrow keys and WASD feed the same axes, and holding both sides cancels to 0. Y is +1
            // for down, matching the top-down grid.
            frame.ScrollX = ((held & right) != 0 ? 1 : 0) - ((held & left) != 0 ? 1 : 0);
            frame.ScrollY = ((held & down) != 0 ? 1 : 0) - ((held & up) != 0 ? 1 : 0);
            return frame;
        }

        public void Reset()
        {
            Vector2 pointer;
            bool hasPointer;
            ulong device = IgnoreDevices ? 0UL : ReadDevices(out pointer, out hasPointer);
            // Seeding previous with what is held now means keys already down at reset produce no
            // press on the next Poll. Held and Pressed read zero until then.
            previous = device | ScriptHeld;
            injected = 0;
            Held = 0;
            Pressed = 0;
        }

        private void EnsureLayout(Keyboard keyboard)
        {
            string id = keyboard.keyboardLayout;
            // Nothing is rebuilt while the layout reports itself current for this keyboard and
            // layout id.
            if (layout.IsCurrent(keyboard, id)) return;

            if (usKeyIds == null)
            {
                usKeyIds = new int[LetterKeys.Length];
                for (int i = 0; i < LetterKeys.Length; i++) usKeyIds[i] = (int)LetterKeys[i];
            }
            var allKeys = keyboard.allKeys;
            if (candidateKeys.Length < allKeys.Count)
            {
                candidateKeys = new int[allKeys.Count];
                candidateNames = new string[allKeys.Count];
            }

            int used = 0;
            for (int i = 0; i < allKeys.Count; i++)
            {
                KeyControl key = allKeys[i];
                // Null controls are skipped, so used can be less than allKeys.Count and the arrays
                // stay packed from index 0.
                if (key == null) continue;
                candidateKeys[used] = (int)key.keyCode;
                candidateNames[used] = key.displayName;
                used++;
            }
            layout.Rebuild(keyboard, id, used, candidateKeys, candidateNames, usKeyIds);
        }

        private ulong ReadDevices(out Vector2 pointer, out bool hasPointer)
        {
            ulong held = 0;
            bool keyboardAvailable = false;
            pointer = Vector2.zero;
            hasPointer = false;

            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                keyboardAvailable = true;
                EnsureLayout(keyboard);
                for (int i = 0; i < 26; i++)
                {
                    int key = layout.KeyOf(i);
                    // Letter bit i follows whatever key the layout maps to letter i. A mapping of
                    // zero or less leaves that letter unread.
                    if (key > 0 && keyboard[(Key)key].isPressed) held |= 1UL << i;
                }
                for (int i = 0; i < DigitKeys.Length; i++)
                {
                    if (keyboard[DigitKeys[i]].isPressed) held |= Digit(i);
                }
                if (keyboard.upArrowKey.isPressed) held |= Up;
                if (keyboard.downArrowKey.isPressed) held |= Down;
                if (keyboard.leftArrowKey.isPressed) held |= Left;
                if (keyboard.rightArrowKey.isPressed) held |= Right;
                if (keyboard.escapeKey.isPressed) held |= Escape;
                // Main and numpad Enter share one bit.
                if (keyboard.enterKey.isPressed || keyboard.numpadEnterKey.isPressed) held |= Enter;
                if (keyboard.shiftKey.isPressed) held |= Shift;
                if (keyboard.ctrlKey.isPressed) held |= Ctrl;
            }
            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                hasPointer = true;
                pointer = mouse.position.ReadValue();
                if (mouse.leftButton.isPressed) held |= MouseLeft;
                if (mouse.rightButton.isPressed) held |= MouseRight;
            }

            // The legacy Input class is read only when no Input System keyboard exists. The casts
            // rely on legacy KeyCode values for letters and digits equalling lowercase ASCII
            // 'a'–'z' and '0'–'9'.
            if (!keyboardAvailable)
            {
                for (int i = 0; i < 26; i++) if (Input.GetKey((KeyCode)('a' + i))) held |= 1UL << i;
                for (int i = 0; i < 10; i++) if (Input.GetKey((KeyCode)('0' + i))) held |= Digit(i);
                if (Input.GetKey(KeyCode.UpArrow)) held |= Up;
                if (Input.GetKey(KeyCode.DownArrow)) held |= Down;
                if (Input.GetKey(KeyCode.LeftArrow)) held |= Left;
                if (Input.GetKey(KeyCode.RightArrow)) held |= Right;
                if (Input.GetKey(KeyCode.Escape)) held |= Escape;
                if (Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter)) held |= Enter;
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) held |= Shift;
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) held |= Ctrl;
            }
            // The legacy mouse is used only when no Input System mouse exists and
            // Input.mousePresent is true.
            if (!hasPointer && Input.mousePresent)
            {
                hasPointer = true;
                pointer = Input.mousePosition;
                if (Input.GetMouseButton(0)) held |= MouseLeft;
                if (Input.GetMouseButton(1)) held |= MouseRight;
            }
            return held;
        }
    }
}
