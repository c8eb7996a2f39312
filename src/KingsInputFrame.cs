/*
 * Holds one frame's pointer position, button edges, modifiers, typed-key bitmasks and scroll
 * amounts.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    public struct KingsInputFrame
    {
        public int X;
        public int Y;
        public bool Inside;
        public bool LeftDown;
        public bool LeftUp;
        public bool RightDown;
        public bool Shift;
        public bool Ctrl;
        public int Letters;
        public int Digits;
        public int ScrollX;
        public int ScrollY;

        /// <summary>
        /// Letters A to Z map to bits 0 to 25, ignoring case: 'c' and 'C' both give 4.
        /// </summary>
        public static int LetterBit(char letter)
        {
            return 1 << (char.ToUpperInvariant(letter) - 'A');
        }
    }
}
