/*
 * Builds one model per enemy kind from a palette, then each frame picks an animation clip and
 * local tick for every actor from its sim state and draws the posed model lit by the level at its
 * position. Anim maps AI state and damage timing to a clip. PoseFor poses that clip and, for the
 * gate, adds an eye spin on a scratch pose owned by the view. DrawActors and DrawProjectiles walk
 * the sim's arrays. FlawEnemyWarden assembles the warden's part hierarchy, meshes and keyframed
 * clips. Since the gate scratch pose is reused, a gate pose from PoseFor holds only until the next
 * gate call.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    // Enemy models per kind, their animation selection and drawing.
    public sealed class FlawEnemyView
    {
        public readonly FlawEnemyTextures Tex;
        public readonly FlawEnemyModel Penitent;
        public readonly FlawEnemyModel Warden;
        public readonly FlawEnemyModel Gate;
        /// <summary>
        /// Four slots cover kinds 0 to 3; slot 0 is never filled, so a kind-0 actor gets no model
        /// and is skipped when drawing. A kind of 4 or more needs a larger array.
        /// </summary>
        public readonly FlawEnemyModel[] ByKind = new FlawEnemyModel[4];

        public FlawEnemyView(FlawPalette pal)
        {
            Tex = new FlawEnemyTextures(pal);
            Penitent = FlawEnemyPenitent.Build(pal, Tex);
            Warden = FlawEnemyWarden.Build(pal, Tex);
            Gate = FlawEnemyGate.Build(pal, Tex);
            // Indexing by the table's Kind values keeps the renderer's slots in step with the data
            // rows.
            ByKind[FlawEnemyTable.Penitent.Kind] = Penitent;
            ByKind[FlawEnemyTable.Warden.Kind] = Warden;
            ByKind[FlawEnemyTable.Gate.Kind] = Gate;
            // The scratch pose comes from the gate model itself, so it has the same parts that
            // CopyTo fills in PoseFor.
            gateScratch = Gate.Model.NewPose();
        }

        // Sim ticks scaled by 15/35 into pose ticks.
        public static int PoseTicks(int simTicks)
        {
            // Integer division truncates: 35 sim ticks give 15 pose ticks, 7 give 3 (105 / 35), 2
            // give 0. Zero or negative spans clamp to 0. The product stays within int only while
            // simTicks is below about 143 million.
            return simTicks <= 0 ? 0 : (simTicks * 15) / 35;
        }

        // Picks the clip for an actor. Priorities for walkers:
        // dead > attacking > pain > walking > idle.
        // poseTick is the local tick the clip is posed at.
        public static PartWayEnemyAnim Anim(Shooter98Sim sim, Shooter98Actor a,
            out int poseTick)
        {
            // Death outranks every other state, for every kind, and is timed from the last damage
            // tick.
            if (!a.Alive)
            {
                poseTick = PoseTicks(sim.Tick - a.LastDamageTick);
                return PartWayEnemyAnim.Death;
            }
            // The gate keeps its own ladder because its AI states use different numbers from the
            // walkers'.
            if (a.Kind == 3)
            {
                // The gate is static: no walk gait, just its fire stages,
                // the hit flinch, then idle or awake.
                int gatePhase = a.AiState;
                if (gatePhase == 6
                    || gatePhase == 7
                    || gatePhase == 8)
                {
                    // Inside the fire states the clip is timed by AiA rather than the global tick,
                    // so each attack starts from its first key.
                    poseTick = PoseTicks(a.AiA);
                    return PartWayEnemyAnim.Attack;
                }
                int gateAge = sim.Tick - a.LastDamageTick;
                // A negative LastDamageTick counts as never hit. The flinch lasts 12 sim ticks,
                // which PoseTicks turns into pose ticks 0 to 4.
                if (a.LastDamageTick >= 0 && gateAge < 12)
                {
                    poseTick = PoseTicks(gateAge);
                    return PartWayEnemyAnim.Pain;
                }
                poseTick = PoseTicks(sim.Tick);
                // AiState 0 shows Idle; every other non-fire, non-flinching state reuses the Walk
                // clip as the awake loop.
                return gatePhase == 0 ? PartWayEnemyAnim.Idle : PartWayEnemyAnim.Walk;
            }
            switch (a.AiState)
            {
                case 3:
                    // The attack clip is timed by AiB, so a walker's attack starts from its first
                    // key.
                    poseTick = PoseTicks(a.AiB);
                    return PartWayEnemyAnim.Attack;
                case 4:
                    // Unlike the gate, a walker stays in Pain for as long as AiState is 4, not for
                    // a fixed window.
                    poseTick = PoseTicks(sim.Tick - a.LastDamageTick);
                    return PartWayEnemyAnim.Pain;
                case 2:
                    // State 2 with no movement input falls through to Idle, so a walker standing
                    // still does not march in place.
                    if (a.Input.Forward != 0 || a.Input.Strafe != 0)
                    {
                        // Adding Index times 7 (times 5 for idle) shifts each actor's phase so
                        // neighbours do not animate in lockstep.
                        poseTick = PoseTicks(sim.Tick + a.Index * 7);
                        return PartWayEnemyAnim.Walk;
                    }
                    break;
            }
            poseTick = PoseTicks(sim.Tick + a.Index * 5);
            return PartWayEnemyAnim.Idle;
        }

        private readonly Shooter98Pose gateScratch;

        // Gate eye spin in degrees per pose tick, rebuilt onto a scratch pose
        // (model poses are shared).
        public const float EyeTurnAwake = 15f;
        /// <summary>
        /// Degrees per pose tick; during the gate's attack the two spins add up.
        /// </summary>
        public const float EyeTurnAttack = 45f;

        public Shooter98Pose PoseFor(Shooter98Sim sim, Shooter98Actor a, out FlawEnemyModel model)
        {
            // Out-of-range kinds and the empty slot 0 give a null model and a null pose, which
            // DrawActor treats as nothing to draw.
            model = a.Kind >= 0 && a.Kind < ByKind.Length ? ByKind[a.Kind] : null;
            if (model == null) return null;
            int tick;
            PartWayEnemyAnim anim = Anim(sim, a, out tick);
            Shooter98Pose pose = model.Clip(anim).PoseAtTick(tick);
            // Walkers, the dying gate and the dormant gate get the clip's own pose unchanged; it
            // must not be modified because the clip's poses are shared.
            if (!ReferenceEquals(model, Gate) || anim == PartWayEnemyAnim.Death
                || a.AiState == 0)
                return pose;
            pose.CopyTo(gateScratch);
            // Example: sim.Tick 70 gives 30 pose ticks, or 450 degrees; in state 6 or 7 with AiA
            // 35 (15 pose ticks, or 675 degrees) the total is 1125, and 1125 % 360 leaves 45.
            // State 8 keeps only the slow spin.
            float eyeDeg = anim == PartWayEnemyAnim.Attack && a.AiState != 8
                ? EyeTurnAwake * PoseTicks(sim.Tick) + EyeTurnAttack * PoseTicks(a.AiA)
                : EyeTurnAwake * PoseTicks(sim.Tick);
            // The rotation goes onto part 3 of the gate model, on the copy only.
            gateScratch.AddRotation(3, 0f, 0f, eyeDeg % 360f);
            return gateScratch;
        }

        public bool DrawActor(Shooter98Renderer r, Shooter98Sim sim, Shooter98Actor a,
            Shooter98Level level)
        {
            if (!a.Active) return false;
            Shooter98Pose pose = PoseFor(sim, a, out FlawEnemyModel model);
            if (pose == null) return false;
            Shooter98Xform x = Shooter98Xform.FromPositionYaw(a.X, a.Y, a.Z, a.Yaw);
            // Light is sampled at the actor's ground position (X, Z), not at its height.
            r.DrawModel(model.Model, pose, in x, level.LightAt(a.X, a.Z, 4), 0);
            return true;
        }

        public int DrawActors(Shooter98Renderer r, Shooter98Sim sim, Shooter98Level level)
        {
            int drawn = 0;
            foreach (Shooter98Actor a in sim.Actors)
                if (DrawActor(r, sim, a, level)) drawn++;
            return drawn;
        }

        // Projectile billboards: the bolt strobes between its two frames with a
        // per-projectile offset; the shard is a single point-filtered sprite.
        public int DrawProjectiles(Shooter98Renderer r, Shooter98Sim sim,
            Shooter98Level level, int poseTick)
        {
            int drawn = 0;
            Shooter98Projectile[] projectiles = sim.Projectiles;
            for (int i = 0; i < projectiles.Length; i++)
            {
                ref Shooter98Projectile p = ref projectiles[i];
                if (!p.Active) continue;
                Shooter98Texture tex;
                float size;
                int filter = 2;
                // Weapons 3, 4 and 5 are the Penitent, Warden and Gate weapons from the enemy
                // table.
                switch (p.Weapon)
                {
                    case 3:
                        // The frame flips each pose tick and neighbouring slots are out of phase:
                        // at poseTick 4, slot 0 shows frame A and slot 1 frame B.
                        tex = ((poseTick + i) & 1) == 0 ? Tex.BoltFrameA : Tex.BoltFrameB;
                        size = 0.45f;
                        break;
                    case 5:
                        tex = ((poseTick + i) & 1) == 0 ? Tex.BoltFrameA : Tex.BoltFrameB;
                        size = 0.7f;
                        break;
                    case 4:
                        tex = Tex.ShardSprite;
                        size = 0.22f;
                        filter = 0;
                        break;
                    // Projectiles of any other weapon are skipped and not counted.
                    default: continue;
                }
                // Y is lowered by half the sprite size, and odd slots pass true where even slots
                // pass false.
                r.DrawEffectBillboard(tex, p.X, p.Y - size * 0.5f, p.Z, size, size,
                    level.LightAt(p.X, p.Z, 4), filter, (i & 1) != 0, true);
                drawn++;
            }
            return drawn;
        }
    }

    // The warden model: named part nodes, meshes and animation clips.
    public static class FlawEnemyWarden
    {
        /// <summary>
        /// The values follow the order of the AddPart calls below and are used as parent, Set,
        /// Offset and Hide indices, so a new part must keep both in step.
        /// </summary>
        public const int Pelvis = 0;
        public const int LegL = 1;
        public const int LegR = 2;
        public const int Torso = 3;
        public const int Head = 4;
        public const int ArmL = 5;
        public const int ArmR = 6;
        public const int ForeL = 7;
        public const int ForeR = 8;
        public const int CoreL = 9;
        public const int CoreR = 10;

        /// <summary>
        /// Each mesh is built in its part's local space and finished before the parts are linked
        /// into a hierarchy and given clips.
        /// </summary>
        public static FlawEnemyModel Build(FlawPalette pal, FlawEnemyTextures tex)
        {
            var pelvis = new Shooter98Mesh();
            pelvis.Box(-0.36f, -0.14f, -0.26f, 0.36f, 0.10f, 0.26f,
                pal.Ir(2), pal.Ir(2), pal.Ir(1), pal.Ir(4), pal.Ir(1), pal.Ir(3));
            pelvis.Box(-0.22f, -0.44f, 0.24f, 0.22f, -0.08f, 0.30f,
                pal.Bl(2), pal.Bl(2), pal.Bl(1), pal.Bl(4), pal.Bl(1), pal.Bl(3));
            pelvis.Box(-0.22f, -0.40f, -0.30f, 0.22f, -0.08f, -0.24f,
                pal.Bl(2), pal.Bl(2), pal.Bl(1), pal.Bl(4), pal.Bl(3), pal.Bl(2));
            pelvis.Finish();

            var leg = new Shooter98Mesh();
            leg.Box(-0.15f, -0.45f, -0.16f, 0.15f, 0.00f, 0.16f,
                pal.Bn(2), pal.Bn(3), pal.Bn(1), pal.Bn(4), pal.Bn(1), pal.Bn(3));
            leg.Box(-0.17f, -0.52f, -0.18f, 0.17f, -0.42f, 0.18f,
                pal.Wd(3), pal.Wd(3), pal.Wd(2), pal.Wd(4), pal.Wd(2), pal.Wd(4));
            leg.Box(-0.14f, -0.80f, -0.15f, 0.14f, -0.52f, 0.15f,
                pal.Bn(2), pal.Bn(3), pal.Bn(1), pal.Bn(4), pal.Bn(1), pal.Bn(3));
            leg.Box(-0.17f, -0.88f, -0.20f, 0.17f, -0.72f, 0.30f,
                pal.Ir(2), pal.Ir(3), pal.Ir(1), pal.Ir(5), pal.Ir(1), pal.Ir(3));
            leg.Finish();

            // The torso with its textured chest plate and shoulder blocks.
            var torso = new Shooter98Mesh();
            // AddTexture returns the slot index that the chest panel then refers to.
            int plate = torso.AddTexture(tex.ChestPlate);
            torso.Box(-0.46f, 0f, -0.30f, 0.46f, 0.80f, 0.30f,
                pal.Bn(2), pal.Bn(2), pal.Bn(1), pal.Bn(4), pal.Bn(1), pal.Bn(3));
            torso.Box(-0.475f, 0.06f, -0.315f, 0.475f, 0.17f, 0.315f,
                pal.Wd(3), pal.Wd(3), pal.Wd(2), pal.Wd(4), pal.Wd(2), pal.Wd(4));
            torso.Box(-0.08f, 0.17f, -0.315f, 0.08f, 0.80f, -0.30f,
                pal.Wd(3), pal.Wd(3), pal.Wd(2), pal.Wd(4), pal.Wd(3), pal.Wd(3));
            // The loop runs for side -1 and 1, mirroring the shoulder block: -0.72 to -0.42 on the
            // left, 0.42 to 0.72 on the right.
            for (int side = -1; side <= 1; side += 2)
            {
                float x0 = side < 0 ? -0.72f : 0.42f, x1 = side < 0 ? -0.42f : 0.72f;
                torso.Box(x0, 0.50f, -0.25f, x1, 0.86f, 0.25f,
                    pal.Wd(2), pal.Wd(3), pal.Wd(1), pal.Wd(4), pal.Wd(1), pal.Wd(3));
                torso.Box(x0 - 0.02f, 0.84f, -0.23f, x1 + 0.02f, 0.98f, 0.23f,
                    pal.Bl(1), pal.Bl(1), pal.Bl(0), pal.Bl(3), pal.Bl(1), pal.Bl(2));
            }
            // The panel sits at z 0.31, between the torso face at 0.30 and the band at 0.315.
            FlawMeshKit.Panel(torso, plate, tex.ChestPlate, -0.20f, 0.30f, 0.20f, 0.70f, 0.31f,
                true, 0);
            torso.Finish();

            // The head with its textured visor and a spike on top.
            var head = new Shooter98Mesh();
            int visor = head.AddTexture(tex.VisorPlate);
            head.Box(-0.20f, 0f, -0.20f, 0.20f, 0.44f, 0.12f,
                pal.Bl(3), pal.Bl(4), pal.Bl(2), pal.Bl(5), pal.Bl(3), pal.Bl(4));
            head.Box(-0.15f, 0.02f, 0.10f, 0.15f, 0.40f, 0.16f,
                pal.Bn(2), pal.Bn(3), pal.Bn(1), pal.Bn(4), pal.Bn(2), pal.Bn(3));
            // Like the chest panel, the visor sits just outside the face box it covers (0.165
            // against 0.16).
            FlawMeshKit.Panel(head, visor, tex.VisorPlate, -0.13f, 0.05f, 0.13f, 0.37f, 0.165f, true,
                0);
            head.Box(-0.21f, 0.40f, -0.21f, 0.21f, 0.47f, 0.125f,
                pal.Bl(1), pal.Bl(1), pal.Bl(0), pal.Bl(3), pal.Bl(1), pal.Bl(2));
            FlawMeshKit.Spike(head, 0f, 0.47f, -0.045f, 0.20f, 0.17f, 0f, 0.58f, -0.10f,
                pal.Bl(2), pal.Bl(3), 0);
            head.Finish();

            var shoulder = new Shooter98Mesh();
            shoulder.Box(-0.12f, -0.50f, -0.13f, 0.12f, 0.02f, 0.13f,
                pal.Bn(2), pal.Bn(3), pal.Bn(1), pal.Bn(4), pal.Bn(1), pal.Bn(3));
            shoulder.Box(-0.135f, -0.30f, -0.145f, 0.135f, -0.16f, 0.145f,
                pal.Bl(1), pal.Bl(1), pal.Bl(0), pal.Bl(3), pal.Bl(1), pal.Bl(2));
            shoulder.Finish();
            var fore = new Shooter98Mesh();
            fore.Box(-0.16f, -0.5f, -0.15f, 0.16f, 0.0f, 0.17f,
                pal.Wd(3), pal.Wd(4), pal.Wd(2), pal.Wd(5), pal.Wd(2), pal.Wd(4));
            fore.Box(-0.175f, -0.20f, -0.165f, 0.175f, -0.08f, 0.185f,
                pal.Bl(1), pal.Bl(1), pal.Bl(0), pal.Bl(3), pal.Bl(1), pal.Bl(2));
            // Three spikes hang below the forearm's lower end at y -0.5, each splayed to a
            // different side.
            FlawMeshKit.Spike(fore, -0.07f, -0.5f, 0.02f, 0.06f, 0.06f, -0.11f, -0.78f, 0.05f,
                pal.Bn(2), pal.Bn(3), 0);
            FlawMeshKit.Spike(fore, 0.07f, -0.5f, 0.04f, 0.06f, 0.06f, 0.10f, -0.74f, 0.09f,
                pal.Bn(2), pal.Bn(4), 0);
            FlawMeshKit.Spike(fore, 0f, -0.5f, -0.07f, 0.05f, 0.05f, 0.01f, -0.70f, -0.12f,
                pal.Bn(3), pal.Bn(4), 0);
            fore.Finish();

            var core = new Shooter98Mesh();
            // Both cores share this one gem mesh; leg, shoulder and forearm meshes are shared
            // between sides too.
            FlawMeshKit.Gem(core, 0f, 0f, 0f, 0.09f, pal.SigilRed, pal.Ember, 4);
            core.Finish();

            var model = new Shooter98Model();
            // Pelvis is the root (parent -1), placed 1 unit up; every other offset is relative to
            // its parent part.
            model.AddPart("Pelvis", -1, 0f, 1f, 0f, pelvis);
            model.AddPart("LegL", Pelvis, -0.22f, -0.12f, 0f, leg);
            model.AddPart("LegR", Pelvis, 0.22f, -0.12f, 0f, leg);
            model.AddPart("Torso", Pelvis, 0f, 0.1f, 0f, torso);
            model.AddPart("Head", Torso, 0f, 0.88f, 0.04f, head);
            model.AddPart("ArmL", Torso, -0.6f, 0.72f, 0f, shoulder);
            model.AddPart("ArmR", Torso, 0.6f, 0.72f, 0f, shoulder);
            model.AddPart("ForeL", ArmL, 0f, -0.5f, 0f, fore);
            model.AddPart("ForeR", ArmR, 0f, -0.5f, 0f, fore);
            model.AddPart("CoreL", ForeL, 0f, -0.42f, 0.20f, core);
            model.AddPart("CoreR", ForeR, 0f, -0.42f, 0.20f, core);

            // Base pose: torso, arm and forearm pitch, with both cores hidden.
            Shooter98Pose P(float torsoPitch, float armPitch, float forePitch)
            {
                // Each call makes a fresh pose with both cores hidden; only the first two attack
                // keys show them.
                return model.NewPose()
                    .Set(Torso, torsoPitch, 0f, 0f)
                    .Set(ArmL, armPitch, 0f, 0f).Set(ArmR, armPitch, 0f, 0f)
                    .Set(ForeL, forePitch, 0f, 0f).Set(ForeR, forePitch, 0f, 0f)
                    .Hide(CoreL, true).Hide(CoreR, true);
            }
            // Idle breathes between two poses with a slight pelvis drop and head turn.
            Shooter98Pose idle0 = P(0, -6, -14), idle1 = P(2, -8, -16).Set(Head, 4, 10, 0).Offset(Pelvis, 0f, -0.010f, 0f);
            // w0 and w2 are mirrored strides with a 0.045 pelvis dip, and w1 and w3 are passing
            // steps with a 0.015 lift.
            Shooter98Pose w0 = P(3, -6, -14).Set(LegL, -22, 0, 0).Set(LegR, 18, 0, 0).Set(Torso, 3, -5, 0).Set(ArmR, -16, 0, 0).Set(ArmL, 8, 0, 0).Offset(Pelvis, 0f, -0.045f, 0f);
            Shooter98Pose w1 = P(3, -6, -14).Set(LegL, -4, 0, 0).Set(LegR, 6, 0, 0).Offset(Pelvis, 0f, 0.015f, 0f);
            Shooter98Pose w2 = P(3, -6, -14).Set(LegR, -22, 0, 0).Set(LegL, 18, 0, 0).Set(Torso, 3, 5, 0).Set(ArmL, -16, 0, 0).Set(ArmR, 8, 0, 0).Offset(Pelvis, 0f, -0.045f, 0f);
            Shooter98Pose w3 = P(3, -6, -14).Set(LegR, -4, 0, 0).Set(LegL, 6, 0, 0).Offset(Pelvis, 0f, 0.015f, 0f);
            // Death: the collapse onto the ground.
            Shooter98Pose death0 = P(-12, 18, -8).Set(Head, -20, 0, 0).Offset(Head, 0f, 0.05f, 0f);
            // The collapse lowers the pelvis in steps (-0.42, -0.68, -0.78) while the head slides
            // free of the torso.
            Shooter98Pose death1 = P(25, -30, -10).Offset(Pelvis, 0f, -0.42f, 0f).Set(LegL, -45, 0, 0).Set(LegR, -40, 0, 0).Set(Head, 30, 0, 10).Offset(Head, 0f, 0f, 0.12f);
            Shooter98Pose death2 = P(50, -12, 0).Offset(Pelvis, 0f, -0.68f, 0f).Set(LegL, -80, 0, 0).Set(LegR, -78, 0, 0).Set(ArmL, -12, 0, -22).Set(ArmR, -12, 0, 22).Set(Head, -40, 0, 60).Offset(Head, 0.30f, -0.10f, 0.45f);
            Shooter98Pose death3 = P(70, 18, 0).Offset(Pelvis, 0f, -0.78f, 0f).Set(LegL, -88, 0, 0).Set(LegR, -86, 0, 0).Set(ArmL, 18, 0, -40).Set(ArmR, 22, 0, 38).Set(Head, -70, 0, 80).Offset(Head, 0.45f, 0.05f, 0.54f);
            // ReleaseTick 6 falls where the two core-showing attack keys (3 + 3 pose ticks) end.
            var gate = new FlawEnemyModel
            {
                Id = "warden", Model = model, Height = 2.54f, ReleaseTick = 6
            };
            // Idle loops over 22 pose ticks.
            gate.Clips[(int)PartWayEnemyAnim.Idle] = new Shooter98Clip("Idle", true)
                .Key(idle0, 12).Key(idle1, 10);
            // Walk loops over 12 pose ticks, which is 28 sim ticks at the 15/35 scale.
            gate.Clips[(int)PartWayEnemyAnim.Walk] = new Shooter98Clip("Walk", true)
                .Key(w0, 3).Key(w1, 3).Key(w2, 3).Key(w3, 3);
            // Attack: the cores show while the arms swing, then the pose settles.
            gate.Clips[(int)PartWayEnemyAnim.Attack] = new Shooter98Clip("Attack", false)
                .Key(P(-9, 24, -40).Hide(CoreL, false).Hide(CoreR, false).Offset(Pelvis, 0f, -0.020f, 0f), 3)
                .Key(P(-13, 34, -72).Hide(CoreL, false).Hide(CoreR, false).Offset(Pelvis, 0f, -0.060f, -0.030f).Set(LegL, -10, 0, 0).Set(LegR, 12, 0, 0), 3)
                .Key(P(12, -78, -14).Offset(Pelvis, 0f, -0.040f, 0.060f).Set(LegL, -14, 0, 0).Set(LegR, 14, 0, 0), 2)
                .Key(P(9, -68, -16).Offset(Pelvis, 0f, -0.030f, 0.040f).Set(LegL, -12, 0, 0).Set(LegR, 12, 0, 0), 3)
                .Key(P(3, -22, -20), 4);
            // Attack runs 15 pose ticks (35 sim ticks); Pain runs 5 and ends on idle0, so a held
            // pain state settles into the idle stance.
            gate.Clips[(int)PartWayEnemyAnim.Pain] = new Shooter98Clip("Pain", false)
                .Key(P(-10, 10, -10).Set(Torso, -10, 0, 6).Set(Head, -12, 0, 0), 2)
                .Key(P(-4, 0, -12).Set(Torso, -4, 0, 2), 2)
                .Key(idle0, 1);
            // Death does not loop, and after 9 pose ticks it ends on the collapsed death3 pose.
            gate.Clips[(int)PartWayEnemyAnim.Death] = new Shooter98Clip("Death", false)
                .Key(death0, 2).Key(death1, 3).Key(death2, 3).Key(death3, 1);
            return gate;
        }
    }
}
