/*
 * Integer pixel rectangle used for screen layout. Right and Bottom are exclusive edges (X + W and
 * Y + H) that the drawing loops treat as stop values, and Grow returns a copy enlarged on every
 * side.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    // ROLE: plain pixel geometry shared by the Liga98 screen drawing.
    public struct Liga98UiRect
    {
        public int X;
        public int Y;
        public int W;
        public int H;

        public Liga98UiRect(int x, int y, int w, int h) { X = x; Y = y; W = w; H = h; }

        public int Right => X + W;
        public int Bottom => Y + H;
        /// <summary>
        /// Integer division: W = 7 gives X + 3.
        /// </summary>
        public int CenterX => X + W / 2;
        public int CenterY => Y + H / 2;

        public Liga98UiRect Grow(int n)
        {
            // (10, 20, 30, 40).Grow(2) gives (8, 18, 34, 44), and a negative n shrinks the
            // rectangle.
            return new Liga98UiRect(X - n, Y - n, W + n * 2, H + n * 2);
        }
    }
}
