/*
 * Holds the shared colours of the menus and hud. The first six reuse the palette's kit colours.
 * The rest are set here with RpmPalette.Rgb.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The menu and hud colours of the racing game: the kit colours of <see cref="RpmPalette"/>
    /// and the teal panels they sit on.
    /// </summary>
    public static class RpmUiColors
    {
        public static readonly Color32 Hero = RpmPalette.Hero;
        public static readonly Color32 HeroLight = RpmPalette.HeroLight;
        public static readonly Color32 Ice = RpmPalette.Ice;
        public static readonly Color32 IceBlue = RpmPalette.IceBlue;
        public static readonly Color32 Navy = RpmPalette.Navy;
        public static readonly Color32 Black = RpmPalette.Black;

        /// <summary>
        /// Unselected panels bevel with Teal as the face, TealLight as the highlight and TealDark
        /// as the shadow.
        /// </summary>
        public static readonly Color32 Teal = RpmPalette.Rgb(30, 96, 104);
        public static readonly Color32 TealDark = RpmPalette.Rgb(18, 58, 66);
        public static readonly Color32 TealLight = RpmPalette.Rgb(64, 150, 156);
        public static readonly Color32 Face = RpmPalette.Rgb(24, 44, 56);
        public static readonly Color32 Grey = RpmPalette.Rgb(128, 132, 140);
        /// <summary>
        /// Unlit stat lamps use this colour.
        /// </summary>
        public static readonly Color32 GreyDark = RpmPalette.Rgb(70, 72, 80);
        /// <summary>
        /// Used for the cursor, the CPU dots on the course map and the middle stat lamps.
        /// </summary>
        public static readonly Color32 Yellow = RpmPalette.Rgb(250, 208, 60);
        public static readonly Color32 Purple = RpmPalette.Rgb(98, 22, 78);
        public static readonly Color32 Magenta = RpmPalette.Rgb(200, 40, 120);
    }
}
