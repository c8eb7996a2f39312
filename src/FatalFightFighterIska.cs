/*
 * Builds the whole fighter definition for Iska. It shapes a body from the standard proportions,
 * builds a mesh model with two palettes and two texture sets, and then fills the definition with
 * every movement, attack, special and reaction clip. Each clip is put together by keying poses
 * into the nested Cb builder, which solves the skeleton for each key and adds hurt boxes from it;
 * Hit and Hurt calls chained after a key add boxes for that pose. Poses start from Stance,
 * CrouchPose, AirPose, Lie or the star and line bases and are edited field by field. They then go
 * through solvers such as Reach, Rotate, PlantArm, PinHand and Grounded, which move feet, hands or
 * the root against the solved skeleton. The model must exist before the clips are built, because
 * arm planting and grounding measure its vertices.
 */
using System;
using FV = InternetCafeIdle.Dunk98Vec3;
using FM = InternetCafeIdle.Dunk98Mat3;
using Clr = UnityEngine.Color32;
using static InternetCafeIdle.Dunk98Util;
using static InternetCafeIdle.FatalFightPalette;

namespace InternetCafeIdle
{
    /// <summary>
    /// Iska: body proportions, model, palettes and the full set of animation clips for this fighter.
    /// </summary>
    public static class FatalFightFighterIska
    {
        /// <summary>
        /// Colour slot indices. Each one selects an entry in a palette array, and mesh pieces name
        /// their colour by these numbers. Reordering them changes which palette colour each part is
        /// drawn with, because the palette arrays in BuildModel are listed in this order.
        /// </summary>
        public const int Skin = 0, Tunic = 1, Trousers = 2, Sash = 3, Wrap = 4, Shoe = 5;
        /// <summary>
        /// Every palette array given to Palette in BuildModel holds exactly SlotCount entries, and
        /// the same count sizes the model builder.
        /// </summary>
        public const int Hair = 6, Mask = 7, SlotCount = 8;
        /// <summary>
        /// Texture indices. A texture's position in the arrays passed to TextureSet is its index,
        /// so index 0 is the texture built from faceRows and index 3 the one built from maskRows.
        /// TexLoft and MaskPlate pass these constants as the texture to sample.
        /// </summary>
        public const int AbdomenTexture = 0, ForearmTexture = 1, CalfTexture = 2, MaskTexture = 3;

        /// <summary>
        /// Length of the throw clip in ticks. ThrowVictimX, ThrowVictimY and ThrowVictimFacing each
        /// hold exactly one entry per tick of it.
        /// </summary>
        public const int ThrowTicks = 14;
        /// <summary>
        /// Peak of the parabola that AirHeight returns halfway between take-off and landing.
        /// </summary>
        public const float JumpApexHeight = 1.12f;
        /// <summary>
        /// Signed distances and speeds: forward values are positive and backward ones are negative.
        /// The walk builders divide the speeds by 15 to get the distance covered per tick, and that
        /// distance spaces their foot keys.
        /// </summary>
        public const float JumpForwardTravel = 1.6f;
        public const float JumpBackTravel = -1.35f;
        public const float WalkForwardSpeed = 0.8f;
        public const float WalkBackSpeed = -0.62f;
        /// <summary>
        /// Segment type used by Cb.L, so walk keys blend linearly instead of holding until the next
        /// key.
        /// </summary>
        private const FatalFightSegment Linear = FatalFightSegment.Linear;
        /// <summary>
        /// Horizontal root offset of the lying pose. Lie starts from it, and the kip-up places its
        /// roll and kick frames 0.04 behind it and 0.02 ahead of it.
        /// </summary>
        public const float LieOffset = -0.32f;
        /// <summary>
        /// Length and total forward travel of Special 1. SpecialProgress ramps the travel linearly
        /// over ticks 4 to 8, the same values the From and To constants hold.
        /// </summary>
        public const int LanternWheelTicks = 16;
        public const float LanternWheelTravel = 1.2f;
        public const int LanternWheelTravelFrom = 4;
        public const int LanternWheelTravelTo = 8;
        /// <summary>
        /// Length and travel of Special 2. SpecialProgress ramps 0.6 over ticks 2 to 4, matching
        /// the From and To constants.
        /// </summary>
        public const int BellDropTicks = 18;
        public const float BellDropTravel = 0.6f;
        public const int BellDropTravelFrom = 2;
        public const int BellDropTravelTo = 4;

        /// <summary>
        /// The body is built first and the model second, because several clip builders measure
        /// model vertices (PlantArm through the tumble sweep, Grounded, NormaliseVictim). The same
        /// body and model are passed to every group of clips, so all keyed poses are solved against
        /// one set of proportions.
        /// </summary>
        public static FatalFightFighterDef Create()
        {
            var b = CreateBody();
            var model = BuildModel(b);
            var def = new FatalFightFighterDef("iska", "ISKA", model);
            AddMoves(def, b, model);
            AddAttacks(def, b, model);
            AddSpecials(def, b, model);
            AddReactions(def, b, model);
            return def;
        }

        /// <summary>
        /// Starts from the standard proportions and overrides the foot, leg, torso, head and arm
        /// dimensions. Every pose solver here reads these values. For example, Shin and Thigh (0.43
        /// each) limit how far Reach can place a foot, and AnkleHeight sets where PinFoot puts the
        /// ankle above the floor.
        /// </summary>
        public static FatalFightBody CreateBody()
        {
            var b = FatalFightBody.Standard();
            b.AnkleHeight = 0.07f;
            b.HeelBack = 0.055f;
            b.BallFront = 0.11f;
            b.ToeFront = 0.165f;
            b.FootHalfWidth = 0.040f;
            b.Shin = 0.43f;
            b.Thigh = 0.43f;
            b.HipHalfWidth = 0.085f;
            b.PelvisTop = 0.100f;
            b.Abdomen = 0.190f;
            b.ShoulderY = 0.230f;
            b.NeckY = 0.250f;
            b.HeadHeight = 0.230f;
            b.ShoulderHalfWidth = 0.17f;
            b.UpperArm = 0.280f;
            b.Forearm = 0.250f;
            b.Fist = 0.09f;
            return b;
        }

        /// <summary>
        /// Fills pieces indexed by bone: 0 to 3 for the pelvis, abdomen, chest and head profiles, 4
        /// to 6 for the upper arm, forearm and fist, and 10 to 12 for the thigh, shin and foot.
        /// Pieces 7 to 9 and 13 to 15 then share those meshes. The bone numbers match the skeleton
        /// indices the solvers read, such as 6 and 9 for the fists and 12 and 15 for the ankles.
        /// </summary>
        public static FatalFightModel BuildModel(FatalFightBody body)
        {
            // The builder is given SlotCount colour slots, one per palette entry.
            var b = new FatalFightModelBuilder(body, SlotCount);

            // Eight-sided loft over the PelvisYs profile. Its face function returns the Tunic slot
            // for every band and face, and Trousers is passed among the trailing slot arguments.
            FatalFightShapes.Loft(b.Piece(0), 8, PelvisYs, PelvisWs, PelvisDs, PelvisZs, null,
                new FatalFightFaceSlot((band, face) => Tunic), Trousers, -1);

            // The abdomen gets a textured loft that samples texture 0 in the Tunic slot with eight
            // rows of V. SashTail then adds its quads to the same piece, so they move with the
            // abdomen bone.
            var abdomen = b.Piece(1);
            TexLoft(abdomen, 8, AbdomenYs, AbdomenWs, AbdomenDs, AbdomenZs, Tunic, AbdomenTexture, 8f);
            SashTail(abdomen);

            FatalFightShapes.Loft(b.Piece(2), 8, ChestYs, ChestWs, ChestDs, ChestZs, null,
                new FatalFightFaceSlot((band, face) => Tunic), -1, Tunic);

            var head = b.Piece(3);
            // Six-sided head with four rings, from 0.02 below the neck joint to 0.005 under
            // HeadHeight. The rings widen to 0.074 at 0.17 and then narrow again. HeadFace chooses
            // the slot for each band and face, and MaskPlate adds the faceplate to this piece
            // afterwards.
            FatalFightShapes.Loft(head, 6, new[] { -0.02f, 0.06f, 0.17f, body.HeadHeight - 0.005f },
                new[] { 0.044f, 0.066f, 0.074f, 0.058f }, new[] { 0.05f, 0.082f, 0.09f, 0.07f },
                new[] { -0.006f, 0.008f, 0.004f, -0.012f }, null, new FatalFightFaceSlot(HeadFace), -1, Hair);
            MaskPlate(head);

            // Upper arm: two rings running from 0.015 past the elbow end of the bone (UpperArm
            // below the joint) to 0.035 above the shoulder joint, all Skin.
            FatalFightShapes.Loft(b.Piece(4), 6, new[] { -body.UpperArm - 0.015f, 0.035f },
                new[] { 0.038f, 0.05f }, new[] { 0.040f, 0.052f }, new[] { 0f, 0f },
                null, new FatalFightFaceSlot((band, face) => Skin), -1, -1);
            // Forearm: a textured loft in the Wrap slot that samples texture 1 and stops 0.005
            // short of the forearm length.
            TexLoft(b.Piece(5), 6, new[] { -body.Forearm + 0.005f, 0.015f }, new[] { 0.034f, 0.042f },
                new[] { 0.036f, 0.044f }, new[] { 0f, 0f }, Wrap, ForearmTexture, 8f);
            // Fist: one box that hangs Fist plus 0.008 below the wrist joint and reaches 0.012
            // above it, in the Wrap slot.
            FatalFightShapes.Box(b.Piece(6), new FV(-0.034f, -body.Fist - 0.008f, -0.030f),
                new FV(0.034f, 0.012f, 0.036f), Wrap);

            // Thigh: three rings from 0.035 past the knee end up to 0.06 above the hip joint,
            // coloured Trousers.
            FatalFightShapes.Loft(b.Piece(10), 6, new[] { -body.Thigh - 0.035f, -0.22f, 0.06f },
                new[] { 0.072f, 0.082f, 0.082f }, new[] { 0.078f, 0.088f, 0.084f }, new[] { 0.006f, 0.004f, 0.004f },
                null, new FatalFightFaceSlot((band, face) => Trousers), -1, -1);
            // The shin piece gets two layers. An untextured Trousers loft runs from 0.13 below the
            // knee to 0.03 above it, and below it a textured Skin loft reaches down to 0.01 above
            // the ankle. Because both meet at -0.13, texture 2 covers only the lower leg.
            var shin = b.Piece(11);
            FatalFightShapes.Loft(shin, 6, new[] { -0.13f, 0.03f }, new[] { 0.05f, 0.07f }, new[] { 0.054f, 0.076f },
                new[] { 0f, 0.004f }, null, new FatalFightFaceSlot((band, face) => Trousers), -1, -1);
            TexLoft(shin, 6, new[] { -body.Shin + 0.01f, -0.13f }, new[] { 0.03f, 0.042f },
                new[] { 0.034f, 0.046f }, new[] { -0.004f, 0f }, Skin, CalfTexture, 8f);
            // Foot mesh, built around the ankle joint from the body's foot measurements.
            BuildShoe(b.Piece(12), body);

            // The left limbs reuse the right limb meshes.
            b.Share(7, 4);
            b.Share(8, 5);
            b.Share(9, 6);
            b.Share(13, 10);
            b.Share(14, 11);
            b.Share(15, 12);
            // Palette 0. Entries follow the slot order, so index 1 is Tunic, 3 is Sash, 5 is Shoe
            // and 7 is Mask. The texture colour lists below pick entries from this array by those
            // indices, so each texture matches its palette.
            var iskaHot = new[] { Rgb(182, 126, 90), Rgb(176, 78, 96), Rgb(40, 36, 52),
                Rgb(212, 152, 46), Rgb(210, 198, 168), Rgb(44, 34, 30), Rgb(28, 24, 24), Rgb(224, 172, 66) };
            // Palette 1, in the same slot order as palette 0.
            var vexedHues = new[] { Rgb(128, 88, 62), Rgb(214, 208, 190), Rgb(62, 74, 102),
                Rgb(176, 78, 96), Rgb(128, 114, 96), Rgb(30, 28, 32), Rgb(22, 20, 22), Rgb(124, 42, 36) };
            // Palette 0 and palette 1 pair with TextureSet 0 and TextureSet 1 further down.
            b.Palette(0, iskaHot);
            b.Palette(1, vexedHues);

            // Each string is one texel row of eight letters. Each letter is replaced by the colour
            // at that letter's position in the character set passed with the rows to
            // FromRowsPerPalette.
            var faceRows = new[] { "tttttttt", "tttttttt", "tttttttt", "tttttttt", "tttttttt",
                "ssssssss", "ssssssss", "ssssssss" };
            var abdomenRows = new[] { "kkkkkkkk", "kkkkkkkk", "kkkkkkkk", "dddddddd",
                "wwwwwwww", "wwwwwwww", "wwwwwwww", "wwwwwwww" };
            var calfRows = new[] { "kkkkkkkk", "kkkkkkkk", "kkkkkkkk", "kkkkkkkk", "kkkkkkkk",
                "aaaaaaaa", "aaaaaaaa", "aaaaaaaa" };
            // The mask texture is 8 columns by 16 rows, which is the U range 0 to 8 and V range 0
            // to 16 that MaskU and MaskV map the plate onto. Its sixth row is the only row that
            // mixes two letters.
            var maskRows = new[] { "mmmmmmmm", "mmmmmmmm", "mmmmmmmm", "mmmmmmmm", "mmmmmmmm",
                "moommoom", "mmmmmmmm", "mmmmmmmm", "mmmmmmmm", "mmmmmmmm", "mmmmmmmm", "mmmmmmmm",
                "mmmmmmmm", "mmmmmmmm", "mmmmmmmm", "mmmmmmmm" };
            // FromRowsPerPalette takes one colour list per palette and returns one texture per
            // palette, indexed like the palettes. Here t takes the Tunic entry (1) and s takes the
            // Sash entry (3) of each palette.
            var face = FatalFightTexture.FromRowsPerPalette(faceRows, "ts",
                new[] { new[] { iskaHot[1], iskaHot[3] }, new[] { vexedHues[1], vexedHues[3] } }, true);
            // k takes the Skin entry (0) and w the Wrap entry (4). d takes a colour that is given
            // only here, with one value per palette.
            var sash = FatalFightTexture.FromRowsPerPalette(abdomenRows, "kdw",
                new[] { new[] { iskaHot[0], Rgb(150, 132, 104), iskaHot[4] }, new[] { vexedHues[0], Rgb(88, 78, 66), vexedHues[4] } }, true);
            // k takes the Skin entry and a takes the Shoe entry (5).
            var calf = FatalFightTexture.FromRowsPerPalette(calfRows, "ka",
                new[] { new[] { iskaHot[0], iskaHot[5] }, new[] { vexedHues[0], vexedHues[5] } }, true);
            // m takes the Mask entry (7). o takes a colour that is given only here, with one value
            // per palette.
            var mask = FatalFightTexture.FromRowsPerPalette(maskRows, "mo",
                new[] { new[] { iskaHot[7], Rgb(48, 30, 22) }, new[] { vexedHues[7], Rgb(26, 18, 18) } }, true);

            // Array order sets the texture index: position 0 is AbdomenTexture, 1 ForearmTexture,
            // 2 CalfTexture and 3 MaskTexture. Each set uses the textures made for the palette
            // with the same number.
            b.TextureSet(0, new[] { face[0], sash[0], calf[0], mask[0] });
            b.TextureSet(1, new[] { face[1], sash[1], calf[1], mask[1] });
            return b.Build();
        }

        /// <summary>
        /// Picks the colour slot for one face of the head loft. Band 0, the lowest, is slot 0
        /// (Skin). Band 1 is Skin on faces 3 and 4 and slot 6 (Hair) on the other four. Every
        /// higher band is Hair. With four rings the head has bands 0 to 2, so only the top band is
        /// all Hair.
        /// </summary>
        private static int HeadFace(int band, int face)
        {
            if (band == 0) return 0;
            if (band == 1) return face == 3 || face == 4 ? 6 : 0;
            return 6;
        }

        /// <summary>The faceplate: a flat six-sided plate fanned into triangles facing away from the head centre.</summary>
        private static void MaskPlate(FatalFightMesh head)
        {
            // The six corners in order around the plate's edge, all at z 0.110: top pair, outer
            // middle pair and narrow bottom pair, in a loop.
            var v = new[]
            {
                new FV(-0.074f, 0.198f, 0.110f),
                new FV(0.074f, 0.198f, 0.110f),
                new FV(0.080f, 0.100f, 0.110f),
                new FV(0.038f, 0.020f, 0.110f),
                new FV(-0.038f, 0.020f, 0.110f),
                new FV(-0.080f, 0.100f, 0.110f),
            };
            // Point inside the head. Every triangle is wound so that its normal points away from
            // it.
            var toward = new FV(0f, 0.11f, 0f);
            var rows = 7;
            // Fans out from corner 0. k runs from 1 to 4, giving the four triangles (0,1,2),
            // (0,2,3), (0,3,4) and (0,4,5), which together cover the hexagon.
            for (int k = 1; k + 1 < v.Length; k++)
            {
                var quad = v[0];
                var p = v[k];
                var q = v[k + 1];
                // The cross product is the normal for the winding quad, p, q. If it points toward
                // the reference point (negative dot with centroid minus reference), the else
                // branch adds the triangle as quad, q, p instead. Every centroid here lies at z
                // 0.110 and the reference at z 0, so the test decides which way the plate faces.
                bool flip = FV.Dot(FV.Cross(p - quad, q - quad), (quad + p + q) * (1f / 3f) - toward) < 0f;
                // Each triangle adds its own three vertices, so corner 0 is stored four times and
                // no vertex is shared between triangles.
                int a = head.AddVert(quad), c = head.AddVert(p), d = head.AddVert(q);
                if (!flip)
                    head.AddTri(a, c, d, Mask, MaskTexture, MaskU(quad), MaskV(quad), MaskU(p), MaskV(p), MaskU(q), MaskV(q), rows);
                else
                    head.AddTri(a, d, c, Mask, MaskTexture, MaskU(quad), MaskV(quad), MaskU(q), MaskV(q), MaskU(p), MaskV(p), rows);
            }
        }

        /// <summary>
        /// Maps plate X from -0.080 to 0.080 onto U from 0 to 8, the eight mask columns. For the
        /// top corner at X 0.074, U = 0.154 / 0.16 * 8 = 7.7.
        /// </summary>
        private static float MaskU(FV v)
        {
            return (v.X + 0.080f) / 0.16f * 8f;
        }

        /// <summary>
        /// Maps plate Y from 0.198 (top edge, V 0) down to 0.020 (bottom edge, V 16), covering the
        /// 16 mask rows. The side corners at Y 0.100 get V = 0.098 / 0.178 * 16, about 8.8.
        /// </summary>
        private static float MaskV(FV v)
        {
            return (0.198f - v.Y) / 0.178f * 16f;
        }

        /// <summary>The hanging sash end at her hip.</summary>
        private static void SashTail(FatalFightMesh abdomen)
        {
            // p0 and v0 are the upper pair of points at hip height, 0.05 apart in depth. p1 and v1
            // are the lower pair, about 0.2 further down and slightly further out, so the strip
            // hangs below the abdomen piece.
            var p0 = new FV(0.118f, 0.03f, 0.03f);
            var v0 = new FV(0.12f, 0.03f, -0.02f);
            var p1 = new FV(0.150f, -0.17f, -0.03f);
            var v1 = new FV(0.148f, -0.16f, 0.022f);
            int t = 7;
            // The same four points are added twice. The only difference is the vector passed
            // before the slot: (0, -0.06, 0) the first time and (0.4, -0.06, 0) the second.
            abdomen.AddQuad(p0, v0, p1, v1, new FV(0f, -0.06f, 0f), Sash, t);
            abdomen.AddQuad(p0, v0, p1, v1, new FV(0.4f, -0.06f, 0f), Sash, t);
        }

        /// <summary>A textured loft: each band's quads wrap the same rings the shape used.</summary>
        private static void TexLoft(FatalFightMesh mesh, int sides, float[] ys, float[] ws, float[] ds, float[] zs,
            int slot, int texture, float rows)
        {
            // texRows is passed as the final argument of every quad. The rows parameter is
            // separate and only scales V.
            int texRows = 7;
            // V runs by height from 0 at the top ring to rows at the bottom ring. For the abdomen,
            // ys are -0.03 and 0.2, so span is 0.23 and its single band covers V 8 at the lower
            // ring to V 0 at the upper ring.
            float top = ys[ys.Length - 1], span = top - ys[0];
            // One band per pair of consecutive rings, so a profile with n heights gives n - 1
            // bands of quads.
            for (int b = 0; b + 1 < ys.Length; b++)
            {
                // Centre of the band on the loft axis: X 0, the middle height of the two rings and
                // the middle of their Z offsets. It is passed with each quad of the band.
                var centre = new FV(0f, (ys[b] + ys[b + 1]) * 0.5f, (zs[b] + zs[b + 1]) * 0.5f);
                float v0 = (top - ys[b]) / span * rows, v1 = (top - ys[b + 1]) / span * rows;
                for (int k = 0; k < sides; k++)
                {
                    // The corners come from RingPoint with the same profile values, so the
                    // textured quads lie on the ring shape. (k + 1) % sides joins the last side
                    // back to corner 0.
                    var p0 = FatalFightShapes.RingPoint(sides, k, ys[b], ws[b], ds[b], zs[b], 0f);
                    var p1 = FatalFightShapes.RingPoint(sides, (k + 1) % sides, ys[b], ws[b], ds[b], zs[b], 0f);
                    var p2 = FatalFightShapes.RingPoint(sides, (k + 1) % sides, ys[b + 1], ws[b + 1], ds[b + 1], zs[b + 1], 0f);
                    var p3 = FatalFightShapes.RingPoint(sides, k, ys[b + 1], ws[b + 1], ds[b + 1], zs[b + 1], 0f);
                    // Each quad maps U from 0 to 8 across its own face, so every side repeats the
                    // full eight texture columns. V goes from v0 on the lower ring to v1 on the
                    // upper ring.
                    mesh.AddQuadTex(p0, p1, p2, p3, centre, slot, texture, 0f, v0, 8f, v0, 8f, v1, 0f, v1, texRows);
                }
            }
        }

