/*
 * Turns keyboard state into per-tick held and pressed flags for ten fight controls. Poll samples
 * each control once. It merges the physical reading, which is skipped while IgnoreKeyboard is set,
 * with script-held keys, then counts a press as a rising edge against the previous tick or a
 * pending injection. ReadKey prefers the Input System keyboard: arrows, Enter and Escape are read
 * directly, and the four attack letters go through a layout that EnsureLayout rebuilds. Without a
 * keyboard device it reads fixed legacy key codes. Reset should run before the first Poll of a
 * bout so that keys already down do not register as presses.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace InternetCafeIdle
{
    /// <summary>
    /// FatalFightKeys samples the FATAL FIGHT controls once per tick. It reads
    /// them from the Input System keyboard and resolves letter keys through the
    /// keyboard's current layout. When no keyboard device exists, it falls back
    /// to the legacy Input manager. Physical keys are masked while
    /// IgnoreKeyboard is set, and press edges are muted while SuppressPresses is
    /// set. Script hooks can inject presses or hold keys, so scripted and
    /// physical input share one path.
    /// </summary>
    internal sealed class FatalFightKeys : IFatalFightKeySource
    {
        /// <summary>
        /// Every per-key array is this long, and any FatalFightKey whose integer value falls
        /// outside 0 to 9 is ignored by the reads and writes below.
        /// </summary>
        private const int KeyCount = 10;

        // Letter keys A to Z in US-layout order; LetterDown indexes into this table.
        private static readonly Key[] LetterKeys =
        {
            Key.A, Key.B, Key.C, Key.D, Key.E, Key.F, Key.G, Key.H, Key.I, Key.J,
            Key.K, Key.L, Key.M, Key.N, Key.O, Key.P, Key.Q, Key.R, Key.S, Key.T,
            Key.U, Key.V, Key.W, Key.X, Key.Y, Key.Z
        };

        /// <summary>
        /// US key codes of LetterKeys, built on the first layout rebuild and shared by all
        /// instances; element i is the integer value of LetterKeys[i].
        /// </summary>
        private static int[] usKeyIds;
        /// <summary>
        /// held and pressed are the results read by IsHeld and WasPressed. previous is the held
        /// value from the last Poll, used for edge detection. injected keeps one-shot presses until
        /// the next Poll, and scriptHeld keeps keys down until changed or cleared.
        /// </summary>
        private readonly bool[] held = new bool[KeyCount];
        private readonly bool[] pressed = new bool[KeyCount];
        private readonly bool[] previous = new bool[KeyCount];
        private readonly bool[] injected = new bool[KeyCount];
        private readonly bool[] scriptHeld = new bool[KeyCount];
        private readonly SpaceRtsKeyLayout layout = new SpaceRtsKeyLayout();
        /// <summary>
        /// Scratch buffers handed to the layout rebuild. They only grow, so after a rebuild only
        /// the first count entries are meaningful.
        /// </summary>
        private int[] candidateKeys = new int[0];
        private string[] candidateNames = new string[0];

        public bool IgnoreKeyboard { get; set; }

        public bool IsHeld(FatalFightKey key)
        {
            int index = (int)key;
            return index >= 0 && index < KeyCount && held[index];
        }

        public bool WasPressed(FatalFightKey key)
        {
            int index = (int)key;
            // Pressed flags keep updating while SuppressPresses is set; only this query hides
            // them.
            return !SuppressPresses && index >= 0 && index < KeyCount && pressed[index];
        }

        public bool SuppressPresses { get; set; }

        /// <summary>
        /// Reads the raw flag, so unlike WasPressed it still reports Escape while SuppressPresses
        /// is set.
        /// </summary>
        public bool EscapePressed => pressed[(int)FatalFightKey.Escape];

        public void Inject(FatalFightKey key)
        {
            int index = (int)key;
            if (index >= 0 && index < KeyCount)
            {
                // Consumed by the next Poll, which reports a press for that tick even if the key
                // is not held; an injection never sets held.
                injected[index] = true;
            }
        }

        public void SetScriptHeld(FatalFightKey key, bool down)
        {
            int index = (int)key;
            if (index >= 0 && index < KeyCount)
            {
                // Stays in effect across polls until changed or cleared, and counts as held even
                // while IgnoreKeyboard is set.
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
                bool isHeld = (!IgnoreKeyboard && ReadKey((FatalFightKey)index))
                              || scriptHeld[index];
                // Parses as (isHeld && !previous) || injected. Example: a key held through two
                // consecutive polls reports pressed only on the first. An injected key with no
                // physical or scripted hold reports pressed with held false.
                pressed[index] = isHeld && !previous[index] || injected[index];
                held[index] = isHeld;
                previous[index] = isHeld;
                // An injection lasts exactly one Poll.
                injected[index] = false;
            }
        }

        public void Reset()
        {
            for (int index = 0; index < KeyCount; index++)
            {
                // Seeding previous with the live state means a key already down at reset yields no
                // press on the following Poll; it must be released and pressed again.
                previous[index] = (!IgnoreKeyboard && ReadKey((FatalFightKey)index))
                                  || scriptHeld[index];
                held[index] = false;
                pressed[index] = false;
                injected[index] = false;
            }
        }

        /// <summary>
        /// Rebuilds the letter layout from the keyboard's key controls and their
        /// display names. The rebuild happens only when the keyboard or its
        /// layout code changes.
        /// </summary>
        private void EnsureLayout(Keyboard keyboard)
        {
            string active = keyboard.keyboardLayout;
            // EnsureLayout runs on every ReadKey, up to ten times per Poll, so this early return
            // limits rebuilds to changes of device or layout.
            if (layout.IsCurrent(keyboard, active))
            {
                return;
            }

            if (usKeyIds == null)
            {
                usKeyIds = new int[LetterKeys.Length];
                for (int i = 0; i < LetterKeys.Length; i++)
                {
                    usKeyIds[i] = (int)LetterKeys[i];
                }
            }

            var controls = keyboard.allKeys;
            if (candidateKeys.Length < controls.Count)
            {
                candidateKeys = new int[controls.Count];
                candidateNames = new string[controls.Count];
            }

            int count = 0;
            for (int i = 0; i < controls.Count; i++)
            {
                UnityEngine.InputSystem.Controls.KeyControl control = controls[i];
                // Null entries are skipped, so count can be smaller than controls.Count while the
                // arrays stay packed from index 0.
                if (control == null)
                {
                    continue;
                }

                candidateKeys[count] = (int)control.keyCode;
                candidateNames[count] = control.displayName;
                count++;
            }

            layout.Rebuild(keyboard, active, count, candidateKeys, candidateNames, usKeyIds);
        }

        /// <summary>
        /// Reads one FATAL FIGHT letter through the layout. A letter the layout
        /// cannot resolve reads as released.
        /// </summary>
        private bool LetterDown(Keyboard keyboard, int letter)
        {
            int keyCode = layout.KeyOf(letter);
            // A key code of zero (Key.None) or below means unresolved and reads as released
            // without indexing the keyboard.
            return keyCode > 0 && keyboard[(Key)keyCode].isPressed;
        }

        private bool ReadKey(FatalFightKey key)
        {
            var keyboard = Keyboard.current;
            if (keyboard != null)
            {
                EnsureLayout(keyboard);
                switch (key)
                {
                    case FatalFightKey.Up:
                        return keyboard.upArrowKey.isPressed;
                    case FatalFightKey.Down:
                        return keyboard.downArrowKey.isPressed;
                    case FatalFightKey.Left:
                        return keyboard.leftArrowKey.isPressed;
                    case FatalFightKey.Right:
                        return keyboard.rightArrowKey.isPressed;
                    case FatalFightKey.LightPunch: // a
                        // Letter arguments are positions in LetterKeys: 0 is A, 18 is S, 25 is Z,
                        // 23 is X.
                        return LetterDown(keyboard, 0);
                    case FatalFightKey.HeavyPunch: // s
                        return LetterDown(keyboard, 18);
                    case FatalFightKey.LightKick: // z
                        return LetterDown(keyboard, 25);
                    case FatalFightKey.HeavyKick: // x
                        return LetterDown(keyboard, 23);
                    case FatalFightKey.Enter:
                        return keyboard.enterKey.isPressed || keyboard.numpadEnterKey.isPressed;
                    case FatalFightKey.Escape:
                        return keyboard.escapeKey.isPressed;
                    default:
                        return false;
                }
            }

            // The legacy fallback uses fixed US key codes with no layout lookup.
            switch (key)
            {
                case FatalFightKey.Up:
                    return Input.GetKey(KeyCode.UpArrow);
                case FatalFightKey.Down:
                    return Input.GetKey(KeyCode.DownArrow);
                case FatalFightKey.Left:
                    return Input.GetKey(KeyCode.LeftArrow);
                case FatalFightKey.Right:
                    return Input.GetKey(KeyCode.RightArrow);
                case FatalFightKey.LightPunch:
                    return Input.GetKey(KeyCode.A);
                case FatalFightKey.HeavyPunch:
                    return Input.GetKey(KeyCode.S);
                case FatalFightKey.LightKick:
                    return Input.GetKey(KeyCode.Z);
                case FatalFightKey.HeavyKick:
                    return Input.GetKey(KeyCode.X);
                case FatalFightKey.Enter:
                    return Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter);
                case FatalFightKey.Escape:
                    return Input.GetKey(KeyCode.Escape);
                default:
                    return false;
            }
        }
    }
}
