/*
 * Builds the definition of a hovering drone: a tree of mesh parts rooted at a hull, plus keyframed
 * animation clips stored in the definition by animation kind. Create hands the art to a Builder.
 * Its Build first lays out the parts in BuildModel, which records each part index in a field. Only
 * then does it run BuildClips, because every pose reaches parts through those indices. Each clip
 * key is written as a Spec of angles and offsets, which Pose turns into a model pose, scales and,
 * when asked, grounds. Finally the idle rest pose is measured for eye height, top height and hover
 * height.
 */
using System;

namespace InternetCafeIdle
{
    // 偵察ドローン: 八角の胴体、ファン、銃身、射撃レンズ、左右の羽と警告灯。
    public static class CoreMachineDrone
    {
        public const string Id = "Drone";
        /// <summary>
        /// Scale multiplies every part offset in Part and every pose offset through ScaleOffsets,
        /// and is also passed to each mesh, so the other lengths in this file are in unscaled
        /// units.
        /// </summary>
        public const float Scale = 1.25f;
        /// <summary>
        /// HoverY is the hull's unscaled height above the root; with Scale 1.25 the hull origin
        /// sits at 1.02 × 1.25 = 1.275.
        /// </summary>
        public const float HoverY = 1.02f;
        public const float DrumR = 0.42f;             // 八角錐台の外半径
        public const float FanStep = 30f;             // idle では 12 tick で 360 度
        /// <summary>
        /// Tick 0 of the Fire clip is the kick key, the first entry of its sequence.
        /// </summary>
        public const int FireTick = 0;
        /// <summary>
        /// Tick 2 of the Destroyed clip is the s3 key, where the gun swings furthest and the lens
        /// stays broken from then on.
        /// </summary>
        public const int ExplodeTick = 2;
        public const float FootprintRadius = 0.59999996f;
        public const float MoveSpeed = 3f;

        public static CoreMachineDef Create(CoreMachineArt art)
        {
            // Each call builds a fresh model and clip set; nothing is cached between calls.
            return new Builder(art).Build();
        }

        // 各クリップのキーで共有するデータ
        private sealed class Spec
        {
            /// <summary>
            /// Every field is a value type, so Copy through MemberwiseClone yields an independent
            /// key. Variants are made by copying a base such as hover or aim and changing a few
            /// fields.
            /// </summary>
            public float Dx, Dy, Dz, Pitch, Yaw, Roll, Fan, GunYaw, GunRoll, GunRecoil, FinL, FinR;
            /// <summary>
            /// A plain hover key therefore tilts the gun 4 degrees, and Lens true means the lens is
            /// intact.
            /// </summary>
            public float GunPitch = 4f;
            public bool Lens = true;
            /// <summary>
            /// Settle asks Pose to ground the pose with CoreMachineRig.Settle. Rest selects
            /// CoreMachineRig.Rest instead, and Rest wins when both are set.
            /// </summary>
            public bool Settle, Rest;
            public Spec Copy() { return (Spec)MemberwiseClone(); }
        }

        private sealed class Builder
        {
            private readonly CoreMachineArt art;
            /// <summary>
            /// Part indices returned by model.AddPart. They hold 0 until BuildModel runs, so Pose
            /// and BuildClips are only meaningful after it.
            /// </summary>
            private int hull, fan, gun, muzzle, lens, eye, finL, finR, lampL, lampR, smoke, core;
            private readonly Shooter98Model model = new Shooter98Model();

            public Builder(CoreMachineArt art) { this.art = art; }

            public CoreMachineDef Build()
            {
                // BuildModel must come first: both the def part assignments below and BuildClips
                // read the part index fields it fills.
                BuildModel();
                var def = new CoreMachineDef();
                def.Id = Id;
                def.Model = model;
                def.MuzzlePart = muzzle; def.EyePart = eye; def.LensPart = lens;
                def.AimPart = gun; def.CorePart = core; def.SmokeParts = new[] { smoke };
                def.FireTick = FireTick; def.ExplodeTick = ExplodeTick;
                def.StepTicks = new[] { 0, 3 };
                def.FootprintRadius = FootprintRadius; def.MoveSpeed = MoveSpeed;
                BuildClips(def);
                // Idle key 0 has no yaw, bob or roll, so the measurements come from the plain
                // hover pose, with the fan at 0 and the gun at 4 degrees.
                var rest = def.Clip(CoreMachineAnim.Idle).PoseAtTick(0);
                var built = CoreMachineRig.Parts(model, rest);
                // The eye has no mesh, so its height is just the world Y translation of its
                // transform.
                def.EyeHeight = built[eye].Ty;
                def.Height = HighestY(rest);
                def.HoverHeight = CoreMachineRig.LowestY(model, rest);
                return def;
            }

