/*
 * Builds and draws a walled courtyard stage with a flagstone ground, a pillared cloister under a
 * tiled roof, two braziers with animated flames, and a scrolling forest backdrop. The constructor
 * does all setup. It turns character grids into four stone textures, fills the three meshes
 * (ground, cloister, braziers), pre-renders three tree and bough strips, and decodes the flame
 * frames into byte arrays. After that, DrawBackdrop paints mist, the strips and bands at offsets
 * derived from the camera x and scene time. DrawFloor draws the three meshes and then paints flame
 * sprites straight into the color buffer above each brazier rim. The Slot and Tex constants must
 * stay in step with the order of the palette and textures arrays built in the constructor.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class FatalFightStageCourtyard : FatalFightStage
    {
        /// <summary>
        /// World-space sizes for the geometry builders. z runs from the ground bands (ending at
        /// StepFront) through the step and podium to the back wall face at WallZ, y is height, and
        /// the stage spans x from -Half to Half.
        /// </summary>
        const float StepFront = 8.3f;
        const float PodiumFront = 8.6f;
        const float PodiumTop = 0.25f;
        const float PillarZ = 9.5f;
        const float PillarTop = 2.12f;
        const float BeamTop = 2.5f;
        const float EaveTop = 2.62f;
        const float WallZ = 12.0f;
        const float WallTop = 3.5f;
        const float Half = 13.0f;
        const float BrazierX = 3.0f;
        const float BrazierZ = 6.3f;
        const float RimTop = 1.12f;

        /// <summary>
        /// The Row values are the raster rows where the two tree strips are blitted. The Rate
        /// values go to FatalFightStageKit.Scroll together with the camera x, giving each layer its
        /// own horizontal offset.
        /// </summary>
        const int FarTreeRow = 14;
        const int NearTreeRow = 22;
        const float FarTreeRate = 5.0f;
        const float NearTreeRate = 9.0f;
        const float BoughRate = 15.0f;

        static readonly Color32 MistCourt = FatalFightPalette.Rgb(74, 114, 40);

        /// <summary>
        /// Indices into the palette array built in the constructor (0 AshMid through 9 IronLit).
        /// Reordering either the constants or the array changes which colour each surface gets.
        /// </summary>
        const int SlotAsh = 0;
        const int SlotBeam = 1;
        const int SlotBeamDark = 2;
        const int SlotIron = 3;
        const int SlotCoal = 4;
        const int SlotOpening = 5;
        const int SlotMoss = 6;
        const int SlotTile = 7;
        const int SlotWall = 8;
        const int SlotIronLit = 9;

        /// <summary>
        /// Indices into the textures array. TexAshlar and TexWall share the Ashlar grid but use
        /// different colours.
        /// </summary>
        const int TexFlags = 0;
        const int TexAshlar = 1;
        const int TexWall = 2;
        const int TexTiles = 3;

        static readonly Color32 FlagJoint = FatalFightPalette.Rgb(40, 46, 34);
        static readonly Color32 FlagShade = FatalFightPalette.Rgb(82, 88, 70);
        static readonly Color32 FlagMid = FatalFightPalette.Rgb(104, 110, 88);
        static readonly Color32 FlagLit = FatalFightPalette.Rgb(128, 134, 108);
        static readonly Color32 Moss = FatalFightPalette.Rgb(50, 76, 24);
        static readonly Color32 MossLit = FatalFightPalette.Rgb(80, 112, 32);
        static readonly Color32 AshJoint = FatalFightPalette.Rgb(36, 42, 32);
        static readonly Color32 AshShade = FatalFightPalette.Rgb(74, 82, 64);
        static readonly Color32 AshMid = FatalFightPalette.Rgb(94, 102, 80);
        static readonly Color32 AshLit = FatalFightPalette.Rgb(116, 124, 98);
        static readonly Color32 WallJoint = FatalFightPalette.Rgb(24, 28, 22);
        static readonly Color32 WallShade = FatalFightPalette.Rgb(44, 50, 40);
        static readonly Color32 WallMid = FatalFightPalette.Rgb(56, 62, 48);
        static readonly Color32 WallLit = FatalFightPalette.Rgb(68, 74, 58);
        static readonly Color32 TileJoint = FatalFightPalette.Rgb(30, 36, 34);
        static readonly Color32 TileDark = FatalFightPalette.Rgb(54, 62, 58);
        static readonly Color32 TileMid = FatalFightPalette.Rgb(74, 82, 76);
        static readonly Color32 TileLit = FatalFightPalette.Rgb(96, 104, 94);
        static readonly Color32 Beam = FatalFightPalette.Rgb(58, 50, 36);
        static readonly Color32 BeamDark = FatalFightPalette.Rgb(40, 34, 26);
        static readonly Color32 Iron = FatalFightPalette.Rgb(46, 52, 44);
        static readonly Color32 IronLit = FatalFightPalette.Rgb(70, 78, 62);
        static readonly Color32 Coal = FatalFightPalette.Rgb(120, 44, 16);
        static readonly Color32 Opening = FatalFightPalette.Rgb(18, 22, 16);

        /// <summary>
        /// Flame colours indexed by silhouette depth minus one. Depth 1 selects the pale first
        /// entry and depth 4 the dark outer edge.
        /// </summary>
        static readonly Color32[] FlameRamp =
        {
            FatalFightPalette.Rgb(255, 240, 170),
            FatalFightPalette.Rgb(250, 196, 72),
            FatalFightPalette.Rgb(222, 118, 32),
            FatalFightPalette.Rgb(140, 52, 20),
        };

        /// <summary>
        /// Sequence of the twelve flame frames (values 0 to 3), stepped by the animation tick
        /// modulo its length.
        /// </summary>
        static readonly int[] FlamePattern = { 0, 1, 2, 1, 3, 0, 2, 3, 1, 0, 3, 2 };

        /// <summary>
        /// A 32 by 32 grid. Each character is resolved through StoneKeys to the colour at the same
        /// position: '#' joint, 'k' shade, 'o' mid, '+' lit, 'm' moss, 'M' lit moss.
        /// </summary>
        internal static readonly string[] Flagstones =
        {
            "m##########m####################",
            "#+++++++++++++++#+++++++++++++++",
            "#+oooooooooooook#+oooooooooooook",
            "#+oooooooooooookm+oooooooooooook",
            "#+oooooooo+ooook#+ooookooooooook",
            "#+oookoooooooook#+oooooooooooook",
            "#+ooookkoooooook#+oooooooooooook",
            "m+ooooookooooook#+oooooooooooook",
            "mMoooooooooooook#+oooooo+ooooook",
            "#+oooooookoooook#+oooooooooooook",
            "#+oooooooooooook#+ooooooookooook",
            "#+oooooooooooookm+oooooooookoook",
            "#+oooooooooooookmMoooooooooooook",
            "#+oooooooooooook#+oooooooooooook",
            "#+oooooooooooook#+oooooooooooook",
            "#+kkkkkkkkkkkkkk#+kkkkkkkkkkkkkk",
            "#mmm#####m##############mm###m##",
            "++M+++++#+++++++++++++++#M++++++",
            "oooooook#+oooooooooooook#+oooooo",
            "oooooook#+oooooooooooook#+oooooo",
            "oooo+ook#+oooooooooooook#+ooooko",
            "oooooookm+ooooooooo+oook#+oooooo",
            "oooooookmMookooooooooook#+oooooo",
            "oooooook#+oookoooooooook#+oooooo",
            "oooooook#+oookoooooooook#+oooooo",
            "oooooook#+ooookooooooook#+oooooo",
            "oooooook#+oooooooooooook#+oo+ooo",
            "oooooook#+ooooooooookook#+oooooo",
            "oookoook#+oooooooooooooMm+oooooo",
            "oooooook#+oooooooooooook#+oooooo",
            "oooooook#+oooooooooooook#+oooooo",
            "kkkkkkkk#+kkkkkkkkkkkkkk#+kkkkkk",
        };

        /// <summary>
        /// Shared by the ashlar and back-wall textures. The wall variant maps both 'm' and 'M' to
        /// Moss, so it shows no lit moss.
        /// </summary>
        internal static readonly string[] Ashlar =
        {
            "+++++++++++#+++++++++++++++++++#",
            "+oooooooook#+oooooooooooooooook#",
            "+oooooooook#+ookooooooooooooook#",
            "+oookoooook#+oooooooooooooooook#",
            "+oooooooook#+oooooooooooookoook#",
            "+oooooooook#+oooooooooooooooook#",
            "kkkkkkkkkkk#kkkkkkkkkkkkkkkkkkk#",
            "mM##############################",
            "+++++++++++++++++++#+++++++++++#",
            "+oooooooooooooooook#+oooooooook#",
            "+oooooooooooooooook#+oooooooook#",
            "+oooooooooooooooook#+oooooooook#",
            "+oooooooooooooooook#+oookoooook#",
            "+oooooooooooooooook#+oooooooook#",
            "kkkkkkkkkkkkkkkkkkk#kkkkkkkkkkk#",
            "###################mm###########",
            "+++++++#+++++++++++++++#+++++++#",
            "+oooook#+oooooooooooook#+oooook#",
            "+oooook#+oooooooooooook#+oooook#",
            "+oooook#+oooooooooooook#+oooook#",
            "+oooook#+oooooooooooook#+oooook#",
            "+oooook#+oooooooooooook#+oooook#",
            "kkkkkkk#kkkkkkkkkkkkkkk#kkkkkkk#",
            "########m#######################",
            "+++++++++++++++#+++++++++++++++#",
            "+oooooooooooook#+oooooooooooook#",
            "+oooooooooooook#+oooooooooooook#",
            "+oooooooooooook#+ookooooooooook#",
            "+oooooooooooook#+oooooooooooook#",
            "+oooooooooooook#+oooooooooooook#",
            "kkkkkkkkkkkkkkk#kkkkkkkkkkkkkkkm",
            "##########m###################M#",
        };

        /// <summary>
        /// Four frames of 10 by 14 cells each. Digits 1 to 4 become FlameRamp depths and '.'
        /// becomes 0, which DrawFlame leaves unpainted.
        /// </summary>
        static readonly string[][] FlameFrames =
        {
            new[]
            {
                "....4.....", "....4.....", "...43.....", "...434..4.",
                "..4334..3.", "..43234.34", ".4322234.4", ".43222234.",
                "4322122234", "4321112234", "4321112234", ".43211234.",
                "..433334..", "...4444...",
            },
            new[]
            {
                ".....4....", "..4..4....", "..3..34...", ".434.334..",
                ".434.3234.", "..43.3234.", "..4332234.", ".43222234.",
                ".43221223.", "4321112234", "4322111234", ".43211234.",
                "..433334..", "...4444...",
            },
            new[]
            {
                "..........", "......4...", "...4..4...", "...4.434..",
                "..434.34..", "..4334324.", ".43233234.", ".43222234.",
                "4322222234", "4321112234", "4321111234", ".43211234.",
                "..433334..", "...4444...",
            },
            new[]
            {
                "...4......", "...4....4.", "..434...4.", "..434..43.",
                "..4334.434", ".4322343.4", ".4322234..", ".43222234.",
                "4322122234", "4322112234", "4321112234", ".43211234.",
                "..433334..", "...4444...",
            },
        };

        /// <summary>
        /// Single-key masks. BuildTrees maps 'a' to the tone of the layer it is building, so the
        /// same art serves both tree strips.
        /// </summary>
        internal static readonly string[] FarCrown =
        {
            "......aaa.........",
            "...aaaaaaaa..aa...",
            "..aaaaaaaaaaaaaaa.",
            ".aaaaaaaaaaaaaaaaa",
            "aaaaaaaaaaaaaaaaaa",
            "aaaaaaaaaaaaaaaaa.",
            ".aaaaaaaaaaaaaaaa.",
            "..aaaa.aaaaaa.aa..",
            "....a....a........",
        };

        internal static readonly string[] FarFir =
        {
            "....a....", "....a....", "...aaa...", "....aa...",
            "...aaaa..", "..aaaaa..", "....aaa..", "...aaaaa.",
            "..aaaaaa.", ".aaaaaaaa", "...aaaa..", "..aaaaaa.",
            ".aaaaaaaa", "aaaaaaaaa", "...aaa...", "....a....",
        };

        /// <summary>
        /// Keys 'k', 'd', 'm', 'l' map in order to ForestDeep, ForestDark, ForestMid and
        /// ForestLight in BuildBough. Every other character is left out of the texture key.
        /// </summary>
        internal static readonly string[] Bough =
        {
            "kkkkkkkkkkkkkkkkkkkkkkkkkkkkkkkk",
            "kkkkkkkkkkkkkkkkkkkkkkkkkkkkkkkk",
            "kkkdkkkkkkkkkdkkkkkkkkkkkdkkkkkk",
            "kkdmdkkkkkkkdmdkkkkkkkkkdmmdkkkk",
            "kdmlmdkkkkkdmlmmdkkkkkkdmllmdkkk",
            "kdmmmdkk.kkdmmmdkkk.kkkdmmmmdkk.",
            ".kdddk....kkdmdkk....kkkdddkk...",
            "..kkk......kdddk......kk.kk.....",
            "...k.......kkdkk.......k........",
            "............kdk.................",
            "............kkk.................",
            ".............k..................",
            "................................",
            "................................",
        };

        /// <summary>
        /// Triples of (x, bottom y, kind); kind 0 stamps FarCrown and anything else FarFir. The
        /// stamp's top edge is the bottom y minus the art height. For example, (0, 30, 0) puts the
        /// 9-row crown at y 21, and (16, 34, 1) puts the 16-row fir at y 18.
        /// </summary>
        static readonly int[] FarTreePlacement =
        {
            0, 30, 0, 16, 34, 1, 30, 27, 0, 50, 33, 1, 64, 29, 0, 84, 26, 0, 100, 34, 1, 116, 30, 0, 136, 33, 1,
            150, 27, 0, 170, 31, 0, 186, 35, 1, 202, 28, 0, 222, 32, 1, 236, 26, 0, 256, 30, 0, 272, 34, 1,
            288, 29, 0, 306, 33, 1, 322, 27, 0, 340, 31, 0, 356, 35, 1, 372, 28, 0, 388, 32, 1,
        };

        static readonly int[] NearTreePlacement =
        {
            8, 40, 1, 26, 37, 0, 52, 42, 1, 70, 36, 0, 96, 41, 0, 118, 43, 1, 138, 38, 0, 164, 42, 1,
            182, 36, 0, 208, 40, 0, 230, 43, 1, 250, 37, 0, 276, 41, 1, 294, 36, 0, 320, 42, 0, 342, 39, 1,
            362, 37, 0, 388, 43, 1, 406, 38, 0, 428, 41, 1,
        };

        /// <summary>
        /// Pairs of (x, flag). A flag of 1 sets the final Stamp argument in BuildBough, and every
        /// bough is stamped at row 0.
        /// </summary>
        static readonly int[] BoughPlacement =
        {
            0, 0, 30, 1, 62, 0, 90, 0, 124, 1, 152, 0, 186, 1, 214, 0, 248, 0, 276, 1, 310, 0, 340, 1, 372, 0, 400, 1,
        };

        /// <summary>
        /// Filled only by the builder methods the constructor calls, then redrawn unchanged every
        /// frame with the identity transform.
        /// </summary>
        readonly FatalFightMesh ground = new FatalFightMesh();
        readonly FatalFightMesh cloister = new FatalFightMesh();
        readonly FatalFightMesh braziers = new FatalFightMesh();
        readonly Color32[] palette;
        readonly FatalFightTexture[] textures;
        readonly FatalFightTexture farTrees;
        readonly FatalFightTexture nearTrees;
        readonly FatalFightTexture bough;
        /// <summary>
        /// Decoded flame frames, one byte per cell, stored row-major at row * flameWidth + x.
        /// </summary>
        readonly byte[][] flames;
        readonly int flameWidth;
        readonly int flameHeight;

        /// <summary>
        /// Key order shared by all four stone textures, so the fifth and sixth colours in every
        /// colour list are the moss pair.
        /// </summary>
        const string StoneKeys = "#ko+mM";

        public FatalFightStageCourtyard()
        {
            // ShadowColor reuses the flagstone joint colour.
            Left = -5.5f;
            Right = 5.5f;
            ClearColor = FatalFightPalette.ForestDark;
            ShadowColor = FlagJoint;

            // Built before any mesh so that the Tex indices already refer to real textures. The
            // roof texture borrows the tile grid from FatalFightStageRooftop.
            textures = new[]
            {
                FatalFightTexture.FromRows(Flagstones, StoneKeys,
                    new[] { FlagJoint, FlagShade, FlagMid, FlagLit, Moss, MossLit }, true),
                FatalFightTexture.FromRows(Ashlar, StoneKeys,
                    new[] { AshJoint, AshShade, AshMid, AshLit, Moss, MossLit }, true),
                FatalFightTexture.FromRows(Ashlar, StoneKeys,
                    new[] { WallJoint, WallShade, WallMid, WallLit, Moss, Moss }, true),
                FatalFightTexture.FromRows(FatalFightStageRooftop.RoofTiles, StoneKeys,
                    new[] { TileJoint, TileDark, TileMid, TileLit, Moss, MossLit }, true),
            };
            // Element order must match SlotAsh through SlotIronLit.
            palette = new[] { AshMid, Beam, BeamDark, Iron, Coal, Opening, Moss, TileMid, WallMid, IronLit };

            BuildGround();
            BuildCloister();
            // Both calls append into the single braziers mesh, one at each side of centre.
            Brazier(-BrazierX);
            Brazier(BrazierX);

            // Strips of 400 and 448 pixels wide and 56 tall. BlitWrapX repeats them across the
            // screen.
            farTrees = BuildTrees(400, 56, FarTreePlacement, FatalFightPalette.ForestLight);
            nearTrees = BuildTrees(448, 56, NearTreePlacement, FatalFightPalette.ForestMid);
            bough = BuildBough(416);

            // Dimensions come from frame 0. Every row of every frame is then checked against that
            // width, and a mismatch throws with the frame and row in the message.
            flameWidth = FlameFrames[0][0].Length;
            flameHeight = FlameFrames[0].Length;
            flames = new byte[FlameFrames.Length][];
            for (int frame = 0; frame < FlameFrames.Length; frame++)
            {
                flames[frame] = new byte[flameWidth * flameHeight];
                for (int row = 0; row < flameHeight; row++)
                {
                    string line = FlameFrames[frame][row];
                    if (line.Length != flameWidth)
                    {
                        throw new ArgumentException("FatalFightStageCourtyard: flame frame " + frame + " row " + row
                            + " is " + line.Length + " wide");
                    }
                    for (int x = 0; x < flameWidth; x++)
                    {
                        char symbol = line[x];
                        // Characters '1' to '4' become depths 1 to 4 by subtracting '0'. Any other
                        // character becomes 0, the transparent value DrawFlame skips.
                        flames[frame][row * flameWidth + x] = symbol >= '1' && symbol <= '4' ? (byte)(symbol - '0') : (byte)0;
                    }
                }
            }
        }

        void BuildGround()
        {
            const int index = 7;
            // Despite the name, these are the z bounds of nine ground bands. BeamTop and WallTop
            // contribute only their values, 2.5 and 3.5.
            float[] xs = { -2.5f, -1.5f, -0.5f, 0.5f, 1.5f, BeamTop, WallTop, 5.5f, 7.5f, StepFront };
            float halfDepth = 1.0f;
            for (int band = 0; band + 1 < xs.Length; band++)
            {
                float z0 = xs[band];
                float z1 = xs[band + 1];
                // Bands starting before z 3.0 are cut into 1-unit quads and later bands into
                // 2-unit quads. The six bands from -2.5 to 2.5 each get 26 quads, and the three
                // from 3.5 to 7.5 get 13, for 195 quads in total.
                float step = z0 < BrazierX ? 1.0f : 2.0f;
                // The 0.01 margin keeps accumulated float steps from adding an extra quad that
                // would start at Half.
                for (float x = -Half; x < Half - 0.01f; x += step)
                {
                    FatalFightStageKit.FloorQuad(ground, x, x + step, z0, z1, 0.0f, 0, 0, halfDepth, index);
                }
            }
        }

        void BuildCloister()
        {
            const int index = 7;
            FatalFightMesh mesh = cloister;

            // Each 2-unit section stacks four pieces from front to back: a 0.12-high step from
            // StepFront to PodiumFront, the podium up to PodiumTop reaching back to WallZ, the
            // wall slab from WallZ to 12.6, and a coping box on top of the wall. From -Half to
            // Half this gives 13 sections.
            for (float x = -Half; x < Half - 0.01f; x += 2.0f)
            {
                FatalFightStageKit.BoxTex(mesh, new Dunk98Vec3(x, 0.0f, StepFront), new Dunk98Vec3(x + 2.0f, 0.12f, PodiumFront), SlotAsh, TexAshlar, TexFlags, index);
                FatalFightStageKit.BoxTex(mesh, new Dunk98Vec3(x, 0.0f, PodiumFront), new Dunk98Vec3(x + 2.0f, PodiumTop, WallZ), SlotAsh, TexAshlar, TexFlags, index);
                FatalFightStageKit.BoxTex(mesh, new Dunk98Vec3(x, PodiumTop, WallZ), new Dunk98Vec3(x + 2.0f, WallTop, 12.6f), SlotWall, TexWall, TexWall, index);
                FatalFightStageKit.Box(mesh, new Dunk98Vec3(x, WallTop, 11.9f), new Dunk98Vec3(x + 2.0f, 3.72f, 12.7f), SlotAsh, SlotMoss, index);
            }

            for (int pillar = 0; pillar < 10; pillar++)
            {
                // Pillar centres run from -10.8 to 10.8 (at pillar 9, -10.8 + 21.6), 2.4 apart.
                // Each pillar is a plinth, a shaft up to PillarTop, and a capital whose top at
                // 2.25 meets the underside of the beam.
                float cx = -10.8f + 2.4f * pillar;
                FatalFightStageKit.BoxTex(mesh, new Dunk98Vec3(cx - 0.3f, PodiumTop, 9.2f), new Dunk98Vec3(cx + 0.3f, 0.4f, 9.8f), SlotAsh, TexAshlar, TexAshlar, index);
                FatalFightStageKit.BoxTex(mesh, new Dunk98Vec3(cx - 0.2f, 0.4f, 9.3f), new Dunk98Vec3(cx + 0.2f, PillarTop, 9.7f), SlotAsh, TexAshlar, TexAshlar, index);
                FatalFightStageKit.Box(mesh, new Dunk98Vec3(cx - 0.27f, PillarTop, 9.23f), new Dunk98Vec3(cx + 0.27f, 2.25f, 9.77f), SlotAsh, SlotMoss, index);
            }

            // The beam, the eave strip above it and the roof slope all span the full width. The
            // slope climbs from the eave at z 9.15 to WallTop at WallZ, closing the gap between
            // the colonnade and the back wall.
            FatalFightStageKit.Box(mesh, new Dunk98Vec3(-Half, 2.25f, 9.3f), new Dunk98Vec3(Half, BeamTop, 9.7f), SlotBeam, SlotBeamDark, index);
            FatalFightStageKit.Box(mesh, new Dunk98Vec3(-Half, BeamTop, 9.12f), new Dunk98Vec3(Half, EaveTop, 9.62f), SlotTile, SlotTile, index);
            FatalFightStageKit.RoofSlope(mesh, -Half, Half, EaveTop, 9.15f, WallTop, WallZ, 0.0f, TexTiles, SlotTile, TexTiles, index);

            // The same value with bit 5 set. It is used only for the wall openings and the brazier
            // coal surface.
            int litIndex = index | 32;
            Dunk98Vec3 arch = new Dunk98Vec3(0.0f, 1.5f, Half);
            // The openings are placed 0.01 in front of the wall face at WallZ, so they are not
            // coplanar with it.
            float archZ = 11.99f;
            mesh.AddQuad(
                new Dunk98Vec3(-0.75f, PodiumTop, archZ), new Dunk98Vec3(0.75f, PodiumTop, archZ),
                new Dunk98Vec3(0.75f, 1.95f, archZ), new Dunk98Vec3(-0.75f, 1.95f, archZ),
                arch, SlotOpening, litIndex);
            for (int side = -1; side <= 1; side += 2)
            {
                for (int gap = 0; gap < 2; gap++)
                {
                    // side -1 and 1 with gap 0 and 1 give four window columns at x -3.6, -8.4, 3.6
                    // and 8.4. Each gets a 0.7-wide opening and a thin box just above it.
                    float column = side * (gap == 0 ? 3.6f : 8.4f);
                    mesh.AddQuad(
                        new Dunk98Vec3(column - 0.35f, 0.95f, archZ),
                        new Dunk98Vec3(column + 0.35f, 0.95f, archZ),
                        new Dunk98Vec3(column + 0.35f, 1.6f, archZ),
                        new Dunk98Vec3(column - 0.35f, 1.6f, archZ),
                        arch, SlotOpening, litIndex);
                    FatalFightStageKit.Box(mesh, new Dunk98Vec3(column - 0.45f, 1.6f, 11.93f), new Dunk98Vec3(column + 0.45f, 1.72f, WallZ), SlotAsh, SlotAsh, index);
                }
            }
            // Box above the central doorway, whose opening tops out at 1.95.
            FatalFightStageKit.Box(mesh, new Dunk98Vec3(-0.95f, 1.95f, 11.92f), new Dunk98Vec3(0.95f, 2.1f, WallZ), SlotAsh, SlotAsh, index);
        }

        void Brazier(float cx)
        {
            const int index = 7;
            float cz = BrazierZ;

            // A 0.6-square base 0.3 high, then three Octagon stages from 0.3 to 0.82, 0.82 to
            // 1.08, and 1.08 to RimTop. Only the top stage passes SlotCoal where the others pass
            // -1, and it uses index | 32 for its final argument. DrawFlame anchors the flame at
            // this same RimTop height.
            FatalFightStageKit.BoxTex(braziers,
                new Dunk98Vec3(cx - 0.3f, 0.0f, cz - 0.3f), new Dunk98Vec3(cx + 0.3f, 0.3f, cz + 0.3f),
                SlotAsh, TexAshlar, TexAshlar, index);
            FatalFightStageKit.Octagon(braziers, cx, cz, 0.3f, 0.82f, 0.09f, 0.08f, SlotIron, -1, index, index);
            FatalFightStageKit.Octagon(braziers, cx, cz, 0.82f, 1.08f, 0.14f, 0.36f, SlotIron, -1, index, index);
            FatalFightStageKit.Octagon(braziers, cx, cz, 1.08f, RimTop, 0.38f, 0.38f, SlotIronLit, SlotCoal, index, index | 32);
        }

        static FatalFightTexture BuildTrees(int width, int height, int[] placement, Color32 tone)
        {
            FatalFightTexture tex = FatalFightStageKit.Blank(width, height);
            FatalFightTexture crown = FatalFightTexture.FromRows(FarCrown, "a", new[] { tone }, false);
            FatalFightTexture fir = FatalFightTexture.FromRows(FarFir, "a", new[] { tone }, false);
            // The tree + 2 bound skips a trailing incomplete triple. The last Stamp argument is
            // bit 2 of the array offset: offsets 0, 3 and 9 give false, and 6, 12 and 15 give
            // true.
            for (int tree = 0; tree + 2 < placement.Length; tree += 3)
            {
                FatalFightTexture art = placement[tree + 2] == 0 ? crown : fir;
                FatalFightStageKit.Stamp(tex, art, placement[tree], placement[tree + 1] - art.Height, (tree & 4) != 0);
            }
            FatalFightStageKit.FillBelow(tex, tone);
            return tex;
        }

        static FatalFightTexture BuildBough(int width)
        {
            // The strip is exactly as tall as the Bough art, and every stamp lands at row 0.
            FatalFightTexture tex = FatalFightStageKit.Blank(width, Bough.Length);
            Color32[] colors = { FatalFightPalette.ForestDeep, FatalFightPalette.ForestDark, FatalFightPalette.ForestMid, FatalFightPalette.ForestLight };
            FatalFightTexture art = FatalFightTexture.FromRows(Bough, "kdml", colors, false);
            for (int boughIndex = 0; boughIndex + 1 < BoughPlacement.Length; boughIndex += 2)
            {
                FatalFightStageKit.Stamp(tex, art, BoughPlacement[boughIndex], 0, BoughPlacement[boughIndex + 1] == 1);
            }
            return tex;
        }

        public override void DrawBackdrop(FatalFightRaster raster, FatalFightScene scene)
        {
            float cam = scene.Camera.X;
            // The same tick that drives the flames, divided by 3. It is added to one mist band's
            // offset and subtracted from the other's.
            int sway = FatalFightStageKit.Tick(scene.Time) / 3;

            // Painted back to front, so each later call covers earlier pixels: mist, far trees, a
            // mist band, near trees, the bough strip at the top, a second band, then a ForestDark
            // fill starting at row 96.
            raster.FillRect(0, 0, raster.Width, 96, MistCourt);
            raster.BlitWrapX(farTrees, FatalFightStageKit.Scroll(cam, FarTreeRate), FarTreeRow);
            FatalFightStageKit.Band(raster, 46, 3, FatalFightStageKit.Scroll(cam, 7.0f) + sway, MistCourt, true, true);
            raster.BlitWrapX(nearTrees, FatalFightStageKit.Scroll(cam, NearTreeRate), NearTreeRow);
            raster.BlitWrapX(bough, FatalFightStageKit.Scroll(cam, BoughRate), 0);
            // WallZ serves here only as a scroll rate of 12.
            FatalFightStageKit.Band(raster, 62, 34, FatalFightStageKit.Scroll(cam, WallZ) - sway, MistCourt, true, false);
            raster.FillRect(0, 96, raster.Width, 144, FatalFightPalette.ForestDark);
        }

        public override void DrawFloor(FatalFightRaster raster, FatalFightScene scene)
        {
            // Meshes are drawn ground, cloister, braziers, and the flames come after them so they
            // overwrite the brazier pixels.
            FatalFightMesh.Draw(raster, ground, Dunk98Xform.Identity, palette, textures);
            FatalFightMesh.Draw(raster, cloister, Dunk98Xform.Identity, palette, textures);
            FatalFightMesh.Draw(raster, braziers, Dunk98Xform.Identity, palette, textures);

            int frame = FatalFightStageKit.Tick(scene.Time);
            // The right flame reads the pattern five steps ahead and mirrored. At tick 1 the left
            // flame uses frame 1 and the right uses pattern[6], which is frame 2. At tick 0 both
            // use frame 0, and only the mirroring tells them apart.
            DrawFlame(raster, -BrazierX, FlamePattern[frame % FlamePattern.Length], false);
            DrawFlame(raster, BrazierX, FlamePattern[(frame + 5) % FlamePattern.Length], true);
        }

        void DrawFlame(FatalFightRaster raster, float cx, int frame, bool flipX)
        {
            float u, v;
            // Anchors the sprite at the projected centre of the brazier rim. If Project reports
            // failure, nothing is drawn.
            if (!raster.Project(new Dunk98Vec3(cx, RimTop, BrazierZ), out u, out v))
            {
                return;
            }

            // With a width of 10 the sprite starts 5 pixels left of the projected point, so it is
            // centred on it.
            int left = (int)Math.Floor(u) - flameWidth / 2;
            // With a height of 14 the sprite starts 11 rows above the anchor, so its last three
            // rows fall on and just below the rim.
            int top = (int)Math.Floor(v) - flameHeight + 3;
            byte[] silhouette = flames[frame];
            Color32[] pixels = raster.Color;
            for (int row = 0; row < flameHeight; row++)
            {
                int y = top + row;
                // Rows outside 0 to 239 are skipped, and columns are checked against the raster
                // width below.
                if (y < 0 || y >= 240)
                {
                    continue;
                }
                for (int x = 0; x < flameWidth; x++)
                {
                    // When flipX is set, column x reads silhouette column flameWidth - 1 - x,
                    // mirroring the frame without storing a second copy.
                    int depth = silhouette[row * flameWidth + (flipX ? flameWidth - 1 - x : x)];
                    int col = left + x;
                    if (depth != 0 && col >= 0 && col < raster.Width)
                    {
                        // Writes straight into the colour array with no depth test, so the flame
                        // replaces whatever pixel was already there.
                        pixels[y * raster.Width + col] = FlameRamp[depth - 1];
                    }
                }
            }
        }

        public int TriangleCount
        {
            // The sum over the three stage meshes. It excludes the flames, which are drawn as
            // pixels rather than triangles.
            get { return ground.TriCount + cloister.TriCount + braziers.TriCount; }
        }
    }
}
