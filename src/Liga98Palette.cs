/*
 * Holds the shared named colours for the match art. All are opaque RGB values built through C
 * except Clear, the only zero-alpha entry.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    public static class Liga98Palette
    {
        /// <summary>
        /// Alpha is always 255. Channels are truncated to bytes, so arguments belong in 0..255.
        /// </summary>
        private static Color32 C(int r, int g, int b)
        {
            return new Color32((byte)r, (byte)g, (byte)b, 255);
        }

        /// <summary>
        /// Zero alpha: the net gaps, the area outside each ball disc and any BackNumber panel built
        /// from it use this, and BackNumber sets HasKey only for such a panel.
        /// </summary>
        public static readonly Color32 Clear = new Color32(0, 0, 0, 0);
        /// <summary>
        /// The renderer clears to this colour at the start of each frame.
        /// </summary>
        public static readonly Color32 Sky = C(12, 16, 32);
        public static readonly Color32 SkyLow = C(20, 26, 48);
        public static readonly Color32 GrassLight = C(14, 114, 88);
        public static readonly Color32 GrassDark = C(5, 84, 72);
        public static readonly Color32 GrassEdge = C(2, 60, 60);
        public static readonly Color32 Line = C(200, 222, 212);
        /// <summary>
        /// Drawn under players and the ball by DrawShadow.
        /// </summary>
        public static readonly Color32 Shadow = C(3, 52, 42);
        public static readonly Color32 Track = C(44, 52, 62);
        /// <summary>
        /// Liga98Art.IsStand recognises these three by RGB when shrinking the crowd. A spectator
        /// colour sharing their RGB would be treated as bare stand.
        /// </summary>
        public static readonly Color32 StandFace = C(40, 60, 72);
        public static readonly Color32 StandDark = C(28, 44, 56);
        public static readonly Color32 StandDeep = C(18, 30, 40);
        public static readonly Color32 Concrete = C(78, 86, 106);
        public static readonly Color32 ConcreteDark = C(56, 62, 80);
        public static readonly Color32 Roof = C(26, 30, 44);
        public static readonly Color32 Steel = C(88, 96, 116);
        public static readonly Color32 LampPanel = C(176, 196, 220);
        public static readonly Color32 LampHot = C(246, 250, 255);
        /// <summary>
        /// Shirt colours are picked by seed modulo this length. Adding, removing or reordering
        /// entries changes the shirt at every seat.
        /// </summary>
        public static readonly Color32[] CrowdDots = new Color32[]
        {
            C(186, 34, 54), C(228, 230, 236), C(112, 162, 216), C(218, 190, 72), C(52, 78, 156),
            C(196, 150, 118), C(150, 108, 84), C(96, 104, 124), C(232, 120, 44),
        };
        public static readonly Color32 StarCore = C(255, 255, 255);
        public static readonly Color32 StarRay = C(206, 222, 255);
        public static readonly Color32 StarFar = C(150, 170, 214);
        public static readonly Color32 Post = C(236, 240, 242);
        public static readonly Color32 Net = C(198, 210, 216);
        /// <summary>
        /// Ball shades from brightest to darkest. BallBlackLit replaces BallBlack on patches facing
        /// the light.
        /// </summary>
        public static readonly Color32 BallWhite = C(242, 244, 248);
        public static readonly Color32 BallLight = C(180, 192, 214);
        public static readonly Color32 BallMid = C(112, 124, 152);
        public static readonly Color32 BallBlack = C(24, 26, 36);
        public static readonly Color32 BallBlackLit = C(62, 68, 88);
        public static readonly Color32 Blue = C(22, 88, 180);
        public static readonly Color32 Navy = C(24, 32, 78);
        public static readonly Color32 Crimson = C(178, 14, 66);
        public static readonly Color32 CrimsonDark = C(104, 6, 56);
        public static readonly Color32 White = C(236, 238, 240);
        public static readonly Color32 PaleGrey = C(200, 204, 212);
        public static readonly Color32 Yellow = C(230, 196, 48);
        public static readonly Color32 Teal = C(40, 140, 140);
        public static readonly Color32 Black = C(18, 18, 24);
        public static readonly Color32 SkinLight = C(226, 182, 150);
        public static readonly Color32 SkinMid = C(196, 146, 110);
        public static readonly Color32 SkinTan = C(160, 110, 76);
        public static readonly Color32 SkinDark = C(104, 68, 46);
        public static readonly Color32 HairBrown = C(92, 56, 32);
        public static readonly Color32 HairDarkBrown = C(56, 36, 24);
        public static readonly Color32 HairBlack = C(24, 20, 20);
        public static readonly Color32 HairBlond = C(206, 168, 92);
        public static readonly Color32 HairAuburn = C(132, 60, 30);
        public static readonly Color32 Boot = C(20, 20, 24);
        public static readonly Color32 BootSole = C(70, 70, 76);
        public static readonly Color32 Glove = C(226, 228, 210);
    }
}
