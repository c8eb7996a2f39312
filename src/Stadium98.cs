/*
 * Builds a lower-league football ground once as static geometry and steers a broadcast camera
 * around it. Liga98Stadium's constructor fills three triangle meshes (ground, structures, goals
 * and nets), a list of white line segments and a list of glowing lamp points. The Draw methods
 * then replay these into a Dunk98Raster each frame; DrawStars reads the raster's depth buffer, so
 * it must run after the solid geometry. Liga98TvCamera smooths a focus point toward the play, caps
 * its depth so the play stays above set screen rows, and hands Eye and Target to the raster
 * through Apply.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    // The lower-league ground: advertising boards, terraced stands, floodlight pylons with
    // their bulbs, open goals with their nets, lamp glows drawn as stars, and a striped pitch.
    public sealed class Liga98Stadium
    {
        /// <summary>
        /// Goal measurements in metres; the half width and height match a regulation goal and are
        /// shared by BuildGoals for posts, crossbar and nets.
        /// </summary>
        public const float GoalHalfWidth = 3.66f;
        public const float GoalHeight = 2.44f;
        public const float GoalDepth = 2f;
        public const float LineWidth = 0.12f;

        /// <summary>
        /// Pitch size in metres, with X along the length and Z across the width; the pitch is
        /// centred on the origin.
        /// </summary>
        public readonly float Length;
        public readonly float Width;

        readonly Dunk98Mesh ground = new Dunk98Mesh();
        readonly Dunk98Mesh structure = new Dunk98Mesh();
        readonly Dunk98Mesh goals = new Dunk98Mesh();
        readonly Dunk98Mesh nets = new Dunk98Mesh();
        /// <summary>
        /// Parallel arrays, one entry per pitch line; lineCount marks how many are in use, and
        /// AddLine doubles all three together when full.
        /// </summary>
        Dunk98Vec3[] lineA = new Dunk98Vec3[256];
        Dunk98Vec3[] lineB = new Dunk98Vec3[256];
        Dunk98Vec3[] lineAxis = new Dunk98Vec3[256];
        int lineCount;
        /// <summary>
        /// Lamp glow points and their base sprite sizes, grown by doubling in AddStar like the line
        /// arrays.
        /// </summary>
        Dunk98Vec3[] starPos = new Dunk98Vec3[64];
        int[] starSize = new int[64];
        int starCount;
        readonly Liga98Sprite[] stars;

        /// <summary>
        /// Count of glows that passed every test in the last DrawStars call.
        /// </summary>
        public int StarsDrawn;
        const int Unlit = 71;

        /// <summary>
        /// Triangle counts taken from the meshes; StructureTriangles adds the goals and nets meshes
        /// to the stands.
        /// </summary>
        public int GroundTriangles { get { return ground.TriCount; } }
        public int StructureTriangles { get { return structure.TriCount + goals.TriCount + nets.TriCount; } }

        /// <summary>
        /// Every piece is generated here, in a fixed order, and nothing is rebuilt later, so a new
        /// pitch size needs a new instance.
        /// </summary>
        public Liga98Stadium(float pitchLength, float pitchWidth)
        {
            Length = pitchLength;
            Width = pitchWidth;
            stars = Liga98Art.LampGlows();
            BuildGround();
            BuildMarkings();
            BuildGoals();
            BuildBoards();
            BuildMainStand();
            BuildEndStand(1f);
            BuildEndStand(-1f);
            BuildPylon(1f, 1f);
            BuildPylon(-1f, 1f);
            BuildPylon(1f, -1f);
            BuildPylon(-1f, -1f);
        }

        public void DrawGround(Dunk98Raster raster)
        {
            Dunk98Mesh.Draw(raster, ground, Dunk98Xform.Identity);
        }

        public void DrawLines(Dunk98Raster raster)
        {
            // Each segment is drawn LineWidth wide, spread along its stored ground-plane axis.
            for (int i = 0; i < lineCount; i++)
                raster.Line3D(lineA[i], lineB[i], LineWidth,
                    lineAxis[i], Liga98Palette.Line, 0);
        }

        public void DrawStructures(Dunk98Raster raster)
        {
            Dunk98Mesh.Draw(raster, structure, Dunk98Xform.Identity);
            Dunk98Mesh.Draw(raster, goals, Dunk98Xform.Identity);
            Dunk98Mesh.Draw(raster, nets, Dunk98Xform.Identity);
        }

        // boost is the number of size steps added to every star.
        public void DrawStars(Dunk98Raster raster, int boost = 0)
        {
            StarsDrawn = 0;
            for (int i = 0; i < starCount; i++)
            {
                // A glow is dropped when it lies less than 1 unit in front of the eye, fails
                // projection, or falls over 8 pixels outside the screen. It is also dropped when
                // the depth buffer at its pixel holds a value more than 2% above the glow's own
                // 1/Z, which lets walls in front hide it. The 240 and 248 row bounds are fixed
                // here instead of being read from the raster.
                var view = raster.WorldToView(starPos[i]);
                if (view.Z < 1f) continue;
                if (!raster.Project(starPos[i], out var x, out var y)) continue;
                int px = (int)x, py = (int)y;
                if (px < -8 || py < -8 || px >= raster.Width + 8 || py >= 248) continue;
                float depth = 1f / view.Z;
                if (px >= 0 && py >= 0 && px < raster.Width && py < 240
                    && raster.Depth[py * raster.Width + px] > depth * 1.02f) continue;

                // Distance nudges the base size. A size-2 bulb at Z = 230 loses two steps to 0,
                // while at Z = 30 it gains one to 3. After the boost, the size is clamped to 0..3
                // and used to index stars, so LampGlows must supply at least four sprites.
                int size = starSize[i];
                if (view.Z > 140f) size--;
                if (view.Z > 220f) size--;
                if (view.Z < 45f) size++;
                size += boost;
                size = size < 0 ? 0 : size > 3 ? 3 : size;
                stars[size].Blit(raster, px, py, 0f);
                StarsDrawn++;
            }
        }

        static Dunk98Vec3 V(float x, float y, float z) { return new Dunk98Vec3(x, y, z); }

        void AddLine(Dunk98Vec3 a, Dunk98Vec3 b)
        {
            // When full, capacity doubles (256 → 512) and all three arrays are resized before the
            // write, keeping them the same length.
            if (lineCount == lineA.Length)
            {
                Array.Resize(ref lineA, lineCount * 2);
                Array.Resize(ref lineB, lineCount * 2);
                Array.Resize(ref lineAxis, lineCount * 2);
            }
            var d = b - a;
            lineA[lineCount] = a;
            lineB[lineCount] = b;
            // The axis is the segment direction turned 90 degrees in the ground plane, so a line
            // along +X gets axis (0, 0, 1); Line3D widens each line across its length.
            lineAxis[lineCount] = new Dunk98Vec3(-d.Z, 0f, d.X).Normalized();
            lineCount++;
        }

        void AddArc(float cx, float cz, float r, float fromDeg, float toDeg, int segments)
        {
            // Each arc is split into straight chords at equal angle steps. A full circle with 32
            // segments uses 11.25 degrees per chord. Points sit 0.01 above the grass so they stay
            // above it.
            for (int i = 0; i < segments; i++)
            {
                double a0 = (fromDeg + (toDeg - fromDeg) * i / segments) * Math.PI / 180.0;
                double a1 = (fromDeg + (toDeg - fromDeg) * (i + 1) / segments) * Math.PI / 180.0;
                AddLine(V(cx + r * (float)Math.Cos(a0), 0.01f, cz + r * (float)Math.Sin(a0)),
                        V(cx + r * (float)Math.Cos(a1), 0.01f, cz + r * (float)Math.Sin(a1)));
            }
        }

        void AddStar(Dunk98Vec3 p, int size)
        {
            // Same doubling growth as AddLine, applied to positions and sizes together.
            if (starCount == starPos.Length)
            {
                Array.Resize(ref starPos, starCount * 2);
                Array.Resize(ref starSize, starCount * 2);
            }
            starPos[starCount] = p;
            starSize[starCount] = size;
            starCount++;
        }

        static void Quad(Dunk98Mesh mesh, Dunk98Vec3 p0, Dunk98Vec3 p1, Dunk98Vec3 p2, Dunk98Vec3 p3,
            Dunk98Vec3 inside, Color32 color, Dunk98Texture tex, float u0, float v0, float u1, float v1,
            float u2, float v2, float u3, float v3, int flags)
        {
            // Every textured quad goes through here, so each one gets the same trailing argument
            // of 256.
            mesh.AddQuadTex(p0, p1, p2, p3, inside, color, tex, u0, v0, u1, v1, u2, v2, u3, v3, flags, 256);
        }

        static void Flat(Dunk98Mesh mesh, Dunk98Vec3 p0, Dunk98Vec3 p1, Dunk98Vec3 p2, Dunk98Vec3 p3,
            Dunk98Vec3 inside, Color32 color)
        {
            mesh.AddQuad(p0, p1, p2, p3, inside, color, Unlit);
        }

        static void Box(Dunk98Mesh mesh, Dunk98Vec3 min, Dunk98Vec3 max, Color32 side, Color32 front,
            Color32 top, int flags)
        {
            // The face colours are passed to AddBox in the order side, side, top, top, front,
            // front.
            mesh.AddBox(min, max, new[] { side, side, top, top, front, front }, flags);
        }

        void BuildGround()
        {
            // The grass is cut into cross-pitch cells one twentieth of the length wide. For a 105
            // m pitch, cells are 5.25 m and the range from −hl−5 to hl+5 gives cell indices −1 to
            // 20. The outer cells are trimmed to that range, so every piece of grass lines up with
            // the pitch cells.
            float hl = Length * 0.5f, hw = Width * 0.5f;
            var grass = Liga98Art.Grass();
            var apron = Liga98Art.Apron();
            float cell = Length / 20f;
            // The grass runs a little past the pitch on every side.
            float x0 = -hl - 5f, x1 = hl + 5f;
            float z0 = -hw - 6f, z1 = hw + 3.5f;
            int flags = 103;
            int zLow = (int)Math.Floor((x0 + hl) / cell), zHigh = (int)Math.Ceiling((x1 + hl) / cell);
            int across = (int)Math.Ceiling((z1 - z0) / 6f);
            for (int z = zLow; z < zHigh; z++)
            {
                float qx0 = Math.Max(x0, -hl + z * cell), qx1 = Math.Min(x1, -hl + (z + 1) * cell);
                if (qx1 <= qx0) continue;
                // Odd cells shift U by 32 texels, which alternates the texture half used by
                // neighbouring cells. The band offset is folded twice so a negative cell index
                // still gives 0..127.
                float half = (z & 1) == 0 ? 0f : 32f;
                float band = (((z * 37) % 128) + 128) % 128;
                // U runs from 0.02 to 31.98 across a full cell, staying inside the texture half. A
                // trimmed cell takes only its share, so the texture is not stretched.
                float t0 = half + 0.02f + (qx0 - (-hl + z * cell)) / cell * 31.96f;
                float t1 = half + 0.02f + (qx1 - (-hl + z * cell)) / cell * 31.96f;
                // Widths are cut into six-metre strips under the same mapping the cells use.
                for (int ix = 0; ix < across; ix++)
                {
                    // For a 68 m width, the grass spans −40 to 37.5, which gives 13 equal strips.
                    // V advances 3 texels per metre plus the cell's band.
                    float w0 = z0 + (z1 - z0) * ix / across, w1 = z0 + (z1 - z0) * (ix + 1) / across;
                    float v0 = band + (w0 - z0) * 3f, v1 = band + (w1 - z0) * 3f;
                    Quad(ground, V(qx0, 0f, w0), V(qx1, 0f, w0), V(qx1, 0f, w1), V(qx0, 0f, w1),
                        V((qx0 + qx1) * 0.5f, -1f, (w0 + w1) * 0.5f), Liga98Palette.White, grass,
                        t0, v0, t1, v0, t1, v1, t0, v1, flags);
                }
            }
            // Beyond the grass on each side is bare dirt.
            float farZ = hw + 8f, reach = hl + 30f;
            // The four dirt rectangles border the grass without overlapping. The two long ones
            // span the full reach on the far and near sides, and the two short ones fill the ends
            // between z0 and z1.
            ApronQuad(apron, -reach, z1, reach, farZ, flags);
            ApronQuad(apron, -reach, z0 - 10f, reach, z0, flags);
            ApronQuad(apron, x1, z0, reach, z1, flags);
            ApronQuad(apron, -reach, z0, x0, z1, flags);
        }

        void ApronQuad(Dunk98Texture apron, float x0, float z0, float x1, float z1, int flags)
        {
            // Pieces are at most 12 m along X and 6 m along Z, with at least one each way.
            int cx = Math.Max(1, (int)Math.Ceiling((x1 - x0) / 12f));
            int cz = Math.Max(1, (int)Math.Ceiling((z1 - z0) / 6f));
            for (int ix = 0; ix < cx; ix++)
                for (int iz = 0; iz < cz; iz++)
                {
                    float qx0 = x0 + (x1 - x0) * ix / cx, qx1 = x0 + (x1 - x0) * (ix + 1) / cx;
                    float qz0 = z0 + (z1 - z0) * iz / cz, qz1 = z0 + (z1 - z0) * (iz + 1) / cz;
                    // Tiling (rather than stretching) the dirt.
                    Quad(ground, V(qx0, 0f, qz0), V(qx1, 0f, qz0), V(qx1, 0f, qz1), V(qx0, 0f, qz1),
                        V((qx0 + qx1) * 0.5f, -1f, (qz0 + qz1) * 0.5f), Liga98Palette.White, apron,
                        qx0 * 3f, qz0 * 3f, qx1 * 3f, qz0 * 3f, qx1 * 3f, qz1 * 3f, qx0 * 3f, qz1 * 3f, flags);
                }
        }

        void BuildMarkings()
        {
            float hl = Length * 0.5f, hw = Width * 0.5f;
            // sx shrinks every marking for pitches shorter than 105 m but never enlarges them on
            // longer ones.
            float sx = Math.Min(1f, Length / 105f);
            AddLine(V(-hl, 0.01f, -hw), V(hl, 0.01f, -hw));
            AddLine(V(-hl, 0.01f, hw), V(hl, 0.01f, hw));
            AddLine(V(-hl, 0.01f, -hw), V(-hl, 0.01f, hw));
            AddLine(V(hl, 0.01f, -hw), V(hl, 0.01f, hw));
            AddLine(V(0f, 0.01f, -hw), V(0f, 0.01f, hw));
            AddArc(0f, 0f, 9.15f * sx, 0f, 360f, 32);
            AddArc(0f, 0f, 0.22f, 0f, 360f, 4);
            for (int side = -1; side <= 1; side += 2)
            {
                float goalX = side * hl;
                // Box widths are capped to stay 2 m inside the touchlines, and the small box stays
                // 2 m inside the big one.
                float bigD = 16.5f * sx, bigLat = Math.Min(hw - 2f, 20.16f * sx);
                float smaD = 5.5f * sx, smaLat = Math.Min(bigLat - 2f, 9.16f * sx);
                float spot = 11f * sx;
                AddLine(V(goalX, 0.01f, -bigLat), V(goalX - side * bigD, 0.01f, -bigLat));
                AddLine(V(goalX - side * bigD, 0.01f, -bigLat), V(goalX - side * bigD, 0.01f, bigLat));
                AddLine(V(goalX - side * bigD, 0.01f, bigLat), V(goalX, 0.01f, bigLat));
                AddLine(V(goalX, 0.01f, -smaLat), V(goalX - side * smaD, 0.01f, -smaLat));
                AddLine(V(goalX - side * smaD, 0.01f, -smaLat), V(goalX - side * smaD, 0.01f, smaLat));
                AddLine(V(goalX - side * smaD, 0.01f, smaLat), V(goalX, 0.01f, smaLat));
                AddArc(goalX - side * spot, 0f, 0.2f, 0f, 360f, 4);
                // Arc bows out toward midfield where the box meets the penalty spot.
                float circR = 9.15f * sx, circD = bigD - spot;
                // The penalty arc keeps only the part of the 9.15 m circle outside the box. With
                // sx = 1, the circle centre is 5.5 m from the box edge, so acos(5.5 / 9.15) ≈ 53°,
                // and the arc covers aim ± 53°. Aim points toward midfield: 180° for the +X goal
                // and 0° for the −X goal. The Min keeps acos from going out of range if the box is
                // deeper than the radius.
                float cut = (float)(Math.Acos(Math.Min(1f, circD / circR)) * 180.0 / Math.PI);
                float aim = side > 0 ? 180f : 0f;
                AddArc(goalX - side * spot, 0f, circR, aim - cut, aim + cut, 10);
                // Quarter circles of radius 1 at each corner. Their angle ranges keep the arc
                // inside the pitch, for example 90–180° at (hl, −hw).
                AddArc(goalX, -hw, 1f, side > 0 ? 90f : 0f, side > 0 ? 180f : 90f, 3);
                AddArc(goalX, hw, 1f, side > 0 ? 180f : 270f, side > 0 ? 270f : 360f, 3);
            }
        }

        void BuildGoals()
        {
            float hl = Length * 0.5f;
            var netTex = Liga98Art.Net();
            int flags = 7;
            for (int side = -1; side <= 1; side += 2)
            {
                // lx is on the goal line and bx is GoalDepth behind it, outward from the pitch.
                float lx = side * hl, bx = lx + side * GoalDepth;
                // Posts and crossbar straddle the goal line.
                var posts = Dunk98Mesh.Faces(Liga98Palette.Post);
                // The posts and bar are 0.12 m square in section and centred on the goal line and
                // the posts. The local named ground is a colour set for the bar along the back of
                // the goal on the grass, not the ground mesh.
                goals.AddBox(V(lx - 0.06f, 0f, -GoalHalfWidth - 0.06f),
                    V(lx + 0.06f, GoalHeight + 0.06f, -GoalHalfWidth + 0.06f), posts, flags);
                goals.AddBox(V(lx - 0.06f, 0f, GoalHalfWidth - 0.06f),
                    V(lx + 0.06f, GoalHeight + 0.06f, GoalHalfWidth + 0.06f), posts, flags);
                goals.AddBox(V(lx - 0.06f, GoalHeight - 0.06f, -GoalHalfWidth),
                    V(lx + 0.06f, GoalHeight + 0.06f, GoalHalfWidth), posts, flags);
                var ground = Dunk98Mesh.Faces(Liga98Palette.PaleGrey);
                goals.AddBox(V(bx - 0.03f, 0f, -GoalHalfWidth), V(bx + 0.03f, 0.05f, GoalHalfWidth),
                    ground, flags);
                const float back = 1.9f;
                // Net UVs use 12 texels per metre. The back panel is only 1.9 m tall, so the roof
                // slopes from the crossbar at 2.44 m down to the back.
                float nu = (GoalHalfWidth * 2f) * 12f, nv = back * 12f, roof = (GoalDepth) * 12f;
                int net = 67;
                // Back, roof and the two sides of the net.
                Quad(nets, V(bx, 0f, -GoalHalfWidth), V(bx, 0f, GoalHalfWidth), V(bx, back, GoalHalfWidth),
                    V(bx, back, -GoalHalfWidth), V(lx, 1f, 0f), Liga98Palette.White, netTex,
                    0f, nv, nu, nv, nu, 0f, 0f, 0f, net);
                Quad(nets, V(lx, GoalHeight, -GoalHalfWidth), V(lx, GoalHeight, GoalHalfWidth),
                    V(bx, back, GoalHalfWidth), V(bx, back, -GoalHalfWidth), V(lx, 0f, 0f), Liga98Palette.White, netTex,
                    0f, 0f, nu, 0f, nu, roof, 0f, roof, net);
                for (int s = -1; s <= 1; s += 2)
                {
                    float sz = s * GoalHalfWidth;
                    // Each side panel is a four-sided shape, taller at the post than at the back,
                    // matching the sloped roof. Its V coordinates follow the same heights.
                    Quad(nets, V(lx, 0f, sz), V(bx, 0f, sz), V(bx, back, sz), V(lx, GoalHeight, sz),
                        V(lx + side, 1f, 0f), Liga98Palette.White, netTex,
                        0f, GoalHeight * 12f, roof, GoalHeight * 12f, roof, (GoalHeight - back) * 12f, 0f, 0f, net);
                }
            }
        }

        void BuildBoards()
        {
            float hl = Length * 0.5f, hw = Width * 0.5f;
            var boards = new Dunk98Texture[4];
            for (int i = 0; i < boards.Length; i++) boards[i] = Liga98Art.Board(i);
            int seq = 0;
            // Six-metre board lengths along the far touchline, then behind each goal.
            {
                // Touchline boards stand at z = hw + 3.5, 0.9 m tall, from hl + 2 past each goal
                // line. With a 105 m pitch that is 109 m: 18 full boards and a 1 m remnant. U is
                // scaled by the board's length over 6 m, so the short one shows only its share of
                // the advert.
                float end = hw + 3.5f;
                for (float x = -hl - 2f; x < hl + 2f - 0.01f; x += 6f)
                {
                    float x1 = Math.Min(x + 6f, hl + 2f);
                    // seq is not reset between the touchline and end boards, so the four adverts
                    // keep cycling around the ground.
                    var tex = boards[seq % boards.Length];
                    Quad(structure, V(x, 0f, end), V(x1, 0f, end), V(x1, 0.9f, end),
                        V(x, 0.9f, end), V(x, 0f, end + 5f), Liga98Palette.White, tex,
                        0.01f, 7.99f, 31.99f * (x1 - x) / 6f, 7.99f,
                        31.99f * (x1 - x) / 6f, 0.01f, 0.01f, 0.01f, Unlit);
                    Flat(structure, V(x, 0.9f, end), V(x1, 0.9f, end), V(x1, 0.9f, end + 0.15f),
                        V(x, 0.9f, end + 0.15f), V(0f, -5f, 0f), Liga98Palette.StandDark);
                    Flat(structure, V(x, 0f, end + 0.15f), V(x1, 0f, end + 0.15f), V(x1, 0.9f, end + 0.15f),
                        V(x, 0.9f, end + 0.15f), V(0f, 0f, end), Liga98Palette.StandDeep);
                    seq++;
                }
            }
            for (int side = -1; side <= 1; side += 2)
            {
                float end = side * (hl + 4f);
                // End boards sit 4 m behind each goal line and have only a front face. With a 68 m
                // width, z starts at −32 and the last board runs 34..36, a 2 m piece.
                for (float z = -hw + 2f; z < hw + 0.01f; z += 6f)
                {
                    float z1 = Math.Min(z + 6f, hw + 2f);
                    var tex = boards[seq % boards.Length];
                    Quad(structure, V(end, 0f, z), V(end, 0f, z1), V(end, 0.9f, z1), V(end, 0.9f, z),
                        V(end + side * 5f, 0f, (z + z1) * 0.5f), Liga98Palette.White, tex,
                        0.01f, 7.99f, 31.99f * (z1 - z) / 6f, 7.99f,
                        31.99f * (z1 - z) / 6f, 0.01f, 0.01f, 0.01f, Unlit);
                    seq++;
                }
            }
        }

        void BuildMainStand()
        {
            float hl = Length * 0.5f, hw = Width * 0.5f;
            var crowd = Liga98Art.Crowd();
            // Despite their names, zA and zB are X extents here, 14 m past each goal line. The
            // stand faces the pitch from the far side, and the camera is on the near, negative-Z
            // side.
            float zA = -hl - 14f, zB = hl + 14f;
            float frontZ = hw + 8f;
            // Concrete front wall facing the pitch.
            for (float z = zA; z < zB - 0.01f; z += 12f)
            {
                float z1 = Math.Min(zB, z + 12f);
                Flat(structure, V(z, 0f, frontZ), V(z1, 0f, frontZ), V(z1, 2.2f, frontZ), V(z, 2.2f, frontZ),
                    V(0f, 0f, frontZ + 5f), Liga98Palette.Concrete);
            }
            // Three rows of crowd climbing away from the pitch, unlit like the grass.
            {
                int levels = 3;
                for (int level = 0; level < levels; level++)
                {
                    // Each of the three crowd sections rises 2.4 m over 5 m back. U follows world
                    // X at 4 per metre and V follows the slope length at 5 per metre, so the crowd
                    // texture continues across sections and rows.
                    float y0 = 2.2f + 7.2f * level / levels, y1 = 2.2f + 7.2f * (level + 1) / levels;
                    float ztop = frontZ + 15f * level / levels, zbot = frontZ + 15f * (level + 1) / levels;
                    float riser = (float)Math.Sqrt((y1 - y0) * (y1 - y0) + (zbot - ztop) * (zbot - ztop));
                    float v0 = level * riser * 5f, v1 = (level + 1) * riser * 5f;
                    for (float z = zA; z < zB - 0.01f; z += 8f)
                    {
                        float z1 = Math.Min(zB, z + 8f);
                        Quad(structure, V(z, y0, ztop), V(z1, y0, ztop), V(z1, y1, zbot), V(z, y1, zbot),
                            V((z + z1) * 0.5f, y0 - 3f, zbot + 3f), Liga98Palette.White, crowd,
                            z * 4f, v1, z1 * 4f, v1, z1 * 4f, v0, z * 4f, v0, 103);
                    }
                }
            }
            // topFront is the rear of the terraces, 15 m back, and topBack is the roof's edge 3 m
            // over the pitch side. The roof is flat at 10.4 m, and its upper face rises from 11.6
            // m at the edge to 12.4 m at the rear.
            float topFront = frontZ + 15f, topBack = frontZ - 3f;
            // Terrace top, the roof over it, and the roof's fascia and slope.
            for (float z = zA; z < zB - 0.01f; z += 12f)
            {
                float z1 = Math.Min(zB, z + 12f);
                Flat(structure, V(z, 9.4f, topFront), V(z1, 9.4f, topFront), V(z1, 10.4f, topFront),
                    V(z, 10.4f, topFront), V(0f, 10f, topFront + 5f), Liga98Palette.StandDeep);
                Flat(structure, V(z, 10.4f, topBack), V(z1, 10.4f, topBack), V(z1, 10.4f, topFront),
                    V(z, 10.4f, topFront), V(0f, 15.4f, frontZ), Liga98Palette.Roof);
                Flat(structure, V(z, 10.4f, topBack), V(z1, 10.4f, topBack), V(z1, 11.6f, topBack),
                    V(z, 11.6f, topBack), V(0f, 10.4f, topBack + 5f), Liga98Palette.ConcreteDark);
                Flat(structure, V(z, 11.6f, topBack), V(z1, 11.6f, topBack), V(z1, 11.6f + 0.8f, topFront),
                    V(z, 11.6f + 0.8f, topFront), V(0f, 0f, frontZ), Liga98Palette.StandDark);
            }
            // Steel pillars along the terrace face.
            var steel = Liga98Palette.Steel;
            // Pillars run every 22 m starting 6 m in from the stand's end, and stop before zB.
            for (float z = zA + 6f; z < zB; z += 22f)
                Box(structure, V(z - 0.25f, 2.2f, frontZ + 1.5f), V(z + 0.25f, 10.4f, frontZ + 2f),
                    Liga98Palette.ConcreteDark, steel, steel, Unlit);
            // Gables closing both ends of the stand.
            for (int side = -1; side <= 1; side += 2)
            {
                float endX = side > 0 ? zB : zA;
                var away = V(endX - side * 5f, 8f, frontZ + 10f);
                structure.AddQuad(V(endX, 0f, frontZ), V(endX, 0f, topFront),
                    V(endX, 10.4f, topFront), V(endX, 10.4f, frontZ), away, Liga98Palette.StandDark, Unlit);
            }
            // Bare bulbs under the overhang.
            int fit = 0;
            // Bulbs hang 0.3 m below the roof's edge. The gaps cycle through RoofLampGaps, and
            // every third bulb (fit % 3 == 2) is size 1 while the rest are size 2.
            for (float z = zA + 4f; z < zB - 2f; z += RoofLampGaps[fit % RoofLampGaps.Length], fit++)
                AddStar(V(z, 10.4f - 0.3f, topBack - 0.2f), fit % 3 == 2 ? 1 : 2);
        }

        void BuildEndStand(float s)
        {
            float hl = Length * 0.5f, hw = Width * 0.5f;
            var crowd = Liga98Art.Crowd();
            // s is +1 or −1 and chooses the end. The stand begins 9 m behind the goal line and
            // runs 15 m further back. It spans from 4 m outside the near touchline to 6 m outside
            // the far one.
            float frontX = s * (hl + 9f);
            float zA = -hw - 4f, zB = hw + 6f;
            int levels = 2;
            for (float z = zA; z < zB - 0.01f; z += 8f)
            {
                float z1 = Math.Min(zB, z + 8f);
                Flat(structure, V(frontX, 0f, z), V(frontX, 0f, z1), V(frontX, 1.8f, z1), V(frontX, 1.8f, z),
                    V(frontX + s * 5f, 0f, (z + z1) * 0.5f), Liga98Palette.Concrete);
                for (int level = 0; level < levels; level++)
                {
                    // Two crowd sections each rise 4.5 m over 7.5 m back. They use the same
                    // world-X U and slope-length V scheme as the main stand.
                    float y0 = 1.8f + 9f * level / levels, y1 = 1.8f + 9f * (level + 1) / levels;
                    float back = frontX + s * 15f * level / levels, backTo = frontX + s * 15f * (level + 1) / levels;
                    float riser = (float)Math.Sqrt((y1 - y0) * (y1 - y0) + (backTo - back) * (backTo - back));
                    float v0 = level * riser * 5f, v1 = (level + 1) * riser * 5f;
                    Quad(structure, V(back, y0, z), V(back, y0, z1), V(backTo, y1, z1), V(backTo, y1, z),
                        V(back + s * 5f, y0, (z + z1) * 0.5f), Liga98Palette.White, crowd,
                        z * 4f, v1, z1 * 4f, v1, z1 * 4f, v0, z * 4f, v0, 103);
                }
                float rear = frontX + s * 15f;
                Flat(structure, V(rear, 10.8f, z), V(rear, 10.8f, z1), V(rear, 12f, z1), V(rear, 12f, z),
                    V(rear + s * 5f, 0f, (z + z1) * 0.5f), Liga98Palette.StandDeep);
            }
            // Gable wall closing the stand on the side away from the main stand.
            float farGable = frontX + s * 15f;
            // The gable sits at zA, the negative-Z end. Its top edge climbs from 1.8 m at the
            // front wall to 12 m at the rear, following the terrace.
            structure.AddQuad(V(frontX, 0f, zA), V(farGable, 0f, zA), V(farGable, 12f, zA), V(frontX, 1.8f, zA),
                V((frontX + farGable) * 0.5f, 3f, zA + 5f), Liga98Palette.StandDark, Unlit);
        }

        // The classic high floodlight: a steel lighting column and a bank of bulbs.
        void BuildPylon(float sx, float sz)
        {
            // The column sits 16 m beyond the goal line, with a small corner-specific X nudge. It
            // is placed hw + 20 out on the far side or hw + 14 on the near side. For the far +X
            // corner that gives (hl + 20, hw + 20).
            float hl = Length * 0.5f, hw = Width * 0.5f;
            float x = sx * (hl + 16f) + (sz > 0 ? (sx > 0 ? 4f : 0f) : (sx > 0 ? -3f : -2f));
            float z = sz > 0 ? hw + 20f : -hw - 14f;
            Color32 steel = Liga98Palette.Steel, dark = Liga98Palette.ConcreteDark;
            structure.AddBox(V(x - 0.7f, 0f, z - 0.7f), V(x + 0.7f, 30f, z + 0.7f),
                new[] { dark, dark, dark, dark, steel, steel }, Unlit);
            // Work platforms every few metres up the column.
            for (float y = 4f; y < 30f; y += 5f)
                structure.AddBox(V(x - 0.9f, y, z - 0.9f), V(x + 0.9f, y + 0.35f, z + 0.9f),
                    Dunk98Mesh.Faces(steel), Unlit);
            // The light bank: a panel of bulbs leaning down toward the centre spot.
            var topC = V(x, 34f, z);
            // to is the horizontal direction from the column toward the pitch centre, and side2 is
            // perpendicular to it. The panel is 8 m wide and 4.4 m tall around 34 m. Its top is
            // pulled back 0.8 m along to and its bottom pushed forward 0.8 m, so the lit face
            // tilts down toward the pitch.
            var to = (V(0f, 0f, 0f) - V(x, 0f, z)).Normalized();
            var side2 = Dunk98Vec3.Cross(Dunk98Vec3.Up, to).Normalized();
            var dn = to * 0.8f;
            const float w = 4f, hgt = 2.2f;
            var p0 = topC - side2 * w + V(0f, hgt, 0f) - dn;
            var p1 = topC + side2 * w + V(0f, hgt, 0f) - dn;
            var p2 = topC + side2 * w - V(0f, hgt, 0f) + dn;
            var p3 = topC - side2 * w - V(0f, hgt, 0f) + dn;
            var bulbs = Liga98Art.LampBank();
            var normalIn = topC - to * 3f;
            // The bulb texture goes on the face with its inside point behind the panel. A second,
            // flat dark quad on the same corners uses an inside point in front, so the panel also
            // has a back.
            Quad(structure, p0, p1, p2, p3, normalIn, Liga98Palette.White, bulbs,
                0.01f, 0.01f, 15.99f, 0.01f, 15.99f, 7.99f, 0.01f, 7.99f, Unlit);
            structure.AddQuad(p0, p1, p2, p3, topC + to * 3f, Liga98Palette.StandDeep, Unlit);
            // The glow in front of the panel.
            AddStar(topC + to * 0.3f, 3);
        }

        // Spacing of the roof bulbs under the main-stand overhang, cycled so the gaps vary.
        static readonly float[] RoofLampGaps = { 9f, 14f, 7f, 12f, 16f, 8f, 11f };
    }

    // Broadcast-style camera on the near side: long focal length, smoothed pan, and a
    // depth limit that keeps the play within the allowed screen rows.
    public sealed class Liga98TvCamera
    {
        /// <summary>
        /// Tuning fields read on each Snap or Follow. The eye stays Back metres behind the near
        /// touchline at Height. Track is the share of the focus X the eye follows, so with 0.92 it
        /// trails the pan toward the centre.
        /// </summary>
        public float Back = 40f;
        public float Height = 20f;
        public float FieldOfView = 18f;
        /// <summary>
        /// DepthShare scales the play's depth before the ±DepthLimit clamp; for example, z = 30
        /// gives 25.5.
        /// </summary>
        public float DepthShare = 0.85f;
        public float DepthLimit = 28f;
        public float AimBeyond = 9.3f;
        public float AimHeight = 1.6f;
        public float Track = 0.92f;
        public float EndMargin = 11f;
        /// <summary>
        /// Lag and DepthLag are exponential time constants in seconds for the X and depth
        /// smoothing.
        /// </summary>
        public float Lag = 0.45f;
        public float DepthLag = 0.8f;
        // Screen rows the play may not sink below: KeepRow near the camera's axis, easing to
        // KeepRowSide between KeepInner and KeepOuter pixels off to the side. NearZ, NearRange
        // and NearSpeed hold the same limit for a marked point while the play is near it.
        public float KeepRow = 172f;
        public float KeepRowSide = 200f;
        public float KeepInner = 44f;
        public float KeepOuter = 84f;
        /// <summary>
        /// NaN switches the marked-point limit off.
        /// </summary>
        public float NearZ = float.NaN;
        public float NearRange = 20f;
        public float NearSpeed = 20f;
        // Lateral position of the marked point at depth NearZ.
        public float NearX;

        /// <summary>
        /// Smoothed focus on the pitch; KeepZ reads both values, so their update order in Follow
        /// matters.
        /// </summary>
        float focusX;
        float focusZ;
        public Dunk98Vec3 Eye;
        public Dunk98Vec3 Target;

        public float FocusX { get { return focusX; } }

        public void Snap(float x, float z, float pitchLength, float pitchWidth)
        {
            // Jumps straight to the clamped position with no smoothing. focusX and focusZ are set
            // first because KeepZ reads them.
            focusX = ClampX(x, pitchLength);
            focusZ = ClampZ(z);
            float keep = KeepZ(x, z, pitchWidth);
            focusZ = Math.Min(Math.Min(focusZ, keep), NearKeep(z, pitchWidth));
            Place(pitchWidth);
        }

        public void Follow(float x, float z, float pitchLength, float pitchWidth, float dt)
        {
            // 1 − exp(−dt / lag) makes the smoothing independent of frame rate. At 60 fps with Lag
            // 0.45, k ≈ 0.036 of the gap is closed each frame. Lags are floored at 0.001 so a zero
            // setting does not divide by zero.
            float k = 1f - (float)Math.Exp(-dt / Math.Max(0.001f, Lag));
            float kz = 1f - (float)Math.Exp(-dt / Math.Max(0.001f, DepthLag));
            focusX += (ClampX(x, pitchLength) - focusX) * k;
            // focusX is already updated here, while KeepZ still sees last frame's focusZ.
            float keep = KeepZ(x, z, pitchWidth);
            float near = NearKeep(z, pitchWidth);
            focusZ += (Math.Min(Math.Min(ClampZ(z), keep), near) - focusZ) * kz;
            // Above the marked point's limit the depth is pulled down at NearSpeed rather than
            // through the lag; the play's own limit is never exceeded.
            if (focusZ > near) focusZ = Math.Max(near, focusZ - NearSpeed * dt);
            // The play's own limit applies instantly, without smoothing.
            focusZ = Math.Min(focusZ, keep);
            Place(pitchWidth);
        }

        // The depth the focus must not exceed while the play is just beyond the marked point,
        // or float.MaxValue when no such limit applies.
        float NearKeep(float z, float pitchWidth)
        {
            // The limit applies only while the play is up to NearRange beyond NearZ. The
            // comparisons are negated, so a NaN z also returns no limit.
            if (float.IsNaN(NearZ) || !(NearZ < z) || !(NearZ > z - NearRange))
                return float.MaxValue;
            return KeepZ(NearX, NearZ, pitchWidth);
        }

        float KeepZ(float x, float z, float pitchWidth)
        {
            // Returns the largest focus depth that still shows the ground point (x, z) no lower
            // than the allowed row. A KeepRow of zero or less disables this. f is the focal length
            // in pixels for a 240-row screen centred on row 120, about 758 at 18°. y is the eye's
            // Z coordinate.
            if (KeepRow <= 0f) return float.MaxValue;
            const float DishHeight = 120f;
            double f = DishHeight / Math.Tan(FieldOfView * 0.5 * Math.PI / 180.0);
            double y = -(pitchWidth * 0.5 + Back);
            double axisX = focusX * Track;
            // Share of the way from the eye to the aim point at the play's depth.
            double holding = (z - y) / Math.Max(1.0, focusZ + AimBeyond - y);
            double band = Math.Abs(f * (x - (axisX + (focusX - axisX) * holding)) / Math.Sqrt((z - y) * (z - y) + Height * Height)) - KeepInner;
            double depth = band / Math.Max(1f, KeepOuter - KeepInner);
            double t = depth < 0.0 ? 0.0 : depth > 1.0 ? 1.0 : depth;
            double row = KeepRow + (KeepRowSide - KeepRow) * t;
            // dip is the downward camera pitch that puts the point on that row. The aim point's
            // depth is then recovered from it. Example with a 68 m pitch and defaults, play at z =
            // 0 on axis: eye Z is −74, 15.12° − 3.93° = 11.19°, and −74 + 18.4 / tan(11.19°) − 9.3
            // ≈ 9.7. A dip at or near zero means no limit.
            double dip = Math.Atan2(Height, z - y) - Math.Atan((row - DishHeight) / f);
            if (dip <= 0.001) return float.MaxValue;
            return (float)(y + (Height - AimHeight) / Math.Tan(dip) - AimBeyond);
        }

        float ClampX(float x, float pitchLength)
        {
            // Keeps the focus EndMargin short of each goal line; for a 105 m pitch that is ±41.5.
            // Pitches shorter than twice the margin lock it to 0.
            float far = Math.Max(0f, pitchLength * 0.5f - EndMargin);
            return x < -far ? -far : (x > far ? far : x);
        }

        float ClampZ(float z)
        {
            float zz = z * DepthShare;
            return zz < -DepthLimit ? -DepthLimit : (zz > DepthLimit ? DepthLimit : zz);
        }

        void Place(float pitchWidth)
        {
            // Eye and Target are only refreshed here, so Apply reflects the latest Snap or Follow.
            Eye = new Dunk98Vec3(focusX * Track, Height, -(pitchWidth * 0.5f + Back));
            Target = new Dunk98Vec3(focusX, AimHeight, focusZ + AimBeyond);
        }

        public void Apply(Dunk98Raster raster)
        {
            // Must come after Snap or Follow in the frame, since it only passes on the stored Eye
            // and Target.
            raster.SetCamera(Eye, Target, FieldOfView);
        }
    }
}