        /// <summary>Bare feet: a sole and a sloped top.</summary>
        private static void BuildShoe(FatalFightMesh mesh, FatalFightBody body)
        {
            // The foot mesh is laid out with the ankle joint at the origin. The sole lies
            // AnkleHeight below it, runs from HeelBack behind to ToeFront ahead, and narrows to
            // 0.8 of the half width at the toe. With this body that is a sole at y -0.07 from z
            // -0.055 to 0.165, 0.08 wide at the heel and 0.064 at the toe.
            float y = -body.AnkleHeight, back = -body.HeelBack, toe = body.ToeFront, half = body.FootHalfWidth;
            var bl = new FV(-half, y, back);
            var br = new FV(half, y, back);
            var fl = new FV(-half * 0.8f, y, toe);
            var fr = new FV(half * 0.8f, y, toe);
            // Top corners. The back pair rises to 0.020 above the ankle, 0.012 in from the heel.
            // The front pair is only 0.032 above the sole and 0.010 behind the toe, so the top
            // slopes down toward the toes.
            var bl2 = new FV(-half * 0.9f, 0.020f, back + 0.012f);
            var br2 = new FV(half * 0.9f, 0.020f, back + 0.012f);
            var fl2 = new FV(-half * 0.7f, y + 0.032f, toe - 0.010f);
            var fr2 = new FV(half * 0.7f, y + 0.032f, toe - 0.010f);
            // One point between sole and top, above the middle of the foot. It is passed unchanged
            // with all six quads.
            var supported = new FV(0f, y + 0.040f, 0.040f);
            int w = 7;
            // Six quads: sole, top, left side, right side, toe end and heel end.
            mesh.AddQuad(bl, br, fr, fl, supported, Shoe, w);
            mesh.AddQuad(bl2, br2, fr2, fl2, supported, Shoe, w);
            mesh.AddQuad(bl, fl, fl2, bl2, supported, Shoe, w);
            mesh.AddQuad(br, fr, fr2, br2, supported, Shoe, w);
            mesh.AddQuad(fl, fr, fr2, fl2, supported, Shoe, w);
            mesh.AddQuad(bl, br, br2, bl2, supported, Shoe, w);
        }

        /// <summary>Height of a jump clip at a given time, a parabola between take-off and landing.</summary>
        public static float AirHeight(FatalFightClip clip, float time)
        {
            // Reads the take-off and landing ticks from the clip's events. If there is no usable
            // pair (a negative take-off tick, or a landing that is not after the take-off), the
            // height is 0 for every time.
            int up = clip.EventTick(FatalFightClipEvent.TakeOff, 0);
            int down = clip.EventTick(FatalFightClipEvent.Land, 0);
            if (up < 0 || down <= up) return 0f;
            // time uses a scale where one tick is 1/15, so tick n starts at n / 15.
            float tick = 1f / 15f;
            // f runs from 0 at take-off to 1 at landing, and 4f(1 - f) peaks at 1 when f is 0.5.
            // For JumpUp (take-off 2, land 12) at time 7/15, f = (5/15) / (10/15) = 0.5, giving
            // 1.12. At f = 0.25 the height is 1.12 * 0.75 = 0.84. At and beyond either end the
            // result is 0.
            float f = (time - up * tick) / ((down - up) * tick);
            return f <= 0f || f >= 1f ? 0f : JumpApexHeight * 4f * f * (1f - f);
        }

        private static Clr Rgb(int r, int g, int b)
        {
            return FatalFightPalette.Rgb(r, g, b);
        }

        // ---------------------------------------------------------------- attacks

        private static void AddAttacks(FatalFightFighterDef def, FatalFightBody body, FatalFightModel model)
        {
            // Every normal attack slot gets a clip. The standing and crouching light punches share
            // BuildJab, and the crouching heavy kick also takes the model, because PlantArm
            // measures the fist mesh to put the hand on the floor.
            def.Set(FatalFightMove.LightPunch, BuildJab(body, false));
            def.Set(FatalFightMove.HeavyPunch, BuildWindmillChop(body));
            def.Set(FatalFightMove.LightKick, BuildSnapKick(body));
            def.Set(FatalFightMove.HeavyKick, BuildAxeKick(body));
            def.Set(FatalFightMove.CrouchLightPunch, BuildJab(body, true));
            def.Set(FatalFightMove.CrouchHeavyPunch, BuildRisingPalm(body));
            def.Set(FatalFightMove.CrouchLightKick, BuildAnklePoke(body));
            def.Set(FatalFightMove.CrouchHeavyKick, BuildTumbleSweep(body, model));
            def.Set(FatalFightMove.JumpLightPunch, BuildAirJab(body));
            def.Set(FatalFightMove.JumpHeavyPunch, BuildAirChop(body));
            def.Set(FatalFightMove.JumpLightKick, BuildAirFrontKick(body));
            def.Set(FatalFightMove.JumpHeavyKick, BuildAirSplitKick(body));
            def.Set(FatalFightMove.Throw, BuildThrow(body));
        }

        /// <summary>
        /// Builds the standing or crouching lead-hand jab from one base pose. Both variants share
        /// their keys and events and differ only in the base, the fire arm angles (92 or 112
        /// forward, 30 or 26 out) and the clip length (8 standing, 7 crouching).
        /// </summary>
        private static FatalFightClip BuildJab(FatalFightBody body, bool crouch)
        {
            // strike starts as a copy of the base, and only its relative offsets are changed
            // below, so it follows whichever base was chosen.
            FatalFightPose stance = crouch ? CrouchPose(body) : Stance(body), strike = stance;
            strike.LArmFwd -= 6f;
            strike.LElbow += 34f;
            strike.PelvisY -= 0.010f;
            strike.ChestYaw += 4f;
            strike.HeadPitch += 3f;
            // fire moves the root 0.05 forward while Shift keeps both feet on their floor spots.
            // The left arm is then set almost straight (elbow 4) and the rear arm and heel are
            // adjusted relative to the base.
            var fire = Shift(stance, 0.050f);
            fire.PelvisYaw = stance.PelvisYaw + 8f;
            fire.ChestYaw = stance.ChestYaw + 10f;
            fire.HeadYaw = stance.HeadYaw - 6f;
            fire.LArmFwd = crouch ? 112f : 92f;
            fire.LArmOut = crouch ? 26f : 30f;
            fire.LElbow = 4f;
            fire.LWrist = 0f;
            fire.RArmFwd = stance.RArmFwd + 18f;
            fire.RElbow = stance.RElbow + 16f;
            fire.RFootPitch = stance.RFootPitch + 10f;
            // deep is halfway between the extended fire pose and the base, with the left elbow
            // bent to 44 on that blend.
            var deep = FatalFightPose.Lerp(fire, stance, 0.5f);
            deep.LElbow = 44f;
            var settle = stance;
            settle.LElbow = stance.LElbow + 10f;
            settle.PelvisY -= 0.008f;
            // Tick 2 gets a hit box around the left fist and a hurt box around the extended left
            // arm. Tick 4 keeps only the arm hurt box. Active and CancelOpen both fall on tick 2
            // and Recover on tick 4, the span in which the extended arm has a box.
            return new Cb(crouch ? "CrouchLightPunch" : "LightPunch", false, body)
                .K(0, stance).K(1, strike).K(2, fire).HitHand(false, 0.075f, 0.065f)
                .HurtArm(false).K(4, deep).HurtArm(false).K(5, settle).K(6, stance)
                .Ev(FatalFightClipEvent.Active, 2).Ev(FatalFightClipEvent.CancelOpen, 2)
                .Ev(FatalFightClipEvent.Recover, 4).End(crouch ? 7 : 8);
        }

        /// <summary>
        /// Heavy punch with the right arm. It loads back (forward angle -46), sweeps over the top
        /// (168) and comes down to 132 at the fire key. Hit boxes on the right fist are keyed at
        /// ticks 4 and 5, and the arm stays hurtable through tick 6.
        /// </summary>
        private static FatalFightClip BuildWindmillChop(FatalFightBody body)
        {
            var stance = Stance(body);
            // Shift moves the body 0.03 back while the feet stay where they are. The loading pose
            // then twists the pelvis 32 degrees.
            var load = Shift(stance, -0.030f);
            load.PelvisY -= 0.020f;
            load.PelvisYaw = 32f;
            load.ChestYaw = 14f;
            load.ChestPitch = 0f;
            load.HeadYaw = -6f;
            load.RArmFwd = -46f;
            load.RArmOut = 16f;
            load.RElbow = 16f;
            load.LArmFwd = 96f;
            load.LArmOut = 26f;
            load.LElbow = 16f;
            var sweep = Shift(stance, 0.010f);
            sweep.PelvisY += 0.012f;
            sweep.PelvisYaw = 26f;
            sweep.ChestYaw = 4f;
            sweep.ChestPitch = -6f;
            sweep.HeadPitch = -4f;
            sweep.RArmFwd = 168f;
            sweep.RArmOut = 10f;
            sweep.RElbow = 26f;
            sweep.LArmFwd = 64f;
            sweep.LArmOut = 30f;
            sweep.LElbow = 50f;
            sweep.RFootPitch = 46f;
            var fire = Shift(stance, 0.130f);
            fire.PelvisY -= 0.050f;
            fire.PelvisYaw = 8f;
            fire.PelvisPitch = 16f;
            fire.ChestYaw = -14f;
            fire.ChestPitch = 14f;
            fire.HeadYaw = 14f;
            fire.HeadPitch = 6f;
            fire.RArmFwd = 132f;
            fire.RArmOut = 8f;
            fire.RElbow = 6f;
            fire.RWrist = 0f;
            fire.LArmFwd = 24f;
            fire.LArmOut = 36f;
            fire.LElbow = 84f;
            fire.RFootPitch = 56f;
            fire.LKneeOut = 8f;
            // deep goes 0.01 further forward than fire, with the chest pitched to 20 and the arm
            // lowered to 108, so the second hit frame strikes lower than the first.
            var deep = Shift(fire, 0.010f);
            deep.ChestPitch = 20f;
            deep.RArmFwd = 108f;
            deep.RElbow = 12f;
            // recede is halfway from deep back to stance, with the right elbow then bent to 60 on
            // top of the blend.
            var recede = FatalFightPose.Lerp(deep, stance, 0.5f);
            recede.RElbow = 60f;
            var settle = Shift(stance, 0.020f);
            settle.PelvisY -= 0.012f;
            settle.RArmFwd += 8f;
            // Active at 4 and Recover at 6 bracket the two hit keys. The last key is stance at
            // tick 11 and the clip ends at 13.
            return new Cb("HeavyPunch", false, body)
                .K(0, stance).K(1, load).K(2, sweep).K(4, fire).HitHand(true, 0.09f, 0.08f).HurtArm(true)
                .K(5, deep).HitHand(true, 0.09f, 0.08f).HurtArm(true).K(6, deep).HurtArm(true)
                .K(8, recede).K(10, settle).K(11, stance)
                .Ev(FatalFightClipEvent.Active, 4).Ev(FatalFightClipEvent.Recover, 6).End(13);
        }

        /// <summary>
        /// Light kick with the left foot. Foot targets are root-relative, and Reach pulls the fire
        /// target toward the hip until the left leg can reach it. The authored point (0.74, 0.62)
        /// is therefore the furthest the foot can go, not a position it is guaranteed to reach.
        /// </summary>
        private static FatalFightClip BuildSnapKick(FatalFightBody body)
        {
            var stance = Stance(body);
            var load = Shift(stance, -0.030f);
            load.LFoot = new FV(0.24f, 0.36f, 0.085f);
            load.LFootPitch = 24f;
            load.LKneeOut = 0f;
            load.PelvisPitch = 0f;
            load.ChestPitch = 4f;
            load.LArmFwd = 50f;
            load.LArmOut = 34f;
            load.LElbow = 70f;
            load.RArmFwd = 56f;
            load.RElbow = 96f;
            load.RFootPitch = 12f;
            // fire leans the body 0.06 back while the left foot goes forward and up. Shift also
            // moves the right foot target so that it stays on its floor spot.
            var fire = Shift(stance, -0.060f);
            fire.LFoot = new FV(0.74f, 0.62f, 0.085f);
            fire.LFootPitch = 56f;
            fire.LKneeOut = 0f;
            fire.PelvisPitch = -12f;
            fire.ChestPitch = -2f;
            fire.HeadPitch = 8f;
            fire.LArmFwd = 30f;
            fire.LArmOut = 40f;
            fire.LElbow = 60f;
            fire.RArmFwd = 62f;
            fire.RArmOut = 20f;
            fire.RElbow = 90f;
            fire.RFootPitch = 8f;
            // Only the left leg is fitted. The right foot keeps the spot that Shift left it on.
            fire = Reach(fire, body, false);
            var recede = Shift(stance, -0.030f);
            recede.LFoot = new FV(0.3f, 0.32f, 0.085f);
            recede.LFootPitch = 20f;
            recede.LKneeOut = 0f;
            recede.RFootPitch = 14f;
            var settle = stance;
            settle.PelvisY -= 0.022f;
            settle.ChestPitch += 2f;
            settle.HeadPitch += 3f;
            // The left foot has a hit box only at tick 2, and the left leg keeps a hurt box from
            // load through recede. The Step event at 5 falls on the settle key, where both feet
            // are back in stance.
            return new Cb("LightKick", false, body)
                .K(0, stance).K(1, load).HurtLeg(false)
                .K(2, fire).HitFoot(false, 0.070f).HurtLeg(false).K(4, recede).HurtLeg(false)
                .K(5, settle).K(7, stance)
                .Ev(FatalFightClipEvent.Active, 2).Ev(FatalFightClipEvent.CancelOpen, 2)
                .Ev(FatalFightClipEvent.Recover, 4).Ev(FatalFightClipEvent.Step, 5).End(9);
        }

        /// <summary>
        /// Heavy kick with the right leg. It rises to a target at height 1.78 by tick 3, then comes
        /// down through recede and settle, where the hit boxes are keyed at ticks 5 and 6. Every
        /// raised foot target is passed through Reach so that the right leg can actually reach it.
        /// </summary>
        private static FatalFightClip BuildAxeKick(FatalFightBody body)
        {
            var stance = Stance(body);
            var load = Shift(stance, 0.060f);
            load.RFootPitch = 52f;
            load.PelvisYaw = 30f;
            load.LArmFwd = 92f;
            load.LElbow = 26f;
            load.RArmFwd = 14f;
            load.RArmOut = 22f;
            load.HeadPitch = 0f;
            var fire = Shift(stance, 0.080f);
            fire.PelvisYaw = 20f;
            fire.PelvisPitch = -6f;
            fire.ChestPitch = 0f;
            fire.RFoot = new FV(0.42f, 0.86f, -0.26f);
            fire.RFootPitch = 40f;
            fire.RFootOut = 10f;
            fire.RKneeOut = 30f;
            fire.LArmFwd = 70f;
            fire.LArmOut = 46f;
            fire.LElbow = 30f;
            fire.RArmFwd = 30f;
            fire.RArmOut = 40f;
            fire.RElbow = 30f;
            // Reach returns the fitted pose, and the fitted pose replaces fire, so later keys copy
            // the fitted foot target rather than the authored one.
            fire = Reach(fire, body, true);
            var high = Shift(stance, 0.060f);
            high.PelvisYaw = 16f;
            high.PelvisPitch = -16f;
            high.AbdomenPitch = -4f;
            high.ChestPitch = -2f;
            high.HeadPitch = 10f;
            high.RFoot = new FV(0.32f, 1.78f, -0.12f);
            high.RFootPitch = 30f;
            high.RFootOut = 0f;
            high.RKneeOut = 0f;
            high.LArmFwd = 64f;
            high.LArmOut = 58f;
            high.LElbow = 20f;
            high.RArmFwd = 36f;
            high.RArmOut = 52f;
            high.RElbow = 24f;
            high.LFootPitch = 0f;
            high = Reach(high, body, true);
            var recede = Shift(stance, 0.080f);
            recede.PelvisYaw = 14f;
            recede.PelvisPitch = 4f;
            recede.ChestPitch = 10f;
            recede.HeadPitch = 14f;
            recede.RFoot = new FV(0.76f, 1.30f, -0.08f);
            recede.RFootPitch = -10f;
            recede.RKneeOut = 0f;
            recede.LArmFwd = 40f;
            recede.LArmOut = 48f;
            recede.LElbow = 40f;
            recede.RArmFwd = 50f;
            recede.RArmOut = 30f;
            recede.RElbow = 60f;
            recede.LFootPitch = 0f;
            recede = Reach(recede, body, true);
            // settle copies recede, pitches the chest and pelvis further and lowers the foot
            // target to 0.92. It is fitted again because the new target and pitches change what
            // the leg can reach.
            var settle = recede;
            settle.ChestPitch = 16f;
            settle.PelvisPitch = 10f;
            settle.RFoot = new FV(0.8f, 0.92f, -0.08f);
            settle = Reach(settle, body, true);
            var hold = Shift(stance, 0.040f);
            hold.RFoot = new FV(0.12f, 0.46f, -0.10f);
            hold.RFootPitch = 30f;
            hold.ChestPitch = 8f;
            hold.LArmFwd = 70f;
            hold.LElbow = 40f;
            var rest = stance;
            rest.PelvisY -= 0.02f;
            rest.RFootPitch = 40f;
            // Tick 5 adds both a foot box and a shin box, and tick 6 a foot box only. Active at 5
            // and Recover at 7 bracket them. The right leg keeps a hurt box from fire through
            // hold, and the clip ends at 13 with stance keyed at 11.
            return new Cb("HeavyKick", false, body)
                .K(0, stance).K(1, load).K(2, fire).HurtLeg(true)
                .K(3, high).HurtLeg(true).K(5, recede).HitFoot(true, 0.080f).HitShin(true, 0.050f).HurtLeg(true)
                .K(6, settle).HitFoot(true, 0.080f).HurtLeg(true).K(7, settle).HurtLeg(true)
                .K(8, hold).HurtLeg(true).K(9, rest).K(11, stance)
                .Ev(FatalFightClipEvent.Active, 5).Ev(FatalFightClipEvent.Recover, 7)
                .Ev(FatalFightClipEvent.Step, 9).End(13);
        }

        // ---------------------------------------------------------------- crouch attacks

        private static FatalFightClip BuildRisingPalm(FatalFightBody body)
        {
            // Crouching heavy punch that rises from the crouch into an upward right palm strike.
            var load = CrouchPose(body);
            var gather = load;
            gather.PelvisY -= 0.04f;
            gather.ChestPitch += 4f;
            gather.RArmFwd = -20f;
            gather.RArmOut = 16f;
            gather.RElbow = 90f;
            gather.LArmFwd = 70f;
            gather.LElbow = 30f;
            var fire = Stance(body);
            // fire starts from Stance but sets the pelvis height directly (0.80) and copies the
            // crouch feet. The body rises out of the crouch while the feet stay where the crouch
            // put them.
            fire.PelvisY = 0.80f;
            fire.PelvisPitch = 6f;
            fire.PelvisYaw = 14f;
            fire.ChestYaw = -6f;
            fire.ChestPitch = -6f;
            fire.HeadPitch = -16f;
            fire.RArmFwd = 158f;
            fire.RArmOut = 6f;
            fire.RElbow = 18f;
            fire.RWrist = -20f;
            fire.LArmFwd = 30f;
            fire.LArmOut = 30f;
            fire.LElbow = 70f;
            fire.LFoot = load.LFoot;
            fire.RFoot = load.RFoot;
            fire.RFootPitch = 54f;
            var deep = fire;
            deep.PelvisY = 0.84f;
            deep.ChestPitch = -10f;
            deep.RArmFwd = 172f;
            deep.RElbow = 4f;
            deep.HeadPitch = -20f;
            // recede is halfway from deep back to the crouch, with the right arm then lowered to
            // 100 and bent to 60.
            var recede = FatalFightPose.Lerp(deep, load, 0.5f);
            recede.RArmFwd = 100f;
            recede.RElbow = 60f;
            // The hit boxes at ticks 2 and 3 are 0.09 wide and 0.10 tall on each side of the fist
            // centre, taller than the standing punches. Active at 2 and Recover at 5 span both hit
            // keys and the hurt-only key at 5.
            return new Cb("CrouchHeavyPunch", false, body)
                .K(0, load).K(1, gather).K(2, fire).HitHand(true, 0.09f, 0.10f).HurtArm(true)
                .K(3, deep).HitHand(true, 0.09f, 0.10f).HurtArm(true).K(5, deep).HurtArm(true)
                .K(7, recede).K(9, load)
                .Ev(FatalFightClipEvent.Active, 2).Ev(FatalFightClipEvent.Recover, 5).End(12);
        }

        /// <summary>
        /// Crouching light kick along the floor. The left foot goes out to X 0.74 at height 0.05,
        /// and Reach pulls it in if the leg cannot get that far from the crouch.
        /// </summary>
        private static FatalFightClip BuildAnklePoke(FatalFightBody body)
        {
            var load = CrouchPose(body);
            var flick = Shift(load, -0.03f);
            flick.LFoot = new FV(0.32f, 0.08f, 0.10f);
            flick.LFootPitch = 0f;
            flick.ChestPitch -= 2f;
            var foot = Shift(load, -0.050f);
            foot.PelvisPitch = 18f;
            foot.ChestPitch = 6f;
            foot.LFoot = new FV(0.74f, 0.05f, 0.10f);
            foot.LFootPitch = 0f;
            foot.LFootOut = 0f;
            foot.LKneeOut = 0f;
            foot.LArmFwd = 50f;
            foot.LArmOut = 36f;
            foot.RArmFwd = 60f;
            foot.RElbow = 80f;
            foot = Reach(foot, body, false);
            var settle = Shift(load, -0.020f);
            settle.LFoot = new FV(0.36f, 0.05f, 0.10f);
            settle.LFootPitch = 0f;
            // Keyed and timed like the jab: Active and CancelOpen on tick 2, Recover on tick 4,
            // seven ticks in all.
            return new Cb("CrouchLightKick", false, body)
                .K(0, load).K(1, flick).HurtLeg(false)
                .K(2, foot).HitFoot(false, 0.07f).HurtLeg(false).K(4, settle).HurtLeg(false)
                .K(5, load).Ev(FatalFightClipEvent.Active, 2)
                .Ev(FatalFightClipEvent.CancelOpen, 2)
                .Ev(FatalFightClipEvent.Recover, 4).End(7);
        }

