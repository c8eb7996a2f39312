/*
 * Builds the low-poly meshes and the palette textures for three road-car models: a body lofted
 * from per-model station rings, one hexagonal tyre with a textured hub face, and a flat ground
 * shadow. Build(model) first gathers each paint's shade table and front and rear textures from
 * RpmCarPaints. It then lofts the hull and adds that model's extra panels, and every face added
 * through Quad, Tri or Cap appends its role and flag to growing scratch lists through Push. Once
 * the body is done, those lists are trimmed to Body.TriCount, giving one entry per body triangle
 * in the order faces were added. SetWheels must run before BuildWheel, because the wheel reads the
 * radius and width it stores.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    // Three low-cut road cars for the arcade driving game. Each body is
    // lofted through station rings down the car's length, one ring per
    // station with a half width and height per level.
    //
    // Every quad pushes two entries into the role and flag lists, every
    // triangle one. Flags: 71 solid body, 67 two-sided panels, 87 textured.
    internal sealed class RpmCarModel
    {
        /// <summary>
        /// Sizes the Shades, Front, Rear and RearBrake arrays and the paint loop in Build; it has
        /// to match the four paint rows each model has in RpmCarPaints.PaintTable.
        /// </summary>
        public const int Paints = 4;

        /// <summary>
        /// One role code per body triangle, copied out of roleScratch after all body geometry is
        /// added; values are RpmCarPaints role indices 0..6 or the textured codes 100 and 101.
        /// </summary>
        public int[] BodyRole;
        /// <summary>
        /// Runs parallel to BodyRole: the flag each body triangle was added with (Solid, TwoSided
        /// or Textured).
        /// </summary>
        public int[] BodyFlags;
        /// <summary>
        /// Twelve tread entries, alternating RoleTyreA and RoleTyreB per hexagon face, followed by
        /// two RoleRim entries for the hub face.
        /// </summary>
        public int[] WheelRole;
        public int[] WheelFlags;
        /// <summary>
        /// Two Solid entries, one for each triangle of the shadow's single quad.
        /// </summary>
        public int[] ShadowFlags;

        private const int Solid = 71;

        private const int TwoSided = 67;

        private const int Textured = 87;

        /// <summary>
        /// Inside point for faces oriented against the car's middle rather than a bay's own centre:
        /// every cap face and model 2's glass and metal panels.
        /// </summary>
        static readonly Dunk98Vec3 Centre = new Dunk98Vec3(0f, 0.5f, 0f);

        /// <summary>
        /// Body collects the hull and all extras, Wheel holds one tyre in wheel-local space, and
        /// Shadow holds a single ground quad.
        /// </summary>
        public readonly Dunk98Mesh Body = new Dunk98Mesh();
        public readonly Dunk98Mesh Wheel = new Dunk98Mesh();
        public readonly Dunk98Mesh Shadow = new Dunk98Mesh();

        /// <summary>
        /// Axle centres set by SetWheels in the order negative-x front, positive-x front,
        /// negative-x rear, positive-x rear; y equals the radius, so the tyre's lowest point sits
        /// at y = 0.
        /// </summary>
        public readonly Dunk98Vec3[] WheelPos = new Dunk98Vec3[4];

        /// <summary>
        /// Shades[p] is the role-by-shade colour table from RpmCarPaints.Shades, indexed role * 4 +
        /// shade.
        /// </summary>
        public readonly Color32[][] Shades = new Color32[Paints][];
        public readonly Dunk98Texture[] Front = new Dunk98Texture[Paints];
        public readonly Dunk98Texture[] Rear = new Dunk98Texture[Paints];
        /// <summary>
        /// Same layout as Rear but drawn with braking on, which brightens the lamps and adds hot
        /// centres.
        /// </summary>
        public readonly Dunk98Texture[] RearBrake = new Dunk98Texture[Paints];
        /// <summary>
        /// Two rim frames, the second with its spoke cross turned 45 degrees; the wheel mesh itself
        /// binds only frame 0.
        /// </summary>
        public readonly Dunk98Texture[] Rim = new Dunk98Texture[2];

        /// <summary>
        /// Filled by Push, with pushed counting the used entries. At the starting size of 64, model
        /// 0's body fills them exactly (25 lofted quads, 4 cap quads, 2 extra quads and 2
        /// triangles), while model 1 needs 82 and model 2 needs 72, so each forces one doubling to
        /// 128.
        /// </summary>
        int[] roleScratch = new int[64];
        int[] flagScratch = new int[64];
        int pushed;
        /// <summary>
        /// Written by SetWheels and read by BuildWheel.
        /// </summary>
        float wheelRadius;
        float wheelWidth;

        /// <summary>
        /// Counts the wheel mesh four times, once per WheelPos entry, plus the body and the shadow.
        /// </summary>
        public int TriangleCount
        {
            get
            {
                return Body.TriCount + 4 * Wheel.TriCount +
                       Shadow.TriCount;
            }
        }

        /// <summary>
        /// Models 0 and 1 pick their own tables, and any other value takes the third car's
        /// geometry. The paint loop indexes RpmCarPaints.PaintTable[model] first, though, so a
        /// model outside 0..2 throws there before any geometry is made.
        /// </summary>
        public static RpmCarModel Build(int model)
        {
            RpmCarModel c = new RpmCarModel();

            for (int p = 0; p < Paints; p++)
            {
                c.Shades[p] = RpmCarPaints.Shades(model, p);
                c.Front[p] = RpmCarPaints.Front(model, p);
                c.Rear[p] = RpmCarPaints.Rear(model, p, false);
                c.RearBrake[p] = RpmCarPaints.Rear(model, p, true);
            }

            c.Rim[0] = RpmCarPaints.Rim(0);
            c.Rim[1] = RpmCarPaints.Rim(1);

            // Each station is [z, (halfWidth, height) per level].
            // roles is [bay][level].
            float[][] st;
            // Each roles row has one entry per level: entries 0..levels-2 colour the side bands
            // between consecutive levels, and the last entry colours the top quad. Role 1 is
            // RoleGlass, so model 0's rows 1..3 put glass in the upper band or on top.
            int[][] roles;

            // These size the shadow, which is 0.10 wider than wheelHalf and 0.12 longer than
            // frontHalf on each side; for model 0 that gives half extents of 1.03 by 2.27.
            float wheelHalf;
            float frontHalf;

            if (model == 0)
            {
                // Seven numbers per station give (7 - 1) / 2 = 3 levels, and six stations give
                // five bays, matching the five roles rows.
                st = new float[][]
                {
                    new float[] { 2.15f,  0.80f, 0.20f,  0.87f, 0.42f,  0.80f, 0.54f },
                    new float[] { 1.05f,  0.88f, 0.20f,  0.93f, 0.60f,  0.84f, 0.70f },
                    new float[] { 0.15f,  0.88f, 0.20f,  0.93f, 0.64f,  0.60f, 1.08f },
                    new float[] {-0.85f,  0.88f, 0.20f,  0.93f, 0.66f,  0.58f, 1.06f },
                    new float[] {-1.70f,  0.88f, 0.20f,  0.92f, 0.68f,  0.82f, 0.78f },
                    new float[] {-2.15f,  0.84f, 0.24f,  0.90f, 0.68f,  0.80f, 0.76f },
                };

                roles = new int[][]
                {
                    new int[] { 0, 0, 0 },
                    new int[] { 0, 1, 1 },
                    new int[] { 0, 1, 0 },
                    new int[] { 0, 0, 1 },
                    new int[] { 0, 0, 0 },
                };

                c.Loft(st, roles);

                // Extra panel behind the last station (z -2.15): a paint quad and a trim quad
                // share the edge at z -2.20, and the two triangles below close the sides. All four
                // use (0, 0.80, -2.08) as their inside point.
                c.Quad(
                    new Dunk98Vec3(-0.80f, 0.77f, -1.95f),
                    new Dunk98Vec3( 0.80f, 0.77f, -1.95f),
                    new Dunk98Vec3( 0.84f, 0.87f, -2.20f),
                    new Dunk98Vec3(-0.84f, 0.87f, -2.20f),
                    new Dunk98Vec3(0f, 0.80f, -2.08f),
                    RpmCarPaints.RolePaint, Solid);

                c.Quad(
                    new Dunk98Vec3(-0.84f, 0.87f, -2.20f),
                    new Dunk98Vec3( 0.84f, 0.87f, -2.20f),
                    new Dunk98Vec3( 0.80f, 0.765f, -2.13f),
                    new Dunk98Vec3(-0.80f, 0.765f, -2.13f),
                    new Dunk98Vec3(0f, 0.80f, -2.08f),
                    RpmCarPaints.RoleTrim, Solid);

                c.Tri(
                    new Dunk98Vec3(-0.80f, 0.77f, -1.95f),
                    new Dunk98Vec3(-0.84f, 0.87f, -2.20f),
                    new Dunk98Vec3(-0.80f, 0.765f, -2.13f),
                    new Dunk98Vec3(0f, 0.80f, -2.08f),
                    RpmCarPaints.RolePaint, Solid);

                c.Tri(
                    new Dunk98Vec3(0.80f, 0.77f, -1.95f),
                    new Dunk98Vec3(0.84f, 0.87f, -2.20f),
                    new Dunk98Vec3(0.80f, 0.765f, -2.13f),
                    new Dunk98Vec3(0f, 0.80f, -2.08f),
                    RpmCarPaints.RolePaint, Solid);

                // Radius 0.32, tyre width 0.24, axles at x ±0.82, front axle at z 1.38 and rear
                // axle at z -1.36.
                c.SetWheels(0.32f, 0.24f, 0.82f, 1.38f, -1.36f);
                wheelHalf = 0.93f;
                frontHalf = 2.15f;
            }
            else if (model == 1)
            {
                // Nine numbers per station give 4 levels, so each roles row needs four entries;
                // role 2 (RoleTrim) on level 0 makes the lowest band trim on every bay.
                st = new float[][]
                {
                    new float[] { 2.30f, 0.86f, 0.26f,  0.90f, 0.40f,  0.92f, 0.62f,  0.86f, 0.72f },
                    new float[] { 0.55f, 0.90f, 0.24f,  0.94f, 0.40f,  0.96f, 0.76f,  0.88f, 0.88f },
                    new float[] {-0.25f, 0.90f, 0.24f,  0.94f, 0.40f,  0.96f, 0.80f,  0.68f, 1.36f },
                    new float[] {-1.05f, 0.90f, 0.24f,  0.94f, 0.40f,  0.96f, 0.82f,  0.66f, 1.34f },
                    new float[] {-2.05f, 0.90f, 0.24f,  0.94f, 0.40f,  0.95f, 0.84f,  0.84f, 0.98f },
                    new float[] {-2.30f, 0.88f, 0.26f,  0.92f, 0.40f,  0.94f, 0.84f,  0.86f, 1.02f },
                };

                roles = new int[][]
                {
                    new int[] { 2, 0, 0, 0 },
                    new int[] { 2, 0, 1, 1 },
                    new int[] { 2, 0, 1, 0 },
                    new int[] { 2, 0, 0, 1 },
                    new int[] { 2, 0, 0, 0 },
                };

                c.Loft(st, roles);
                c.SetWheels(0.35f, 0.26f, 0.84f, 1.55f, -1.45f);
                wheelHalf = 0.96f;
                frontHalf = 2.30f;
            }
            else
            {
                // Three levels, as in model 0. The only non-paint top quad is role 3
                // (RoleInterior) on the third bay, between z 0.45 and -0.55; the glass and metal
                // panels added below lie within that z range.
                st = new float[][]
                {
                    new float[] { 2.00f, 0.72f, 0.22f,  0.78f, 0.36f,  0.58f, 0.46f },
                    new float[] { 1.30f, 0.82f, 0.20f,  0.87f, 0.48f,  0.68f, 0.60f },
                    new float[] { 0.45f, 0.82f, 0.20f,  0.86f, 0.54f,  0.64f, 0.64f },
                    new float[] {-0.55f, 0.82f, 0.20f,  0.86f, 0.54f,  0.64f, 0.62f },
                    new float[] {-1.45f, 0.82f, 0.20f,  0.88f, 0.52f,  0.68f, 0.62f },
                    new float[] {-2.00f, 0.76f, 0.24f,  0.80f, 0.46f,  0.60f, 0.54f },
                };

                roles = new int[][]
                {
                    new int[] { 0, 0, 0 },
                    new int[] { 0, 0, 0 },
                    new int[] { 0, 0, 3 },
                    new int[] { 0, 0, 0 },
                    new int[] { 0, 0, 0 },
                };

                c.Loft(st, roles);

                // Glass panel leaning from z 0.42 back to 0.28 while rising from y 0.655 to 0.90.
                c.Quad(
                    new Dunk98Vec3(-0.62f, 0.655f, 0.42f),
                    new Dunk98Vec3( 0.62f, 0.655f, 0.42f),
                    new Dunk98Vec3( 0.54f, 0.90f, 0.28f),
                    new Dunk98Vec3(-0.54f, 0.90f, 0.28f),
                    Centre, RpmCarPaints.RoleGlass, TwoSided);

                // Corners of a raised paint shape: a and b sit at z -0.55, bu and au2 are raised
                // above them, and d and dl taper back to z -1.30. cu2 is the shared inside point
                // for its two quads and two side triangles.
                Dunk98Vec3 a = new Dunk98Vec3(-0.38f, 0.62f, -0.55f);
                Dunk98Vec3 b = new Dunk98Vec3(0.38f, 0.62f, -0.55f);
                Dunk98Vec3 bu = new Dunk98Vec3(0.28f, 0.76f, -0.55f);
                Dunk98Vec3 au2 = new Dunk98Vec3(-0.28f, 0.76f, -0.55f);
                Dunk98Vec3 d = new Dunk98Vec3(0.32f, 0.62f, -1.30f);
                Dunk98Vec3 dl = new Dunk98Vec3(-0.32f, 0.62f, -1.30f);
                Dunk98Vec3 cu2 = new Dunk98Vec3(0f, 0.64f, -0.90f);
                c.Quad(a, b, bu, au2, cu2, RpmCarPaints.RolePaint, Solid);
                c.Quad(au2, bu, d, dl, cu2, RpmCarPaints.RolePaint, Solid);
                c.Tri(a, au2, dl, cu2, RpmCarPaints.RolePaint, Solid);
                c.Tri(b, bu, d, cu2, RpmCarPaints.RolePaint, Solid);

                // Three metal strips in the plane z -0.50: two uprights from y 0.62 to 1.0 at |x|
                // 0.36..0.44, then a crossbar from y 0.92 to 1.0 between them.
                c.Quad(
                    new Dunk98Vec3(-0.44f, 0.62f, -0.50f),
                    new Dunk98Vec3(-0.36f, 0.62f, -0.50f),
                    new Dunk98Vec3(-0.36f, 1.0f, -0.50f),
                    new Dunk98Vec3(-0.44f, 1.0f, -0.50f),
                    Centre, RpmCarPaints.RoleMetal, TwoSided);

                c.Quad(
                    new Dunk98Vec3(0.36f, 0.62f, -0.50f),
                    new Dunk98Vec3(0.44f, 0.62f, -0.50f),
                    new Dunk98Vec3(0.44f, 1.0f, -0.50f),
                    new Dunk98Vec3(0.36f, 1.0f, -0.50f),
                    Centre, RpmCarPaints.RoleMetal, TwoSided);

                c.Quad(
                    new Dunk98Vec3(-0.36f, 0.92f, -0.50f),
                    new Dunk98Vec3(0.36f, 0.92f, -0.50f),
                    new Dunk98Vec3(0.36f, 1.0f, -0.50f),
                    new Dunk98Vec3(-0.36f, 1.0f, -0.50f),
                    Centre, RpmCarPaints.RoleMetal, TwoSided);

                c.SetWheels(0.31f, 0.22f, 0.76f, 1.30f, -1.30f);
                wheelHalf = 0.87f;
                frontHalf = 2.00f;
            }

            // Relies on Push having run once per body triangle, in the same order the mesh added
            // them. BuildWheel and BuildShadow run afterwards with their own local lists, so they
            // leave the scratch untouched.
            c.BodyRole = Trim(c.roleScratch, c.Body.TriCount);
            c.BodyFlags = Trim(c.flagScratch, c.Body.TriCount);

            c.BuildWheel(model);
            c.BuildShadow(wheelHalf + 0.10f, frontHalf + 0.12f);
            return c;
        }

        // Lofts the hull: one quad per side per level between stations,
        // one top quad per bay, and a textured cap at each end. roles is
        // [bay][level 0..levels-1].
        void Loft(float[][] s, int[][] roles)
        {
            // Each station is z followed by one (half width, height) pair per level, so 7 numbers
            // give 3 levels and 9 give 4.
            int levels = (s[0].Length - 1) / 2;

            for (int i = 0; i + 1 < s.Length; i++)
            {
                float[] a = s[i];
                float[] b = s[i + 1];
                // Inside point for this bay: x 0, y halfway between station a's lowest and highest
                // level (a[2] and a[levels * 2]), z midway between the two stations. For model 0's
                // first bay this is (0, 0.37, 1.60).
                Dunk98Vec3 inside = new Dunk98Vec3(
                    0f, 0.5f * (a[2] + a[levels * 2]),
                    0.5f * (a[0] + b[0]));

                for (int l = 0; l + 1 < levels; l++)
                {
                    // side -1 and then +1 mirror each band across x = 0; both copies take the same
                    // inside point, which lies between them.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Quad(P(a, l, side), P(a, l + 1, side),
                             P(b, l + 1, side), P(b, l, side),
                             inside, roles[i][l], Solid);
                    }
                }

                // The top bay spans the highest level from side to side.
                int top = levels - 1;

                Quad(P(a, top, -1), P(a, top, 1), P(b, top, 1), P(b, top, -1),
                     inside, roles[i][levels - 1], Solid);
            }

            // The first station has the largest z in all three tables, so it takes the front
            // texture.
            Cap(s[0], levels, true);
            Cap(s[s.Length - 1], levels, false);
        }

        /// <summary>
        /// station[1 + 2 * level] is the half width, signed by side; station[2 + 2 * level] is the
        /// height, and station[0] is z. For example, level 1 on side -1 of model 0's first station
        /// is (-0.87, 0.42, 2.15).
        /// </summary>
        static Dunk98Vec3 P(float[] station, int level, int side)
        {
            return new Dunk98Vec3(side * station[1 + level * 2],
                                  station[2 + level * 2], station[0]);
        }

        // One textured face per level step of an end station, mapped over
        // the ring's widest extent: front texture on the first station,
        // rear texture on the last.
        void Cap(float[] st, int levels, bool front)
        {
            // Taking the widest half width lets U span exactly 0..TexW at the ring's widest level;
            // the ring needs a non-zero width, since U divides by it.
            float wMax = 0f;

            for (int l = 0; l < levels; l++)
            {
                if (st[1 + l * 2] > wMax)
                {
                    wMax = st[1 + l * 2];
                }
            }

            // Level 0 maps to the bottom texture row and the top level to row 0; yTop must differ
            // from yBottom, since V divides by their difference.
            float yBottom = st[2];
            float yTop = st[2 + (levels - 1) * 2];

            for (int k = 0; k + 1 < levels; k++)
            {
                Dunk98Vec3 a = P(st, k, -1);
                Dunk98Vec3 b = P(st, k, 1);
                Dunk98Vec3 c = P(st, k + 1, 1);
                Dunk98Vec3 d = P(st, k + 1, -1);
                // Always binds the paint-0 texture; Front and Rear for the other paints are not
                // referenced here.
                Dunk98Texture tex = front ? Front[0] : Rear[0];

                Body.AddQuadTex(
                    a, b, c, d, Centre, new Color32(255, 255, 255, 255), tex,
                    U(a, wMax, front), V(a, yBottom, yTop),
                    U(b, wMax, front), V(b, yBottom, yTop),
                    U(c, wMax, front), V(c, yBottom, yTop),
                    U(d, wMax, front), V(d, yBottom, yTop),
                    Textured, 256);

                // Pushed twice, following the convention of two entries per quad.
                Push(front ? RpmCarPaints.RoleFront :
                             RpmCarPaints.RoleRear, Textured);
                Push(front ? RpmCarPaints.RoleFront :
                             RpmCarPaints.RoleRear, Textured);
            }
        }

        // Texture is 32x16: across the ring, mirrored on the front; top of
        // the ring at row 0.
        static float U(Dunk98Vec3 p, float wMax, bool front)
        {
            // Model 0 front: wMax 0.87, so x = -0.80 gives across = 0.07 / 1.74 ≈ 0.04; mirrored
            // this becomes 0.96, and 0.96 * 32 ≈ 30.7.
            float across = (p.X + wMax) / (2f * wMax);
            return (front ? 1f - across : across) * RpmCarPaints.TexW;
        }

        static float V(Dunk98Vec3 p, float yBottom, float yTop)
        {
            // Model 0 front: yBottom 0.20, yTop 0.54, so a corner at y 0.42 maps to 0.12 / 0.34 *
            // 16 ≈ 5.6, the top level to 0 and the bottom to 16.
            return (yTop - p.Y) / (yTop - yBottom) * RpmCarPaints.TexH;
        }

        void Quad(Dunk98Vec3 a, Dunk98Vec3 b, Dunk98Vec3 c, Dunk98Vec3 d,
                  Dunk98Vec3 inside, int role, int flags)
        {
            // Every untextured body face gets this same fixed colour; only the role pushed with it
            // tells the faces apart.
            Body.AddQuad(a, b, c, d, inside,
                         new Color32(255, 0, 255, 255), flags);

            Push(role, flags);
            Push(role, flags);
        }

        void Tri(Dunk98Vec3 a, Dunk98Vec3 b, Dunk98Vec3 c, Dunk98Vec3 inside,
                 int role, int flags)
        {
            // The winding is kept when the face normal points away from the inside point and
            // swapped otherwise, so the same call works for mirrored triangles given in the same
            // corner order.
            Dunk98Vec3 n = Dunk98Vec3.Cross(b - a, c - a);
            Dunk98Vec3 mid = (a + b + c) * (1f / 3f);
            // Each triangle adds three fresh vertices, so Tri never shares vertices with
            // neighbouring faces.
            int ia = Body.AddVert(a), ib = Body.AddVert(b), ic = Body.AddVert(c);

            if (Dunk98Vec3.Dot(n, mid - inside) >= 0f)
            {
                Body.AddTri(ia, ib, ic, new Color32(255, 0, 255, 255), flags);
            }
            else
            {
                Body.AddTri(ia, ic, ib, new Color32(255, 0, 255, 255), flags);
            }

            Push(role, flags);
        }

        void Push(int role, int flags)
        {
            // Both arrays are doubled together and stay the same length, so one check on
            // roleScratch also covers flagScratch.
            if (pushed == roleScratch.Length)
            {
                System.Array.Resize(ref roleScratch, roleScratch.Length * 2);
                System.Array.Resize(ref flagScratch, flagScratch.Length * 2);
            }

            roleScratch[pushed] = role;
            flagScratch[pushed] = flags;
            pushed++;
        }

        static int[] Trim(int[] scratch, int count)
        {
            // Returns a new array of exactly count entries; Array.Copy throws if count exceeds the
            // scratch length.
            int[] a = new int[count];
            System.Array.Copy(scratch, a, count);
            return a;
        }

        void SetWheels(float radius, float width, float x,
                       float zFront, float zRear)
        {
            wheelRadius = radius;
            wheelWidth = width;
            WheelPos[0] = new Dunk98Vec3(-x, radius, zFront);
            WheelPos[1] = new Dunk98Vec3(x, radius, zFront);
            WheelPos[2] = new Dunk98Vec3(-x, radius, zRear);
            WheelPos[3] = new Dunk98Vec3(x, radius, zRear);
        }

        // One tyre with its axle along X and a textured cap on the outer
        // face. Wheel-local, centred on the axle.
        void BuildWheel(int model)
        {
            // Reads the values SetWheels stored, so the tyre is sized per model.
            float r = wheelRadius;
            float half = wheelWidth * 0.5f;
            // Room for 16 entries; only 14 are filled (12 tread, 2 cap), and Trim cuts both lists
            // to n.
            int[] role = new int[6 * 2 + 4];
            int[] flags = new int[role.Length];
            int n = 0;

            // Tread: six faces around the hexagon, alternating two tyre
            // shades.
            for (int k = 0; k < 6; k++)
            {
                // Corners sit at (k + 0.5) * 60 degrees in the y-z plane: k = 0 runs from 30 to 90
                // degrees, from (y, z) = (0.866r, 0.5r) to (0, r), and six faces close the
                // hexagon.
                double a0 = (k + 0.5) * System.Math.PI / 3.0;
                double a1 = (k + 1.5) * System.Math.PI / 3.0;
                float y0 = r * (float)System.Math.Cos(a0);
                float z0 = r * (float)System.Math.Sin(a0);
                float y1 = r * (float)System.Math.Cos(a1);
                float z1 = r * (float)System.Math.Sin(a1);

                Wheel.AddQuad(
                    new Dunk98Vec3(-half, y0, z0), new Dunk98Vec3(half, y0, z0),
                    new Dunk98Vec3(half, y1, z1), new Dunk98Vec3(-half, y1, z1),
                    Dunk98Vec3.Zero, new Color32(255, 0, 255, 255), Solid);

                // k & 1 alternates the shade, so opposite tread faces (k and k + 3) get different
                // shades.
                int r2 = (k & 1) == 0 ? RpmCarPaints.RoleTyreA :
                                        RpmCarPaints.RoleTyreB;

                role[n] = r2; flags[n++] = Solid;
                role[n] = r2; flags[n++] = Solid;
            }

            // Centre cap on the outward face.
            float cw = r * 1.04f;

            // x = half + 0.005 places the cap just outside the positive-x tread edge, and the UV
            // corners (0,0), (16,0), (16,16), (0,16) map the whole 16x16 rim frame once.
            Wheel.AddQuadTex(
                new Dunk98Vec3(half + 0.005f, cw, cw),
                new Dunk98Vec3(half + 0.005f, cw, -cw),
                new Dunk98Vec3(half + 0.005f, -cw, -cw),
                new Dunk98Vec3(half + 0.005f, -cw, cw),
                Dunk98Vec3.Zero, new Color32(255, 255, 255, 255), Rim[0],
                0f, 0f, RpmCarPaints.TexH, 0f, RpmCarPaints.TexH, RpmCarPaints.TexH,
                0f, RpmCarPaints.TexH, Textured, 256);

            role[n] = RpmCarPaints.RoleRim; flags[n++] = Textured;
            role[n] = RpmCarPaints.RoleRim; flags[n++] = Textured;

            WheelRole = Trim(role, n);
            WheelFlags = Trim(flags, n);
        }

        void BuildShadow(float hw, float hl)
        {
            // One flat quad at height 0.02 takes a single dark colour and uses (0, -1, 0), below
            // the quad, as its inside point.
            Color32 ink = new Color32(14, 18, 26, 255);

            Shadow.AddQuad(
                new Dunk98Vec3(-hw, 0.02f, hl), new Dunk98Vec3(hw, 0.02f, hl),
                new Dunk98Vec3(hw, 0.02f, -hl), new Dunk98Vec3(-hw, 0.02f, -hl),
                new Dunk98Vec3(0f, -1f, 0f), ink, Solid);

            ShadowFlags = new int[] { Solid, Solid };
        }
    }

    // The paint range of the arcade's road cars.
    internal static class RpmCarPaints
    {
        /// <summary>
        /// Counts the shaded roles 0..6; Shades allots four entries per role, 28 in all. The
        /// textured codes 100..102 lie outside this range and have no entries there.
        /// </summary>
        public const int Roles = 7;

        public const int RolePaint = 0;
        public const int RoleGlass = 1;
        public const int RoleTrim = 2;
        public const int RoleInterior = 3;
        public const int RoleTyreA = 4;
        public const int RoleTyreB = 5;
        public const int RoleMetal = 6;

        // Textured faces: front, rear and the wheel's centre cap.
        public const int RoleFront = 100;
        public const int RoleRear = 101;
        public const int RoleRim = 102;

        public const int TexW = 32;
        public const int TexH = 16;

        public static Color32[] Swatch(int model, int paint)
        {
            // Returns the table's own array rather than a copy.
            return PaintTable[model][paint];
        }

        public static Color32[] Shades(int model, int paint)
        {
            // Entry role * 4 + shade; in every ramp here shade 0 is the brightest and shade 3 the
            // darkest. Only RolePaint varies with the paint argument.
            Color32[] t = new Color32[Roles * 4];

            Put(t, RolePaint, PaintTable[model][paint]);
            Put(t, RoleGlass, Glass);
            Put(t, RoleTrim, DarkTrim);
            Put(t, RoleInterior, Interior);
            Put(t, RoleTyreA, TyreA);
            Put(t, RoleTyreB, TyreB);
            Put(t, RoleMetal, Metal);
            return t;
        }

        static void Put(Color32[] table, int role, Color32[] shades)
        {
            for (int l = 0; l < 4; l++)
            {
                // Copies exactly four shades, so each source array needs at least four entries.
                table[role * 4 + l] = shades[l];
            }
        }

        // Front face: paint over the top rows, lamps, grille and bumper,
        // different for each model.
        public static Dunk98Texture Front(int model, int paint)
        {
            // p[1] fills the face and p[0] its top two rows, while p[2] draws stripes. Later
            // FillRect calls overwrite earlier ones, so the order decides what shows, such as
            // model 0's badge at x 14..17 drawn over the paint.
            Color32[] p = PaintTable[model][paint];
            Dunk98Texture t = new Dunk98Texture(TexW, TexH);
            t.Fill(p[1]);
            t.FillRect(0, 0, TexW, 2, p[0]);

            if (model == 0)
            {
                Mirror(t, 1, 3, 7, 5, LampTeal);
                Mirror(t, 5, 5, 2, 3, LampWhite);
                Mirror(t, 1, 8, 7, 1, p[2]);
                t.FillRect(14, 5, 4, 2, Badge);
                Mirror(t, 2, 10, 4, 3, Black);
                t.FillRect(8, 10, 16, 3, Black);
                t.FillRect(0, 13, TexW, 1, p[2]);
                t.FillRect(0, 14, TexW, 2, Navy);
            }
            else if (model == 1)
            {
                Mirror(t, 1, 3, 9, 5, Black);
                Mirror(t, 2, 4, 4, 3, LampWhite);
                Mirror(t, 6, 4, 3, 3, LampTeal);
                t.FillRect(11, 4, 10, 3, Black);
                t.FillRect(0, 9, TexW, 3, Navy);
                t.FillRect(8, 12, 16, 2, Black);
                t.FillRect(0, 14, TexW, 2, p[2]);
            }
            else
            {
                Mirror(t, 3, 3, 6, 1, LampWhite);
                Mirror(t, 2, 4, 6, 1, LampWhite);
                Mirror(t, 2, 5, 5, 1, LampTeal);
                t.FillRect(11, 9, 10, 2, Black);
                t.FillRect(0, 12, TexW, 2, p[2]);
                t.FillRect(0, 14, TexW, 2, Navy);
            }

            return t;
        }

        // Rear face: tail lamps, plate and bumper. Braking brightens the
        // lamps and adds hot centres.
        public static Dunk98Texture Rear(int model, int paint, bool braking)
        {
            Color32[] p = PaintTable[model][paint];
            // The same drawing code serves both Rear variants; only the lamp colour and the hot
            // centres depend on braking.
            Color32 lamp = braking ? TailBrake : Tail;
            Dunk98Texture t = new Dunk98Texture(TexW, TexH);
            t.Fill(p[1]);
            t.FillRect(0, 0, TexW, 2, p[0]);

            if (model == 0)
            {
                t.FillRect(0, 3, TexW, 5, Black);
                Mirror(t, 1, 4, 8, 3, lamp);

                if (braking)
                {
                    Mirror(t, 2, 5, 3, 1, TailHot);
                }

                t.FillRect(12, 9, 8, 4, Navy);
                t.FillRect(0, 13, TexW, 1, p[2]);
                t.FillRect(0, 14, TexW, 2, Navy);
                Mirror(t, 4, 14, 2, 2, Black);
            }
            else if (model == 1)
            {
                // A lamp bar across x 1..30, after which Mirror overwrites its ends with amber (x
                // 1..3 and 28..30); braking then adds a hot strip over x 5..26.
                t.FillRect(1, 3, 30, 5, lamp);
                Mirror(t, 1, 3, 3, 5, Amber);

                if (braking)
                {
                    t.FillRect(5, 4, 22, 3, TailHot);
                }

                t.FillRect(0, 10, TexW, 3, Navy);
                t.FillRect(12, 10, 8, 3, Black);
                t.FillRect(0, 13, TexW, 3, p[2]);
                Mirror(t, 5, 14, 3, 2, Black);
            }
            else
            {
                Mirror(t, 2, 4, 4, 4, lamp);
                Mirror(t, 6, 4, 2, 4, Amber);

                if (braking)
                {
                    Mirror(t, 3, 5, 2, 2, TailHot);
                }

                t.FillRect(12, 6, 8, 5, Navy);
                t.FillRect(0, 13, TexW, 1, p[2]);
                t.FillRect(0, 14, TexW, 2, Navy);
                t.FillRect(5, 14, 2, 2, Black);
            }

            return t;
        }

        // Round rim: a tyre ring, a hub ring and a cross of light spokes
        // over a dark disc with a small centre. Frame 1 turns the cross by
        // 45 degrees. Outside the tyre the texture is keyed clear.
        public static Dunk98Texture Rim(int frame)
        {
            Color32 tyre = Rgb(30, 30, 36);
            Color32 hub = Rgb(84, 88, 100);
            Color32 metal = Rgb(168, 176, 188);
            Color32 spoke = Rgb(58, 60, 72);
            Color32 shade = Rgb(110, 116, 128);

            // Square, TexH by TexH; the centre 7.5 falls between pixels 7 and 8, so each ring is
            // symmetric about it.
            Dunk98Texture t = new Dunk98Texture(TexH, TexH);
            t.HasKey = true;

            for (int y = 0; y < TexH; y++)
            {
                for (int x = 0; x < TexH; x++)
                {
                    float a = x - 7.5f;
                    float b = y - 7.5f;
                    float d2 = a * a + b * b;
                    Color32 c;

                    // The thresholds are squared radii: beyond 8.2 is clear, 6 to 8.2 is tyre, 5
                    // to 6 is hub and under 1.8 is the centre shade, while 1.8 to 5 holds spokes
                    // or dark disc. Corner pixel (0,0) has d2 = 112.5, so the corners are clear.
                    if (d2 > 67.24f)
                    {
                        c = Dunk98Texture.Clear;
                    }
                    else if (d2 > 36f)
                    {
                        c = tyre;
                    }
                    else if (d2 > 25f)
                    {
                        c = hub;
                    }
                    else if (d2 < (1.8f * 1.8f))
                    {
                        c = shade;
                    }
                    else
                    {
                        // Frame 0 tests |a| < 1.5 and |b| < 1.5; frame 1 tests |a - b| and |a + b|
                        // against 1.9, which is about 1.34 perpendicular from each diagonal (1.9 /
                        // √2).
                        bool onSpoke = frame == 0
                            ? (a > -1.5f && a < 1.5f) || (b > -1.5f && b < 1.5f)
                            : (a - b > -1.9f && a - b < 1.9f) ||
                              (a + b > -1.9f && a + b < 1.9f);

                        c = onSpoke ? metal : spoke;
                    }

                    t.Set(x, y, c);
                }
            }

            return t;
        }

        static void Mirror(Dunk98Texture t, int x, int y, int w, int h, Color32 c)
        {
            t.FillRect(x, y, w, h, c);
            // The mirrored copy starts at TexW - x - w: x 1 with w 7 fills 1..7 and then 24..30.
            t.FillRect(TexW - x - w, y, w, h, c);
        }

        static Color32 Rgb(int r, int g, int b) { return new Color32((byte)r, (byte)g, (byte)b, 255); }

        static readonly Color32[] Glass = new Color32[]
        {
            Rgb(44, 48, 64), Rgb(26, 26, 34), Rgb(20, 20, 26), Rgb(14, 14, 18),
        };

        static readonly Color32[] DarkTrim = new Color32[]
        {
            Rgb(70, 72, 84), Rgb(46, 48, 58), Rgb(32, 34, 42), Rgb(20, 22, 28),
        };

        static readonly Color32[] Interior = new Color32[]
        {
            Rgb(56, 40, 48), Rgb(40, 28, 36), Rgb(28, 20, 28), Rgb(18, 14, 20),
        };

        static readonly Color32[] TyreA = new Color32[]
        {
            Rgb(54, 54, 60), Rgb(38, 38, 44), Rgb(28, 28, 32), Rgb(18, 18, 22),
        };

        static readonly Color32[] TyreB = new Color32[]
        {
            Rgb(40, 40, 46), Rgb(28, 28, 34), Rgb(20, 20, 24), Rgb(12, 12, 16),
        };

        static readonly Color32[] Metal = new Color32[]
        {
            Rgb(186, 196, 204), Rgb(140, 150, 162), Rgb(96, 104, 118), Rgb(60, 66, 80),
        };

        /// <summary>
        /// PaintTable[model][paint] is a four-shade ramp for 3 models by 4 paints; indices outside
        /// those ranges throw in Swatch, Shades, Front and Rear.
        /// </summary>
        static readonly Color32[][][] PaintTable = new Color32[][][]
        {
            new Color32[][]
            {
                new Color32[] { Rgb(255, 92, 44), Rgb(220, 32, 42), Rgb(156, 14, 48), Rgb(96, 10, 42) },
                new Color32[] { Rgb(104, 222, 212), Rgb(36, 158, 162), Rgb(20, 100, 114), Rgb(12, 58, 72) },
                new Color32[] { Rgb(236, 96, 206), Rgb(172, 40, 152), Rgb(110, 22, 106), Rgb(62, 14, 68) },
                new Color32[] { Rgb(96, 136, 232), Rgb(42, 74, 172), Rgb(26, 42, 114), Rgb(16, 22, 66) },
            },
            new Color32[][]
            {
                new Color32[] { Rgb(240, 250, 250), Rgb(200, 228, 232), Rgb(140, 176, 188), Rgb(84, 110, 126) },
                new Color32[] { Rgb(255, 176, 64), Rgb(232, 112, 28), Rgb(162, 62, 26), Rgb(98, 36, 22) },
                new Color32[] { Rgb(178, 112, 236), Rgb(116, 56, 182), Rgb(72, 32, 122), Rgb(42, 20, 74) },
                new Color32[] { Rgb(104, 222, 212), Rgb(36, 158, 162), Rgb(20, 100, 114), Rgb(12, 58, 72) },
            },
            new Color32[][]
            {
                new Color32[] { Rgb(255, 238, 112), Rgb(236, 184, 28), Rgb(176, 118, 20), Rgb(106, 68, 16) },
                new Color32[] { Rgb(96, 136, 232), Rgb(42, 74, 172), Rgb(26, 42, 114), Rgb(16, 22, 66) },
                new Color32[] { Rgb(236, 96, 206), Rgb(172, 40, 152), Rgb(110, 22, 106), Rgb(62, 14, 68) },
                new Color32[] { Rgb(255, 150, 70), Rgb(230, 84, 30), Rgb(160, 44, 26), Rgb(98, 24, 22) },
            },
        };

        /// <summary>
        /// Fixed colours shared by the front and rear textures of all three models.
        /// </summary>
        static readonly Color32 Black = Rgb(20, 20, 26);
        static readonly Color32 LampTeal = Rgb(34, 138, 136);
        static readonly Color32 LampWhite = Rgb(222, 240, 236);
        static readonly Color32 Badge = Rgb(232, 172, 22);
        static readonly Color32 Navy = Rgb(30, 32, 64);
        static readonly Color32 Tail = Rgb(150, 18, 30);
        static readonly Color32 TailBrake = Rgb(255, 72, 56);
        static readonly Color32 TailHot = Rgb(255, 196, 150);
        static readonly Color32 Amber = Rgb(200, 110, 24);
    }
}