            /// <summary>
            /// Uses row 1 of each part's world transform to get the world Y of every vertex and
            /// keeps the maximum. Meshless parts are skipped; if no part has vertices the result
            /// stays float.MinValue.
            /// </summary>
            private float HighestY(Shooter98Pose pose)
            {
                var m = CoreMachineRig.Parts(model, pose);
                float top = float.MinValue;
                for (int p = 0; p < model.PartCount; p++)
                {
                    var mesh = model.Mesh(p);
                    for (int i = 0; mesh != null && i < mesh.VertexCount; i++)
                    {
                        var t = m[p];
                        top = Math.Max(top, t.M10 * mesh.VX[i] + t.M11 * mesh.VY[i] + t.M12 * mesh.VZ[i] + t.Ty);
                    }
                }
                return top;
            }

            /// <summary>
            /// Returns eight vertices on a circle of radius r as pairs of sin and cos, the same x
            /// and z convention Face uses. Vertices 0 and 1 lie at -22.5 and 22.5 degrees, so the
            /// edge between them is centred on 0 degrees, the direction of Face 0.
            /// </summary>
            private static float[] Octagon(float r)
            {
                var a = new float[16];
                for (int k = 0; k < 8; k++)
                {
                    double th = (-22.5 + 45.0 * k) * Math.PI / 180.0;  // 頂点は -22.5 + 45k 度
                    a[k * 2] = (float)Math.Sin(th) * r;
                    a[k * 2 + 1] = (float)Math.Cos(th) * r;
                }
                return a;
            }

            private static void Face(int face, float apothem, float y,
                out Dunk98Vec3 c, out Dunk98Vec3 right, out Dunk98Vec3 normal)
            {
                // Face k points along k × 45 degrees. Face 0 gives normal (0, 0, 1) and right (-1,
                // 0, 0); face 3 gives normal (0.707, 0, -0.707).
                double th = face * 45.0 * Math.PI / 180.0;
                float sx = (float)Math.Sin(th), sz = (float)Math.Cos(th);
                normal = new Dunk98Vec3(sx, 0f, sz);
                c = new Dunk98Vec3(sx * apothem, y, sz * apothem);
                right = new Dunk98Vec3(-sz, 0f, sx);
            }

