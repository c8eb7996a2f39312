/*
 * Builds every indexed texture an arena needs for one home trim colour: plank floors in three
 * palettes, a round league badge, two two-frame crowd strips, five sponsor boards plus a table
 * front, and a back wall. All of it happens in the constructor, which hands colour ramps to a few
 * static builders. The builders draw through Fill, FillRect and Set and read the fixed per-plank
 * and per-fan tables at the end of the class. The home trim reaches the paint and apron ramps, the
 * badge's inner ring, every 'T' shirt in the crowd and the table front's accent. Only the three
 * plank textures get mip levels.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    // The caldara arena's cloth - plank floor, painted apron, league mark, ad boards, crowd strips and
    // back wall - drawn into indexed `Dunk98Texture`s.
    public sealed class Dunk98ArenaTextures
    {
        public const float FloorTexelsPerMetre = 16f;

        public const float BoardTexel = 0.05625f;

        public readonly Dunk98Texture Court;
        public readonly Dunk98Texture Paint;
        public readonly Dunk98Texture Apron;
        public readonly Dunk98Texture LeagueMark;
        /// <summary>
        /// Indexed by animation frame, 0 or 1; CrowdB bobs on exactly the fans CrowdA keeps still,
        /// because its bob string is the complement of CrowdA's.
        /// </summary>
        public readonly Dunk98Texture[] CrowdA = new Dunk98Texture[2];
        public readonly Dunk98Texture[] CrowdB = new Dunk98Texture[2];
        /// <summary>
        /// One board per BrandNames entry, in the same order.
        /// </summary>
        public readonly Dunk98Texture[] Boards;
        public readonly Dunk98Texture TableFront;
        public readonly Dunk98Texture BackWall;

        public Dunk98ArenaTextures(Color32 homeTrim)
        {
            // Five wood tones: three plank faces, then the grain and the joint colour.
            Court = BuildPlanks(new[]
            {
                Dunk98Texture.Rgb(230, 186, 128), Dunk98Texture.Rgb(220, 175, 117),
                Dunk98Texture.Rgb(210, 165, 107), Dunk98Texture.Rgb(202, 157, 100),
                Dunk98Texture.Rgb(188, 142, 88)
            });

            // The paint and apron use the home trim, scaled into the same five-tone ramp.
            Paint = BuildPlanks(TeamRamp(homeTrim, 1.00f, 0.95f, 0.90f, 0.84f, 0.74f));
            // Apron tones are about 70% of the paint's; for a trim of (200, 100, 50) the first
            // face tone is (200, 100, 50) on the paint and (140, 70, 35) on the apron.
            Apron = BuildPlanks(TeamRamp(homeTrim, 0.70f, 0.66f, 0.62f, 0.58f, 0.50f));
            LeagueMark = BuildLeagueMark(homeTrim);

            // Two crowd strips, each in two frames; in the second frame the fans marked to bob
            // sit one texel higher.
            for (var frame = 0; frame < 2; frame++)
            {
                CrowdA[frame] = BuildCrowd(frame, FanShirtA, FanSkinA, FanHairA, FanHeadA, FanBobA, homeTrim);
                CrowdB[frame] = BuildCrowd(frame, FanShirtB, FanSkinB, FanHairB, FanHeadB, FanBobB, homeTrim);
            }

            // The array length follows BrandNames but the slots are filled one by one below, so a
            // new name also needs its own BuildBoard line or its slot stays null.
            Boards = new Dunk98Texture[BrandNames.Length];
            Boards[0] = BuildBoard(BrandNames[0], Dunk98Texture.Rgb(132, 20, 24), Dunk98Texture.Rgb(244, 240, 228),
                Dunk98Texture.Rgb(64, 8, 12), Dunk98Texture.Rgb(236, 196, 48));
            Boards[1] = BuildBoard(BrandNames[1], Dunk98Texture.Rgb(28, 52, 132), Dunk98Texture.Rgb(244, 244, 236),
                Dunk98Texture.Rgb(12, 20, 64), Dunk98Texture.Rgb(240, 200, 56));
            Boards[2] = BuildBoard(BrandNames[2], Dunk98Texture.Rgb(24, 24, 28), Dunk98Texture.Rgb(220, 48, 36),
                Dunk98Texture.Rgb(96, 96, 100), Dunk98Texture.Rgb(220, 48, 36));
            Boards[3] = BuildBoard(BrandNames[3], Dunk98Texture.Rgb(236, 196, 48), Dunk98Texture.Rgb(28, 28, 32),
                Dunk98Texture.Rgb(176, 120, 24), Dunk98Texture.Rgb(196, 36, 40));
            Boards[4] = BuildBoard(BrandNames[4], Dunk98Texture.Rgb(220, 104, 28), Dunk98Texture.Rgb(252, 244, 220),
                Dunk98Texture.Rgb(120, 48, 12), Dunk98Texture.Rgb(40, 40, 96));
            // Same board layout with fixed text; the trim becomes the accent, colouring the top
            // stripe and any chevrons.
            TableFront = BuildBoard("DUNK 98", Dunk98Texture.Rgb(20, 24, 56), Dunk98Texture.Rgb(240, 124, 32),
                Dunk98Texture.Rgb(8, 10, 28), homeTrim);
            BackWall = BuildBackWall();
        }

        /// <summary>
        /// The order matches what BuildPlanks expects: three face tones, then grain at index 3 and
        /// joint at index 4.
        /// </summary>
        private static Color32[] TeamRamp(Color32 c, float t0, float t1, float t2, float grain, float joint)
        {
            return new[] { Scale(c, t0), Scale(c, t1), Scale(c, t2), Scale(c, grain), Scale(c, joint) };
        }

        /// <summary>
        /// Each channel is multiplied, truncated toward zero and capped at 255, e.g. (200, 100, 50)
        /// × 0.78 gives (156, 78, 39), and 200 × 1.5 caps at 255.
        /// </summary>
        public static Color32 Scale(Color32 c, float f)
        {
            int r = (int)(c.r * f);
            int g = (int)(c.g * f);
            int b = (int)(c.b * f);
            return Dunk98Texture.Rgb(r > 255 ? 255 : r, g > 255 ? 255 : g, b > 255 ? 255 : b);
        }

        // Sixteen planks of four texel rows each. Every plank has two end joints and one grain
        // streak that skips the joints; two mip levels are built below the full size.
        private static Dunk98Texture BuildPlanks(Color32[] palette)
        {
            // 16 planks × 4 rows fill the 64 rows exactly.
            var t = new Dunk98Texture(64, 64);
            for (var p = 0; p < 16; p++)
            {
                // PlankTone holds only 0 to 2, so only the three face tones are chosen here.
                var tone = palette[PlankTone[p]];
                for (var band = 0; band < 4; band++)
                {
                    var row = p * 4 + band;
                    // Each row is filled first and its joint texels overwritten after, so both
                    // joints run the full four-row plank height.
                    for (var x = 0; x < 64; x++) t.Set(x, row, tone);
                    t.Set(PlankJointA[p], row, palette[4]);
                    t.Set(PlankJointB[p], row, palette[4]);
                }
                // GrainRow is always 1 or 2, so a streak never lies on a plank's first or last
                // row.
                var grainRow = p * 4 + GrainRow[p];
                for (var i = 0; i < GrainLength[p]; i++)
                {
                    // The mask keeps the column in 0..63 by wrapping a streak that would run past
                    // the right edge back to the left.
                    var x = (GrainStart[p] + i) & 63;
                    if (x != PlankJointA[p] && x != PlankJointB[p]) t.Set(x, grainRow, palette[3]);
                }
            }
            // The second level is built from the first, so these two lines must stay in this
            // order.
            t.Mip = t.BuildMip();
            t.Mip.Mip = t.Mip.BuildMip();
            return t;
        }

        /// <summary>
        /// Concentric rings by distance from the centre; each later test overwrites the earlier, so
        /// the smallest matching radius wins: navy rim, white ring, trim ring, ink outline, then
        /// the ball. For texel (10, 31), r ≈ 21.5, so it lands in the trim ring; texels beyond 31.5
        /// stay Clear.
        /// </summary>
        private static Dunk98Texture BuildLeagueMark(Color32 trim)
        {
            var navy = Dunk98Texture.Rgb(24, 32, 84);
            var white = Dunk98Texture.Rgb(244, 242, 232);
            var ball = Dunk98Texture.Rgb(228, 112, 32);
            var seam = Dunk98Texture.Rgb(176, 76, 20);
            var ink = Dunk98Texture.Rgb(48, 24, 12);
            var t = new Dunk98Texture(64, 64);
            // 31.5 lies between texels 31 and 32, so the disc is symmetric across all 64 texels.
            const float c = 31.5f;
            for (var y = 0; y < 64; y++)
            {
                for (var x = 0; x < 64; x++)
                {
                    var dx = x - c;
                    var dy = y - c;
                    var r = (float)Math.Sqrt(dx * dx + dy * dy);
                    var px = Dunk98Texture.Clear;
                    if (r <= 31.5f) px = navy;
                    if (r <= 28.5f) px = white;
                    if (r <= 26.5f) px = trim;
                    if (r <= 15.5f) px = ink;
                    if (r <= 14.5f)
                    {
                        // The ball is shaded toward the lower right, with ink seams along both axes
                        // and two curved side seams.
                        px = dx + dy > 6f ? seam : ball;
                        // Distances to two points 23 texels left and right of centre; rings of
                        // radius 19 about them cross the horizontal axis at dx = ±4, inside the
                        // 14.5 ball.
                        var l = (float)Math.Sqrt((dx + 23f) * (dx + 23f) + dy * dy);
                        var rr = (float)Math.Sqrt((dx - 23f) * (dx - 23f) + dy * dy);
                        // Texel centres sit at half offsets, so |dx| < 0.9 catches columns 31 and
                        // 32 (dx = ±0.5) and each straight seam is two texels wide.
                        if (Math.Abs(dx) < 0.9f || Math.Abs(dy) < 0.9f || Math.Abs(l - 19f) < 0.9f || Math.Abs(rr - 19f) < 0.9f)
                        {
                            px = ink;
                        }
                    }
                    t.Set(x, y, px);
                }
            }
            return t;
        }

        // Crowd strip: twelve fans side by side on a keyed 64x16 strip, each with hair, a face and
        // a shirt shaded on its right edge; a 'T' shirt takes the home trim.
        private static Dunk98Texture BuildCrowd(int frame, string shirts, string skins, string hairs, string heads, string bobs, Color32 homeTrim)
        {
            var t = new Dunk98Texture(64, 16);
            // Cleared and keyed so everything above and between the fans shows through.
            t.Fill(Dunk98Texture.Clear);
            t.HasKey = true;
            var x = 0;
            for (var i = 0; i < FanWidth.Length; i++)
            {
                var w = FanWidth[i];
                // A digit character indexes ShirtPalette by its value; 'T' swaps in the home trim.
                var shirt = shirts[i] == 'T' ? homeTrim : ShirtPalette[shirts[i] - '0'];
                var shadow = Scale(shirt, 0.78f);
                var skin = SkinPalette[skins[i] - '0'];
                var hair = HairPalette[hairs[i] - '0'];
                // Head rows run 1 to 3; a bobbing fan in frame 1 drops to 0 to 2, one texel
                // higher.
                var h = heads[i] - '0';
                if (frame == 1 && bobs[i] == '1') h -= 1;
                // The slot's last column is never drawn, leaving a one-texel gap between fans.
                var body = w - 1;
                // Centres the three-texel head on the body: a width-5 fan (body 4) gets cx = x, a
                // width-6 fan (body 5) gets cx = x + 2.
                var cx = x + (body - 3) / 2 + (body > 4 ? 1 : 0);
                t.FillRect(cx, h, 3, 1, hair);
                t.FillRect(cx, h + 1, 3, 2, skin);
                t.Set(cx + 2, h + 2, Scale(skin, 0.80f));
                // The shirt runs from below the face to row 15; with h = 2 it is 11 rows tall.
                t.FillRect(x, h + 3, body, 16 - (h + 3), shirt);
                t.FillRect(x + body - 1, h + 3, 1, 16 - (h + 3), shadow);
                // Clears the shirt's top-left texel to round the shoulder.
                t.Set(x, h + 3, Dunk98Texture.Clear);
                x += w;
            }
            return t;
        }

        // Ad board: double-size letters with a shadow in the edge colour, accent and edge stripes,
        // and chevrons in the margins where they leave room.
        private static Dunk98Texture BuildBoard(string text, Color32 background, Color32 letters, Color32 edge, Color32 accent)
        {
            // The width doubles from 64 until it leaves at least 6 texels each side. For w = 100
            // it becomes 128, pen = 14 and bracketsClear = 10, so each side gets one chevron: left
            // at x = 4, right at 118.
            var w = Dunk98Font.TextWidth(text, 2);
            var texW = 64;
            while (texW < w + 12) texW *= 2;
            var t = new Dunk98Texture(texW, 16);
            t.Fill(background);
            t.FillRect(0, 0, texW, 1, accent);
            t.FillRect(0, 15, texW, 1, edge);
            var pen = (texW - w) / 2;
            var bracketsClear = pen - 4;
            if (bracketsClear >= 10)
            {
                for (var b = 0; b < 2; b++)
                {
                    for (var k = 0; k < bracketsClear / 10; k++)
                    {
                        // Left chevrons step inward from x = 4 and right ones from texW - 10, 10
                        // texels apart; the column mirroring makes both point toward the text.
                        var bx = b == 0 ? 4 + k * 10 : texW - 4 - 6 - k * 10;
                        for (var i = 0; i < 6; i++)
                        {
                            var col = b == 0 ? i : 5 - i;
                            t.FillRect(bx + col, 2 + i, 2, 1, accent);
                            t.FillRect(bx + col, 13 - i, 2, 1, accent);
                        }
                    }
                }
            }
            // The shadow goes down one texel right and one lower first, so the letters drawn next
            // sit over it.
            Dunk98Font.DrawText(t.Pixels, texW, 16, pen + 1, 2, text, edge, 2, 2);
            Dunk98Font.DrawText(t.Pixels, texW, 16, pen, 1, text, letters, 2, 2);
            return t;
        }

        private static Dunk98Texture BuildBackWall()
        {
            var rows = new[]
            {
                "1111111111111111",
                "0000000000000000",
                "0000000000000000",
                "0233023302330233",
                "0233023302330233",
                "0000000000000000",
                "0000000000000000",
                "1111111111111111"
            };
            var pal = new[]
            {
                Dunk98Texture.Rgb(28, 30, 48), Dunk98Texture.Rgb(44, 48, 72),
                Dunk98Texture.Rgb(132, 112, 64), Dunk98Texture.Rgb(216, 188, 112)
            };
            // Each string is one row, and each character picks the palette entry at its position
            // in "0123".
            return Dunk98Texture.FromRows(rows, "0123", pal);
        }

        public static readonly string[] BrandNames = { "FATAL FIGHT", "NETVOYAGER 4", "PART-WAY", "IRC LOUNGE", "LIGA 98" };

        // Palette tone of each plank.
        private static readonly int[] PlankTone = { 1, 0, 2, 0, 1, 2, 0, 1, 0, 2, 1, 0, 2, 1, 0, 1 };

        // End joints, two per plank, as texel columns.
        private static readonly int[] PlankJointA = { 5, 29, 47, 13, 38, 58, 21, 2, 33, 51, 9, 42, 26, 61, 17, 36 };
        private static readonly int[] PlankJointB = { 37, 61, 15, 45, 6, 26, 53, 34, 1, 19, 41, 10, 58, 29, 49, 4 };

        // One grain streak per plank: start column, length, and row within the plank.
        private static readonly int[] GrainStart = { 12, 44, 3, 25, 50, 16, 36, 57, 20, 8, 30, 55, 40, 11, 33, 23 };
        private static readonly int[] GrainLength = { 6, 4, 7, 5, 3, 6, 4, 5, 7, 3, 6, 4, 5, 6, 3, 5 };
        private static readonly int[] GrainRow = { 1, 2, 1, 2, 1, 1, 2, 1, 2, 1, 2, 1, 1, 2, 1, 2 };

        // Twelve fans per strip: their widths, then one character per fan for the shirt ('T' is
        // the home trim), skin, hair, head row and whether the fan bobs.
        private static readonly int[] FanWidth = { 5, 6, 5, 5, 6, 5, 6, 5, 5, 6, 5, 5 };
        /// <summary>
        /// Each per-fan string has twelve characters, read by the same index as FanWidth.
        /// </summary>
        private const string FanShirtA = "72T5207T7325";
        private const string FanShirtB = "5T7027T57617";
        private const string FanSkinA = "012302130120";
        private const string FanSkinB = "210320132013";
        private const string FanHairA = "013201430210";
        private const string FanHairB = "302140123041";
        private const string FanHeadA = "212321223122";
        private const string FanHeadB = "321223212231";
        private const string FanBobA = "101001101010";
        private const string FanBobB = "010110010101";

        /// <summary>
        /// Ten entries for shirt digits 0 to 9; skin digits use 0 to 3 and hair digits 0 to 4,
        /// matching the two tables below.
        /// </summary>
        private static readonly Color32[] ShirtPalette =
        {
            Dunk98Texture.Rgb(206, 204, 196),
            Dunk98Texture.Rgb(156, 44, 44),
            Dunk98Texture.Rgb(44, 52, 100),
            Dunk98Texture.Rgb(204, 172, 72),
            Dunk98Texture.Rgb(56, 100, 64),
            Dunk98Texture.Rgb(112, 112, 120),
            Dunk98Texture.Rgb(100, 136, 172),
            Dunk98Texture.Rgb(32, 32, 38),
            Dunk98Texture.Rgb(184, 100, 44),
            Dunk98Texture.Rgb(92, 60, 112)
        };
        private static readonly Color32[] SkinPalette =
        {
            Dunk98Texture.Rgb(236, 192, 152), Dunk98Texture.Rgb(204, 148, 100),
            Dunk98Texture.Rgb(152, 100, 64), Dunk98Texture.Rgb(100, 64, 42)
        };
        private static readonly Color32[] HairPalette =
        {
            Dunk98Texture.Rgb(44, 30, 22), Dunk98Texture.Rgb(112, 72, 38),
            Dunk98Texture.Rgb(216, 184, 104), Dunk98Texture.Rgb(150, 146, 140),
            Dunk98Texture.Rgb(24, 22, 22)
        };
    }
}
