using System.Linq;

namespace InternetCafeIdle
{
    // Cover for Hell: a blank placeholder until its pixel grid is drawn. 32x46 px, one glyph per
    // pixel, every pixel index 0 (transparent); index 1 is the frame, index 2 the border.
    public static class LicenceCover_Hell
    {
        private static LicenceCoverArt art;

        public static LicenceCoverArt Art => art ?? (art = new LicenceCoverArt(32, 46, 1, 1, 30, 43, 2, 2, 1, Palette, Rows));

        private static readonly uint[] Palette = { 0u, 0xFF808080u, 0xFF000000u };

        private static readonly string[] Rows = Enumerable.Repeat(new string('0', 32), 46).ToArray();
    }
}
