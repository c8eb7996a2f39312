/*
 * Tracks nine RPM keys as per-frame held and pressed flags, merging the physical keyboard with
 * script-held keys and one-shot injected presses. Poll samples every key once and derives presses
 * as rising edges against the previous sample, so IsHeld, WasPressed and EscapePressed report that
 * snapshot until the next Poll. Reset re-baselines the previous sample without reporting any
 * press. Keyboard reads use the Input System's current keyboard when one exists and fall back to
 * the legacy Input manager otherwise, and PrintedName labels the four direction keys from the
 * active layout.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace InternetCafeIdle
{
    /// <summary>Event-style snapshots of the tiny key set RPM cares about.</summary>
    internal sealed class RpmKeys : IRpmKeySource
    {
        /// <summary>
        /// Every per-key array is sized by this and indexed by the RpmKey value cast to int; the
        /// public accessors treat any value outside 0 to 8 as neither held nor pressed.
        /// </summary>
        private const int KeyCount = 9;

        private readonly bool[] held = new bool[KeyCount];
        private readonly bool[] pressed = new bool[KeyCount];
        private readonly bool[] previous = new bool[KeyCount];
        /// <summary>
        /// Set by Inject and cleared by the next Poll or Reset, so an injected key reads as pressed
        /// for exactly one poll whatever the physical key is doing.
        /// </summary>
        private readonly bool[] injected = new bool[KeyCount];
        /// <summary>
        /// Stays set until SetScriptHeld clears it or ClearScriptHeld runs, and counts as down even
        /// while IgnoreKeyboard is true.
        /// </summary>
        private readonly bool[] scriptHeld = new bool[KeyCount];

        /// <summary>
        /// Only the physical reads are skipped when this is true; script-held and injected keys
        /// still register.
        /// </summary>
        public bool IgnoreKeyboard { get; set; }

        public bool IsHeld(RpmKey key)
        {
            int index = (int)key;
            return index >= 0 && index < KeyCount && held[index];
        }

        public bool WasPressed(RpmKey key)
        {
            int index = (int)key;
            return index >= 0 && index < KeyCount && pressed[index];
        }

        /// <summary>
        /// Reads the Back slot of the last Poll snapshot; ReadKey maps Back to Escape.
        /// </summary>
        public bool EscapePressed => pressed[(int)RpmKey.Back];

        /// <summary>
        /// Per-key cache so the uppercase copy is rebuilt only when the layout's display name
        /// changes, not on every call.
        /// </summary>
        private readonly string[] rawNames = new string[KeyCount];
        private readonly string[] upperNames = new string[KeyCount];

        public string PrintedName(RpmKey key)
        {
            var keyboard = Keyboard.current;
            if (keyboard != null)
            {
                var realKey = key switch
                {
                    RpmKey.Up => keyboard.wKey,
                    RpmKey.Right => keyboard.dKey,
                    RpmKey.Left => keyboard.aKey,
                    RpmKey.Down => keyboard.sKey,
                    _ => null,
                };
                // A missing keyboard, a key without a layout lookup or an empty display name falls
                // through to the fixed WASD letters; every other key returns null.
                string raw = realKey == null ? null : realKey.displayName;
                if (!string.IsNullOrEmpty(raw))
                {
                    int index = (int)key;
                    // The ordinal comparison lets an unchanged name reuse the cached copy; a raw
                    // name of "w" is stored once and "W" is returned on each later call.
                    if (!string.Equals(rawNames[index], raw, System.StringComparison.Ordinal))
                    {
                        rawNames[index] = raw;
                        upperNames[index] = raw.ToUpperInvariant();
                    }

                    return upperNames[index];
                }
            }

            return key switch
            {
                RpmKey.Up => "W",
                RpmKey.Right => "D",
                RpmKey.Left => "A",
                RpmKey.Down => "S",
                _ => null,
            };
        }

        public void Inject(RpmKey key)
        {
            int index = (int)key;
            if (index >= 0 && index < KeyCount)
            {
                injected[index] = true;
            }
        }

        public void SetScriptHeld(RpmKey key, bool down)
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
                // Since && binds tighter than ||, a script-held key stays down even while
                // IgnoreKeyboard is set.
                bool down = !IgnoreKeyboard && ReadKey((RpmKey)index) || scriptHeld[index];
                // A press is a rising edge or an injection: with the key down on two polls in a
                // row, the first sets pressed and the second clears it because previous is already
                // true.
                pressed[index] = (down && !previous[index]) || injected[index];
                held[index] = down;
                previous[index] = down;
                // Cleared here so an injected press fires on one poll only.
                injected[index] = false;
            }
        }

        // Re-snapshot without synthesising presses, so keys that were already down when a layer opened never trigger.
        public void Reset()
        {
            for (int index = 0; index < KeyCount; index++)
            {
                // Recording the current state as previous means a key already down now produces no
                // rising edge on the next Poll; held and pressed stay false until that Poll.
                previous[index] = (!IgnoreKeyboard && ReadKey((RpmKey)index)) || scriptHeld[index];
                held[index] = false;
                pressed[index] = false;
                injected[index] = false;
            }
        }

        /// <summary>
        /// Accelerate shares the Up keys and Brake the Down keys, and Space counts for both Confirm
        /// and Nitro, so one physical key can set several slots at once.
        /// </summary>
        private static bool ReadKey(RpmKey key)
        {
            var keyboard = Keyboard.current;
            if (keyboard != null)
            {
                return key switch
                {
                    RpmKey.Up or RpmKey.Accelerate => keyboard.upArrowKey.isPressed || keyboard.wKey.isPressed,
                    RpmKey.Down or RpmKey.Brake => keyboard.downArrowKey.isPressed || keyboard.sKey.isPressed,
                    RpmKey.Left => keyboard.leftArrowKey.isPressed || keyboard.aKey.isPressed,
                    RpmKey.Right => keyboard.rightArrowKey.isPressed || keyboard.dKey.isPressed,
                    RpmKey.Confirm => keyboard.enterKey.isPressed || keyboard.numpadEnterKey.isPressed || keyboard.spaceKey.isPressed,
                    RpmKey.Back => keyboard.escapeKey.isPressed,
                    RpmKey.Nitro => keyboard.spaceKey.isPressed,
                    _ => false,
                };
            }

            // Runs only when the Input System has no current keyboard, mirroring the same bindings
            // through the legacy Input manager.
            return key switch
            {
                RpmKey.Up or RpmKey.Accelerate => Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.W),
                RpmKey.Down or RpmKey.Brake => Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.S),
                RpmKey.Left => Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A),
                RpmKey.Right => Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D),
                RpmKey.Confirm => Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter) || Input.GetKey(KeyCode.Space),
                RpmKey.Back => Input.GetKey(KeyCode.Escape),
                RpmKey.Nitro => Input.GetKey(KeyCode.Space),
                _ => false,
            };
        }
    }
}