        /// <summary>Squat pivot: one hand plants while the rear leg sweeps round.</summary>
        private static FatalFightClip BuildTumbleSweep(FatalFightBody body, FatalFightModel model)
        {
            // Crouching heavy kick. From gather onwards every key is built in the same order.
            // First the angles and targets are edited. Then PivotFoot turns the left foot about
            // its toe (its pitch is positive) and Reach fits the sweeping right leg. PlantArm runs
            // last and re-solves the left arm so the lowest point of the left fist sits on the
            // floor at X 0.42. PlantArm must follow any change that moves the shoulder, or the
            // hand would leave its spot.
            var load = CrouchPose(body);
            var gather = load;
            gather.PelvisY = 0.40f;
            gather.PelvisPitch = 40f;
            gather.AbdomenPitch = 10f;
            gather.ChestPitch = 14f;
            gather.HeadPitch = -30f;
            gather.LArmOut = 8f;
            gather.LWrist = -30f;
            gather.RArmFwd = 30f;
            gather.RArmOut = 30f;
            gather.RElbow = 60f;
            gather.LFootPitch = 30f;
            gather.RFootPitch = 40f;
            // Plants the lowest point of the left fist on the floor at X 0.42. Each later frame
            // plants it at the same X, so the hand stays put through the turn.
            gather = PlantArm(gather, body, model, false, 0.42f);
            var turn1 = gather;
            turn1.PelvisYaw = 4f;
            turn1.ChestYaw = 10f;
            turn1.RFoot = new FV(-0.30f, 0.070f, -0.78f);
            turn1.RFootPitch = 10f;
            turn1.RFootOut = 70f;
            turn1.RKneeOut = 0f;
            turn1.LKneeOut = 24f;
            // Turns the left foot out to -6 about its toe, which PivotFoot keeps fixed.
            turn1 = PivotFoot(turn1, body, false, -6f);
            turn1 = Reach(turn1, body, true);
            turn1 = PlantArm(turn1, body, model, false, 0.42f);
            // turn2r starts again from gather, not from turn1, so only the fields set here differ
            // from the gathered pose.
            var turn2r = gather;
            turn2r.PelvisY = 0.38f;
            turn2r.PelvisYaw = -24f;
            turn2r.ChestYaw = 18f;
            turn2r.HeadYaw = 20f;
            turn2r.RFoot = new FV(0.50f, 0.060f, -0.34f);
            turn2r.RFootPitch = 0f;
            turn2r.RFootOut = 40f;
            turn2r.RKneeOut = 20f;
            turn2r.RArmFwd = 10f;
            turn2r.RArmOut = 50f;
            turn2r = PivotFoot(turn2r, body, false, 24f);
            turn2r = Reach(turn2r, body, true);
            turn2r = PlantArm(turn2r, body, model, false, 0.42f);
            // turn2f builds on turn2r and carries the sweep further forward, with the right foot
            // target at X 0.78 and the pelvis turned to -40.
            var turn2f = turn2r;
            turn2f.PelvisYaw = -40f;
            turn2f.ChestYaw = 24f;
            turn2f.RFoot = new FV(0.78f, 0.06f, -0.12f);
            turn2f.RFootOut = 20f;
            turn2f.RKneeOut = 10f;
            turn2f = PivotFoot(turn2f, body, false, 40f);
            turn2f = Reach(turn2f, body, true);
            turn2f = PlantArm(turn2f, body, model, false, 0.42f);
            var lift = gather;
            lift.PelvisY = 0.42f;
            lift.PelvisYaw = 6f;
            lift.RFoot = new FV(0.10f, 0.12f, -0.20f);
            lift.RFootPitch = 20f;
            lift.RFootOut = 30f;
            lift.RKneeOut = 30f;
            lift = PivotFoot(lift, body, false, 12f);
            lift = PlantArm(lift, body, model, false, 0.42f);
            var settle = load;
            settle.PelvisY = 0.46f;
            settle.PelvisPitch = 34f;
            settle.LArmFwd = 60f;
            settle.LElbow = 50f;
            // Tick 4 gets a right shin box plus a fixed box along the floor from X 0.30 to 1.0 and
            // height 0 to 0.24. Tick 5 gets only the shin box. Active at 4 and Recover at 6
            // bracket them.
            return new Cb("CrouchHeavyKick", false, body)
                .K(0, load).K(1, gather)
                .K(3, turn1).HurtLeg(true)
                .K(4, turn2r).HitShin(true, 0.060f).HitBox(0.30f, 0f, 1.0f, 0.24f).HurtLeg(true)
                .K(5, turn2f).HitShin(true, 0.060f).HurtLeg(true).K(6, turn2f).HurtLeg(true)
                .K(7, lift).K(9, settle).K(11, load)
                .Ev(FatalFightClipEvent.Active, 4).Ev(FatalFightClipEvent.Recover, 6).End(13);
        }

        // ---------------------------------------------------------------- air attacks

        private static FatalFightClip BuildAirJab(FatalFightBody body)
        {
            // Jumping attacks start from AirPose, and none of their poses sets RootY. AirHeight
            // computes a jump's height from the jump clip's own TakeOff and Land events.
            var held = AirPose(body);
            var reach = held;
            reach.PelvisYaw = 34f;
            reach.ChestYaw = 14f;
            reach.ChestPitch = 18f;
            reach.HeadYaw = -6f;
            reach.HeadPitch = 10f;
            reach.LArmFwd = 98f;
            reach.LArmOut = 30f;
            reach.LElbow = 4f;
            reach.LWrist = 0f;
            reach.RArmFwd = 40f;
            reach.RArmOut = 30f;
            reach.RElbow = 100f;
            // The hit box and the left arm hurt box are keyed only at tick 1. Active is at 1 and
            // Recover at 4, and the clip runs 8 ticks.
            return new Cb("JumpLightPunch", false, body)
                .K(0, held).K(1, reach).HitHand(false, 0.075f, 0.075f).HurtArm(false)
                .K(4, FatalFightPose.Lerp(reach, held, 0.5f)).K(6, held)
                .Ev(FatalFightClipEvent.Active, 1).Ev(FatalFightClipEvent.Recover, 4).End(8).NoInBetween();
        }

        /// <summary>
        /// Jumping heavy punch. swing raises the right arm over the head (176), and arrive brings
        /// it down to 118 with the chest pitched forward to 26, where the hit box is keyed at tick
        /// 3.
        /// </summary>
        private static FatalFightClip BuildAirChop(FatalFightBody body)
        {
            var held = AirPose(body);
            var swing = held;
            swing.PelvisYaw = 30f;
            swing.ChestYaw = 14f;
            swing.ChestPitch = -10f;
            swing.HeadPitch = -6f;
            swing.RArmFwd = 176f;
            swing.RArmOut = 14f;
            swing.RElbow = 30f;
            swing.LArmFwd = 90f;
            swing.LElbow = 30f;
            var arrive = held;
            arrive.PelvisYaw = 6f;
            arrive.ChestYaw = -16f;
            arrive.ChestPitch = 26f;
            arrive.AbdomenPitch = 8f;
            arrive.HeadYaw = 12f;
            arrive.HeadPitch = 8f;
            arrive.RArmFwd = 118f;
            arrive.RArmOut = 10f;
            arrive.RElbow = 6f;
            arrive.LArmFwd = 30f;
            arrive.LArmOut = 40f;
            arrive.LElbow = 80f;
            // held2 continues from arrive with the arm lower still (98) and the chest at 30. Ticks
            // 8 and 9 then ease back to held.
            var held2 = arrive;
            held2.RArmFwd = 98f;
            held2.ChestPitch = 30f;
            return new Cb("JumpHeavyPunch", false, body)
                .K(0, held).K(1, swing).K(3, arrive).HitHand(true, 0.09f, 0.09f).HurtArm(true)
                .K(6, held2).K(8, FatalFightPose.Lerp(held2, held, 0.5f)).K(9, held)
                .Ev(FatalFightClipEvent.Active, 3).Ev(FatalFightClipEvent.Recover, 6).End(10).NoInBetween();
        }

        /// <summary>
        /// Jumping light kick. The extended kick is keyed at tick 1 with the hit box. The pose
        /// called fire, keyed at tick 4, pulls the left foot back to (0.32, 0.30) and has only a
        /// hurt box.
        /// </summary>
        private static FatalFightClip BuildAirFrontKick(FatalFightBody body)
        {
            var held = AirPose(body);
            var load = held;
            load.PelvisPitch = -12f;
            load.ChestPitch = 10f;
            load.LFoot = new FV(0.66f, 0.22f, 0.085f);
            load.LFootPitch = 60f;
            load.LKneeOut = 0f;
            load.RFoot = new FV(-0.16f, 0.36f, -0.11f);
            load.RFootPitch = 44f;
            load.LArmFwd = 40f;
            load.LArmOut = 44f;
            load.LElbow = 50f;
            load.RArmFwd = 70f;
            load.RArmOut = 24f;
            load.RElbow = 100f;
            // ReachBoth fits the right leg first and then the left.
            load = ReachBoth(load, body);
            var fire = held;
            fire.LFoot = new FV(0.32f, 0.30f, 0.085f);
            return new Cb("JumpLightKick", false, body)
                .K(0, held).K(1, load).HitFoot(false, 0.080f).HurtLeg(false).K(4, fire).HurtLeg(false).K(6, held)
                .Ev(FatalFightClipEvent.Active, 1).Ev(FatalFightClipEvent.Recover, 4).End(8).NoInBetween();
        }

        /// <summary>
        /// Jumping heavy kick. wind draws both feet up. peak throws the left foot forward to 0.86
        /// and the right back to -0.72, and at tick 2 it gets a left foot box, a left shin box and
        /// hurt boxes on both legs.
        /// </summary>
        private static FatalFightClip BuildAirSplitKick(FatalFightBody body)
        {
            var held = AirPose(body);
            var wind = held;
            wind.LFoot = new FV(0.14f, 0.46f, 0.085f);
            wind.RFoot = new FV(-0.04f, 0.40f, -0.11f);
            wind.LArmFwd = 60f;
            wind.RArmFwd = 50f;
            wind.ChestPitch = 14f;
            wind = ReachBoth(wind, body);
            var peak = held;
            peak.PelvisPitch = -4f;
            peak.ChestPitch = 8f;
            peak.HeadPitch = 6f;
            peak.LFoot = new FV(0.86f, 0.62f, 0.085f);
            peak.LFootPitch = 50f;
            peak.LKneeOut = 0f;
            peak.RFoot = new FV(-0.72f, 0.50f, -0.11f);
            peak.RFootPitch = 70f;
            peak.RKneeOut = 0f;
            peak.LArmFwd = 80f;
            peak.LArmOut = 70f;
            peak.LElbow = 10f;
            peak.RArmFwd = 40f;
            peak.RArmOut = 74f;
            peak.RElbow = 16f;
            peak = ReachBoth(peak, body);
            // recede blends peak halfway back to held and is fitted again with ReachBoth before it
            // is keyed at tick 6.
            var recede = FatalFightPose.Lerp(peak, held, 0.5f);
            recede = ReachBoth(recede, body);
            return new Cb("JumpHeavyKick", false, body)
                .K(0, held).K(1, wind).K(2, peak).HitFoot(false, 0.080f).HitShin(false, 0.050f).HurtLeg(false).HurtLeg(true)
                .K(6, recede).HurtLeg(false).K(8, held)
                .Ev(FatalFightClipEvent.Active, 2).Ev(FatalFightClipEvent.Recover, 6).End(10).NoInBetween();
        }

        // ---------------------------------------------------------------- throw

        /// <summary>
        /// She climbs onto the victim, then somersaults over and lands behind, the tuck rotated about
        /// a moving centre on each frame of the arc.
        /// </summary>
        private static FatalFightClip BuildThrow(FatalFightBody body)
        {
            // Keyed in three parts. Ground frames 0 to 4 climb onto the victim (the root rises to
            // 0.46). Four rotated tuck frames follow at ticks 5 to 8. The landing is keyed at 9
            // and the pose is back in stance by 12. Grab at 1 and Release at 4 bracket the climb,
            // and the clip lasts ThrowTicks.
            var load = Stance(body);
            var turn = Shift(load, 0.040f);
            turn.PelvisPitch = 10f;
            turn.ChestPitch = 8f;
            turn.LArmFwd = 100f;
            turn.LArmOut = 26f;
            turn.LElbow = 24f;
            turn.RArmFwd = 92f;
            turn.RArmOut = -4f;
            turn.RElbow = 30f;
            var lift = Shift(load, 0.080f);
            lift.PelvisY -= 0.040f;
            lift.PelvisPitch = 14f;
            lift.ChestPitch = 6f;
            lift.LArmFwd = 106f;
            lift.LArmOut = 22f;
            lift.LElbow = 56f;
            lift.RArmFwd = 98f;
            lift.RArmOut = -8f;
            lift.RElbow = 60f;
            lift.RFootPitch = 46f;
            // engage lifts the whole root by 0.30 and sets both feet high with negative pitch, so
            // the feet rest above the floor. ReachBoth then fits both legs to those targets.
            var engage = load;
            engage.RootX = 0.040f;
            engage.RootY = 0.300f;
            engage.PelvisY = 0.70f;
            engage.PelvisYaw = 14f;
            engage.PelvisPitch = -10f;
            engage.ChestPitch = 18f;
            engage.HeadPitch = 4f;
            engage.LArmFwd = 100f;
            engage.LArmOut = 20f;
            engage.LElbow = 70f;
            engage.RArmFwd = 94f;
            engage.RArmOut = -6f;
            engage.RElbow = 74f;
            engage.LFoot = new FV(0.34f, 0.46f, 0.080f);
            engage.LFootPitch = -40f;
            engage.LFootOut = 0f;
            engage.RFoot = new FV(0.30f, 0.32f, -0.080f);
            engage.RFootPitch = -30f;
            engage.RFootOut = 0f;
            engage = ReachBoth(engage, body);
            var v0 = engage;
            v0.RootX = 0f;
            v0.RootY = 0.46f;
            v0.PelvisY = 0.620f;
            v0.PelvisPitch = -36f;
            v0.ChestPitch = 30f;
            v0.HeadPitch = 10f;
            v0.LArmFwd = 120f;
            v0.LElbow = 50f;
            v0.RArmFwd = 112f;
            v0.RElbow = 56f;
            v0.LFoot = new FV(0.38f, 0.50f, 0.08f);
            v0.LFootPitch = -70f;
            v0.RFoot = new FV(0.36f, 0.38f, -0.08f);
            v0.RFootPitch = -64f;
            v0 = ReachBoth(v0, body);
            var mount = v0;
            mount.PelvisPitch = -60f;
            mount.ChestPitch = -6f;
            mount.HeadPitch = -16f;
            mount.LArmFwd = 150f;
            mount.LArmOut = 30f;
            mount.LElbow = 20f;
            mount.RArmFwd = 140f;
            mount.RArmOut = 24f;
            mount.RElbow = 20f;
            mount.LFoot = new FV(0.56f, 0.62f, 0.080f);
            mount.RFoot = new FV(0.54f, 0.50f, -0.080f);
            mount = ReachBoth(mount, body);
            // The four arc frames for ticks 5 to 8. For each frame the arrays give the turn in
            // degrees, the horizontal position of the rotation centre and the height of that
            // centre.
            var tuck = SomersaultTuck(body);
            float[] degrees = { -150f, -210f, -265f, -320f };
            float[] hanging = { -0.10f, -0.16f, -0.16f, -0.10f };
            float[] rising = { 1.56f, 1.66f, 1.6f, 1.34f };
            var land = LandSquash(body);
            land.PelvisY = 0.54f;
            // airForward is halfway from the landing squash back to the load stance, keyed at tick
            // 11.
            var airForward = FatalFightPose.Lerp(land, load, 0.5f);
            var cb = new Cb("Throw", false, body);
            cb.K(0, turn);
            // A fixed hit box at tick 0, from X 0.30 to 0.92 and height 0.80 to 1.60. It does not
            // follow the skeleton.
            cb.HitBox(0.30f, 0.80f, 0.92f, 1.60f);
            cb.HurtArm(false).K(1, lift).HurtArm(false).HurtArm(true)
                .K(2, engage).K(3, v0).K(4, mount);
            // Each frame places the tuck so that the rotation centre is 0.06 ahead of and 0.08
            // above the pelvis, the same offset the forward jump uses, and then Rotate turns the
            // figure about that centre. For frame 0, RootX = -0.16 and RootY = 1.56 - 0.84 - 0.08
            // = 0.64, so the pelvis is at (-0.16, 1.48) and the -150 degree turn is about (-0.10,
            // 1.56).
            for (int b = 0; b < degrees.Length; b++)
            {
                var p = tuck;
                p.RootX = hanging[b] - 0.060f;
                p.RootY = rising[b] - tuck.PelvisY - 0.08f;
                // KR keeps the knee angles that Rotate derived instead of passing the pose through
                // KneesForward.
                cb.KR(5 + b, Rotate(p, body, degrees[b], hanging[b], rising[b]));
            }
            return cb.K(9, land).K(11, airForward).K(12, load).Ev(FatalFightClipEvent.Active, 0)
                .Ev(FatalFightClipEvent.Grab, 1).Ev(FatalFightClipEvent.Release, 4)
                .Ev(FatalFightClipEvent.Recover, 11).End(ThrowTicks);
        }

        /// <summary>
        /// Victim placement for each of the 14 throw ticks: an X offset, a height, and a facing
        /// that is -1 on every tick. X grows from 0.66 to 1.48 as the throw passes over. Y rises to
        /// 0.44 at tick 7 and is 0 again from tick 10.
        /// </summary>
        public static readonly float[] ThrowVictimX = { 0.66f, 0.64f, 0.62f, 0.62f, 0.72f, 0.86f, 1.00f, 1.14f,
                                                        1.28f, 1.38f, 1.46f, 1.48f, 1.48f, 1.48f };
        public static readonly float[] ThrowVictimY = { 0f, 0f, 0f, 0f, 0.06f, 0.22f, 0.36f, 0.44f, 0.42f,
                                                        0.26f, 0f, 0f, 0f, 0f };
        public static readonly int[] ThrowVictimFacing = { -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };

        // ---------------------------------------------------------------- movement and states

        private static void AddMoves(FatalFightFighterDef def, FatalFightBody body, FatalFightModel model)
        {
            // JumpForward gets the somersault clip. Blocks and block-hits come in standing and
            // crouching variants from one builder each.
            def.Set(FatalFightMove.Stand, BuildStand(body));
            def.Set(FatalFightMove.WalkForward, BuildWalkForward(body));
            def.Set(FatalFightMove.WalkBack, BuildWalkBack(body));
            def.Set(FatalFightMove.CrouchDown, BuildCrouchDown(body));
            def.Set(FatalFightMove.Crouch, BuildCrouch(body));
            def.Set(FatalFightMove.StandUp, BuildStandUp(body));
            def.Set(FatalFightMove.JumpUp, BuildJumpUp(body));
            def.Set(FatalFightMove.JumpForward, BuildSomersault(body));
            def.Set(FatalFightMove.JumpBack, BuildJumpBack(body));
            def.Set(FatalFightMove.Land, BuildLand(body));
            def.Set(FatalFightMove.BlockStand, BuildBlock(body, false));
            def.Set(FatalFightMove.BlockCrouch, BuildBlock(body, true));
            def.Set(FatalFightMove.BlockHitStand, BuildBlockHit(body, false));
            def.Set(FatalFightMove.BlockHitCrouch, BuildBlockHit(body, true));
        }

        /// <summary>
        /// Looping idle of 16 ticks. stance is keyed at 0, 6, 9 and 14, so the loop wraps from the
        /// last key back to the same pose at tick 0.
        /// </summary>
        private static FatalFightClip BuildStand(FatalFightBody body)
        {
            var stance = Stance(body);
            var sink = stance;
            sink.PelvisY -= 0.035f;
            sink.PelvisPitch += 3f;
            sink.ChestPitch += 3f;
            sink.HeadPitch += 3f;
            sink.LFootPitch = 2f;
            sink.RFootPitch = 24f;
            sink.LArmFwd -= 4f;
            sink.LElbow += 6f;
            sink.RArmFwd += 6f;
            var shrug = sink;
            shrug.RArmFwd += 10f;
            shrug.RElbow += 14f;
            shrug.LWrist = 4f;
            shrug.LArmOut += 4f;
            shrug.ChestYaw += 3f;
            var rise = stance;
            rise.PelvisY += 0.012f;
            rise.LFootPitch = 22f;
            rise.RFootPitch = 40f;
            rise.ChestPitch -= 2f;
            rise.HeadPitch -= 2f;
            rise.RArmFwd += 4f;
            rise.LArmFwd += 3f;
            var glance = sink;
            glance.PelvisY -= 0.006f;
            glance.LArmFwd -= 6f;
            glance.LElbow += 18f;
            glance.RArmFwd -= 4f;
            glance.HeadYaw += 4f;
            return new Cb("Stand", true, body)
                .K(0, stance).K(2, sink).K(4, shrug).K(6, stance).K(7, rise).K(9, stance)
                .K(11, glance).K(14, stance).End(16);
        }

