/*
 * Defines a stationary enemy core: its spawning, per-tick AI, skill-scaled stats, animation
 * choice, destruction effects, and the procedural build of its model and clips. Spawn places two
 * actors at one spot: the core itself, and a wreck actor whose WreckThink watches the core and
 * calls AddCounter once the core has been dead for DestructionTicks. Think runs a phase cycle in
 * which the core has zero armour only while open. ViewAnim maps the current phase, or a recent
 * shot or hit, to a clip and pose tick for ViewPose and Draw. CreateModel runs the nested Builder
 * once to assemble meshes, parts and clips from Spec keyframes.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    public static class CoreChamber
    {
        /// <summary>
        /// Profile slot and actor Kind of the live core; BlockerKind is the slot and Kind of the
        /// wreck actor that Spawn places with it.
        /// </summary>
        public const int Kind = 4;
        public const int BlockerKind = 5;

        /// <summary>
        /// Core health indexed by skill 0 to 2; Health clamps the index, so skill 5 still reads
        /// 950.
        /// </summary>
        public static readonly int[] HealthTable = { 450, 700, 950 };

        /// <summary>
        /// Spawn sets the goal of counter GoalCounter to 1 with flag GoalFlag, and Destroyed tests
        /// bit GoalFlag of sim.GoalFlags.
        /// </summary>
        public const int GoalCounter = 7;
        public const int GoalFlag = 15;

        /// <summary>
        /// Collision heights passed to SpawnActor: the core stands 4.2 tall, the wreck actor at the
        /// same spot 3.6.
        /// </summary>
        public const float BodyHeight = 4.2f;
        public const float WreckHeight = 3.6f;

        /// <summary>
        /// Values of actor.AiState. Think cycles Shut, Opening, Open, Closing and back to Shut;
        /// Dormant is left once a target exists and is never re-entered.
        /// </summary>
        public const int PhaseDormant = 0;
        public const int PhaseShut = 1;
        public const int PhaseOpening = 2;
        public const int PhaseOpen = 3;
        public const int PhaseClosing = 4;

        /// <summary>
        /// Length of the first Shut phase after waking, shorter than the ShutTicks used on later
        /// cycles; PhaseLength also returns it for any unlisted phase.
        /// </summary>
        public const int WakeTicks = 35;

        /// <summary>
        /// After waking, the cycle repeats every 140 + 14 + 122 + 14 = 290 ticks.
        /// </summary>
        public const int ShutTicks = 140;
        public const int OpeningTicks = 14;

        /// <summary>
        /// Open is the only phase in which Think drops the armour to 0; Vulnerable reports the same
        /// window.
        /// </summary>
        public const int OpenTicks = 122;
        public const int ClosingTicks = 14;

        /// <summary>
        /// AiAttackWait is set to this on entering Open, and Think decrements it on that same tick,
        /// so the first shot can come 11 ticks after the Open phase starts.
        /// </summary>
        public const int FirstShotTicks = 12;

        /// <summary>
        /// Yaw step per tick, clamped in Think; a half turn of pi radians takes about 90 ticks.
        /// AimTolerance is the largest yaw error, left after a turn step, that still allows firing.
        /// </summary>
        public const float TurnPerTick = 0.035f;
        public const float AimTolerance = 0.1f;

        /// <summary>
        /// 1 &lt;&lt; 30 = 1073741824, the armour Think sets in every phase but Open.
        /// </summary>
        public const int Invulnerable = 1 << 30;

        /// <summary>
        /// Sim-tick windows in which ViewAnim shows the Fire clip after a shot and the Hit clip
        /// after damage. Flags is the flag value the core actor is spawned with.
        /// </summary>
        public const int FireViewTicks = 14;
        public const int HitViewTicks = 12;
        public const int Flags = 6;

        /// <summary>
        /// Sim ticks the core must stay dead, counted from its last damage tick, before WreckThink
        /// calls AddCounter.
        /// </summary>
        public const int DestructionTicks = 80;

        /// <summary>
        /// Id, FootprintRadius and ExplodeTick are copied into the CoreMachineDef by Build. CoreY
        /// is the core's centre height, used for its eye height, the shutter pivots, the muzzle,
        /// eye and blast parts, and the flash sprite.
        /// </summary>
        public const string Id = "Chamber";
        public const float FootprintRadius = 1.4f;
        public const float CoreY = 2.15f;
        public const int FireTick = 0;
        public const int ExplodeTick = 2;

        // Rows of {start tick, x, y, z, size, variant}.
        private const int BlastStride = 6;
        /// <summary>
        /// Draw plays each row's blast for BlastFrames pose ticks from its start tick, at the
        /// model-space point pulled toward the camera. For example, the row starting at tick 4
        /// shows on pose ticks 4 to 9 at size 2.7 * 1.5 = 4.05.
        /// </summary>
        private static readonly float[] BlastRows =
        {
            0f, 0f, 2.15f, 0.75f, 1.5f, 0f,
            1f, 0.95f, 3.4f, 0.85f, 1.8f, 1f,
            3f, -0.85f, 3.55f, -0.6f, 2f, 2f,
            4f, 0f, 4.45f, 0f, 2.7f, 3f,
            6f, 1.05f, 2.2f, 0.15f, 1.7f, 0f,
            9f, 0.85f, 0.9f, 0.85f, 1.8f, 1f,
            10f, 0f, 1.55f, 1.05f, 2.1f, 2f,
            13f, -0.95f, 2.55f, 0.9f, 1.6f, 3f,
            16f, -0.8f, 1f, 0.8f, 1.5f, 0f,
            17f, 0f, 2.6f, 0.2f, 3.9f, 1f,
            19f, 0.9f, 1.2f, -0.8f, 1.8f, 2f,
            21f, -0.5f, 0.6f, 1.05f, 1.4f, 3f,
        };

        // Rows of {blast row, vx, vy, vz, variant}.
        private const int ShardStride = 5;
        /// <summary>
        /// Pose ticks a shard stays in flight after its blast row starts.
        /// </summary>
        private const int ShardFlightTicks = 12;
        /// <summary>
        /// Each shard launches from its blast row's position at that row's start tick. The first
        /// value is a row number, not an offset; Draw multiplies it by BlastStride.
        /// </summary>
        private static readonly float[] ShardRows =
        {
            1f, 3.2f, 4.5f, 2f, 0f,
            1f, 1f, 6f, 3f, 1f,
            3f, 0.5f, 7.5f, 1.2f, 0f,
            3f, -2.8f, 6f, 0.8f, 0f,
            3f, 1.6f, 5f, -2.2f, 1f,
            5f, 3f, 2.5f, 2.6f, 1f,
            6f, 0.6f, 3f, 4.2f, 0f,
            6f, -1.4f, 4.4f, 3.4f, 0f,
            9f, 2.2f, 5.5f, 2.8f, 0f,
            9f, -2.6f, 5f, 2.4f, 1f,
            9f, 0.2f, 8f, 1f, 0f,
            9f, -0.8f, 3.5f, 4.6f, 1f,
        };
        /// <summary>
        /// BlastScale multiplies each blast row's size, BlastPush is how far TowardCamera moves
        /// effect points horizontally, and BlastFrames is how many pose ticks each blast plays.
        /// </summary>
        private const float BlastScale = 1.5f;
        private const float BlastPush = 1.3f;
        private const int BlastFrames = 6;
        /// <summary>
        /// Per-pose-tick bitmask: on ticks whose bit is set, Draw flashes the destroyed model and
        /// shows the big flash sprite.
        /// </summary>
        private const long FlashMask = 394257L;

        /// <summary>
        /// One cached delegate, so every skill profile holds the same Think instance. It must stay
        /// declared above SkillProfiles, because static initializers run in text order and
        /// NewProfile reads it.
        /// </summary>
        private static readonly Shooter98ActorThink ThinkHook = Think;

        /// <summary>
        /// Returns a fresh object on each call. SkillProfiles needs three distinct objects with
        /// equal settings, since Skill tells the skills apart by reference alone.
        /// </summary>
        private static Shooter98AiProfile NewProfile()
        {
            return new Shooter98AiProfile
            {
                Think = ThinkHook,
                HostileTeams = 2,
                SightRange = 44f,
                FovCos = -1f,
                NearSense = 3f,
                HearRange = 40f,
                Weapon = 7,
                AttackRange = 44f,
                Stationary = true,
            };
        }

        /// <summary>
        /// Index is the skill level 0 to 2; Install puts one of these objects into slot Kind.
        /// </summary>
        private static readonly Shooter98AiProfile[] SkillProfiles =
        {
            NewProfile(), NewProfile(), NewProfile(),
        };

        /// <summary>
        /// Skill is clamped to 0..2 before indexing, so -3 gives 450 and 9 gives 950.
        /// </summary>
        public static int Health(int skill)
        {
            return HealthTable[System.Math.Max(0, System.Math.Min(2, skill))];
        }

        /// <summary>
        /// Recovers the skill from which SkillProfiles object sits in slot Kind. Falls back to 1
        /// when there is no AI, the slot is out of range, or the slot holds any other profile.
        /// </summary>
        public static int Skill(Shooter98Sim sim)
        {
            Shooter98Ai ai = sim.Ai;
            if (ai != null && Kind < ai.Profiles.Length)
            {
                for (int skill = 0; skill < SkillProfiles.Length; skill++)
                {
                    if (ReferenceEquals(ai.Profiles[Kind], SkillProfiles[skill])) return skill;
                }
            }
            return 1;
        }

        public static Shooter98AiProfile Profile(int skill)
        {
            return SkillProfiles[System.Math.Max(0, System.Math.Min(2, skill))];
        }

        public static Shooter98WeaponDef Weapon(int skill)
        {
            // Percentage scale by skill: 0 or below gives 75, 1 gives 100, 2 or above gives 125.
            // Integer maths truncates, so at skill 0 Damage is 12 * 75 / 100 = 9, DamageRandom 6
            // and SplashDamage 12; at skill 2 they are 15, 10 and 20.
            int p = skill <= 0 ? 75 : skill >= 2 ? 125 : 100;
            return new Shooter98WeaponDef
            {
                Projectile = true,
                AmmoType = -1,
                AmmoPerShot = 0,
                CooldownTicks = 30,
                Pellets = 1,
                Spread = 0f,
                Damage = 12 * p / 100,
                DamageRandom = 8 * p / 100,
                Range = 48f,
                ProjectileSpeed = 10f,
                ProjectileRadius = 0.3f,
                ProjectileLifeTicks = 175,
                SplashDamage = 16 * p / 100,
                SplashRadius = 2f,
                SelfSplash = false,
                Knockback = 0.05f,
                Fx = 8,
            };
        }

        /// <summary>
        /// Writes both profile slots; the core's slot gets the skill object that Skill later
        /// identifies by reference.
        /// </summary>
        public static void Install(Shooter98Ai ai, int skill)
        {
            ai.SetProfile(Kind, Profile(skill));
            ai.SetProfile(BlockerKind, WreckProfile);
        }

        /// <summary>
        /// Wreck actor profile: no hostile teams, zero sight range, stationary, with WreckThink as
        /// its think method.
        /// </summary>
        private static readonly Shooter98AiProfile WreckProfile = new Shooter98AiProfile
        {
            Think = WreckThink,
            HostileTeams = 0,
            SightRange = 0f,
            Stationary = true,
        };

        /// <summary>
        /// Returns the core actor's index, or -1 if SpawnActor gave null. Weapon slot 7 must be
        /// filled first. Skill-1 profiles are installed only into empty slots, so an earlier
        /// Install at another skill is kept.
        /// </summary>
        public static int Spawn(Shooter98Sim sim, float x, float z, float yaw)
        {
            // The core fires weapon slot 7, so spawning is refused until that definition exists.
            if (sim.Weapons.Length <= 7 || sim.Weapons[7] == null)
            {
                throw new System.InvalidOperationException("CoreChamber.Spawn: call CoreBrains.Setup(sim, skill) first.");
            }
            Shooter98Ai ai = sim.Ai ?? sim.EnableAi();
            if (Kind >= ai.Profiles.Length || ai.Profiles[Kind] == null)
            {
                Install(ai, 1);
            }
            if (BlockerKind >= ai.Profiles.Length || ai.Profiles[BlockerKind] == null)
            {
                ai.SetProfile(BlockerKind, WreckProfile);
            }
            // Both actors share position and yaw; the core is spawned with Flags, and the wreck
            // below with flag value 2.
            Shooter98Actor actor = sim.SpawnActor(
                x, z, yaw, FootprintRadius, BodyHeight, Flags);
            if (actor == null) return -1;
            actor.Kind = Kind;
            actor.Team = 2;
            // Health follows the skill read back from the installed profile, for example 700 when
            // Spawn had to install skill 1 itself.
            actor.Health = actor.MaxHealth = Health(Skill(sim));
            actor.EyeHeight = CoreY;
            actor.Speed = actor.RunSpeed = 0;
            // 128 equals 1 << 7, the same index as the Weapon set next.
            actor.WeaponsOwned = 128;
            actor.Weapon = 7;
            // Armour starts at Invulnerable; Think resets it every tick from the phase.
            actor.Armour = actor.MaxArmour = Invulnerable;
            actor.ArmourAbsorb = 1000;
            actor.DeathCounter = -1;
            actor.AiState = PhaseDormant;
            actor.AiTarget = -1;
            // Home position that Think snaps the core back to on every tick, cancelling any push.
            actor.AiX = actor.X;
            actor.AiZ = actor.Z;
            // Goal of one for the counter that WreckThink adds to once the core has burned out.
            sim.CounterGoal[GoalCounter] = 1;
            sim.CounterFlag[GoalCounter] = GoalFlag;

            // The wreckage's own actor, watching the live core.
            Shooter98Actor wreck = sim.SpawnActor(
                x, z, yaw, FootprintRadius, WreckHeight, 2);
            // The core index is returned whether or not this second spawn succeeded.
            if (wreck != null)
            {
                wreck.Kind = BlockerKind;
                wreck.Team = 2;
                wreck.Speed = wreck.RunSpeed = 0;
                // The wreck tracks the core by actor index. AiTicks is its one-shot latch, 0 until
                // the counter has been added.
                wreck.AiTarget = actor.Index;
                wreck.AiTicks = 0;
            }
            return actor.Index;
        }

        /// <summary>
        /// Think method of the wreck actor, which stays inert with no input and no knockback. Once
        /// the watched actor is a dead core, on each tick until the latch is set it clears bit
        /// value 4 from Flags on every actor for which Has(1) holds. After DestructionTicks since
        /// the core's last damage, it latches AiTicks to 1 and calls AddCounter once.
        /// </summary>
        private static void WreckThink(Shooter98Sim sim, Shooter98Actor actor)
        {
            actor.Input = Shooter98SimInput.None;
            actor.KnockX = actor.KnockZ = 0f;
            // Returns before anything else once latched, or when the target index is out of range.
            if (actor.AiTicks != 0 || actor.AiTarget < 0 || actor.AiTarget >= sim.Actors.Length) return;
            Shooter98Actor core = sim.Actors[actor.AiTarget];
            // Also waits if the slot now holds another kind of actor, or the core is still alive.
            if (core.Kind != Kind || core.Alive) return;
            for (int i = 0; i < sim.Actors.Length; i++)
            {
                if (sim.Actors[i].Has(1))
                {
                    sim.Actors[i].Flags &= ~4;
                }
            }
            // For example, a core whose last damage came on tick 1000 triggers the counter on the
            // first wreck think at tick 1080 or later.
            if (sim.Tick - core.LastDamageTick >= DestructionTicks)
            {
                actor.AiTicks = 1;
                sim.AddCounter(GoalCounter);
            }
        }

        /// <summary>
        /// Sim ticks since the core's last damage once it is dead, never below 0; -1 while it is
        /// alive.
        /// </summary>
        public static int DestructionTick(Shooter98Sim sim, Shooter98Actor a)
        {
            return a.Alive ? -1 : System.Math.Max(0, sim.Tick - a.LastDamageTick);
        }

        /// <summary>
        /// True once bit GoalFlag is set in sim.GoalFlags, the flag that Spawn tied to the goal
        /// counter.
        /// </summary>
        public static bool Destroyed(Shooter98Sim sim)
        {
            return (sim.GoalFlags & (1 << GoalFlag)) != 0;
        }

        /// <summary>
        /// Matches the window in which Think sets Armour to 0.
        /// </summary>
        public static bool Vulnerable(Shooter98Actor a)
        {
            return a.Alive && a.AiState == PhaseOpen;
        }

        /// <summary>
        /// Duration of the phase being entered. Dormant and any unlisted value fall through to
        /// WakeTicks, but Think never enters Dormant through this switch.
        /// </summary>
        private static int PhaseLength(int phase)
        {
            switch (phase)
            {
                case PhaseShut: return ShutTicks;
                case PhaseOpening: return OpeningTicks;
                case PhaseOpen: return OpenTicks;
                case PhaseClosing: return ClosingTicks;
                default: return WakeTicks;
            }
        }

        /// <summary>
        /// Core AI, run once per tick. It holds position and yaw input, refreshes the target, and
        /// advances the phase timer. It turns toward the target at a limited rate and presses fire
        /// only when open, aimed, in range and in sight. Last, it sets the armour from the phase.
        /// </summary>
        private static void Think(Shooter98Sim sim, Shooter98Actor actor)
        {
            Shooter98Ai ai = sim.Ai;
            Shooter98AiProfile profile = ai.Profiles[actor.Kind];
            actor.KnockX = actor.KnockZ = 0;
            // Restores the home spot recorded by Spawn, so knockback or pushes never accumulate.
            actor.X = actor.AiX;
            actor.Z = actor.AiZ;
            actor.Input = Shooter98SimInput.None;
            // Absolute yaw input defaulting to the current yaw means no turn unless a target sets
            // it below.
            actor.Input.AbsoluteYaw = true;
            actor.Input.Yaw = actor.Yaw;

            // Damage counts as new when LastDamageTick has passed the last value seen; storing it
            // makes one hit count as hurt on one tick only.
            bool hurt = actor.LastDamageTick > actor.AiHurtTick;
            if (hurt) actor.AiHurtTick = actor.LastDamageTick;

            // A still-valid enemy target is kept. Otherwise sight, then hearing, then the attacker
            // that hurt it this tick are tried, ending at -1 if none fits.
            if (!ai.IsEnemy(actor, actor.AiTarget, profile))
            {
                int target = ai.Look(actor, profile, false);
                if (target < 0) target = ai.Hear(actor, profile);
                if (target < 0 && hurt && ai.IsEnemy(actor, actor.LastAttacker, profile))
                {
                    target = actor.LastAttacker;
                }
                actor.AiTarget = target;
            }

            if (actor.AiState == PhaseDormant)
            {
                // Waking needs a target; the first Shut phase then lasts WakeTicks instead of
                // ShutTicks.
                if (actor.AiTarget >= 0) { actor.AiState = PhaseShut; actor.AiTicks = WakeTicks; }
            }
            else if (--actor.AiTicks <= 0)
            {
                // The timer is pre-decremented, so a phase entered with N ticks lasts N think
                // ticks. For example, Open set to 122 on tick t gives way to Closing on tick t +
                // 122.
                actor.AiState = actor.AiState == PhaseShut ? PhaseOpening
                              : actor.AiState == PhaseOpening ? PhaseOpen
                              : actor.AiState == PhaseOpen ? PhaseClosing
                              : PhaseShut;
                actor.AiTicks = PhaseLength(actor.AiState);
                if (actor.AiState == PhaseOpen)
                {
                    // Delays the first shot of each open window.
                    actor.AiAttackWait = FirstShotTicks;
                }
            }
            // Counts down in every phase, including the tick on which it was set.
            if (actor.AiAttackWait > 0) actor.AiAttackWait--;

            // Turning continues through every phase after waking, not just Open.
            if (actor.AiState != PhaseDormant && actor.AiTarget >= 0)
            {
                Shooter98Actor target = sim.Actors[actor.AiTarget];
                float dx = target.X - actor.X;
                float dz = target.Z - actor.Z;
                // Atan2(dx, dz) gives the yaw toward the target, with 0 along +Z; the difference
                // from the current yaw is wrapped before clamping.
                float delta = Shooter98Util.WrapAngle((float)System.Math.Atan2(dx, dz) - actor.Yaw);
                // Step clamped to plus or minus TurnPerTick. For example, delta 0.12 turns 0.035
                // and leaves 0.085 of error, under AimTolerance, so the core may fire this tick.
                float turn = System.Math.Max(-TurnPerTick, System.Math.Min(TurnPerTick, delta));
                actor.Input.Yaw = Shooter98Util.WrapAngle(actor.Yaw + turn);
                // Fire needs all of: Open phase, wait elapsed, leftover aim error under 0.1,
                // squared distance within AttackRange squared (44 squared is 1936), and a clear
                // line of sight.
                if (actor.AiState == PhaseOpen && actor.AiAttackWait == 0
                    && System.Math.Abs(delta - turn) < AimTolerance
                    && dx * dx + dz * dz <= profile.AttackRange * profile.AttackRange
                    && sim.LineOfSight(actor, target))
                {
                    actor.Input.Buttons = 1;
                }
            }

            // Only the open sweep lets a hit through.
            actor.Armour = actor.AiState == PhaseOpen ? 0 : Invulnerable;
            actor.ArmourAbsorb = 1000;
        }

        /// <summary>
        /// Converts sim ticks to pose ticks at 15 per 35, truncating: 14 gives 6, 80 gives 34, and
        /// zero or negative gives 0.
        /// </summary>
        public static int PoseTicks(int simTicks)
        {
            return simTicks > 0 ? simTicks * 15 / 35 : 0;
        }

        /// <summary>
        /// Chooses the clip and its pose tick. A dead core plays Destroyed from its last damage;
        /// Opening and Closing play from the ticks spent in the phase. Open prefers Fire, then Hit,
        /// then the looping Open clip; anything else shows the Shut view on the global tick.
        /// </summary>
        public static CoreChamberAnim ViewAnim(Shooter98Sim sim, Shooter98Actor a, out int poseTick)
        {
            if (!a.Alive)
            {
                poseTick = PoseTicks(sim.Tick - a.LastDamageTick);
                return CoreChamberAnim.Destroyed;
            }
            switch (a.AiState)
            {
                case PhaseOpening:
                    // Ticks elapsed in the phase: AiTicks 4 of 14 gives 10 sim ticks, which is
                    // pose tick 4.
                    poseTick = PoseTicks(OpeningTicks - a.AiTicks);
                    return CoreChamberAnim.Opening;
                case PhaseClosing:
                    poseTick = PoseTicks(ClosingTicks - a.AiTicks);
                    return CoreChamberAnim.Closing;
                case PhaseOpen:
                {
                    // Cooldown of the weapon in use, or 0 if its slot is missing.
                    int cooldown = a.Weapon >= 0 && a.Weapon < sim.Weapons.Length && sim.Weapons[a.Weapon] != null
                        ? sim.Weapons[a.Weapon].CooldownTicks : 0;
                    // Cooldown counted back from the weapon's full value: with 30 and 25 left,
                    // sinceFire is 5, which is pose tick 2.
                    int sinceFire = cooldown - a.Cooldown;
                    if (a.Cooldown > 0 && sinceFire < FireViewTicks)
                    {
                        poseTick = PoseTicks(sinceFire);
                        return CoreChamberAnim.Fire;
                    }
                    int sinceHit = sim.Tick - a.LastDamageTick;
                    // Hit is shown only for damage taken after this Open phase began, so a hit
                    // taken while shut does not replay once the shutters open.
                    if (a.LastDamageTick >= 0 && sinceHit < HitViewTicks && sinceHit < OpenTicks - a.AiTicks)
                    {
                        poseTick = PoseTicks(sinceHit);
                        return CoreChamberAnim.Hit;
                    }
                    // Open and Shut are posed from the global tick, so their pose does not restart
                    // at each phase change.
                    poseTick = PoseTicks(sim.Tick);
                    return CoreChamberAnim.Open;
                }
                default:
                    poseTick = PoseTicks(sim.Tick);
                    return CoreChamberAnim.Shut;
            }
        }

        /// <summary>
        /// Maps a view animation to a clip. Closing is held on the chamber model itself; the others
        /// come from the def by CoreMachineAnim, with Shut falling through to Idle.
        /// </summary>
        public static Shooter98Clip Clip(CoreChamberModel m, CoreChamberAnim anim)
        {
            switch (anim)
            {
                case CoreChamberAnim.Opening: return m.Def.Clip(CoreMachineAnim.Notice);
                case CoreChamberAnim.Open: return m.Def.Clip(CoreMachineAnim.Move);
                case CoreChamberAnim.Fire: return m.Def.Clip(CoreMachineAnim.Fire);
                case CoreChamberAnim.Hit: return m.Def.Clip(CoreMachineAnim.Hit);
                case CoreChamberAnim.Closing: return m.Closing;
                case CoreChamberAnim.Destroyed: return m.Def.Clip(CoreMachineAnim.Destroyed);
                default: return m.Def.Clip(CoreMachineAnim.Idle);
            }
        }

        /// <summary>
        /// Makes the same clip choice as Draw, returning only the pose.
        /// </summary>
        public static Shooter98Pose ViewPose(CoreChamberModel m, Shooter98Sim sim, Shooter98Actor a)
        {
            int poseTick;
            CoreChamberAnim anim = ViewAnim(sim, a, out poseTick);
            return Clip(m, anim).PoseAtTick(poseTick);
        }

        /// <summary>
        /// Moves an effect point horizontally toward the camera by push, leaving height unchanged.
        /// Points within push + 0.5 of the camera (1.8 for BlastPush) are left alone. For example,
        /// a point 5 away with dx 3 and dz 4 moves by 0.78 and 1.04.
        /// </summary>
        private static Dunk98Vec3 TowardCamera(Shooter98Renderer r, Dunk98Vec3 p, float push)
        {
            Shooter98Camera camera = r.Camera;
            float dx = camera.X - p.X;
            float dz = camera.Z - p.Z;
            float dist = (float)System.Math.Sqrt(dx * dx + dz * dz);
            if (dist > push + 0.5f)
            {
                p.X += dx / dist * push;
                p.Z += dz / dist * push;
            }
            return p;
        }

        /// <summary>
        /// Draws the core. Any living phase is one DrawModel call. The Destroyed view adds a timed
        /// flash, blasts, falling shards, and fire and smoke that build up at set pose ticks.
        /// </summary>
        public static void Draw(Shooter98Renderer r, CoreFx fx, CoreChamberModel m, Shooter98Sim sim,
            Shooter98Actor a, int light, int sceneTick)
        {
            int poseTick;
            CoreChamberAnim anim = ViewAnim(sim, a, out poseTick);
            Shooter98Pose pose = Clip(m, anim).PoseAtTick(poseTick);
            Shooter98Xform world = Shooter98Xform.FromPositionYaw(a.X, a.Y, a.Z, a.Yaw);
            Shooter98Model model = m.Def.Model;
            if (anim != CoreChamberAnim.Destroyed)
            {
                r.DrawModel(model, pose, in world, light, 0);
                return;
            }

            Dunk98Vec3 origin = new Dunk98Vec3(0f, 0f, 0f);
            // Part transforms of the posed model supply the smoke anchors and the crown position,
            // so the fires follow those parts as they fall.
            Shooter98Xform[] parts = r.ComputeParts(model, pose, in world);
            Dunk98Vec3 smokeWindow = parts[m.Def.SmokeParts[0]].Point(origin);
            Dunk98Vec3 smokeTop = parts[m.Def.SmokeParts[1]].Point(origin);
            Dunk98Vec3 crownAt = parts[m.CrownPart].Point(origin);
            // The bound below 63 keeps the shift inside the 64-bit mask; ticks 63 and later never
            // flash.
            bool flash = poseTick < 63 && ((FlashMask >> poseTick) & 1L) != 0L;
            r.DrawModel(model, pose, in world, light, flash ? 2 : 0);

            // Rows are scanned in whole steps of BlastStride, and several blasts can overlap on
            // one tick.
            for (int row = 0; row + BlastStride <= BlastRows.Length; row += BlastStride)
            {
                int frame = poseTick - (int)BlastRows[row];
                if (frame >= 0 && frame < BlastFrames)
                {
                    // The row's x, y and z are in model space; they are turned by the actor's
                    // transform, then pulled toward the camera.
                    Dunk98Vec3 p = TowardCamera(r, world.Point(new Dunk98Vec3(
                        BlastRows[row + 1], BlastRows[row + 2], BlastRows[row + 3])), BlastPush);
                    fx.DrawBlast(r, p.X, p.Y, p.Z, BlastRows[row + 4] * BlastScale, (int)BlastRows[row + 5], frame);
                }
            }
            // The flash sprite sits 1.6 below the pushed core centre.
            if (flash)
            {
                Dunk98Vec3 q = TowardCamera(r, world.Point(new Dunk98Vec3(0f, CoreY, 0f)), BlastPush);
                r.DrawEffectBillboard(fx.FlashBig[0], q.X, q.Y - 1.6f, q.Z, 3.2f, 3.2f, 0, 2, false, false);
            }

            // Shards are lit at level 4 or above, whatever the scene light.
            int shardLight = System.Math.Max(light, 4);
            for (int row = 0; row + ShardStride <= ShardRows.Length; row += ShardStride)
            {
                // The shard's launch tick and origin come from its blast row.
                int blastRow = (int)ShardRows[row] * BlastStride;
                int age = poseTick - (int)BlastRows[blastRow];
                if (age >= 0 && age < ShardFlightTicks)
                {
                    // Flight time is pose ticks over 15. For example, shard 0 from blast row 1 at
                    // age 6 gives t = 0.4, y = 3.4 + 4.5 * 0.4 - 4.9 * 0.16 = 4.416, and x = 0.95
                    // + 3.2 * 0.4 = 2.23.
                    float time = age / 15f;
                    float y = BlastRows[blastRow + 2] + ShardRows[row + 2] * time - 4.9f * time * time;
                    // Shards whose model-space height drops below 0.1 are not drawn.
                    if (!(y < 0.1f))
                    {
                        Dunk98Vec3 p = world.Point(new Dunk98Vec3(
                            BlastRows[blastRow + 1] + ShardRows[row + 1] * time, y,
                            BlastRows[blastRow + 3] + ShardRows[row + 3] * time));
                        fx.DrawShard(r, p.X, p.Y, p.Z, 0.3f, (int)ShardRows[row + 4], age + row, shardLight);
                    }
                }
            }

            // Fires and smoke start at staged pose ticks 5, 8, 12, 14 and 19; once started, each
            // stays for every later tick.
            if (poseTick >= 5)
            {
                fx.DrawFire(r, smokeTop.X, smokeTop.Y - 0.1f, smokeTop.Z, 0.75f, 0.95f, sceneTick, 1);
                fx.DrawSmoke(r, smokeTop.X, smokeTop.Y + 0.5f, smokeTop.Z, sceneTick, 0, light, 1.6f);
            }
            if (poseTick >= 8)
            {
                fx.DrawFire(r, crownAt.X, crownAt.Y, crownAt.Z, 0.55f, 0.65f, sceneTick, 4);
            }
            if (poseTick >= 12)
            {
                fx.DrawFire(r, smokeWindow.X, smokeWindow.Y - 0.35f, smokeWindow.Z, 0.9f, 1.1f, sceneTick, 2);
                fx.DrawSmoke(r, smokeWindow.X, smokeWindow.Y + 0.9f, smokeWindow.Z, sceneTick, 3, light, 1.4f);
            }
            if (poseTick >= 14)
            {
                fx.DrawSmoke(r, smokeTop.X + 0.3f, smokeTop.Y + 1.6f, smokeTop.Z, sceneTick, 2, light, 2f);
            }
            if (poseTick >= 19)
            {
                // A ground-level fire point in model space, carried by the actor's transform.
                Dunk98Vec3 ground = world.Point(new Dunk98Vec3(0.2f, 0.15f, 1.15f));
                fx.DrawFire(r, ground.X, ground.Y, ground.Z, 1.5f, 1.9f, sceneTick, 5);
                fx.DrawSmoke(r, smokeTop.X - 0.4f, smokeTop.Y + 2.6f, smokeTop.Z, sceneTick, 1, light, 2.4f);
            }
        }

        /// <summary>
        /// Builds the model and all its clips in one pass of a fresh Builder.
        /// </summary>
        public static CoreChamberModel CreateModel(CoreMachineArt art)
        {
            return new Builder(art).Build();
        }

        /// <summary>
        /// PoseTicks(DestructionTicks): 80 * 15 / 35 = 34.
        /// </summary>
        public static readonly int DestructionPoseTicks = 34;
        /// <summary>
        /// Model dimensions. Plinth, drum and housing octagons use half-width A and corner cut C
        /// through Oct. DrumTop 1.4 and WinTop 2.9 bound the window band; leaves pivoted at CoreY
        /// 2.15 span 2.15 plus or minus LeafH 0.75, which fills exactly that band when closed.
        /// </summary>
        private const float PlinthA = 1.35f;
        private const float PlinthC = 0.45f;
        private const float PlinthH = 0.4f;
        private const float DrumA = 1.05f;
        private const float DrumC = 0.33f;
        private const float DrumTop = 1.4f;
        private const float WinTop = 2.9f;
        private const float HouseA = 1.3f;
        private const float HouseC = 0.4f;
        private const float HouseH = 1.05f;
        private const float ShoulderH = 0.35f;
        private const float CrownH = 0.55f;
        private const float CrownR = 0.4f;
        private const float LeafOut = 0.9f;
        private const float LeafT = 0.05f;
        private const float LeafHalfW = 0.7199999f;
        private const float LeafH = 0.75f;
        private const float Slide = 0.75f;

        /// <summary>
        /// Keyframe description read by Builder.Pose. Numeric fields default to 0, which is the
        /// closed rest pose; the flags switch on falling or grounding of single parts.
        /// </summary>
        private sealed class Spec
        {
            public float Open;
            public int Core;
            public int Lamps;
            public float HDy;
            public float HPitch;
            public float HRoll;
            public bool CrownFree;
            public float CDx;
            public float CDy;
            public float CDz;
            public float CPitch;
            public float CYaw;
            public float CRoll;
            public bool CrownLand;
            /// <summary>
            /// NaN means no override: Pose then slides the upper leaves by Open * Slide, and the
            /// front leaf follows the others.
            /// </summary>
            public float UpperDy = float.NaN;
            public float FrontDy = float.NaN;
            public float FrontPitch;
            public bool LeafFall;
            public float LeafDx;
            public float LeafDy;
            public float LeafDz;
            public float LeafRoll;
            public float LeafYaw;
            public bool LeafLand;
            public float PipeA;
            public float PipeB;
            public bool PipeALand;
            public bool PipeBLand;
            public bool LowFall;
            public float LowDy;
            public float LowDz;
            public float LowPitch;
            public bool LowLand;

            /// <summary>
            /// Shallow copy. Every field is a value type, so edits on the copy leave the source
            /// alone. Keyframes are built as chains of copies, each changing a few fields.
            /// </summary>
            public Spec Copy()
            {
                return (Spec)MemberwiseClone();
            }
        }

        /// <summary>
        /// Single-use builder: BuildModel fills the part indexes below, which BuildClips and Pose
        /// then read.
        /// </summary>
        private sealed class Builder
        {
            private readonly CoreMachineArt art;
            private readonly Shooter98Model model = new Shooter98Model();
            /// <summary>
            /// Part indexes returned by model.AddPart, all assigned in BuildModel.
            /// </summary>
            private int basePart, coreDead, coreLit, corePulse;
            private int housing, crown, muzzle, eye, blast, smokeWin, smokeTop;
            private readonly int[] lamps = new int[4];
            private readonly int[] upper = new int[4];
            private readonly int[] lower = new int[4];
            private int pipeA, pipeB;

            public Builder(CoreMachineArt art)
            {
                this.art = art;
            }

            /// <summary>
            /// Order matters: parts must exist before clips are keyed, and the eye height and
            /// height need the Idle clip.
            /// </summary>
            public CoreChamberModel Build()
            {
                BuildModel();
                CoreMachineDef def = new CoreMachineDef
                {
                    Id = Id,
                    Model = model,
                    MuzzlePart = muzzle,
                    EyePart = eye,
                    LensPart = coreLit,
                    AimPart = housing,
                    CorePart = blast,
                    SmokeParts = new[] { smokeWin, smokeTop },
                    FireTick = 0,
                    ExplodeTick = ExplodeTick,
                    StepTicks = new int[0],
                    FootprintRadius = FootprintRadius,
                    MoveSpeed = 0f,
                };
                // Closing is kept on the chamber model, while the other clips go into the def's
                // clip slots.
                CoreChamberModel chamber = new CoreChamberModel { Def = def, CrownPart = crown };
                BuildClips(chamber);
                // Eye height is the Ty of the eye part's transform in the first Idle pose, and
                // height is the highest vertex in that pose.
                Shooter98Pose standing = def.Clip(CoreMachineAnim.Idle).PoseAtTick(0);
                def.EyeHeight = CoreMachineRig.Parts(model, standing)[eye].Ty;
                def.Height = HighestY(standing);
                return chamber;
            }

            /// <summary>
            /// Highest world Y over all vertices, using the Y row of each part's transform. Parts
            /// without a mesh add nothing, and a model with no vertices gives float.MinValue.
            /// </summary>
            private float HighestY(Shooter98Pose pose)
            {
                Shooter98Xform[] parts = CoreMachineRig.Parts(model, pose);
                float top = float.MinValue;
                for (int part = 0; part < model.PartCount; part++)
                {
                    Shooter98Mesh mesh = model.Mesh(part);
                    for (int v = 0; mesh != null && v < mesh.VertexCount; v++)
                    {
                        Shooter98Xform x = parts[part];
                        top = System.Math.Max(top, x.M10 * mesh.VX[v] + x.M11 * mesh.VY[v]
                                                 + x.M12 * mesh.VZ[v] + x.Ty);
                    }
                }
                return top;
            }

            /// <summary>
            /// Eight XZ pairs, going round a square of half-width a whose corners are cut back by
            /// c. Oct(1.35, 0.45) gives b = 0.9, with points at (±0.9, ±1.35) and (±1.35, ±0.9).
            /// </summary>
            private static float[] Oct(float a, float c)
            {
                float b = a - c;
                return new[] { -b, a, b, a, a, b, a, -b, b, -a, -b, -a, -a, -b, -a, b };
            }

            private static CoreMachinePaint Flat(byte c)
            {
                return CoreMachinePaint.Flat(c);
            }

            private int Part(string name, int parent, float x, float y, float z, Shooter98Mesh mesh)
            {
                return model.AddPart(name, parent, x, y, z, mesh);
            }

            /// <summary>
            /// k = 0 is +Z, 1 is +X, 2 is -Z and 3 is -X; any other k gives (0, 0).
            /// </summary>
            private static void Dir(int k, out float dx, out float dz)
            {
                dx = k == 1 ? 1f : k == 3 ? -1f : 0f;
                dz = k == 0 ? 1f : k == 2 ? -1f : 0f;
            }

            /// <summary>
            /// Builds the parts: a static base, two front pipes, three stacked core meshes, the
            /// housing with lamps, a crown, eight shutter leaves, and mesh-less anchor parts. Each
            /// parent is added before its children, because Part takes the parent's index.
            /// </summary>
            private void BuildModel()
            {
                CoreMachinePaint flat = CoreMachinePaint.None;
                CoreMachinePaint side = CoreMachinePaint.Tex(CoreMachineArt.Plate);
                CoreMachinePaint rust = CoreMachinePaint.Tex(CoreMachineArt.Rust);
                CoreMachinePaint hazard = CoreMachinePaint.Tex(CoreMachineArt.Hazard.Sub(0, 0, 16, 8));

                // The base mesh stacks the plinth, lower drum and window band, then adds the
                // window jambs and rear posts before it becomes the Base part.
                CoreMachineMesh foundation = new CoreMachineMesh(art);
                foundation.Frustum(0f, 0f, 0f, PlinthH, 0.93f, Oct(PlinthA, PlinthC), Flat(art.G(5)),
                    flat, new[] { hazard, hazard, hazard, hazard, hazard, hazard, hazard, hazard });
                foundation.Frustum(0f, 0f, PlinthH, DrumTop, 1f, Oct(DrumA, DrumC), Flat(art.S(1)),
                    flat, new[] { side, rust, side, rust, side, rust, side, rust });
                foundation.Frustum(0f, 0f, DrumTop, WinTop, 1f, Oct(DrumA, DrumC), flat,
                    flat, new[] { flat, side, flat, side, flat, side, flat, side });

                // For each face direction, two quads line the sides of the window, from radius 0.5
                // out to DrumA and between DrumTop and WinTop, offset sideways by LeafHalfW. (nx,
                // nz) is the face direction turned a quarter turn, and each quad's normal points
                // back toward the opening.
                for (int k = 0; k < 4; k++)
                {
                    float dx, dz;
                    Dir(k, out dx, out dz);
                    float nx = -dz, nz = dx;
                    for (int side2 = -1; side2 <= 1; side2 += 2)
                    {
                        float sx = nx * side2 * LeafHalfW, sz = nz * side2 * LeafHalfW;
                        int c = foundation.V(sx + dx * DrumA, WinTop, sz + dz * DrumA);
                        int i = foundation.V(sx + dx * 0.5f, WinTop, sz + dz * 0.5f);
                        int o = foundation.V(sx + dx * 0.5f, DrumTop, sz + dz * 0.5f);
                        int bt = foundation.V(sx + dx * DrumA, DrumTop, sz + dz * DrumA);
                        foundation.Quad(c, i, o, bt, Flat(art.G(side2 < 0 ? 3 : 5)),
                            new Dunk98Vec3(-nx * side2, 0, -nz * side2));
                    }
                }

                // Two rear corner posts; the front corners carry the pipes.
                float post = 0.93499994f;
                // The loop covers corners 1 and 2 only, both with cz = -1, placed at x = +post and
                // x = -post.
                for (int corner = 1; corner < 3; corner++)
                {
                    float cx = corner < 2 ? 1f : -1f;
                    float cz = corner == 0 || corner == 3 ? 1f : -1f;
                    foundation.PrismY(cx * post, cz * post, PlinthH, 3.1000001f, 0.11f, 4,
                        Flat(art.R(2)), Flat(art.R(4)), flat);
                }
                basePart = Part("Base", -1, 0, 0, 0, foundation.Mesh);

                CoreMachinePaint pipeFlat = Flat(art.R(2));
                CoreMachinePaint pipeDark = Flat(art.R(4));
                // Each pipe mesh starts at its own origin at y 0, so rotating the part in Pose
                // tips it about its foot, at plinth height on a front corner.
                for (int pipe = 0; pipe < 2; pipe++)
                {
                    float px = pipe == 0 ? 1f : -1f;
                    CoreMachineMesh column = new CoreMachineMesh(art);
                    column.Box(-0.078f, 0, -0.078f, 0.078f, 2.7f, 0.078f,
                        pipeFlat, pipeFlat, pipeDark, Flat(art.R(5)),
                        pipeDark, pipeDark);
                    int pivot = Part(pipe == 0 ? "PipeFR" : "PipeFL", basePart,
                        px * post, PlinthH, post, column.Mesh);
                    if (pipe == 0) pipeA = pivot; else pipeB = pivot;
                }

                CoreMachineMesh tape = new CoreMachineMesh(art);
                CoreMachinePaint coreRod = CoreMachinePaint.Tex(CoreMachineArt.CoreRodsDead);
                // Three coincident core prisms. Pose hides the lit and pulse ones according to
                // Spec.Core, so the dead one shows alone when Core is 0. The lit and pulse prisms
                // have radius 0.62 against 0.6 and are 0.02 shorter at each end.
                tape.PrismY(0, 0, DrumTop, WinTop, 0.6f, 8, coreRod, coreRod, CoreMachinePaint.None);
                coreDead = Part("CoreDead", basePart, 0, 0, 0, tape.Mesh);

                CoreMachineMesh live = new CoreMachineMesh(art);
                CoreMachinePaint coreLive = CoreMachinePaint.Tex(CoreMachineArt.CoreRodsLit);
                live.PrismY(0, 0, DrumTop + 0.02f, WinTop - 0.02f, 0.62f, 8, coreLive, coreLive, CoreMachinePaint.None);
                coreLit = Part("CoreLit", basePart, 0, 0, 0, live.Mesh);

                CoreMachineMesh flash = new CoreMachineMesh(art);
                CoreMachinePaint corePulse = CoreMachinePaint.Tex(CoreMachineArt.CoreRodsPulse);
                flash.PrismY(0, 0, DrumTop + 0.02f, WinTop - 0.02f, 0.62f, 8, corePulse, corePulse, CoreMachinePaint.None);
                this.corePulse = Part("CorePulse", basePart, 0, 0, 0, flash.Mesh);

                CoreMachineMesh house = new CoreMachineMesh(art);
                // The housing mesh is built in its own local space from y 0; the part is placed at
                // WinTop, so it sits on top of the window band.
                house.Frustum(0, 0, 0, HouseH, 1f, Oct(HouseA, HouseC),
                    flat, Flat(art.S(2)),
                    new[] { side, Flat(art.G(4)), side, Flat(art.G(4)),
                            side, Flat(art.G(4)), side, Flat(art.G(4)) });
                house.Frustum(0f, 0, HouseH, HouseH + ShoulderH, CrownH,
                    Oct(HouseA, HouseC), CoreMachinePaint.Tex(CoreMachineArt.DeckScout),
                    flat, new[] { Flat(art.G(2)), Flat(art.G(3)), Flat(art.G(2)), Flat(art.G(3)),
                                  Flat(art.G(2)), Flat(art.G(3)), Flat(art.G(2)), Flat(art.G(3)) });

                // Dead lamps on the housing first, then the lit lamps as
                // parts of their own just in front of them.
                float lampR = 1.0999999f;
                // Pass 0 paints dead lamps into the housing mesh and creates the Housing part
                // after the last corner, so all four decals are included. Pass 1 then adds the lit
                // lamps as children of that part, which therefore must already exist.
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int corner = 0; corner < 4; corner++)
                    {
                        float cx = corner < 2 ? 1f : -1f;
                        float cz = corner == 0 || corner == 3 ? 1f : -1f;
                        // Unit diagonal, 0.70710677 being 1 / sqrt 2; across is that diagonal
                        // turned a quarter turn, giving the decal's width axis.
                        float ux = cx * 0.70710677f, uz = cz * 0.70710677f;
                        Dunk98Vec3 across = new Dunk98Vec3(-uz, 0f, ux);
                        Dunk98Vec3 up = new Dunk98Vec3(0f, 1f, 0f);
                        if (pass == 0)
                        {
                            house.Decal(new Dunk98Vec3(cx * lampR, 0.52f, cz * lampR), across, up,
                                0.34f, 0.17f, CoreMachinePaint.Tex(CoreMachineArt.LampsDead));
                            if (corner == 3)
                            {
                                housing = Part("Housing", basePart, 0f, WinTop, 0f, house.Mesh);
                            }
                        }
                        else
                        {
                            CoreMachineMesh lamp = new CoreMachineMesh(art);
                            lamp.Decal(new Dunk98Vec3(0f, 0f, 0f), across, up,
                                0.34f, 0.17f, CoreMachinePaint.Tex(CoreMachineArt.Lamps));
                            // Nudged 0.003 outward along the diagonal; Pose shows lamp i only when
                            // bit i of Spec.Lamps is set.
                            lamps[corner] = Part("Lamp" + corner, housing,
                                cx * lampR + ux * 0.003f, 0.52f, cz * lampR + uz * 0.003f, lamp.Mesh);
                        }
                    }
                }

                CoreMachineMesh top = new CoreMachineMesh(art);
                float[] hex = new float[12];
                // Hexagon of radius CrownR with corners at (v + 0.5) * 60 degrees: 30, 90, 150 and
                // so on.
                for (int v = 0; v < 6; v++)
                {
                    double angle = (v + 0.5) * System.Math.PI / 3d;
                    hex[v * 2] = (float)System.Math.Sin(angle) * CrownR;
                    hex[v * 2 + 1] = (float)System.Math.Cos(angle) * CrownR;
                }
                CoreMachinePaint plateU = CoreMachinePaint.Tex(
                    CoreMachineArt.TurretBand.Sub(0, 0, 16, 16));
                CoreMachinePaint plateD = CoreMachinePaint.Tex(
                    CoreMachineArt.TurretBand.Sub(16, 0, 16, 16));
                top.Frustum(0f, 0f, 0f, CrownH, 0.85f, hex, CoreMachinePaint.Tex(CoreMachineArt.DeckScout),
                    Flat(art.S(4)), new[] { plateU, plateD, plateU, plateD, plateU, plateD });
                // The crown hangs off Base, not Housing, so housing tilt does not carry it; Pose
                // adds the housing's HDy to it unless CrownFree is set.
                crown = Part("Crown", basePart, 0f, 4.3f, 0f, top.Mesh);

                CoreMachinePaint badgeTop = CoreMachinePaint.Tex(CoreMachineArt.Emblem.Sub(0, 0, 16, 8));
                CoreMachinePaint badgeBot = CoreMachinePaint.Tex(CoreMachineArt.Emblem.Sub(0, 8, 16, 8));
                CoreMachinePaint keepOut = CoreMachinePaint.Tex(CoreMachineArt.Hazard.Sub(0, 0, 16, 4));
                // Eight leaves, an upper and a lower for each face direction; the upper spans 0 to
                // LeafH above its pivot and the lower spans LeafH below it.
                for (int k = 0; k < 4; k++)
                {
                    float dx, dz;
                    Dir(k, out dx, out dz);
                    for (int leafIndex = 0; leafIndex < 2; leafIndex++)
                    {
                        bool isUpper = leafIndex == 0;
                        // Only the upper leaf on the +X face takes the alternate paints.
                        bool frontHouse = isUpper && k == 1;
                        CoreMachinePaint shutter = CoreMachinePaint.Tex(
                            CoreMachineArt.ShutterChamber.Sub(0, isUpper ? 0 : 16, 32, 16));
                        CoreMachinePaint bright = frontHouse ? Flat(art.G(4)) : flat;
                        CoreMachinePaint pre = frontHouse ? rust : flat;
                        float y0 = isUpper ? 0f : -LeafH;
                        float y1 = isUpper ? LeafH : 0f;
                        CoreMachineMesh leaf = new CoreMachineMesh(art);
                        CoreMachinePaint bottom = isUpper ? bright : keepOut;
                        CoreMachinePaint cap = isUpper ? keepOut : bright;
                        // Leaves are 0.05 thick and wide along the face; which side gets the
                        // shutter texture depends on the sign of dz or dx.
                        if (dz != 0f)
                        {
                            leaf.Box(-LeafHalfW, y0, -0.025f, LeafHalfW, y1, 0.025f, bright, bright, bottom, cap,
                                dz > 0f ? shutter : pre, dz > 0f ? pre : shutter);
                        }
                        else
                        {
                            leaf.Box(-0.025f, y0, -LeafHalfW, 0.025f, y1, LeafHalfW,
                                dx > 0f ? shutter : pre, dx > 0f ? pre : shutter, bottom, cap, bright, bright);
                        }
                        Dunk98Vec3 across = new Dunk98Vec3(-dz, 0f, dx);
                        Dunk98Vec3 up = new Dunk98Vec3(0f, 1f, 0f);
                        // The badge decal sits on the leaf's surface, 0.025 along the face
                        // direction, centred 0.25 up on the upper leaf and 0.25 down on the lower.
                        Dunk98Vec3 at = new Dunk98Vec3(dx * 0.025f, isUpper ? 0.25f : -0.25f, dz * 0.025f);
                        leaf.Decal(at, across, up, 1f, 0.5f, isUpper ? badgeTop : badgeBot);
                        // Pivot 0.875 out from the centre at CoreY. upper[k] and lower[k] follow
                        // the Dir order, so index 0 is the +Z face.
                        int part = Part((isUpper ? "ShutterU" : "ShutterL") + k, basePart,
                            dx * 0.875f, CoreY, dz * 0.875f, leaf.Mesh);
                        if (isUpper) upper[k] = part; else lower[k] = part;
                    }
                }

                // Mesh-less anchor parts for the def: muzzle and eye at core height, 0.62 forward;
                // blast at the core centre; smoke points at the window and, through Housing, above
                // the housing so that point moves with it.
                muzzle = Part("Muzzle", basePart, 0, CoreY, 0.62f, null);
                eye = Part("Eye", basePart, 0, CoreY, 0.62f, null);
                blast = Part("Blast", basePart, 0, CoreY, 0f, null);
                smokeWin = Part("SmokeWindow", basePart, 0, 1.9f, 1.05f, null);
                smokeTop = Part("SmokeTop", housing, 0, 1.4f, 0f, null);
            }

            /// <summary>
            /// Turns a Spec into a pose. Leaf slides, lamp visibility and core visibility are
            /// applied every time; the fall fields apply only when their flag is set. Ground runs
            /// last, so it sees the final offsets.
            /// </summary>
            private Shooter98Pose Pose(CoreChamber.Spec s)
            {
                Shooter98Pose p = model.NewPose();
                p.Set(housing, s.HPitch, 0, s.HRoll).Offset(housing, 0, s.HDy, 0);
                // The crown's Y offset is CDy plus HDy unless CrownFree is set; for reel that
                // gives 0.12 + 0.05 = 0.17.
                p.Set(crown, s.CPitch, s.CYaw, s.CRoll).Offset(crown, s.CDx, s.CDy + (s.CrownFree ? 0f : s.HDy), s.CDz);
                // Without UpperDy, Open 1 raises the upper leaves 0.75 and drops the lower ones
                // 0.75; Open 1.06 in the Opening clip overshoots to 0.795.
                float dy = float.IsNaN(s.UpperDy) ? s.Open * Slide : s.UpperDy;
                for (int i = 0; i < 4; i++)
                {
                    // Index 0, the +Z leaf, takes FrontDy when it is set.
                    p.Offset(upper[i], 0, i == 0 && !float.IsNaN(s.FrontDy) ? s.FrontDy : dy, 0);
                    p.Offset(lower[i], 0, -s.Open * Slide, 0);
                    p.Hide(lamps[i], (s.Lamps & (1 << i)) == 0);
                }
                p.Set(upper[0], s.FrontPitch, 0, 0);
                // The falling leaf is upper[1], the +X leaf.
                if (s.LeafFall)
                {
                    p.Set(upper[1], 0, s.LeafYaw, s.LeafRoll).Offset(upper[1], s.LeafDx, s.LeafDy, s.LeafDz);
                }
                // Opposite signs, because the two pipes stand on opposite sides and roll as mirror
                // images.
                p.Set(pipeA, 0, 0, -s.PipeA);
                p.Set(pipeB, 0, 0, s.PipeB);
                // The lower front leaf keeps its open slide and adds LowDy and LowDz on top.
                if (s.LowFall)
                {
                    p.Set(lower[0], s.LowPitch, 0, 0).Offset(lower[0], 0, -s.Open * Slide + s.LowDy, s.LowDz);
                }
                // Core 0 shows only the dead prism, 1 adds the lit one, and 2 adds the pulse one.
                p.Hide(coreLit, !(s.Core == 1));
                p.Hide(corePulse, !(s.Core == 2));
                Ground(p, crown, s.CrownLand);
                Ground(p, upper[1], s.LeafLand);
                Ground(p, pipeA, s.PipeALand);
                Ground(p, pipeB, s.PipeBLand);
                Ground(p, lower[0], s.LowLand);
                return p;
            }

            /// <summary>
            /// Keeps a part's lowest point from going below the floor; with land set, the part is
            /// moved down or up so it rests exactly on y 0. A lowest point of -0.3 is raised 0.3,
            /// and with land a lowest point of 0.8 drops 0.8.
            /// </summary>
            private void Ground(Shooter98Pose p, int part, bool land)
            {
                float low = CoreMachineRig.LowestY(model, p, part);
                if (land || low < 0f) p.OffsetY[part] -= low;
            }

            /// <summary>
            /// Every key gets the same hold value.
            /// </summary>
            private Shooter98Clip Keys(string name, bool loop, CoreChamber.Spec[] keys, int hold = 1)
            {
                Shooter98Clip clip = new Shooter98Clip(name, loop);
                for (int i = 0; i < keys.Length; i++) clip.Key(Pose(keys[i]), hold);
                return clip;
            }

            /// <summary>
            /// Idle, Open, Opening, Fire, Hit and Destroyed go into def.Clips slots 0 to 5 in that
            /// order; Closing is stored on the chamber model.
            /// </summary>
            private void BuildClips(CoreChamberModel m)
            {
                CoreMachineDef def = m.Def;
                CoreChamber.Spec closed = new CoreChamber.Spec();

                // Idle lights one lamp per key, bit i for key i: four keys, each held 4, looping.
                CoreChamber.Spec[] lampKeys = new CoreChamber.Spec[4];
                for (int i = 0; i < 4; i++)
                {
                    lampKeys[i] = closed.Copy();
                    lampKeys[i].Lamps = 1 << i;
                }
                def.Clips[0] = Keys("Idle", true, lampKeys, 4);

                // Lamps 15 sets all four bits.
                CoreChamber.Spec open = closed.Copy();
                open.Open = 1f;
                open.Core = 1;
                open.Lamps = 15;
                CoreChamber.Spec sweep = open.Copy();
                sweep.Core = 2;
                sweep.Lamps = 0;
                // Open alternates a lit core with all lamps on and a pulsing core with none, each
                // key held 2.
                def.Clips[1] = Keys("Open", true, new[] { open, sweep }, 2);

                // Leaf openings per key, overshooting to 1.06 before settling at 1.
                float[] o = { 0f, .15f, .5f, .85f, 1.06f, 1f };
                CoreChamber.Spec[] opening = new CoreChamber.Spec[o.Length];
                for (int i = 0; i < o.Length; i++)
                {
                    opening[i] = open.Copy();
                    opening[i].Open = o[i];
                    // Core off on the first key, then 1 + (i & 1): pulse on odd keys, lit on even
                    // ones.
                    opening[i].Core = i == 0 ? 0 : 1 + (i & 1);
                }
                // A small drop of the housing on the first key only.
                opening[0].HDy = -.015f;
                def.Clips[2] = Keys("Opening", false, opening);

                // Closing mirrors Opening: the core stays lit or pulsing while any opening remains
                // and goes dark at 0.
                float[] ctl = { 1f, .85f, .5f, .15f, 0f, 0f };
                CoreChamber.Spec[] closing = new CoreChamber.Spec[ctl.Length];
                for (int i = 0; i < ctl.Length; i++)
                {
                    closing[i] = open.Copy();
                    closing[i].Open = ctl[i];
                    closing[i].Core = ctl[i] > 0 ? 1 + (i & 1) : 0;
                }
                closing[4].HDy = 0.02f;
                // Only the last key turns the lamps off.
                closing[5].Lamps = 0;
                m.Closing = Keys("Closing", false, closing);

                // Fire: the leaves kick to 1.04 with a slight housing rise, then a pulse key, two
                // plain open keys, and two keys of the dark sweep pose.
                CoreChamber.Spec fire1 = open.Copy();
                fire1.Open = 1.04f;
                fire1.HDy = 0.02f;
                CoreChamber.Spec fire2 = open.Copy();
                fire2.Core = 2;
                fire2.HDy = 0.01f;
                fire2.Lamps = 0;
                CoreChamber.Spec bang = open.Copy();
                CoreChamber.Spec dark = sweep.Copy();
                def.Clips[3] = Keys("Fire", false,
                    new[] { fire1, fire2, bang, bang, dark, dark }, 1);

                // Hit: the housing rolls to 1.2, swings to -0.8 with the pulse core, eases to 0.4,
                // then ends on two keys of the plain open pose.
                CoreChamber.Spec away = open.Copy();
                away.Core = 0;
                away.Lamps = 0;
                away.HRoll = 1.2f;
                away.HDy = -0.01f;
                CoreChamber.Spec jolt = open.Copy();
                jolt.Core = 2;
                jolt.Lamps = 0;
                jolt.HRoll = -0.8f;
                CoreChamber.Spec back = away.Copy();
                back.HRoll = 0.4f;
                def.Clips[4] = Keys("Hit", false, new[] { away, jolt, back, open, open }, 1);
                def.Clips[5] = BuildDestroyed(open);
            }

            // The housing reels, the crown flies off and lands, the front
            // upper leaf falls, then the pipes and the lower leaf topple and
            // the housing slumps into the wreck.
            private Shooter98Clip BuildDestroyed(CoreChamber.Spec open)
            {
                // Each key copies an earlier one and changes a few fields, so unchanged values,
                // including any land flag already set, carry forward down the chain.
                CoreChamber.Spec burst = open.Copy();
                burst.Core = 2;
                burst.HDy = 0.03f;
                burst.HRoll = 1.5f;

                CoreChamber.Spec struck = open.Copy();
                struck.Core = 0;
                struck.Lamps = 0;
                struck.HDy = -0.01f;
                struck.HRoll = -2f;
                struck.HPitch = 1f;
                struck.PipeA = 3f;

                CoreChamber.Spec reel = struck.Copy();
                reel.HDy = 0.05f;
                reel.HRoll = 3f;
                reel.HPitch = -2f;
                reel.CDy = 0.12f;
                reel.CRoll = 6f;
                reel.PipeA = 1f;

                CoreChamber.Spec lift = struck.Copy();
                lift.HDy = 0.1f;
                lift.HPitch = -5f;
                lift.HRoll = 4f;
                lift.CrownFree = true;
                lift.CDx = -0.25f;
                lift.CDy = 0.6f;
                lift.CPitch = -10f;
                lift.CRoll = 25f;

                CoreChamber.Spec crownOff = lift.Copy();
                crownOff.HDy = 0.02f;
                crownOff.HPitch = -4f;
                crownOff.HRoll = 3f;
                crownOff.CDx = -0.7f;
                crownOff.CDy = 1f;
                crownOff.CRoll = 50f;
                crownOff.CPitch = -15f;
                crownOff.LeafFall = true;
                crownOff.LeafDx = 0.15f;
                crownOff.LeafRoll = -30f;
                crownOff.UpperDy = 0.6f;

                CoreChamber.Spec crownFly = crownOff.Copy();
                crownFly.HDy = -0.04f;
                crownFly.HPitch = -3f;
                crownFly.HRoll = 3f;
                crownFly.CDx = -1.3f;
                crownFly.CDy = 0.4f;
                crownFly.CDz = 0.2f;
                crownFly.CRoll = 80f;
                crownFly.LeafDx = 0.35f;
                crownFly.LeafDy = -0.9f;
                crownFly.LeafRoll = -65f;
                crownFly.UpperDy = 0.45f;

                CoreChamber.Spec crownDown = crownFly.Copy();
                crownDown.HDy = -0.02f;
                crownDown.HPitch = -3f;
                crownDown.HRoll = 2f;
                crownDown.CDx = -1.85f;
                crownDown.CDz = 0.4f;
                crownDown.CRoll = 90f;
                // From here on the crown is grounded on every later key, since each copies this
                // flag.
                crownDown.CrownLand = true;
                crownDown.LeafDx = 0.55f;
                crownDown.LeafDy = -2.15f;
                crownDown.LeafDz = 0.1f;
                crownDown.LeafRoll = -90f;
                crownDown.LeafYaw = 10f;
                crownDown.LeafLand = true;
                crownDown.UpperDy = 0.4f;

                CoreChamber.Spec settle = crownDown.Copy();
                settle.CYaw = 8f;
                settle.HRoll = 2.5f;

                CoreChamber.Spec pipeTip = settle.Copy();
                pipeTip.PipeA = 14f;
                pipeTip.HRoll = 3.5f;

                CoreChamber.Spec pipeFall = pipeTip.Copy();
                pipeFall.PipeA = 42f;
                pipeFall.LowFall = true;
                pipeFall.LowDz = 0.55f;
                pipeFall.LowDy = 0.35f;
                pipeFall.LowPitch = -30f;

                CoreChamber.Spec lowTip = pipeFall.Copy();
                lowTip.PipeA = 74f;
                lowTip.LowDz = 1.35f;
                lowTip.LowDy = 0.15f;
                lowTip.LowPitch = -68f;

                CoreChamber.Spec lowDown = lowTip.Copy();
                lowDown.PipeA = 90f;
                lowDown.PipeALand = true;
                lowDown.LowDz = 1.95f;
                lowDown.LowPitch = -90f;
                lowDown.LowLand = true;

                CoreChamber.Spec bounce = lowDown.Copy();
                bounce.PipeA = 86f;
                bounce.LowPitch = -84f;

                // still returns to lowDown, undoing bounce's pipe and leaf angles.
                CoreChamber.Spec still = lowDown.Copy();

                CoreChamber.Spec sag = still.Copy();
                sag.PipeB = 9f;
                sag.HRoll = 5f;
                sag.HPitch = -4f;

                CoreChamber.Spec lean = sag.Copy();
                lean.HDy = 0.14f;
                lean.HPitch = -6f;
                lean.HRoll = 7f;
                lean.PipeB = 30f;
                lean.UpperDy = 0.55f;

                CoreChamber.Spec slump = lean.Copy();
                slump.HDy = -0.35f;
                slump.HPitch = -11f;
                slump.HRoll = 9f;
                slump.PipeB = 62f;

                CoreChamber.Spec collapse = slump.Copy();
                collapse.HDy = -0.62f;
                collapse.HPitch = -15f;
                collapse.HRoll = 13f;
                collapse.PipeB = 90f;
                collapse.PipeBLand = true;
                collapse.UpperDy = 0.25f;
                collapse.FrontDy = 0f;
                collapse.FrontPitch = 6f;

                CoreChamber.Spec rock = collapse.Copy();
                rock.HDy = -0.52f;
                rock.HRoll = 11f;
                rock.PipeB = 86f;

                // rest copies collapse, not rock, then changes HDy, UpperDy and FrontDy.
                CoreChamber.Spec rest = collapse.Copy();
                rest.HDy = -0.6f;
                rest.HPitch = -15f;
                rest.HRoll = 13f;
                rest.PipeB = 90f;
                rest.UpperDy = 0.45f;
                rest.FrontDy = 0.5f;

                // Key holds: struck and settle 2, rest 5, all others 1.
                return new Shooter98Clip("Destroyed", false)
                    .Key(Pose(burst), 1)
                    .Key(Pose(struck), 2)
                    .Key(Pose(reel), 1)
                    .Key(Pose(lift), 1)
                    .Key(Pose(crownOff), 1)
                    .Key(Pose(crownFly), 1)
                    .Key(Pose(crownDown), 1)
                    .Key(Pose(settle), 2)
                    .Key(Pose(pipeTip), 1)
                    .Key(Pose(pipeFall), 1)
                    .Key(Pose(lowTip), 1)
                    .Key(Pose(lowDown), 1)
                    .Key(Pose(bounce), 1)
                    .Key(Pose(still), 1)
                    .Key(Pose(sag), 1)
                    .Key(Pose(lean), 1)
                    .Key(Pose(slump), 1)
                    .Key(Pose(collapse), 1)
                    .Key(Pose(rock), 1)
                    .Key(Pose(rest), 5);
            }
        }
    }
}
