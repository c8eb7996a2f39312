using System;
using System.Globalization;

namespace InternetCafeIdle
{
    /// <summary>
    /// One argument of a label: either a text key to look up or a literal text.
    /// </summary>
    public struct Liga98LabelArg
    {
        /// <summary>
        /// The factories set exactly one of Key and Text. A default instance has both null.
        /// </summary>
        public string Key;
        public string Text;

        public static Liga98LabelArg FromKey(string key)
        {
            return new Liga98LabelArg { Key = key };
        }

        public static Liga98LabelArg FromNumber(int value)
        {
            // Formatted with the invariant culture so the digits do not change with the player's
            // locale settings.
            return new Liga98LabelArg { Text = value.ToString(CultureInfo.InvariantCulture) };
        }

        public static Liga98LabelArg FromText(string text)
        {
            return new Liga98LabelArg { Text = text };
        }
    }

    /// <summary>
    /// One Liga98 string with its placement and style.
    /// </summary>
    public struct Liga98Label
    {
        public string Key;                           // text key
        public Liga98LabelArg[] Args;
        public Liga98LabelSlot Slot;
        public Liga98Anchor Anchor;
        public int X;                                // offset from that anchor
        public int Y;
        public Liga98LabelStyle Style;
        /// <summary>The panel this line sits on, in the frame's own pixels.</summary>
        public Liga98UiRect Box;
        public bool Follow;
        /// <summary>Where along X the anchor puts the line. Derived, never
        /// stored — a second copy of X is a desync waiting to happen.</summary>
        public int AnchorX(int width)
        {
            return Liga98Layout.AnchorX(Anchor, X, width);
        }
    }

    /// <summary>
    /// One finished match, in the terms the launcher pays and the menu
    /// reports.
    /// </summary>
    public sealed class Liga98MatchResult
    {
        public int MatchId;
        public bool Shareware;
        public int HomeClub;
        public int AwayClub;
        public Liga98Difficulty Difficulty;
        public int HomeGoals;
        public int AwayGoals;
        /// <summary>The controlled side won. Never recomputed from the goals by
        /// the launcher, because the controlled side is not always the home one.</summary>
        public bool Won;
        public bool Drawn;
        public int Halves;
        /// <summary>
        /// Zero means the match never started, and Liga98PrizeRule pays nothing for it.
        /// </summary>
        public int RegulationSeconds;                // played time
    }

    /// <summary>
    /// The frame's arithmetic, and the anchors' placement rule. The rects of
    /// the strip, radar and bars come from Liga98ScreenLayout.
    /// </summary>
    public static class Liga98Layout
    {
        public const int Height = 240;
        public const int Margin = 8;

        public static int FontSize(Liga98LabelStyle style)
        {
            switch (style)
            {
                case Liga98LabelStyle.Title: return 22;
                case Liga98LabelStyle.Big: return 20;
                case Liga98LabelStyle.Heading: return 12;
                case Liga98LabelStyle.Item:
                case Liga98LabelStyle.ItemSelected:
                case Liga98LabelStyle.ItemLocked: return 10;
                case Liga98LabelStyle.Body:
                case Liga98LabelStyle.Hud: return 9;
                // Every other style, Small and Hint among them, gets 8.
                default: return 8;
            }
        }

        // Title, Big and Heading use the display face; everything else the body face.
        public static bool UsesDisplayFont(Liga98LabelStyle style)
        {
            return style == Liga98LabelStyle.Title || style == Liga98LabelStyle.Big || style == Liga98LabelStyle.Heading;
        }

        public static UnityEngine.Color32 Ink(Liga98LabelStyle style)
        {
            switch (style)
            {
                case Liga98LabelStyle.Item: return new UnityEngine.Color32(0xC8, 0xCE, 0xE2, 0xFF);
                case Liga98LabelStyle.ItemLocked: return new UnityEngine.Color32(0x84, 0x8A, 0xA4, 0xFF);
                case Liga98LabelStyle.Small:
                case Liga98LabelStyle.Hint: return new UnityEngine.Color32(0xB0, 0xC0, 0xE0, 0xFF);
                default: return new UnityEngine.Color32(0xF0, 0xF2, 0xF4, 0xFF);
            }
        }

        // A line's width is its character count times this.
        public static int CharWidth(Liga98LabelStyle style)
        {
            // Example: a 9-character Big line is 9 × 12 = 108 pixels wide. This is a fixed
            // per-character estimate, not a measured glyph width.
            switch (style)
            {
                case Liga98LabelStyle.Title:
                case Liga98LabelStyle.Big: return 12;
                case Liga98LabelStyle.Heading: return 7;
                case Liga98LabelStyle.Item:
                case Liga98LabelStyle.ItemSelected:
                case Liga98LabelStyle.ItemLocked:
                case Liga98LabelStyle.Body: return 6;
                default: return 5;
            }
        }

