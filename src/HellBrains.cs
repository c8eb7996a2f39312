using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// The brains for HELL's three enemies. The hornling and the brute ride the engine's generic
    /// attack driver, so they are configuration: detection, the windup before the fireball is
    /// released (their clips' ReleaseTick), the pause between attacks. The Breachmaw is rooted
    /// and runs its own think: it watches, lifts its masks, pours out a volley, rests. Its death
    /// raises goal flag HellLevelBore.FlagFinalDead through a death counter.
    /// </summary>
    public static class HellBrains
    {
        public const int TeamPlayer = 1;
        public const int TeamEnemies = 2;
        public const int SkillEasy = 0, SkillNormal = 1, SkillHard = 2;

        public const int KindHornling = 1, KindBrute = 2, KindMaw = 3;

        /// <summary>The player's weapons take slots 0..2; the enemies' fireballs 3..5 (HellWeaponFx draws these as embers).</summary>
        public const int HornlingFireball = 3, BruteFireball = 4, MawFireball = 5, WeaponCount = 6;
        public const int FxHornling = 11, FxBrute = 12, FxMaw = 13;

        /// <summary>The level counter the Breachmaw's death counts toward.</summary>
        public const int MawCounter = 0;

        /// <summary>The Breachmaw's own states: watching, the attack (AiTicks counting up) and the rest.</summary>
        public const int MawWatch = 0, MawRest = 1, MawAttack = 2;

        /// <summary>Sim ticks of one clip tick (35 Hz sim, 15 Hz clips), so a clip tick converts to sim ticks.</summary>
        static int SimTicks(int clipTicks) { return (clipTicks * 35 + 14) / 15; }

        /// <summary>The maw fires from the end of its anticipation until its clip's 22nd tick; the clip runs 25.</summary>
        public static readonly int MawVolleyStart = SimTicks(HellEnemyMaw.AnticipationTicks);
        public static readonly int MawVolleyEnd = SimTicks(22);
        public static readonly int MawAttackTicks = SimTicks(25);

        /// <summary>Enemy weapon damage in percent, per skill.</summary>
        public static readonly int[] DamagePercent = { 60, 100, 140 };
        /// <summary>The Breachmaw's health in percent, per skill.</summary>
        public static readonly int[] FinalHealthPercent = { 75, 100, 125 };
        /// <summary>Reaction and pause times in percent, per skill.</summary>
        public static readonly int[] ReactionPercent = { 150, 100, 70 };

        /// <summary>Per enemy (the index spawns and HellEnemyModels use): body, health and attack.</summary>
        public static readonly PartWayEnemyStats[] Stats =
        {
            new PartWayEnemyStats
            {
                Enemy = 0, Kind = KindHornling, Id = HellEnemyHornling.Id, Health = 30,
                Radius = 0.5f, Height = 1.4f, EyeHeight = 1.1f, Speed = 3.5f,
                CorpseRadius = 0.5f, CorpseShift = 1.5f, CorpseHeight = 0.4f,
                Weapon = HornlingFireball, Windup = SimTicks(HellEnemyHornling.ReleaseTick),
            },
            new PartWayEnemyStats
            {
                Enemy = 1, Kind = KindBrute, Id = HellEnemyBrute.Id, Health = 90,
                Radius = 0.7f, Height = 2.1f, EyeHeight = 1.8f, Speed = 2.6f,
                CorpseRadius = 0.7f, CorpseShift = 1.5f, CorpseHeight = 0.6f,
                Weapon = BruteFireball, Windup = SimTicks(HellEnemyBrute.ReleaseTick),
            },
            new PartWayEnemyStats
            {
                Enemy = 2, Kind = KindMaw, Id = HellEnemyMaw.Id, Health = 600,
                Radius = 1.6f, Height = 3.2f, EyeHeight = 2.2f, Speed = 0f,
                CorpseHeight = 2f,
                Weapon = MawFireball, Windup = MawVolleyStart, FinalTarget = true,
            },
        };

        /// <summary>The enemy registrations, in Stats order; the sounds are named after the ids.</summary>
        public static readonly Shooter98GameEnemyKind[] Enemies =
        {
            Kind(0, (sim, x, z, yaw) => Spawn(sim, 0, x, z, yaw)),
            Kind(1, (sim, x, z, yaw) => Spawn(sim, 1, x, z, yaw)),
            Kind(2, (sim, x, z, yaw) => Spawn(sim, 2, x, z, yaw)),
        };

        static Shooter98GameEnemyKind Kind(int enemy, Shooter98GameSpawnFn spawn)
        {
            PartWayEnemyStats s = Stats[enemy];
            string snd = "hell_" + s.Id;
            return new Shooter98GameEnemyKind
            {
                Kind = s.Kind, Id = s.Id, FinalTarget = s.FinalTarget, Spawn = spawn,
                FireSound = snd + "_fire", PainSound = snd + "_pain",
                DeathSound = snd + "_death", WakeSound = snd + "_wake",
            };
        }

        static int ClampSkill(int skill)
        {
            return Math.Max(SkillEasy, Math.Min(SkillHard, skill));
        }

        /// <summary>
        /// Installs the brains on a sim: the player's weapons (playerWeapons, slots 0..2) and the
        /// enemy fireballs at the skill's damage, then the AI with a profile per kind.
        /// </summary>
        public static Shooter98Ai Setup(Shooter98Sim sim, int skill, Shooter98WeaponDef[] playerWeapons)
        {
            skill = ClampSkill(skill);
            var all = new Shooter98WeaponDef[WeaponCount];
            for (int i = 0; playerWeapons != null && i < playerWeapons.Length && i < HornlingFireball; i++) all[i] = playerWeapons[i];
            int pct = DamagePercent[skill];
            all[HornlingFireball] = Fireball(5, 4, 13f, 0.18f, 0, 0f, FxHornling, pct);
            all[BruteFireball] = Fireball(9, 6, 11f, 0.22f, 0, 0f, FxBrute, pct);
            all[MawFireball] = Fireball(8, 6, 10f, 0.3f, 6, 1.2f, FxMaw, pct);
            all[MawFireball].CooldownTicks = 8;
            sim.Weapons = all;
            Shooter98Ai ai = sim.Ai ?? sim.EnableAi();
            for (int kind = KindHornling; kind <= KindMaw; kind++) ai.SetProfile(kind, Profile(kind, skill));
            return ai;
        }

        static Shooter98WeaponDef Fireball(int damage, int random, float speed, float radius, int splash, float splashRadius, int fx, int pct)
        {
            return new Shooter98WeaponDef
            {
                Projectile = true, AmmoType = -1, AmmoPerShot = 0, CooldownTicks = 30, Pellets = 1, Spread = 0.02f,
                Damage = damage * pct / 100, DamageRandom = random * pct / 100, Range = 40f,
                ProjectileSpeed = speed, ProjectileRadius = radius, ProjectileLifeTicks = 140,
                SplashDamage = splash * pct / 100, SplashRadius = splashRadius, SelfSplash = false,
                Knockback = 0.02f, Fx = fx,
            };
        }

        /// <summary>The profile of an enemy kind at a skill: reaction and pause times scale with ReactionPercent.</summary>
        public static Shooter98AiProfile Profile(int kind, int skill)
        {
            skill = ClampSkill(skill);
            Shooter98AiProfile p;
            switch (kind)
            {
                case KindHornling:
                    p = new Shooter98AiProfile
                    {
                        HostileTeams = 1 << TeamPlayer, SightRange = 30f, FovCos = 0f, NearSense = 2.5f, HearRange = 24f,
                        ReactionTicks = 10, ReactionRandom = 12, Weapon = HornlingFireball, AttackRange = 18f,
                        AttackChance = 140, WindupTicks = Stats[0].Windup, AttackHoldTicks = Stats[0].Windup + 2,
                        AttackRecoverTicks = 10, AttackPause = 25, AttackPauseRandom = 30,
                        PainChance = 600, PainTicks = 8, HoldDistance = 2f,
                        StrafeChance = 20, StrafeTicks = 12,
                    };
                    break;
                case KindBrute:
                    p = new Shooter98AiProfile
                    {
                        HostileTeams = 1 << TeamPlayer, SightRange = 34f, FovCos = 0.2f, NearSense = 3f, HearRange = 28f,
                        ReactionTicks = 14, ReactionRandom = 14, Weapon = BruteFireball, AttackRange = 24f,
                        AttackChance = 120, WindupTicks = Stats[1].Windup, AttackHoldTicks = Stats[1].Windup + 4,
                        AttackRecoverTicks = 14, AttackPause = 35, AttackPauseRandom = 35,
                        PainChance = 250, PainTicks = 9, HoldDistance = 4f,
                    };
                    break;
                case KindMaw:
                    // Shared per skill: Skill(sim) finds the skill back by reference.
                    return MawProfiles[skill];
                default:
                    return null;
            }
            int pct = ReactionPercent[skill];
            p.ReactionTicks = p.ReactionTicks * pct / 100;
            p.ReactionRandom = p.ReactionRandom * pct / 100;
            p.AttackPause = p.AttackPause * pct / 100;
            p.AttackPauseRandom = p.AttackPauseRandom * pct / 100;
            return p;
        }

        /// <summary>Spawns an enemy by its Stats index; the Breachmaw counts toward MawCounter and stays where it spawned.</summary>
        public static int Spawn(Shooter98Sim sim, int enemy, float x, float z, float yaw)
        {
            if (enemy < 0 || enemy >= Stats.Length) return -1;
            PartWayEnemyStats s = Stats[enemy];
            if (sim.Weapons == null || sim.Weapons.Length < WeaponCount || sim.Weapons[s.Weapon] == null || sim.Ai == null)
                throw new InvalidOperationException("HellBrains.Spawn: call HellBrains.Setup(sim, skill, weapons) first.");
            Shooter98Actor a = sim.SpawnActor(x, z, yaw, s.Radius, s.Height,
                Shooter98Actor.FlagBlocking | Shooter98Actor.FlagShootable | (s.FinalTarget ? 0 : Shooter98Actor.FlagNoDropOff));
            if (a == null) return -1;
            a.Kind = s.Kind;
            a.Team = TeamEnemies;
            // Only the Breachmaw scales with skill: 600 becomes 450 at easy and 750 at hard.
            a.Health = a.MaxHealth = s.FinalTarget ? s.Health * FinalHealthPercent[Skill(sim)] / 100 : s.Health;
            a.EyeHeight = s.EyeHeight;
            a.Speed = a.RunSpeed = s.Speed;
            a.CorpseRadius = s.CorpseRadius;
            a.CorpseShift = s.CorpseShift;
            a.CorpseHeight = s.CorpseHeight;
            a.WeaponsOwned = 1 << s.Weapon;
            a.Weapon = s.Weapon;
            if (s.FinalTarget)
            {
                a.AiState = MawWatch;
                a.AiTarget = -1;
                a.AiX = a.X;
                a.AiZ = a.Z;
                a.DeathCounter = MawCounter;
                sim.CounterGoal[MawCounter]++;
                sim.CounterFlag[MawCounter] = HellLevelBore.FlagFinalDead;
            }
            return a.Index;
        }

        /// <summary>Ticks since an attack of the generic driver began, from the profile's hold and recover ticks.</summary>
        public static int AttackElapsed(Shooter98Actor a, Shooter98AiProfile p)
        {
            return p != null ? p.AttackHoldTicks + p.AttackRecoverTicks - a.AiTicks : 0;
        }

        /// <summary>The active skill, found from which Breachmaw profile the sim's AI holds; normal if none.</summary>
        public static int Skill(Shooter98Sim sim)
        {
            Shooter98Ai ai = sim.Ai;
            if (ai != null && KindMaw < ai.Profiles.Length)
                for (int s = SkillEasy; s <= SkillHard; s++)
                    if (ReferenceEquals(ai.Profiles[KindMaw], MawProfiles[s])) return s;
            return SkillNormal;
        }

        /// <summary>Static initializers run in textual order: the hook must stand above MawProfiles.</summary>
        static readonly Shooter98ActorThink MawThinkHook = MawThink;

        /// <summary>The rooted Breachmaw's profile per skill; AttackPause is its rest between volleys.</summary>
        static readonly Shooter98AiProfile[] MawProfiles = { MawProfile(SkillEasy), MawProfile(SkillNormal), MawProfile(SkillHard) };

        static Shooter98AiProfile MawProfile(int skill)
        {
            return new Shooter98AiProfile
            {
                Think = MawThinkHook, HostileTeams = 1 << TeamPlayer, SightRange = 26f, FovCos = -1f,
                NearSense = 4f, HearRange = 20f, Weapon = MawFireball, AttackRange = 30f,
                AttackPause = 70 * ReactionPercent[skill] / 100, Stationary = true,
            };
        }

        /// <summary>
        /// The Breachmaw: held on its spot, it keeps a hostile target (sight, then the last
        /// attacker on a fresh hit); seeing one starts an attack, which fires through the volley
        /// window while the target is in line of sight, then rests AttackPause ticks.
        /// </summary>
        static void MawThink(Shooter98Sim sim, Shooter98Actor a)
        {
            Shooter98Ai ai = sim.Ai;
            Shooter98AiProfile pr = ai.Profiles[a.Kind];
            a.KnockX = a.KnockZ = 0;
            a.X = a.AiX;
            a.Z = a.AiZ;
            a.Input = Shooter98SimInput.None;
            a.Input.AbsoluteYaw = true;
            a.Input.Yaw = a.Yaw;
            bool hurt = a.LastDamageTick > a.AiHurtTick;
            if (hurt) a.AiHurtTick = a.LastDamageTick;
            if (!ai.IsEnemy(a, a.AiTarget, pr))
            {
                int t = ai.Look(a, pr, false);
                if (t < 0 && hurt && ai.IsEnemy(a, a.LastAttacker, pr)) t = a.LastAttacker;
                a.AiTarget = t;
            }
            Shooter98Actor target = a.AiTarget >= 0 ? sim.Actors[a.AiTarget] : null;
            bool see = target != null && sim.LineOfSight(a, target);
            switch (a.AiState)
            {
                case MawAttack:
                    a.AiTicks++;
                    if (see && a.AiTicks >= MawVolleyStart && a.AiTicks < MawVolleyEnd) a.Input.Buttons = Shooter98SimInput.Fire;
                    if (a.AiTicks >= MawAttackTicks)
                    {
                        a.AiState = MawRest;
                        a.AiTicks = pr.AttackPause;
                    }
                    break;
                case MawRest:
                    if (--a.AiTicks <= 0) a.AiState = MawWatch;
                    break;
                default:
                    if (see)
                    {
                        a.AiState = MawAttack;
                        a.AiTicks = 0;
                    }
                    break;
            }
            if (target != null)
                a.Input.Yaw = (float)Math.Atan2(target.X - a.X, target.Z - a.Z);
        }
    }
}
