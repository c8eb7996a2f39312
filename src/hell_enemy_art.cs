/*
 * Holds the shared pieces used to build and draw the hell enemies. HellEnemyArt builds the palette
 * textures, and HellEnemyMesh wraps a Shooter98Mesh, keeping its own list of vertex positions so
 * faces can be turned away from a chosen inside point. Each creature's Create combines these into
 * a HellEnemyModel with clips. HellEnemyModels builds three creatures and maps an actor kind to
 * one of them. HellEnemyRig walks the part hierarchy to measure or ground a pose, and
 * HellEnemyView picks a clip and tick from simulation state and draws each active actor.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// Clips are indexed by (int)PartWayEnemyAnim, so ClipCount has to exceed the largest value used.
    /// A slot that a creator never set reads back as null.
    /// </summary>
    public sealed class HellEnemyModel
    {
        public const int ClipCount = 5;

        public string Id;
        public Shooter98Model Model;
        public readonly Shooter98Clip[] Clips = new Shooter98Clip[ClipCount];
        public float Height;

        /// <summary>
        /// Indexes the array directly, so a negative anim value, or one of ClipCount or more,
        /// throws IndexOutOfRangeException.
        /// </summary>
        public Shooter98Clip Clip(PartWayEnemyAnim anim)
        {
            return Clips[(int)anim];
        }
    }

    public sealed class HellEnemyArt
    {
        public readonly HellPalette Pal;
        public readonly Shooter98Texture MaskLit;
        public readonly Shooter98Texture MaskDark;
        public readonly Shooter98Texture GrilleCold;
        public readonly Shooter98Texture GrilleHot;
        public readonly Shooter98Texture Hide;
        public readonly Shooter98Texture RockVein;

        /// <summary>
        /// Builds every texture once per palette; models that reference these fields share the same
        /// texture objects.
        /// </summary>
        public HellEnemyArt(HellPalette pal)
        {
            this.Pal = pal;
            MaskLit = pal.Tex(MaskLitRows);
            // MaskDark starts from the same rows as MaskLit, and only its EmberCore pixels are
            // changed.
            MaskDark = pal.Tex(MaskLitRows);
            MaskDark.Replace(pal.EmberCore, pal.Black);
            GrilleHot = pal.Tex(GrilleRows);
            GrilleCold = pal.Tex(GrilleRows);
            // Order matters. EmberOrange becomes R(2) first, and only then does EmberCore become
            // EmberOrange; in the reverse order the former core pixels would be caught by the
            // second swap and end up R(2) as well.
            GrilleCold.Replace(pal.EmberOrange, pal.R(2));
            GrilleCold.Replace(pal.EmberCore, pal.EmberOrange);
            Hide = pal.Tex(HideRows);
            RockVein = pal.Tex(RockRows);
        }

        private static readonly string[] MaskLitRows = new string[]
        {
            "llkkjjiiiijjkkll",
            "lkjjiiiiiiiijjkl",
            "kjjiiiiiiiiiijjk",
            "kjiiiijiijiiiijk",
            "jZRRiiijjiiiRRZj",
            "jjZRRRijjiRRRZjj",
            "jjjZZRRjjRRZZjjj",
            "kjjjjZZjjZZjjjjk",
            "kjjiiijjjjiiijjk",
            "kkjiiijkkjiiijkk",
            "lkjjiijkkjiijjkl",
            "lkkjjjkZZkjjjkkl",
            "mlkkjjkZZkjjkklm",
            "mllkkkkZZkkkkllm",
            "nmllkkkkkkkkllmn",
            "nnmmllkkkkllmmnn",
        };

        private static readonly string[] GrilleRows = new string[]
        {
            "4333333333333334",
            "3Q2Q2Q2RR2Q2Q2Q3",
            "3Q2Q2R2RR2R2Q2Q3",
            "3222222222222223",
            "3Q2R2R2RR2R2R2Q3",
            "3Q2R2RRRRRR2R2Q3",
            "3222222222222223",
            "3Q2R2RRRRRR2R2Q3",
            "3Q2R2R2RR2R2R2Q3",
            "3222222222222223",
            "3Q2Q2R2RR2R2Q2Q3",
            "3Q2Q2Q2QQ2Q2Q2Q3",
            "3222222222222223",
            "3ZZZZZZZZZZZZZZ3",
            "3Z4Z4Z4Z4Z4Z4ZZ3",
            "4333333333333334",
        };

        private static readonly string[] HideRows = new string[]
        {
            "jjjkkjjjjjkkjjjl",
            "jiijkjiiijkjiijl",
            "jiijkjiiijkjiijl",
            "kjjklkjjjklkjjkm",
            "llmmlllmmlllmmln",
            "jjjjjkkjjjjjkkjj",
            "iiijjkjiiiijkjii",
            "iijjkkjiiijjkkji",
            "jjkklkkjjjkklkkj",
            "mmlllmmlllmmlllm",
            "jkkjjjjjkkjjjjjk",
            "jkjiiiijkjiiiijk",
            "kkjiiiijkjiiijjk",
            "lkkjjjjkklkjjjkl",
            "mllkkkklllkkkklm",
            "nmmllllmmmllllmn",
        };

        private static readonly string[] RockRows = new string[]
        {
            "CCDBCCDDEDCCDCCD",
            "CBCCDDEEDDCCBCDE",
            "DCCDQEDDCCDDCCDE",
            "EDDQQkEDDCCCDDEE",
            "DEDDkEEDCBBCDQED",
            "CDEDDEDDCBCCDQkE",
            "CCDEEDCCDCCDDEkD",
            "DCCDEDCBCDDEDDEC",
            "EDCCDDCCDDEEDCCD",
            "EEDCCDDDEQkEDCCC",
            "DEEDCCDEQkEEDDCC",
            "CDEEDCDEkEDDEDDC",
            "CCDEDDEEDCCDDEDD",
            "DCCDEEDDCCBCDEED",
            "EDCCDDCCBBCCDDEE",
            "EEDCCDCCCCCDDEEF",
        };
    }

    public sealed class HellEnemyMesh
    {
        public readonly Shooter98Mesh M = new Shooter98Mesh();
        /// <summary>
        /// Positions in the order vertices were added. QuadOut and TriOut index this list with the
        /// numbers M.Vertex returned, so any vertex added to M without a matching entry here shifts
        /// every later lookup.
        /// </summary>
        private readonly System.Collections.Generic.List<Dunk98Vec3> pts = new System.Collections.Generic.List<Dunk98Vec3>();

        public static Dunk98Vec3 V(float x, float y, float z)
        {
            return new Dunk98Vec3(x, y, z);
        }

        /// <summary>
        /// Records the position first, then adds the vertex to M and returns M's index.
        /// </summary>
        public int Vertex(float x, float y, float z)
        {
            this.pts.Add(V(x, y, z));
            return M.Vertex(x, y, z);
        }

        public int Vertex(Dunk98Vec3 p)
        {
            return this.Vertex(p.X, p.Y, p.Z);
        }

        public Shooter98Mesh Finish()
        {
            return M.Finish();
        }

        public void Box(float x0, float y0, float z0, float x1, float y1, float z1,
            params byte[] c)
        {
            M.Box(x0, y0, z0, x1, y1, z1, c);
            // Records the eight corners by bit pattern: bit 0 of i picks x1, bit 1 picks y1 and
            // bit 2 picks z1, so i = 5 gives (x1, y0, z1).
            for (int i = 0; i < 8; i++)
            {
                this.pts.Add(V(
                    (i & 1) != 0 ? x1 : x0,
                    (i & 2) != 0 ? y1 : y0,
                    (i & 4) != 0 ? z1 : z0));
            }
        }

        // Rough polygonal front face. Flat triangles + side walls sloped away so the mask's
        // silhouette softens and jags instead of reading as a clean box.
        public void MaskBody(float hw, float y0, float y1, float zr, float zb, float depth,
            byte front, byte side, byte top, byte back)
        {
            // Midway in height and midway between the front edges at zb and the back at zb -
            // depth; each face's direction is its centroid minus this point.
            Dunk98Vec3 inside = V(0, (y0 + y1) * 0.5f, zb - depth * 0.5f);
            // The front ridge pc-pd runs down the centre at zr, ahead of the side edges at zb,
            // bevelling the two front quads; with the Maw's values, zr - zb = 0.72. The back
            // corners pull in to 0.8 and 0.6 of hw, so the side walls slope.
            int pc = this.Vertex(0f, y1, zr);
            int pd = this.Vertex(0f, y0, zr - 0.04f);
            int pa = this.Vertex(-hw, y1 + 0.02f, zb);
            int pb = this.Vertex(-hw * 0.72f, y0 + 0.02f, zb);
            int pe = this.Vertex(hw, y1 + 0.02f, zb);
            int pf = this.Vertex(hw * 0.72f, y0 + 0.02f, zb);
            int pg = this.Vertex(-hw * 0.8f, y1, zb - depth);
            int ph = this.Vertex(-hw * 0.6f, y0 + 0.02f, zb - depth);
            int pi = this.Vertex(hw * 0.8f, y1, zb - depth);
            int pj = this.Vertex(hw * 0.6f, y0 + 0.02f, zb - depth);

            // Nine faces: two front quads, two sides, the back, a top triangle and quad, and a
            // bottom triangle and quad.
            QuadOut(pa, pc, pd, pb, front, inside);
            QuadOut(pc, pe, pf, pd, front, inside);
            QuadOut(pa, pg, ph, pb, side, inside);
            QuadOut(pe, pi, pj, pf, side, inside);
            QuadOut(pg, pi, pj, ph, back, inside);
            TriOut(pa, pc, pe, top, inside);
            QuadOut(pa, pe, pi, pg, top, inside);
            TriOut(pb, pd, pf, back, inside);
            QuadOut(pb, pf, pj, ph, back, inside);
        }

        // Textured front of a mask: the same outline as MaskBody's front faces, pushed
        // slightly forward so it sits over the plate.
        public void MaskFace(Shooter98Texture tex, float hw, float y0, float y1,
            float zr, float zb, float push)
        {
            int texture = M.AddTexture(tex);
            int pc = this.Vertex(0f, y1, zr + push);
            int pd = this.Vertex(0f, y0, zr - 0.04f + push);
            int pa = this.Vertex(-hw, y1 + 0.02f, zb + push);
            int pb = this.Vertex(-hw * 0.72f, y0 + 0.02f, zb + push);
            int pe = this.Vertex(hw, y1 + 0.02f, zb + push);
            int pf = this.Vertex(hw * 0.72f, y0 + 0.02f, zb + push);
            // Each half of the face takes one half of the texture.
            float zc = zr - zb;
            // Each normal leans outward by the ridge depth: with hw 1.488 and zc 0.72, nl is about
            // (-0.44, 0, 0.90).
            Dunk98Vec3 nl = V(-zc, 0f, hw).Normalized();
            Dunk98Vec3 nr = V(zc, 0f, hw).Normalized();
            // Fixed texel coordinates: the left quad samples u 0 to 8 and the right quad 8 to 16.
            // The bottom outer corners sit at 1.5 and 14.5, and v runs from 0 at the top to 16 at
            // the bottom.
            M.QuadTex(pa, pc, pd, pb, texture, 0f, 0f, 8f, 0f, 8f, 16f, 1.5f, 16f, nl, 0, 0);
            M.QuadTex(pc, pe, pf, pd, texture, 8f, 0f, 16f, 0f, 14.5f, 16f, 8f, 16f, nr, 0, 0);
        }

        // A flat textured quad at depth z, facing +z.
        public void PlateZ(Shooter98Texture tex, float x0, float y0, float x1, float y1,
            float z)
        {
            int texture = M.AddTexture(tex);
            int pa = this.Vertex(x0, y1, z);
            int pb = this.Vertex(x1, y1, z);
            int pc = this.Vertex(x1, y0, z);
            int pd = this.Vertex(x0, y0, z);
            // Maps the whole texture once, u 0 to Width and v 0 to Height, with v 0 along the top
            // edge at y1.
            M.QuadTex(pa, pb, pc, pd, texture, 0f, 0f, tex.Width, 0f, tex.Width, tex.Height,
                0f, tex.Height, V(0, 0, 1), 0, 0);
        }

        // A box textured on its four sides, with flat-coloured top and bottom.
        public void HideBox(Shooter98Texture tex, float x0, float y0, float z0, float x1,
            float y1, float z1, byte top, byte bottom)
        {
            int texture = M.AddTexture(tex);
            // The box centre, used only to orient the two flat caps; the four textured sides get
            // fixed axis normals.
            Dunk98Vec3 inside = V((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, (z0 + z1) * 0.5f);
            float w = tex.Width;
            float h = tex.Height;
            int pa = this.Vertex(x0, y0, z0);
            int pb = this.Vertex(x1, y0, z0);
            int pc = this.Vertex(x0, y1, z0);
            int pd = this.Vertex(x1, y1, z0);
            int pe = this.Vertex(x0, y0, z1);
            int pf = this.Vertex(x1, y0, z1);
            int pg = this.Vertex(x0, y1, z1);
            int ph = this.Vertex(x1, y1, z1);

            // Sides face +z, -z, +x and -x in turn. Each maps the full texture once whatever the
            // box size, so a larger box stretches it.
            M.QuadTex(pg, ph, pf, pe, texture, 0f, 0f, w, 0f, w, h, 0f, h, V(0, 0, 1), 0, 0);
            M.QuadTex(pd, pc, pa, pb, texture, 0f, 0f, w, 0f, w, h, 0f, h, V(0, 0, -1), 0, 0);
            M.QuadTex(ph, pd, pb, pf, texture, 0f, 0f, w, 0f, w, h, 0f, h, V(1, 0, 0), 0, 0);
            M.QuadTex(pc, pg, pe, pa, texture, 0f, 0f, w, 0f, w, h, 0f, h, V(-1, 0, 0), 0, 0);
            QuadOut(pc, pd, ph, pg, top, inside);
            QuadOut(pa, pb, pf, pe, bottom, inside);
        }

        // A four-sided cone from b to tip.
        public void Spike(Dunk98Vec3 b, Dunk98Vec3 tip, float r, byte lit, byte deep)
        {
            Frustum(b, tip, r, 0f, lit, deep, lit);
        }

        // A four-sided tapered cylinder (r1 = 0 gives a cone), its faces oriented away
        // from its centre.
        public void Frustum(Dunk98Vec3 p0, Dunk98Vec3 p1, float r0, float r1,
            byte lit, byte deep, byte cap)
        {
            // Builds a square cross-section around the axis. The reference is world up unless the
            // axis is within about 26 degrees of vertical (|a.Y| at least 0.9), where a cross
            // product with up would be near zero; in that case x is used.
            Dunk98Vec3 a = (p1 - p0).Normalized();
            Dunk98Vec3 r = Math.Abs(a.Y) < 0.9f ? V(0, 1, 0) : V(1, 0, 0);
            Dunk98Vec3 u = Dunk98Vec3.Cross(a, r).Normalized();
            Dunk98Vec3 v = Dunk98Vec3.Cross(a, u).Normalized();
            Dunk98Vec3 inside = (p0 + p1) * 0.5f;
            int[] lo = new int[4];
            int[] hi = new int[4];
            for (int i = 0; i < 4; i++)
            {
                // Corner directions go u+v, -u+v, -u-v and u-v for i = 0 to 3, walking round the
                // axis. Each has length √2, so corners lie r0·√2 from the axis, not r0.
                Dunk98Vec3 rad = u * (i == 0 || i == 3 ? 1f : -1f) + v * (i < 2 ? 1f : -1f);
                lo[i] = this.Vertex(p0 + rad * r0);
                // When r1 is 0 or less, no top ring is made and hi holds -1; the sides then meet
                // at a single apex vertex.
                hi[i] = r1 > 0f ? this.Vertex(p1 + rad * r1) : -1;
            }
            int apex = r1 > 0f ? -1 : this.Vertex(p1);
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) & 3;
                // Sides alternate lit and deep colours for even and odd i.
                byte side = (i & 1) == 0 ? lit : deep;
                if (apex >= 0)
                {
                    TriOut(lo[i], lo[j], apex, side, inside);
                }
                else
                {
                    QuadOut(lo[i], lo[j], hi[j], hi[i], side, inside);
                }
            }
            // The base cap is always added; the top cap is added only when the frustum ends in a
            // ring rather than an apex.
            QuadOut(lo[0], lo[1], lo[2], lo[3], cap, inside);
            if (apex < 0)
            {
                QuadOut(hi[0], hi[1], hi[2], hi[3], cap, inside);
            }
        }

        // Horn: a tapered root section up to the bend, then a cone out to the tip.
        public void Horn(Dunk98Vec3 root, Dunk98Vec3 bend, Dunk98Vec3 tip,
            float r0, float r1, byte lit, byte deep)
        {
            // The frustum ends at radius r1 and the spike starts at the same r1, so the two
            // sections meet at the bend.
            Frustum(root, bend, r0, r1, lit, deep, deep);
            Spike(bend, tip, r1, lit, deep);
        }

        // Upright prism; its corner points are recorded for the face orientation helpers.
        public void Prism(float cx, float cz, float y0, float y1, float r, int sides, byte lit, byte deep, byte cap)
        {
            M.Prism(cx, cz, y0, y1, r, sides, lit, deep, cap, true);
            for (int i = 0; i < sides; i++)
            {
                // The half-step offset puts corners between the axes: with 8 sides the first sits
                // 22.5 degrees from +z. Each side records a bottom point and then a top point.
                double a = (i + 0.5) * Math.PI * 2.0 / sides;
                float px = cx + (float)Math.Sin(a) * r;
                float pz = cz + (float)Math.Cos(a) * r;
                this.pts.Add(V(px, y0, pz));
                this.pts.Add(V(px, y1, pz));
            }
        }

        public void QuadOut(int a, int b, int c, int d, byte colour, Dunk98Vec3 inside)
        {
            // Passes centroid minus inside as the facing direction, so the face is turned away
            // from inside; a centroid equal to inside gives a zero direction.
            Dunk98Vec3 o = (this.pts[a] + this.pts[b] + this.pts[c] + this.pts[d]) * 0.25f;
            M.Quad(a, b, c, d, colour, o - inside, 0);
        }

        public void TriOut(int a, int b, int c, byte colour, Dunk98Vec3 inside)
        {
            Dunk98Vec3 o = (this.pts[a] + this.pts[b] + this.pts[c]) * (1f / 3f);
            M.TriFacing(a, b, c, colour, o - inside, 0);
        }
    }

    public static class HellEnemyRig
    {
        /// <summary>
        /// Returns float.MaxValue when every part is hidden or has no mesh, because nothing lowers
        /// the start value; Highest likewise returns float.MinValue.
        /// </summary>
        public static float Lowest(Shooter98Model model, Shooter98Pose pose)
        {
            Shooter98Xform[] parts = Parts(model, pose);
            float lowest = float.MaxValue;
            for (int p = 0; p < model.PartCount; p++)
            {
                Shooter98Mesh mesh = model.Mesh(p);
                if (mesh == null || pose.Hidden[p])
                {
                    continue;
                }
                for (int i = 0; i < mesh.VertexCount; i++)
                {
                    Dunk98Vec3 v = parts[p].Point(new Dunk98Vec3(mesh.VX[i], mesh.VY[i],
                        mesh.VZ[i]));
                    lowest = Math.Min(lowest, v.Y);
                }
            }
            return lowest;
        }

        public static float Highest(Shooter98Model model, Shooter98Pose pose)
        {
            Shooter98Xform[] parts = Parts(model, pose);
            float highest = float.MinValue;
            for (int p = 0; p < model.PartCount; p++)
            {
                Shooter98Mesh mesh = model.Mesh(p);
                if (mesh == null || pose.Hidden[p])
                {
                    continue;
                }
                for (int i = 0; i < mesh.VertexCount; i++)
                {
                    Dunk98Vec3 v = parts[p].Point(new Dunk98Vec3(mesh.VX[i], mesh.VY[i],
                        mesh.VZ[i]));
                    highest = Math.Max(highest, v.Y);
                }
            }
            return highest;
        }

        // Sink the whole pose by its lowest vertex so no frame can clip the floor.
        public static Shooter98Pose Settle(Shooter98Model model, Shooter98Pose pose, int root)
        {
            pose.OffsetY[root] -= Lowest(model, pose);
            return pose;
        }

        public static Shooter98Xform[] Parts(Shooter98Model model, Shooter98Pose pose)
        {
            // A part's world transform combines its parent's, which is read from forms. A parent
            // must therefore have a lower index than its child, or its entry is still unset when
            // read.
            Shooter98Xform[] forms = new Shooter98Xform[model.PartCount];
            for (int p = 0; p < model.PartCount; p++)
            {
                Dunk98Vec3 piv = model.Pivot(p);
                // Local transform: Euler angles in degrees, about the part's pivot moved by the
                // pose offset.
                Shooter98Xform local = Shooter98Xform.FromEulerDegrees(pose.Pitch[p],
                    pose.Yaw[p], pose.Roll[p],
                    piv.X + pose.OffsetX[p], piv.Y + pose.OffsetY[p], piv.Z + pose.OffsetZ[p]);
                int parent = model.Parent(p);
                forms[p] = parent < 0 ? local : Shooter98Xform.Combine(forms[parent], local);
            }
            return forms;
        }
    }

    public sealed class HellEnemyModels
    {
        public readonly HellEnemyArt Art;
        public readonly HellEnemyModel[] ById;

        public HellEnemyModels(HellPalette palette)
        {
            this.Art = new HellEnemyArt(palette);
            // Order matters: OfKind returns the model at the same index as the matching
            // HellBrains.Enemies entry.
            this.ById = new HellEnemyModel[]
            {
                HellEnemyHornling.Create(this.Art),
                HellEnemyBrute.Create(this.Art),
                HellEnemyMaw.Create(this.Art),
            };
        }

        /// <summary>
        /// Returns null when no entry has this kind, or when the matching index lies beyond ById.
        /// </summary>
        public HellEnemyModel OfKind(int kind)
        {
            for (int i = 0; i < HellBrains.Enemies.Length && i < this.ById.Length; i++)
            {
                if (HellBrains.Enemies[i].Kind == kind)
                {
                    return this.ById[i];
                }
            }
            return null;
        }
    }

    public static class HellEnemyView
    {
        /// <summary>
        /// Integer division truncates: 35 sim ticks give 15, 9 give 3 and 2 give 0; zero or
        /// negative input gives 0.
        /// </summary>
        public static int PoseTicks(int simTicks)
        {
            // 35 Hz tics -> 15 Hz clip ticks.
            return simTicks > 0 ? simTicks * 15 / 35 : 0;
        }

        /// <summary>
        /// Checks run in order: dead, then kind 3's own states, then the profile's attack and pain
        /// states, then walk, then idle. The first match picks both the clip and poseTick.
        /// </summary>
        public static PartWayEnemyAnim Anim(Shooter98Sim sim, Shooter98Actor actor, out int poseTick)
        {
            if (!actor.Alive)
            {
                poseTick = PoseTicks(sim.Tick - actor.LastDamageTick);
                return PartWayEnemyAnim.Death;
            }
            if (actor.Kind == 3)
            {
                if (actor.AiState == 2)
                {
                    poseTick = PoseTicks(actor.AiTicks);
                    return PartWayEnemyAnim.Attack;
                }
                int painAge = sim.Tick - actor.LastDamageTick;
                // Pain shows for painAge 0 to 8 sim ticks, which is clip ticks 0 to 3; a negative
                // LastDamageTick skips it.
                if (actor.LastDamageTick >= 0 && painAge < 9)
                {
                    poseTick = PoseTicks(painAge);
                    return PartWayEnemyAnim.Pain;
                }
                poseTick = PoseTicks(sim.Tick);
                return PartWayEnemyAnim.Idle;
            }
            Shooter98Ai ai = sim.Ai;
            // Null when there is no AI or the kind is outside Profiles, which leaves only the walk
            // and idle checks.
            Shooter98AiProfile profile = ai != null && actor.Kind >= 0 && actor.Kind < ai.Profiles.Length
                ? ai.Profiles[actor.Kind]
                : null;
            if (profile != null && actor.AiState == 3)
            {
                poseTick = PoseTicks(HellBrains.AttackElapsed(actor, profile) - 1);
                return PartWayEnemyAnim.Attack;
            }
            if (profile != null && actor.AiState == 4)
            {
                // The tick grows as AiTicks falls below PainTicks.
                poseTick = PoseTicks(profile.PainTicks - actor.AiTicks);
                return PartWayEnemyAnim.Pain;
            }
            if (actor.AiState == 2 && (actor.Input.Forward != 0 || actor.Input.Strafe != 0))
            {
                // Index offsets put actors out of step: actor 2 walks 10 sim ticks ahead and idles
                // 14 ahead, which is 6 clip ticks.
                poseTick = PoseTicks(sim.Tick + actor.Index * 5);
                return PartWayEnemyAnim.Walk;
            }
            poseTick = PoseTicks(sim.Tick + actor.Index * 7);
            return PartWayEnemyAnim.Idle;
        }

        public static Shooter98Pose Pose(HellEnemyModel m, Shooter98Sim sim, Shooter98Actor actor)
        {
            return m.Clip(Anim(sim, actor, out int tick)).PoseAtTick(tick);
        }

        /// <summary>
        /// Skips null, inactive and unmodelled actors. Each model is placed by the actor's position
        /// and yaw, and lit by the level light sampled at its x and z.
        /// </summary>
        public static void DrawAll(Shooter98Renderer r, HellEnemyModels models, Shooter98Sim sim)
        {
            foreach (Shooter98Actor actor in sim.Actors)
            {
                if (actor == null || !actor.Active)
                {
                    continue;
                }
                HellEnemyModel m = models.OfKind(actor.Kind);
                if (m == null)
                {
                    continue;
                }
                Shooter98Xform pose = Shooter98Xform.FromPositionYaw(actor.X, actor.Y, actor.Z,
                    actor.Yaw);
                r.DrawModel(m.Model, Pose(m, sim, actor), pose,
                    sim.Level.LightAt(actor.X, actor.Z, 0), 0);
            }
        }
    }
}