        // One text line is as high as its font.
        public static int LineHeight(Liga98LabelStyle style)
        {
            return FontSize(style);
        }

        // Where the anchor puts X: Centre is offset from the screen centre,
        // Left is X itself, anything else is measured from the right edge.
        public static int AnchorX(Liga98Anchor anchor, int x, int width)
        {
            switch (anchor)
            {
                // Example at width 320: Centre with x 0 gives 160, Left with x 8 gives 8, and
                // Right with x -8 gives 312. Right-anchored offsets are therefore normally
                // negative.
                case Liga98Anchor.Centre: return width / 2 + x;
                case Liga98Anchor.Left: return x;
                default: return width + x;
            }
        }

        // The left edge a printed line of this width starts at, whatever the
        // anchor: centre subtracts half, right subtracts the whole, left nothing.
        public static int BoxLeft(Liga98Anchor anchor, int x, int width, int textWidth)
        {
            int anchorX = AnchorX(anchor, x, width);
            switch (anchor)
            {
                // Integer halving: a 61-pixel line centred at 160 starts at 130, so the odd pixel
                // falls on the right.
                case Liga98Anchor.Centre: return anchorX - textWidth / 2;
                case Liga98Anchor.Left: return anchorX;
                default: return anchorX - textWidth;
            }
        }

        /// <summary>
        /// The label anchor's offset read against a box instead of the whole
        /// frame — Left and Right are the panel's own edges, Centre its middle.
        /// </summary>
        public static int OffsetIn(Liga98UiRect box, Liga98Anchor anchor, int width)
        {
            switch (anchor)
            {
                // Example: box X 10, W 100 and width 40 give 10 + 50 - 20 = 40.
                case Liga98Anchor.Centre: return box.X + box.W / 2 - width / 2;
                case Liga98Anchor.Left: return box.X;
                default: return box.Right - width;
            }
        }

        /// <summary>The score plate. The rect derivation lives on
        /// Liga98ScreenLayout so the renderer and this file cannot diverge.</summary>
        public static void ScorePlateRect(out int x, out int y, out int w, out int h)
        {
            Liga98UiRect r = Liga98ScreenLayout.StripBox();
            x = r.X; y = r.Y; w = r.W; h = r.H;
        }

        /// <summary>The radar: a small field plan — anchor and
        /// size from Liga98ScreenLayout, not stated here.</summary>
        public static void RadarRect(int width, out int x, out int y, out int w, out int h)
        {
            // Shaped like a 105 × 68 pitch.
            Liga98UiRect r = Liga98ScreenLayout.Radar(width, 105f, 68f);
            x = r.X; y = r.Y; w = r.W; h = r.H;
        }

        /// <summary>A pitch point onto the miniature. Screen rows grow downward,
        /// so <c>ry</c> counts from the far touchline.</summary>
        public static void RadarPoint(int width,
            float pitchLength, float pitchWidth, float px, float pz,
            out int rx, out int ry)
        {
            // Through the one function that resolves the rect, so the point
            // and the backing can never disagree about where or how wide it is.
            Liga98UiRect r = Liga98ScreenLayout.Radar(width, pitchLength, pitchWidth);

            // A pitch with zero length or width maps to the middle of the radar instead of
            // dividing by zero.
            float u = pitchLength > 0f ? px / pitchLength + 0.5f : 0.5f;
            // The sign flips here: pz at +pitchWidth/2 gives v = 0, which is the top row.
            float v = pitchWidth > 0f ? 0.5f - pz / pitchWidth : 0.5f;
            // Clamped so a ball or player off the pitch stays on the radar's edge.
            u = u < 0f ? 0f : (u > 1f ? 1f : u);
            v = v < 0f ? 0f : (v > 1f ? 1f : v);

            // Scaling by W - 1 keeps the far end inside the rect: u = 1 on a 40-wide radar lands
            // at X + 39.
            rx = r.X + (int)Math.Round(u * (r.W - 1));
            ry = r.Y + (int)Math.Round(v * (r.H - 1));
        }

        /// <summary>The POWER bar's rect, at zero length. Anchor and size live on
        /// Liga98ScreenLayout.</summary>
        public static void PowerBarRect(out int x, out int y, out int w, out int h)
        {
            Liga98UiRect r = Liga98ScreenLayout.PowerBar(0);
            x = r.X; y = r.Y; w = r.W; h = r.H;
        }

        /// <summary>The STAMINA bar, from Liga98ScreenLayout.</summary>
        public static void StaminaRect(int width, out int x, out int y, out int w, out int h)
        {
            Liga98UiRect r = Liga98ScreenLayout.StaminaBar(width);
            x = r.X; y = r.Y; w = r.W; h = r.H;
        }
    }
}