            private void BuildModel()
            {
                var none = CoreMachinePaint.None;
                var plate = CoreMachinePaint.Tex(CoreMachineArt.Plate, 0);
                var barS = Flat(art.G(3));   // メタリックの縁の色
                // dr is the apothem of the hull octagon: 0.42 × cos 22.5° ≈ 0.388, the distance
                // from the centre to the middle of a flat face, so boxes placed at dr sit on the
                // faces.
                float dr = DrumR * (float)Math.Cos(Math.PI / 8);

                // 八角錐台
                var body = new CoreMachineMesh(art, Scale);
                body.Frustum(0, 0, -0.08f, 0.08f, 1f, Octagon(DrumR), none, none,
                    new[] { plate, plate, plate, barS,
                            CoreMachinePaint.Tex(CoreMachineArt.Hazard.Sub(0, 0, 16, 8)), barS, plate, plate });
                // 上面の台
                body.Frustum(0, 0, 0.08f, 0.17f, 0.62f, Octagon(DrumR),
                    CoreMachinePaint.Tex(CoreMachineArt.DeckScout), none,
                    new[] { Flat(art.G(1)), Flat(art.G(2)), Flat(art.G(1)), Flat(art.G(2)),
                            Flat(art.G(1)), Flat(art.G(2)), Flat(art.G(1)), Flat(art.G(2)) });
                // 底のネック
                body.Frustum(0, 0, -0.17f, -0.08f, 1.3999999f, Octagon(0.30f), none, Flat(art.S(4)),
                    new[] { Flat(art.G(5)), Flat(art.G(6)), Flat(art.G(5)), Flat(art.G(6)),
                            Flat(art.G(5)), Flat(art.G(6)), Flat(art.G(5)), Flat(art.G(6)) });
                // 射撃レンズの台
                body.Box(-0.13f, -0.06f, dr - 0.02f, 0.13f, 0.06f, dr + 0.05f,
                    Flat(art.G(4)), Flat(art.G(4)), Flat(art.G(2)), Flat(art.G(6)),
                    CoreMachinePaint.Tex(CoreMachineArt.LensDrone), none);
                // 左右の羽の付け根
                for (int side = -1; side <= 1; side += 2)
                {
                    // The right root runs from x = dr - 0.01 ≈ 0.378 out to 0.5 and the left one
                    // mirrors it, so each starts 0.01 inside its side face.
                    float x0 = side < 0 ? -0.5f : dr - 0.01f;
                    float x1 = side < 0 ? -(dr - 0.01f) : 0.5f;
                    body.Box(x0, -0.035f, -0.1f, x1, 0.035f, 0.05f,
                        side > 0 ? Flat(art.S(1)) : none, side < 0 ? Flat(art.S(1)) : none,
                        Flat(art.G(2)), Flat(art.G(6)), Flat(art.G(4)), Flat(art.G(5)));
                }
                // 上面の尾翼
                body.Fin(0.10f, 0.15f, -0.10f, 0.12f, 0.44f, -0.16f,
                    0.10f, 0.15f, -0.06f, art.S(0));
                // Parent -1 makes the hull the root; every other part hangs from it, directly or
                // through the gun.
                hull = Part("Hull", -1, 0f, HoverY, 0f, body.Mesh);

                // ファン
                var fine = new CoreMachineMesh(art, Scale);
                fine.Box(-0.30f, -0.012f, -0.035f, 0.30f, 0.012f, 0.035f,
                    Flat(art.S(1)), Flat(art.S(1)), Flat(art.S(2)), Flat(art.S(3)), Flat(art.G(5)), Flat(art.G(5)));
                fine.Box(-0.035f, -0.012f, -0.30f, 0.035f, 0.012f, 0.30f,
                    Flat(art.G(5)), Flat(art.G(5)), Flat(art.S(2)), Flat(art.S(3)), Flat(art.S(1)), Flat(art.S(1)));
                // ハブ（四角柱）
                fine.PrismY(0f, 0f, -0.04f, 0.03f, 0.06f, 4,
                    Flat(art.A(2)), Flat(art.A(3)), none);
                // The fan sits 0.2 below the hull centre; Pose turns its crossed blades and hub
                // only by yaw.
                fan = Part("Fan", hull, 0f, -0.2f, 0f, fine.Mesh);

                // 射撃部: 下グリルハウジング
                var gunMesh = new CoreMachineMesh(art, Scale);
                gunMesh.Box(-0.09f, -0.08f, -0.06f, 0.09f, 0.0f, 0.07f,
                    barS, barS, none, Flat(art.G(6)),
                    CoreMachinePaint.Tex(CoreMachineArt.Hazard.Sub(0, 0, 16, 8)), Flat(art.G(5)));
                for (int s = -1; s <= 1; s += 2)
                {
                    gunMesh.Box(s * 0.05f - 0.018f, -0.062f, 0.07f, s * 0.05f + 0.018f, -0.026f, 0.28f,
                        Flat(art.S(1)), Flat(art.S(1)), Flat(art.G(4)), Flat(art.S(3)), Flat(art.S(5)), none);
                }
                gun = Part("Gun", hull, 0f, -0.12f, 0.20f, gunMesh.Mesh);
                // The muzzle is a meshless child of the gun at z 0.29, just past the barrel ends
                // at 0.28, so it follows gun rotation and recoil.
                muzzle = Part("Muzzle", gun, 0f, -0.044f, 0.29f, null);

                // 射撃レンズ（光る面）
                var lensMesh = new CoreMachineMesh(art, Scale);
                lensMesh.PlateZ(-0.13f, -0.06f, 0.13f, 0.06f, 0f, CoreMachinePaint.Tex(CoreMachineArt.LensDroneLit));
                // The lens plate lies at dr + 0.052, 0.002 in front of the base's front face at dr
                // + 0.05.
                lens = Part("Lens", hull, 0f, 0f, dr + 0.052f, lensMesh.Mesh);

                eye = Part("Eye", hull, -0.065f, 0.0075f, dr + 0.05f, null);

                // 社章は羽の外側の面
                var em = CoreMachinePaint.Tex(CoreMachineArt.Emblem);

                // 羽: 外側は警告柄、外側の面に社章
                var hz = CoreMachinePaint.Tex(CoreMachineArt.Hazard);
                for (int side = -1; side <= 1; side += 2)
                {
                    var fin = new CoreMachineMesh(art, Scale);
                    fin.Box(-0.015f, -0.12f, -0.15f, 0.015f, 0.13f, 0.07f,
                        side > 0 ? Flat(art.G(3)) : hz, side < 0 ? Flat(art.G(3)) : hz,
                        Flat(art.G(2)), Flat(art.G(6)), Flat(art.G(3)), Flat(art.G(5)));
                    fin.Decal(new Dunk98Vec3(side * 0.015f, 0.005f, -0.04f),
                        new Dunk98Vec3(0f, 0f, side), new Dunk98Vec3(0f, 1f, 0f), 0.19f, 0.19f, em);
                    // At x = ±0.515 with a half thickness of 0.015, each fin's inner face meets
                    // the end of its root at 0.5.
                    int p = Part(side < 0 ? "FinL" : "FinR", hull, side * 0.515f, 0f, -0.02f, fin.Mesh);
                    if (side < 0) finL = p; else finR = p;
                }

                // 警告灯（面 3 と面 5）
                for (int f = 3; f <= 5; f += 2)
                {
                    Dunk98Vec3 c, right, normal;
                    Face(f, dr, 0f, out c, out right, out normal);
                    var lm = new CoreMachineMesh(art, Scale);
                    lm.Decal(new Dunk98Vec3(0f, 0f, 0f), right, new Dunk98Vec3(0f, 1f, 0f), 0.12f, 0.06f,
                        CoreMachinePaint.Tex(CoreMachineArt.Lamps));
                    int p = Part(f == 3 ? "LampR" : "LampL", hull, c.X, 0.02f, c.Z, lm.Mesh);
                    if (f == 3) lampR = p; else lampL = p;
                }

                // Smoke and core are meshless anchors that only give positions on the hull.
                smoke = Part("Smoke", hull, 0f, 0.17f, -0.05f, null);
                core = Part("Core", hull, 0f, 0f, 0f, null);
            }

