/*
 * Defines three machine enemy kinds and wires them into a Shooter98 simulation through body stats,
 * weapon definitions, AI timing profiles and two custom think routines. Setup is the entry point:
 * it fills the weapon slots, enables the AI, registers a profile per kind and installs the
 * chamber. Spawn then builds actors from the Stats table. Each tick, the scout and drone hooks run
 * the shared AI first and then overwrite parts of its input. Skill raises weapon damage and
 * shortens AI pauses, both through integer percent math.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// Per-kind body and weapon data read by Spawn. Stats hands out one shared instance per kind,
    /// so writing a field changes every later spawn of that kind.
    /// </summary>
    public sealed class CoreMachineStats
    {
        public int Kind;
        public string Id;
        public int Health;
        public float Radius;
        public float Height;
        public float EyeHeight;
        public float Speed;
        public float CorpseRadius;
        public float CorpseShift;
        public float CorpseHeight;
        public int Weapon;
    }

    public static class CoreBrains
    {
        /// <summary>
        /// Kinds run 1 to 3, and KindCount is one past the last, so loops from KindScout up to
        /// KindCount visit exactly the three kinds. Stats rejects kind 0.
        /// </summary>
        public const int KindScout = 1;
        public const int KindCarrier = 2;
        public const int KindDrone = 3;
        public const int KindCount = 4;
        public const int TeamPlayer = 1;
        public const int TeamMachines = 2;

        /// <summary>
        /// Weapon slots 4 to 7 follow the four baked entries that Weapons copies into slots 0 to 3,
        /// and WeaponCount 8 sizes that array. Each Fx value is its slot plus one, so ScoutGun 4
        /// uses Fx 5.
        /// </summary>
        public const int ScoutGun = 4;
        public const int CarrierCannon = 5;
        public const int DroneGun = 6;
        public const int ChamberGun = 7;
        public const int WeaponCount = 8;
        public const int FxScoutGun = ScoutGun + 1;
        public const int FxCarrierCannon = CarrierCannon + 1;
        public const int FxDroneGun = DroneGun + 1;
        public const int FxChamberGun = ChamberGun + 1;

        public const int DroneHealth = 40;
        public const int MachineFlags = 30;

        public static readonly CoreMachineStats Scout = new CoreMachineStats
        {
            Kind = KindScout, Id = "Scout", Health = 60,
            Radius = 0.75f, Height = 1.86f, EyeHeight = 1.45f,
            Speed = 3.6f, CorpseRadius = 1.3f, CorpseShift = 2.5f,
            CorpseHeight = 1f, Weapon = ScoutGun
        };

        public static readonly CoreMachineStats Carrier = new CoreMachineStats
        {
            Kind = KindCarrier, Id = "Carrier", Health = 300,
            Radius = 1.472f, Height = 2f, EyeHeight = 1.34f,
            Speed = 1.3069024f, CorpseRadius = 1.5f, CorpseShift = 2.0f,
            CorpseHeight = 1.8f, Weapon = CarrierCannon
        };

        public static readonly CoreMachineStats Drone = new CoreMachineStats
        {
            Kind = KindDrone, Id = "Drone", Health = 40,
            Radius = 0.59999996f, Height = 1.82f, EyeHeight = 1.2f,
            Speed = 3.0f, CorpseRadius = 0.7f, CorpseShift = 1.5f,
            CorpseHeight = 0.8f, Weapon = DroneGun
        };

        /// <summary>
        /// Returns the shared stats instance for a kind, or null for any other value, which Spawn
        /// treats as a failed spawn.
        /// </summary>
        public static CoreMachineStats Stats(int kind)
        {
            switch (kind)
            {
                case KindScout: return Scout;
                case KindCarrier: return Carrier;
                case KindDrone: return Drone;
                default: return null;
            }
        }

        /// <summary>
        /// The weapon array is assigned before EnableAi, profiles are registered for kinds 1 to 3
        /// only, and the chamber is installed last, once the AI object exists.
        /// </summary>
        public static Shooter98Ai Setup(Shooter98Sim sim, int skill = 1)
        {
            CoreWeaponTable.Fill(sim);
            sim.Weapons = Weapons(skill);
            Shooter98Ai ai = sim.EnableAi();
            for (int kind = KindScout; kind < KindCount; kind++)
                ai.SetProfile(kind, Profile(kind, skill));
            CoreChamber.Install(ai, skill);
            return ai;
        }

        public const int SkillEasy = 0, SkillNormal = 1, SkillHard = 2;

        public static Shooter98WeaponDef[] Weapons(int skill = SkillNormal)
        {
            Shooter98WeaponDef[] baked = CoreWeaponTable.Create();
            Shooter98WeaponDef[] weapons = new Shooter98WeaponDef[WeaponCount];
            // Only the first four baked entries are kept; if the baked table is shorter, the
            // missing low slots stay null.
            for (int i = 0; i < baked.Length && i < ScoutGun; i++) weapons[i] = baked[i];
            // Damage scales by 75, 100 or 125 percent with integer division, so small values round
            // down. Scout Damage 3 becomes 2 on easy and stays 3 on hard (375/100), while
            // DamageRandom 4 becomes 3 and 5.
            int scale = skill <= SkillEasy ? 75 : (skill >= SkillHard ? 125 : 100);
            weapons[ScoutGun] = new Shooter98WeaponDef
            {
                Projectile = false, AmmoType = -1, AmmoPerShot = 0, CooldownTicks = 4,
                Pellets = 1, Spread = 0.05f, Damage = 3 * scale / 100, DamageRandom = 4 * scale / 100,
                Range = 40f, Knockback = 4.0f / 400, Fx = FxScoutGun
            };
            // SplashRadius 160/64 is 2.5. Splash damage also scales, with 30 becoming 22 on easy
            // and 37 on hard.
            weapons[CarrierCannon] = new Shooter98WeaponDef
            {
                Projectile = true, AmmoType = -1, AmmoPerShot = 0, CooldownTicks = 45,
                Pellets = 1, Spread = 4.0f / 400, Damage = 18 * scale / 100, DamageRandom = 12 * scale / 100,
                Range = 48f, ProjectileSpeed = 14f, ProjectileRadius = 0.2f,
                ProjectileLifeTicks = 140, SplashDamage = 30 * scale / 100,
                SplashRadius = 160.0f / 64, SelfSplash = false, Knockback = 20.0f / 400, Fx = FxCarrierCannon
            };
            weapons[DroneGun] = new Shooter98WeaponDef
            {
                Projectile = true, AmmoType = -1, AmmoPerShot = 0, CooldownTicks = 7,
                Pellets = 1, Spread = 12.0f / 400, Damage = 4 * scale / 100, DamageRandom = 4 * scale / 100,
                Range = 40f, ProjectileSpeed = 18f, ProjectileRadius = 0.1f,
                ProjectileLifeTicks = 90, Knockback = 4.0f / 400, Fx = FxDroneGun
            };
            weapons[ChamberGun] = CoreChamber.Weapon(skill);
            return weapons;
        }

        // Machine timing: easy stretches reaction and attack pauses to 150%,
        // hard tightens them to 70%; normal reads exactly as shipped.
        public static Shooter98AiProfile Profile(int kind, int skill = SkillNormal)
        {
            // Only the four reaction and pause fields are scaled; chances and ranges are not.
            // Integer math truncates, so scout ReactionRandom 14 becomes 21 on easy and 9 on hard
            // (980/100).
            int scale = skill <= SkillEasy ? 150 : (skill >= SkillHard ? 70 : 100);
            Shooter98AiProfile p;
            switch (kind)
            {
                case KindScout: p = new Shooter98AiProfile
                {
                    Think = ScoutThinkHook,
                    HostileTeams = 1 << TeamPlayer, SightRange = 36, FovCos = 0,
                    NearSense = 2.5f, HearRange = 28,
                    ReactionTicks = 10, ReactionRandom = 14,
                    Weapon = ScoutGun, AttackRange = 24, AttackChance = 160,
                    AttackHoldTicks = 9, AttackRecoverTicks = 6,
                    AttackPause = 18, AttackPauseRandom = 30,
                    PainChance = 450, PainTicks = 9, ChaseForward = 1000, HoldDistance = 4.5f
                }; break;
                case KindCarrier: p = new Shooter98AiProfile
                {
                    HostileTeams = 1 << TeamPlayer, SightRange = 40, FovCos = 0.5f,
                    NearSense = 3, HearRange = 32,
                    ReactionTicks = 18, ReactionRandom = 18,
                    Weapon = CarrierCannon, AttackRange = 32, AttackChance = 70,
                    AttackHoldTicks = 1, AttackRecoverTicks = 16,
                    AttackPause = 30, AttackPauseRandom = 40,
                    PainChance = 100, PainTicks = 6, ChaseForward = 1000, HoldDistance = 9,
                    StrafeChance = 10, StrafeTicks = 18, StrafeSpeed = 400
                }; break;
                case KindDrone: p = new Shooter98AiProfile
                {
                    Think = DroneThinkHook,
                    HostileTeams = 1 << TeamPlayer, SightRange = 32, FovCos = 0.3f,
                    NearSense = 2, HearRange = 24,
                    ReactionTicks = 8, ReactionRandom = 10,
                    Weapon = DroneGun, AttackRange = 22, AttackChance = 140,
                    AttackHoldTicks = 8, AttackRecoverTicks = 4,
                    AttackPause = 20, AttackPauseRandom = 25,
                    PainChance = 300, PainTicks = 6, ChaseForward = 1000, HoldDistance = 6
                }; break;
                default: return null;
            }
            p.ReactionTicks = p.ReactionTicks * scale / 100;
            p.ReactionRandom = p.ReactionRandom * scale / 100;
            p.AttackPause = p.AttackPause * scale / 100;
            p.AttackPauseRandom = p.AttackPauseRandom * scale / 100;
            return p;
        }

        /// <summary>
        /// Returns null for an unknown kind or when the simulation refuses the spawn. Otherwise it
        /// copies the stats onto the actor, which starts at full health with equal walk and run
        /// speed.
        /// </summary>
        public static Shooter98Actor Spawn(Shooter98Sim sim, int kind, float x, float z, float yaw)
        {
            CoreMachineStats s = Stats(kind);
            if (s == null) return null;
            Shooter98Actor a = sim.SpawnActor(x, z, yaw, s.Radius, s.Height, MachineFlags);
            if (a == null) return null;
            a.Kind = kind;
            a.Team = TeamMachines;
            a.Health = a.MaxHealth = s.Health;
            a.EyeHeight = s.EyeHeight;
            a.Speed = a.RunSpeed = s.Speed;
            a.CorpseRadius = s.CorpseRadius;
            a.CorpseShift = s.CorpseShift;
            a.CorpseHeight = s.CorpseHeight;
            // WeaponsOwned is a bitmask holding only the kind's own weapon; scout slot 4 gives 16.
            a.WeaponsOwned = 1 << s.Weapon;
            a.Weapon = s.Weapon;
            return a;
        }

        /// <summary>
        /// Cached delegates, so every profile built by Profile shares one instance per hook.
        /// </summary>
        static readonly Shooter98ActorThink ScoutThinkHook = ScoutThink;
        static readonly Shooter98ActorThink DroneThinkHook = DroneThink;

        // A scout hurt to half health or less may back off sideways for a while. The bail
        // overrides chase motion only; attack facing stays on the AI's.
        static void ScoutThink(Shooter98Sim sim, Shooter98Actor self)
        {
            Shooter98Ai ai = sim.Ai;
            Shooter98AiProfile p = ai.Profiles[self.Kind];
            // Read before ai.Run, so the comparison uses AiHurtTick as it stood before this tick's
            // AI update.
            bool hurt = self.LastDamageTick > self.AiHurtTick;
            ai.Run(self, p);
            // A new bail starts only when none is running, at half health or less (a scout at 30
            // of 60 qualifies), and on a 500-in-1000 roll. AiA becomes 28 to 42 ticks and AiB
            // picks the side.
            if (hurt && self.AiA == 0 && self.Health * 2 <= self.MaxHealth && sim.Rng.Next(1000) < 500)
            {
                self.AiA = 28 + sim.Rng.Next(15);
                self.AiB = sim.Rng.Next(2) == 0 ? -1 : 1;
            }
            if (self.AiA <= 0) return;
            // Outside state 2, or without a hostile target, the bail pauses without counting down;
            // it is cancelled only in state 0.
            if (self.AiState != 2 || !ai.IsEnemy(self, self.AiTarget, p)) { if (self.AiState == 0) self.AiA = 0; return; }
            self.AiA--;
            Shooter98Actor t = sim.Actors[self.AiTarget];
            // These writes follow ai.Run, so they replace its yaw, movement and buttons for this
            // tick. The scout faces the target via Atan2 of x over z, backs off at -800, strafes
            // 500 to the chosen side and presses nothing.
            self.Input.AbsoluteYaw = true;
            self.Input.Yaw = (float)Math.Atan2(t.X - self.X, t.Z - self.Z);
            self.Input.Forward = -800;
            self.Input.Strafe = (short)(self.AiB * 500);
            self.Input.Buttons = 0;
        }

        // Drones circle their target instead of rushing it, turning around when the
        // circle runs out or gets stuck.
        static void DroneThink(Shooter98Sim sim, Shooter98Actor self)
        {
            Shooter98Ai ai = sim.Ai;
            Shooter98AiProfile p = ai.Profiles[self.Kind];
            ai.Run(self, p);
            // Circling applies only in state 2 or 3 with a hostile target, and only when the state
            // is 3 or the AI left Forward at zero.
            bool engaged = (self.AiState == 2 || self.AiState == 3) && ai.IsEnemy(self, self.AiTarget, p);
            bool forward = self.AiState == 3 || self.Input.Forward == 0;
            if (!engaged || !forward)
            {
                // AiB is cut back to a plain sign and the position is stored. Because the blocked
                // test needs plus or minus 2, the first circling tick never counts as stuck
                // against a stale point.
                self.AiB = self.AiB > 0 ? 1 : self.AiB < 0 ? -1 : 0;
                self.AiX = self.X;
                self.AiZ = self.Z;
                return;
            }
            float mx = self.X - self.AiX, mz = self.Z - self.AiZ;
            // AiB of plus or minus 2 marks that the drone circled last tick. A move under 0.02
            // units since then counts as stuck, compared squared to avoid a square root.
            bool blocked = (self.AiB == 2 || self.AiB == -2) && mx * mx + mz * mz < 0.02f * 0.02f;
            int dir = self.AiB > 0 ? 1 : -1;
            // Thanks to short-circuiting, with AiB 0 a random side is picked and AiA is not
            // decremented. Otherwise the countdown ticks, and expiry or a block reverses the side
            // and resets it to 35 to 84 ticks. For example, AiB 2 with a 0.01 move gives dir -1,
            // AiB -2 and strafe -900 in state 2.
            if (self.AiB == 0 || --self.AiA <= 0 || blocked)
            {
                dir = self.AiB == 0 ? (sim.Rng.Next(2) == 0 ? -1 : 1) : -dir;
                self.AiA = 35 + sim.Rng.Next(50);
            }
            self.AiB = dir * 2;
            self.Input.Strafe = (short)(dir * (self.AiState == 3 ? 600 : 900));
            self.AiX = self.X;
            self.AiZ = self.Z;
        }
    }
}
