/*
 * Bakes one game's cover into source as a palette plus rows of glyphs, and builds the
 * LicenceCoverArt from them the first time Art is read. That instance is then reused, so later
 * reads cost nothing.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    // Cover for RPM Stunt Rider. 32x46 px, one glyph per pixel: each glyph is a
    // palette index in LicenceCoverArt.Alphabet. Index 0 is transparent, index 1
    // the frame.
    public static class LicenceCover_Rpm
    {
        /// <summary>
        /// Null until Art is first read.
        /// </summary>
        private static LicenceCoverArt art;
        /// <summary>
        /// The arguments give a 32x46 picture with the artwork rectangle at (1,1), 30x43, border
        /// and dominant colour both at index 2, and one glyph per pixel.
        /// </summary>
        public static LicenceCoverArt Art => art ?? (art = new LicenceCoverArt(32, 46, 1, 1, 30, 43, 2, 2, 1, Palette, Rows));

        /// <summary>
        /// ARGB words with alpha in the top byte, 39 entries. One-glyph mode can name only the 64
        /// indices Alphabet spells, and every glyph used in Rows must fall below 39. Index 0 is
        /// skipped by Draw whatever its value.
        /// </summary>
        private static readonly uint[] Palette =
        {
            0u,
            4286612873u, 4279900957u, 4281026901u, 4289072169u, 4285007952u, 4290904119u, 4294458917u, 4291953706u,
            4292481316u, 4280255097u, 4281292133u, 4292669421u, 4292848398u, 4287748048u, 4286057541u, 4280101966u,
            4286254147u, 4286451009u, 4286385474u, 4286647872u, 4286582080u, 4286516545u, 4286385473u, 4286319682u,
            4286188612u, 4285991750u, 4285926214u, 4285795143u, 4285729352u, 4285663817u, 4285598282u, 4285466955u,
            4286516544u, 4286123076u, 4285991749u, 4285860679u, 4285794888u, 4289123032u
        };

        /// <summary>
        /// Each row must be exactly 32 glyphs, one per pixel, and there must be 46 rows. A glyph
        /// outside Alphabet would not resolve to a palette entry. For example, 'A' is index 10, and
        /// 'c' is 38, the last palette entry. The outer column on each side and the first and last
        /// two rows are all '1', the frame, which lies outside the art rectangle.
        /// </summary>
        private static readonly string[] Rows =
        {
            "11111111111111111111111111111111",
            "12222222222222222222222222222221",
            "12333333333334455555555445555521",
            "12333333333334555555554455555521",
            "12333333333344555555554455555521",
            "12333333333345555555544555555521",
            "12333333333445555555544555555521",
            "12333333366666666666666555555521",
            "12333333364455555555446555555521",
            "12333333667777777777776655555421",
            "12333336672222222222227665555421",
            "12333366672222222222227666554421",
            "12333366722222222222222766554321",
            "12777667722222222222222776677721",
            "12887777722222222222222777778821",
            "12339977799999999999999777993321",
            "12377777777799999999777777777321",
            "12377888887944888844978888778321",
            "12348444887984888848978844484321",
            "12348888887988888888978888884321",
            "12348AAAB88798888889788BAAA84321",
            "12384AACCB87988DD88978BCCAA48321",
            "123848BCEB888888888888BECB848321",
            "12388444444444444444444444488321",
            "12488888888888888888888888888321",
            "12488222882222222222228822288321",
            "12488722887222222222278822788321",
            "12FG887888877777777778888788G321",
            "12HGGGGGGGGGGGGGGGGGGGGGGGGGG321",
            "12IJGGGGGGGGGGGGGGGGGGGGGGGG3321",
            "12KLMNOHP44FQRSTUVW4333333333321",
            "12KKKKXI44JHPYZRab44333333333321",
            "12KKCCCCCCLICCCCCC43CC3333CC3321",
            "12KKCCCCCCCKCCCCCCC3CCC33CCC3321",
            "12KKCCK44CCKCCKXICC3CCCCCCCC3321",
            "12KKCC44KCCKCCKK4CC3CCCCCCCC3321",
            "12KKcccccccKccccccc3cc3cc3cc3321",
            "12KKccccccKKcccccc33cc3333cc3321",
            "12KKcc4KcccKccK43333cc3333cc3321",
            "12KKccKKKccKcc443333cc3333cc3321",
            "12KKccKKKccKcc433333cc3333cc3321",
            "12K44KKKKKKKK4433333333333333321",
            "12K44KKKKKKKK4333333333333333321",
            "12222222222222222222222222222221",
            "11111111111111111111111111111111",
            "11111111111111111111111111111111"
        };
    }
}