            private static CoreMachinePaint Flat(byte c) { return CoreMachinePaint.Flat(c); }

            private int Part(string name, int parent, float x, float y, float z, Shooter98Mesh mesh)
            {
                // Offsets are multiplied by Scale here, so callers pass unscaled hull-space
                // values.
                return model.AddPart(name, parent, x * Scale, y * Scale, z * Scale, mesh);
            }

            // ---------------- アニメ ----------------

            private Shooter98Pose Pose(Spec s)
            {
                var p = model.NewPose();
                // The hull takes the full rotation and body offset; the other parts inherit it
                // through the hierarchy.
                p.Set(hull, s.Pitch, s.Yaw, s.Roll).Offset(hull, s.Dx, s.Dy, s.Dz);
                p.Set(fan, 0, s.Fan, 0);
                // Recoil is subtracted along z, so a positive GunRecoil pulls the gun backward.
                p.Set(gun, s.GunPitch, s.GunYaw, s.GunRoll).Offset(gun, 0, 0, -s.GunRecoil);
                // FinL is negated, so the same value on both fins gives mirror-image motion, as
                // with the -6 used by Move.
                p.Set(finL, 0, 0, -s.FinL);
                p.Set(finR, 0, 0, s.FinR);
                // レンズが割れるとレンズは沈み、警告灯はずれる
                p.Offset(lens, 0, 0, s.Lens ? 0 : -0.03f);
                // 0.021213 ≈ 0.03 × cos 45°. LampR on face 3 moves by (-0.0212, 0, 0.0212) and
                // LampL on face 5 by (0.0212, 0, 0.0212), each 0.03 inward along its face normal,
                // the same depth the lens sinks.
                float lampX = s.Lens ? 0f : 0.021213f;
                p.Offset(lampR, -lampX, 0, lampX); p.Offset(lampL, lampX, 0, lampX);
                // Scaling runs after every offset is set, so all Spec offsets stay in unscaled
                // units like Part.
                CoreMachineRig.ScaleOffsets(p, Scale);
                if (s.Rest) CoreMachineRig.Rest(model, p, hull, 0.5f, 400);
                else if (s.Settle || CoreMachineRig.LowestY(model, p) < 0) CoreMachineRig.Settle(model, p, hull);
                return p;
            }