        /// <summary>
        /// step is the distance covered in one tick at WalkForwardSpeed (0.8 / 15, about 0.053).
        /// Foot X is root-relative, so a foot standing still on the floor must lose one step of
        /// local X per tick. The left foot is at lx + 8 steps at tick 4 and drops one step per tick
        /// to lx at tick 12 (tick 0), then swings forward 8 steps over ticks 0 to 4. The right foot
        /// does the same half a cycle later: planted from tick 10 to tick 6 of the next loop,
        /// swinging from 6 to 10.
        /// </summary>
        private static FatalFightClip BuildWalkForward(FatalFightBody body)
        {
            var stance = Stance(body);
            float step = WalkForwardSpeed / 15f;
            // Both feet start 4 steps behind their stance X, so across the cycle each foot ranges
            // from 4 steps behind to 4 steps ahead of its stance spot.
            float lx = stance.LFoot.X - 4f * step;
            float rx = stance.RFoot.X - 4f * step;
            float lz = stance.LFoot.Z;
            float rz = stance.RFoot.Z;
            var contact = stance;
            contact.LFoot = V(lx, 0f, lz);
            contact.RFoot = V(rx + 6f * step, 0f, rz);
            var leftPass = stance;
            leftPass.PelvisY += 0.012f;
            leftPass.ChestYaw += 3f;
            leftPass.LArmFwd += 6f;
            leftPass.RArmFwd -= 6f;
            leftPass.LFoot = V(lx + 4f * step, 0.05f, lz);
            leftPass.LFootPitch = -4f;
            leftPass.RFoot = V(rx + 4f * step, 0f, rz);
            leftPass.RFootPitch = 40f;
            var leftPlant = stance;
            leftPlant.PelvisY -= 0.04f;
            leftPlant.ChestPitch += 2f;
            leftPlant.LElbow += 6f;
            leftPlant.LFoot = V(lx + 8f * step, 0f, lz);
            leftPlant.LFootPitch = -6f;
            leftPlant.RFoot = V(rx + 2f * step, 0f, rz);
            leftPlant.RFootPitch = 42f;
            var leftLoad = stance;
            leftLoad.PelvisY -= 0.022f;
            leftLoad.ChestPitch += 3f;
            leftLoad.HeadPitch += 2f;
            leftLoad.LFoot = V(lx + 7f * step, 0f, lz);
            leftLoad.RFoot = V(rx + step, 0f, rz);
            leftLoad.RFootPitch = 46f;
            var rightPush = stance;
            rightPush.PelvisY -= 0.012f;
            rightPush.ChestYaw -= 2f;
            rightPush.RArmFwd += 6f;
            rightPush.LFoot = V(lx + 6f * step, 0f, lz);
            rightPush.RFoot = V(rx, 0f, rz);
            rightPush.RFootPitch = 52f;
            var rightPass = stance;
            rightPass.PelvisY += 0.01f;
            rightPass.ChestYaw -= 3f;
            rightPass.LArmFwd -= 4f;
            rightPass.RArmFwd += 4f;
            rightPass.LFoot = V(lx + 4f * step, 0f, lz);
            rightPass.RFoot = V(rx + 4f * step, 0.06f, rz);
            rightPass.RFootPitch = 30f;
            var rightPlant = stance;
            rightPlant.PelvisY -= 0.01f;
            rightPlant.ChestPitch += 1f;
            rightPlant.LFoot = V(lx + 2f * step, 0f, lz);
            rightPlant.RFoot = V(rx + 8f * step, 0f, rz);
            var rightLoad = stance;
            rightLoad.PelvisY -= 0.018f;
            rightLoad.HeadPitch += 2f;
            rightLoad.LFoot = V(lx + step, 0f, lz);
            rightLoad.RFoot = V(rx + 7f * step, 0f, rz);
            rightLoad.RFootPitch = 22f;
            // L keys blend linearly, so the one-step-per-tick slide of a planted foot also holds
            // on ticks between the authored keys. The two Step events fall on the plant ticks 4
            // and 10.
            return new Cb("WalkForward", true, body)
                .L(0, contact).L(2, leftPass).L(4, leftPlant).L(5, leftLoad).L(6, rightPush)
                .L(8, rightPass).L(10, rightPlant).L(11, rightLoad)
                .Ev(FatalFightClipEvent.Step, 4).Ev(FatalFightClipEvent.Step, 10).End(12).WithSpeed(WalkForwardSpeed);
        }

        /// <summary>
        /// Mirrors the forward walk with a positive step of 0.62 / 15, about 0.041. Moving
        /// backwards, a planted foot gains one step of local X per tick. The right foot plants at
        /// rx at tick 4 and reaches rx + 8 steps at tick 12, and the left plants at lx at tick 10
        /// and reaches lx + 8 steps at tick 6 of the next loop.
        /// </summary>
        private static FatalFightClip BuildWalkBack(FatalFightBody body)
        {
            var stance = Stance(body);
            // The guard is adjusted on the base copy itself, so every key of the walk inherits the
            // extra chest and head pitch and the raised right arm.
            stance.ChestPitch += 2f;
            stance.HeadPitch += 2f;
            stance.RArmFwd += 8f;
            stance.RElbow += 8f;
            // Negating the negative speed gives a positive step, so the offsets below have the
            // same signs as in the forward walk.
            float step = -WalkBackSpeed / 15f;
            float rx = stance.RFoot.X - 4f * step;
            float lx = stance.LFoot.X - 4f * step;
            float lz = stance.LFoot.Z;
            float rz = stance.RFoot.Z;
            var contact = stance;
            contact.RFoot = V(rx + 8f * step, 0f, rz);
            contact.LFoot = V(lx + 2f * step, 0f, lz);
            var rightPass = stance;
            rightPass.PelvisY += 0.008f;
            rightPass.ChestYaw -= 2f;
            rightPass.RFoot = V(rx + 4f * step, 0.05f, rz);
            rightPass.RFootPitch = 34f;
            rightPass.LFoot = V(lx + 4f * step, 0f, lz);
            var rightPlant = stance;
            rightPlant.PelvisY -= 0.012f;
            rightPlant.RFoot = V(rx, 0f, rz);
            rightPlant.RFootPitch = 26f;
            rightPlant.LFoot = V(lx + 6f * step, 0f, lz);
            var rightLoad = stance;
            rightLoad.PelvisY -= 0.02f;
            rightLoad.ChestPitch += 2f;
            rightLoad.HeadPitch += 2f;
            rightLoad.RFoot = V(rx + step, 0f, rz);
            rightLoad.LFoot = V(lx + 7f * step, 0f, lz);
            var leftPush = stance;
            leftPush.PelvisY -= 0.012f;
            leftPush.ChestYaw += 2f;
            leftPush.RFoot = V(rx + 2f * step, 0f, rz);
            leftPush.LFoot = V(lx + 8f * step, 0f, lz);
            leftPush.LFootPitch = 22f;
            var leftPass = stance;
            leftPass.PelvisY += 0.006f;
            leftPass.ChestYaw += 3f;
            leftPass.LArmFwd += 4f;
            leftPass.RFoot = V(rx + 4f * step, 0f, rz);
            leftPass.LFoot = V(lx + 4f * step, 0.045f, lz);
            leftPass.LFootPitch = 10f;
            var leftPlant = stance;
            leftPlant.PelvisY -= 0.012f;
            leftPlant.RFoot = V(rx + 6f * step, 0f, rz);
            leftPlant.LFoot = V(lx, 0f, lz);
            var leftLoad = stance;
            leftLoad.PelvisY -= 0.018f;
            leftLoad.HeadPitch += 2f;
            leftLoad.RFoot = V(rx + 7f * step, 0f, rz);
            leftLoad.LFoot = V(lx + step, 0f, lz);
            return new Cb("WalkBack", true, body)
                .L(0, contact).L(2, rightPass).L(4, rightPlant).L(5, rightLoad).L(6, leftPush)
                .L(8, leftPass).L(10, leftPlant).L(11, leftLoad)
                .Ev(FatalFightClipEvent.Step, 4).Ev(FatalFightClipEvent.Step, 10).End(12).WithSpeed(WalkBackSpeed);
        }

        /// <summary>
        /// Starts already halfway to the crouch, dips 0.04 below the crouch at tick 1 and settles
        /// into it at tick 3, four ticks in all.
        /// </summary>
        private static FatalFightClip BuildCrouchDown(FatalFightBody body)
        {
            var stance = Stance(body);
            var crouch = CrouchPose(body);
            var halfway = FatalFightPose.Lerp(stance, crouch, 0.5f);
            var dip = crouch;
            dip.PelvisY -= 0.04f;
            dip.ChestPitch += 4f;
            dip.HeadPitch += 6f;
            dip.LArmFwd -= 6f;
            return new Cb("CrouchDown", false, body).K(0, halfway).K(1, dip).K(3, crouch).End(4);
        }

        /// <summary>
        /// Looping 16-tick crouch idle that starts and ends on the plain crouch. guard is built on
        /// breathe, so it keeps the 0.02 drop as well.
        /// </summary>
        private static FatalFightClip BuildCrouch(FatalFightBody body)
        {
            var crouch = CrouchPose(body);
            var breathe = crouch;
            breathe.PelvisY -= 0.02f;
            breathe.ChestPitch += 3f;
            breathe.HeadPitch += 4f;
            breathe.RArmFwd += 4f;
            var guard = breathe;
            guard.LArmFwd -= 8f;
            guard.LElbow -= 12f;
            guard.ChestYaw += 3f;
            var lean = Shift(crouch, -0.02f);
            lean.PelvisY += 0.006f;
            lean.ChestPitch -= 2f;
            lean.HeadYaw += 3f;
            lean.RElbow += 10f;
            return new Cb("Crouch", true, body)
                .K(0, crouch).K(3, breathe).K(6, guard).K(8, breathe).K(11, lean).K(14, crouch).End(16);
        }

        /// <summary>
        /// rising is 55% of the way from the crouch to stance. overshoot lifts the pelvis 0.014
        /// above stance at tick 1 before stance is keyed at 3.
        /// </summary>
        private static FatalFightClip BuildStandUp(FatalFightBody body)
        {
            var stance = Stance(body);
            var rising = FatalFightPose.Lerp(CrouchPose(body), stance, 0.55f);
            rising.ChestPitch += 3f;
            var overshoot = stance;
            overshoot.PelvisY += 0.014f;
            overshoot.LFootPitch = 18f;
            overshoot.HeadPitch -= 3f;
            return new Cb("StandUp", false, body).K(0, rising).K(1, overshoot).K(3, stance).End(4);
        }

        /// <summary>
        /// Shared crouch before a jump. dir &gt; 0 means forward, dir &lt; 0 back and 0 straight
        /// up. Pelvis pitch is 30, 14 or 22 accordingly, and only the backward dip shifts the body
        /// 0.05 back over the feet.
        /// </summary>
        private static FatalFightPose JumpDip(FatalFightBody body, int dir)
        {
            var p = Stance(body);
            p.PelvisY = 0.62f;
            p.PelvisPitch = dir > 0 ? 30f : dir < 0 ? 14f : 22f;
            p.ChestPitch = 14f;
            p.HeadPitch = -10f;
            p.LArmFwd = -26f;
            p.LArmOut = 18f;
            p.LElbow = 24f;
            p.RArmFwd = -34f;
            p.RArmOut = 14f;
            p.RElbow = 20f;
            p.LFootPitch = 6f;
            p.RFootPitch = 34f;
            p.LKneeOut = 10f;
            p.RKneeOut = 12f;
            return dir < 0 ? Shift(p, -0.05f) : p;
        }

        /// <summary>
        /// Take-off pose with both arms overhead and the pelvis at 0.92. Pelvis pitch is 6 forward,
        /// -10 back and 0 straight up, and chest pitch is 6 forward and -4 for both other
        /// directions.
        /// </summary>
        private static FatalFightPose JumpLaunch(FatalFightBody body, int dir)
        {
            var p = Stance(body);
            p.PelvisY = 0.92f;
            p.PelvisPitch = dir > 0 ? 6f : dir < 0 ? -10f : 0f;
            p.ChestPitch = dir > 0 ? 6f : -4f;
            p.HeadPitch = -10f;
            p.LArmFwd = 160f;
            p.LArmOut = 22f;
            p.LElbow = 16f;
            p.RArmFwd = 146f;
            p.RArmOut = 18f;
            p.RElbow = 24f;
            p.LFootPitch = 56f;
            p.RFootPitch = 60f;
            return p;
        }

        /// <summary>
        /// Landing compression shared by the three jumps, the standalone Land clip and the throw,
        /// which lowers it further to 0.54.
        /// </summary>
        private static FatalFightPose LandSquash(FatalFightBody body)
        {
            var p = Stance(body);
            p.PelvisY = 0.58f;
            p.PelvisPitch = 24f;
            p.AbdomenPitch = 6f;
            p.ChestPitch = 14f;
            p.HeadPitch = -16f;
            p.LArmFwd = 52f;
            p.LArmOut = 36f;
            p.LElbow = 40f;
            p.RArmFwd = 30f;
            p.RArmOut = 26f;
            p.RElbow = 60f;
            p.LFootPitch = 0f;
            p.RFootPitch = 20f;
            p.LKneeOut = 12f;
            p.RKneeOut = 14f;
            return p;
        }

        /// <summary>
        /// Pose just before landing, with both feet reaching down. lead and rear are the X of the
        /// left and right foot targets, 0.04 and 0.03 above the root, and ReachBoth fits both legs
        /// to them.
        /// </summary>
        private static FatalFightPose JumpReach(FatalFightBody body, float lead, float rear)
        {
            var p = AirPose(body);
            p.PelvisY = 0.88f;
            p.PelvisPitch = 6f;
            p.HeadPitch = -6f;
            p.LArmFwd = 70f;
            p.LArmOut = 40f;
            p.LElbow = 34f;
            p.RArmFwd = 40f;
            p.RArmOut = 32f;
            p.RElbow = 40f;
            p.LFoot = V(lead, 0.04f, 0.09f);
            p.LFootPitch = 24f;
            p.RFoot = V(rear, 0.03f, -0.12f);
            p.RFootPitch = 30f;
            return ReachBoth(p, body);
        }

        /// <summary>
        /// TakeOff at 2 and Land at 12 give AirHeight a ten-tick arc that peaks at tick 7, the same
        /// tick as the Apex event. None of these poses sets RootY, so height comes only from those
        /// events.
        /// </summary>
        private static FatalFightClip BuildJumpUp(FatalFightBody body)
        {
            var stance = Stance(body);
            var dip = JumpDip(body, 0);
            var launch = JumpLaunch(body, 0);
            var apex = AirPose(body);
            apex.PelvisY = 0.9f;
            apex.PelvisPitch = 4f;
            apex.ChestPitch = 10f;
            apex.HeadPitch = 0f;
            apex.LFoot = V(0.2f, 0.44f, 0.09f);
            apex.RFoot = V(0f, 0.38f, -0.11f);
            apex.LFootPitch = 40f;
            apex.RFootPitch = 46f;
            apex.LArmFwd = 92f;
            apex.LArmOut = 40f;
            apex.LElbow = 30f;
            apex.RArmFwd = 58f;
            apex.RArmOut = 40f;
            apex.RElbow = 36f;
            var rising = FatalFightPose.Lerp(launch, apex, 0.5f);
            rising.LFootPitch = 46f;
            rising.RFootPitch = 50f;
            var hang = apex;
            hang.LArmFwd = 86f;
            hang.RArmFwd = 64f;
            hang.HeadPitch = 4f;
            var fall = FatalFightPose.Lerp(apex, JumpReach(body, 0.22f, -0.16f), 0.5f);
            var reach = JumpReach(body, 0.24f, -0.18f);
            var land = LandSquash(body);
            return new Cb("JumpUp", false, body)
                .K(0, stance).K(1, dip).K(2, launch).K(3, rising).K(4, apex).K(7, hang).K(9, fall)
                .K(10, reach).K(12, land).K(13, FatalFightPose.Lerp(land, stance, 0.5f))
                .Ev(FatalFightClipEvent.TakeOff, 2).Ev(FatalFightClipEvent.Apex, 7)
                .Ev(FatalFightClipEvent.Land, 12).End(14);
        }

        /// <summary>
        /// Tight tuck used by the forward jump and by the throw arc, with both feet pulled up to
        /// about 0.45 and fitted by ReachBoth. Its PelvisY of 0.84 plus 0.08 gives the height of
        /// the rotation centre in both callers.
        /// </summary>
        private static FatalFightPose SomersaultTuck(FatalFightBody body)
        {
            var p = AirPose(body);
            p.PelvisY = 0.84f;
            p.PelvisYaw = 0f;
            p.PelvisPitch = 12f;
            p.PelvisRoll = 0f;
            p.AbdomenYaw = 0f;
            p.AbdomenPitch = 6f;
            p.ChestYaw = 4f;
            p.ChestPitch = 4f;
            p.HeadYaw = 14f;
            p.HeadPitch = 16f;
            p.LArmFwd = 80f;
            p.LArmOut = 8f;
            p.LElbow = 40f;
            p.RArmFwd = 72f;
            p.RArmOut = 4f;
            p.RElbow = 48f;
            p.LFoot = V(0.3f, 0.5f, 0.07f);
            p.LFootOut = 0f;
            p.LFootPitch = 40f;
            p.RFoot = V(0.24f, 0.44f, -0.07f);
            p.RFootOut = 0f;
            p.RFootPitch = 46f;
            p.LKneeOut = 0f;
            p.RKneeOut = 0f;
            return ReachBoth(p, body);
        }

        /// <summary>Her forward jump is a full somersault turned about a point above the pelvis.</summary>
        private static FatalFightClip BuildSomersault(FatalFightBody body)
        {
            // The turn is 40 at tick 3, then 92 to 326 over ticks 4 to 9, about 46 per tick, and
            // 352 at tick 10. The centre stays at (0.06, 0.92), 0.06 ahead of and 0.08 above the
            // tuck pelvis. The upright reach keyed at tick 11 is the full 360, 8 degrees past the
            // last rotated frame.
            var stance = Stance(body);
            var dip = JumpDip(body, 1);
            var launch = JumpLaunch(body, 1);
            var tuck = SomersaultTuck(body);
            float cx = 0.06f;
            // The height of the centre comes from the tuck's pelvis plus 0.08, so changing
            // SomersaultTuck's PelvisY moves the centre with it.
            float cy = tuck.PelvisY + 0.08f;
            var open = FatalFightPose.Lerp(launch, tuck, 0.55f);
            open.PelvisYaw = 0f;
            open = ReachBoth(open, body);
            var reach = JumpReach(body, 0.26f, -0.14f);
            var unfold = FatalFightPose.Lerp(tuck, reach, 0.5f);
            unfold.PelvisPitch = 30f;
            unfold.ChestPitch = 10f;
            unfold = ReachBoth(unfold, body);
            var land = LandSquash(body);
            var cb = new Cb("JumpForward", false, body)
                .K(0, stance).K(1, dip).K(2, launch).KR(3, Rotate(open, body, 40f, cx, cy));
            // Apex at tick 7 falls on the 186 degree frame, roughly upside down.
            float[] spin = { 92f, 140f, 186f, 232f, 280f, 326f };
            for (int i = 0; i < spin.Length; i++)
                cb.KR(4 + i, Rotate(tuck, body, spin[i], cx, cy));
            return cb.KR(10, Rotate(unfold, body, 352f, cx, cy)).K(11, reach).K(12, land)
                .K(13, FatalFightPose.Lerp(land, stance, 0.5f))
                .Ev(FatalFightClipEvent.TakeOff, 2).Ev(FatalFightClipEvent.Apex, 7)
                .Ev(FatalFightClipEvent.Land, 12).End(14);
        }

        /// <summary>
        /// Same timing as JumpUp: take-off 2, apex 7, landing 12, 14 ticks. The arms spread wide at
        /// the apex and the landing reach puts the rear foot further back (-0.3).
        /// </summary>
        private static FatalFightClip BuildJumpBack(FatalFightBody body)
        {
            var stance = Stance(body);
            var dip = JumpDip(body, -1);
            var launch = JumpLaunch(body, -1);
            launch.LArmFwd = 150f;
            launch.RArmFwd = 130f;
            launch.RArmOut = 30f;
            var apex = AirPose(body);
            apex.PelvisPitch = -8f;
            apex.ChestPitch = -4f;
            apex.HeadPitch = 8f;
            apex.LFoot = V(0.26f, 0.36f, 0.09f);
            apex.RFoot = V(0.04f, 0.28f, -0.11f);
            apex.LArmFwd = 80f;
            apex.LArmOut = 62f;
            apex.LElbow = 20f;
            apex.RArmFwd = 50f;
            apex.RArmOut = 64f;
            apex.RElbow = 24f;
            apex = ReachBoth(apex, body);
            var hang = apex;
            hang.LArmOut = 56f;
            hang.RArmOut = 58f;
            hang.HeadPitch = 2f;
            var rising = FatalFightPose.Lerp(launch, apex, 0.5f);
            var reach = JumpReach(body, 0.16f, -0.3f);
            reach.PelvisPitch = -2f;
            reach = ReachBoth(reach, body);
            var fall = FatalFightPose.Lerp(apex, reach, 0.5f);
            var land = LandSquash(body);
            return new Cb("JumpBack", false, body)
                .K(0, stance).K(1, dip).K(2, launch).K(3, rising).K(4, apex).K(7, hang).K(9, fall)
                .K(10, reach).K(12, land).K(13, FatalFightPose.Lerp(land, stance, 0.5f))
                .Ev(FatalFightClipEvent.TakeOff, 2).Ev(FatalFightClipEvent.Apex, 7)
                .Ev(FatalFightClipEvent.Land, 12).End(14);
        }

        /// <summary>
        /// Standalone landing that starts already squashed. Land and Step both fire on tick 0.
        /// </summary>
        private static FatalFightClip BuildLand(FatalFightBody body)
        {
            var stance = Stance(body);
            var land = LandSquash(body);
            var recover = FatalFightPose.Lerp(land, stance, 0.55f);
            recover.HeadPitch = -4f;
            var overshoot = stance;
            overshoot.PelvisY += 0.014f;
            overshoot.LFootPitch = 18f;
            overshoot.HeadPitch -= 3f;
            return new Cb("Land", false, body)
                .K(0, land).K(2, recover).K(3, overshoot).K(4, stance)
                .Ev(FatalFightClipEvent.Land, 0).Ev(FatalFightClipEvent.Step, 0).End(6).NoInBetween();
        }

