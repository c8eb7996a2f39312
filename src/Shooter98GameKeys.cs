/*
 * Turns keyboard, mouse and scripted input into per-action held and pressed flags for a Shooter98
 * game, read once per frame. A caller runs Poll each frame and then queries IsHeld, WasPressed and
 * the mouse properties, which hold that poll's results until the next Poll. Each action's device
 * state comes from ReadKey, which uses the Input System keyboard when one exists and the legacy
 * Input API otherwise. Script-held keys, and one-shot injections from Inject, are merged into the
 * device state. Reset sets the previous-frame baseline so keys already down at that point do not
 * count as new presses.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace InternetCafeIdle
{
    /// <summary>
    /// Keyboard reading for the Shooter98 engine, one place for the play screen and the setup preview.
    /// </summary>
    public sealed class Shooter98GameKeys
    {
        const int KeyCount = 21;

        /// <summary>
        /// The legacy "Mouse X" axis is multiplied by this factor, so a raw reading of 0.5 gives a
        /// MouseDeltaX of 5, while the Input System delta is used as read.
        /// </summary>
        const float LegacyMouseAxisToPixels = 10f;

        /// <summary>
        /// Built once, on first use, and shared by all instances: entry i is the Key id of the i-th
        /// letter A to Z.
        /// </summary>
        static int[] usKeyIds;

        public bool IgnoreDevices { get; set; }
        public bool AnyPressed { get; private set; }
        public float MouseDeltaX { get; private set; }
        public bool MouseHeld { get; private set; }
        public bool MousePressed { get; private set; }

        /// <summary>
        /// True when the device produced cursor coordinates this poll.
        /// </summary>
        public bool HasPointer { get; private set; }

        /// <summary>
        /// Keeps its last value when a poll finds no mouse, so it is only meaningful while
        /// HasPointer is true.
        /// </summary>
        public Vector2 PointerScreen { get; private set; }

        /// <summary>
        /// Each array is indexed by the action's enum value, and any value outside 0 to KeyCount-1
        /// is ignored by every accessor.
        /// </summary>
        readonly bool[] held = new bool[KeyCount];
        readonly bool[] pressed = new bool[KeyCount];
        readonly bool[] previous = new bool[KeyCount];
        /// <summary>
        /// Set by Inject and cleared at the end of the next Poll, so an injection lasts exactly one
        /// poll.
        /// </summary>
        readonly bool[] injected = new bool[KeyCount];
        readonly bool[] scriptHeld = new bool[KeyCount];

        /// <summary>
        /// Gives the label for a movement key or Use, and null for any other action. The movement
        /// labels follow the keyboard's printed names once EnsureLayout has run.
        /// </summary>
        public string DisplayName(Shooter98GameKey key)
        {
            switch (key)
            {
                case Shooter98GameKey.Forward: return displayNames[0];
                case Shooter98GameKey.Backward: return displayNames[1];
                case Shooter98GameKey.StrafeLeft: return displayNames[2];
                case Shooter98GameKey.StrafeRight: return displayNames[3];
                case Shooter98GameKey.Use: return displayNames[4];
                default: return null;
            }
        }
        /// <summary>
        /// Entries 0 to 3 are rewritten by EnsureLayout with the printed names of the W, S, A and D
        /// keys, while entry 4 keeps "E".
        /// </summary>
        readonly string[] displayNames = { "W", "S", "A", "D", "E" };

        readonly SpaceRtsKeyLayout layout = new SpaceRtsKeyLayout();
        int[] candidateKeys = new int[0];
        string[] candidateNames = new string[0];

        static readonly Key[] LetterKeys =
        {
            Key.A, Key.B, Key.C, Key.D, Key.E, Key.F, Key.G, Key.H, Key.I,
            Key.J, Key.K, Key.L, Key.M, Key.N, Key.O, Key.P, Key.Q, Key.R, Key.S,
            Key.T, Key.U, Key.V, Key.W, Key.X, Key.Y, Key.Z
        };

        public bool IsHeld(Shooter98GameKey key)
        {
            int index = (int)key;
            return index >= 0 && index < KeyCount && held[index];
        }

        public bool WasPressed(Shooter98GameKey key)
        {
            int index = (int)key;
            return index >= 0 && index < KeyCount && pressed[index];
        }

        public void Inject(Shooter98GameKey key)
        {
            int index = (int)key;
            if (index >= 0 && index < KeyCount) injected[index] = true;
        }

        /// <summary>
        /// Preview loops hold and release keys on specific frames; real input still ORs in unless
        /// IgnoreDevices is set, so demos that inject alone stay deterministic.
        /// </summary>
        public void SetScriptHeld(Shooter98GameKey key, bool down)
        {
            int index = (int)key;
            if (index >= 0 && index < KeyCount) scriptHeld[index] = down;
        }

        public void ClearScriptHeld()
        {
            for (int i = 0; i < KeyCount; i++)
                scriptHeld[i] = false;
        }

        public void Poll()
        {
            bool anyKey = false;
            for (int i = 0; i < KeyCount; i++)
            {
                // Device state and script-held state are ORed together, so with IgnoreDevices set
                // only the script decides.
                bool down = (!IgnoreDevices && ReadKey((Shooter98GameKey) i)) || scriptHeld[i];
                // A press is a rising edge against the previous poll, or an injection. A key held
                // for three polls reads pressed only on the first of them.
                pressed[i] = (down && !previous[i]) || injected[i];
                // Only injections count toward AnyPressed here. Device presses come from
                // ReadAnyKeyPressed, and script-held edges do not set it.
                anyKey |= injected[i];
                // Injections raise pressed but not held, so an injected key never reads as held.
                held[i] = down;
                previous[i] = down;
                injected[i] = false;
            }

            AnyPressed = anyKey || (!IgnoreDevices && ReadAnyKeyPressed());
            ReadMouse();
        }

        /// <summary>
        /// Captured when a level begins so carried-over keys do not register as presses on the first frame.
        /// </summary>
        public void Reset()
        {
            for (int i = 0; i < KeyCount; i++)
            {
                // Seeding previous with the current state means a key already down when Reset runs
                // gives no press on the next Poll until it is released and pressed again.
                previous[i] = (!IgnoreDevices && ReadKey((Shooter98GameKey) i)) || scriptHeld[i];
                held[i] = false;
                pressed[i] = false;
                injected[i] = false;
            }

            AnyPressed = false;
            MouseDeltaX = 0f;
            MouseHeld = false;
            MousePressed = false;
        }

        void ReadMouse()
        {
            MouseDeltaX = 0f;
            MouseHeld = false;
            MousePressed = false;
            HasPointer = false;
            // With IgnoreDevices set, every mouse value stays cleared, HasPointer stays false and
            // PointerScreen is left as it was.
            if (IgnoreDevices) return;

            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                MouseDeltaX = mouse.delta.ReadValue().x;
                MouseHeld = mouse.leftButton.isPressed;
                MousePressed = mouse.leftButton.wasPressedThisFrame;
                PointerScreen = mouse.position.ReadValue();
                HasPointer = true;
                return;
            }

            // This is the legacy fallback, used only when Mouse.current is null.
            if (Input.mousePresent)
            {
                MouseDeltaX = Input.GetAxisRaw("Mouse X") * LegacyMouseAxisToPixels;
                MouseHeld = Input.GetMouseButton(0);
                MousePressed = Input.GetMouseButtonDown(0);
                PointerScreen = Input.mousePosition;
                HasPointer = true;
            }
        }

        static bool ReadAnyKeyPressed()
        {
            // Esc does not count as a key press here.
            Keyboard keyboard = Keyboard.current;
            // Unlike the per-action reads, this accepts any key at all, on the frame it goes down.
            if (keyboard != null)
                return keyboard.anyKey.wasPressedThisFrame && !keyboard.escapeKey.wasPressedThisFrame;

            return Input.anyKeyDown && !Input.GetKeyDown(KeyCode.Escape);
        }

        void EnsureLayout(Keyboard keyboard)
        {
            string layoutName = keyboard.keyboardLayout;
            // Once the layout object reports that it is current for this keyboard and layout name,
            // nothing is rebuilt or renamed.
            if (layout.IsCurrent(keyboard, layoutName)) return;

            if (usKeyIds == null)
            {
                usKeyIds = new int[LetterKeys.Length];
                for (int i = 0; i < LetterKeys.Length; i++)
                    usKeyIds[i] = (int) LetterKeys[i];
            }

            var all = keyboard.allKeys;
            // The candidate buffers only ever grow, and they are reused across rebuilds, so they
            // can be longer than the valid data. count tells Rebuild how many entries are valid.
            if (candidateKeys.Length < all.Count)
            {
                candidateKeys = new int[all.Count];
                candidateNames = new string[all.Count];
            }
            int count = 0;
            for (int i = 0; i < all.Count; i++)
            {
                KeyControl key = all[i];
                // Null entries in allKeys are skipped, so the candidate arrays stay packed.
                if (key != null)
                {
                    candidateKeys[count] = (int) key.keyCode;
                    candidateNames[count] = key.displayName;
                    count++;
                }
            }
            layout.Rebuild(keyboard, layoutName, count, candidateKeys, candidateNames, usKeyIds);

            displayNames[0] = PrintedName(keyboard, Key.W, "W");
            displayNames[1] = PrintedName(keyboard, Key.S, "S");
            displayNames[2] = PrintedName(keyboard, Key.A, "A");
            displayNames[3] = PrintedName(keyboard, Key.D, "D");
        }

        static string PrintedName(Keyboard keyboard, Key key, string fallback)
        {
            string name = keyboard[key].displayName;
            // A missing display name falls back to the US letter, and any other name is
            // upper-cased.
            return string.IsNullOrEmpty(name) ? fallback : name.ToUpperInvariant();
        }

        bool LetterDown(Keyboard keyboard, char letter)
        {
            // The letter becomes a 0-based alphabet index, for example 'E' becomes 4 and 'N'
            // becomes 13. The layout gives back a Key id, and a result of 0 or below reads as not
            // held.
            int id = layout.KeyOf(letter - 'A');
            return id > 0 && keyboard[(Key) id].isPressed;
        }

        static readonly Key[] DigitKeys =
        {
            Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5,
            Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9
        };

        bool ReadKey(Shooter98GameKey key)
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                // This runs before every keyboard read, so a change of keyboard layout is picked
                // up on the next poll.
                EnsureLayout(keyboard);
                switch (key)
                {
                    case Shooter98GameKey.Forward:
                        return keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed;
                    case Shooter98GameKey.Backward:
                        return keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed;
                    case Shooter98GameKey.StrafeLeft: return keyboard.aKey.isPressed;
                    case Shooter98GameKey.StrafeRight: return keyboard.dKey.isPressed;
                    case Shooter98GameKey.TurnLeft: return keyboard.leftArrowKey.isPressed;
                    case Shooter98GameKey.TurnRight: return keyboard.rightArrowKey.isPressed;
                    // Space triggers both Fire and Confirm.
                    case Shooter98GameKey.Fire: return keyboard.ctrlKey.isPressed || keyboard.spaceKey.isPressed;
                    // Use, Yes and No go through the layout mapping, while the other actions read
                    // fixed key positions.
                    case Shooter98GameKey.Use: return LetterDown(keyboard, 'E');
                    case Shooter98GameKey.Run: return keyboard.shiftKey.isPressed;
                    case Shooter98GameKey.Confirm: return keyboard.enterKey.isPressed || keyboard.numpadEnterKey.isPressed || keyboard.spaceKey.isPressed;
                    case Shooter98GameKey.Yes: return LetterDown(keyboard, 'Y');
                    case Shooter98GameKey.No: return LetterDown(keyboard, 'N');
                    default:
                        // Slot1 onward map to digit keys 1 to 9, so Slot1 + 2
                        // reads Digit3; anything past nine reads false.
                        int digit = (int)key - (int)Shooter98GameKey.Slot1;
                        if (digit >= 0 && digit < DigitKeys.Length) return keyboard[DigitKeys[digit]].isPressed;
                        break;
                }
                return false;
            }

            // Legacy path, taken only when there is no Input System keyboard. Here Use, Yes and No
            // read fixed letter KeyCodes rather than the layout mapping.
            switch (key)
            {
                case Shooter98GameKey.Forward:
                    return Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow);
                case Shooter98GameKey.Backward:
                    return Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow);
                case Shooter98GameKey.StrafeLeft: return Input.GetKey(KeyCode.A);
                case Shooter98GameKey.StrafeRight: return Input.GetKey(KeyCode.D);
                case Shooter98GameKey.TurnLeft: return Input.GetKey(KeyCode.LeftArrow);
                case Shooter98GameKey.TurnRight: return Input.GetKey(KeyCode.RightArrow);
                case Shooter98GameKey.Fire:
                    return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.Space);
                case Shooter98GameKey.Use: return Input.GetKey(KeyCode.E);
                case Shooter98GameKey.Run: return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                case Shooter98GameKey.Confirm:
                    return Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter) || Input.GetKey(KeyCode.Space);
                case Shooter98GameKey.Yes: return Input.GetKey(KeyCode.Y);
                case Shooter98GameKey.No: return Input.GetKey(KeyCode.N);
                default:
                    int n = (int)key - (int)Shooter98GameKey.Slot1;
                    // Alpha1 + n covers the same range as DigitKeys: n of 0 gives Alpha1 and n of
                    // 8 gives Alpha9.
                    if (n >= 0 && n < 9) return Input.GetKey(KeyCode.Alpha1 + n);
                    break;
            }
            return false;
        }
    }
}