            private void BuildClips(CoreMachineDef def)
            {
                var hover = new Spec();
                // idle: ファンは 12 tick で 1 周
                float[] yaw = { 0f, 0f, 0f, 0f, 0f, 0f, -14f, -12f, -12f, -12f, -12f, -12f, 5f, 0f, 0f, 0f, 0f, 0f };
                float[] bob = { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, -0.02f, -0.025f, -0.025f, -0.025f, -0.025f, -0.01f, 0.005f, 0f, 0f };
                float[] tip = { 0f, 0f, 0f, 1.5f, 1.5f, 1.5f, -2f, -2f, -2f, -2f, -1f, -1f, 2f, 2f, 0f, 0f, 0f, 0f };
                var idle = new Shooter98Clip("Idle", true);
                for (int t = 0; t < yaw.Length; t++)
                {
                    var s = hover.Copy();
                    s.Yaw = yaw[t]; s.Dy = bob[t]; s.Roll = tip[t];
                    s.GunYaw = yaw[t] * 0.5f;
                    s.Fan = t * FanStep;
                    idle.Key(Pose(s), 1);
                }
                def.Clips[(int)CoreMachineAnim.Idle] = idle;

                // move: 進む向きに前傾
                float[] bounce = { -0.01f, -0.025f, -0.03f, -0.02f, -0.005f, 0f };
                // Six looped keys, pitched forward 12 degrees and nudged 0.02 forward; roll flips
                // from -2 to +2 at key 3.
                var move = new Shooter98Clip("Move", true);
                for (int t = 0; t < 6; t++)
                {
                    var s = hover.Copy();
                    s.Pitch = 12f; s.Dz = 0.02f; s.Dy = bounce[t];
                    s.Roll = t < 3 ? -2f : 2f;
                    s.GunPitch = -8f;
                    s.FinL = s.FinR = -6f;
                    s.Fan = t * FanStep;
                    move.Key(Pose(s), 1);
                }
                def.Clips[(int)CoreMachineAnim.Move] = move;

                // 構えた姿勢（notice の終わりと fire の基準）
                var aim = hover.Copy();
                aim.Dy = 0.03f; aim.Pitch = 3f; aim.GunPitch = -6f;

                // notice: 振り向いてから構えて止まる
                {
                    var t0 = hover.Copy(); t0.Yaw = 22f; t0.GunYaw = 10f;
                    var t1 = hover.Copy(); t1.Yaw = -7f; t1.Dy = 0.07f; t1.Pitch = -6f;
                    t1.GunPitch = -14f; t1.FinL = t1.FinR = 10f;
                    var notice = new Shooter98Clip("Notice", false);
                    // Seven keys: turn, rise with fins raised, then five aim keys that hold still
                    // apart from the fan.
                    var seq = new[] { t0, t1, aim, aim, aim, aim, aim };
                    for (int i = 0; i < seq.Length; i++) { var k = seq[i].Copy(); k.Fan = i * FanStep; notice.Key(Pose(k), 1); }
                    def.Clips[(int)CoreMachineAnim.Notice] = notice;
                }

                // fire: 射撃だけ（回頭はしない）。反動で機体が下がり、銃身が戻る
                {
                    var kick = aim.Copy(); kick.Dz = -0.04f; kick.Pitch = -7f; kick.GunPitch = -16f; kick.GunRecoil = 0.04f;
                    var rec = aim.Copy(); rec.Dz = -0.02f; rec.Pitch = -2f; rec.GunPitch = -9f; rec.GunRecoil = 0.015f;
                    var fire = new Shooter98Clip("Fire", false);
                    // Starts on the kick, eases back through rec at half the recoil, then holds
                    // aim for three keys.
                    var seq = new[] { kick, rec, aim, aim, aim };
                    for (int i = 0; i < seq.Length; i++) { var k = seq[i].Copy(); k.Fan = i * FanStep; fire.Key(Pose(k), 1); }
                    def.Clips[(int)CoreMachineAnim.Fire] = fire;
                }

                // hit: のけ反り、レンズが割れ、羽が暴れて戻る
                var hitA = hover.Copy(); hitA.Roll = 22f; hitA.Pitch = -10f; hitA.Dx = -0.04f; hitA.Dy = -0.08f;
                hitA.GunPitch = 20f; hitA.FinL = 18f; hitA.FinR = -12f; hitA.Lens = false;
                var hitB = hover.Copy(); hitB.Roll = -10f; hitB.Pitch = 6f; hitB.Dy = -0.12f;
                hitB.GunPitch = -6f; hitB.FinL = -8f; hitB.FinR = 10f;
                var hitC = hover.Copy(); hitC.Roll = 4f; hitC.Dy = -0.05f;
                var hit = new Shooter98Clip("Hit", false);
                // Only hitA has Lens false, so the lens and lamps sink on the first key and come
                // back on the second. The two hover keys return to the idle base.
                var hitSeq = new[] { hitA, hitB, hitC, hitC, hover, hover };
                for (int t = 0; t < hitSeq.Length; t++) { var k = hitSeq[t].Copy(); k.Fan = t * FanStep; hit.Key(Pose(k), 1); }
                def.Clips[(int)CoreMachineAnim.Hit] = hit;

                def.Clips[(int)CoreMachineAnim.Destroyed] = BuildDestroyed(hover);
            }