        /// <summary>She guards with both forearms crossed in front of her.</summary>
        private static FatalFightPose BlockPose(FatalFightBody body, bool crouch)
        {
            // Both elbows bend past 100 and both arms turn in (negative ArmOut), so the forearms
            // cross in front of the chest. The crouching version uses slightly lower arm angles
            // and no head pitch, and both are shifted 0.03 back over the feet.
            var p = crouch ? CrouchPose(body) : Stance(body);
            p = Shift(p, -0.03f);
            p.PelvisY -= 0.015f;
            p.ChestPitch += crouch ? 4f : 6f;
            p.ChestYaw = 8f;
            p.HeadPitch = crouch ? 0f : 10f;
            p.HeadYaw = -8f;
            p.LArmFwd = crouch ? 64f : 70f;
            p.LArmOut = -6f;
            p.LElbow = 116f;
            p.LWrist = 0f;
            p.RArmFwd = crouch ? 58f : 62f;
            p.RArmOut = -30f;
            p.RElbow = 108f;
            p.RWrist = 0f;
            p.RFootPitch += 6f;
            return p;
        }

        /// <summary>
        /// Enters 60% of the way from the rest pose to the guard, holds the guard from tick 1 and
        /// ends at 3.
        /// </summary>
        private static FatalFightClip BuildBlock(FatalFightBody body, bool crouch)
        {
            var rest = crouch ? CrouchPose(body) : Stance(body);
            var guard = BlockPose(body, crouch);
            return new Cb(crouch ? "BlockCrouch" : "BlockStand", false, body)
                .K(0, FatalFightPose.Lerp(rest, guard, 0.6f)).K(1, guard).End(3);
        }

        /// <summary>
        /// Starts pushed 0.045 back with the chest and head tipped back, is halfway back to the
        /// guard at tick 2 and is back in the guard at 4.
        /// </summary>
        private static FatalFightClip BuildBlockHit(FatalFightBody body, bool crouch)
        {
            var guard = BlockPose(body, crouch);
            var pushed = Shift(guard, -0.045f);
            pushed.ChestPitch -= 8f;
            pushed.HeadPitch -= 8f;
            pushed.PelvisY -= 0.014f;
            pushed.LArmFwd -= 6f;
            pushed.LElbow += 6f;
            pushed.RArmFwd -= 4f;
            pushed.RFootPitch = 10f;
            return new Cb(crouch ? "BlockHitCrouch" : "BlockHitStand", false, body)
                .K(0, pushed).K(2, FatalFightPose.Lerp(pushed, guard, 0.5f)).K(4, guard).End(6).NoInBetween();
        }

        // ---------------------------------------------------------------- pose solving

        private static FV V(float x, float y, float z)
        {
            return new FV(x, y, z);
        }

        /// <summary>Pulls a foot target back toward the hip until the leg can reach it.</summary>
        private static FatalFightPose Reach(FatalFightPose p, FatalFightBody body, bool right)
        {
            // Runs up to 40 rounds. Each round solves the skeleton and reads that foot's error.
            // Below 1e-5 the pose is returned; otherwise the target moves toward the hip by the
            // error plus 0.002, along the line from the hip bone (10 right, 13 left) to the ankle
            // bone (hip + 2). The extra 0.002 puts the target just inside reach. For example, an
            // error of 0.05 moves the target 0.052 toward the hip. After 40 rounds the last target
            // is returned as it is.
            var skeleton = new FatalFightSkeleton();
            for (int i = 0; i < 40; i++)
            {
                skeleton.Solve(p, body, 0f, 0f, 1);
                float error = right ? skeleton.RFootError : skeleton.LFootError;
                if (error < 1e-5f) return p;
                int hip = right ? 10 : 13;
                var pull = (skeleton.Local[hip + 2].T - skeleton.Local[hip].T).Normalized() * (error + 0.002f);
                if (right)
                    p.RFoot = p.RFoot - pull;
                else
                    p.LFoot = p.LFoot - pull;
            }
            return p;
        }

        /// <summary>
        /// Right leg first, then left. Each leg is fitted on the pose the previous call returned.
        /// </summary>
        private static FatalFightPose ReachBoth(FatalFightPose p, FatalFightBody body)
        {
            return Reach(Reach(p, body, true), body, false);
        }

        /// <summary>Flips any knee that has solved backwards.</summary>
        private static FatalFightPose KneesForward(FatalFightPose p, FatalFightBody body)
        {
            // Solves once and, for each leg, takes the X/Y cross product of hip-to-ankle with
            // hip-to-knee. Below -0.002, that leg's KneeOut grows by 180. Side 0 is the right leg
            // (hip bone 10). The small tolerance leaves almost straight legs alone. Cb.K and Cb.L
            // apply this to every pose they key.
            var skeleton = new FatalFightSkeleton();
            skeleton.Solve(p, body, 0f, 0f, 1);
            for (int side = 0; side < 2; side++)
            {
                int hip = side == 0 ? 10 : 13;
                var leg = skeleton.Local[hip + 2].T - skeleton.Local[hip].T;
                var thigh = skeleton.Local[hip + 1].T - skeleton.Local[hip].T;
                if (leg.X * thigh.Y - leg.Y * thigh.X < -0.002f)
                {
                    if (side == 0)
                        p.RKneeOut += 180f;
                    else
                        p.LKneeOut += 180f;
                }
            }
            return p;
        }

        /// <summary>
        /// Moves the root by dx and takes dx off both foot X values. Foot targets are
        /// root-relative, so the feet keep their floor positions while the body moves over them.
        /// For example, Shift(p, 0.05) with root 0 and left foot 0.25 gives root 0.05 and foot
        /// 0.20, still 0.25 from the world origin.
        /// </summary>
        private static FatalFightPose Shift(FatalFightPose p, float dx)
        {
            p.RootX += dx;
            p.LFoot.X -= dx;
            p.RFoot.X -= dx;
            return p;
        }

        /// <summary>Rolls the whole figure about a point in the fight plane, legs included.</summary>
        private static FatalFightPose Rotate(FatalFightPose p, FatalFightBody body, float degrees, float cx, float cy)
        {
            // Solves the pose, then turns the solved pelvis frame and position about (cx, cy) in
            // the X/Y plane with RotZ(-degrees). Spine, arm and head angles are relative to the
            // pelvis, so they turn with it unchanged. The legs are rebuilt below, because their
            // targets are positions rather than angles.
            var skeleton = new FatalFightSkeleton();
            skeleton.Solve(p, body, 0f, 0f, 1);
            var turn = FM.RotZ(-degrees);
            var centre = new FV(cx, cy, 0f);
            var pelvis = skeleton.Local[0];
            var orientation = turn.Mul(pelvis.R);
            var position = centre + turn.Mul(pelvis.T - centre);
            // The turned pelvis frame is multiplied by RotY(-90) before being split into yaw,
            // pitch and roll, and those three angles replace the pose's pelvis angles.
            Decompose(FM.RotY(-90f).Mul(orientation), out p.PelvisYaw, out p.PelvisPitch, out p.PelvisRoll);
            p.RootX = position.X;
            // Places the root so that RootY + PelvisY is the turned pelvis height, the same
            // relation PelvisAt uses.
            p.RootY = position.Y - p.PelvisY;
            // For each leg, the solved hip, knee and ankle are turned about the same centre. The
            // foot is rebuilt at the turned ankle with its pitch increased by the turn and
            // wrapped, and KneeOut is worked out again from the turned knee. The root must already
            // be updated here, because SetFoot subtracts RootX and RootY to make the target
            // root-relative.
            for (int side = 0; side < 2; side++)
            {
                bool right = side == 0;
                int hipBone = right ? 10 : 13;
                var hip = centre + turn.Mul(skeleton.Local[hipBone].T - centre);
                var knee = centre + turn.Mul(skeleton.Local[hipBone + 1].T - centre);
                var ankle = centre + turn.Mul(skeleton.Local[hipBone + 2].T - centre);
                float footOut = right ? p.RFootOut : p.LFootOut;
                float footPitch = WrapAngle((right ? p.RFootPitch : p.LFootPitch) + degrees);
                SetFoot(ref p, body, right, ankle, footOut, footPitch);
                SetKnee(ref p, right, hip, knee, ankle, footOut);
            }
            return p;
        }

        /// <summary>
        /// Works backwards from an ankle position, an out angle and a pitch to the root-relative
        /// foot target that puts the ankle there. The sole point under the ankle at the pivot end
        /// is taken through the pitched frame, the pivot's unpitched offset is removed, and the
        /// root position is subtracted. side multiplies the out angle by +1 for the right foot and
        /// -1 for the left.
        /// </summary>
        private static void SetFoot(ref FatalFightPose p, FatalFightBody body, bool right, FV ankle, float footOut, float footPitch)
        {
            float side = right ? 1f : -1f;
            var yaw = FM.RotY(90f + side * footOut);
            var frame = yaw.Mul(FM.RotX(footPitch));
            // A pitched foot turns about its toe when the pitch is positive, about its heel when
            // negative, and about the ankle when zero, the same choice PivotFoot makes.
            float pivot = footPitch > 0f ? body.ToeFront : footPitch < 0f ? -body.HeelBack : 0f;
            var sole = new FV(0f, -body.AnkleHeight, pivot);
            var foot = ankle + frame.Mul(sole) - yaw.Mul(new FV(0f, 0f, pivot)) - new FV(p.RootX, p.RootY, 0f);
            if (right)
            {
                p.RFoot = foot;
                p.RFootOut = footOut;
                p.RFootPitch = footPitch;
            }
            else
            {
                p.LFoot = foot;
                p.LFootOut = footOut;
                p.LFootPitch = footPitch;
            }
        }

        /// <summary>Turns a foot about its pivot (toe, heel or ankle) without moving that pivot.</summary>
        private static FatalFightPose PivotFoot(FatalFightPose p, FatalFightBody body, bool right, float footOut)
        {
            // Keeps the pivot point fixed while the out angle changes. The target moves by the
            // pivot's offset at the old out angle minus its offset at the new one. With zero pitch
            // the pivot offset is 0, so only the out angle changes.
            float side = right ? 1f : -1f;
            float pitch = right ? p.RFootPitch : p.LFootPitch;
            float pivot = pitch > 0f ? body.ToeFront : pitch < 0f ? -body.HeelBack : 0f;
            var foot = right ? p.RFoot : p.LFoot;
            float oldOut = right ? p.RFootOut : p.LFootOut;
            var moved = foot + FM.RotY(90f + side * oldOut).Mul(new FV(0f, 0f, pivot))
                - FM.RotY(90f + side * footOut).Mul(new FV(0f, 0f, pivot));
            if (right)
            {
                p.RFoot = moved;
                p.RFootOut = footOut;
            }
            else
            {
                p.LFoot = moved;
                p.LFootOut = footOut;
            }
            return p;
        }

        /// <summary>
        /// Works out KneeOut from a solved hip, knee and ankle. The foot's forward direction and
        /// the actual hip-to-knee direction are both projected onto the plane perpendicular to the
        /// hip-ankle axis. The signed angle between them about that axis, taken with atan2 and
        /// negated for the right side, becomes KneeOut.
        /// </summary>
        private static void SetKnee(ref FatalFightPose p, bool right, FV hip, FV knee, FV ankle, float footOut)
        {
            float side = right ? 1f : -1f;
            var axis = ankle - hip;
            float length = axis.Length();
            if (length < 0.0001f) return;
            var dir = axis * (1f / length);
            var forward = FM.RotY(90f + side * footOut).Az;
            // If the forward direction lies along the hip-ankle axis, its projection is nearly
            // zero and cannot give a direction, so the X axis is projected instead.
            var reference = forward - dir * FV.Dot(forward, dir);
            if (reference.Length() < 0.0001f)
                reference = new FV(1f, 0f, 0f) - dir * dir.X;
            reference = reference.Normalized();
            var bend = knee - hip;
            var actual = bend - dir * FV.Dot(bend, dir);
            if (actual.Length() < 0.0001f) return;
            actual = actual.Normalized();
            // atan2 of the triple product and the dot product gives a signed angle in the full
            // range -180 to 180. Without the sign, the knee could not be told apart from its
            // mirror on the other side of the axis.
            float angle = (float)(Math.Atan2(FV.Dot(FV.Cross(reference, actual), dir), FV.Dot(reference, actual)) * 180d / Math.PI);
            float kneeOut = -side * angle;
            if (right)
                p.RKneeOut = kneeOut;
            else
                p.LKneeOut = kneeOut;
        }

        /// <summary>
        /// Extracts yaw, pitch and roll in degrees from a rotation's axis vectors. Pitch is asin of
        /// -Az.Y, clamped to [-1, 1] first so rounding cannot push asin out of range. Away from
        /// pitch ±90, yaw comes from the X and Z of Az and roll from the Y parts of Ax and Ay. When
        /// the pitch cosine is under 0.0001, yaw and roll cannot be separated, so roll is set to 0
        /// and all of that turn is read into yaw from Ax.
        /// </summary>
        private static void Decompose(FM m, out float yaw, out float pitch, out float roll)
        {
            double asinPitch = Math.Asin(Dunk98SimMath.Clamp(-m.Az.Y, -1f, 1f));
            if (Math.Cos(asinPitch) > 0.0001)
            {
                yaw = (float)(Math.Atan2(m.Az.X, m.Az.Z) * 180d / Math.PI);
                roll = (float)(Math.Atan2(m.Ax.Y, m.Ay.Y) * 180d / Math.PI);
            }
            else
            {
                roll = 0f;
                yaw = (float)(Math.Atan2(-m.Ax.Z, m.Ax.X) * 180d / Math.PI);
            }
            pitch = (float)(asinPitch * 180d / Math.PI);
        }

        /// <summary>
        /// Brings an angle into (-180, 180], so 392 becomes 32 and -180 becomes 180. Rotate uses it
        /// on foot pitch after adding turns of up to 352.
        /// </summary>
        private static float WrapAngle(float degrees)
        {
            while (degrees > 180f) degrees -= 360f;
            while (degrees <= -180f) degrees += 360f;
            return degrees;
        }

        /// <summary>
        /// Transforms each vertex of one bone's mesh by that bone's solved transform and returns
        /// the lowest one, as a full point. A bone without a mesh gives X 0 and Y float.MaxValue.
        /// </summary>
        private static FV LowestOf(FatalFightSkeleton s, FatalFightModel model, int bone)
        {
            var mesh = model.Pieces[bone];
            var lowest = new FV(0f, float.MaxValue, 0f);
            for (int i = 0; mesh != null && i < mesh.VertCount; i++)
            {
                var v = s.Local[bone].Apply(mesh.Verts[i]);
                if (v.Y < lowest.Y) lowest = v;
            }
            return lowest;
        }

        /// <summary>
        /// Moves the root so that the lowest fist vertex (bone 6 right, 9 left) lands on the floor
        /// at X x, without changing any joint angle. For example, a lowest point at (0.90, 0.12)
        /// with x 1.16 raises RootX by 0.26 and lowers RootY by 0.12.
        /// </summary>
        private static FatalFightPose PinHand(FatalFightPose p, FatalFightBody body, FatalFightModel model, bool right, float x)
        {
            var skeleton = new FatalFightSkeleton();
            skeleton.Solve(p, body, 0f, 0f, 1);
            var low = LowestOf(skeleton, model, right ? 6 : 9);
            p.RootX += x - low.X;
            p.RootY -= low.Y;
            return p;
        }

        /// <summary>
        /// Moves the root so that the solved ankle (bone 12 or 15) sits at X x and height
        /// AnkleHeight. It then rebuilds that foot flat (pitch 0) under the ankle with SetFoot,
        /// keeping the ankle's Z and the foot's out angle.
        /// </summary>
        private static FatalFightPose PinFoot(FatalFightPose p, FatalFightBody body, bool right, float x)
        {
            var skeleton = new FatalFightSkeleton();
            skeleton.Solve(p, body, 0f, 0f, 1);
            var ankle = skeleton.Local[right ? 12 : 15].T;
            p.RootX += x - ankle.X;
            p.RootY += body.AnkleHeight - ankle.Y;
            float footOut = right ? p.RFootOut : p.LFootOut;
            SetFoot(ref p, body, right, new FV(x, body.AnkleHeight, ankle.Z), footOut, 0f);
            return p;
        }

        /// <summary>Points each airborne foot along its shin.</summary>
        private static FatalFightPose PointFeet(FatalFightPose p, FatalFightBody body)
        {
            // Only a foot whose world height (target Y plus RootY) is above 0.001 is changed. Its
            // pitch is set from the shin, pitch = -asin(Y of the knee-to-ankle direction): a shin
            // pointing straight down gives Y -1 and pitch 90, a level shin gives 0. The foot is
            // rebuilt at the solved ankle, so the ankle does not move.
            var skeleton = new FatalFightSkeleton();
            skeleton.Solve(p, body, 0f, 0f, 1);
            for (int side = 0; side < 2; side++)
            {
                bool right = side == 0;
                if ((right ? p.RFoot.Y : p.LFoot.Y) + p.RootY <= 0.001f) continue;
                int kneeBone = right ? 11 : 14;
                var knee = skeleton.Local[kneeBone].T;
                var ankle = skeleton.Local[kneeBone + 1].T;
                float pitch = -(float)(Math.Asin(Dunk98SimMath.Clamp((ankle - knee).Normalized().Y, -1f, 1f)) * 180d / Math.PI);
                SetFoot(ref p, body, right, ankle, right ? p.RFootOut : p.LFootOut, pitch);
            }
            return p;
        }

        private static FV HandLow(FatalFightPose p, FatalFightBody body, FatalFightModel model, bool right)
        {
            var skeleton = new FatalFightSkeleton();
            skeleton.Solve(p, body, 0f, 0f, 1);
            return LowestOf(skeleton, model, right ? 6 : 9);
        }

        /// <summary>Solves shoulder and elbow so the lowest point of the fist rests on the floor at x.</summary>
        private static FatalFightPose PlantArm(FatalFightPose p, FatalFightBody body, FatalFightModel model, bool right, float x)
        {
            // Newton iteration on two unknowns, the shoulder's forward angle and the elbow bend.
            // Each round measures the lowest fist point, then measures again with each angle
            // nudged by 0.5 degree to estimate the 2-by-2 derivative. Steps are clamped to ±20
            // degrees and the elbow to 0..150. It stops after 40 rounds, when X is within 1e-5 of
            // x and Y within 1e-6 of 0, or when the determinant is under 1e-9.
            float fwd = right ? p.RArmFwd : p.LArmFwd;
            float elbow = right ? p.RElbow : p.LElbow;
            for (int i = 0; i < 40; i++)
            {
                var low = ArmLow(p, body, model, right, fwd, elbow);
                float ex = low.X - x;
                float ey = low.Y;
                if (Math.Abs(ex) < 1e-5f && Math.Abs(ey) < 1e-6f) break;
                var byFwd = ArmLow(p, body, model, right, fwd + 0.5f, elbow);
                var byElbow = ArmLow(p, body, model, right, fwd, elbow + 0.5f);
                float dxFwd = (byFwd.X - low.X) / 0.5f;
                float dyFwd = (byFwd.Y - low.Y) / 0.5f;
                float dxElbow = (byElbow.X - low.X) / 0.5f;
                float dyElbow = (byElbow.Y - low.Y) / 0.5f;
                float det = dxFwd * dyElbow - dxElbow * dyFwd;
                if (Math.Abs(det) < 1e-9f) break;
                // Cramer's rule for J * step = -(ex, ey), where J has columns (dxFwd, dyFwd) and
                // (dxElbow, dyElbow).
                float stepFwd = (-ex * dyElbow + ey * dxElbow) / det;
                float stepElbow = (-ey * dxFwd + ex * dyFwd) / det;
                fwd += Dunk98SimMath.Clamp(stepFwd, -20f, 20f);
                elbow = Dunk98SimMath.Clamp(elbow + Dunk98SimMath.Clamp(stepElbow, -20f, 20f), 0f, 150f);
            }
            SetArm(ref p, right, fwd, elbow);
            return p;
        }

        /// <summary>
        /// Trial evaluation: applies the two angles to the given pose and returns the lowest fist
        /// point of that trial.
        /// </summary>
        private static FV ArmLow(FatalFightPose p, FatalFightBody body, FatalFightModel model, bool right, float fwd, float elbow)
        {
            SetArm(ref p, right, fwd, elbow);
            return HandLow(p, body, model, right);
        }

        private static void SetArm(ref FatalFightPose p, bool right, float fwd, float elbow)
        {
            if (right)
            {
                p.RArmFwd = fwd;
                p.RElbow = elbow;
            }
            else
            {
                p.LArmFwd = fwd;
                p.LElbow = elbow;
            }
        }

        /// <summary>
        /// Lowest Y over every vertex of all 16 bone meshes in the solved pose. Bones without a
        /// mesh are skipped, and with no vertices at all the result is float.MaxValue.
        /// </summary>
        private static float LowestVertex(FatalFightPose p, FatalFightBody body, FatalFightModel model)
        {
            var skeleton = new FatalFightSkeleton();
            skeleton.Solve(p, body, 0f, 0f, 1);
            float lowest = float.MaxValue;
            for (int bone = 0; bone < 16; bone++)
            {
                var mesh = model.Pieces[bone];
                for (int i = 0; mesh != null && i < mesh.VertCount; i++)
                    lowest = Math.Min(lowest, skeleton.Local[bone].Apply(mesh.Verts[i]).Y);
            }
            return lowest;
        }

        /// <summary>
        /// Lowers the root by the lowest vertex height, so the lowest point of the model ends at Y
        /// 0: a lowest vertex at 0.03 lowers RootY by 0.03, one at -0.02 raises it by 0.02. The
        /// height is measured on the knees-forward version, the form in which Cb.K keys the pose.
        /// </summary>
        private static FatalFightPose Grounded(FatalFightPose p, FatalFightBody body, FatalFightModel model)
        {
            p.RootY -= LowestVertex(KneesForward(p, body), body, model);
            return p;
        }

