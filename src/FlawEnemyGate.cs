/*
 * Drives a stationary gate enemy and builds the models for it and for a humanoid penitent. Spawn
 * places the gate and records its spawn point, which Think re-applies every tick so the gate never
 * moves. Each tick, Think first keeps or picks a target. It then calls AimNewBolts to re-aim the
 * bolts from the previous firing tick before advancing a dormant, wait, windup, volley, recover
 * cycle. LastShotIndex and LeadAngle turn that cycle's counters and the target's angular velocity,
 * sampled at windup, into a per-bolt yaw lead. Build assembles part meshes whose AddPart order
 * must match the part-index constants, because poses and parent links refer to parts by those
 * indices.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// The gate: a stationary ring turret. It never walks; it turns slowly toward its target,
    /// winds up and fires a volley of bolts, then recovers before the next one. Under half
    /// health its bolts fly faster and its pauses between volleys are shorter.
    /// </summary>
    public static class FlawEnemyGate
    {
        /// <summary>
        /// Base health before the skill scaling done in Health.
        /// </summary>
        public const int NormalHealth = 600;

        /// <summary>
        /// Collision radius and height passed to SpawnActor.
        /// </summary>
        public const float BodyRadius = 1.6f;
        public const float BodyHeight = 4.6f;
        /// <summary>
        /// Height of the ring, eye and gem parts above the base; Spawn also uses it as the eye
        /// height.
        /// </summary>
        public const float RingY = 2.8f;

        // state machine phases and their lengths in ticks
        public const int PhaseDormant = 0, PhaseWait = 1, PhaseWindup = 6, PhaseVolley = 7, PhaseRecover = 8;
        /// <summary>
        /// Wake delay after first spotting a target: one TickRate worth of ticks.
        /// </summary>
        public const int WakeTicks = Shooter98SimConfig.TickRate;
        /// <summary>
        /// Number of ticks the Fire button is held during a volley.
        /// </summary>
        public const int VolleyTicks = 19;
        /// <summary>
        /// Ticks spent in recover before the random pause starts.
        /// </summary>
        public const int RecoverTicks = 14;

        // the turret: turn rate per tick and the aim gates
        public const float TurnPerTick = 0.03f;
        /// <summary>
        /// The remaining yaw error, after this tick's turn step, must be below this before the wait
        /// phase may start a windup.
        /// </summary>
        public const float AimTolerance = 0.25f;                     // radians
        /// <summary>
        /// Multiplier on the lead for every bolt after the first; the first bolt with any lead uses
        /// a factor of 1.
        /// </summary>
        public const float LeadRun = 1.35f;                          // lead factor for bolts after the first
        /// <summary>
        /// Clamp on the lead angle in radians, applied in either direction.
        /// </summary>
        public const float LeadMax = 0.85f;

        // under half health: faster bolts and pauses scaled by HurtPause/BasePause
        public const float HurtBoltSpeed = 11f;
        /// <summary>
        /// HurtPause/BasePause and HurtPauseRandom/BasePauseRandom are used only as ratios on the
        /// profile's pause values. For example, a base pause of 90 becomes 90*60/90 = 60.
        /// </summary>
        public const int HurtPause = 60;
        public const int HurtPauseRandom = 35;
        public const int BasePause = 90;
        public const int BasePauseRandom = 50;

        // model parts
        public const int PartBase = 0, PartRing = 1, PartBand = 2, PartEye = 3, PartCores = 4;

        /// <summary>
        /// Integer math: with a skill percentage of 150, the result is 600*150/100 = 900. The
        /// percentage table is indexed by the clamped skill.
        /// </summary>
        public static int Health(int skill)
        {
            return NormalHealth * FlawBrains.GateHealthPercent[FlawBrains.ClampSkill(skill)] / 100;
        }

        public static int Spawn(Shooter98Sim sim, float x, float z, float yaw)
        {
            // Refuses to spawn unless the weapon table has at least six entries and slot 5 is
            // filled; the exception names the setup call that fills it.
            if (sim.Weapons == null || sim.Weapons.Length <= 5 || sim.Weapons[5] == null)
                throw new InvalidOperationException("FlawEnemyGate.Spawn: call FlawBrains.Setup(sim, skill) first.");
            // Returns -1 when SpawnActor gives no actor, so callers must check for a negative
            // index.
            Shooter98Actor a = sim.SpawnActor(x, z, yaw, BodyRadius, BodyHeight, 6);
            if (a == null) return -1;
            a.Kind = FlawBrains.KindGate;
            a.Team = FlawBrains.TeamEnemies;
            // Health and MaxHealth start equal. Think compares them to detect the
            // under-half-health state.
            a.Health = a.MaxHealth = Health(FlawBrains.Skill(sim));
            a.EyeHeight = RingY;
            // Both speeds are zero, and Think also pins the position each tick, so the gate cannot
            // walk or be pushed.
            a.Speed = 0f;
            a.RunSpeed = 0f;
            a.WeaponsOwned = 1 << FlawBrains.GateBolts;
            a.Weapon = FlawBrains.GateBolts;
            // The gate's death is recorded on the goal counter. The two lines below give that
            // counter a goal of one and link it to the goal flag.
            a.DeathCounter = FlawBrains.GoalCounter;
            a.AiState = FlawEnemyGate.PhaseDormant;
            a.AiTarget = -1;
            // AiX/AiZ hold the spawn point that Think resets the position to on every tick.
            a.AiX = a.X;
            a.AiZ = a.Z;
            sim.CounterGoal[FlawBrains.GoalCounter] = 1;
            sim.CounterFlag[FlawBrains.GoalCounter] = FlawBrains.GoalFlag;
            return a.Index;
        }

        /// <summary>Dormant until a target is found, then turns toward it, winds up, fires a
        /// volley and recovers before waiting for the next one.</summary>
        public static void Think(Shooter98Sim sim, Shooter98Actor a)
        {
            // Per-kind AI profile; its attack range and pause values feed the visibility check and
            // the pause after recovery.
            Shooter98Ai ai = sim.Ai;
            Shooter98AiProfile profile = ai.Profiles[a.Kind];

            // the ring does not move
            a.KnockX = 0f;
            a.KnockZ = 0f;
            a.X = a.AiX;
            a.Z = a.AiZ;

            // Input is rebuilt from scratch each tick with an absolute yaw equal to the current
            // yaw, so the gate holds still unless the turn plan below changes it.
            a.Input = Shooter98SimInput.None;
            a.Input.AbsoluteYaw = true;
            a.Input.Yaw = a.Yaw;

            // Damage newer than the last seen hit counts as a fresh hit this tick. Storing the
            // tick means each hit is seen only once.
            bool hurt = a.LastDamageTick > a.AiHurtTick;
            if (hurt) a.AiHurtTick = a.LastDamageTick;

            // A new target is searched for only when the current one is no longer a valid enemy.
            // The order is sight, then hearing, then the last attacker, the last one only on a
            // fresh hit.
            if (!ai.IsEnemy(a, a.AiTarget, profile))
            {
                int t = ai.Look(a, profile, false); // view cone
                if (t < 0) t = ai.Hear(a, profile);
                if (t < 0 && hurt && ai.IsEnemy(a, a.LastAttacker, profile))
                    t = a.LastAttacker;              // a hit always names its shooter
                a.AiTarget = t;
            }

            // True at or below half health: with MaxHealth 600, Health 300 qualifies and 301 does
            // not.
            bool desperate = a.Health * 2 <= a.MaxHealth;
            Shooter98WeaponDef bolt = sim.Weapons[FlawBrains.GateBolts];
            // Runs before the state machine on purpose. LastShotIndex reads the counters as the
            // previous tick's firing step left them, so the bolts spawned by that Fire press are
            // the ones adjusted here.
            AimNewBolts(sim, a, bolt, desperate);

            // the turn plan, shared by the wake check and the volley gate
            float angleDiff = 0f;
            float distSq = float.MaxValue;
            bool enemyVisible = false;
            if (a.AiTarget >= 0)
            {
                Shooter98Actor tgt = sim.Actors[a.AiTarget];
                float dx = tgt.X - a.X, dz = tgt.Z - a.Z;
                distSq = dx * dx + dz * dz;
                // Bearing uses Atan2(dx, dz), matching the yaw convention. WrapAngle keeps the
                // difference in one turn so the gate turns the short way.
                angleDiff = Shooter98Util.WrapAngle((float)Math.Atan2(dx, dz) - a.Yaw);
                if (a.AiState != FlawEnemyGate.PhaseDormant)
                {
                    // Turn step clamped to ±0.03 rad. A 0.1 rad error becomes a 0.03 step with
                    // 0.07 left, which already passes the 0.25 aim gate. A half turn of pi takes
                    // about 105 ticks.
                    float step = Math.Max(-FlawEnemyGate.TurnPerTick, Math.Min(FlawEnemyGate.TurnPerTick, angleDiff));
                    a.Input.Yaw = Shooter98Util.WrapAngle(a.Yaw + step);
                    angleDiff -= step;
                }
                // Visible means inside the profile's attack range (compared squared) and in line
                // of sight. The wait phase needs this before it starts a windup.
                enemyVisible = distSq <= profile.AttackRange * profile.AttackRange
                    && sim.LineOfSight(a, tgt);
            }

            switch (a.AiState)
            {
                case FlawEnemyGate.PhaseDormant:
                    // Leaving dormant only starts the wake countdown; the gate begins turning from
                    // the next tick, since turning is skipped while dormant.
                    if (a.AiTarget >= 0)
                    {
                        a.AiState = FlawEnemyGate.PhaseWait;
                        a.AiTicks = FlawEnemyGate.WakeTicks;
                    }
                    break;
                case FlawEnemyGate.PhaseWait:
                    // The countdown stops at zero and waits there until the target is visible and
                    // within the aim tolerance.
                    if (a.AiTicks > 0) a.AiTicks--;
                    if (a.AiTicks <= 0 && enemyVisible && Math.Abs(angleDiff) < FlawEnemyGate.AimTolerance)
                    {
                        a.AiState = FlawEnemyGate.PhaseWindup;
                        // Windup length is a literal 21 ticks; PhaseWindup is only a state id. AiA
                        // is reset so it counts ticks from the windup start.
                        a.AiTicks = 21;
                        a.AiA = 0;
                        Shooter98Actor t = sim.Actors[a.AiTarget];
                        float rx = t.X - a.X, rz = t.Z - a.Z;
                        // Target angular velocity about the gate: (rz*vx - rx*vz)/r². For example,
                        // rx 0, rz 10 and vx 0.5 give 5/100 = 0.05. d is floored at 1 so a target
                        // on top of the gate cannot divide by zero.
                        float d = Math.Max(1f, rx * rx + rz * rz);
                        a.AiAnchorX = (rz * t.VelX - rx * t.VelZ) / d;
                    }
                    break;
                case FlawEnemyGate.PhaseWindup:
                    a.AiA++;
                    if (--a.AiTicks <= 0)
                    {
                        a.AiState = FlawEnemyGate.PhaseVolley;
                        a.AiTicks = FlawEnemyGate.VolleyTicks;
                    }
                    break;
                case FlawEnemyGate.PhaseVolley:
                    a.AiA++;
                    // Fire is held on every volley tick. The weapon cooldown decides which ticks
                    // actually spawn a bolt, and LastShotIndex divides by the same cooldown.
                    a.Input.Buttons = Shooter98SimInput.Fire;
                    // The volley ends after 19 Fire ticks. The tick that enters recover sets
                    // AiTicks to RecoverTicks, which LastShotIndex uses to spot the final bolt.
                    if (--a.AiTicks <= 0)
                    {
                        a.AiState = FlawEnemyGate.PhaseRecover;
                        a.AiTicks = FlawEnemyGate.RecoverTicks;
                    }
                    break;
                case FlawEnemyGate.PhaseRecover:
                    a.AiA++;
                    if (--a.AiTicks <= 0)
                    {
                        a.AiState = FlawEnemyGate.PhaseWait;
                        int pause = profile.AttackPause;
                        int pauseRandom = profile.AttackPauseRandom;
                        if (desperate)
                        {
                            // Under half health the pause and its random range shrink by 60/90 and
                            // 35/50. A profile of 90 and 50 becomes 60 and 35.
                            pause = pause * FlawEnemyGate.HurtPause / FlawEnemyGate.BasePause;
                            pauseRandom = pauseRandom * FlawEnemyGate.HurtPauseRandom / FlawEnemyGate.BasePauseRandom;
                        }
                        // The random extra comes from sim.Rng bounded by pauseRandom + 1, and is
                        // skipped when the range is zero. AiA is reset for the next cycle.
                        a.AiTicks = pause + (pauseRandom > 0 ? sim.Rng.Next(pauseRandom + 1) : 0);
                        a.AiA = 0;
                    }
                    break;
            }
        }

        /// <summary>The index of the bolt fired on this tick within the volley, or -1 when
        /// this is not a firing tick.</summary>
        public static int LastShotIndex(Shooter98Actor a, Shooter98WeaponDef bolt)
        {
            // Cooldown floored at 1 so the division cannot be by zero.
            int cd = Math.Max(1, bolt.CooldownTicks);
            // Called one tick after the Fire press, once AiTicks has been decremented. The first
            // volley tick leaves 18, giving (19-18-1)/cd = 0. With cd 3, later firing ticks give
            // indices 1, 2 and so on.
            if (a.AiState == FlawEnemyGate.PhaseVolley)
                return (FlawEnemyGate.VolleyTicks - a.AiTicks - 1) / cd;
            // The last Fire press happens when AiTicks hits zero and the state switches to recover
            // with a full RecoverTicks. That bolt's index is (19-0-1)/cd = 18/cd.
            if (a.AiState == FlawEnemyGate.PhaseRecover && a.AiTicks == FlawEnemyGate.RecoverTicks)
                return 18 / cd;
            return -1;
        }

        /// <summary>Signed yaw lead for one bolt, from the target's angular velocity taken at
        /// windup, the distance and the bolt speed; later bolts lead more, clamped to LeadMax.</summary>
        public static float LeadAngle(Shooter98Actor a, int shot, float dist, float boltSpeed)
        {
            // Shot 0, or -1 on non-firing ticks, gets no lead.
            if (shot < 1) return 0f;
            // Lead is angular velocity times flight time (dist/boltSpeed). With AiAnchorX 0.05,
            // dist 20 and speed 10, it is 0.1 for shot 1 and 0.135 for later shots.
            float err = a.AiAnchorX * (shot == 1 ? 1f : FlawEnemyGate.LeadRun) * dist / boltSpeed;
            return Math.Max(-FlawEnemyGate.LeadMax, Math.Min(FlawEnemyGate.LeadMax, err));
        }

        /// <summary>Re-aims the bolts fired on this tick: rotates them toward the led target,
        /// pitches flat bolts at the target's mid-height and speeds them up when desperate.</summary>
        private static void AimNewBolts(Shooter98Sim sim, Shooter98Actor a, Shooter98WeaponDef bolt, bool desperate)
        {
            // When desperate, every new bolt is scaled to HurtBoltSpeed; otherwise the factor is
            // 1.
            float speedScale = desperate ? FlawEnemyGate.HurtBoltSpeed / bolt.ProjectileSpeed : 1f;
            Shooter98Actor tgt = a.AiTarget >= 0 ? sim.Actors[a.AiTarget] : null;
            int shot = FlawEnemyGate.LastShotIndex(a, bolt);
            float lead = 0f;
            // Re-aiming needs a target and a shot index of at least one, so the volley's first
            // bolt keeps the gate's own aim.
            bool aim = tgt != null && shot >= 1;
            if (aim)
            {
                float dx = tgt.X - a.X, dz = tgt.Z - a.Z;
                // Absolute led heading: the bearing to the target plus the lead. The lead's flight
                // time uses the speed the bolt will actually have after scaling.
                lead = (float)Math.Atan2(dx, dz) + FlawEnemyGate.LeadAngle(a, shot,
                    (float)Math.Sqrt(dx * dx + dz * dz), desperate ? FlawEnemyGate.HurtBoltSpeed : bolt.ProjectileSpeed);
            }
            Shooter98Projectile[] proj = sim.Projectiles;
            for (int i = 0; i < proj.Length; i++)
            {
                // Only this gate's own gate bolts count, and only those whose Life is exactly one
                // below the weapon's full life, the ones from the last firing tick.
                if (!proj[i].Active || proj[i].Owner != a.Index || proj[i].Weapon != FlawBrains.GateBolts
                    || proj[i].Life != bolt.ProjectileLifeTicks - 1) continue;
                if (aim)
                {
                    // the lead: rotate the bolt's spread offset around the led direction
                    float speed = (float)Math.Sqrt(proj[i].VX * proj[i].VX + proj[i].VZ * proj[i].VZ);
                    // The bolt's yaw offset from the gate's facing, such as weapon spread, is kept
                    // and added to the led heading.
                    float a2 = lead + Shooter98Util.WrapAngle((float)Math.Atan2(proj[i].VX, proj[i].VZ) - a.Yaw);
                    float s = (float)Math.Sin(a2), c = (float)Math.Cos(a2);
                    // The bolt's spawn point is rotated around the gate at the same horizontal
                    // distance, so it leaves the ring on the new heading. Its horizontal speed is
                    // kept.
                    float ox = proj[i].X - a.X, oz = proj[i].Z - a.Z;
                    float dist = (float)Math.Sqrt(ox * ox + oz * oz);
                    proj[i].X = a.X + s * dist;
                    proj[i].Z = a.Z + c * dist;
                    proj[i].VX = s * speed;
                    proj[i].VZ = c * speed;
                }
                // Only level bolts are pitched. VY is set so the bolt's slope reaches the target's
                // mid-height; targets within 0.5 units are skipped to avoid a near-zero divide.
                if (proj[i].VY == 0f && tgt != null)
                {
                    float dx = tgt.X - proj[i].X, dz = tgt.Z - proj[i].Z;
                    float dist = (float)Math.Sqrt(dx * dx + dz * dz);
                    if (dist > 0.5f)
                        proj[i].VY = (tgt.Y + tgt.Height * 0.5f - proj[i].Y) / dist
                            * (float)Math.Sqrt(proj[i].VX * proj[i].VX + proj[i].VZ * proj[i].VZ);
                }
                // Scaling comes after the pitch, so all three components grow together and the
                // slope toward the target is kept.
                proj[i].VX *= speedScale;
                proj[i].VY *= speedScale;
                proj[i].VZ *= speedScale;
            }
        }

        /// <summary>The gate model: a base, a twelve-segment ring with spikes on both sides, a
        /// glowing band, a textured eye disc and three gems, with its animation clips.</summary>
        public static FlawEnemyModel Build(FlawPalette pal, FlawEnemyTextures tex)
        {
            Shooter98Mesh menCad = new Shooter98Mesh();
            // Base: two 12-sided stacked frustums plus an outer box with a slightly larger trim
            // box around it.
            FlawMeshKit.Frustum(menCad, 0f, 0f, 0f, 0.4f, 1.5f, 1.38f, 12, pal.St(3), pal.St(4), pal.St(2), 0, true, false);
            FlawMeshKit.Frustum(menCad, 0f, 0f, 0.4f, 0.7f, 1.12f, 1.0f, 12, pal.St(2), pal.St(3), pal.St(2), 0, true, false);
            menCad.Box(-0.55f, 0.7f, -0.42f, 0.55f, 1.0f, 0.42f, new byte[] { pal.St(3), pal.St(3), pal.St(2), pal.St(5), pal.St(2), pal.St(4) });
            menCad.Box(-0.57f, 0.78f, -0.44f, 0.57f, 0.86f, 0.44f, new byte[] { pal.Wd(3), pal.Wd(3), pal.Wd(2), pal.Wd(5), pal.Wd(2), pal.Wd(4) });
            menCad.Finish();

            Shooter98Mesh ring = new Shooter98Mesh();
            // Twelve segments of pi/6 each, centred on s*pi/6, from radius 1.35 to 1.95, 0.7 deep
            // along z. The ring lies in the x/y plane, so it stands upright. Each segment adds
            // front, back, outer and inner quads.
            for (int s = 0; s < 12; s++)
            {
                double a0 = (s - 0.5) * Math.PI / 6, a1 = (s + 0.5) * Math.PI / 6;
                float s0 = (float)Math.Sin(a0), c0 = (float)Math.Cos(a0), s1 = (float)Math.Sin(a1), c1 = (float)Math.Cos(a1);
                int pofU = ring.Vertex(s0 * 1.95f, c0 * 1.95f, 0.35f), pofV = ring.Vertex(s1 * 1.95f, c1 * 1.95f, 0.35f);
                int pifU = ring.Vertex(s0 * 1.35f, c0 * 1.35f, 0.35f), pifV = ring.Vertex(s1 * 1.35f, c1 * 1.35f, 0.35f);
                int pobU = ring.Vertex(s0 * 1.95f, c0 * 1.95f, -0.35f), pobV = ring.Vertex(s1 * 1.95f, c1 * 1.95f, -0.35f);
                int pibU = ring.Vertex(s0 * 1.35f, c0 * 1.35f, -0.35f), pibV = ring.Vertex(s1 * 1.35f, c1 * 1.35f, -0.35f);
                double mid = s * Math.PI / 6;
                Dunk98Vec3 outside = new Dunk98Vec3((float)Math.Sin(mid), (float)Math.Cos(mid), 0f);
                // Even segments take the lighter shade on each face, so the ring alternates
                // colors.
                bool step = (s & 1) == 0;
                ring.Quad(pofU, pofV, pifV, pifU, step ? pal.St(1) : pal.St(2), new Dunk98Vec3(0f, 0f, 1f));
                ring.Quad(pobU, pobV, pibV, pibU, step ? pal.St(3) : pal.St(4), new Dunk98Vec3(0f, 0f, -1f));
                ring.Quad(pofU, pofV, pobV, pobU, step ? pal.Wd(3) : pal.Wd(4), outside);
                ring.Quad(pifU, pifV, pibV, pibU, step ? pal.St(4) : pal.St(5), outside * -1f);
            }
            // side runs -1 then +1 to mirror the spikes and arm boxes on both sides of the ring.
            for (int side = -1; side <= 1; side += 2)
            {
                FlawMeshKit.Spike(ring, side * 1.85f, 0f, 0f, 0.14f, 0.15f, side * 3.45f, 0f, 0f,
                    pal.Bl(0), pal.Wd(4));
                // Min/Max are needed because a negative side flips which x is smaller.
                ring.Box(System.Math.Min(side * 1.8f, side * 2.35f), -0.15f, -0.16f, System.Math.Max(side * 1.8f, side * 2.35f), 0.15f, 0.16f,
                    new byte[] { pal.Wd(3), pal.Wd(3), pal.Wd(2), pal.Wd(5), pal.Bl(1), pal.Wd(4) });
                float s2 = side * 0.7071f, c2 = -0.7071f;
                FlawMeshKit.Spike(ring, s2 * 1.85f, c2 * 1.85f, 0f, 0.11f, 0.11f, s2 * 2.7f, c2 * 2.7f, 0f,
                    pal.Bl(0), pal.Wd(4));
                FlawMeshKit.Spike(ring, side * 0.55f, 1.78f, 0f, 0.16f, 0.16f, side * 0.8f, 2.35f, 0.02f,
                    pal.Bl(1), pal.Bl(3));
                FlawMeshKit.Spike(ring, side * 0.78f, 2.3f, 0f, 0.09f, 0.09f, side * 1.18f, 2.75f, 0f,
                    pal.Bl(1), pal.Bl(3));
            }
            ring.Finish();

            Shooter98Mesh cores = new Shooter98Mesh();
            // Band segments sit between radius 1.5 and 1.68 at z 0.365, just in front of the
            // ring's front face at 0.35.
            for (int s = 0; s < 12; s++)
            {
                double a0 = (s - 0.5) * Math.PI / 6, a1 = (s + 0.5) * Math.PI / 6;
                int cobU = cores.Vertex((float)Math.Sin(a0) * 1.68f, (float)Math.Cos(a0) * 1.68f, 0.365f);
                int cobV = cores.Vertex((float)Math.Sin(a1) * 1.68f, (float)Math.Cos(a1) * 1.68f, 0.365f);
                int cibU = cores.Vertex((float)Math.Sin(a0) * 1.5f, (float)Math.Cos(a0) * 1.5f, 0.365f);
                int cibV = cores.Vertex((float)Math.Sin(a1) * 1.5f, (float)Math.Cos(a1) * 1.5f, 0.365f);
                cores.Quad(cobU, cobV, cibV, cibU, pal.SigilRed, new Dunk98Vec3(0f, 0f, 1f), 4);
            }
            cores.Finish();

            Shooter98Mesh eye = new Shooter98Mesh();
            int eyeSheet = eye.AddTexture(tex.EyeStone);
            // Textured discs on both faces at z ±0.12, with 16 edge quads between them below.
            FlawMeshKit.Disc(eye, eyeSheet, tex.EyeStone, 0f, 0f, 1.32f, 0.12f, 16, true);
            FlawMeshKit.Disc(eye, eyeSheet, tex.EyeStone, 0f, 0f, 1.32f, -0.12f, 16, false);
            for (int s = 0; s < 16; s++)
            {
                double a0 = s * Math.PI / 8, a1 = (s + 1) * Math.PI / 8;
                int pofU = eye.Vertex((float)Math.Sin(a0) * 1.32f, (float)Math.Cos(a0) * 1.32f, 0.12f);
                int pofV = eye.Vertex((float)Math.Sin(a1) * 1.32f, (float)Math.Cos(a1) * 1.32f, 0.12f);
                int pobU = eye.Vertex((float)Math.Sin(a0) * 1.32f, (float)Math.Cos(a0) * 1.32f, -0.12f);
                int pobV = eye.Vertex((float)Math.Sin(a1) * 1.32f, (float)Math.Cos(a1) * 1.32f, -0.12f);
                double mid = (s + 0.5) * Math.PI / 8;
                eye.Quad(pofU, pofV, pobV, pobU, (s & 1) == 0 ? pal.St(4) : pal.St(5),
                    new Dunk98Vec3((float)Math.Sin(mid), (float)Math.Cos(mid), 0f));
            }
            eye.Finish();

            Shooter98Mesh gems = new Shooter98Mesh();
            FlawMeshKit.Gem(gems, -0.55f, 0.32f, 0f, 0.24f, pal.SigilRed, pal.FlameCore, 4);
            FlawMeshKit.Gem(gems, 0.55f, 0.32f, 0f, 0.24f, pal.SigilRed, pal.FlameCore, 4);
            FlawMeshKit.Gem(gems, 0f, -0.6f, 0f, 0.24f, pal.SigilRed, pal.FlameCore, 4);
            gems.Finish();

            Shooter98Model model = new Shooter98Model();
            // AddPart order must stay Base, Ring, Band, Eye, Cores, matching the Part constants.
            // Band is parented to Ring so it follows ring poses; the others hang from Base at
            // RingY.
            model.AddPart("Base", -1, 0f, 0f, 0f, menCad);
            model.AddPart("Ring", FlawEnemyGate.PartBase, 0f, FlawEnemyGate.RingY, 0f, ring);
            model.AddPart("Band", FlawEnemyGate.PartRing, 0f, 0f, 0f, cores);
            model.AddPart("Eye", FlawEnemyGate.PartBase, 0f, FlawEnemyGate.RingY, 0f, eye);
            model.AddPart("Cores", FlawEnemyGate.PartBase, 0f, FlawEnemyGate.RingY, 0.62f, gems);

            // parts: base 0, ring 1, band 2, eye 3, cores 4
            Shooter98Pose still = model.NewPose().Hide(FlawEnemyGate.PartCores, true);
            Shooter98Pose hum = model.NewPose().Hide(FlawEnemyGate.PartCores, true)
                .Offset(FlawEnemyGate.PartRing, 0f, 0.02f, 0f).Offset(FlawEnemyGate.PartEye, 0f, 0.02f, 0f);
            Shooter98Pose windup = model.NewPose().Set(FlawEnemyGate.PartRing, -6f, 0f, 0f).Set(FlawEnemyGate.PartEye, -6f, 0f, 0f)
                .Offset(FlawEnemyGate.PartCores, 0f, 0f, 0.1f);
            Shooter98Pose volley = model.NewPose().Set(FlawEnemyGate.PartRing, -10f, 0f, 0f).Set(FlawEnemyGate.PartEye, -10f, 0f, 0f)
                .Offset(FlawEnemyGate.PartRing, 0f, 0.05f, 0f).Offset(FlawEnemyGate.PartEye, 0f, 0.05f, 0f)
                .Offset(FlawEnemyGate.PartCores, 0f, 0.05f, FlawEnemyGate.AimTolerance);
            Shooter98Pose recoil = model.NewPose().Hide(FlawEnemyGate.PartCores, true).Set(FlawEnemyGate.PartRing, 7f, 0f, 0f).Set(FlawEnemyGate.PartEye, 7f, 0f, 0f)
                .Offset(FlawEnemyGate.PartRing, 0f, -0.04f, 0.06f).Offset(FlawEnemyGate.PartEye, 0f, -0.04f, 0.06f);
            Shooter98Pose recoil2 = model.NewPose().Hide(FlawEnemyGate.PartCores, true).Set(FlawEnemyGate.PartRing, 4f, 0f, 0f).Set(FlawEnemyGate.PartEye, 4f, 0f, 0f);
            Shooter98Pose recoil3 = model.NewPose().Hide(FlawEnemyGate.PartCores, true).Set(FlawEnemyGate.PartRing, 1f, 0f, 0f).Set(FlawEnemyGate.PartEye, 1f, 0f, 0f);
            Shooter98Pose hurtPitch = model.NewPose().Hide(FlawEnemyGate.PartCores, true).Set(FlawEnemyGate.PartRing, -3f, 0f, 5f).Set(FlawEnemyGate.PartEye, -3f, 0f, 5f)
                .Offset(FlawEnemyGate.PartRing, 0f, -0.06f, 0f).Offset(FlawEnemyGate.PartEye, 0f, -0.06f, 0f);
            Shooter98Pose hurt = model.NewPose().Hide(FlawEnemyGate.PartCores, true).Set(FlawEnemyGate.PartRing, 0f, 0f, -3f).Set(FlawEnemyGate.PartEye, 0f, 0f, -3f);
            // Death poses also hide the band, while the ring sinks and the eye drops away over
            // four steps.
            Shooter98Pose die = model.NewPose().Hide(FlawEnemyGate.PartCores, true).Hide(FlawEnemyGate.PartBand, true).Set(FlawEnemyGate.PartRing, -4f, 0f, 7f).Set(FlawEnemyGate.PartEye, 8f, 0f, 7f)
                .Offset(FlawEnemyGate.PartEye, 0f, -0.12f, 0.05f);
            Shooter98Pose die2 = model.NewPose().Hide(FlawEnemyGate.PartCores, true).Hide(FlawEnemyGate.PartBand, true).Set(FlawEnemyGate.PartRing, 8f, 0f, 13f).Offset(FlawEnemyGate.PartRing, 0f, -0.55f, 0f)
                .Set(FlawEnemyGate.PartEye, -35f, 0f, 20f).Offset(FlawEnemyGate.PartEye, 0.1f, -1.2f, 1f);
            Shooter98Pose die3 = model.NewPose().Hide(FlawEnemyGate.PartCores, true).Hide(FlawEnemyGate.PartBand, true).Set(FlawEnemyGate.PartRing, 12f, 0f, 19f).Offset(FlawEnemyGate.PartRing, 0f, -1.05f, -0.05f)
                .Set(FlawEnemyGate.PartEye, -65f, 0f, 30f).Offset(FlawEnemyGate.PartEye, 0.25f, -2.2f, 1.9f);
            Shooter98Pose die4 = model.NewPose().Hide(FlawEnemyGate.PartCores, true).Hide(FlawEnemyGate.PartBand, true).Set(FlawEnemyGate.PartRing, 13f, 0f, 21f).Offset(FlawEnemyGate.PartRing, 0f, -1.2f, -0.05f)
                .Set(FlawEnemyGate.PartEye, -80f, 0f, 30f).Offset(FlawEnemyGate.PartEye, 0.3f, -2.55f, 2.25f);

            FlawEnemyModel fem = new FlawEnemyModel
            {
                Id = "gate",
                Model = model,
                Height = 5.55f,
                ReleaseTick = 9,
            };
            fem.Clips[(int)PartWayEnemyAnim.Idle] = new Shooter98Clip("Idle", true).Key(still, 12).Key(hum, 10);
            // The walk slot holds an "Awake" loop, since the gate never walks. Each key lasts a
            // quarter of TickRate.
            fem.Clips[(int)PartWayEnemyAnim.Walk] = new Shooter98Clip("Awake", true).Key(still, Shooter98SimConfig.TickRate / 4).Key(hum, Shooter98SimConfig.TickRate / 4);
            // Volley clip keys sum to 3+6+3+5+4+2 = 23.
            fem.Clips[(int)PartWayEnemyAnim.Attack] = new Shooter98Clip("Volley", false)
                .Key(windup, 3).Key(volley, 6).Key(recoil, 3).Key(recoil2, 5).Key(recoil3, 4).Key(still, 2);
            fem.Clips[(int)PartWayEnemyAnim.Pain] = new Shooter98Clip("Pain", false).Key(hurtPitch, 2).Key(hurt, 2).Key(still, 1);
            fem.Clips[(int)PartWayEnemyAnim.Death] = new Shooter98Clip("Death", false).Key(die, 3).Key(die2, 3).Key(die3, 3).Key(die4, 1);
            return fem;
        }
    }

    /// <summary>
    /// Model builder for the humanoid penitent; the part constants below must match its AddPart
    /// order.
    /// </summary>
    public static class FlawEnemyPenitent
    {
        // model parts
        public const int Hips = 0, FootL = 1, FootR = 2, Torso = 3, Head = 4, ArmL = 5, ArmR = 6, Bolt = 7;

        /// <summary>The humanoid penitent: hips, feet, torso, a masked head, two arms and a
        /// bolt shown only while winding up an attack. Death pitches the whole body onto the
        /// floor.</summary>
        public static FlawEnemyModel Build(FlawPalette pal, FlawEnemyTextures tex)
        {
            Shooter98Mesh hips = new Shooter98Mesh();
            // Hips mesh hangs below its pivot: collar to waist, then a kilt band.
            FlawMeshKit.Frustum(hips, 0f, 0f, -0.93f, 0f, 0.44f, 0.27f, 8, pal.Wd(2), pal.Wd(3), pal.Wd(3), 0);   // collar to waist
            FlawMeshKit.Frustum(hips, 0f, 0f, -0.94f, -0.82f, 0.465f, 0.445f, 8, pal.Bl(2), pal.Bl(3), pal.Bl(3), 0);          // kilt
            hips.Finish();

            // One foot mesh is shared by both FootL and FootR.
            Shooter98Mesh foot = new Shooter98Mesh();
            foot.Box(-0.07f, 0f, -0.08f, 0.07f, 0.1f, 0.24f,
                new[] { pal.Ir(3), pal.Ir(3), pal.Ir(2), pal.Ir(5), pal.Ir(2), pal.Ir(4) });
            foot.Finish();

            Shooter98Mesh torso = new Shooter98Mesh();
            FlawMeshKit.Frustum(torso, 0f, 0f, 0f, 0.62f, 0.27f, 0.31f, 8, pal.Wd(2), pal.Wd(3), pal.Wd(3), 0);  // waist to shoulders
            FlawMeshKit.Frustum(torso, 0f, 0f, -0.02f, 0.07f, 0.295f, 0.295f, 8, pal.Bn(2), pal.Bn(3), pal.Bn(3), 0); // belt
            torso.Box(0.09f, -0.38f, 0.26f, 0.13f, -0.02f, 0.3f, new[] { pal.Bn(3), pal.Bn(3), pal.Bn(2), pal.Bn(4), pal.Bn(2), pal.Bn(4) });
            FlawMeshKit.Frustum(torso, 0f, 0f, 0.42f, 0.7f, 0.39f, 0.19f, 8, pal.Bl(1), pal.Bl(2), pal.Bl(2), 0); // shelf
            torso.Box(-0.15f, 0.08f, 0.27f, -0.07f, 0.48f, 0.315f, new[] { pal.Bl(2), pal.Bl(2), pal.Bl(1), pal.Bl(3), pal.Bl(1), pal.Bl(3) }); // pouch
            torso.Box(0.07f, 0.08f, 0.27f, 0.15f, 0.48f, 0.315f, new[] { pal.Bl(2), pal.Bl(2), pal.Bl(1), pal.Bl(3), pal.Bl(1), pal.Bl(3) });
            torso.Finish();

            Shooter98Mesh head = new Shooter98Mesh();
            int maskSheet = head.AddTexture(tex.MaskPlate);
            head.Box(-0.17f, 0f, -0.2f, 0.17f, 0.34f, 0.12f,
                new[] { pal.Bl(2), pal.Bl(2), pal.Bl(1), pal.Bl(4), pal.Pu(7), pal.Bl(3) });
            FlawMeshKit.Spike(head, 0f, 0.3f, -0.05f, 0.15f, 0.13f, 0f, 0.52f, -0.24f, pal.Bl(2), pal.Bl(1)); // beak
            head.Box(0.12f, -0.02f, 0.1f, 0.19f, 0.37f, 0.2f, new[] { pal.Bl(1), pal.Bl(3), pal.Bl(1), pal.Bl(4), pal.Bl(1), pal.Bl(3) });   // cheeks
            head.Box(-0.19f, -0.02f, 0.1f, -0.12f, 0.37f, 0.2f, new[] { pal.Bl(3), pal.Bl(1), pal.Bl(1), pal.Bl(4), pal.Bl(1), pal.Bl(3) });
            head.Box(-0.12f, 0.3f, 0.1f, 0.12f, 0.38f, 0.2f, new[] { pal.Bl(2), pal.Bl(2), pal.Bl(1), pal.Bl(3), pal.Bl(1), pal.Bl(3) }); // brow
            FlawMeshKit.Panel(head, maskSheet, tex.MaskPlate, -0.11f, 0.03f, 0.11f, 0.29f, 0.145f, true);
            head.Finish();

            // One arm mesh is shared by both arms: upper box, forearm frustum and an iron fist,
            // all hanging below the shoulder pivot.
            Shooter98Mesh arms = new Shooter98Mesh();
            arms.Box(-0.08f, -0.42f, -0.09f, 0.08f, 0.04f, 0.08f,
                new[] { pal.Wd(3), pal.Wd(3), pal.Bl(2), pal.Wd(4), pal.Wd(2), pal.Wd(4) });
            FlawMeshKit.Frustum(arms, 0f, 0f, -0.56f, -0.36f, 0.135f, 0.1f, 6, pal.Wd(2), pal.Wd(3), pal.Wd(3), pal.Wd(5), false, true);
            arms.Box(-0.055f, -0.67f, -0.055f, 0.055f, -0.55f, 0.055f,
                new[] { pal.Ir(1), pal.Ir(2), pal.Ir(2), pal.Ir(3), pal.Ir(1), pal.Ir(2) });
            arms.Finish();

            Shooter98Mesh bolt = new Shooter98Mesh();
            FlawMeshKit.Gem(bolt, 0f, 0f, 0f, 0.12f, pal.SigilRed, pal.FlameCore, 4);
            bolt.Finish();

            Shooter98Model model = new Shooter98Model();
            // Hips is the root at height 0.95. Feet offset by -0.95 below it sit at floor level,
            // and head, arms and bolt hang from Torso.
            model.AddPart("Hips", -1, 0f, 0.95f, 0f, hips);
            model.AddPart("FootL", FlawEnemyPenitent.Hips, -0.12f, -0.95f, 0.1f, foot);
            model.AddPart("FootR", FlawEnemyPenitent.Hips, 0.12f, -0.95f, 0.1f, foot);
            model.AddPart("Torso", FlawEnemyPenitent.Hips, 0f, 0f, 0f, torso);
            model.AddPart("Head", FlawEnemyPenitent.Torso, 0f, 0.66f, 0f, head);
            model.AddPart("ArmL", FlawEnemyPenitent.Torso, -0.33f, 0.56f, 0f, arms);
            model.AddPart("ArmR", FlawEnemyPenitent.Torso, 0.33f, 0.56f, 0f, arms);
            model.AddPart("Bolt", FlawEnemyPenitent.Torso, 0f, 0.3f, 0.42f, bolt);

            Shooter98Pose idle = FlawEnemyPenitent.P(model, 0f, 4f, -10f, -10f);
            Shooter98Pose breathe = FlawEnemyPenitent.P(model, 2f, 9f, -13f, -11f).Offset(FlawEnemyPenitent.Hips, 0f, -0.01f, 0f);
            // Walk cycle alternates walk1, step, walk2, walk3: feet swing in opposite directions,
            // hips roll ±3 and dip between raised steps.
            Shooter98Pose walk1 = FlawEnemyPenitent.P(model, 3f, 5f, 4f, -24f).Set(FlawEnemyPenitent.Hips, 0f, 0f, 3f).Offset(FlawEnemyPenitent.Hips, 0f, -0.025f, 0f)
                .Offset(FlawEnemyPenitent.FootL, 0f, 0f, 0.15f).Offset(FlawEnemyPenitent.FootR, 0f, 0f, -0.13f).Set(FlawEnemyPenitent.Torso, 3f, 5f, 0f);
            Shooter98Pose step = FlawEnemyPenitent.P(model, 3f, 5f, -10f, -10f).Offset(FlawEnemyPenitent.Hips, 0f, 0.015f, 0f).Offset(FlawEnemyPenitent.FootR, 0f, 0.05f, 0f);
            Shooter98Pose walk2 = FlawEnemyPenitent.P(model, 3f, 5f, -24f, 4f).Set(FlawEnemyPenitent.Hips, 0f, 0f, -3f).Offset(FlawEnemyPenitent.Hips, 0f, -0.025f, 0f)
                .Offset(FlawEnemyPenitent.FootR, 0f, 0f, 0.15f).Offset(FlawEnemyPenitent.FootL, 0f, 0f, -0.13f).Set(FlawEnemyPenitent.Torso, 3f, -5f, 0f);
            Shooter98Pose walk3 = FlawEnemyPenitent.P(model, 3f, 5f, -10f, -10f).Offset(FlawEnemyPenitent.Hips, 0f, 0.015f, 0f).Offset(FlawEnemyPenitent.FootL, 0f, 0.05f, 0f);
            Shooter98Pose aim = FlawEnemyPenitent.P(model, -6f, -4f, -70f, -70f).Set(FlawEnemyPenitent.ArmL, -70f, 0f, -8f).Set(FlawEnemyPenitent.ArmR, -70f, 0f, 8f);
            // The only pose that unhides the bolt, raising it above the head with arms swung back
            // to -160.
            Shooter98Pose power = FlawEnemyPenitent.P(model, -9f, -8f, -160f, -160f).Set(FlawEnemyPenitent.ArmL, -160f, 0f, 12f).Set(FlawEnemyPenitent.ArmR, -160f, 0f, -12f)
                .Hide(FlawEnemyPenitent.Bolt, false).Offset(FlawEnemyPenitent.Bolt, 0f, 0.92f, -0.36f).Offset(FlawEnemyPenitent.Hips, 0f, 0.02f, 0f);
            Shooter98Pose forward = FlawEnemyPenitent.P(model, 13f, 10f, -85f, -85f).Offset(FlawEnemyPenitent.Hips, 0f, -0.03f, 0.04f);
            Shooter98Pose release = FlawEnemyPenitent.P(model, 7f, 8f, -45f, -45f).Offset(FlawEnemyPenitent.Hips, 0f, -0.01f, 0.02f);
            Shooter98Pose ready = FlawEnemyPenitent.P(model, 2f, 5f, -18f, -18f);
            Shooter98Pose pain1 = FlawEnemyPenitent.P(model, -14f, -18f, 22f, 18f).Offset(FlawEnemyPenitent.Hips, 0f, 0f, -0.06f);
            Shooter98Pose pain2 = FlawEnemyPenitent.P(model, -6f, -6f, 0f, -2f).Offset(FlawEnemyPenitent.Hips, 0f, 0f, -0.03f);
            Shooter98Pose down1 = FlawEnemyPenitent.P(model, -16f, -20f, 28f, 22f).Offset(FlawEnemyPenitent.Hips, 0f, 0f, -0.05f);
            Shooter98Pose down2 = FlawEnemyPenitent.P(model, 22f, 25f, -20f, -26f).Set(FlawEnemyPenitent.Hips, 12f, 0f, 3f).Offset(FlawEnemyPenitent.Hips, 0f, -0.34f, 0f)
                .Offset(FlawEnemyPenitent.FootL, 0f, 0.3f, -0.1f).Offset(FlawEnemyPenitent.FootR, 0f, 0.3f, -0.1f);
            Shooter98Pose down3 = FlawEnemyPenitent.P(model, 30f, 30f, -60f, -55f).Set(FlawEnemyPenitent.Hips, 38f, 0f, 5f).Offset(FlawEnemyPenitent.Hips, 0f, -0.6f, 0.08f)
                .Offset(FlawEnemyPenitent.FootL, 0f, 0.55f, -0.2f).Offset(FlawEnemyPenitent.FootR, 0f, 0.55f, -0.2f);
            // Final death pose pitches the hips 76 degrees toward the floor and hides both feet.
            Shooter98Pose down4 = FlawEnemyPenitent.P(model, 14f, 12f, -95f, -88f).Set(FlawEnemyPenitent.Hips, 76f, 0f, 6f).Offset(FlawEnemyPenitent.Hips, 0f, -0.66f, 0.18f)
                .Set(FlawEnemyPenitent.ArmL, -95f, 0f, -18f).Set(FlawEnemyPenitent.ArmR, -88f, 0f, 14f)
                .Hide(FlawEnemyPenitent.FootL, true).Hide(FlawEnemyPenitent.FootR, true);

            FlawEnemyModel fem = new FlawEnemyModel
            {
                Id = "penitent",
                Model = model,
                Height = 1.95f,
                ReleaseTick = 6,
            };
            // Attack keys sum to 2+4+2+3+2 = 13, with the bolt visible only during the power key.
            fem.Clips[(int)PartWayEnemyAnim.Idle] = new Shooter98Clip("Idle", true).Key(idle, 10).Key(breathe, 8);
            fem.Clips[(int)PartWayEnemyAnim.Walk] = new Shooter98Clip("Walk", true).Key(walk1, 2).Key(step, 2).Key(walk2, 2).Key(walk3, 2);
            fem.Clips[(int)PartWayEnemyAnim.Attack] = new Shooter98Clip("Attack", false).Key(aim, 2).Key(power, 4).Key(forward, 2).Key(release, 3).Key(ready, 2);
            fem.Clips[(int)PartWayEnemyAnim.Pain] = new Shooter98Clip("Pain", false).Key(pain1, 2).Key(pain2, 2).Key(idle, 1);
            fem.Clips[(int)PartWayEnemyAnim.Death] = new Shooter98Clip("Death", false).Key(down1, 2).Key(down2, 3).Key(down3, 3).Key(down4, 1);
            return fem;
        }

        /// <summary>
        /// Base pose: sets pitch only on torso, head and both arms, and always hides the bolt.
        /// Callers chain further Set, Offset and Hide calls.
        /// </summary>
        private static Shooter98Pose P(Shooter98Model m, float torsoPitch, float headPitch, float armL, float armR)
        {
            return m.NewPose().Set(Torso, torsoPitch, 0f, 0f).Set(Head, headPitch, 0f, 0f).Set(ArmL, armL, 0f, 0f).Set(ArmR, armR, 0f, 0f)
                .Hide(FlawEnemyPenitent.Bolt, true);
        }
    }

    /// <summary>
    /// Per-enemy-type data record: identity, health, body and corpse sizes, weapon, sound names and
    /// the spawn function.
    /// </summary>
    public sealed class FlawEnemyStats
    {
        public int EnemyId;
        public int Kind;
        public string Id;
        public int Health;
        public float Radius, Height, EyeHeight;
        public float Speed;
        public float CorpseRadius, CorpseShift, CorpseHeight;
        public int Weapon;
        /// <summary>
        /// Marks an enemy type as a final target.
        /// </summary>
        public bool FinalTarget;
        public string FireSound;
        public string PainSound;
        public string DeathSound;
        public string WakeSound;
        /// <summary>
        /// Spawn function for this enemy type.
        /// </summary>
        public Shooter98GameSpawnFn Spawn;
    }
}