            // 撃破: かしいで落ち、床で転んで跳ね返り、羽が垂れて止まる
            private Shooter98Clip BuildDestroyed(Spec hover)
            {
                // The clip has ten keys: s1 to s6, then bounce, restPose, sleep and restPose.
                var s1 = hover.Copy(); s1.Roll = 26f; s1.Pitch = -14f; s1.Dy = -0.04f;
                s1.GunPitch = 22f; s1.FinL = 20f; s1.Lens = false; s1.Fan = 0;
                var s2 = hover.Copy(); s2.Roll = 34f; s2.Pitch = 6f; s2.Dy = -0.14f;
                s2.GunPitch = 30f; s2.FinL = -12f; s2.FinR = 14f; s2.Fan = 20f;
                var s3 = hover.Copy(); s3.Roll = 48f; s3.Pitch = 18f; s3.Dy = -0.28f;
                s3.GunPitch = 50f; s3.GunYaw = 34f; s3.GunRoll = 20f; s3.FinL = 30f; s3.FinR = -24f;
                s3.Lens = false; s3.Fan = 35f;
                // s4 and s5 copy s3, so they keep its broken lens, gun angles and fin spread and
                // only fall further, to Dy -0.52 and -0.8.
                var s4 = s3.Copy(); s4.Roll = 58f; s4.Pitch = 24f; s4.Dy = -0.52f; s4.Fan = 42f;
                var s5 = s3.Copy(); s5.Roll = 64f; s5.Pitch = 22f; s5.Dy = -0.8f; s5.Fan = 45f;
                // 落ちて転ぶ: 羽が外へ折れる
                var s6 = s3.Copy(); s6.Roll = 26f; s6.Pitch = 8f; s6.FinL = 55f; s6.FinR = -30f;
                // Settle on s6 carries over to c1, and rest copies s6 too before switching to
                // Rest.
                s6.GunPitch = 62f; s6.Settle = true;
                var c1 = s6.Copy(); c1.Roll = 16f; c1.Pitch = 4f;
                // 動かなくなった機体
                var rest = s6.Copy(); rest.Settle = false; rest.Rest = true; rest.Roll = 34f; rest.Pitch = 8f;
                rest.FinL = 70f; rest.GunPitch = -40f; rest.GunYaw = 62f;
                rest.GunRoll = 30f; rest.Fan = 45f;
                var restPose = Pose(rest);
                var bounce = Pose(c1);
                // The lift is applied after Pose has scaled and settled c1, so it is in scaled
                // units: 0.06 × 1.25 = 0.075.
                bounce.OffsetY[hull] += 0.06f * Scale;
                var sleep = restPose.Clone();
                // restPose has the right fin at the -30 inherited through s6. Setting it to -12
                // here makes restPose, sleep, restPose twitch that fin once before the final pose.
                sleep.Roll[finR] = -12f;
                var poses = new[] { Pose(s1), Pose(s2), Pose(s3), Pose(s4), Pose(s5), Pose(s6) };
                var clip = new Shooter98Clip("Destroyed", false);
                foreach (var p in poses) clip.Key(p, 1);
                clip.Key(bounce, 1).Key(restPose, 1).Key(sleep, 1).Key(restPose, 1);
                return clip;
            }
        }
    }
}
