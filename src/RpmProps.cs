using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Prop meshes, one per haze band: a lighthouse, houses, a grandstand, a gantry over
    /// the road, street lamps, a hut, boulders and piers. Each is built from flat-shaded
    /// boxes, rings and triangles with the band colour applied per instance. The houses
    /// come in three colour variants.
    /// </summary>
    public sealed class RpmProps
    {
        public const float GantryHalfSpan = 10.8f;
        private const int BoxFlags = 7;
        private const int TriFlags = 3;
        private const int EmitFlag = 64;
        /// <summary>
        /// LitFlags is the box bits plus EmitFlag. Ring tests EmitFlag to pick halved banding, so
        /// EmitFlag must stay clear of BoxFlags' bits.
        /// </summary>
        private const int LitFlags = EmitFlag | BoxFlags;
        private readonly RpmRoadArt art;

        /// <summary>
        /// Indexed by scene kind less RpmSceneKind.FirstMesh, so every kind used here must be a mesh kind.
        /// </summary>
        public readonly Dunk98Mesh[][] Meshes = new Dunk98Mesh[8][];
        public readonly Dunk98Mesh[][] Houses = new Dunk98Mesh[3][];

        public RpmProps(RpmRoadArt art)
        {
            // art must be set before the Gantry build below, which reads art.Checker[b] for every
            // band. Checker therefore needs at least HazeBands entries.
            this.art = art;

            Meshes[RpmSceneKind.Lighthouse - RpmSceneKind.FirstMesh] = PerBand(Lighthouse);
            Meshes[RpmSceneKind.Grandstand - RpmSceneKind.FirstMesh] = PerBand(Grandstand);
            Meshes[RpmSceneKind.Gantry - RpmSceneKind.FirstMesh] = PerBand(Gantry);
            Meshes[RpmSceneKind.StreetLamp - RpmSceneKind.FirstMesh] = PerBand(StreetLamp);
            Meshes[RpmSceneKind.Hut - RpmSceneKind.FirstMesh] = PerBand(Hut);
            Meshes[RpmSceneKind.Boulder - RpmSceneKind.FirstMesh] = PerBand(Boulder);

            Houses[0] = PerBand(delegate (int b) { return House(b, RpmPalette.House, RpmPalette.Roof); });
            Houses[1] = PerBand(delegate (int b) { return House(b, RpmPalette.HouseBlue, RpmPalette.RoofDark); });
            Houses[2] = PerBand(delegate (int b) { return House(b, RpmPalette.Ice, RpmPalette.Roof); });
            // This runs after the kind slots, so slot 1 shares the first house variant's array and
            // its very mesh objects. It also replaces any assignment above whose kind value is 1.
            // Slots never assigned stay null.
            Meshes[1] = Houses[0];
        }

        static Dunk98Mesh[] PerBand(Func<int, Dunk98Mesh> build)
        {
            // Builds one independent mesh per band, in band order 0 to 3. Pier builds new arrays
            // on every call.
            Dunk98Mesh[] set = new Dunk98Mesh[RpmPalette.HazeBands];
            for (int b = 0; b < set.Length; b++) set[b] = build(b);
            return set;
        }

        // ---- pieces ---------------------------------------------------------

        /// <summary>A column standing at (0, 0) from -height to the surface.</summary>
        public Dunk98Mesh[] Pier(float height)
        {
            return PerBand(delegate (int b)
            {
                Dunk98Mesh m = new Dunk98Mesh();
                // The column is 2.4 square, running from -height up to 0. A 3.2-square collar
                // covers its top 0.6.
                Box(m, b, -1.2f, -height, -1.2f, 1.2f, 0f, 1.2f, RpmPalette.Concrete);
                Box(m, b, -1.6f, -0.6f, -1.6f, 1.6f, 0f, 1.6f, RpmPalette.ConcreteDark);
                return m;
            });
        }

        static void Box(Dunk98Mesh m, int band, float x0, float y0, float z0, float x1, float y1, float z1, Color32 c)
        {
            m.AddBox(new Dunk98Vec3(x0, y0, z0), new Dunk98Vec3(x1, y1, z1),
                Dunk98Mesh.Faces(RpmPalette.InBand(c, band)), BoxFlags);
        }

        /// <summary>A lit lamp head.</summary>
        static void Lamp(Dunk98Mesh m, int band, float x0, float y0, float z0, float x1, float y1, float z1)
        {
            // Banded at half strength only.
            Color32 lit = RpmPalette.InBand(RpmPalette.Lamp, band / 2);
            // Integer halving maps bands 0-1 to mix 0 and bands 2-3 to mix 70, so lit heads fade
            // far less than the surfaces around them.
            m.AddBox(new Dunk98Vec3(x0, y0, z0), new Dunk98Vec3(x1, y1, z1), Dunk98Mesh.Faces(lit), LitFlags);
        }

        // ---- builders ---------------------------------------------------------

        /// <summary>An open ring: a band of quads between two radii with an open centre.</summary>
        static void Ring(Dunk98Mesh m, int band, int sides, float y0, float r0, float y1, float r1, Color32 c, int flags)
        {
            // Emissive rings take the same halved band as Lamp, so a lit ring matches lit boxes at
            // the same distance.
            Color32 col = (flags & EmitFlag) != 0 ? RpmPalette.InBand(c, band / 2) : RpmPalette.InBand(c, band);
            Dunk98Vec3 centre = new Dunk98Vec3(0f, (y0 + y1) * 0.5f, 0f);
            for (int i = 0; i < sides; i++)
            {
                // Vertices sit half a step off the axes: with 8 sides they fall at 22.5°, 67.5°
                // and so on, so flat faces rather than corners point along ±x and ±z. Segment i
                // spans steps i+0.5 to i+1.5. The last one ends at 8.5 steps, which is the first
                // vertex again, closing the loop.
                double a0 = (i + 0.5) * 2.0 * Math.PI / sides;
                double a1 = (i + 1.5) * 2.0 * Math.PI / sides;
                Dunk98Vec3 lo0 = new Dunk98Vec3((float)Math.Cos(a0) * r0, y0, (float)Math.Sin(a0) * r0);
                Dunk98Vec3 lo1 = new Dunk98Vec3((float)Math.Cos(a1) * r0, y0, (float)Math.Sin(a1) * r0);
                Dunk98Vec3 hi1 = new Dunk98Vec3((float)Math.Cos(a1) * r1, y1, (float)Math.Sin(a1) * r1);
                Dunk98Vec3 hi0 = new Dunk98Vec3((float)Math.Cos(a0) * r1, y1, (float)Math.Sin(a0) * r1);
                m.AddQuad(lo0, lo1, hi1, hi0, centre, col, flags);
            }
        }

        /// <summary>A flat disc closing an open ring.</summary>
        static void Cap(Dunk98Mesh m, int band, int sides, float y, float r, Color32 c)
        {
            Color32 col = RpmPalette.InBand(c, band);
            // Every segment adds its own two rim vertices, so a cap or cone uses 1 + 2*sides
            // vertices (17 for 8 sides). No vertex is shared between faces.
            int centre = m.AddVert(new Dunk98Vec3(0f, y, 0f));
            for (int i = 0; i < sides; i++)
            {
                double a0 = (i + 0.5) * 2.0 * Math.PI / sides;
                double a1 = (i + 1.5) * 2.0 * Math.PI / sides;
                int p0 = m.AddVert(new Dunk98Vec3((float)Math.Cos(a0) * r, y, (float)Math.Sin(a0) * r));
                int p1 = m.AddVert(new Dunk98Vec3((float)Math.Cos(a1) * r, y, (float)Math.Sin(a1) * r));
                m.AddTri(centre, p1, p0, col, TriFlags);
            }
        }

        /// <summary>A cone from a height to an apex, open at its base.</summary>
        static void Cone(Dunk98Mesh m, int band, int sides, float y0, float r, float apex, Color32 c)
        {
            Color32 col = RpmPalette.InBand(c, band);
            int tip = m.AddVert(new Dunk98Vec3(0f, apex, 0f));
            for (int i = 0; i < sides; i++)
            {
                double a0 = (i + 0.5) * 2.0 * Math.PI / sides;
                double a1 = (i + 1.5) * 2.0 * Math.PI / sides;
                int p0 = m.AddVert(new Dunk98Vec3((float)Math.Cos(a0) * r, y0, (float)Math.Sin(a0) * r));
                int p1 = m.AddVert(new Dunk98Vec3((float)Math.Cos(a1) * r, y0, (float)Math.Sin(a1) * r));
                m.AddTri(p0, tip, p1, col, TriFlags);
            }
        }

        /// <summary>A lighthouse: a heavy base, a shaft of five striped rings stepping in,
        /// a lamp room with a cap, and a lit lamp head with a cone over it.</summary>
        static Dunk98Mesh Lighthouse(int b)
        {
            Dunk98Mesh m = new Dunk98Mesh();
            const int S = 8;

            // A heavy base, then the shaft.
            Ring(m, b, S, 0f, 2.4f, 1.2f, 2.4f, RpmPalette.RockDark, BoxFlags);
            Cap(m, b, S, 1.2f, 2.4f, RpmPalette.Rock);

            float r = 1.7f;
            float y = 1.2f;
            // Five 2.4-high rings run from y 1.2 to 13.2, with the radius shrinking by 0.12 each
            // time: 1.7, 1.58, 1.46, 1.34, 1.22, ending at 1.10 at the top. Even rings are Ice,
            // odd ones Hero.
            for (int ring = 0; ring < 5; ring++)
            {
                float up = 2.4f;
                float r2 = r - 0.12f;
                Ring(m, b, S, y, r, y + up, r2, ring % 2 == 0 ? RpmPalette.Ice : RpmPalette.Hero, BoxFlags);
                y = y + up;
                r = r2;
            }

            // The lamp room and its head.
            Ring(m, b, S, y, 1.9f, y + 0.35f, 1.9f, RpmPalette.Black, BoxFlags);
            // With y at 13.2, the gallery ring and this cap at 13.55, radius 1.9, close over the
            // shaft's open top. The lamp room runs to 14.8 and the cone to 15.8.
            Cap(m, b, S, y + 0.35f, 1.9f, RpmPalette.SteelDark);
            Ring(m, b, S, y + 0.35f, 1.0f, y + 1.6f, 1.0f, RpmPalette.Lamp, LitFlags);
            Cone(m, b, S, y + 1.6f, 1.25f, y + 2.6f, RpmPalette.Hero);
            return m;
        }

        /// <summary>A house with a ridge roof, lit windows and a door.</summary>
        static Dunk98Mesh House(int b, Color32 wall, Color32 roof)
        {
            Dunk98Mesh m = new Dunk98Mesh();
            // The walls fill x 0..7, y 0..4.5, z -4..4. The roof overhangs each wall by 0.3, and
            // its ridge sits 2.4 above the eaves at 6.9.
            Box(m, b, 0f, 0f, -4f, 7f, 4.5f, 4f, wall);

            // A ridge roof, built as two sloping quads and two gable ends.
            Color32 r = RpmPalette.InBand(roof, b);
            Dunk98Vec3 centre = new Dunk98Vec3(3.5f, 4.5f, 0f);
            Dunk98Vec3 a0 = new Dunk98Vec3(-0.3f, 4.5f, -4.3f);
            Dunk98Vec3 b0 = new Dunk98Vec3(7.3f, 4.5f, -4.3f);
            Dunk98Vec3 ridge0 = new Dunk98Vec3(3.5f, 6.9f, -4.3f);
            Dunk98Vec3 a1 = new Dunk98Vec3(-0.3f, 4.5f, 4.3f);
            Dunk98Vec3 b1 = new Dunk98Vec3(7.3f, 4.5f, 4.3f);
            Dunk98Vec3 ridge1 = new Dunk98Vec3(3.5f, 6.9f, 4.3f);
            m.AddQuad(a0, ridge0, ridge1, a1, centre, r, BoxFlags);
            m.AddQuad(ridge0, b0, b1, ridge1, centre, r, BoxFlags);
            Color32 gable = RpmPalette.InBand(wall, b);
            int g0 = m.AddVert(new Dunk98Vec3(0f, 4.5f, -4f));
            int g1 = m.AddVert(new Dunk98Vec3(7f, 4.5f, -4f));
            int apex0 = m.AddVert(new Dunk98Vec3(3.5f, 6.9f, -4f));
            // The two gable ends list their vertices in opposite order, so each faces away from
            // the house.
            m.AddTri(g0, apex0, g1, gable, BoxFlags);
            int g2 = m.AddVert(new Dunk98Vec3(0f, 4.5f, 4f));
            int g3 = m.AddVert(new Dunk98Vec3(7f, 4.5f, 4f));
            int apex1 = m.AddVert(new Dunk98Vec3(3.5f, 6.9f, 4f));
            m.AddTri(g2, g3, apex1, gable, BoxFlags);

            // Windows glow warm.
            Lamp(m, b, -0.08f, 1.4f, -2.6f, 0f, 2.6f, -1.4f);
            // Both windows and the door stand slightly proud of the x = 0 wall, out to -0.08 and
            // -0.06, so they don't share its plane.
            Lamp(m, b, -0.08f, 1.4f, 1.4f, 0f, 2.6f, 2.6f);

            // Door.
            Box(m, b, -0.06f, 0f, -0.5f, 0f, 2.2f, 0.5f, RpmPalette.Navy);
            return m;
        }

        /// <summary>A grandstand: tiered seating steps under a steel roof.</summary>
        static Dunk98Mesh Grandstand(int b)
        {
            Dunk98Mesh m = new Dunk98Mesh();

            // Concrete base.
            Box(m, b, 0f, 0f, -22f, 0.6f, 1.4f, 22f, RpmPalette.Concrete);

            // Tiers, stepping up toward the back, in alternating seat colours.
            for (int t = 0; t < 5; t++)
            {
                // Each tier is 1.4 deep and 0.9 taller than the last, rising from 1.4 to 5.0. The
                // fifth tier ends at x 7.6, flush with the back wall.
                float x = 0.6f + t * 1.4f;
                Color32 seats = (t % 2 == 0) ? RpmPalette.Navy : RpmPalette.IceBlue;
                Box(m, b, x, 0f, -22f, x + 1.4f, 1.4f + t * 0.9f, 22f, seats);
            }

            // Back wall and the roof.
            Box(m, b, 7.6f, 0f, -22f, 8.2f, 7.5f, 22f, RpmPalette.ConcreteDark);

            // Roof rafters.
            for (int i = -2; i <= 2; i++)
            {
                // Five posts at z -20, -10, 0, 10 and 20 stand on the first tier's top at 1.4 and
                // reach the roof slab at 7.2.
                Box(m, b, 0.8f, 1.4f, i * 10f - 0.2f, 1.1f, 7.2f, i * 10f + 0.2f, RpmPalette.Steel);
            }
            // The slab runs 0.5 past each end of the 44-long stand and encloses the back wall's
            // top at 7.5.
            Box(m, b, 0.2f, 7.2f, -22.5f, 8.4f, 7.6f, 22.5f, RpmPalette.Hero);
            return m;
        }

        /// <summary>
        /// The gantry: two posts either side and a checkered banner over the road. Origin
        /// is at the road centreline; the posts sit outside ±GantryHalfSpan.
        /// </summary>
        Dunk98Mesh Gantry(int b)
        {
            Dunk98Mesh m = new Dunk98Mesh();

            // Posts and the top beam.
            Box(m, b, -(GantryHalfSpan + 0.9f), 0f, -0.45f, -GantryHalfSpan, 7.4f, 0.45f, RpmPalette.Concrete);
            Box(m, b, GantryHalfSpan, 0f, -0.45f, GantryHalfSpan + 0.9f, 7.4f, 0.45f, RpmPalette.Concrete);
            Box(m, b, -(GantryHalfSpan + 0.9f), 7.4f, -0.5f, GantryHalfSpan + 0.9f, 7.7f, 0.5f, RpmPalette.SteelDark);

            // Cross rails.
            Box(m, b, -(GantryHalfSpan + 0.9f), 5.7f, -0.5f, GantryHalfSpan + 0.9f, 5.9f, 0.5f, RpmPalette.SteelDark);

            // The banner: a checkered panel on each face between the rails.
            Dunk98Texture checker = art.Checker[b];
            float sp = 104f;
            Dunk98Vec3 rest = new Dunk98Vec3(0f, 6.65f, 0f);
            // The banner fills the 1.5-high gap between the rail top at 5.9 and the beam underside
            // at 7.4. It sits on both beam faces at z ±0.5, just outside the posts at ±0.45. The
            // tint is unbanded; the band enters only through art.Checker[b]. u runs 0..104 across
            // the span and v runs 0..8 down it.
            m.AddQuadTex(new Dunk98Vec3(-(GantryHalfSpan + 0.9f), 7.4f, -0.5f),
                new Dunk98Vec3(GantryHalfSpan + 0.9f, 7.4f, -0.5f),
                new Dunk98Vec3(GantryHalfSpan + 0.9f, 5.9f, -0.5f),
                new Dunk98Vec3(-(GantryHalfSpan + 0.9f), 5.9f, -0.5f),
                rest, RpmPalette.Ice, checker, 0f, 0f, sp, 0f, sp, 8f, 0f, 8f,
                BoxFlags, 256);
            m.AddQuadTex(new Dunk98Vec3(-(GantryHalfSpan + 0.9f), 7.4f, 0.5f),
                new Dunk98Vec3(GantryHalfSpan + 0.9f, 7.4f, 0.5f),
                new Dunk98Vec3(GantryHalfSpan + 0.9f, 5.9f, 0.5f),
                new Dunk98Vec3(-(GantryHalfSpan + 0.9f), 5.9f, 0.5f),
                rest, RpmPalette.Ice, checker, 0f, 0f, sp, 0f, sp, 8f, 0f, 8f,
                BoxFlags, 256);

            // Hanging lights.
            for (int i = -2; i <= 2; i++)
            {
                // Five boxes 1.2 apart, covering x -2.4..2.4, hang from 5.7, the underside of the
                // rail.
                Box(m, b, i * 1.2f - 0.3f, 5.2f, -0.3f, i * 1.2f + 0.3f, 5.7f, 0.3f, RpmPalette.Black);
            }
            return m;
        }

        /// <summary>A street lamp: a pole, an arm and a lit head.</summary>
        static Dunk98Mesh StreetLamp(int b)
        {
            Dunk98Mesh m = new Dunk98Mesh();
            Box(m, b, -0.1f, 0f, -0.1f, 0.1f, 5.6f, 0.1f, RpmPalette.SteelDark);
            Box(m, b, -1.4f, 5.4f, -0.08f, 0.1f, 5.6f, 0.08f, RpmPalette.SteelDark);
            // The head hangs under the arm's outer end and runs 0.2 past it.
            Lamp(m, b, -1.6f, 5.15f, -0.25f, -0.9f, 5.4f, 0.25f);
            return m;
        }

        /// <summary>A hut: walls, a flat roof and a door.</summary>
        static Dunk98Mesh Hut(int b)
        {
            Dunk98Mesh m = new Dunk98Mesh();
            Box(m, b, 0f, 0f, -2f, 3.2f, 2.6f, 2f, RpmPalette.House);
            Box(m, b, -0.3f, 2.6f, -2.3f, 3.5f, 2.9f, 2.3f, RpmPalette.RoofDark);
            // The door stands 0.05 proud of the x = 0 wall.
            Box(m, b, -0.05f, 0f, -0.5f, 0f, 2f, 0.5f, RpmPalette.Navy);
            return m;
        }

        /// <summary>A boulder: a ragged mass out of a fan of triangles.</summary>
        static Dunk98Mesh Boulder(int b)
        {
            Dunk98Mesh m = new Dunk98Mesh();
            Color32 rock = RpmPalette.InBand(RpmPalette.Rock, b);
            Color32 lit = RpmPalette.InBand(RpmPalette.RockLight, b);
            // Eleven shared vertices: a peak, five ground points and five mid-height points.
            int top = m.AddVert(new Dunk98Vec3(0.3f, 2.1f, -0.2f));
            int[] lower = {
                m.AddVert(new Dunk98Vec3(-1.6f, 0f, -1.1f)),
                m.AddVert(new Dunk98Vec3(0.2f, 0f, -1.8f)),
                m.AddVert(new Dunk98Vec3(1.7f, 0f, -0.6f)),
                m.AddVert(new Dunk98Vec3(1.2f, 0f, 1.4f)),
                m.AddVert(new Dunk98Vec3(-0.8f, 0f, 1.6f)),
            };
            int[] upper = {
                m.AddVert(new Dunk98Vec3(-1.1f, 1.2f, -0.6f)),
                m.AddVert(new Dunk98Vec3(0.4f, 1.3f, -1.1f)),
                m.AddVert(new Dunk98Vec3(1.2f, 1.0f, -0.1f)),
                m.AddVert(new Dunk98Vec3(0.6f, 1.4f, 0.9f)),
                m.AddVert(new Dunk98Vec3(-0.7f, 1.1f, 0.9f)),
            };
            // Each of the five segments adds two side triangles and one top triangle, 15 in all.
            // The base is left open, and j wraps from 4 back to 0.
            for (int i = 0; i < 5; i++)
            {
                int j = (i + 1) % 5;
                // The colours swap between a segment's two triangles, so each side shows both
                // tones.
                m.AddTri(lower[i], upper[i], lower[j], (i % 2 == 0) ? rock : lit, TriFlags);
                m.AddTri(lower[j], upper[i], upper[j], (i % 2 == 0) ? lit : rock, TriFlags);
                m.AddTri(upper[i], top, upper[j], rock, TriFlags);
            }
            return m;
        }
    }
}
