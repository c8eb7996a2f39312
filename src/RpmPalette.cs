/*
 * Holds a fixed opaque colour palette and a banded distance haze. BandFor maps a distance to one
 * of four bands using BandStart, InBand looks up that band's weight in BandMix, and Mix blends a
 * colour toward Haze in 8-bit fixed point. Callers such as the prop builders tint each colour once
 * per band when they build a mesh, so the haze is baked into that band's mesh.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Palette and distance haze: every colour is pulled toward one haze colour with
    /// distance, in four banded steps rather than as a live fog colour.
    /// </summary>
    public static class RpmPalette
    {
        /// <summary>Number of distance bands.</summary>
        public const int HazeBands = 4;

        /// <summary>Distance at which each band starts. The closest band has no haze at all.</summary>
        public static readonly float[] BandStart = { 0f, 95f, 165f, 235f };

        /// <summary>
        /// How far toward the haze colour each band pulls a tint, 0 to 256.
        /// </summary>
        public static readonly int[] BandMix = { 0, 70, 130, 185 };

        /// <summary>
        /// Alpha is always 255, so every palette entry is opaque. The channel arguments are not
        /// clamped before the byte cast.
        /// </summary>
        public static Color32 Rgb(int r, int g, int b)
        {
            return new Color32((byte)r, (byte)g, (byte)b, 255);
        }

        /// <summary>
        /// Pull a colour toward the haze. `mix` is 0..256, in integer arithmetic.
        /// </summary>
        public static Color32 Mix(Color32 c, int mix)
        {
            // The result moves from c toward Haze by mix/256 of the gap. Mix 0 returns c unchanged
            // and mix 256 returns Haze exactly. For mix in 0..256 each channel stays between the
            // two inputs, so the byte cast cannot wrap. Alpha comes from c.
            Color32 h = Haze;
            // The shift floors negative gaps. For example, Paint red 214 with mix 70 gives
            // (96-214)*70 = -8260, and -8260 >> 8 = -33, so the red channel becomes 181.
            return new Color32(
                (byte)(c.r + (((h.r - c.r) * mix) >> 8)),
                (byte)(c.g + (((h.g - c.g) * mix) >> 8)),
                (byte)(c.b + (((h.b - c.b) * mix) >> 8)),
                c.a);
        }

        public static Color32 InBand(Color32 c, int band)
        {
            // The band must be 0..3, or the array lookup throws. The farthest band uses a weight
            // of 185/256, which is about 72% haze.
            return Mix(c, BandMix[band]);
        }

        public static int BandFor(float distance)
        {
            // Scans from the farthest band inward and returns the first band whose start is at or
            // below the distance. For example, 170 gives band 2, because 165 <= 170 < 235.
            for (int b = HazeBands - 1; b >= 0; b--)
            {
                if (distance >= BandStart[b]) return b;
            }
            // Since BandStart[0] is 0, only negative distances and NaN fall through the loop to
            // band 0, because every comparison with NaN is false.
            return 0;
        }

        /// <summary>The haze colour every tint is pulled toward.</summary>
        public static readonly Color32 Haze = Rgb(96, 58, 92);

        // ---- sky ------------------------------------------------------------
        public static readonly Color32 SkyTop = Rgb(22, 46, 56);
        public static readonly Color32 SkyHigh = Rgb(30, 62, 72);
        public static readonly Color32 SkyMid = Rgb(42, 78, 88);
        public static readonly Color32 SkyLow = Rgb(68, 46, 86);
        public static readonly Color32 SkyGlow = Rgb(118, 34, 84);
        public static readonly Color32 SkyRim = Rgb(176, 54, 78);
        public static readonly Color32 Streak = Rgb(98, 22, 78);
        public static readonly Color32 StreakHot = Rgb(150, 28, 82);
        public static readonly Color32 HillFar = Rgb(70, 50, 82);
        public static readonly Color32 HillNear = Rgb(40, 40, 62);

        // ---- sea ------------------------------------------------------------
        public static readonly Color32 SeaHorizon = Rgb(84, 56, 90);
        public static readonly Color32 SeaFar = Rgb(38, 70, 82);
        public static readonly Color32 SeaMid = Rgb(28, 58, 70);
        public static readonly Color32 SeaNear = Rgb(20, 44, 56);
        public static readonly Color32 Glint = Rgb(196, 228, 230);
        public static readonly Color32 GlintWarm = Rgb(200, 70, 96);

        // ---- ground ---------------------------------------------------------
        public static readonly Color32 Asphalt = Rgb(62, 64, 72);
        public static readonly Color32 AsphaltDark = Rgb(50, 52, 60);
        public static readonly Color32 AsphaltLight = Rgb(76, 78, 86);
        public static readonly Color32 Paint = Rgb(214, 232, 234);
        public static readonly Color32 KerbRed = Rgb(200, 32, 44);

        public static readonly Color32 Grass = Rgb(44, 78, 52);
        public static readonly Color32 GrassDark = Rgb(34, 62, 44);
        public static readonly Color32 GrassLight = Rgb(58, 94, 60);
        public static readonly Color32 Sand = Rgb(156, 130, 104);
        public static readonly Color32 SandDark = Rgb(130, 104, 88);
        public static readonly Color32 Rock = Rgb(92, 80, 86);
        public static readonly Color32 RockDark = Rgb(66, 56, 66);
        public static readonly Color32 RockLight = Rgb(118, 104, 106);
        public static readonly Color32 Concrete = Rgb(132, 134, 138);
        public static readonly Color32 ConcreteDark = Rgb(96, 98, 106);
        public static readonly Color32 Steel = Rgb(150, 170, 178);
        public static readonly Color32 SteelDark = Rgb(84, 98, 110);
        public static readonly Color32 TunnelWall = Rgb(56, 54, 60);
        public static readonly Color32 TunnelDark = Rgb(26, 24, 30);
        /// <summary>
        /// The prop builders tint Lamp at band/2 rather than the full band. Lit lamp heads
        /// therefore keep more of their own colour in the far bands.
        /// </summary>
        public static readonly Color32 Lamp = Rgb(236, 168, 40);
        public static readonly Color32 LampDim = Rgb(150, 96, 30);

        // ---- the kit, and a second one ---------------------------------------
        public static readonly Color32 Hero = Rgb(214, 30, 40);
        public static readonly Color32 HeroLight = Rgb(250, 84, 44);
        public static readonly Color32 Ice = Rgb(214, 238, 238);
        public static readonly Color32 IceBlue = Rgb(164, 210, 216);

        public static readonly Color32 Navy = Rgb(30, 40, 68);
        public static readonly Color32 Black = Rgb(18, 18, 24);
        public static readonly Color32 Leaf = Rgb(30, 64, 50);
        public static readonly Color32 LeafDark = Rgb(20, 44, 38);
        public static readonly Color32 LeafLight = Rgb(48, 88, 62);
        public static readonly Color32 Trunk = Rgb(74, 50, 46);
        public static readonly Color32 Roof = Rgb(140, 50, 50);
        public static readonly Color32 RoofDark = Rgb(104, 36, 44);
        public static readonly Color32 House = Rgb(190, 178, 164);
        public static readonly Color32 HouseBlue = Rgb(120, 150, 164);
        public static readonly Color32 Window = Rgb(232, 176, 70);
    }
}