        /// <summary>
        /// Prepares each Thrown key. It turns backward knees forward, takes the solved pelvis X off
        /// RootX so the pelvis ends at X 0, and grounds the lowest vertex at Y 0. Every frame of
        /// that clip therefore keeps the same horizontal reference.
        /// </summary>
        private static FatalFightPose NormaliseVictim(FatalFightPose p, FatalFightBody body, FatalFightModel model)
        {
            p = KneesForward(p, body);
            var skeleton = new FatalFightSkeleton();
            skeleton.Solve(p, body, 0f, 0f, 1);
            p.RootX -= skeleton.Local[0].T.X;
            p.RootY -= LowestVertex(p, body, model);
            return p;
        }

        // ---------------------------------------------------------------- base poses

        public static FatalFightPose Stance(FatalFightBody body)
        {
            // Base fighting stance that most poses start from. The pelvis is at 0.855 turned 24.
            // The left foot is at X 0.25 and the right at -0.23, behind the root, pitched 30 about
            // its toe and turned out 28.
            var p = FatalFightPose.Neutral(body);
            p.PelvisY = 0.855f;
            p.PelvisYaw = 24f;
            p.PelvisPitch = 7f;
            p.AbdomenYaw = 4f;
            p.AbdomenPitch = 0f;
            p.ChestYaw = 6f;
            p.ChestPitch = 4f;
            p.HeadYaw = 4f;
            p.HeadPitch = 4f;
            p.LArmFwd = 76f;
            p.LArmOut = 24f;
            p.LElbow = 50f;
            p.LWrist = -14f;
            p.RArmFwd = 30f;
            p.RArmOut = 12f;
            p.RElbow = 74f;
            p.RWrist = 6f;
            p.LFoot = V(0.25f, 0f, 0.085f);
            p.LFootOut = 8f;
            p.LFootPitch = 8f;
            p.LKneeOut = 4f;
            p.RFoot = V(-0.23f, 0f, -0.11f);
            p.RFootOut = 28f;
            p.RFootPitch = 30f;
            p.RKneeOut = 8f;
            return p;
        }

        /// <summary>
        /// Built on Stance, so the crouch keeps the stance foot targets and changes only heights,
        /// pitches, arms and knees. The pelvis drops to 0.5.
        /// </summary>
        public static FatalFightPose CrouchPose(FatalFightBody body)
        {
            var p = Stance(body);
            p.PelvisY = 0.5f;
            p.PelvisPitch = 28f;
            p.AbdomenPitch = 4f;
            p.ChestPitch = 10f;
            p.HeadPitch = -24f;
            p.LArmFwd = 66f;
            p.LArmOut = 24f;
            p.LElbow = 54f;
            p.RArmFwd = 40f;
            p.RArmOut = 16f;
            p.RElbow = 84f;
            p.LFootPitch = 6f;
            p.LKneeOut = 14f;
            p.RFootPitch = 44f;
            p.RKneeOut = 18f;
            return p;
        }

        /// <summary>
        /// Starts from Neutral rather than Stance, with the root at LieOffset, the pelvis at 0.13
        /// pitched -88, and both feet at 0.02 with negative pitch. The knockdown, get-up and thrown
        /// clips build their floor frames from it.
        /// </summary>
        public static FatalFightPose Lie(FatalFightBody body)
        {
            var p = FatalFightPose.Neutral(body);
            p.RootX = LieOffset;
            p.PelvisY = 0.13f;
            p.PelvisPitch = -88f;
            p.AbdomenYaw = 2f;
            p.AbdomenPitch = 2f;
            p.ChestYaw = 4f;
            p.ChestPitch = -2f;
            p.HeadYaw = -34f;
            p.HeadPitch = -4f;
            p.RArmFwd = 24f;
            p.RArmOut = 52f;
            p.RElbow = 28f;
            p.LArmFwd = -10f;
            p.LArmOut = 34f;
            p.LElbow = 18f;
            p.LFoot = V(0.44f, 0.02f, 0.1f);
            p.LFootPitch = -30f;
            p.LKneeOut = 4f;
            p.RFoot = V(0.56f, 0.02f, -0.13f);
            p.RFootPitch = -44f;
            p.RFootOut = 16f;
            p.RKneeOut = 8f;
            return p;
        }

        /// <summary>
        /// Shared airborne base: Stance with the pelvis at 0.88 and both feet lifted (0.32 and 0.24
        /// above the root). Only the jumping attacks, JumpReach, SomersaultTuck and HitAir start
        /// from it.
        /// </summary>
        public static FatalFightPose AirPose(FatalFightBody body)
        {
            var p = Stance(body);
            p.PelvisY = 0.88f;
            p.PelvisPitch = 6f;
            p.ChestPitch = 6f;
            p.HeadPitch = -4f;
            p.LArmFwd = 70f;
            p.LArmOut = 34f;
            p.LElbow = 60f;
            p.RArmFwd = 30f;
            p.RArmOut = 26f;
            p.RElbow = 90f;
            p.LFoot = V(0.2f, 0.32f, 0.09f);
            p.LFootPitch = 30f;
            p.RFoot = V(-0.12f, 0.24f, -0.11f);
            p.RFootPitch = 40f;
            p.LKneeOut = 8f;
            p.RKneeOut = 8f;
            return p;
        }

        // ---------------------------------------------------------------- reactions

        private static void AddReactions(FatalFightFighterDef def, FatalFightBody body, FatalFightModel model)
        {
            // Knockdown, get-up, thrown and lose also take the model, because they ground poses on
            // the mesh's lowest vertex.
            def.Set(FatalFightMove.HitHigh, BuildHitHigh(body));
            def.Set(FatalFightMove.HitLow, BuildHitLow(body));
            def.Set(FatalFightMove.HitCrouch, BuildHitCrouch(body));
            def.Set(FatalFightMove.HitAir, BuildHitAir(body));
            def.Set(FatalFightMove.Knockdown, BuildKnockdown(body, model));
            def.Set(FatalFightMove.GetUp, BuildKipUp(body, model));
            def.Set(FatalFightMove.Thrown, BuildThrown(body, model));
            def.Set(FatalFightMove.Win, BuildWin(body));
            def.Set(FatalFightMove.Lose, BuildLose(body, model));
        }

        /// <summary>
        /// The head snaps back at tick 0, the body reels 0.06 back at 2, recover is 60% of the way
        /// back at 4, and stance is keyed at 6 of an 8-tick clip.
        /// </summary>
        private static FatalFightClip BuildHitHigh(FatalFightBody body)
        {
            var stance = Stance(body);
            var snap = stance;
            snap.PelvisY -= 0.01f;
            snap.ChestPitch = -4f;
            snap.HeadPitch = -32f;
            snap.HeadYaw = 20f;
            snap.HeadRoll = 10f;
            snap.LArmFwd = 70f;
            snap.LArmOut = 56f;
            snap.LElbow = 30f;
            snap.RArmFwd = 30f;
            snap.RArmOut = 40f;
            snap.RElbow = 40f;
            var reel = Shift(snap, -0.06f);
            reel.PelvisY -= 0.025f;
            reel.PelvisPitch = -4f;
            reel.AbdomenPitch = -8f;
            reel.ChestPitch = -18f;
            reel.HeadPitch = -18f;
            reel.LFootPitch = -16f;
            reel.RFootPitch = 0f;
            reel.LArmFwd = 44f;
            reel.LArmOut = 60f;
            reel.LElbow = 36f;
            reel.RArmFwd = 14f;
            reel.RArmOut = 46f;
            reel.RElbow = 50f;
            var recover = FatalFightPose.Lerp(reel, stance, 0.6f);
            recover.HeadPitch = 2f;
            return new Cb("HitHigh", false, body)
                .K(0, snap).K(2, reel).K(4, recover).K(6, stance).End(8).NoInBetween();
        }

        /// <summary>
        /// Folds forward 0.05 back over the feet with the pelvis dropped to 0.8, holds at tick 3,
        /// and is halfway back at 5 and in stance at 7.
        /// </summary>
        private static FatalFightClip BuildHitLow(FatalFightBody body)
        {
            var stance = Stance(body);
            var fold = Shift(stance, -0.05f);
            fold.PelvisY = 0.8f;
            fold.PelvisPitch = 16f;
            fold.AbdomenPitch = 14f;
            fold.ChestPitch = 18f;
            fold.HeadPitch = 12f;
            fold.RArmFwd = 40f;
            fold.RArmOut = 20f;
            fold.RElbow = 70f;
            fold.LArmFwd = 50f;
            fold.LArmOut = 30f;
            fold.LElbow = 76f;
            fold.RFootPitch = 6f;
            var hold = fold;
            hold.PelvisY = 0.81f;
            hold.ChestPitch = 14f;
            hold.HeadPitch = -6f;
            hold.LArmFwd = 58f;
            return new Cb("HitLow", false, body)
                .K(0, fold).K(3, hold).K(5, FatalFightPose.Lerp(hold, stance, 0.5f)).K(7, stance).End(8).NoInBetween();
        }

        /// <summary>
        /// Same pattern from the crouch: snapped back at 0, halfway at 2, crouch at 4, clip of 7
        /// ticks.
        /// </summary>
        private static FatalFightClip BuildHitCrouch(FatalFightBody body)
        {
            var crouch = CrouchPose(body);
            var snap = Shift(crouch, -0.05f);
            snap.PelvisY -= 0.02f;
            snap.ChestPitch = -6f;
            snap.AbdomenPitch = -2f;
            snap.HeadPitch = -34f;
            snap.HeadRoll = 8f;
            snap.LArmFwd = 56f;
            snap.LArmOut = 56f;
            snap.LElbow = 36f;
            snap.RArmFwd = 24f;
            snap.RArmOut = 40f;
            snap.RElbow = 50f;
            var recover = FatalFightPose.Lerp(snap, crouch, 0.5f);
            return new Cb("HitCrouch", false, body).K(0, snap).K(2, recover).K(4, crouch).End(7).NoInBetween();
        }

        /// <summary>
        /// Airborne hit that tips backward over three keys, the pelvis pitch going from -16 to -48
        /// to -72 while the feet rise. Every key is fitted with ReachBoth because its feet are set
        /// by hand.
        /// </summary>
        private static FatalFightClip BuildHitAir(FatalFightBody body)
        {
            var snap = AirPose(body);
            snap.PelvisPitch = -16f;
            snap.ChestPitch = -14f;
            snap.HeadPitch = -30f;
            snap.LArmFwd = 60f;
            snap.LArmOut = 60f;
            snap.LElbow = 24f;
            snap.RArmFwd = 24f;
            snap.RArmOut = 54f;
            snap.RElbow = 26f;
            snap.LFoot = V(0.38f, 0.3f, 0.09f);
            snap.RFoot = V(0.2f, 0.2f, -0.11f);
            snap = ReachBoth(snap, body);
            var tip = snap;
            tip.PelvisY = 0.64f;
            tip.PelvisPitch = -48f;
            tip.ChestPitch = -6f;
            tip.HeadPitch = -16f;
            tip.LFoot = V(0.6f, 0.5f, 0.09f);
            tip.RFoot = V(0.48f, 0.36f, -0.11f);
            tip.LArmFwd = 70f;
            tip.RArmFwd = 46f;
            tip.RElbow = 40f;
            tip = ReachBoth(tip, body);
            var fall = tip;
            fall.PelvisY = 0.46f;
            fall.PelvisPitch = -72f;
            fall.LArmFwd = 60f;
            fall.RArmFwd = 40f;
            fall.LFoot = V(0.72f, 0.52f, 0.09f);
            fall.RFoot = V(0.64f, 0.4f, -0.11f);
            fall = ReachBoth(fall, body);
            return new Cb("HitAir", false, body).K(0, snap).K(2, tip).K(5, fall).End(10).NoInBetween();
        }

        /// <summary>
        /// Reels, staggers and falls over ticks 0 to 4, hits the floor at tick 5, where Contact and
        /// Invulnerable fire, bounces at 6 and lies flat from 10 until the clip ends at 20. The
        /// impact frame is grounded on the mesh, so the body touches the floor on the contact tick.
        /// </summary>
        private static FatalFightClip BuildKnockdown(FatalFightBody body, FatalFightModel model)
        {
            var stance = Stance(body);
            var lie = Lie(body);
            var reel = Shift(stance, -0.06f);
            reel.HeadPitch = -36f;
            reel.ChestPitch = -14f;
            reel.AbdomenPitch = -6f;
            reel.PelvisPitch = -2f;
            reel.LArmFwd = 70f;
            reel.LArmOut = 64f;
            reel.LElbow = 30f;
            reel.RArmFwd = 26f;
            reel.RArmOut = 52f;
            reel.RElbow = 34f;
            reel.LFootPitch = -20f;
            reel.RFootPitch = 0f;
            var stagger = reel;
            stagger.RootX = -0.12f;
            stagger.PelvisY = 0.62f;
            stagger.PelvisPitch = -32f;
            stagger.ChestPitch = -6f;
            stagger.HeadPitch = -12f;
            stagger.LFoot = V(0.44f, 0.2f, 0.09f);
            stagger.LFootPitch = 0f;
            stagger.RFoot = V(-0.04f, 0f, -0.12f);
            stagger.RFootPitch = -30f;
            stagger.LArmFwd = 108f;
            stagger.RArmFwd = 66f;
            // Only the left leg is fitted, since its target is lifted to 0.2. The right foot stays
            // on the floor where it was set.
            stagger = Reach(stagger, body, false);
            var fall = stagger;
            fall.RootX = -0.26f;
            fall.PelvisY = 0.36f;
            fall.PelvisPitch = -64f;
            fall.ChestPitch = -4f;
            fall.HeadPitch = 4f;
            fall.LFoot = V(0.6f, 0.38f, 0.09f);
            fall.RFoot = V(0.48f, 0.24f, -0.12f);
            fall.RFootPitch = 0f;
            fall.LArmFwd = 124f;
            fall.LArmOut = 52f;
            fall.RArmFwd = 96f;
            fall = ReachBoth(fall, body);
            // impact starts from the lying pose with the legs raised. It is fitted first and
            // grounded last, so the grounding measures the fitted legs.
            var impact = lie;
            impact.PelvisY = 0.15f;
            impact.HeadPitch = 8f;
            impact.ChestPitch = 2f;
            impact.LFoot = V(0.54f, 0.34f, 0.1f);
            impact.RFoot = V(0.66f, 0.24f, -0.13f);
            impact.LArmFwd = 92f;
            impact.LArmOut = 44f;
            impact.RArmFwd = 66f;
            impact.RArmOut = 54f;
            impact = ReachBoth(impact, body);
            impact = Grounded(impact, body, model);
            var bounce = lie;
            bounce.PelvisY = 0.19f;
            bounce.HeadPitch = -12f;
            bounce.ChestPitch = -6f;
            bounce.LFoot = V(0.6f, 0.14f, 0.1f);
            bounce.RFoot = V(0.72f, 0.08f, -0.13f);
            bounce.LArmFwd = 48f;
            bounce.LArmOut = 62f;
            bounce.RArmFwd = 38f;
            bounce.RArmOut = 64f;
            bounce = ReachBoth(bounce, body);
            var settle = lie;
            settle.LFoot = V(0.48f, 0.02f, 0.1f);
            settle.HeadPitch = 0f;
            return new Cb("Knockdown", false, body)
                .K(0, reel).K(2, stagger).K(4, fall).K(5, impact).K(6, bounce).K(8, settle).K(10, lie)
                .Ev(FatalFightClipEvent.Contact, 5).Ev(FatalFightClipEvent.Invulnerable, 5).End(20).NoInBetween();
        }

        /// <summary>She rolls back onto her shoulders and kips up to her feet.</summary>
        private static FatalFightClip BuildKipUp(FatalFightBody body, FatalFightModel model)
        {
            // The roll and kick frames are fitted and then grounded, so their lowest vertex stays
            // on the floor while the pelvis pitch passes -150 and -100. The clip is invulnerable
            // from tick 0 until Vulnerable at 9 and ends at 14.
            var lie = Lie(body);
            var stance = Stance(body);
            var roll = lie;
            roll.RootX = LieOffset - 0.04f;
            roll.PelvisY = 0.24f;
            roll.PelvisPitch = -150f;
            roll.AbdomenPitch = 10f;
            roll.ChestPitch = 12f;
            roll.HeadPitch = 30f;
            roll.HeadYaw = -24f;
            roll.LArmFwd = 150f;
            roll.LArmOut = 20f;
            roll.LElbow = 120f;
            roll.RArmFwd = 150f;
            roll.RArmOut = 24f;
            roll.RElbow = 120f;
            roll.LFoot = V(-0.22f, 0.72f, 0.08f);
            roll.LFootPitch = 40f;
            roll.LKneeOut = 0f;
            roll.RFoot = V(-0.28f, 0.66f, -0.1f);
            roll.RFootPitch = 40f;
            roll.RKneeOut = 0f;
            roll = ReachBoth(roll, body);
            roll = Grounded(roll, body, model);
            var kick = lie;
            kick.RootX = LieOffset + 0.02f;
            kick.PelvisY = 0.26f;
            kick.PelvisPitch = -100f;
            kick.AbdomenPitch = -6f;
            kick.ChestPitch = -4f;
            kick.HeadPitch = 14f;
            kick.LArmFwd = 104f;
            kick.LElbow = 40f;
            kick.RArmFwd = 96f;
            kick.RElbow = 46f;
            kick.LFoot = V(0.5f, 0.86f, 0.08f);
            kick.LFootPitch = 50f;
            kick.RFoot = V(0.44f, 0.8f, -0.1f);
            kick.RFootPitch = 50f;
            kick = ReachBoth(kick, body);
            kick = Grounded(kick, body, model);
            var spring = stance;
            spring.RootX = -0.22f;
            spring.RootY = 0.12f;
            spring.PelvisY = 0.46f;
            spring.PelvisYaw = 14f;
            spring.PelvisPitch = -40f;
            spring.AbdomenPitch = -10f;
            spring.ChestPitch = -8f;
            spring.HeadPitch = 6f;
            spring.LArmFwd = 120f;
            spring.LArmOut = 30f;
            spring.LElbow = 30f;
            spring.RArmFwd = 100f;
            spring.RArmOut = 30f;
            spring.RElbow = 40f;
            spring.LFoot = V(0.44f, 0.04f, 0.09f);
            spring.LFootPitch = 20f;
            spring.RFoot = V(0.26f, 0f, -0.11f);
            spring.RFootPitch = 26f;
            spring = ReachBoth(spring, body);
            var crouch = Shift(stance, -0.12f);
            crouch.PelvisY = 0.52f;
            crouch.PelvisPitch = 30f;
            crouch.ChestPitch = 18f;
            crouch.HeadPitch = -20f;
            crouch.LArmFwd = 80f;
            crouch.LArmOut = 40f;
            crouch.LElbow = 30f;
            crouch.RArmFwd = 50f;
            crouch.RArmOut = 34f;
            crouch.RElbow = 40f;
            crouch.LFootPitch = 0f;
            crouch.RFootPitch = 20f;
            crouch.LKneeOut = 12f;
            crouch.RKneeOut = 14f;
            var settle = Shift(stance, -0.04f);
            settle.PelvisY += 0.016f;
            settle.ChestPitch -= 2f;
            settle.HeadPitch -= 4f;
            settle.LFootPitch = 18f;
            return new Cb("GetUp", false, body)
                .K(0, lie).K(2, roll).K(4, kick).K(5, spring).K(6, crouch)
                .K(8, FatalFightPose.Lerp(crouch, settle, 0.5f)).K(10, settle).K(12, stance)
                .Ev(FatalFightClipEvent.Invulnerable, 0).Ev(FatalFightClipEvent.Vulnerable, 9).End(14).NoInBetween();
        }

        /// <summary>
        /// Every key goes through NormaliseVictim, so each frame has its pelvis at X 0 and its
        /// lowest vertex on the floor. Contact at 10 falls on the impact key, and Invulnerable from
        /// 0 covers the whole clip.
        /// </summary>
        private static FatalFightClip BuildThrown(FatalFightBody body, FatalFightModel model)
        {
            var stance = Stance(body);
            var lie = Lie(body);
            var grabbed = stance;
            grabbed.PelvisY = 0.86f;
            grabbed.PelvisYaw = 16f;
            grabbed.PelvisPitch = 2f;
            grabbed.ChestYaw = 4f;
            grabbed.ChestPitch = 6f;
            grabbed.HeadPitch = 10f;
            grabbed.HeadYaw = 4f;
            grabbed.RArmFwd = 46f;
            grabbed.RArmOut = 24f;
            grabbed.RElbow = 70f;
            grabbed.LArmFwd = 62f;
            grabbed.LArmOut = 36f;
            grabbed.LElbow = 60f;
            grabbed.LFoot = V(0.1f, 0f, 0.09f);
            grabbed.RFoot = V(-0.14f, 0f, -0.11f);
            grabbed.RFootPitch = 16f;
            grabbed.LFootPitch = 0f;
            var struggle = grabbed;
            struggle.RArmFwd = 70f;
            struggle.RElbow = 50f;
            struggle.LArmFwd = 80f;
            struggle.LElbow = 40f;
            struggle.HeadPitch = 14f;
            struggle.LFootPitch = 24f;
            struggle.RFootPitch = 36f;
            var tip = grabbed;
            tip.PelvisY = 0.8f;
            tip.PelvisPitch = -34f;
            tip.ChestPitch = -10f;
            tip.HeadPitch = -24f;
            tip.RArmFwd = 116f;
            tip.RArmOut = 36f;
            tip.RElbow = 44f;
            tip.LArmFwd = 130f;
            tip.LArmOut = 42f;
            tip.LElbow = 50f;
            tip.LFoot = V(0.22f, 0.12f, 0.09f);
            tip.RFoot = V(0.06f, 0.04f, -0.11f);
            tip.LFootPitch = 20f;
            tip.RFootPitch = 30f;
            tip = ReachBoth(tip, body);
            var over = tip;
            over.PelvisY = 0.46f;
            over.PelvisPitch = -66f;
            over.HeadPitch = -6f;
            over.LFoot = V(0.4f, 0.44f, 0.09f);
            over.RFoot = V(0.34f, 0.3f, -0.11f);
            over.RArmFwd = 98f;
            over.LArmFwd = 108f;
            over = ReachBoth(over, body);
            var flat = over;
            flat.PelvisY = 0.3f;
            flat.PelvisPitch = -90f;
            flat.ChestPitch = -6f;
            flat.HeadPitch = -18f;
            flat.LFoot = V(0.46f, 0.5f, 0.09f);
            flat.RFoot = V(0.4f, 0.36f, -0.11f);
            flat.RArmFwd = 40f;
            flat.RArmOut = 62f;
            flat.RElbow = 24f;
            flat.LArmFwd = 60f;
            flat.LArmOut = 58f;
            flat.LElbow = 34f;
            flat = ReachBoth(flat, body);
            var top = flat;
            top.PelvisPitch = -98f;
            top.LFoot = V(0.4f, 0.6f, 0.09f);
            top.RFoot = V(0.5f, 0.44f, -0.11f);
            top.RArmFwd = 16f;
            top.LArmFwd = 30f;
            top.HeadPitch = -28f;
            top = ReachBoth(top, body);
            var impact = lie;
            impact.HeadPitch = -10f;
            impact.ChestPitch = -4f;
            impact.LFoot = V(0.36f, 0.3f, 0.1f);
            impact.RFoot = V(0.46f, 0.2f, -0.13f);
            impact.LArmFwd = 30f;
            impact.LArmOut = 72f;
            impact.RArmFwd = 20f;
            impact.RArmOut = 72f;
            impact = ReachBoth(impact, body);
            var bounce = lie;
            bounce.PelvisY = 0.18f;
            bounce.LFoot = V(0.42f, 0.12f, 0.1f);
            bounce.RFoot = V(0.52f, 0.08f, -0.13f);
            bounce = ReachBoth(bounce, body);
            return new Cb("Thrown", false, body)
                .K(0, NormaliseVictim(grabbed, body, model)).K(2, NormaliseVictim(struggle, body, model))
                .K(4, NormaliseVictim(tip, body, model)).K(6, NormaliseVictim(over, body, model))
                .K(7, NormaliseVictim(flat, body, model)).K(9, NormaliseVictim(top, body, model))
                .K(10, NormaliseVictim(impact, body, model)).K(11, NormaliseVictim(bounce, body, model))
                .K(12, NormaliseVictim(lie, body, model))
                .Ev(FatalFightClipEvent.Contact, 10).Ev(FatalFightClipEvent.Invulnerable, 0).End(14).NoInBetween();
        }

