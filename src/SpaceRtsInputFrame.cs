using UnityEngine;
using UnityEngine.InputSystem;

namespace InternetCafeIdle
{
    /// <summary>
    /// A frame of player input for the RTS: mouse position, button
    /// states, shift and ctrl, scroll clicks, and this frame's letter and
    /// digit presses as bitmasks.
    /// </summary>
    public struct SpaceRtsInputFrame
    {
        public int X;
        public int Y;
        public bool Inside;
        public bool LeftDown;
        public bool LeftUp;
        public bool RightDown;
        public bool Shift;
        public bool Ctrl;
        public int Letters;   // bit0 = A
        public int Digits;
        public int ScrollX;   // horizontal wheel clicks
        public int ScrollY;   // vertical wheel clicks

        public static int LetterBit(char letter)
        {
            // Upper-cases first, so 'c' and 'C' both give 1 << 2 = 4.
            return 1 << (char.ToUpperInvariant(letter) - 'A');
        }
    }
}
