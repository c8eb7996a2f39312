/*
 * Builds a fixed basketball arena once, in the constructor, as meshes and lists of line segments,
 * then draws it in three passes on request. The Build methods fill five meshes (floor, paint,
 * solid, two crowd frames, glass), the ground-line arrays and the per-side rim and net point
 * arrays. After construction the Draw methods only read that state. Callers choose the animation
 * on each call: DrawStructures switches between two crowd meshes, and DrawHoops picks one of three
 * prebuilt net shapes for each hoop. Centre court is the origin, x runs along the court, y is up
 * and z runs across it.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    // The arena around the court: floor, lines, stands, boards and hoops.
    // Heights and distances are in metres.
    public sealed class Dunk98Arena
    {
        // A 15 m x 28 m court: half length 14, half width 7.5.
        public const float HalfLength = 14f;
        public const float HalfWidth = 7.5f;

        // Rim 3.05 m high, 1.575 m in from its baseline and 45 cm across.
        public const float RimHeight = 3.05f;
        public const float RimRadius = 0.225f;
        /// <summary>
        /// 14 − 1.575 = 12.425, the rim centre's distance from centre court along x.
        /// </summary>
        public const float RimX = 12.425f;
        /// <summary>
        /// The backboard face stands 1.2 m in from the baseline. The arm drawn in DrawHoops runs
        /// from here to the back of the rim at 12.425 + 0.225 = 12.65.
        /// </summary>
        public const float BoardFaceX = 12.8f;
        /// <summary>
        /// Measured from the rim centre. The straight corner lines sit at z = ±ThreeCornerZ and
        /// meet this radius, as BuildLines computes.
        /// </summary>
        public const float ThreeRadius = 6.75f;
        public const float ThreeCornerZ = 6.6f;
        /// <summary>
        /// The key is 4.9 m wide. Both the paint quads and the key lines use this half width.
        /// </summary>
        public const float KeyHalfWidth = 2.45f;
        /// <summary>
        /// The free-throw line lies at ±8.2 on x, which is 5.8 m in from each baseline.
        /// </summary>
        public const float FreeThrowX = 8.2f;
        public const float CircleRadius = 1.8f;
        public const float LineWidth = 0.08f;
        /// <summary>
        /// netA and netB hold two sides of this many frames each, so their size of 6 depends on
        /// this count. DrawHoops falls back to frame 0 for any index outside 0..NetFrameCount−1.
        /// </summary>
        public const int NetFrameCount = 3;

        /// <summary>
        /// Far-side boards stand at z 9.6 and end boards at x ±18.2. The stands start at z 10.2 and
        /// x ±19.4, and the end runs reach forward to z −12. Those same values bound the outer
        /// floor tiles in FloorX and FloorZ, so the floor runs right up to the stands.
        /// </summary>
        private const float FarBoardZ = 9.6f;
        private const float EndBoardX = 18.2f;
        private const float FarStandZ = 10.2f;
        private const float EndStandX = 19.4f;
        private const float NearApronZ = -12.0f;
        /// <summary>
        /// Also used as the segment count of the centre-mark fan and the rim loop, so changing it
        /// changes those too.
        /// </summary>
        private const int StandRows = 16;
        /// <summary>
        /// Row n's walkway starts n × 0.85 m back and sits 0.5 + n × 0.42 m up. The top row (n =
        /// 15) is therefore at 6.8 m, which is where AddRisers puts the base of the back wall.
        /// </summary>
        private const float RowDepth = 0.85f;
        private const float RowRise = 0.42f;
        private const float CrowdHeight = 1.1f;
        /// <summary>
        /// Crowd u coordinates are (along + 100) × this + the row's shift, so one metre of stand
        /// covers about 14.5 texels of the crowd strip.
        /// </summary>
        private const float CrowdTexelsPerMetre = 14.545454f;

        public readonly Color32 Background = Dunk98Texture.Rgb(14, 14, 26);
        public readonly Dunk98ArenaTextures Textures;

        /// <summary>
        /// A per-row shade passed as the last argument of crowd and riser quads, falling by 16
        /// every two rows from the front. Other textured quads pass 256. Both this table and
        /// RowCrowdOffset need at least StandRows entries.
        /// </summary>
        private static readonly int[] RowBrightness = { 224, 224, 208, 208, 192, 192, 176, 176, 160, 160, 144, 144, 128, 128, 112, 112 };
        /// <summary>
        /// A texel shift added to each row's u, so that neighbouring rows start at different points
        /// of the crowd texture.
        /// </summary>
        private static readonly int[] RowCrowdOffset = { 0, 23, 41, 9, 55, 30, 14, 47, 3, 36, 19, 60, 27, 50, 6, 39 };
        /// <summary>
        /// Indexed by a running piece counter that wraps every 20. A 1 here makes that piece show
        /// the other crowd texture of its pair, so the pieces do not all animate in step.
        /// </summary>
        private static readonly int[] SegmentPhase = { 0, 1, 1, 0, 1, 0, 0, 1, 0, 1, 1, 0, 1, 0, 1, 1, 0, 0, 1, 0 };

        private static readonly Color32 LineColor = Dunk98Texture.Rgb(248, 246, 238);
        private static readonly Color32 RimColor = Dunk98Texture.Rgb(236, 96, 28);
        private static readonly Color32 NetColor = Dunk98Texture.Rgb(244, 244, 240);
        private static readonly Color32 GlassColor = Dunk98Texture.Rgb(200, 220, 232);
        private static readonly Color32 FrameColor = Dunk98Texture.Rgb(250, 250, 250);
        private static readonly Color32 SteelColor = Dunk98Texture.Rgb(128, 132, 140);

        // Eighteen by fifteen tiles of one continuous floor.
        private static readonly float[] FloorX = { -19.4f, -16.1f, -14f, -12f, -10f, -8f, -6f, -4f, -2f, 0f, 2f, 4f, 6f, 8f, 10f, 12f, 14f, 16.1f, 19.4f };
        /// <summary>
        /// 19 x edges and 16 z edges give 18 × 15 tiles. Edges fall exactly at ±14 and ±7.5, so
        /// every tile lies wholly inside or wholly outside the court, which BuildFloor's inPlay
        /// test relies on.
        /// </summary>
        private static readonly float[] FloorZ = { -12f, -9.75f, -7.5f, -6f, -4.5f, -3f, -1.5f, 0f, 1.5f, 3f, 4.5f, 6f, 7.5f, 8.55f, 9.6f, 10.2f };

        /// <summary>
        /// floor and paint are drawn by DrawBackground, solid and crowd by DrawStructures, and
        /// glass by DrawHoops.
        /// </summary>
        private readonly Dunk98Mesh floor = new Dunk98Mesh();
        private readonly Dunk98Mesh paint = new Dunk98Mesh();
        private readonly Dunk98Mesh solid = new Dunk98Mesh();
        /// <summary>
        /// One crowd mesh per animation frame, built by the same BuildStands pass with frame 0 and
        /// 1.
        /// </summary>
        private readonly Dunk98Mesh[] crowd = { new Dunk98Mesh(), new Dunk98Mesh() };
        private readonly Dunk98Mesh glass = new Dunk98Mesh();

        // Ground lines are collected as plain segments because they are drawn
        // on top of the floor rather than by any structure's depth.
        private Dunk98Vec3[] lineA = new Dunk98Vec3[64];
        /// <summary>
        /// Parallel arrays: entry i is a segment from lineA[i] to lineB[i], with lineAxis[i] as its
        /// width direction on the floor. Only the first lineCount entries are valid, and AddLine
        /// doubles all three when they are full.
        /// </summary>
        private Dunk98Vec3[] lineB = new Dunk98Vec3[64];
        private Dunk98Vec3[] lineAxis = new Dunk98Vec3[64];
        private int lineCount;

        /// <summary>
        /// Indexed side × NetFrameCount + frame, with side 0 for −x and 1 for +x. Each entry holds
        /// the 48 segment endpoints of one net shape.
        /// </summary>
        private readonly Dunk98Vec3[][] netA = new Dunk98Vec3[6][];
        private readonly Dunk98Vec3[][] netB = new Dunk98Vec3[6][];
        /// <summary>
        /// 16 points around each rim, joined in a closed loop by DrawHoops.
        /// </summary>
        private readonly Dunk98Vec3[][] rimPoints = new Dunk98Vec3[2][];

        public Dunk98Arena(Color32 homeTrim)
        {
            // Textures must exist first, because every Build step below reads it.
            Textures = new Dunk98ArenaTextures(homeTrim);
            BuildFloor();
            BuildPaint();
            BuildLines();
            BuildBoardsAndTable();
            // The crowd is built twice, once per animation frame, with identical geometry and only
            // the textures switched.
            for (var f = 0; f < 2; f += 1) BuildStands(crowd[f], f);
            BuildStandStructure();
            BuildHoopStructures(homeTrim);
            BuildNets();
        }

        /// <summary>
        /// Takes side as −1 or +1, unlike the 0/1 indices DrawHoops uses. For example, side 1 gives
        /// (12.425, 3.05, 0).
        /// </summary>
        public static Dunk98Vec3 RimCentre(int side)
        {
            return new Dunk98Vec3(side * RimX, RimHeight, 0f);
        }

        // Whatever is underneath the sprites: floor, paint and the white lines.
        public void DrawBackground(Dunk98Raster raster)
        {
            // Floor first, then paint over it, then the white lines last, all with the identity
            // transform because the arena does not move.
            Dunk98Mesh.Draw(raster, floor, Dunk98Xform.Identity);
            Dunk98Mesh.Draw(raster, paint, Dunk98Xform.Identity);
            for (var f = 0; f < lineCount; f += 1)
                raster.Line3D(lineA[f], lineB[f], LineWidth, lineAxis[f], LineColor, 0);
        }

        // Boards and tables, hoops apart, then the crowd for this frame.
        public void DrawStructures(Dunk98Raster raster, int crowdFrame)
        {
            Dunk98Mesh.Draw(raster, solid, Dunk98Xform.Identity);
            // Only the low bit of crowdFrame is used, so any counter works: even values show
            // crowd[0] and odd values show crowd[1].
            Dunk98Mesh.Draw(raster, crowd[crowdFrame & 1], Dunk98Xform.Identity);
        }

        // Nets, rims and the arm to each board, then the glass and the board frames.
        public void DrawHoops(Dunk98Raster raster, int netFrameLeft, int netFrameRight)
        {
            for (var side = 0; side < 2; ++side)
            {
                var frame = side == 0 ? netFrameLeft : netFrameRight;
                // A bad frame index does not throw; it shows frame 0.
                if (frame < 0 || frame >= NetFrameCount) frame = 0;
                // For example, the right hoop (side 1) at frame 2 reads entry 1 × 3 + 2 = 5.
                var a = netA[(side * NetFrameCount) + frame];
                var b = netB[(side * NetFrameCount) + frame];

                for (var f = 0; f < a.Length; ++f)
                    raster.Line3D(a[f], b[f], 0.02f, Dunk98Vec3.Zero, NetColor, 1);

                var points = rimPoints[side];
                // The modulo closes the loop: point 15 joins back to point 0.
                for (var f = 0; f < points.Length; ++f)
                    raster.Line3D(points[f], points[(f + 1) % points.Length], 0.04f, Dunk98Vec3.Zero, RimColor, 3);
                var sign = side == 0 ? -1f : 1f;
                // The rim's support arm runs from the board face at 12.8 to the back edge of the
                // rim at 12.65, at rim height.
                raster.Line3D(new Dunk98Vec3(sign * BoardFaceX, RimHeight, 0f), new Dunk98Vec3(sign * (RimX + RimRadius), RimHeight, 0f), 0.05f, Dunk98Vec3.Zero, RimColor, 3);
            }

            // The glass goes after both hoops' nets and rims, and the frame lines go after the
            // glass.
            Dunk98Mesh.Draw(raster, glass, Dunk98Xform.Identity);
            for (var side = 0; side < 2; ++side) DrawBoardFrame(raster, side == 0 ? -1f : 1f);
        }

        /// <summary>
        /// s is −1 or +1. The frame sits at 12.79, 1 cm on the court side of the glass at 12.8. It
        /// draws the 1.8 m × 1.05 m board outline (y 2.9 to 3.95) and a 0.59 m wide inner box from
        /// rim height up to 3.5 m.
        /// </summary>
        private static void DrawBoardFrame(Dunk98Raster raster, float s)
        {
            const float offset = 12.79f;
            var width = 0.05f;
            var face = 1;
            raster.Line3D(new Dunk98Vec3(s * offset, 2.9f, -0.9f), new Dunk98Vec3(s * offset, 2.9f, 0.9f), width, Dunk98Vec3.Zero, FrameColor, face);
            raster.Line3D(new Dunk98Vec3(s * offset, 3.95f, -0.9f), new Dunk98Vec3(s * offset, 3.95f, 0.9f), width, Dunk98Vec3.Zero, FrameColor, face);
            raster.Line3D(new Dunk98Vec3(s * offset, 2.9f, -0.9f), new Dunk98Vec3(s * offset, 3.95f, -0.9f), width, Dunk98Vec3.Zero, FrameColor, face);
            raster.Line3D(new Dunk98Vec3(s * offset, 2.9f, 0.9f), new Dunk98Vec3(s * offset, 3.95f, 0.9f), width, Dunk98Vec3.Zero, FrameColor, face);
            raster.Line3D(new Dunk98Vec3(s * offset, RimHeight, -0.295f), new Dunk98Vec3(s * offset, RimHeight, 0.295f), 0.04f, Dunk98Vec3.Zero, FrameColor, face);
            raster.Line3D(new Dunk98Vec3(s * offset, 3.5f, -0.295f), new Dunk98Vec3(s * offset, 3.5f, 0.295f), 0.04f, Dunk98Vec3.Zero, FrameColor, face);
            raster.Line3D(new Dunk98Vec3(s * offset, RimHeight, -0.295f), new Dunk98Vec3(s * offset, 3.5f, -0.295f), 0.04f, Dunk98Vec3.Zero, FrameColor, face);
            raster.Line3D(new Dunk98Vec3(s * offset, RimHeight, 0.295f), new Dunk98Vec3(s * offset, 3.5f, 0.295f), 0.04f, Dunk98Vec3.Zero, FrameColor, face);
        }

        /// <summary>
        /// 16 texels per metre. The +40 keeps u and v positive for anything inside ±40 m: for
        /// example, x = −19.4 gives u 329.6. Because every tile uses the same mapping, the texture
        /// runs on across tile edges.
        /// </summary>
        private static float FloorU(float x) { return (x + 40f) * 16f; }
        private static float FloorV(float z) { return (z + 40f) * 16f; }

        private void BuildFloor()
        {
            var flags = 98;
            for (var xi = 0; xi + 1 < FloorX.Length; xi += 1)
                for (var zi = 0; zi + 1 < FloorZ.Length; zi += 1)
                {
                    var x0 = FloorX[xi];
                    var x1 = FloorX[xi + 1];
                    var z0 = FloorZ[zi];
                    var z1 = FloorZ[zi + 1];
                    // The 0.01 tolerance absorbs float error at the ±14 and ±7.5 edges. For
                    // example, the tile x −14..−12, z −7.5..−6 is court, while x −16.1..−14 is
                    // apron.
                    var inPlay = x0 >= -HalfLength - 0.01f && x1 <= HalfLength + 0.01f && z0 >= -HalfWidth - 0.01f && z1 <= HalfWidth + 0.01f;
                    AddFloorQuad(floor, x0, z0, x1, z1, inPlay ? Textures.Court : Textures.Apron, flags);
                }
        }

        /// <summary>
        /// Shared by floor and paint tiles. The point after the four corners is taken 1 m below the
        /// tile centre, so it always lies on the underside. The four corners get u/v from FloorU
        /// and FloorV.
        /// </summary>
        private static void AddFloorQuad(Dunk98Mesh mesh, float x0, float z0, float x1, float z1, Dunk98Texture texture, int flags)
        {
            mesh.AddQuadTex(
                new Dunk98Vec3(x0, 0f, z0), new Dunk98Vec3(x1, 0f, z0), new Dunk98Vec3(x1, 0f, z1), new Dunk98Vec3(x0, 0f, z1),
                new Dunk98Vec3((x0 + x1) * 0.5f, -1f, (z0 + z1) * 0.5f),
                Dunk98Texture.Rgb(255, 255, 255), texture,
                FloorU(x0), FloorV(z0), FloorU(x1), FloorV(z0), FloorU(x1), FloorV(z1), FloorU(x0), FloorV(z1), flags, 256);
        }

        // The two painted keys, and the mark in the centre circle.
        private void BuildPaint()
        {
            var flags = 96;
            for (var end = -1; end <= 1; end += 2)
            {
                // Edges at the baseline, 12, 10 and the free-throw line, crossed with the key's
                // two halves, give 3 × 2 quads per end. Min and Max order each x pair, because at
                // end −1 the outers decrease.
                var outers = new[] { end * HalfLength, end * 12f, end * 10f, end * FreeThrowX };
                var inners = new[] { -KeyHalfWidth, 0f, KeyHalfWidth };
                for (var a = 0; a + 1 < outers.Length; ++a)
                    for (var b = 0; b + 1 < inners.Length; ++b)
                    {
                        var x0 = Mathf.Min(outers[a], outers[a + 1]);
                        var x1 = Mathf.Max(outers[a], outers[a + 1]);
                        AddFloorQuad(paint, x0, inners[b], x1, inners[b + 1], Textures.Paint, flags);
                    }
            }

            // The mark is a fan of triangles inside the centre circle's line.
            var center = paint.AddVert(new Dunk98Vec3(0f, 0f, 0f));
            // The first ring vertex index is recorded before adding vertices, so the triangle loop
            // can address them relative to the mesh's existing vertices.
            var rimStart = paint.VertCount;
            for (var f = 0; f < StandRows; ++f)
            {
                var angle = f * System.Math.PI * 2.0 / StandRows;
                paint.AddVert(new Dunk98Vec3((float)System.Math.Cos(angle) * (CircleRadius - LineWidth), 0f, (float)System.Math.Sin(angle) * (CircleRadius - LineWidth)));
            }
            for (var f = 0; f < StandRows; ++f)
            {
                var a = rimStart + f;
                // The modulo joins the last ring vertex back to the first, closing the fan.
                var b = rimStart + ((f + 1) % StandRows);
                var pa = paint.Verts[a];
                var pb = paint.Verts[b];
                // The centre takes texel (32, 32), and the ring's u/v come from MarkU and MarkV.
                paint.AddTri(center, b, a, Dunk98Texture.Rgb(255, 255, 255), Textures.LeagueMark, 32f, 32f,
                    MarkU(pb.X), MarkV(pb.Z), MarkU(pa.X), MarkV(pa.Z), 80, 256);
            }
        }

        /// <summary>
        /// Maps the ring radius 1.72 to a 64-texel span centred on 32. For example, the ring point
        /// (1.72, 0, 0) maps to u 64 and v 32, and (0, 0, 1.72) to u 32 and v 0. V decreases as z
        /// grows.
        /// </summary>
        private static float MarkU(float x) { return 32f + (x / (CircleRadius - LineWidth) * 32f); }
        private static float MarkV(float z) { return 32f - (z / (CircleRadius - LineWidth) * 32f); }

        private void AddLine(Dunk98Vec3 a, Dunk98Vec3 b, Dunk98Vec3 axis)
        {
            // BuildLines adds 183 segments (33 centre segments plus 75 per end), so starting at 64
            // the arrays grow twice, to 256.
            if (lineCount == lineA.Length)
            {
                Array.Resize(ref lineA, lineCount * 2);
                Array.Resize(ref lineB, lineCount * 2);
                Array.Resize(ref lineAxis, lineCount * 2);
            }
            lineA[lineCount] = a;
            lineB[lineCount] = b;
            lineAxis[lineCount] = axis;
            lineCount += 1;
        }

        private void AddFloorLine(float x0, float z0, float x1, float z1)
        {
            var a = new Dunk98Vec3(x0, 0f, z0);
            var b = new Dunk98Vec3(x1, 0f, z1);
            var direction = (b - a).Normalized();
            // The width axis is the direction turned 90° in the floor plane. For example, a line
            // along +x gets axis (0, 0, 1).
            AddLine(a, b, new Dunk98Vec3(-direction.Z, 0f, direction.X));
        }

        /// <summary>
        /// Cuts the angle range a0..a1 into steps chords. Angles run from +x toward +z, and a1 may
        /// be smaller than a0.
        /// </summary>
        private void AddArc(float cx, float cz, float radius, double a0, double a1, int steps)
        {
            for (var f = 0; f < steps; ++f)
            {
                var angle0 = a0 + ((a1 - a0) * f / steps);
                var angle1 = a0 + ((a1 - a0) * (f + 1) / steps);
                AddFloorLine(cx + ((float)System.Math.Cos(angle0) * radius), cz + ((float)System.Math.Sin(angle0) * radius), cx + ((float)System.Math.Cos(angle1) * radius), cz + ((float)System.Math.Sin(angle1) * radius));
            }
        }

        private void AddDashedArc(float cx, float cz, float radius, double a0, double a1, int dashes, double fill)
        {
            // Each dash sits in the middle of its slot and covers fill of it. With 9 dashes over π
            // and fill 0.5, each slot is 20° and each dash 10°, drawn as 2 chords.
            var step = (a1 - a0) / dashes;
            for (var d = 0; d < dashes; ++d)
            {
                var mid = a0 + (step * (d + 0.5));
                AddArc(cx, cz, radius, mid - (step * fill * 0.5), mid + (step * fill * 0.5), 2);
            }
        }

        // Every painted ground line: sideline, halfway, centre circle, the key,
        // free throw, restricted area, and both three-point arcs.
        private void BuildLines()
        {
            AddFloorLine(-HalfLength, -HalfWidth, HalfLength, -HalfWidth);
            AddFloorLine(-HalfLength, HalfWidth, HalfLength, HalfWidth);
            AddFloorLine(-HalfLength, -HalfWidth, -HalfLength, HalfWidth);
            AddFloorLine(HalfLength, -HalfWidth, HalfLength, HalfWidth);
            AddFloorLine(0f, -HalfWidth, 0f, HalfWidth);
            AddArc(0f, 0f, CircleRadius, 0, System.Math.PI * 2.0, 28);

            for (var end = -1; end <= 1; end += 2)
            {
                var endX = end * HalfLength;
                var freeX = end * FreeThrowX;
                AddFloorLine(endX, -KeyHalfWidth, freeX, -KeyHalfWidth);
                AddFloorLine(endX, KeyHalfWidth, freeX, KeyHalfWidth);
                AddFloorLine(freeX, -KeyHalfWidth, freeX, KeyHalfWidth);
                // The free-throw semicircle is solid up top and dashed underneath.
                var facing = end > 0 ? System.Math.PI : 0.0;
                AddArc(freeX, 0f, CircleRadius, facing - (System.Math.PI / 2.0), facing + (System.Math.PI / 2.0), 12);
                AddDashedArc(freeX, 0f, CircleRadius, facing + (System.Math.PI / 2.0), facing + (System.Math.PI * 1.5), 9, 0.5);

                // Three-point line: straight in the corners, then the arc around the rim.
                var r = end * RimX;
                // √(6.75² − 6.6²) = √2.0025 ≈ 1.415, so at end +1 the corner lines stop at x ≈
                // 12.425 − 1.415 = 11.01.
                var sideDepth = Mathf.Sqrt(ThreeRadius * ThreeRadius - ThreeCornerZ * ThreeCornerZ);
                var toward = r - (end * sideDepth);
                AddFloorLine(endX, -ThreeCornerZ, toward, -ThreeCornerZ);
                AddFloorLine(endX, ThreeCornerZ, toward, ThreeCornerZ);
                // At end +1 these come to about 102° and −102°. Adding 2π to the second gives
                // 102°..258°, so the arc passes through 180° toward the court rather than going
                // behind the rim. At end −1 the range −78°..78° already passes through 0.
                var toLeft = System.Math.Atan2(ThreeCornerZ, -end * sideDepth);
                var toRight = System.Math.Atan2(-ThreeCornerZ, -end * sideDepth);
                if (end > 0) AddArc(r, 0f, ThreeRadius, toLeft, toRight + System.Math.PI * 2.0, 30);
                else AddArc(r, 0f, ThreeRadius, toRight, toLeft, 30);
                // The restricted-area semicircle has a 1.25 m radius about the rim centre and
                // faces the court, like the free-throw arc.
                AddArc(r, 0f, 1.25f, facing - (System.Math.PI / 2.0), facing + (System.Math.PI / 2.0), 10);
            }
        }

        // Advertising boards along the far side and both ends, then the
        // scorer's table.
        private void BuildBoardsAndTable()
        {
            var boards = new[] { 1, 2, 3 };
            var centres = new[] { -18f, 3.6f, 10.799999f };
            for (var f = 0; f < boards.Length; ++f)
            {
                var texture = Textures.Boards[boards[f]];
                // One texel spans 5.625 cm of board, so a 128-texel-wide board would be 7.2 m long
                // and be split into 2 pieces by AddBoard.
                var length = texture.Width * 0.05625f;
                var c = centres[f];
                AddBoard(new Dunk98Vec3(c, 0f, FarBoardZ), new Dunk98Vec3(1f, 0f, 0f), length, 0.9f, texture, texture.Width);
            }

            for (var end = -1; end <= 1; end += 2)
            {
                // End +1 walks from z 9.6 toward −10, and end −1 walks the other way, so each end
                // run covers 19.6 m. The loop stops once less than 5 cm remains or both textures
                // are used.
                var outer = end > 0 ? FarBoardZ : -10f;
                var inner = end > 0 ? -10f : FarBoardZ;
                var out_ = end > 0 ? -1f : 1f;
                var boards2 = new[] { 4, 0 };
                var z = outer;
                for (var f = 0; f < boards2.Length && ((inner - z) * out_) > 0.05f; ++f)
                {
                    var texture = Textures.Boards[boards2[f]];
                    var remaining = (inner - z) * out_;
                    // The last board is cut to the remaining length, and its texel span is cut
                    // with it, so the texture is trimmed rather than stretched.
                    var length = Mathf.Min(texture.Width * 0.05625f, remaining);
                    var texels = length / 0.05625f;
                    AddBoard(new Dunk98Vec3(end * EndBoardX, 0f, z), new Dunk98Vec3(0f, 0f, out_), length, 0.9f, texture, texels);
                    z += length * out_;
                }
            }

            var front = Textures.TableFront;
            // The table front is a 7.2 m board at z 8.3, centred on the halfway line.
            AddBoard(new Dunk98Vec3(-3.6f, 0f, 8.3f), new Dunk98Vec3(1f, 0f, 0f), 7.2f, 0.9f, front, front.Width);
            var tableTop = Dunk98Texture.Rgb(52, 54, 66);
            var tableFace = Dunk98Texture.Rgb(24, 26, 44);
            solid.AddBox(new Dunk98Vec3(-3.6f, 0.84f, 8.3f), new Dunk98Vec3(3.6f, 0.9f, 9.1f), new Color32[] { tableFace, tableFace, Dunk98Texture.Clear, tableTop, Dunk98Texture.Clear, Dunk98Texture.Clear }, 7);
            // The table body starts a hair behind the 8.3 front board, so its front face sits just
            // behind the board rather than in the same plane. Faces given Clear in the colour
            // array are presumably left out.
            solid.AddBox(new Dunk98Vec3(-3.6f, 0f, 8.320001f), new Dunk98Vec3(3.6f, 0.84f, 9.1f), new Color32[] { tableFace, tableFace, Dunk98Texture.Clear, Dunk98Texture.Clear, Dunk98Texture.Clear, Dunk98Texture.Clear }, 7);
        }

        // One board run, cut into pieces of at most 3.6 m, with a dark top edge.
        private void AddBoard(Dunk98Vec3 start, Dunk98Vec3 along, float length, float height, Dunk98Texture texture, float texels)
        {
            // Ceil with a floor of 1. For example, length 5 gives 2 pieces of 2.5 m, and any
            // length up to 3.6 gives 1.
            var pieces = Math.Max(1, (int)Math.Ceiling(length / 3.6f));
            var normal = new Dunk98Vec3(-along.Z, 0f, along.X);
            var centre2 = start + (along * (length * 0.5f));
            var awayFromCentre = new Dunk98Vec3(-centre2.X, 0f, -centre2.Z).Normalized();
            // −centre2 points from the board toward the origin, so after this test the normal
            // faces the court. For a far board at z 9.6 the normal becomes (0, 0, −1).
            if (Dunk98Vec3.Dot(normal, awayFromCentre) < 0f) normal = -normal;

            // The reference point ends up 2 m behind the board (away from the court) at half
            // height.
            var shade = centre2 - (normal * 2f) + new Dunk98Vec3(0f, height * 0.5f, 0f);
            var flags = 87;
            for (var f = 0; f < pieces; ++f)
            {
                var t0 = f / (float)pieces;
                var t1 = (f + 1) / (float)pieces;
                var a = start + (along * (length * t0));
                var b = start + (along * (length * t1));
                var top = new Dunk98Vec3(0f, height, 0f);
                var u0 = texels * t0;
                var u1 = texels * t1;
                // u runs linearly over the texel span. v goes from 15.99 at the bottom edge to 0
                // at the top.
                solid.AddQuadTex(a, b, b + top, a + top, shade,
                    Dunk98Texture.Rgb(255, 255, 255), texture, u0, 15.99f, u1, 15.99f, u1, 0f, u0, 0f, flags, 256);
            }

            // The board's own shadow side, which is what gives it its depth.
            var sideOut = -normal * 0.12f;
            var up = new Dunk98Vec3(0f, height, 0f);
            solid.AddQuad(start + up, start + (along * length) + up, start + (along * length) + up + sideOut, start + up + sideOut, start + up + (sideOut * 0.5f) - new Dunk98Vec3(0f, 1f, 0f), Dunk98Texture.Rgb(30, 30, 40), 7);
        }

        // Tiered crowd along the far side and both ends.
        private void BuildStands(Dunk98Mesh mesh, int frame)
        {
            // The piece counter is passed by ref through all three runs, so the SegmentPhase
            // pattern continues around the corners. Each frame's pass restarts it at 0, so piece k
            // gets the same phase in both meshes.
            var segment = 0;
            var across = 33f;
            AddCrowd(mesh, frame, -across, across,
                (along, depth, height) => new Dunk98Vec3(along, height, FarStandZ + depth),
                new Dunk98Vec3(0f, 0f, 1f), ref segment);
            AddCrowd(mesh, frame, NearApronZ, FarStandZ,
                (along, depth, height) => new Dunk98Vec3(EndStandX + depth, height, along),
                new Dunk98Vec3(1f, 0f, 0f), ref segment);
            AddCrowd(mesh, frame, NearApronZ, FarStandZ,
                (along, depth, height) => new Dunk98Vec3(-EndStandX - depth, height, along),
                new Dunk98Vec3(-1f, 0f, 0f), ref segment);
        }

        /// <summary>
        /// Seat blocks are 6.4 m long with 1.1 m aisles, a 7.5 m period.
        /// </summary>
        private const float BlockLength = 0.4f * 16f;
        private const float AisleWidth = 1.1f;

        private static bool IsAisle(float along)
        {
            var period = BlockLength + AisleWidth;
            // The half-block shift centres a block on along = 0. For example, 0 folds to 3.2
            // (seats), 3.5 folds to 6.7 (aisle), and −3.5 folds to −0.3 + 7.5 = 7.2 (aisle), so
            // aisles fall at ±(3.2..4.3) and repeat every 7.5 m.
            var folded = (along + (BlockLength * 0.5f)) % period;
            if (folded < 0f) folded += period;
            return folded >= BlockLength;
        }

        /// <summary>
        /// Returns where a piece starting at a ends: at the next block or aisle boundary, capped at
        /// a + max and at to.
        /// </summary>
        private static float PieceEnd(float a, float to, float max)
        {
            var period = BlockLength + AisleWidth;
            var folded = (a + (BlockLength * 0.5f)) % period;
            if (folded < 0f) folded += period;
            // Snaps values within 1 mm of a boundary onto it, so float error cannot yield a
            // zero-length piece. For example, starting at 3.2, folded 6.4 snaps to BlockLength and
            // the piece ends at the aisle's far edge, 4.3.
            if (period - folded < 0.001f) folded = 0f;
            else if (Math.Abs(folded - BlockLength) < 0.001f) folded = BlockLength;
            var boundary = folded < BlockLength ? a + (BlockLength - folded) : a + (period - folded);
            var pieceTo = Math.Min(Math.Min(a + max, boundary), to);
            // If the boundary sits at a anyway, it falls back to a plain cap so the caller's loop
            // still moves forward.
            return pieceTo > a + 0.001f ? pieceTo : Math.Min(a + max, to);
        }

        private delegate Dunk98Vec3 StandPoint(float along, float depth, float height);

        /// <summary>
        /// point maps (along the run, depth back, height up) to world space for one stand, and away
        /// is that stand's outward direction.
        /// </summary>
        private void AddCrowd(Dunk98Mesh mesh, int frame, float from, float to, StandPoint point, Dunk98Vec3 away, ref int segment)
        {
            var flags = 71;
            for (var row = 0; row < StandRows; ++row)
            {
                var height = 0.5f + (row * RowRise);
                // Each crowd strip is set 0.35 m back onto its row's walkway (n × 0.85 to (n + 1)
                // × 0.85) and stands 1.1 m tall from the walkway height.
                var depth = (row * RowDepth) + 0.35f;
                var line = (row & 1) == 0 ? Textures.CrowdA : Textures.CrowdB;
                var shift = RowCrowdOffset[row];
                var along = from;
                while (along < to - 0.01f)
                {
                    var pieceTo = PieceEnd(along, to, 4.4f);
                    // Aisle pieces are skipped before the counter increments, so aisles do not
                    // shift the phase pattern.
                    if (IsAisle((along + pieceTo) * 0.5f)) { along = pieceTo; continue; }

                    var phase = SegmentPhase[segment % SegmentPhase.Length];
                    segment += 1;
                    // CrowdA and CrowdB are pairs. (frame + phase) & 1 means pieces with phase 1
                    // show the other member, and each frame swaps them all.
                    var texture = line[(frame + phase) & 1];
                    var a = point(along, depth, height);
                    var b = point(pieceTo, depth, height);
                    var c = point(pieceTo, depth, height + CrowdHeight);
                    var d = point(along, depth, height + CrowdHeight);
                    // The +100 keeps u positive for any along down to −100, and u continues across
                    // pieces within a row.
                    var u0 = ((along + 100f) * CrowdTexelsPerMetre) + shift;
                    var u1 = ((pieceTo + 100f) * CrowdTexelsPerMetre) + shift;
                    mesh.AddQuadTex(a, b, c, d, a + away, Dunk98Texture.Rgb(255, 255, 255), texture, u0, 15.99f, u1, 15.99f, u1, 0f, u0, 0f, flags, RowBrightness[row]);
                    along = pieceTo;
                }
            }
        }

        // The structure under and behind the crowd: risers, walkways and a
        // back wall.
        private void BuildStandStructure()
        {
            // The same three runs and point mappings as BuildStands, so the risers line up under
            // the crowd.
            var across = 33f;
            AddRisers(-across, across,
                (along, depth, height) => new Dunk98Vec3(along, height, FarStandZ + depth),
                new Dunk98Vec3(0f, 0f, 1f));
            AddRisers(NearApronZ, FarStandZ,
                (along, depth, height) => new Dunk98Vec3(EndStandX + depth, height, along),
                new Dunk98Vec3(1f, 0f, 0f));
            AddRisers(NearApronZ, FarStandZ,
                (along, depth, height) => new Dunk98Vec3(-EndStandX - depth, height, along),
                new Dunk98Vec3(-1f, 0f, 0f));
        }

        // The risers anchor the crowd: every row gets a front face down to the
        // one in front and a walkway top, so the rows read as steps in shade
        // rather than a cliff that never comes down.
        private void AddRisers(float from, float to, StandPoint point, Dunk98Vec3 away)
        {
            var edge = Dunk98Texture.Rgb(40, 42, 78);
            var edgeShade = Dunk98Texture.Rgb(58, 60, 100);
            var walkway = Dunk98Texture.Rgb(92, 92, 104);
            var walkwayAisle = Dunk98Texture.Rgb(132, 132, 144);
            var flags = 7;
            for (var row = 0; row < StandRows; ++row)
            {
                var height = 0.5f + (row * RowRise);
                var depth = row * RowDepth;
                var shade = RowBrightness[row];
                var along = from;
                while (along < to - 0.01f)
                {
                    var pieceTo = PieceEnd(along, to, 6f);
                    var isAisle = IsAisle((along + pieceTo) * 0.5f);
                    var topColor = isAisle ? walkwayAisle : edgeShade;
                    var faceColor = isAisle ? walkway : edge;

                    // The riser face rises from the previous row's height (ground for row 0, since
                    // 0.5 − 0.5 = 0) to this row's height, at the row's front edge.
                    var a0 = point(along, depth, height - (row == 0 ? 0.5f : RowRise));
                    var b0 = point(pieceTo, depth, height - (row == 0 ? 0.5f : RowRise));
                    var c0 = point(pieceTo, depth, height);
                    var d0 = point(along, depth, height);
                    solid.AddQuadTex(a0, b0, c0, d0, a0 + away, faceColor, null, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, flags, shade);

                    var a1 = point(along, depth, height);
                    var b1 = point(pieceTo, depth, height);
                    // The walkway top reaches one row deep, up to the next riser's front edge.
                    var c1 = point(pieceTo, depth + RowDepth, height);
                    var d1 = point(along, depth + RowDepth, height);
                    // The reference point here is 1 m below the walkway, where the riser face uses
                    // a point outward along away.
                    solid.AddQuadTex(a1, b1, c1, d1, a1 - new Dunk98Vec3(0f, 1f, 0f), topColor, null, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, flags, shade);

                    along = pieceTo;
                }
            }

            // The back wall behind the top row.
            var top = StandRows * RowDepth;
            // The top row's walkway sits at 0.5 + 15 × 0.42 = 6.8 m, and row 16 would start at 16
            // × 0.85 = 13.6 m back, so the 4 m wall rises from the top of the stands.
            var wall = 6.7999997f;
            var texelsPerMetre = 8f;
            // 6 m strips with the last one cut at to. Eight texels per metre, with the same +100
            // offset as the crowd.
            for (var a = from; a < to - 0.01f; a += 6f)
            {
                var b = Math.Min(a + 6f, to);
                var p00 = point(a, top, wall);
                var p10 = point(b, top, wall);
                var p11 = point(b, top, wall + 4f);
                var p01 = point(a, top, wall + 4f);
                var u0 = (a + 100f) * texelsPerMetre;
                var u1 = (b + 100f) * texelsPerMetre;
                solid.AddQuadTex(p00, p10, p11, p01, p00 + away, Dunk98Texture.Rgb(255, 255, 255), Textures.BackWall, u0, 15.99f, u1, 15.99f, u1, 0f, u0, 0f, 71, 256);
            }
        }

        // Base, pole, arm, backboard and rim support, in steel, with the home
        // team's colour on the strip under the board.
        private void BuildHoopStructures(Color32 homeTrim)
        {
            var steel = Dunk98Texture.Rgb(32, 38, 84);
            var steelShade = Dunk98Texture.Rgb(46, 54, 112);
            var flags = 7;
            // side −1 and +1 mirror each part across centre court. Box and BoxMax reorder the
            // mirrored corners.
            for (var side = -1; side <= 1; side += 2)
            {
                // The base behind the hoop, which the pole stands on.
                solid.AddBox(Box(side * 15.4f, side * 17f, 0f, 1f, -0.7f, 0.7f), BoxMax(side * 15.4f, side * 17f, 0f, 1f, -0.7f, 0.7f),
                    new Color32[] { steel, steel, steel, steelShade, steel, steel }, flags);
                // Pole, arm and board.
                solid.AddBox(Box(side * 15.95f, side * 16.35f, 1f, 3.45f, -0.16f, 0.16f), BoxMax(side * 15.95f, side * 16.35f, 1f, 3.45f, -0.16f, 0.16f), Dunk98Mesh.Faces(SteelColor), flags);
                // A short wider sleeve round the foot of the pole, 1 to 2 m up.
                solid.AddBox(Box(side * 15.9f, side * 16.4f, 1f, 2f, -0.2f, 0.2f), BoxMax(side * 15.9f, side * 16.4f, 1f, 2f, -0.2f, 0.2f), Dunk98Mesh.Faces(steel), flags);
                // The overhead arm runs from just behind the board at 12.86 back to the pole at
                // 16.35, 3.25 to 3.45 m up.
                solid.AddBox(Box(side * 12.860001f, side * 16.35f, 3.25f, 3.45f, -0.1f, 0.1f), BoxMax(side * 12.860001f, side * 16.35f, 3.25f, 3.45f, -0.1f, 0.1f), Dunk98Mesh.Faces(SteelColor), flags);
                // A diagonal brace from the pole at 2.1 m up to the arm at 3.27 m.
                AddBeam(solid, new Dunk98Vec3(side * 16f, 2.1f, 0f), new Dunk98Vec3(side * 14.4f, 3.27f, 0f), 0.07f, SteelColor);

                // The backboard, 1.8 m wide and 1.05 m high, with the glass
                // standing at its face.
                solid.AddBox(Box(side * 12.820001f, side * 12.860001f, 2.9f, 3.95f, -0.9f, 0.9f), BoxMax(side * 12.820001f, side * 12.860001f, 2.9f, 3.95f, -0.9f, 0.9f),
                    new Color32[] { Dunk98Texture.Clear, Dunk98Texture.Clear, Dunk98Texture.Clear, Dunk98Texture.Clear, SteelColor, SteelColor }, flags);
                // The home-colour strip sits just under the board, from 2.8 to 2.9 m, and is
                // slightly wider at ±0.92.
                solid.AddBox(Box(side * 12.76f, side * 12.860001f, 2.8f, 2.9f, -0.92f, 0.92f), BoxMax(side * 12.76f, side * 12.860001f, 2.8f, 2.9f, -0.92f, 0.92f), Dunk98Mesh.Faces(homeTrim), flags);
                var face = side * BoardFaceX;
                // The glass quad is at the board face. Its reference point is 1 m behind it (face
                // + side), on the side away from the court.
                glass.AddQuad(new Dunk98Vec3(face, 2.9f, -0.9f), new Dunk98Vec3(face, 2.9f, 0.9f), new Dunk98Vec3(face, 3.95f, 0.9f), new Dunk98Vec3(face, 3.95f, -0.9f), new Dunk98Vec3(face + side, 3.4f, 0f), GlassColor, 73);
            }
        }

        private static Dunk98Vec3 Box(float x0, float x1, float y0, float y1, float z0, float z1)
        {
            // Box gives the minimum corner and BoxMax the maximum, so mirrored ranges still yield
            // a valid box. For example, side −1 turns 15.4..17 into −17..−15.4.
            return new Dunk98Vec3(Math.Min(x0, x1), Math.Min(y0, y1), Math.Min(z0, z1));
        }

        private static Dunk98Vec3 BoxMax(float x0, float x1, float y0, float y1, float z0, float z1)
        {
            return new Dunk98Vec3(Math.Max(x0, x1), Math.Max(y0, y1), Math.Max(z0, z1));
        }

        private static void AddBeam(Dunk98Mesh mesh, Dunk98Vec3 a, Dunk98Vec3 b, float half, Color32 color)
        {
            // Builds a square tube of half-width half with four side quads and no end caps. Its
            // cross-section is built from a z offset, so a and b must not differ only in z, or the
            // cross product vanishes.
            var direction = (b - a).Normalized();
            var up = new Dunk98Vec3(0f, 0f, half);
            var side = Dunk98Vec3.Cross(up, direction).Normalized() * half;
            var center = (a + b) * 0.5f;
            var outline = new[] { side + up, side - up, -side - up, -side + up };
            var flags = 7;
            for (var f = 0; f < 4; ++f)
            {
                var o0 = outline[f];
                var o1 = outline[(f + 1) % 4];
                // The beam centre is the reference point for all four sides.
                mesh.AddQuad(a + o0, b + o0, b + o1, a + o1, center, color, flags);
            }
        }

        private void BuildNets()
        {
            // Per net frame: the radius and drop of the knot ring, then of the bottom ring. Frame
            // 1 hangs deepest (0.53 m) and frame 2 shortest (0.35 m).
            var ringHalf = new[] { 0.19f, 0.215f, 0.17f };
            var dropHalf = new[] { 0.2f, 0.27f, 0.16f };
            var ringFull = new[] { 0.125f, 0.15f, 0.14f };
            var dropFull = new[] { 0.42f, 0.53f, 0.35f };
            // Only frame 2 shifts its lower net: 3.5 cm toward centre court at the bottom ring,
            // half that at the knots.
            var inset = new[] { 0f, 0f, 0.035f };

            for (var side = 0; side < 2; ++side)
            {
                var sign = side == 0 ? -1f : 1f;
                var centre = new Dunk98Vec3(sign * RimX, RimHeight, 0f);

                var r = new Dunk98Vec3[StandRows];
                for (var f = 0; f < r.Length; ++f)
                {
                    var angle = f * System.Math.PI * 2.0 / r.Length;
                    r[f] = centre + new Dunk98Vec3((float)System.Math.Cos(angle) * RimRadius, 0f, (float)System.Math.Sin(angle) * RimRadius);
                }
                rimPoints[side] = r;

                for (var frame = 0; frame < NetFrameCount; ++frame)
                {
                    var a = new Dunk98Vec3[48];
                    var b = new Dunk98Vec3[48];
                    var shift = new Dunk98Vec3(-sign * inset[frame], 0f, 0f);
                    // Twelve strands. From rim points f and f + 1, two segments meet at a knot
                    // half a step round and partly down, and two more run from that knot to
                    // bottom-ring points f and f + 1, giving 4 × 12 = 48 segments.
                    for (var f = 0; f < 12; ++f)
                    {
                        // The net hangs from 12 points on the rim circle, while the rim itself is
                        // drawn with 16.
                        var first = Ring(centre, RimRadius, 0f, f, 12, 0f);
                        var second = Ring(centre, RimRadius, 0f, f + 1, 12, 0f);
                        var top = Ring(centre, ringHalf[frame], -dropHalf[frame], f, 12, 0.5f) + (shift * 0.5f);
                        var bottom = Ring(centre, ringFull[frame], -dropFull[frame], f, 12, 0f) + shift;
                        var bn = Ring(centre, ringFull[frame], -dropFull[frame], f + 1, 12, 0f) + shift;
                        a[(f * 4) + 0] = first; b[(f * 4) + 0] = top;
                        a[(f * 4) + 1] = second; b[(f * 4) + 1] = top;
                        a[(f * 4) + 2] = top; b[(f * 4) + 2] = bottom;
                        a[(f * 4) + 3] = top; b[(f * 4) + 3] = bn;
                    }
                    netA[(side * NetFrameCount) + frame] = a;
                    netB[(side * NetFrameCount) + frame] = b;
                }
            }
        }

        private static Dunk98Vec3 Ring(Dunk98Vec3 centre, float radius, float drop, int i, int count, float half)
        {
            // half offsets the angle by half a step, placing knots between strands. A drop below
            // zero lowers the point. Index count gives angle 2π, so i + 1 at the last strand wraps
            // to point 0.
            var angle = ((i + half) * System.Math.PI * 2.0) / count;
            return centre + new Dunk98Vec3((float)System.Math.Cos(angle) * radius, drop, (float)System.Math.Sin(angle) * radius);
        }
    }
}
