using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace InternetCafeIdle
{
    /// <summary>
    /// The ILiga98KeySource that reads the keyboard for LIGA 98.
    ///
    /// Keys are read with direct KeyControl polling (up/down/left/right arrows, S, D, A, Enter/Numpad
    /// Enter, Escape), falling back to the legacy Input manager when no keyboard device is present.
    ///  - IgnoreKeyboard: while set, the keyboard is not read, so a focused text field owns the
    ///    keyboard.
    ///  - Injection: Inject(key) makes WasPressed(key) true for the next poll.
    ///  - Script holds: SetScriptHeld/ClearScriptHeld OR a key into held and pressed until cleared.
    /// PrintedName reads the display name of the keyboard's key, so a different layout shows on the
    /// prompts; without a keyboard it falls back to the US-layout name.
    /// </summary>
    internal sealed class Liga98Keys : ILiga98KeySource
    {
        /// <summary>
        /// Every array here is indexed by (int)Liga98Key, so a key value outside 0..8 is ignored by
        /// the range checks instead of throwing.
        /// </summary>
        private const int KeyCount = 9;

        private readonly bool[] held = new bool[KeyCount];
        private readonly bool[] pressed = new bool[KeyCount];
        /// <summary>
        /// The last poll's down state; a press is a down with previous false, so a key held across
        /// polls reports pressed once.
        /// </summary>
        private readonly bool[] previous = new bool[KeyCount];
        /// <summary>
        /// One-shot flags from Inject, cleared at the end of every Poll.
        /// </summary>
        private readonly bool[] injected = new bool[KeyCount];
        /// <summary>Script-held keys (SetScriptHeld), ORed into held and pressed until cleared.</summary>
        private readonly bool[] scriptHeld = new bool[KeyCount];

        /// <summary>Per-key cache of the last Keyboard.current display name, so PrintedName allocates
        /// only when a new name is reported.</summary>
        private readonly string[] rawNames = new string[KeyCount];
        /// <summary>
        /// Paired with rawNames: an entry is rebuilt only when the raw name at the same index
        /// changes.
        /// </summary>
        private readonly string[] upperNames = new string[KeyCount];

        public bool IgnoreKeyboard { get; set; }

        public bool IsHeld(Liga98Key key)
        {
            int index = (int)key;
            return index >= 0 && index < KeyCount && held[index];
        }

        public bool WasPressed(Liga98Key key)
        {
            int index = (int)key;
            return index >= 0 && index < KeyCount && pressed[index];
        }

        public bool EscapePressed
        {
            // Same flag that WasPressed(Liga98Key.Back) reads.
            get { return pressed[(int)Liga98Key.Back]; }
        }

        public string PrintedName(Liga98Key key)
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                KeyControl control;
                switch (key)
                {
                    case Liga98Key.Sprint: control = keyboard.aKey; break;
                    case Liga98Key.Shoot: control = keyboard.dKey; break;
                    case Liga98Key.Pass: control = keyboard.sKey; break;
                    default: control = null; break;
                }
                string raw = control != null ? control.displayName : null;
                if (!string.IsNullOrEmpty(raw))
                {
                    // Only Sprint, Shoot and Pass get here, because every other key gets a null
                    // control above.
                    int index = (int)key;
                    if (!string.Equals(rawNames[index], raw, System.StringComparison.Ordinal))
                    {
                        rawNames[index] = raw;
                        upperNames[index] = raw.ToUpperInvariant();
                    }
                    return upperNames[index];
                }
            }
            // Reached without a keyboard or when the display name is empty; keys other than the
            // three action keys return null.
            switch (key)
            {
                case Liga98Key.Sprint: return "A";
                case Liga98Key.Shoot: return "D";
                case Liga98Key.Pass: return "S";
                default: return null;
            }
        }

        public void Inject(Liga98Key key)
        {
            int index = (int)key;
            if (index >= 0 && index < KeyCount)
            {
                injected[index] = true;
            }
        }

        public void SetScriptHeld(Liga98Key key, bool down)
        {
            int index = (int)key;
            if (index >= 0 && index < KeyCount)
            {
                scriptHeld[index] = down;
            }
        }

        public void ClearScriptHeld()
        {
            for (int index = 0; index < KeyCount; index++)
            {
                scriptHeld[index] = false;
            }
        }

        public void Poll()
        {
            for (int index = 0; index < KeyCount; index++)
            {
                // A script hold counts as down even while IgnoreKeyboard is set, so scripted input
                // still works when a text field owns the keyboard.
                bool down = (!IgnoreKeyboard && ReadKey((Liga98Key)index)) || scriptHeld[index];
                // An injection sets pressed for this poll without setting held; a key held down
                // across polls stays pressed for one poll only.
                pressed[index] = (down && !previous[index]) || injected[index];
                held[index] = down;
                previous[index] = down;
                // Clearing here limits an injection to the next Poll.
                injected[index] = false;
            }
        }

        public void Reset()
        {
            for (int index = 0; index < KeyCount; index++)
            {
                // Seeding previous with the current state means a key already down at Reset is not
                // reported as a new press until it is released and pressed again.
                previous[index] = (!IgnoreKeyboard && ReadKey((Liga98Key)index)) || scriptHeld[index];
                held[index] = false;
                pressed[index] = false;
                injected[index] = false;
            }
        }

        private static bool ReadKey(Liga98Key key)
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                switch (key)
                {
                    case Liga98Key.Up: return keyboard.upArrowKey.isPressed;
                    case Liga98Key.Down: return keyboard.downArrowKey.isPressed;
                    case Liga98Key.Left: return keyboard.leftArrowKey.isPressed;
                    case Liga98Key.Right: return keyboard.rightArrowKey.isPressed;
                    case Liga98Key.Pass: return keyboard.sKey.isPressed;
                    case Liga98Key.Shoot: return keyboard.dKey.isPressed;
                    case Liga98Key.Sprint: return keyboard.aKey.isPressed;
                    case Liga98Key.Confirm: return keyboard.enterKey.isPressed || keyboard.numpadEnterKey.isPressed;
                    case Liga98Key.Back: return keyboard.escapeKey.isPressed;
                    default: return false;
                }
            }

            // Legacy Input manager path, used only when Keyboard.current is null.
            switch (key)
            {
                case Liga98Key.Up: return Input.GetKey(KeyCode.UpArrow);
                case Liga98Key.Down: return Input.GetKey(KeyCode.DownArrow);
                case Liga98Key.Left: return Input.GetKey(KeyCode.LeftArrow);
                case Liga98Key.Right: return Input.GetKey(KeyCode.RightArrow);
                case Liga98Key.Pass: return Input.GetKey(KeyCode.S);
                case Liga98Key.Shoot: return Input.GetKey(KeyCode.D);
                case Liga98Key.Sprint: return Input.GetKey(KeyCode.A);
                case Liga98Key.Confirm: return Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter);
                case Liga98Key.Back: return Input.GetKey(KeyCode.Escape);
                default: return false;
            }
        }
    }
}
