/*
 * Turns character-row pixel art into banks of four textures, one per palette band, for road
 * surfaces, trackside ground, barriers, trees and signs. The constructor passes each row set, a
 * key string and a colour list to Dunk98Texture.FromRows, then hands the result to Bands, or to
 * Ground for textures that also get a mip per band. Bands rebuilds every pixel with non-zero alpha
 * through RpmPalette.InBand. Ground builds each mip only after that step, so a mip is made from
 * its band's colours. All fields are set once in the constructor and only read afterwards.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace InternetCafeIdle
{
    // Road, scenery and prop materials, each built as a bank of palette bands
    // (RpmPalette.InBand) from character-row pixel art.
    public sealed class RpmRoadArt
    {
        /// <summary>
        /// Each field holds four textures, indexed by band 0 to 3. Fields on this line and the next
        /// come from Ground and carry a mip per band; the fields on the three lines below come from
        /// Bands and are not given a mip here.
        /// </summary>
        public readonly Dunk98Texture[] Asphalt, AsphaltEdge, Kerb, CentreLine, StartLine;
        public readonly Dunk98Texture[] Grass, Sand, Gravel, RockFace, TunnelWall, Concrete;
        public readonly Dunk98Texture[] Rail, Girder, Checker;
        public readonly Dunk98Texture[] Pine, Cypress, Bush, Palm;
        public readonly Dunk98Texture[] Chevron, Post;

        public RpmRoadArt()
        {
            // The four asphalt-based textures share one key string and one colour list. In every
            // call here the key has exactly as many letters as its colour array has entries, so
            // add a letter and a colour together.
            var asphaltKeep = new Color32[]
            {
                RpmPalette.Asphalt, RpmPalette.AsphaltDark,
                RpmPalette.AsphaltLight, RpmPalette.Paint, RpmPalette.KerbRed,
            };
            Asphalt = Ground(Dunk98Texture.FromRows(AsphaltRows, "adlpr", asphaltKeep));
            AsphaltEdge = Ground(Dunk98Texture.FromRows(AsphaltEdgeRows, "adlpr", asphaltKeep));
            Kerb = Ground(Dunk98Texture.FromRows(KerbRows, "adlpr", asphaltKeep));
            CentreLine = Ground(Dunk98Texture.FromRows(CentreRows, "adlpr", asphaltKeep));
            var checkerKeep = new Color32[] { RpmPalette.Black, RpmPalette.Ice };
            // StartLine and Checker are built from the same rows and colours; only StartLine goes
            // through Ground and so gets mips.
            StartLine = Ground(Dunk98Texture.FromRows(CheckerRows, "ki", checkerKeep));
            Checker = Bands(Dunk98Texture.FromRows(CheckerRows, "ki", checkerKeep));
            var earth = new Color32[] { RpmPalette.Grass, RpmPalette.GrassDark, RpmPalette.GrassLight };
            Grass = Ground(Dunk98Texture.FromRows(GrassRows, "gdl", earth));
            Sand = Ground(Dunk98Texture.FromRows(SandRows, "sdl",
                new Color32[] { RpmPalette.Sand, RpmPalette.SandDark, RpmPalette.Ice }));
            Gravel = Ground(Dunk98Texture.FromRows(GravelRows, "rdl",
                new Color32[] { RpmPalette.Rock, RpmPalette.RockDark, RpmPalette.RockLight }));
            // Gravel and RockFace share their key and colours and differ only in their rows:
            // Gravel repeats a regular diagonal speckle, while RockFace has longer dark and light
            // runs.
            RockFace = Ground(Dunk98Texture.FromRows(RockRows, "rdl",
                new Color32[] { RpmPalette.Rock, RpmPalette.RockDark, RpmPalette.RockLight }));
            TunnelWall = Ground(Dunk98Texture.FromRows(TunnelRows, "wdl",
                new Color32[] { RpmPalette.TunnelWall, RpmPalette.TunnelDark, RpmPalette.ConcreteDark }));
            Concrete = Ground(Dunk98Texture.FromRows(ConcreteRows, "cdl",
                new Color32[] { RpmPalette.Concrete, RpmPalette.ConcreteDark, RpmPalette.Ice }));
            // The rail art is 8 rows by 16: a full-width band in rows 1 to 3, and only columns 0
            // and 1 filled in the rows below it.
            Rail = Bands(Dunk98Texture.FromRows(RailRows, "sdp",
                new Color32[] { RpmPalette.Steel, RpmPalette.SteelDark, RpmPalette.Ice }));
            Girder = Bands(Dunk98Texture.FromRows(GirderRows, "sd",
                new Color32[] { RpmPalette.SteelDark, RpmPalette.Navy }));
            var foliage = new Color32[]
            {
                RpmPalette.Leaf, RpmPalette.LeafDark, RpmPalette.LeafLight, RpmPalette.Trunk,
            };
            // The four trees share the foliage colours and the upper-case key. Pine, Cypress and
            // Palm are 16 wide and 32 rows tall; Bush is 8 rows.
            Pine = Bands(Dunk98Texture.FromRows(PineRows, "LDHT", foliage));
            Cypress = Bands(Dunk98Texture.FromRows(CypressRows, "LDHT", foliage));
            Bush = Bands(Dunk98Texture.FromRows(BushRows, "LDHT", foliage));
            Palm = Bands(Dunk98Texture.FromRows(PalmRows, "LDHT", foliage));
            // The chevron and post are the only textures here whose key has a letter for black.
            Chevron = Bands(Dunk98Texture.FromRows(ChevronRows, "rwkg",
                new Color32[] { RpmPalette.KerbRed, RpmPalette.Ice, RpmPalette.Black, RpmPalette.ConcreteDark }));
            Post = Bands(Dunk98Texture.FromRows(PostRows, "wrk",
                new Color32[] { RpmPalette.Ice, RpmPalette.KerbRed, RpmPalette.Black }));
        }

        // One copy of the texture per palette band; transparent pixels are
        // kept as they are.
        public static Dunk98Texture[] Bands(Dunk98Texture source)
        {
            // The bank size is fixed at four, so InBand is only ever asked for bands 0 to 3.
            var bank = new Dunk98Texture[4];
            for (int band = 0; band < bank.Length; band++)
            {
                var t = new Dunk98Texture(source.Width, source.Height);
                // Reads the source at the same index as the new texture, so it relies on a texture
                // made with the source's width and height having the source's pixel count.
                for (int i = 0; i < t.Pixels.Length; i++)
                {
                    var p = source.Pixels[i];
                    // Pixels with alpha 0 skip InBand, so transparency is the same in every band;
                    // any other alpha is recoloured with this band's number.
                    t.Pixels[i] = p.a == 0 ? p : RpmPalette.InBand(p, band);
                }
                // HasKey is copied but Mip is not, which is why Ground builds its mips after
                // banding.
                t.HasKey = source.HasKey;
                bank[band] = t;
            }
            return bank;
        }

        // Ground faces: banded like the rest, plus a mip level per band.
        private static Dunk98Texture[] Ground(Dunk98Texture source)
        {
            // Mips are built from each banded copy rather than from the source, so each band's mip
            // comes from that band's colours.
            var bank = Bands(source);
            for (int i = 0; i < bank.Length; i++)
                bank[i].Mip = bank[i].BuildMip();
            return bank;
        }

        // a asphalt, d dark, l light, p paint, r kerb red, k black, i ice.
        static readonly string[] AsphaltRows =
        {
            "aaadaaaalaaadaaa", "adaaaaaaaaaaaala", "aaaalaadaaaaaaaa", "aaaaaaaaaadaaaad",
            "laadaaaaaaaaalaa", "aaaaaalaaaaaaaaa", "aadaaaaaadaaaaaa", "aaaaaaaaaaaalaad",
            "adaaalaaaaaaaaaa", "aaaaaaaadaaaaaaa", "aalaaaaaaaaaadaa", "aaaaadaaaaalaaaa",
            "daaaaaaaaaaaaaaa", "aaaaaaaalaaadaaa", "aadaaaaaaaaaaala", "aaaaalaaadaaaaaa",
        };
        /// <summary>
        /// Columns 0 to 11 match AsphaltRows row for row; column 12 is asphalt, columns 13 and 14
        /// form a two-pixel paint stripe, and column 15 is asphalt again.
        /// </summary>
        static readonly string[] AsphaltEdgeRows =
        {
            "aaadaaaalaaaappa", "adaaaaaaaaaaappa", "aaaalaadaaaaappa", "aaaaaaaaaadaappa",
            "laadaaaaaaaaappa", "aaaaaalaaaaaappa", "aadaaaaaadaaappa", "aaaaaaaaaaaaappa",
            "adaaalaaaaaaappa", "aaaaaaaadaaaappa", "aalaaaaaaaaaappa", "aaaaadaaaaalappa",
            "daaaaaaaaaaaappa", "aaaaaaaalaaaappa", "aadaaaaaaaaaappa", "aaaaalaaadaaappa",
        };
        /// <summary>
        /// Eight rows of kerb red over eight rows of paint, so one 16-row tile holds one block of
        /// each.
        /// </summary>
        static readonly string[] KerbRows =
        {
            "rrrrrrrrrrrrrrrr", "rrrrrrrrrrrrrrrr", "rrrrrrrrrrrrrrrr", "rrrrrrrrrrrrrrrr",
            "rrrrrrrrrrrrrrrr", "rrrrrrrrrrrrrrrr", "rrrrrrrrrrrrrrrr", "rrrrrrrrrrrrrrrr",
            "pppppppppppppppp", "pppppppppppppppp", "pppppppppppppppp", "pppppppppppppppp",
            "pppppppppppppppp", "pppppppppppppppp", "pppppppppppppppp", "pppppppppppppppp",
        };
        /// <summary>
        /// Four pixels wide: eight rows of paint over eight rows of speckled asphalt, so repeating
        /// the tile down its length alternates equal runs of paint and asphalt.
        /// </summary>
        static readonly string[] CentreRows =
        {
            "pppp", "pppp", "pppp", "pppp", "pppp", "pppp", "pppp", "pppp",
            "adaa", "aaaa", "aada", "aaaa", "daaa", "aaad", "aaaa", "adaa",
        };
        /// <summary>
        /// Blocks of 4 by 4 pixels, alternating black and ice, with the rows swapping at row 4; the
        /// tile holds two rows of four blocks.
        /// </summary>
        static readonly string[] CheckerRows =
        {
            "kkkkiiiikkkkiiii", "kkkkiiiikkkkiiii", "kkkkiiiikkkkiiii", "kkkkiiiikkkkiiii",
            "iiiikkkkiiiikkkk", "iiiikkkkiiiikkkk", "iiiikkkkiiiikkkk", "iiiikkkkiiiikkkk",
        };
        static readonly string[] GrassRows =
        {
            "gggdgggggglggggg", "gdgggglgggggdggg", "ggggggggdggggggl", "gglgdggggggggdgg",
            "gggggggglggggggg", "dggggdgggggdgggg", "ggglgggggggggglg", "gggggggdgglggggg",
            "ggdgggggggggdggg", "gggggglggdgggggg", "lggggggggggggggd", "gggdgggggglggggg",
            "ggggggdgggggggdg", "gglggggggdgggggg", "ggggdggglggggggg", "dggggggggggdgglg",
        };
        static readonly string[] SandRows =
        {
            "sssssdssssssssss", "ssdssssssssdssss", "sssssssslsssssss", "ssssssssssssssds",
            "sdsssdssssssssss", "ssssssssssdsssss", "sssssssdssssslss", "ssslssssssssssss",
            "ssssssssssdsssss", "sdssssssssssssss", "sssssdsssssssdss", "ssssssssslssssss",
            "ssdsssssssssssss", "sssssssdssssdsss", "sssssssssssssssd", "ssslssdsssssssss",
        };
        static readonly string[] GravelRows =
        {
            "rrdrrlrrrdrrrlrr", "rlrrdrrrlrrdrrrd", "rrrlrrdrrrlrrdrr", "drrrrlrrdrrrlrrr",
            "rrdrrrrlrrdrrrrl", "rlrrdrrrrlrrdrrr", "rrrlrrdrrrrlrrdr", "drrrrlrrdrrrrlrr",
            "rrdrrrrlrrdrrrrl", "rlrrdrrrrlrrdrrr", "rrrlrrdrrrrlrrdr", "drrrrlrrdrrrrlrr",
            "rrdrrlrrrdrrrlrr", "rlrrdrrrlrrdrrrd", "rrrlrrdrrrlrrdrr", "drrrrlrrdrrrlrrr",
        };
        static readonly string[] RockRows =
        {
            "rrrrrrdlllrrrrrr", "rrrrrdrrllrrrrrd", "lrrrdrrrrlrrrrdr", "llrdrrrrrrrrrdrr",
            "rlrdrrrrrrrrdrrr", "rrdddddrrrrdrrrr", "rdrrrrrdddddrrrl", "drrrrrrrrrrrdrll",
            "rrrrrlllrrrrrdrr", "rrrrrrllrrrrrrdr", "rrrrrrrlrrrrrrrd", "ddrrrrrdddrrrrrr",
            "rrdddddrrrdrrrrr", "rrrrrrrrrrrdddrr", "lrrrrrrrrrrrrrdd", "llrrrrrrlllrrrrr",
        };
        /// <summary>
        /// Column 15 is dark in the top seven rows, row 7 is fully dark, column 7 is dark in the
        /// rows below it, and the last row is fully light, so the two halves have their vertical
        /// joins offset by half a tile.
        /// </summary>
        static readonly string[] TunnelRows =
        {
            "wwwwwwwwwwwwwwwd", "wwwwwwwwwwwwwwwd", "wwwwwwwwwwwwwwwd", "wwwwwwwwwwwwwwwd",
            "wwwwwwwwwwwwwwwd", "wwwwwwwwwwwwwwwd", "wwwwwwwwwwwwwwwd", "dddddddddddddddd",
            "wwwwwwwdwwwwwwww", "wwwwwwwdwwwwwwww", "wwwwwwwdwwwwwwww", "wwwwwwwdwwwwwwww",
            "wwwwwwwdwwwwwwww", "wwwwwwwdwwwwwwww", "wwwwwwwdwwwwwwww", "llllllllllllllll",
        };
        /// <summary>
        /// A dark right-hand column and bottom row, a light row across the middle, and a few dark
        /// flecks in between.
        /// </summary>
        static readonly string[] ConcreteRows =
        {
            "cccccccccccccccd", "cccccccccccccccd", "ccdccccccccccccd", "cccccccccccdcccd",
            "cccccccccccccccd", "cccccdcccccccccd", "cccccccccccccccd", "cccccccccccccccd",
            "llllllllllllllll", "cccccccccccccccd", "cccccccccdcccccd", "cccccccccccccccd",
            "ccdccccccccccccd", "cccccccccccccccd", "cccccccdcccccccd", "dddddddddddddddd",
        };
        static readonly string[] RailRows =
        {
            "dd..............", "ssssssssssssssss", "pppppppppppppppp", "dddddddddddddddd",
            "sd..............", "sd..............", "sd..............", "sd..............",
        };
        /// <summary>
        /// A dark frame on all four sides with two steel diagonals that meet at row 6. Cells marked
        /// '.' here and in the art below use no letter from the key string.
        /// </summary>
        static readonly string[] GirderRows =
        {
            "dddddddddddddddd", "dss..........ssd", "d.ss........ss.d", "d..ss......ss..d",
            "d...ss....ss...d", "d....ss..ss....d", "d.....ssss.....d", "dddddddddddddddd",
        };
        /// <summary>
        /// Dark letters fill the left of each tier and light letters the right, with highlight
        /// letters at the outer edge. The tiers widen downward, and the trunk takes the bottom
        /// eight rows, widening to four pixels in the last two.
        /// </summary>
        static readonly string[] PineRows =
        {
            "................", ".......DL.......", ".......DL.......", "......DDLL......",
            "......DLLH......", ".....DDLLLL.....", ".....DDLLHL.....", "....DDDLLLLH....",
            "......DDLL......", ".....DDLLLL.....", "....DDDLLLHL....", "...DDDLLLLLLH...",
            "..DDDDLLLLLLHH..", ".....DDLLLL.....", "....DDDLLLLL....", "...DDDLLLLLHL...",
            "..DDDDLLLLLLHL..", ".DDDDDLLLLLLLHH.", "....DDDLLLLL....", "...DDDDLLLLLL...",
            "..DDDDLLLLLLHL..", ".DDDDDLLLLLLLHH.", "DDDDDDLLLLLLLLHH", "..DDDDDLLLLLL...",
            ".......TT.......", ".......TT.......", ".......TT.......", ".......TT.......",
            ".......TT.......", ".......TT.......", "......TTTT......", "......TTTT......",
        };
        static readonly string[] CypressRows =
        {
            "................", ".......L........", ".......LL.......", "......DLL.......",
            "......DLH.......", "......DLLL......", "......DLLH......", ".....DDLLL......",
            ".....DDLLH......", ".....DLLLLH.....", ".....DDLLLH.....", ".....DDLLLL.....",
            "....DDDLLLHL....", "....DDLLLLHL....", "....DDDLLLLL....", "....DDDLLLHL....",
            "....DDLLLLLH....", "....DDDLLLHL....", "....DDDLLLLL....", "....DDLLLLHL....",
            "....DDDLLLLL....", "....DDDLLLHL....", ".....DDLLLL.....", ".....DDLLLH.....",
            ".....DDLLLL.....", "......DLLL......", "......DDLL......", ".......TT.......",
            ".......TT.......", ".......TT.......", "......TTTT......", "......TTTT......",
        };
        static readonly string[] BushRows =
        {
            "................", ".....DLLH.......", "...DDLLLLLH.LH..", "..DDLLLLLLLLLLH.",
            ".DDDLLLLLHLLLLL.", "DDDDDLLLLLLLLLLH", "DDDDDDLLLLLLLLLL", ".DDDDDDDLLLLLLL.",
        };
        /// <summary>
        /// The trunk steps from column 6 across to column 8 and back to column 7 as it goes down,
        /// then widens to four pixels in the last two rows.
        /// </summary>
        static readonly string[] PalmRows =
        {
            "................", "....LLL..HHH....", "..LL...LH...HH..", ".L....DLLL....H.",
            "L....D.LL.L....H", ".....D.TL..L....", "....D..T....L...", "...D...T........",
            "......T.........", "......T.........", "......T.........", "......TT........",
            ".......T........", ".......T........", ".......T........", ".......TT.......",
            "........T.......", "........T.......", "........T.......", "........T.......",
            "........T.......", "........T.......", ".......TT.......", ".......T........",
            ".......T........", ".......T........", ".......T........", ".......T........",
            ".......T........", ".......TT.......", "......TTTT......", "......TTTT......",
        };
        /// <summary>
        /// Rows 0 to 10 are a 'w' border around an 'r' panel with two 'w' strokes that step right
        /// down to row 5 and back; rows 11 to 15 are two 'g' legs, each two pixels wide.
        /// </summary>
        static readonly string[] ChevronRows =
        {
            "wwwwwwwwwwwwwwww", "wrrrrrrrrrrrrrrw", "wrwwrrrwwrrrrrrw", "wrrwwrrrwwrrrrrw",
            "wrrrwwrrrwwrrrrw", "wrrrrwwrrrwwrrrw", "wrrrwwrrrwwrrrrw", "wrrwwrrrwwrrrrrw",
            "wrwwrrrwwrrrrrrw", "wrrrrrrrrrrrrrrw", "wwwwwwwwwwwwwwww", "...gg......gg...",
            "...gg......gg...", "...gg......gg...", "...gg......gg...", "...gg......gg...",
        };
        /// <summary>
        /// Four pixels wide: a 'w' top row, two 'r' rows, 'w' through row 13, and two 'k' rows at
        /// the bottom.
        /// </summary>
        static readonly string[] PostRows =
        {
            "wwww", "rrrr", "rrrr", "wwww", "wwww", "wwww", "wwww", "wwww",
            "wwww", "wwww", "wwww", "wwww", "wwww", "wwww", "kkkk", "kkkk",
        };
    }
}
