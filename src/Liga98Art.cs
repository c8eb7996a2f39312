/*
 * Builds the textures and sprites for the match view procedurally, and each public method returns
 * a newly constructed Dunk98Texture or Liga98Sprite. Grass and Crowd build each smaller Mip level
 * themselves, while Apron uses BuildMip. Shading compares per-pixel Bayer thresholds against small
 * shade levels. Every result is therefore deterministic, including the crowd, whose random-looking
 * seating comes from a fixed-seed generator. The ball is rendered as a lit sphere with dark
 * patches around icosahedron vertices, and BallSizes plus BallFrames shape the table that
 * Liga98MatchRenderer indexes when it draws the ball.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    // Procedural textures and sprites for the match view, all dithered through a 4x4 Bayer matrix.
    public static class Liga98Art
    {
        /// <summary>
        /// Number of distinct Board patterns: cases 0, 1 and 2, plus the default branch, which
        /// every other pattern value also reaches.
        /// </summary>
        public const int BoardCount = 4;
        /// <summary>
        /// Roll frames per ball size. The renderer masks its frame index with &amp; 3, so the two
        /// agree only while this stays 4.
        /// </summary>
        public const int BallFrames = 4;

        /// <summary>
        /// Returns the 4x4 ordered-dither threshold 0..15 for a pixel, wrapping both coordinates
        /// every 4 pixels. For x = 5, y = 2 the index is (2 &lt;&lt; 2) | 1 = 9 and the threshold
        /// is Bayer4[9] = 11, so a test threshold &lt; n covers n of every 16 pixels.
        /// </summary>
        public static int Bayer(int x, int y)
        {
            return Bayer4[((y & 3) << 2) | (x & 3)];
        }

        /// <summary>
        /// Chains three levels through Mip: 64x128, 32x64 and 16x32. Each level is dithered anew at
        /// its own resolution instead of being averaged down from the level above.
        /// </summary>
        public static Dunk98Texture Grass()
        {
            Dunk98Texture tex = GrassLevel(0);
            tex.Mip = GrassLevel(1);
            tex.Mip.Mip = GrassLevel(2);
            return tex;
        }

        private static Dunk98Texture GrassLevel(int level)
        {
            // Halving width, height and cell together keeps exactly 8 columns and 16 rows of cells
            // at every level, matching the 8 characters and 16 strings of GrassLevels.
            int width = 64 >> level;
            int height = 128 >> level;
            int cell = 8 >> level;
            Dunk98Texture tex = new Dunk98Texture(width, height);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int col = x / cell;
                    int row = y / cell;
                    // Shade is a digit 0..5, so at most 5 of 16 pixels in a cell take the minority
                    // colour. Shade 3 in a left-half cell turns thresholds 0, 1 and 2 dark and
                    // leaves 13 pixels light.
                    int shade = GrassLevels[row][col] - '0';
                    int threshold = Bayer(x, y);
                    Color32 color;
                    // The left four columns dither dark over light and the right four swap the
                    // roles, so the same shade map yields two halves of opposite tone.
                    if (col < 4)
                    {
                        color = threshold < shade ? Liga98Palette.GrassDark : Liga98Palette.GrassLight;
                    }
                    else if (threshold < shade)
                    {
                        color = Liga98Palette.GrassLight;
                    }
                    else
                    {
                        // Shade never exceeds 5, so threshold 15 always reaches this branch. One
                        // pixel per 4x4 tile therefore becomes GrassEdge in right-half cells whose
                        // column plus row is even, giving a checkerboard of darker specks.
                        color = threshold == 15 && ((col + row) & 1) == 0
                            ? Liga98Palette.GrassEdge : Liga98Palette.GrassDark;
                    }
                    tex.Set(x, y, color);
                }
            }
            return tex;
        }

        public static Dunk98Texture Apron()
        {
            Dunk98Texture tex = new Dunk98Texture(16, 16);
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    // Multiplying x by 3 visits the Bayer columns in the order 0, 3, 2, 1.
                    // Thresholds below 2 darken 2 of every 16 pixels, scattering sparse concrete
                    // flecks over the track colour.
                    tex.Set(x, y, Bayer(x * 3, y) < 2 ? Liga98Palette.ConcreteDark : Liga98Palette.Track);
                }
            }
            tex.Mip = tex.BuildMip();
            return tex;
        }

        public static Dunk98Texture Crowd()
        {
            Dunk98Texture tex = new Dunk98Texture(64, 32);
            // Fixed seed, so every call yields the same crowd. Changing the seed, the CrowdDots
            // length or the loop order reshuffles every seat.
            uint seed = 6221208u;
            Color32[] dots = Liga98Palette.CrowdDots;
            // Eight tiers of four rows fill the 32-pixel height: deep, dark, then two face rows.
            // Spectators are drawn onto the second and third rows.
            for (int tier = 0; tier < 8; tier++)
            {
                int top = tier * 4;
                for (int x = 0; x < 64; x++)
                {
                    tex.Set(x, top, Liga98Palette.StandDeep);
                    tex.Set(x, top + 1, Liga98Palette.StandDark);
                    tex.Set(x, top + 2, Liga98Palette.StandFace);
                    tex.Set(x, top + 3, Liga98Palette.StandFace);
                }
                // Odd tiers shift seats by one pixel so neighbouring tiers stagger. seat * 2 + 1
                // peaks at 63, so the & 63 never actually wraps.
                int offset = tier & 1;
                for (int seat = 0; seat < 32; seat++)
                {
                    // Linear congruential step. The top byte modulo 9 decides occupancy: values
                    // 0..3 of 0..8 leave the seat empty, about four seats in nine.
                    seed = seed * 1664525u + 1013904223u;
                    if ((seed >> 24) % 9u < 4u) { continue; }
                    Color32 shirt = dots[(int)((seed >> 8) % (uint)dots.Length)];
                    seed = seed * 1664525u + 1013904223u;
                    // A second step picks the head. 0 draws skin and 1 draws hair on the row above
                    // the shirt, while 2..5 leave no head pixel, so most spectators show only a
                    // shirt.
                    uint head = (seed >> 16) % 6u;
                    int x = (seat * 2 + offset) & 63;
                    if (head < 2u)
                    {
                        tex.Set(x, top + 1, head == 0u ? Liga98Palette.SkinTan : Liga98Palette.HairDarkBrown);
                    }
                    tex.Set(x, top + 2, shirt);
                }
            }
            // The first halving tries three corners to keep spectators visible at 32x16. The
            // second tries only bottom-left when going down to 16x8.
            tex.Mip = CrowdMip(tex, 3);
            tex.Mip.Mip = CrowdMip(tex.Mip, 1);
            return tex;
        }

        // Halves the crowd, preferring a spectator pixel over bare stand in each 2x2 block.
        private static Dunk98Texture CrowdMip(Dunk98Texture src, int look)
        {
            // Math.Max keeps at least one pixel on each side.
            Dunk98Texture mip = new Dunk98Texture(Math.Max(1, src.Width / 2), Math.Max(1, src.Height / 2));
            for (int y = 0; y < mip.Height; y++)
            {
                for (int x = 0; x < mip.Width; x++)
                {
                    Color32 color = src.Get(x * 2, y * 2);
                    for (int k = 0; k < look; k++)
                    {
                        // Candidates run bottom-left, bottom-right, then top-right. The first
                        // spectator pixel found replaces the top-left default, and look caps how
                        // many are tried.
                        Color32 candidate = src.Get(x * 2 + ((k & 1) | (k >> 1)), y * 2 + 1 - (k >> 1));
                        if (!IsStand(candidate))
                        {
                            color = candidate;
                            break;
                        }
                    }
                    mip.Set(x, y, color);
                }
            }
            return mip;
        }

        /// <summary>
        /// Compares colour channels only, so a pixel with a stand RGB still counts as stand
        /// whatever its alpha.
        /// </summary>
        private static bool IsStand(Color32 c)
        {
            return Same(c, Liga98Palette.StandDeep) || Same(c, Liga98Palette.StandDark)
                || Same(c, Liga98Palette.StandFace);
        }

        private static bool Same(Color32 a, Color32 b)
        {
            return a.r == b.r && a.g == b.g && a.b == b.b;
        }

        public static Dunk98Texture Net()
        {
            Dunk98Texture tex = new Dunk98Texture(16, 16);
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    // Lines fall on every fourth row and column, so a 16x16 tile holds a 4x4 mesh
                    // and the cells between them are Clear.
                    tex.Set(x, y, (x & 3) == 0 || (y & 3) == 0 ? Liga98Palette.Net : Liga98Palette.Clear);
                }
            }
            return tex;
        }

        public static Dunk98Texture LampBank()
        {
            // Each character is looked up in the key "sHp" and mapped to the colour at the same
            // position: steel frame, hot lamps and lamp panel.
            return Dunk98Texture.FromRows(new string[]
            {
                "ssssssssssssssss",
                "sHpHpHpHpHpHpHps",
                "spppppppppppppps",
                "sHpHpHpHpHpHpHps",
                "spppppppppppppps",
                "sHpHpHpHpHpHpHps",
                "spppppppppppppps",
                "ssssssssssssssss",
            }, "sHp", new Color32[] { Liga98Palette.Steel, Liga98Palette.LampHot, Liga98Palette.LampPanel });
        }

        public static Dunk98Texture Board(int pattern)
        {
            // Pattern is the only input, so every value other than 0, 1 and 2 shares the default
            // design.
            Dunk98Texture tex = new Dunk98Texture(32, 8);
            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    Color32 color;
                    switch (pattern)
                    {
                        case 0:
                            // Diagonal bands three pixels wide. For x = 4, y = 1, (4 + 1) / 3 = 1
                            // is odd, giving White.
                            color = (x + y) / 3 % 2 == 0 ? Liga98Palette.Crimson : Liga98Palette.White;
                            break;
                        case 1:
                            // Folding y about the middle (0, 1, 2, 3, 3, 2, 1, 0) bends the yellow
                            // stripes into chevrons two pixels wide with an 8-pixel period.
                            color = (x + (y < 4 ? y : 7 - y)) % 8 < 2 ? Liga98Palette.Yellow : Liga98Palette.Navy;
                            break;
                        case 2:
                            if (y == 0 || y == 7)
                            {
                                color = Liga98Palette.Teal;
                            }
                            else
                            {
                                // White blocks 4 pixels wide alternate with blue on rows 2 to 5,
                                // between the teal top and bottom rows.
                                color = x / 4 % 2 == 0 && y >= 2 && y <= 5 ? Liga98Palette.White : Liga98Palette.Blue;
                            }
                            break;
                        default:
                            color = y == 2 || y == 3 ? Liga98Palette.Crimson
                                : y == 5 ? Liga98Palette.Blue : Liga98Palette.White;
                            // Navy bars cover x = 0, 1, 16 and 17, splitting the strip into two
                            // 16-pixel panels.
                            if (x % 16 < 2)
                            {
                                color = Liga98Palette.Navy;
                            }
                            break;
                    }
                    tex.Set(x, y, color);
                }
            }
            return tex;
        }

        public static Dunk98Texture BackNumber(int number, Color32 color, Color32 panel)
        {
            Dunk98Texture tex = new Dunk98Texture(16, 16);
            tex.Fill(panel);
            // HasKey is set only when the panel colour has zero alpha, such as
            // Liga98Palette.Clear.
            tex.HasKey = panel.a == 0;
            // Clamps the number to 0..99 so at most two digits are drawn: -3 becomes 0 and 120
            // becomes 99.
            int value = number < 0 ? 0 : number > 99 ? 99 : number;
            // Single digits use weight 2 and two-digit numbers weight 1. The width is measured
            // with the same value and weight, so (16 - width) / 2 centres the result; a reported
            // width of 10 starts drawing at x = 3, row 1.
            int weight = value < 10 ? 2 : 1;
            int width = Dunk98Font.NumberWidth(value, 1, weight);
            Dunk98Font.DrawNumber(tex.Pixels, 16, 16, (16 - width) / 2, 1, value, 1, color, weight, 2);
            return tex;
        }

        public static Liga98Sprite[] LampGlows()
        {
            // The key "#s:" maps lamp cells to StarCore, gaps to Steel and lit ring dots to
            // StarFar. '.' has no entry in the key.
            Color32[] colors = new Color32[] { Liga98Palette.StarCore, Liga98Palette.Steel, Liga98Palette.StarFar };
            // One sprite per entry of the parallel GlowCell, GlowGap and GlowRing arrays, so the
            // three must stay the same length.
            Liga98Sprite[] sprites = new Liga98Sprite[GlowCell.Length];
            for (int i = 0; i < sprites.Length; i++)
            {
                sprites[i] = Liga98Sprite.FromRows(LampGlowRows(GlowCell[i], GlowGap[i], GlowRing[i]), "#s:", colors);
            }
            return sprites;
        }

        // A 3x2 grid of lamp cells on a steel frame, surrounded by a dotted glow ring.
        private static string[] LampGlowRows(int cell, int gap, int ring)
        {
            // For cell 2, gap 1 and ring 2, the inner block is 8x5 and the whole sprite is 12x9.
            int innerW = cell * 3 + gap * 2;
            int innerH = cell * 2 + gap;
            int width = innerW + ring * 2;
            int height = innerH + ring * 2;
            string[] rows = new string[height];
            char[] line = new char[width];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int ix = x - ring;
                    int iy = y - ring;
                    char ch;
                    if (ix >= 0 && iy >= 0 && ix < innerW && iy < innerH)
                    {
                        // Taking the modulo by cell + gap puts a cell at the start of each period
                        // and frame steel in the gaps. With gap 0 every inner pixel is '#'.
                        ch = ix % (cell + gap) < cell && iy % (cell + gap) < cell ? '#' : 's';
                    }
                    else
                    {
                        // dx and dy count how far a ring pixel lies outside the inner block on
                        // each axis. They are 1 for the first ring and 0 when the pixel is within
                        // the block's span on that axis.
                        int dx = ix < 0 ? -ix : ix >= innerW ? ix - innerW + 1 : 0;
                        int dy = iy < 0 ? -iy : iy >= innerH ? iy - innerH + 1 : 0;
                        // The first ring is a checkerboard of dots. Outer rings keep only
                        // even-coordinate pixels lying straight out from a side, so the corners
                        // carry no dots.
                        bool lit = Math.Max(dx, dy) == 1
                            ? ((x + y) & 1) == 0
                            : (x & 1) == 0 && (y & 1) == 0 && (dx == 0 || dy == 0);
                        ch = lit ? ':' : '.';
                    }
                    line[x] = ch;
                }
                rows[y] = new string(line);
            }
            return rows;
        }

        public static Liga98Sprite Marker()
        {
            // '#' fills the yellow arrow body and 'o' its black outline. '.' cells are not in the
            // key.
            return Liga98Sprite.FromRows(MarkerRows, "#o", new Color32[] { Liga98Palette.Yellow, Liga98Palette.Black });
        }

        // Ball sprites per size, each with BallFrames roll frames: a lit sphere with
        // dark patches at the icosahedron's vertices, spun about a tilted axis.
        public static Liga98Sprite[][] Balls()
        {
            // Vertices are unit vectors, so each dot product below is the cosine of the angle to
            // that vertex.
            Dunk98Vec3[] vertices = IcosaVertices();
            // Both vectors are normalised: Rotate needs a unit axis, and the lit thresholds assume
            // a unit light direction.
            Dunk98Vec3 light = new Dunk98Vec3(-0.5f, 0.62f, -0.6f).Normalized();
            Dunk98Vec3 axis = new Dunk98Vec3(0.35f, 0.2f, 1.0f).Normalized();
            Liga98Sprite[][] sprites = new Liga98Sprite[BallSizes.Length][];
            for (int s = 0; s < BallSizes.Length; s++)
            {
                int size = BallSizes[s];
                sprites[s] = new Liga98Sprite[BallFrames];
                for (int frame = 0; frame < BallFrames; frame++)
                {
                    Liga98Sprite sprite = new Liga98Sprite(size, size);
                    // Frames step 36 degrees apart: 0, 36, 72 and 108.
                    float angle = frame * 36.0f * Mathf.PI / 180.0f;
                    float half = size * 0.5f;
                    for (int py = 0; py < size; py++)
                    {
                        for (int px = 0; px < size; px++)
                        {
                            // Maps pixel centres to -1..1, with y flipped so up is positive. For
                            // size 4, px = 0 gives nx = (0.5 - 2) / 2 = -0.75.
                            float nx = (px + 0.5f - half) / half;
                            float ny = -(py + 0.5f - half) / half;
                            float r2 = nx * nx + ny * ny;
                            if (r2 > 1.0f)
                            {
                                sprite.Pixels[py * size + px] = Liga98Palette.Clear;
                                continue;
                            }
                            // The visible hemisphere faces negative Z.
                            Dunk98Vec3 normal = new Dunk98Vec3(nx, ny, -(float)Math.Sqrt(1.0f - r2));
                            // Only the patch lookup uses the spun normal. Lighting below uses the
                            // unspun one, so shading stays fixed while the patches roll across it.
                            Dunk98Vec3 spun = Rotate(normal, axis, angle);
                            float nearest = -2.0f;
                            for (int v = 0; v < vertices.Length; v++)
                            {
                                float dot = Dunk98Vec3.Dot(spun, vertices[v]);
                                if (dot > nearest) { nearest = dot; }
                            }
                            // A dot above 0.935 means the point lies within about 21 degrees of a
                            // vertex, and it becomes a dark patch.
                            bool patch = nearest > 0.935f;
                            float lit = Dunk98Vec3.Dot(normal, light);
                            // For sprites 6 pixels and larger, pixels beyond r of about 0.85 are
                            // kept out of the white highlight, so the outline reads as light or
                            // mid. The 4 and 5 pixel sprites skip this.
                            bool rim = r2 > 0.72f && size >= 6;
                            Color32 color;
                            if (patch)
                            {
                                color = lit > 0.55f ? Liga98Palette.BallBlackLit : Liga98Palette.BallBlack;
                            }
                            else if (lit > 0.35f && !rim)
                            {
                                color = Liga98Palette.BallWhite;
                            }
                            else if (lit > -0.15f)
                            {
                                color = Liga98Palette.BallLight;
                            }
                            else
                            {
                                color = Liga98Palette.BallMid;
                            }
                            sprite.Pixels[py * size + px] = color;
                        }
                    }
                    sprites[s][frame] = sprite;
                }
            }
            return sprites;
        }

        private static Dunk98Vec3 Rotate(Dunk98Vec3 v, Dunk98Vec3 k, float angle)
        {
            float cos = (float)Math.Cos(angle);
            float sin = (float)Math.Sin(angle);
            // Rodrigues' rotation of v about the unit axis k by the given angle in radians.
            return v * cos + Dunk98Vec3.Cross(k, v) * sin + k * (Dunk98Vec3.Dot(k, v) * (1.0f - cos));
        }

        private static Dunk98Vec3[] IcosaVertices()
        {
            // The twelve vertices are the cyclic permutations of (0, ±1, ±phi), with phi the
            // golden ratio, normalised onto the unit sphere.
            float phi = (1.0f + (float)Math.Sqrt(5.0)) * 0.5f;
            float[] coords = new float[]
            {
                -1f, phi, 0f, 1f, phi, 0f, -1f, -phi, 0f, 1f, -phi, 0f,
                0f, -1f, phi, 0f, 1f, phi, 0f, -1f, -phi, 0f, 1f, -phi,
                phi, 0f, -1f, phi, 0f, 1f, -phi, 0f, -1f, -phi, 0f, 1f,
            };
            Dunk98Vec3[] vertices = new Dunk98Vec3[12];
            for (int i = 0; i < 12; i++)
            {
                vertices[i] = new Dunk98Vec3(coords[i * 3], coords[i * 3 + 1], coords[i * 3 + 2]).Normalized();
            }
            return vertices;
        }

        /// <summary>
        /// Each value 0..15 appears exactly once, so a threshold test with n covers exactly n
        /// pixels of every 4x4 tile.
        /// </summary>
        public static readonly int[] Bayer4 = new int[] { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

        /// <summary>
        /// Shade map of 16 strings indexed by cell row, each holding 8 digits indexed by cell
        /// column; every digit is in 0..5.
        /// </summary>
        private static readonly string[] GrassLevels = new string[]
        {
            "43531021", "35430102", "54351210", "34452001",
            "45341120", "53430211", "34541002", "43350120",
            "35441201", "54330012", "43451120", "35340201",
            "44531012", "53441200", "34350121", "45431010",
        };

        /// <summary>
        /// Lamp cell size, gap and ring width per sprite, read together by index. The last entry
        /// gives an 11x7 inner block in a 17x13 sprite.
        /// </summary>
        private static readonly int[] GlowCell = new int[] { 1, 1, 2, 3 };
        private static readonly int[] GlowGap = new int[] { 0, 1, 1, 1 };
        private static readonly int[] GlowRing = new int[] { 1, 1, 2, 3 };

        /// <summary>
        /// A 7x5 downward-pointing arrow.
        /// </summary>
        private static readonly string[] MarkerRows = new string[]
        {
            "ooooooo",
            "o#####o",
            ".o###o.",
            "..o#o..",
            "...o...",
        };

        /// <summary>
        /// Ball diameters in pixels, in ascending order. DrawBall picks the first size not below
        /// the projected diameter, so the order matters.
        /// </summary>
        public static readonly int[] BallSizes = new int[] { 4, 5, 6, 7, 9, 11, 13, 16 };
    }
}
