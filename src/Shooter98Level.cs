using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// The grid level of the Shooter98 engine: Width x Depth cells, each CellSize on a side, with a
    /// floor and a ceiling height, textures, a light level and flags. Cell (cx, cz) spans x from
    /// cx * CellSize and z from cz * CellSize, and every per-cell array is stored row by row at
    /// index cz * Width + cx. Parse reads text rows whose row 0 is the far edge (the highest z).
    /// Build bakes the cells into the quads the renderer draws; UpdateRegion bakes a box of cells
    /// again after a mover or a light change.
    /// </summary>
    public sealed class Shooter98Level
    {
        /// <summary>
        /// Each cell owns a fixed run of quad slots: its floor, its ceiling and, on each of its four
        /// sides, a lower and an upper wall, or one full wall against a solid neighbour.
        /// </summary>
        private const int QuadsPerCell = 10;

        public readonly int Width;
        public readonly int Depth;
        public readonly float CellSize;
        public readonly Shooter98Texture[] Textures;

        /// <summary>The map glyph each cell was parsed from.</summary>
        public readonly char[] Symbol;
        /// <summary>Shooter98CellFlags bits.</summary>
        public readonly byte[] Flags;
        public readonly float[] Floor;
        public readonly float[] Ceiling;
        /// <summary>
        /// Optional facade tops. Parse and Build leave it null, and without it a solid cell reaches
        /// up forever.
        /// </summary>
        public float[] Top;
        public readonly short[] FloorTex;
        /// <summary>Light level per cell, 0 darkest, up to the palette's MaxLevel.</summary>
        public readonly byte[] Light;

        private readonly short[] ceilingTex;
        private readonly short[] wallTex;
        private readonly short[] lowerTex;
        private readonly short[] upperTex;
        private readonly byte[] peg;

        /// <summary>Texture scale on every surface: 32 spreads a 64-texel texture over 2 m.</summary>
        public float TexelsPerMetre = 32f;
        /// <summary>
        /// Light change, in sixteenths of a level, for walls facing along X and along Z. -16 makes
        /// the X-facing walls one level darker.
        /// </summary>
        public int SideShadeX16;
        public int SideShadeZ16;

        // The baked quads. Quad q owns vertices 4q to 4q+3 and faces the side its normal points
        // to; QD is the plane's distance along that normal. CellQuadCount stays null until Build.
        public int[] CellQuadStart;
        public int[] CellQuadCount;
        public float[] QX, QY, QZ, QU, QV;
        public float[] QNx, QNy, QNz, QD;
        public short[] QTex;
        public int[] QLight16;

        private Shooter98Level(int width, int depth, float cellSize, Shooter98Texture[] textures)
        {
            Width = width;
            Depth = depth;
            CellSize = cellSize;
            Textures = textures ?? new Shooter98Texture[0];
            int n = width * depth;
            Symbol = new char[n];
            Flags = new byte[n];
            Floor = new float[n];
            Ceiling = new float[n];
            FloorTex = new short[n];
            Light = new byte[n];
            ceilingTex = new short[n];
            wallTex = new short[n];
            lowerTex = new short[n];
            upperTex = new short[n];
            peg = new byte[n];
        }

        /// <summary>
        /// Reads one glyph a cell. Every row must be as long as the first, and every glyph must be
        /// in the legend. Texture ids index <paramref name="textures"/>; an unset lower or upper
        /// texture takes the cell's wall texture, and anything still unset takes texture 0.
        /// </summary>
        public static Shooter98Level Parse(string[] rows, Shooter98CellLegend legend,
                                           Shooter98Texture[] textures, float cellSize)
        {
            if (rows == null || rows.Length == 0 || rows[0].Length == 0 || legend == null || !(cellSize > 0f))
                throw new ArgumentException("Shooter98Level.Parse: no rows, no legend or a bad cell size");
            Shooter98Level level = new Shooter98Level(rows[0].Length, rows.Length, cellSize, textures);
            for (int row = 0; row < rows.Length; row++)
            {
                if (rows[row] == null || rows[row].Length != level.Width)
                    throw new ArgumentException("Shooter98Level.Parse: row " + row + " is not " + level.Width + " long");
                // Text row 0 is the highest z.
                int cz = level.Depth - 1 - row;
                for (int cx = 0; cx < level.Width; cx++)
                {
                    char c = rows[row][cx];
                    Shooter98CellDef def = legend.Get(c);
                    if (def == null)
                        throw new ArgumentException("Shooter98Level.Parse: glyph '" + c + "' at " + cx + "," + row + " is not in the legend");
                    level.SetCell(cz * level.Width + cx, c, def);
                }
            }
            return level;
        }

        private void SetCell(int i, char c, Shooter98CellDef def)
        {
            Symbol[i] = c;
            Flags[i] = (byte)((def.Solid ? Shooter98CellFlags.Solid : 0) | (def.Sky ? Shooter98CellFlags.Sky : 0));
            Floor[i] = def.Floor;
            Ceiling[i] = def.Ceiling;
            FloorTex[i] = TextureId(def.FloorTex, -1);
            ceilingTex[i] = TextureId(def.CeilingTex, -1);
            wallTex[i] = TextureId(def.WallTex, -1);
            lowerTex[i] = TextureId(def.LowerTex, def.WallTex);
            upperTex[i] = TextureId(def.UpperTex, def.WallTex);
            Light[i] = (byte)Shooter98Util.Clamp(def.Light, 0, 255);
            peg[i] = def.Peg;
        }

        private short TextureId(int id, int fallback)
        {
            if (id < 0) id = fallback;
            if (id < 0) id = 0;
            if (id >= Textures.Length)
                throw new ArgumentException("Shooter98Level.Parse: texture " + id + " of " + Textures.Length);
            return (short)id;
        }

        /// <summary>
        /// Digits set the light of their cell; any other character keeps it. Rows run like the map
        /// rows, row 0 the highest z, and what lies past the grid is ignored.
        /// </summary>
        public void SetLightRows(string[] rows)
        {
            if (rows == null) return;
            for (int row = 0; row < rows.Length && row < Depth; row++)
            {
                string text = rows[row];
                for (int cx = 0; cx < text.Length && cx < Width; cx++)
                {
                    char c = text[cx];
                    if (c >= '0' && c <= '9') Light[(Depth - 1 - row) * Width + cx] = (byte)(c - '0');
                }
            }
        }

        public bool InBounds(int cx, int cz)
        {
            return cx >= 0 && cz >= 0 && cx < Width && cz < Depth;
        }

        /// <summary>Cells off the map count as solid.</summary>
        public bool IsSolid(int cx, int cz)
        {
            return !InBounds(cx, cz) || (Flags[cz * Width + cx] & Shooter98CellFlags.Solid) != 0;
        }

        /// <summary>The index of the cell under world (x, z), or -1 off the map.</summary>
        public int CellIndexAt(float x, float z)
        {
            int cx = (int)Math.Floor(x / CellSize), cz = (int)Math.Floor(z / CellSize);
            return InBounds(cx, cz) ? cz * Width + cx : -1;
        }

        // Off the map the nearest edge cell answers.
        private int NearestCell(float x, float z)
        {
            int cx = Shooter98Util.Clamp((int)Math.Floor(x / CellSize), 0, Width - 1);
            int cz = Shooter98Util.Clamp((int)Math.Floor(z / CellSize), 0, Depth - 1);
            return cz * Width + cx;
        }

        public float FloorAt(float x, float z) { return Floor[NearestCell(x, z)]; }

        public float CeilingAt(float x, float z) { return Ceiling[NearestCell(x, z)]; }

        /// <summary>The light of the cell under world (x, z), never below <paramref name="min"/>.</summary>
        public int LightAt(float x, float z, int min)
        {
            return Math.Max(Light[NearestCell(x, z)], min);
        }

        /// <summary>Bakes every cell. Runs again after edits to heights, textures, flags or light.</summary>
        public void Build()
        {
            int cells = Width * Depth;
            if (CellQuadCount == null)
            {
                CellQuadStart = new int[cells];
                CellQuadCount = new int[cells];
                int quads = cells * QuadsPerCell;
                QNx = new float[quads]; QNy = new float[quads]; QNz = new float[quads]; QD = new float[quads];
                QTex = new short[quads];
                QLight16 = new int[quads];
                QX = new float[quads * 4]; QY = new float[quads * 4]; QZ = new float[quads * 4];
                QU = new float[quads * 4]; QV = new float[quads * 4];
            }
            for (int cz = 0; cz < Depth; cz++)
                for (int cx = 0; cx < Width; cx++) BakeCell(cx, cz);
        }

        /// <summary>
        /// Bakes the cells from (x0, z0) to (x1, z1) inclusive again, and their neighbours, whose
        /// walls show these cells' heights.
        /// </summary>
        public void UpdateRegion(int x0, int z0, int x1, int z1)
        {
            if (CellQuadCount == null) { Build(); return; }
            x0 = Math.Max(0, x0 - 1); z0 = Math.Max(0, z0 - 1);
            x1 = Math.Min(Width - 1, x1 + 1); z1 = Math.Min(Depth - 1, z1 + 1);
            for (int cz = z0; cz <= z1; cz++)
                for (int cx = x0; cx <= x1; cx++) BakeCell(cx, cz);
        }

        private void BakeCell(int cx, int cz)
        {
            int cell = cz * Width + cx;
            int start = cell * QuadsPerCell;
            CellQuadStart[cell] = start;
            CellQuadCount[cell] = 0;
            // Solid cells draw nothing: their faces belong to the open cells beside them.
            if ((Flags[cell] & Shooter98CellFlags.Solid) != 0) return;

            int q = start;
            float s = CellSize;
            float x0 = cx * s, x1 = x0 + s, z0 = cz * s, z1 = z0 + s;
            float floor = Floor[cell], ceiling = Ceiling[cell];
            int light16 = Light[cell] << 4;
            bool sky = (Flags[cell] & Shooter98CellFlags.Sky) != 0;

            Flat(q++, x0, z0, x1, z1, floor, 1f, FloorTex[cell], light16);
            // A sky cell has no ceiling: the sky shows above its walls.
            if (!sky) Flat(q++, x0, z0, x1, z1, ceiling, -1f, ceilingTex[cell], light16);

            for (int side = 0; side < 4; side++)
            {
                // Sides are +x, -x, +z and -z; each wall lies on that edge and faces into the cell.
                int nx = cx + (side == 0 ? 1 : side == 1 ? -1 : 0);
                int nz = cz + (side == 2 ? 1 : side == 3 ? -1 : 0);
                float ax, az, bx, bz, normalX = 0f, normalZ = 0f;
                if (side == 0) { ax = x1; az = z1; bx = x1; bz = z0; normalX = -1f; }
                else if (side == 1) { ax = x0; az = z0; bx = x0; bz = z1; normalX = 1f; }
                else if (side == 2) { ax = x0; az = z1; bx = x1; bz = z1; normalZ = -1f; }
                else { ax = x1; az = z0; bx = x0; bz = z0; normalZ = 1f; }
                int wallLight16 = light16 + (side < 2 ? SideShadeX16 : SideShadeZ16);

                if (!InBounds(nx, nz))
                {
                    // The map edge walls off with the cell's own wall texture.
                    q = Wall(q, ax, az, bx, bz, normalX, normalZ, floor, ceiling, wallTex[cell], float.NaN, wallLight16);
                    continue;
                }
                int n = nz * Width + nx;
                if ((Flags[n] & Shooter98CellFlags.Solid) != 0)
                {
                    q = Wall(q, ax, az, bx, bz, normalX, normalZ, floor, ceiling, wallTex[n], float.NaN, wallLight16);
                    continue;
                }
                // A pegged neighbour is a mover: its faces keep their texture on its moving edge.
                bool pegged = peg[n] != 0;
                // The step up to a higher neighbour floor, then the drop from a lower neighbour
                // ceiling. Two sky cells show no wall between their ceilings.
                float lowerTop = Math.Min(Math.Max(Floor[n], floor), ceiling);
                float upperBottom = Math.Max(Math.Min(Ceiling[n], ceiling), lowerTop);
                q = Wall(q, ax, az, bx, bz, normalX, normalZ, floor, lowerTop, lowerTex[n],
                         pegged ? Floor[n] : float.NaN, wallLight16);
                if (!(sky && (Flags[n] & Shooter98CellFlags.Sky) != 0))
                    q = Wall(q, ax, az, bx, bz, normalX, normalZ, upperBottom, ceiling, upperTex[n],
                             pegged ? Ceiling[n] : float.NaN, wallLight16);
            }
            CellQuadCount[cell] = q - start;
        }

        // A floor (normalY 1) or ceiling (normalY -1) over the cell's square.
        private void Flat(int q, float x0, float z0, float x1, float z1, float y, float normalY, short tex, int light16)
        {
            float t = TexelsPerMetre;
            Quad(q, 0f, normalY, 0f, normalY * y, tex, light16);
            int v = q * 4;
            Vertex(v, x0, y, z0, x0 * t, z0 * t);
            Vertex(v + 1, x1, y, z0, x1 * t, z0 * t);
            Vertex(v + 2, x1, y, z1, x1 * t, z1 * t);
            Vertex(v + 3, x0, y, z1, x0 * t, z1 * t);
        }

        /// <summary>
        /// A wall from (ax, az) to (bx, bz) between heights y0 and y1, left to right as seen from
        /// the cell. Textures hang from height 0 unless <paramref name="anchor"/> is a number.
        /// Returns the next free slot; a wall of no height takes none.
        /// </summary>
        private int Wall(int q, float ax, float az, float bx, float bz, float normalX, float normalZ,
                         float y0, float y1, short tex, float anchor, int light16)
        {
            if (!(y1 > y0)) return q;
            float t = TexelsPerMetre;
            float top = float.IsNaN(anchor) ? 0f : anchor;
            // u runs along the wall: the length walked from the left end, measured on the world
            // axis so that neighbouring walls line up.
            float ua = (normalX != 0f ? normalX * az : -normalZ * ax) * t;
            float ub = (normalX != 0f ? normalX * bz : -normalZ * bx) * t;
            Quad(q, normalX, 0f, normalZ, normalX * ax + normalZ * az, tex, light16);
            int v = q * 4;
            Vertex(v, ax, y0, az, ua, (top - y0) * t);
            Vertex(v + 1, ax, y1, az, ua, (top - y1) * t);
            Vertex(v + 2, bx, y1, bz, ub, (top - y1) * t);
            Vertex(v + 3, bx, y0, bz, ub, (top - y0) * t);
            return q + 1;
        }

        private void Quad(int q, float nx, float ny, float nz, float d, short tex, int light16)
        {
            QNx[q] = nx; QNy[q] = ny; QNz[q] = nz; QD[q] = d;
            QTex[q] = tex;
            QLight16[q] = light16;
        }

        private void Vertex(int v, float x, float y, float z, float u, float tv)
        {
            QX[v] = x; QY[v] = y; QZ[v] = z; QU[v] = u; QV[v] = tv;
        }
    }
}