        /// <summary>
        /// Hops at tick 3, spreads the arms over ticks 4 to 10, steps into a bow at 11 and 12 and
        /// deepens it at 15. The clip runs 24 ticks, so deepBow holds for the last nine.
        /// </summary>
        private static FatalFightClip BuildWin(FatalFightBody body)
        {
            var stance = Stance(body);
            var crouch = stance;
            crouch.PelvisY = 0.74f;
            crouch.PelvisPitch = 16f;
            crouch.ChestPitch = 10f;
            crouch.LArmFwd = 20f;
            crouch.LElbow = 30f;
            crouch.RArmFwd = 10f;
            crouch.RElbow = 30f;
            var hop = stance;
            hop.RootY = 0.14f;
            hop.PelvisY = 0.9f;
            hop.PelvisYaw = 60f;
            hop.PelvisPitch = 0f;
            hop.ChestYaw = 10f;
            hop.ChestPitch = -4f;
            hop.HeadYaw = -20f;
            hop.HeadPitch = -8f;
            hop.LArmFwd = 20f;
            hop.LArmOut = 130f;
            hop.LElbow = 10f;
            hop.RArmFwd = 20f;
            hop.RArmOut = 126f;
            hop.RElbow = 12f;
            hop.LFoot = V(0.14f, 0f, 0.09f);
            hop.RFoot = V(-0.12f, 0f, -0.11f);
            hop.LFootPitch = 50f;
            hop.RFootPitch = 50f;
            hop = ReachBoth(hop, body);
            var spread = stance;
            spread.PelvisY = 0.88f;
            spread.PelvisYaw = 70f;
            spread.PelvisPitch = 0f;
            spread.AbdomenYaw = 0f;
            spread.ChestYaw = 4f;
            spread.ChestPitch = -6f;
            spread.HeadYaw = -24f;
            spread.HeadPitch = -10f;
            spread.LArmFwd = 30f;
            spread.LArmOut = 120f;
            spread.LElbow = 6f;
            spread.LWrist = -30f;
            spread.RArmFwd = 24f;
            spread.RArmOut = 116f;
            spread.RElbow = 8f;
            spread.RWrist = -30f;
            spread.LFoot = V(0.16f, 0f, 0.1f);
            spread.LFootOut = -30f;
            spread.LFootPitch = 0f;
            spread.RFoot = V(-0.14f, 0f, -0.1f);
            spread.RFootOut = 50f;
            spread.RFootPitch = 0f;
            var spreadHigh = spread;
            spreadHigh.LArmOut = 126f;
            spreadHigh.RArmOut = 110f;
            spreadHigh.HeadPitch = -14f;
            var bow = spread;
            bow.PelvisY = 0.8f;
            bow.PelvisYaw = 56f;
            bow.PelvisPitch = 22f;
            bow.AbdomenPitch = 10f;
            bow.ChestPitch = 16f;
            bow.HeadYaw = -18f;
            bow.HeadPitch = 24f;
            bow.RArmFwd = 66f;
            bow.RArmOut = -20f;
            bow.RElbow = 104f;
            bow.RWrist = 0f;
            bow.LArmFwd = 20f;
            bow.LArmOut = 66f;
            bow.LElbow = 10f;
            bow.LWrist = -10f;
            bow.RFoot = V(-0.32f, 0f, -0.08f);
            bow.RFootPitch = 40f;
            var step = FatalFightPose.Lerp(spread, bow, 0.4f);
            step.RFoot = V(-0.24f, 0.06f, -0.09f);
            step.RFootPitch = 20f;
            step.LFoot = spread.LFoot;
            step.LFootPitch = spread.LFootPitch;
            var deepBow = bow;
            deepBow.PelvisY = 0.78f;
            deepBow.ChestPitch = 20f;
            deepBow.HeadPitch = 30f;
            deepBow.LArmOut = 70f;
            return new Cb("Win", false, body)
                .K(0, stance).K(1, crouch).K(3, hop).K(4, spread).K(7, spreadHigh).K(10, spread)
                .K(11, step).K(12, bow).K(15, deepBow).End(24);
        }

        /// <summary>
        /// kneel and hang are grounded on the mesh so the kneeling body touches the floor.
        /// </summary>
        private static FatalFightClip BuildLose(FatalFightBody body, FatalFightModel model)
        {
            var stance = Stance(body);
            var slump = Shift(stance, -0.06f);
            slump.PelvisY = 0.8f;
            slump.ChestPitch = 14f;
            slump.HeadPitch = 18f;
            slump.HeadRoll = 10f;
            slump.LArmFwd = 24f;
            slump.LArmOut = 20f;
            slump.LElbow = 30f;
            slump.RArmFwd = 16f;
            slump.RArmOut = 18f;
            slump.RElbow = 34f;
            slump.RFootPitch = 0f;
            var sway = slump;
            sway.PelvisY = 0.72f;
            sway.ChestPitch = 20f;
            sway.ChestRoll = 6f;
            sway.HeadPitch = 26f;
            sway.HeadRoll = -10f;
            sway.LKneeOut = 18f;
            sway.RKneeOut = 16f;
            var kneel = Shift(stance, -0.06f);
            kneel.PelvisY = 0.5f;
            kneel.PelvisYaw = 20f;
            kneel.PelvisPitch = 8f;
            kneel.AbdomenPitch = 10f;
            kneel.ChestPitch = 22f;
            kneel.HeadPitch = 34f;
            kneel.LFootPitch = 0f;
            kneel.RFoot = V(-0.34f, 0f, -0.11f);
            kneel.RFootPitch = 80f;
            kneel.RFootOut = 10f;
            kneel.LArmFwd = 40f;
            kneel.LArmOut = 20f;
            kneel.LElbow = 50f;
            kneel.RArmFwd = 10f;
            kneel.RArmOut = 16f;
            kneel.RElbow = 20f;
            kneel = Grounded(kneel, body, model);
            var hang = kneel;
            hang.ChestPitch = 28f;
            hang.HeadPitch = 44f;
            hang.RArmFwd = 4f;
            hang.LElbow = 60f;
            hang = Grounded(hang, body, model);
            var drop = FatalFightPose.Lerp(sway, kneel, 0.45f);
            // drop blends 45% from sway toward kneel, then resets RootY to 0, dropping the part of
            // kneel's grounding offset the blend carried over. It also keeps sway's left foot.
            drop.RootY = 0f;
            drop.LFoot = sway.LFoot;
            drop.LFootPitch = sway.LFootPitch;
            drop.LFootOut = sway.LFootOut;
            drop.RFoot = V(-0.3f, 0.07f, -0.11f);
            drop.RFootPitch = 40f;
            return new Cb("Lose", false, body)
                .K(0, stance).K(2, slump).K(5, sway).K(7, drop).K(9, kneel).K(13, hang).End(20);
        }

        // ---------------------------------------------------------------- specials

        public static float SpecialProgress(FatalFightMove move, int tick)
        {
            // Forward travel of a special at a given tick: 0 before the window, linear across it
            // and the full travel after it. Special1 ramps 1.2 over ticks 4 to 8 (tick 6 gives
            // 0.6), and Special2 ramps 0.6 over ticks 2 to 4 (tick 3 gives 0.3). Any other move
            // gives 0.
            float total; int from, to;
            if (move == FatalFightMove.Special1) { total = LanternWheelTravel; from = 4; to = 8; }
            else if (move == FatalFightMove.Special2) { total = BellDropTravel; from = 2; to = 4; }
            else return 0f;
            float f = (tick - from) / (float)(to - from);
            return total * (f < 0f ? 0f : f > 1f ? 1f : f);
        }

        /// <summary>
        /// Takes the travel reached by this tick off RootX. The special poses are written in floor
        /// positions with their final root at the full travel, so each key keeps only the part the
        /// travel curve has not covered. For example, rest at RootX 1.2 is keyed as 0 on Special1's
        /// last ticks.
        /// </summary>
        private static FatalFightPose OnTravel(FatalFightPose p, FatalFightMove move, int tick)
        {
            p.RootX -= SpecialProgress(move, tick);
            return p;
        }

        /// <summary>
        /// Both specials take the model; only the handspring uses it, to pin the fist with PinHand.
        /// </summary>
        private static void AddSpecials(FatalFightFighterDef def, FatalFightBody body, FatalFightModel model)
        {
            def.Set(FatalFightMove.Special1, BuildLanternWheel(body, model));
            def.Set(FatalFightMove.Special2, BuildBellDrop(body, model));
        }

        /// <summary>A side-on star: arms and legs spread, facing the camera.</summary>
        private static FatalFightPose StarBase(FatalFightBody body)
        {
            // Clears every spine angle, turns the pelvis 90, spreads the arms to about 115 to 120
            // out, and puts the feet 0.3 either side of the root with no pitch or turn. StarLeg,
            // Wheel and WheelAir build on it.
            var p = Stance(body);
            p.RootX = 0f;
            p.RootY = 0f;
            p.PelvisY = 0.86f;
            p.PelvisYaw = 90f;
            p.PelvisPitch = 0f;
            p.PelvisRoll = 0f;
            p.AbdomenYaw = 0f;
            p.AbdomenPitch = 0f;
            p.AbdomenRoll = 0f;
            p.ChestYaw = 0f;
            p.ChestPitch = 0f;
            p.ChestRoll = 0f;
            p.HeadYaw = -24f;
            p.HeadPitch = 0f;
            p.HeadRoll = 0f;
            p.LArmFwd = 0f;
            p.LArmOut = 120f;
            p.LArmTwist = 0f;
            p.LElbow = 14f;
            p.LWrist = 0f;
            p.RArmFwd = 8f;
            p.RArmOut = 112f;
            p.RArmTwist = 0f;
            p.RElbow = 22f;
            p.RWrist = 0f;
            p.LFootOut = 0f;
            p.RFootOut = 0f;
            p.LFootPitch = 0f;
            p.RFootPitch = 0f;
            p.LKneeOut = 0f;
            p.RKneeOut = 0f;
            p.LFoot = V(0.3f, 0f, 0.04f);
            p.RFoot = V(-0.3f, 0f, -0.04f);
            return p;
        }

        /// <summary>
        /// Places a foot on a line from its hip, 0.085 to the side in X (+ left, - right), at the
        /// given length. The angle is measured from straight down, with positive values toward +X,
        /// and is worldAngle plus roll, the same roll Wheel then turns the pose by. For example,
        /// angle 90 and length 0.84 for the left leg gives X 0.925 at pelvis height.
        /// </summary>
        private static void StarLeg(ref FatalFightPose p, bool right, float roll, float worldAngle, float length)
        {
            double angle = (worldAngle + roll) * Math.PI / 180d;
            var foot = V((right ? -0.085f : 0.085f) + (float)Math.Sin(angle) * length,
                p.PelvisY - (float)Math.Cos(angle) * length, right ? -0.04f : 0.04f);
            if (right)
                p.RFoot = foot;
            else
                p.LFoot = foot;
        }

        /// <summary>
        /// Turns the whole star about its pelvis point (RootX, RootY + PelvisY) by roll, then
        /// points any foot that is off the floor along its shin.
        /// </summary>
        private static FatalFightPose Wheel(FatalFightPose star, FatalFightBody body, float roll)
        {
            return PointFeet(Rotate(star, body, roll, star.RootX, star.RootY + star.PelvisY), body);
        }

        /// <summary>
        /// Sets the root so the pelvis lands at (x, y), using pelvis height = RootY + PelvisY.
        /// </summary>
        private static FatalFightPose PelvisAt(FatalFightPose p, float x, float y)
        {
            p.RootX = x;
            p.RootY = y - p.PelvisY;
            return p;
        }

        /// <summary>
        /// Turns a floor position into a root-relative foot target with Y = -RootY, so the foot
        /// lies at floor level whatever the root height. It also sets pitch 0 and the given out
        /// angle. It reads RootX and RootY, so the root must be final before this is called.
        /// </summary>
        private static FatalFightPose Planted(FatalFightPose p, bool right, float x, float z, float footOut)
        {
            var foot = V(x - p.RootX, -p.RootY, z);
            if (right)
            {
                p.RFoot = foot;
                p.RFootPitch = 0f;
                p.RFootOut = footOut;
            }
            else
            {
                p.LFoot = foot;
                p.LFootPitch = 0f;
                p.LFootOut = footOut;
            }
            return p;
        }

        /// <summary>
        /// Builds one airborne cartwheel frame. The arms go to armOut (the right 6 less) and the
        /// elbows to elbow (the right 8 more), the legs are laid out at their angles with lengths
        /// 0.84 and 0.85, and the star is rolled with Wheel. PelvisAt runs last, so the pelvis ends
        /// at (x, y) whatever the roll did.
        /// </summary>
        private static FatalFightPose WheelAir(FatalFightBody body, float roll, float leftAngle, float rightAngle,
            float x, float y, float armOut, float elbow)
        {
            var p = StarBase(body);
            p.LArmOut = armOut;
            p.RArmOut = armOut - 6f;
            p.LElbow = elbow;
            p.RElbow = elbow + 8f;
            p.RArmFwd = 10f;
            p.LArmFwd = -6f;
            StarLeg(ref p, false, roll, leftAngle, 0.84f);
            StarLeg(ref p, true, roll, rightAngle, 0.85f);
            return PelvisAt(Wheel(p, body, roll), x, y);
        }

        /// <summary>Special 1: a travelling cartwheel whose trailing leg lands the hit.</summary>
        private static FatalFightClip BuildLanternWheel(FatalFightBody body, FatalFightModel model)
        {
            // Frames 0 to 2 stand and open up, frames 3 to 10 are rolled poses keyed with KR, and
            // frames 11 to 15 turn back to stance at the spot travelled to. Each airborne frame is
            // placed at the travel reached on its own tick, so after OnTravel its root is at 0.
            float travel = LanternWheelTravel;
            var stance = Stance(body);
            // Landing spots for the feet: the stance foot positions moved forward by the full
            // travel, 1.45 for the left and 0.97 for the right.
            float leftLand = travel + stance.LFoot.X;
            float rightLand = travel + stance.RFoot.X;
            var windup = stance;
            windup.PelvisY = 0.81f;
            windup.PelvisYaw = 46f;
            windup.PelvisPitch = 10f;
            windup.ChestYaw = 4f;
            windup.ChestPitch = 8f;
            windup.HeadYaw = -6f;
            windup.LArmFwd = -26f;
            windup.LArmOut = 26f;
            windup.LElbow = 24f;
            windup.RArmFwd = -34f;
            windup.RArmOut = 22f;
            windup.RElbow = 30f;
            windup.LFoot = V(0.32f, 0.07f, 0.06f);
            windup.LFootPitch = 12f;
            windup.LFootOut = 4f;
            // Shift moves the body 0.03 back and adds 0.03 to both foot X values. Adding another
            // 0.03 to the left foot leaves it at world X 0.35 instead of the authored 0.32.
            windup = Shift(windup, -0.03f);
            windup.LFoot.X += 0.03f;
            var open = stance;
            open.PelvisY = 0.8f;
            open.PelvisYaw = 78f;
            open.PelvisPitch = 0f;
            open.PelvisRoll = 6f;
            open.AbdomenYaw = 0f;
            open.ChestYaw = 0f;
            open.ChestPitch = 0f;
            open.HeadYaw = -20f;
            open.HeadPitch = -4f;
            open.LArmFwd = 4f;
            open.LArmOut = 154f;
            open.LElbow = 10f;
            open.RArmFwd = 10f;
            open.RArmOut = 142f;
            open.RElbow = 16f;
            open.RootX = 0f;
            // The left foot is planted flat at floor X 0.45. Then the right foot target is set
            // back to its stance spot (the root is 0 here) with pitch 52 about the toe.
            open = Planted(open, false, 0.45f, 0.04f, 0f);
            open.RFoot = V(stance.RFoot.X - open.RootX, 0f, stance.RFoot.Z);
            open.RFootPitch = 52f;
            var tilt = StarBase(body);
            tilt.LArmOut = 104f;
            tilt.LElbow = 20f;
            tilt.RArmOut = 128f;
            tilt.RElbow = 24f;
            StarLeg(ref tilt, false, 34f, 22f, 0.8f);
            StarLeg(ref tilt, true, 34f, -78f, 0.85f);
            tilt = Wheel(tilt, body, 34f);
            tilt = PelvisAt(tilt, 0f, 0.8f);
            tilt = Planted(tilt, false, 0.45f, 0.04f, 0f);
            tilt.LFootPitch = 34f;
            // Rolls of 96, 150, 208 and 254 at ticks 4 to 7. The pelvis goes from 1.06 up to 1.24
            // and back down to 1.02, and the X of each frame is SpecialProgress at its tick: 0,
            // 0.3, 0.6 and 0.9.
            var air1 = WheelAir(body, 96f, -40f, -150f, SpecialProgress(FatalFightMove.Special1, 4), 1.06f, 104f, 30f);
            var air2 = WheelAir(body, 150f, -88f, 150f, SpecialProgress(FatalFightMove.Special1, 5), 1.24f, 96f, 40f);
            var air3 = WheelAir(body, 208f, -150f, 92f, SpecialProgress(FatalFightMove.Special1, 6), 1.22f, 90f, 44f);
            var air4 = WheelAir(body, 254f, 162f, 46f, SpecialProgress(FatalFightMove.Special1, 7), 1.02f, 96f, 36f);
            // Roll 300 with the pelvis at the full travel and 0.8 high. The right foot is then
            // planted flat at its landing spot, 0.97.
            var touchdown = StarBase(body);
            touchdown.LArmOut = 124f;
            touchdown.RArmOut = 110f;
            StarLeg(ref touchdown, false, 300f, 128f, 0.84f);
            StarLeg(ref touchdown, true, 300f, -18f, 0.82f);
            touchdown = Wheel(touchdown, body, 300f);
            touchdown = PelvisAt(touchdown, travel, 0.8f);
            touchdown = Planted(touchdown, true, rightLand, stance.RFoot.Z, 0f);
            var upright = StarBase(body);
            upright.LArmOut = 132f;
            upright.RArmOut = 124f;
            upright.PelvisY = 0.8f;
            upright.PelvisRoll = 8f;
            upright.RootX = travel;
            upright = Planted(upright, true, rightLand, stance.RFoot.Z, 0f);
            upright = Planted(upright, false, leftLand, stance.LFoot.Z, 0f);
            var flourish = StarBase(body);
            flourish.PelvisY = 0.84f;
            flourish.LArmOut = 138f;
            flourish.RArmOut = 132f;
            flourish.LElbow = 18f;
            flourish.RElbow = 24f;
            flourish.HeadYaw = -30f;
            flourish.RootX = travel;
            flourish = Planted(flourish, true, rightLand, stance.RFoot.Z, 0f);
            flourish = Planted(flourish, false, leftLand, stance.LFoot.Z, 0f);
            var turnBack = stance;
            turnBack.RootX = travel;
            turnBack.PelvisY = 0.84f;
            turnBack.PelvisYaw = 44f;
            turnBack.ChestYaw = 2f;
            turnBack.LArmFwd = 60f;
            turnBack.LArmOut = 40f;
            turnBack.LElbow = 40f;
            turnBack.RArmFwd = 24f;
            turnBack.RArmOut = 30f;
            turnBack.RElbow = 60f;
            turnBack = Planted(turnBack, true, rightLand, stance.RFoot.Z, stance.RFootOut);
            turnBack = Planted(turnBack, false, leftLand, stance.LFoot.Z, stance.LFootOut);
            var settle = stance;
            settle.RootX = travel;
            settle.PelvisY -= 0.02f;
            settle.LArmFwd += 6f;
            var rest = stance;
            rest.RootX = travel;
            var cb = new Cb("Special1", false, body);
            // The rolled frames use KR so the knee angles from Rotate are kept. The standing
            // frames use K, which turns any backward knee forward.
            cb.K(0, OnTravel(stance, FatalFightMove.Special1, 0));
            cb.K(1, OnTravel(windup, FatalFightMove.Special1, 1));
            cb.K(2, OnTravel(open, FatalFightMove.Special1, 2));
            cb.KR(3, OnTravel(tilt, FatalFightMove.Special1, 3));
            cb.KR(4, OnTravel(air1, FatalFightMove.Special1, 4)).HurtLeg(false);
            cb.KR(5, OnTravel(air2, FatalFightMove.Special1, 5)).HurtLeg(true);
            // The right leg has foot and shin hit boxes on ticks 6 and 7 only, matching Active at
            // 6 and Recover at 8.
            cb.KR(6, OnTravel(air3, FatalFightMove.Special1, 6)).HitFoot(true, 0.1f).HitShin(true, 0.07f).HurtLeg(true);
            cb.KR(7, OnTravel(air4, FatalFightMove.Special1, 7)).HitFoot(true, 0.1f).HitShin(true, 0.07f).HurtLeg(true);
            cb.KR(8, OnTravel(touchdown, FatalFightMove.Special1, 8));
            cb.KR(9, OnTravel(upright, FatalFightMove.Special1, 9));
            cb.KR(10, OnTravel(flourish, FatalFightMove.Special1, 10));
            cb.K(11, OnTravel(turnBack, FatalFightMove.Special1, 11));
            cb.K(12, OnTravel(settle, FatalFightMove.Special1, 12));
            // Every tick from 13 to LanternWheelTicks - 1 gets its own copy of the rest pose.
            for (int tick = 13; tick < LanternWheelTicks; tick++)
                cb.K(tick, OnTravel(rest, FatalFightMove.Special1, tick));
            return cb.Ev(FatalFightClipEvent.Active, 6).Ev(FatalFightClipEvent.Recover, 8)
                .Ev(FatalFightClipEvent.Step, 2).Ev(FatalFightClipEvent.Step, 8).Ev(FatalFightClipEvent.Step, 9)
                .End(LanternWheelTicks);
        }

