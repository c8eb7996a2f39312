/*
 * Maps a club index to its home and away kits and a keeper index to one of two keeper kits. All
 * are built from opaque colours defined here rather than from Liga98Palette.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    public static class Liga98KitTable
    {
        /// <summary>
        /// Clubs are 0..7. Home and Away send every index other than 0..6, negatives included, to
        /// the club 7 kit.
        /// </summary>
        public const int ClubCount = 8;

        /// <summary>
        /// Always opaque. The byte casts keep only the low 8 bits, so arguments must stay in
        /// 0..255.
        /// </summary>
        private static Color32 C(int r, int g, int b)
        {
            return new Color32((byte)r, (byte)g, (byte)b, 255);
        }

        public static Liga98Kit Home(int club)
        {
            switch (club)
            {
                case 0: return new Liga98Kit(Crimson, White, Crimson, White);
                case 1: return new Liga98Kit(Sky, Navy, Sky, Navy);
                case 2: return new Liga98Kit(DarkGrey, Black, Grey, White);
                case 3: return new Liga98Kit(Yellow, Blue, Yellow, Navy);
                case 4: return new Liga98Kit(Orange, Black, Orange, Black);
                // Club 5's home kit is the only one that sets Stripes, and it sets it to Blue.
                case 5: return new Liga98Kit(White, Blue, White, Navy) { Stripes = Blue };
                case 6: return new Liga98Kit(Purple, White, Purple, White);
                default: return new Liga98Kit(Black, Gold, Black, Gold);
            }
        }

        public static Liga98Kit Away(int club)
        {
            switch (club)
            {
                case 0: return new Liga98Kit(White, Crimson, White, Crimson);
                case 1: return new Liga98Kit(Navy, Sky, Navy, White);
                case 2: return new Liga98Kit(White, Black, White, Black);
                case 3: return new Liga98Kit(Navy, Yellow, Navy, Yellow);
                case 4: return new Liga98Kit(White, Orange, White, Orange);
                case 5: return new Liga98Kit(Navy, White, Navy, White);
                case 6: return new Liga98Kit(White, Purple, White, Purple);
                default: return new Liga98Kit(White, Black, White, Black);
            }
        }

        /// <summary>
        /// Index 0 gets the grey kit and every other value gets the amber one.
        /// </summary>
        public static Liga98Kit Keeper(int which)
        {
            if (which != 0)
            {
                return new Liga98Kit(C(214, 150, 40), Black, Black, Black);
            }
            return new Liga98Kit(C(178, 184, 190), Black, Black, Black);
        }

        /// <summary>
        /// These shades differ slightly from their Liga98Palette namesakes; Crimson here is 182,
        /// 20, 66 against 178, 14, 66 there.
        /// </summary>
        private static readonly Color32 Crimson = C(182, 20, 66);
        private static readonly Color32 White = C(236, 238, 240);
        private static readonly Color32 Sky = C(120, 176, 226);
        private static readonly Color32 Navy = C(28, 38, 92);
        private static readonly Color32 DarkGrey = C(66, 68, 78);
        private static readonly Color32 Black = C(22, 22, 28);
        private static readonly Color32 Grey = C(132, 136, 146);
        private static readonly Color32 Yellow = C(232, 200, 44);
        private static readonly Color32 Blue = C(40, 70, 170);
        private static readonly Color32 Orange = C(228, 118, 30);
        private static readonly Color32 Purple = C(104, 48, 146);
        private static readonly Color32 Gold = C(212, 172, 58);
    }
}
