/*
 * Turns the shooter engine's AI and weapon table into the three Flaw House enemies. Setup widens
 * the sim's weapon table and writes the enemy weapons after the player's slots. It then enables
 * the AI and hands it one prebuilt profile per enemy kind for the chosen skill, and Skill later
 * reads the skill back by matching those same profile objects. Skill scales enemy damage through
 * DamagePercent and reaction and rest times through PacePercent. Penitent and Warden run
 * WindupThink, the gate runs FlawEnemyGate.Think, and AfterStep turns gate death events into the
 * level's goal flag.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>AI for the three Flaw House enemies, sharing the engine's one weapon pipeline with the player's guns.</summary>
    public static class FlawBrains
    {
        /// <summary>
        /// Enemy kind ids index Profiles and the AI's profile list directly; 0 has no profile, and
        /// KindCount is one past the last kind.
        /// </summary>
        public const int KindPenitent = 1;
        public const int KindWarden = 2;
        public const int KindGate = 3;
        public const int KindCount = 4;
        /// <summary>
        /// Team ids act as bit positions: HostileTeams = 1 &lt;&lt; TeamPlayer gives the mask 2.
        /// </summary>
        public const int TeamPlayer = 1;
        public const int TeamEnemies = 2;
        public const int PlayerWeaponCount = 3;
        /// <summary>
        /// Enemy weapon slots start at PlayerWeaponCount, so slots 0..2 stay the player's, and
        /// WeaponCount is the minimum table length Setup guarantees.
        /// </summary>
        public const int PenitentBolt = 3;
        public const int WardenShards = 4;
        public const int GateBolts = 5;
        public const int WeaponCount = 6;
        public const int FxPenitentBolt = 11;
        public const int FxWardenShards = 12;
        public const int FxGateBolts = 13;

        /// <summary>Easy / Normal / Hard. Taken in <see cref="Setup"/> and read back in <see cref="Skill"/>.</summary>
        public const int SkillEasy = 0;
        public const int SkillNormal = 1;
        public const int SkillHard = 2;

        /// <summary>Goal flag applied when the gate dies.</summary>
        public const int GoalFlag = 1;

        public const int GoalCounter = 6;

        public const int PenitentWindup = 14;
        public const int WardenWindup = 16;
        public const int GateWindup = 21;
        public const int EnemyFlags = 14;

        /// <summary>
        /// Out-of-range skills snap to the nearest end: -1 becomes Easy and 5 becomes Hard.
        /// </summary>
        public static int ClampSkill(int skill) { return Math.Max(SkillEasy, Math.Min(SkillHard, skill)); }

        /// <summary>Adds the three enemy weapons, takes the AI over and gives it the enemy profiles.</summary>
        public static Shooter98Ai Setup(Shooter98Sim sim, int skill)
        {
            skill = ClampSkill(skill);
            // A null weapon list is treated as empty. The new table is at least WeaponCount long
            // so slots 3..5 exist, and every old entry is copied across first.
            var defs = sim.Weapons ?? new Shooter98WeaponDef[0];
            var table = new Shooter98WeaponDef[Math.Max(WeaponCount, defs.Length)];
            Array.Copy(defs, table, Math.Min(defs.Length, table.Length));
            // Fill then overwrites slots 3..5, replacing whatever the old table held there; player
            // slots and any entries past 5 keep their copied values.
            Fill(table, skill);
            sim.Weapons = table;
            var ai = sim.EnableAi();
            // One profile per enemy kind.
            for (var kind = KindPenitent; kind < KindCount; kind++) ai.SetProfile(kind, Profiles[kind][skill]);
            return ai;
        }

        /// <summary>Recovers the player's pick. Profiles are shared and locally constant, so identity is enough;
        /// defaults to Normal when unset.</summary>
        public static int Skill(Shooter98Sim sim)
        {
            var ai = sim.Ai;
            // Only the gate slot is checked, because Setup assigns every kind from the same skill
            // row. An AI without that slot, or holding a profile that is not one of Profiles,
            // reads as Normal.
            if (ai != null && KindGate < ai.Profiles.Length)
                for (var skill = SkillEasy; skill <= SkillHard; skill++)
                    if (ReferenceEquals(ai.Profiles[KindGate], Profiles[KindGate][skill])) return skill;
            return SkillNormal;
        }

        /// <summary>The tuned profile for an enemy kind, or null for an unknown kind.</summary>
        public static Shooter98AiProfile Profile(int kind, int skill)
        {
            // Kind 0 and any kind at or past KindCount give null; skill is clamped, so any int is
            // accepted.
            return kind <= 0 || kind >= KindCount ? null : Profiles[kind][ClampSkill(skill)];
        }

        /// <summary>Writes the three enemy weapons into the table, their damage scaled by the skill.</summary>
        public static void Fill(Shooter98WeaponDef[] table, int skill)
        {
            // The table needs at least WeaponCount entries. Damage uses integer percent with
            // truncation: the Penitent bolt's base 8 gives 4 on Easy (480/100), 8 on Normal and 11
            // on Hard (1120/100).
            var damage = DamagePercent[ClampSkill(skill)];
            table[PenitentBolt] = new Shooter98WeaponDef
            {
                Projectile = true,
                AmmoType = -1,
                AmmoPerShot = 0,
                CooldownTicks = 30,
                Pellets = 1,
                Spread = 0.02f,
                Damage = 8 * damage / 100,
                DamageRandom = 6 * damage / 100,
                Range = 40f,
                ProjectileSpeed = 11f,
                ProjectileRadius = 0.22f,
                ProjectileLifeTicks = 140,
                Knockback = 0.02f,
                Fx = FxPenitentBolt,
            };
            // The Warden trades range for volume: six pellets per shot, and on Easy each pellet's
            // base 3 drops to 1 (180/100).
            table[WardenShards] = new Shooter98WeaponDef
            {
                Projectile = true,
                AmmoType = -1,
                AmmoPerShot = 0,
                CooldownTicks = 20,
                Pellets = 6,
                Spread = 0.11f,
                Damage = 3 * damage / 100,
                DamageRandom = 3 * damage / 100,
                Range = 16f,
                ProjectileSpeed = 26f,
                ProjectileRadius = 0.1f,
                ProjectileLifeTicks = 20,
                Knockback = 0.02f,
                Fx = FxWardenShards,
            };
            // The gate weapon has the shortest cooldown of the three, 9 ticks against 20 and 30,
            // plus the longest range and projectile life.
            table[GateBolts] = new Shooter98WeaponDef
            {
                Projectile = true,
                AmmoType = -1,
                AmmoPerShot = 0,
                CooldownTicks = 9,
                Pellets = 2,
                Spread = 0.16f,
                Damage = 6 * damage / 100,
                DamageRandom = 5 * damage / 100,
                Range = 48f,
                ProjectileSpeed = 9f,
                ProjectileRadius = 0.3f,
                ProjectileLifeTicks = 210,
                Knockback = 0.03f,
                Fx = FxGateBolts,
            };
        }

        /// <summary>60% / 100% / 140% enemy weapon damage.</summary>
        public static readonly int[] DamagePercent = { 60, 100, 140 };

        /// <summary>75% / 100% / 125% gate health.</summary>
        public static readonly int[] GateHealthPercent = { 75, 100, 125 };

        /// <summary>Reaction and rest time, longer is slower: 150% / 100% / 70%.</summary>
        public static readonly int[] PacePercent = { 150, 100, 70 };

        /// <summary>
        /// Static initialisers run in text order, and NewProfile reads these hooks and PacePercent
        /// while Profiles is built. Both are declared above Profiles; moving either below it would
        /// hand NewProfile a null hook or a null PacePercent.
        /// </summary>
        private static readonly Shooter98ActorThink WindupThinkHook = WindupThink;
        private static readonly Shooter98ActorThink GateThinkHook = FlawEnemyGate.Think;

        /// <summary>
        /// Built once as Profiles[kind][skill], with a null row at index 0 so kinds index it
        /// directly. Setup passes these same objects to the AI, and Skill compares against them by
        /// reference.
        /// </summary>
        private static readonly Shooter98AiProfile[][] Profiles =
        {
            null,
            new[] { NewProfile(KindPenitent, SkillEasy), NewProfile(KindPenitent, SkillNormal), NewProfile(KindPenitent, SkillHard) },
            new[] { NewProfile(KindWarden, SkillEasy), NewProfile(KindWarden, SkillNormal), NewProfile(KindWarden, SkillHard) },
            new[] { NewProfile(KindGate, SkillEasy), NewProfile(KindGate, SkillNormal), NewProfile(KindGate, SkillHard) },
        };

        /// <summary>Builds one enemy kind's profile at a skill, scaling reaction and rest times by its pace.</summary>
        private static Shooter98AiProfile NewProfile(int kind, int skill)
        {
            // Indexed without clamping, so skill must be 0..2; the initialiser above only passes
            // the skill constants.
            var pace = PacePercent[skill];
            Shooter98AiProfile profile;
            switch (kind)
            {
                case KindPenitent:
                    profile = new Shooter98AiProfile
                    {
                        Think = WindupThinkHook,
                        HostileTeams = 1 << TeamPlayer,
                        SightRange = 30f,
                        FovCos = 0f,
                        NearSense = 2.5f,
                        HearRange = 26f,
                        ReactionTicks = 12, ReactionRandom = 12,
                        Weapon = PenitentBolt,
                        AttackRange = 24f,
                        AttackChance = 110,
                        AttackHoldTicks = 15,
                        WindupTicks = PenitentWindup,
                        AttackRecoverTicks = 14,
                        AttackPause = 30, AttackPauseRandom = 40,
                        PainChance = 600,
                        PainTicks = 10,
                        ChaseForward = 1000,
                        HoldDistance = 5f,
                        StrafeChance = 20,
                        StrafeTicks = 20,
                        StrafeSpeed = 550,
                    };
                    break;
                case KindWarden:
                    profile = new Shooter98AiProfile
                    {
                        Think = WindupThinkHook,
                        HostileTeams = 1 << TeamPlayer,
                        SightRange = 30f,
                        FovCos = 0.3f,
                        NearSense = 3f,
                        HearRange = 24f,
                        ReactionTicks = 18, ReactionRandom = 16,
                        Weapon = WardenShards,
                        AttackRange = 11f,
                        AttackChance = 160,
                        AttackHoldTicks = 17,
                        WindupTicks = WardenWindup,
                        AttackRecoverTicks = 18,
                        AttackPause = 28, AttackPauseRandom = 30,
                        PainChance = 160,
                        PainTicks = 8,
                        ChaseForward = 1000,
                        HoldDistance = 3.5f,
                    };
                    break;
                default:
                    // Any kind other than Penitent or Warden gets the gate profile: stationary,
                    // with zero reaction time and no windup or pain settings.
                    profile = new Shooter98AiProfile
                    {
                        Think = GateThinkHook,
                        HostileTeams = 1 << TeamPlayer,
                        SightRange = 40f,
                        FovCos = -1f,
                        NearSense = 3f,
                        HearRange = 18f,
                        ReactionTicks = 0, ReactionRandom = 0,
                        Weapon = GateBolts,
                        AttackRange = 40f,
                        AttackPause = 90, AttackPauseRandom = 50,
                        Stationary = true,
                    };
                    break;
            }
            // Integer percent scaling truncates: a Penitent's ReactionTicks of 12 becomes 18 on
            // Easy (150%) and 8 on Hard (840/100). The gate's zero reaction stays zero at every
            // skill.
            profile.ReactionTicks = profile.ReactionTicks * pace / 100;
            profile.ReactionRandom = profile.ReactionRandom * pace / 100;
            profile.AttackPause = profile.AttackPause * pace / 100;
            profile.AttackPauseRandom = profile.AttackPauseRandom * pace / 100;
            return profile;
        }

        /// <summary>The windup hook (<see cref="Shooter98ActorThink"/>): runs the core AI, then counts the ticks
        /// the actor has spent attacking in <c>AiB</c>, resetting it in any other state.</summary>
        private static void WindupThink(Shooter98Sim sim, Shooter98Actor actor)
        {
            var ai = sim.Ai;
            // Relies on the AI being enabled and having a profile at the actor's kind, as Setup
            // arranges.
            var profile = ai.Profiles[actor.Kind];
            ai.Run(actor, profile);
            // AiB restarts at 0 whenever the state is not 3 and grows by one per tick while it
            // stays 3, so it measures only the current unbroken stretch.
            if (actor.AiState != 3) actor.AiB = 0;
            else actor.AiB += 1;
        }

        /// <summary>The level hook: the gate's death applies the goal flag.</summary>
        public static void AfterStep(Shooter98Sim sim, FlawLevelDef def)
        {
            var events = sim.Events;
            // Scans every event in sim.Events; each Death whose Arg equals KindGate applies the
            // flag with the dying actor, so two such events apply it twice.
            for (var index = 0; index < events.Count; index += 1)
            {
                if (events.Items[index].Kind != Shooter98EventKind.Death || events.Items[index].Arg != KindGate) continue;
                def.ApplyGoalFlag(sim, GoalFlag, events.Items[index].Actor);
            }
        }
    }
}