        /// <summary>A straight line: arms overhead, legs together, feet pointed.</summary>
        private static FatalFightPose LineBase(FatalFightBody body)
        {
            // Straight body: both arms at 172 overhead, elbows at 4, feet close together and
            // pitched 40. Every rolled handspring frame starts from it.
            var p = Stance(body);
            p.RootX = 0f;
            p.RootY = 0f;
            p.PelvisY = 0.9f;
            p.PelvisYaw = 0f;
            p.PelvisPitch = 0f;
            p.PelvisRoll = 0f;
            p.AbdomenYaw = 0f;
            p.AbdomenPitch = 0f;
            p.ChestYaw = 0f;
            p.ChestPitch = 0f;
            p.HeadYaw = 24f;
            p.HeadPitch = -8f;
            p.LArmFwd = 172f;
            p.LArmOut = 6f;
            p.LArmTwist = 0f;
            p.LElbow = 4f;
            p.LWrist = -20f;
            p.RArmFwd = 172f;
            p.RArmOut = 6f;
            p.RArmTwist = 0f;
            p.RElbow = 4f;
            p.RWrist = -20f;
            p.LFoot = V(0.03f, 0.04f, 0.07f);
            p.RFoot = V(-0.03f, 0.04f, -0.07f);
            p.LFootOut = 0f;
            p.RFootOut = 0f;
            p.LFootPitch = 40f;
            p.RFootPitch = 40f;
            p.LKneeOut = 0f;
            p.RKneeOut = 0f;
            return p;
        }

        /// <summary>
        /// Like StarLeg but from the pelvis centre line and with no roll added. Angle 0 points
        /// straight down and 90 straight ahead at pelvis height, with a Z of ±0.07 for the two
        /// legs.
        /// </summary>
        private static void LineLeg(ref FatalFightPose p, bool right, float angle, float length)
        {
            double radians = angle * Math.PI / 180d;
            var foot = V((float)Math.Sin(radians) * length, p.PelvisY - (float)Math.Cos(radians) * length, right ? -0.07f : 0.07f);
            if (right)
                p.RFoot = foot;
            else
                p.LFoot = foot;
        }

        /// <summary>
        /// Turns the line pose by pitch about its own pelvis point (RootX, RootY + PelvisY).
        /// </summary>
        private static FatalFightPose Spring(FatalFightPose line, FatalFightBody body, float pitch)
        {
            return Rotate(line, body, pitch, line.RootX, line.RootY + line.PelvisY);
        }

        /// <summary>Special 2: a front handspring onto one hand that brings both heels down on the opponent.</summary>
        private static FatalFightClip BuildBellDrop(FatalFightBody body, FatalFightModel model)
        {
            // Ticks 0 to 3 are the ground run-up, 4 to 9 are rolled line frames pinned to the
            // floor, and 10 to 17 land and return to stance. footX (0.91) is where the left foot
            // plants for the lunge. handX (1.16) is where the lowest point of the left fist is
            // pinned in every hand-supported frame, so the hand keeps one floor spot while the
            // body turns from 108 to 188.
            float travel = BellDropTravel;
            var stance = Stance(body);
            float footX = travel + 0.31f;
            float handX = travel + 0.56f;
            float leftLand = travel + stance.LFoot.X;
            float rightLand = travel + stance.RFoot.X;
            var load = stance;
            load.PelvisY = 0.78f;
            load.PelvisYaw = 12f;
            load.PelvisPitch = 16f;
            load.ChestYaw = 0f;
            load.ChestPitch = 12f;
            load.HeadYaw = 14f;
            load.HeadPitch = -6f;
            load.LArmFwd = -40f;
            load.LArmOut = 14f;
            load.LElbow = 16f;
            load.RArmFwd = -46f;
            load.RArmOut = 14f;
            load.RElbow = 20f;
            load.RFootPitch = 40f;
            var hop = stance;
            hop.RootX = 0.04f;
            hop.RootY = 0.1f;
            hop.PelvisY = 0.88f;
            hop.PelvisYaw = 10f;
            hop.PelvisPitch = 6f;
            hop.ChestYaw = 0f;
            hop.ChestPitch = -2f;
            hop.HeadYaw = 16f;
            hop.HeadPitch = -6f;
            hop.LArmFwd = 150f;
            hop.LArmOut = 10f;
            hop.LElbow = 14f;
            hop.RArmFwd = 136f;
            hop.RArmOut = 10f;
            hop.RElbow = 18f;
            hop.LFoot = V(0.14f, 0.08f, 0.07f);
            hop.LFootPitch = 30f;
            hop.LFootOut = 0f;
            hop.RFoot = V(-0.24f, 0.06f, -0.09f);
            hop.RFootPitch = 56f;
            var hurdle = hop;
            // hurdle's RootX is half the travel plus 0.04, which is 0.34. OnTravel at tick 3 takes
            // off 0.3, leaving 0.04, the same as hop's root.
            hurdle.RootX = travel * 0.5f + 0.04f;
            hurdle.RootY = 0.14f;
            hurdle.PelvisPitch = 14f;
            hurdle.ChestPitch = 4f;
            hurdle.LArmFwd = 166f;
            hurdle.RArmFwd = 158f;
            hurdle.LFoot = V(0.26f, 0.26f, 0.07f);
            hurdle.LFootPitch = 20f;
            hurdle.RFoot = V(-0.3f, 0.08f, -0.09f);
            hurdle.RFootPitch = 64f;
            var lunge = LineBase(body);
            LineLeg(ref lunge, false, 30f, 0.7f);
            LineLeg(ref lunge, true, -34f, 0.85f);
            // The lunge is turned 40 forward about the pelvis, then moved so that the left ankle
            // is above footX with the left foot flat.
            lunge = Spring(lunge, body, 40f);
            lunge = PinFoot(lunge, body, false, footX);
            var reachDown = LineBase(body);
            reachDown.LArmFwd = 104f;
            reachDown.RArmFwd = 104f;
            reachDown.HeadPitch = -20f;
            LineLeg(ref reachDown, false, 112f, 0.76f);
            LineLeg(ref reachDown, true, -40f, 0.86f);
            reachDown = Spring(reachDown, body, 108f);
            // The hand is pinned first and the foot planted after it, because Planted turns footX
            // into a root-relative target using the root that PinHand has just moved.
            reachDown = PinHand(reachDown, body, model, false, handX);
            reachDown = Planted(reachDown, false, footX, 0.07f, 0f);
            var handstand = LineBase(body);
            LineLeg(ref handstand, false, 2f, 0.86f);
            LineLeg(ref handstand, true, -8f, 0.86f);
            handstand = Spring(handstand, body, 160f);
            handstand = PinHand(handstand, body, model, false, handX);
            var arch = LineBase(body);
            arch.HeadPitch = -30f;
            arch.AbdomenPitch = -18f;
            arch.ChestPitch = -8f;
            LineLeg(ref arch, false, -70f, 0.86f);
            LineLeg(ref arch, true, -76f, 0.86f);
            arch = Spring(arch, body, 184f);
            arch = PinHand(arch, body, model, false, handX);
            var drop = LineBase(body);
            drop.HeadPitch = -34f;
            drop.AbdomenPitch = -26f;
            drop.ChestPitch = -12f;
            LineLeg(ref drop, false, -96f, 0.84f);
            LineLeg(ref drop, true, -102f, 0.84f);
            drop = Spring(drop, body, 188f);
            drop = PinHand(drop, body, model, false, handX);
            var rebound = LineBase(body);
            LineLeg(ref rebound, false, 14f, 0.82f);
            LineLeg(ref rebound, true, 8f, 0.82f);
            rebound = Spring(rebound, body, 156f);
            rebound = PinHand(rebound, body, model, false, handX);
            // The crouch lands with the left foot at 0.85 and the right at 0.66 (travel plus
            // 0.06), both planted after RootX is set.
            var landing = CrouchPose(body);
            landing.RootX = travel + 0.25f;
            landing.PelvisY = 0.54f;
            landing.PelvisYaw = 14f;
            landing.PelvisPitch = 40f;
            landing.ChestPitch = 18f;
            landing.HeadPitch = -30f;
            landing.LArmFwd = 104f;
            landing.LArmOut = 18f;
            landing.LElbow = 30f;
            landing.RArmFwd = 92f;
            landing.RArmOut = 16f;
            landing.RElbow = 36f;
            landing = Planted(landing, false, leftLand, stance.LFoot.Z, stance.LFootOut);
            landing = Planted(landing, true, travel + 0.06f, stance.RFoot.Z, stance.RFootOut);
            var rise = FatalFightPose.Lerp(landing, stance, 0.5f);
            rise.RootX = travel + 0.14f;
            rise = Planted(rise, false, leftLand, stance.LFoot.Z, stance.LFootOut);
            rise = Planted(rise, true, travel + 0.06f, stance.RFoot.Z, stance.RFootOut);
            var stepBack = stance;
            stepBack.RootX = travel + 0.05f;
            stepBack.PelvisY += 0.01f;
            stepBack = Planted(stepBack, false, leftLand, stance.LFoot.Z, stance.LFootOut);
            // The right foot is lifted 0.06, 0.1 ahead of its stance landing spot, and turned into
            // a root-relative target by hand, since Planted would put it on the floor.
            stepBack.RFoot = V(rightLand + 0.1f - stepBack.RootX, 0.06f, stance.RFoot.Z);
            stepBack.RFootPitch = 24f;
            var settle = stance;
            settle.RootX = travel;
            settle.PelvisY -= 0.02f;
            settle.LArmFwd += 6f;
            var rest = stance;
            rest.RootX = travel;
            var cb = new Cb("Special2", false, body);
            cb.K(0, OnTravel(stance, FatalFightMove.Special2, 0));
            cb.K(1, OnTravel(load, FatalFightMove.Special2, 1));
            cb.K(2, OnTravel(hop, FatalFightMove.Special2, 2));
            cb.K(3, OnTravel(hurdle, FatalFightMove.Special2, 3));
            cb.KR(4, OnTravel(lunge, FatalFightMove.Special2, 4));
            cb.KR(5, OnTravel(reachDown, FatalFightMove.Special2, 5)).HurtLeg(true);
            cb.KR(6, OnTravel(handstand, FatalFightMove.Special2, 6)).HurtLeg(true);
            // Both feet get hit boxes on ticks 7 and 8, plus a right shin box. Active is at 7 and
            // Recover at 9.
            cb.KR(7, OnTravel(arch, FatalFightMove.Special2, 7)).HitFoot(true, 0.1f).HitFoot(false, 0.1f).HitShin(true, 0.06f).HurtLeg(true);
            cb.KR(8, OnTravel(drop, FatalFightMove.Special2, 8)).HitFoot(true, 0.1f).HitFoot(false, 0.1f).HitShin(true, 0.06f).HurtLeg(true);
            cb.KR(9, OnTravel(rebound, FatalFightMove.Special2, 9)).HurtLeg(true);
            cb.K(10, OnTravel(landing, FatalFightMove.Special2, 10));
            cb.K(11, OnTravel(rise, FatalFightMove.Special2, 11));
            cb.K(12, OnTravel(stepBack, FatalFightMove.Special2, 12));
            cb.K(13, OnTravel(settle, FatalFightMove.Special2, 13));
            for (int tick = 14; tick < BellDropTicks; tick++)
                cb.K(tick, OnTravel(rest, FatalFightMove.Special2, tick));
            return cb.Ev(FatalFightClipEvent.Active, 7).Ev(FatalFightClipEvent.Recover, 9)
                .Ev(FatalFightClipEvent.Step, 4).Ev(FatalFightClipEvent.Step, 10).Ev(FatalFightClipEvent.Step, 13)
                .End(BellDropTicks);
        }

        // ---------------------------------------------------------------- mesh profiles

        public static readonly float[] PelvisYs = { -0.13f, -0.02f, 0.11f };
        /// <summary>
        /// Loft profiles given to Loft and TexLoft. Ys hold ring heights, and the Ws, Ds and Zs
        /// entries at the same index describe the same ring, so the four arrays of one part must
        /// have equal length. Pelvis and chest have three rings (two bands) and the abdomen has
        /// two.
        /// </summary>
        public static readonly float[] PelvisWs = { 0.158f, 0.146f, 0.118f };
        public static readonly float[] PelvisDs = { 0.124f, 0.104f, 0.088f };
        public static readonly float[] PelvisZs = { 0f, 0.004f, 0.006f };
        public static readonly float[] AbdomenYs = { -0.03f, 0.2f };
        public static readonly float[] AbdomenWs = { 0.12f, 0.134f };
        public static readonly float[] AbdomenDs = { 0.09f, 0.094f };
        public static readonly float[] AbdomenZs = { 0.006f, 0.008f };
        public static readonly float[] ChestYs = { -0.02f, 0.15f, 0.255f };
        public static readonly float[] ChestWs = { 0.136f, 0.162f, 0.108f };
        public static readonly float[] ChestDs = { 0.096f, 0.104f, 0.072f };
        public static readonly float[] ChestZs = { 0.008f, 0.01f, -0.01f };

        // ---------------------------------------------------------------- clip builder

        /// <summary>Keys poses into a clip and derives hurt and hit boxes from the solved skeleton.</summary>
        private sealed class Cb
        {
            /// <summary>
            /// The clip being filled. End returns it once the chain is complete.
            /// </summary>
            public readonly FatalFightClip Clip;
            private readonly FatalFightBody body;
            /// <summary>
            /// One skeleton reused for every key. After Key it holds the solve of the latest pose,
            /// and every Hit and Hurt method reads it, so those calls must come after the key they
            /// describe in the chain.
            /// </summary>
            private readonly FatalFightSkeleton s = new FatalFightSkeleton();

            public Cb(string name, bool loop, FatalFightBody body)
            {
                Clip = new FatalFightClip(name, loop);
                this.body = body;
            }

            /// <summary>
            /// Hold key with backward knees turned forward.
            /// </summary>
            public Cb K(int tick, FatalFightPose p)
            {
                return Key(tick, KneesForward(p, body), FatalFightSegment.Hold);
            }

            /// <summary>
            /// Linear key with backward knees turned forward, used by the walk cycles.
            /// </summary>
            public Cb L(int tick, FatalFightPose p)
            {
                return Key(tick, KneesForward(p, body), Linear);
            }

            /// <summary>
            /// Keys the pose exactly as given, without KneesForward. It is used for frames made by
            /// Rotate and Wheel, whose knee angles SetKnee already worked out.
            /// </summary>
            public Cb KR(int tick, FatalFightPose p)
            {
                return Key(tick, p, FatalFightSegment.Hold);
            }

            /// <summary>
            /// Adds the key, solves it into the shared skeleton, and adds three hurt boxes for
            /// every keyed pose: head, torso and legs.
            /// </summary>
            private Cb Key(int tick, FatalFightPose p, FatalFightSegment segment)
            {
                Clip.Key(tick, p, segment);
                s.Solve(p, body, 0f, 0f, 1);
                var head = s.HeadCentre();
                // Head box half height is half the head height plus 0.02, which is 0.135 for this
                // body. Half width is 85% of that, about 0.115.
                float half = body.HeadHeight * 0.5f + 0.02f;
                Clip.Hurt(FatalFightBox.Around(head.X, head.Y, half * 0.85f, half));
                var pelvis = s.Local[0];
                var chest = s.Local[2];
                // The torso box grows around the pelvis and chest with margin 0.12, a point
                // ShoulderY up the chest with 0.11, and the two shoulder bones (4 and 7) with
                // 0.06.
                var torso = FatalFightBox.Empty;
                torso = torso.Include(pelvis.T, 0.12f);
                torso = torso.Include(chest.T, 0.12f);
                torso = torso.Include(chest.Apply(new FV(0f, body.ShoulderY, 0f)), 0.11f);
                torso = torso.Include(s.Local[4].T, 0.06f);
                torso = torso.Include(s.Local[7].T, 0.06f);
                Clip.Hurt(torso);
                var legs = FatalFightBox.Empty;
                legs = legs.Include(pelvis.T, 0.1f);
                legs = legs.Include(s.Knee(true), 0.07f);
                legs = legs.Include(s.Knee(false), 0.07f);
                legs = legs.Include(s.Local[12].T, 0.07f);
                legs = legs.Include(s.Local[15].T, 0.07f);
                // The bottom of the leg box is extended down to the lowest sole point, so a foot
                // that dips below the ankle margins is still covered.
                legs.Y0 = Math.Min(legs.Y0, s.LowestSole());
                Clip.Hurt(legs);
                return this;
            }

            /// <summary>
            /// Hit box centred on the fist, with the given half width and half height.
            /// </summary>
            public Cb HitHand(bool right, float halfWidth, float halfHeight)
            {
                var fist = s.FistCentre(right);
                Clip.Hit(FatalFightBox.Around(fist.X, fist.Y, halfWidth, halfHeight));
                return this;
            }

            /// <summary>
            /// Covers the ankle, the toe tip and the heel. The heel gets 60% of the margin.
            /// </summary>
            public Cb HitFoot(bool right, float margin)
            {
                var box = FatalFightBox.Empty;
                box = box.Include(s.Local[right ? 12 : 15].T, margin);
                box = box.Include(s.FootTip(right), margin);
                box = box.Include(s.Heel(right), margin * 0.6f);
                Clip.Hit(box);
                return this;
            }

            /// <summary>
            /// Runs from the knee through the ankle to the toe tip with one margin, so it covers
            /// the whole lower leg.
            /// </summary>
            public Cb HitShin(bool right, float margin)
            {
                var box = FatalFightBox.Empty;
                box = box.Include(s.Knee(right), margin);
                box = box.Include(s.Local[right ? 12 : 15].T, margin);
                box = box.Include(s.FootTip(right), margin);
                Clip.Hit(box);
                return this;
            }

            public Cb HitKnee(bool right, float half)
            {
                var knee = s.Knee(right);
                Clip.Hit(FatalFightBox.Around(knee.X + 0.02f, knee.Y, half, half));
                return this;
            }

            public Cb HitElbow(bool right, float half)
            {
                var elbow = s.Local[right ? 5 : 8].T;
                Clip.Hit(FatalFightBox.Around(elbow.X + 0.02f, elbow.Y, half, half));
                return this;
            }

            /// <summary>
            /// Fixed box given by its corners. It ignores the skeleton, so it stays put whatever
            /// pose is keyed.
            /// </summary>
            public Cb HitBox(float x0, float y0, float x1, float y1)
            {
                Clip.Hit(new FatalFightBox(x0, y0, x1, y1));
                return this;
            }

            /// <summary>
            /// Covers shoulder, elbow (shoulder + 1) and fist centre of the chosen arm, with
            /// margins of 0.06, 0.055 and 0.06.
            /// </summary>
            public Cb HurtArm(bool right)
            {
                int shoulder = right ? 4 : 7;
                var box = FatalFightBox.Empty;
                box = box.Include(s.Local[shoulder].T, 0.06f);
                box = box.Include(s.Local[shoulder + 1].T, 0.055f);
                box = box.Include(s.FistCentre(right), 0.06f);
                Clip.Hurt(box);
                return this;
            }

            /// <summary>
            /// Covers hip, knee, ankle (hip + 2) and toe tip of the chosen leg, with margins
            /// shrinking from 0.08 to 0.05.
            /// </summary>
            public Cb HurtLeg(bool right)
            {
                int hip = right ? 10 : 13;
                var box = FatalFightBox.Empty;
                box = box.Include(s.Local[hip].T, 0.08f);
                box = box.Include(s.Knee(right), 0.07f);
                box = box.Include(s.Local[hip + 2].T, 0.065f);
                box = box.Include(s.FootTip(right), 0.05f);
                Clip.Hurt(box);
                return this;
            }

            public Cb Ev(FatalFightClipEvent id, int tick)
            {
                Clip.Event(id, tick);
                return this;
            }

            /// <summary>
            /// Sets the clip length and returns the finished clip, ending the chain.
            /// </summary>
            public FatalFightClip End(int ticks)
            {
                Clip.End(ticks);
                return Clip;
            }
        }
    }
}
