using System;

namespace InternetCafeIdle {
  /// <summary>
  /// The brains for Part Way's three enemy types.
  ///
  /// Hill-thing and patroller ride the engine's generic attack driver, so
  /// they are configuration, not code: hostile teams, detection, the windup
  /// before a hit and the pause between attacks. The sample's duel is its
  /// own behaviour, driven as an actor think behind its profile.
  /// </summary>
  public static class PartWayBrains {
    public const int TeamPlayer = 1;
    public const int TeamEnemies = 2;
    public const int SkillEasy = 0, SkillNormal = 1, SkillHard = 2;

    public const int KindHillThing = 1, KindPatroller = 2, KindSample = 3, KindSampleBlock = 4;

    // The actor weapon slots: the player's weapons first, then one slot per
    // enemy attack.
    public const int PlayerWeaponSlots = 4;
    public const int Hill = 4, Stun = 5, Arc = 6, WeaponCount = 7;

    // The effect ids the enemy weapons carry.
    public const int FxGlob = 11, FxStun = 12, FxArc = 13;

    // The level counter the sample counts toward.
    public const int SampleCounter = 0;

    public const int Flags = 30;

    // Sample walk modes.
    public const int PhaseDormant = 0, PhaseWake = 1;

    // Sample states and their lengths in ticks: wake, charge, volley.
    public const int PhaseCharge = 6, PhaseVolley = 7, PhaseRest = 8;
    public const int SampleWake = 30, SampleCharge = 21, SampleVolley = 21;

    /// <summary>The shared per-enemy constants the art and game code read.</summary>
    public static PartWayEnemyStats Stats(int enemy) {
      return enemy >= 0 && enemy < Table.Length ? Table[enemy] : null;
    }

    /// <summary>The same row picked by actor kind.</summary>
    public static PartWayEnemyStats StatsOfKind(int kind) {
      // Relies on Table rows being ordered by kind from KindHillThing, so kind 2 maps to row 1.
      // KindSampleBlock gives row 3, which is out of range and returns null.
      int e = kind - KindHillThing;
      return e >= 0 && e < Table.Length && Table[e].Kind == kind ? Table[e] : null;
    }

    static int ClampSkill(int skill) {
      return Math.Max(SkillEasy, Math.Min(SkillHard, skill));
    }

    /// <summary>The three enemy registrations for a new mission.</summary>
    public static Shooter98GameEnemyKind[] EnemyKinds() {
      // The order must match Table, because row i gets spawns[i].
      Shooter98GameSpawnFn[] spawns = { SpawnHillThing, SpawnPatroller, SpawnSample };
      var kinds = new Shooter98GameEnemyKind[Table.Length];
      for (int i = 0; i < Table.Length; i++) {
        string snd = "partway_" + Table[i].Id;
        kinds[i] = new Shooter98GameEnemyKind {
          Kind = Table[i].Kind, Id = Table[i].Id, Spawn = spawns[i],
          FinalTarget = Table[i].FinalTarget,
          FireSound = snd + "_fire", PainSound = snd + "_pain",
          DeathSound = snd + "_death", WakeSound = snd + "_wake",
        };
      }
      return kinds;
    }

    /// <summary>Install the brains on a ready sim (weapons and profiles at
    /// the given skill).</summary>
    public static Shooter98Ai Setup(Shooter98Sim sim, int skill = SkillNormal) {
      skill = ClampSkill(skill);
      var all = new Shooter98WeaponDef[WeaponCount];
      Shooter98WeaponDef[] cur = sim.Weapons;
      // Only the player's first PlayerWeaponSlots entries are kept, and the enemy slots are always
      // rebuilt. A null or short sim.Weapons leaves the missing player slots null.
      for (int i = 0; cur != null && i < cur.Length && i < PlayerWeaponSlots; i++) all[i] = cur[i];
      Weapons(skill, all);
      sim.Weapons = all;
      Shooter98Ai ai = sim.Ai ?? sim.EnableAi();
      ai.SetProfile(KindHillThing, Profile(KindHillThing, skill));
      ai.SetProfile(KindPatroller, Profile(KindPatroller, skill));
      // This stores the shared per-skill instance, not a copy, because Skill(sim) recovers the
      // skill by reference identity.
      ai.SetProfile(KindSample, SampleProfiles[skill]);
      return ai;
    }

    /// <summary>The three enemy weapon slots, their damage scaled by the
    /// skill's damage percent.</summary>
    public static void Weapons(int skill, Shooter98WeaponDef[] all) {
      // Integer division truncates: at easy the glob deals 6*60/100 = 3 and the stun 2*60/100 = 1.
      // At hard the glob deals 6*140/100 = 8.
      int pct = DamagePercent[ClampSkill(skill)];
      // Glob: a slow projectile.
      all[Hill] = new Shooter98WeaponDef {
        Projectile = true, AmmoType = -1, AmmoPerShot = 0,
        CooldownTicks = 30, Pellets = 1, Spread = 0.02f,
        Damage = 6 * pct / 100, DamageRandom = 5 * pct / 100,
        Range = 30, ProjectileSpeed = 12f, ProjectileRadius = 0.18f,
        ProjectileLifeTicks = 105, Knockback = 0.02f, Fx = FxGlob,
      };
      // Stun blast: hitscan.
      all[Stun] = new Shooter98WeaponDef {
        Projectile = false, AmmoType = -1, AmmoPerShot = 0,
        CooldownTicks = 5, Pellets = 1, Spread = 0.045f,
        Damage = 2 * pct / 100, DamageRandom = 3 * pct / 100,
        Range = 28, Knockback = 0.005f, Fx = FxStun,
      };
      // Arc: a projectile with splash damage.
      all[Arc] = new Shooter98WeaponDef {
        Projectile = true, AmmoType = -1, AmmoPerShot = 0,
        CooldownTicks = 7, Pellets = 1, Spread = 0.03f,
        Damage = 7 * pct / 100, DamageRandom = 5 * pct / 100,
        Range = 40, ProjectileSpeed = 11f, ProjectileRadius = 0.25f,
        ProjectileLifeTicks = 120, SplashDamage = 6 * pct / 100,
        SplashRadius = 1.2f, SelfSplash = false, Knockback = 0.03f, Fx = FxArc,
      };
    }

    /// <summary>The generic driver's profile for a hill-thing or a patroller
    /// at a skill, or the sample's duel profile. Reaction and pause times
    /// scale with the skill's reaction percent.</summary>
    public static Shooter98AiProfile Profile(int kind, int skill = SkillNormal) {
      Shooter98AiProfile p;
      switch (kind) {
        case KindHillThing: p = new Shooter98AiProfile {
          HostileTeams = TeamEnemies,
          SightRange = 28, FovCos = 0, NearSense = 2.5f,
          HearRange = 24,
          ReactionTicks = 12,
          ReactionRandom = 14,
          Weapon = Hill, AttackRange = 16,
          AttackChance = 120,
          AttackHoldTicks = Table[0].Windup + 2,
          WindupTicks = Table[0].Windup,
          AttackRecoverTicks = 14,
          AttackPause = 30, AttackPauseRandom = 35,
          PainChance = 650, PainTicks = 9, ChaseForward = 1000, HoldDistance = 2.5f,
        };
          break;
        case KindPatroller: p = new Shooter98AiProfile {
          HostileTeams = TeamEnemies,
          SightRange = 32, FovCos = 0.3f, NearSense = 3,
          HearRange = 28,
          ReactionTicks = 10,
          ReactionRandom = 12,
          Weapon = Stun, AttackRange = 20,
          AttackChance = 140,
          AttackHoldTicks = Table[1].Windup + 15,
          WindupTicks = Table[1].Windup,
          AttackRecoverTicks = 10,
          AttackPause = 25, AttackPauseRandom = 30,
          PainChance = 220, PainTicks = 6, ChaseForward = 1000, HoldDistance = 5,
          // The combat strafe.
          StrafeChance = 18, StrafeTicks = 14,
          StrafeSpeed = 700,
        };
          break;
        // The sample's profile is returned shared and is never scaled by ReactionPercent, because
        // its think ignores those timings.
        case KindSample: return SampleProfiles[ClampSkill(skill)];
        default: return null;
      }
      // Example: hill-thing ReactionTicks 12 becomes 18 at easy and 12*70/100 = 8 at hard.
      // AttackPause 30 becomes 21 at hard.
      int pct = ReactionPercent[ClampSkill(skill)];
      p.ReactionTicks = p.ReactionTicks * pct / 100;
      p.ReactionRandom = p.ReactionRandom * pct / 100;
      p.AttackPause = p.AttackPause * pct / 100;
      p.AttackPauseRandom = p.AttackPauseRandom * pct / 100;
      return p;
    }

    /// <summary>
    /// Each call builds a separate instance with identical settings, so that only reference
    /// identity tells the skills apart.
    /// </summary>
    private static Shooter98AiProfile NewSampleProfile() {
      return new Shooter98AiProfile {
        Think = SampleThinkHook, HostileTeams = TeamEnemies,
        SightRange = 18, FovCos = -1, NearSense = 4,
        HearRange = 18,
        Weapon = Arc, AttackRange = 30, Stationary = true,
      };
    }

    /* ---------- sample ---------- */

    /// <summary>Enemy weapon damage in percent, per skill.</summary>
    public static readonly int[] DamagePercent = { 60, 100, 140 };
    /// <summary>The sample's health in percent, per skill.</summary>
    public static readonly int[] FinalHealthPercent = { 75, 100, 125 };
    /// <summary>Reaction and pause times in percent, per skill.</summary>
    public static readonly int[] ReactionPercent = { 150, 100, 70 };
    /// <summary>Ticks the sample rests after a volley, per skill.</summary>
    public static readonly int[] SampleRestTicks = { 90, 70, 55 };

    /// <summary>
    /// Each row's index must equal its Enemy and Kind - KindHillThing. Stats, StatsOfKind,
    /// EnemyKinds and the art's Models all index by it.
    /// </summary>
    public static readonly PartWayEnemyStats[] Table = {
      new PartWayEnemyStats {
        Enemy = 0, Kind = KindHillThing, Id = "hillthing",
        Health = 35,
        Radius = 0.6f, Height = 1.6f, EyeHeight = 1.0f, Speed = 2f,
        CorpseRadius = 0.6f, CorpseShift = 1.5f, CorpseHeight = 0.6f,
        Weapon = Hill, Windup = 12,
      },
      new PartWayEnemyStats {
        Enemy = 1, Kind = KindPatroller, Id = "patroller",
        Health = 120,
        Radius = 0.8f, Height = 1.9f, EyeHeight = 1.82f, Speed = 3f,
        CorpseRadius = 0.85f, CorpseShift = 1.5f, CorpseHeight = 1f,
        Weapon = Stun, Windup = 10,
      },
      new PartWayEnemyStats {
        Enemy = 2, Kind = KindSample, Id = "sample",
        Health = 700,
        Radius = 1.2f, Height = 3, EyeHeight = 2.05f, Speed = 0,

        CorpseRadius = 0, CorpseShift = 0, CorpseHeight = 2.2f,
        Weapon = Arc, Windup = 21, FinalTarget = true,
      },
    };

    /// <summary>
    /// Static initializers run in textual order. This must stay above SampleProfiles, or
    /// NewSampleProfile would capture a null Think.
    /// </summary>
    private static readonly Shooter98ActorThink SampleThinkHook = SampleThink;

    private static readonly Shooter98AiProfile[] SampleProfiles = {
      NewSampleProfile(), NewSampleProfile(), NewSampleProfile(),
    };

    public static readonly Shooter98GameSpawnFn SpawnHillThing =
        (Shooter98Sim sim, float x, float z, float yaw) => Spawn(sim, 0, x, z, yaw);
    public static readonly Shooter98GameSpawnFn SpawnPatroller =
        (Shooter98Sim sim, float x, float z, float yaw) => Spawn(sim, 1, x, z, yaw);
    public static readonly Shooter98GameSpawnFn SpawnSample =
        (Shooter98Sim sim, float x, float z, float yaw) => Spawn(sim, 2, x, z, yaw);

    /// <summary>Spawn an enemy directly. The sample additionally counts
    /// toward its level counter, parks dormant and gets a block beside it.</summary>
    public static int Spawn(Shooter98Sim sim, int enemy, float x, float z, float yaw) {
      PartWayEnemyStats s = Stats(enemy);
      if (s == null) return -1;
      // All of these are filled only by Setup, so spawning before it fails loudly instead of
      // arming the enemy with a null weapon.
      if (sim.Weapons == null || sim.Weapons.Length < WeaponCount || sim.Weapons[s.Weapon] == null || sim.Ai == null) {
        throw new InvalidOperationException("PartWayBrains.Spawn: call PartWayBrains.Setup(sim, skill) first.");
      }
      bool fin = s.FinalTarget;
      Shooter98Actor a = sim.SpawnActor(x, z, yaw, s.Radius, s.Height,
          fin ? 6 : 30);
      if (a == null) return -1;
      a.Kind = s.Kind;
      a.Team = TeamEnemies;
      // Only the sample scales with skill: 700 becomes 525 at easy and 875 at hard. The skill is
      // read back from the installed sample profile.
      a.Health = a.MaxHealth = fin ? s.Health * FinalHealthPercent[Skill(sim)] / 100 : s.Health;
      a.EyeHeight = s.EyeHeight;
      a.Speed = a.RunSpeed = s.Speed;
      a.CorpseRadius = s.CorpseRadius;
      a.CorpseShift = s.CorpseShift;
      a.CorpseHeight = s.CorpseHeight;
      // Armed with the enemy's attack and nothing else.
      a.WeaponsOwned = 1 << s.Weapon;
      a.Weapon = s.Weapon;
      if (!fin) return a.Index;

      // The sample counts toward the counter and parks dormant where it
      // spawned, with its block beside it.
      a.AiState = PhaseDormant;
      a.AiTarget = -1;
      // This is the anchor that SampleThink snaps the sample back to every tick.
      a.AiX = a.X;
      a.AiZ = a.Z;
      a.DeathCounter = 0;
      // Each spawned sample adds one to the counter's goal.
      sim.CounterGoal[SampleCounter]++;
      sim.CounterFlag[SampleCounter] = 1;
      // The block shares the sample's spot. If it fails to spawn, the sample still stands alone
      // and is still returned.
      Shooter98Actor b = sim.SpawnActor(x, z, yaw, 0.9f,
          s.CorpseHeight, 2);
      if (b != null) {
        b.Kind = KindSampleBlock;
        b.Team = TeamEnemies;
        b.Speed = b.RunSpeed = 0;
      }
      return a.Index;
    }

    /// <summary>Ticks since this actor's current attack started, from its
    /// profile's hold and recover ticks.</summary>
    public static int AttackElapsed(Shooter98Sim sim, Shooter98Actor a) {
      // Example: a hill-thing holds 14 and recovers 14, so AiTicks at 28 gives 0 and AiTicks at 14
      // gives 14.
      Shooter98AiProfile p = sim.Ai != null && a.Kind < sim.Ai.Profiles.Length ? sim.Ai.Profiles[a.Kind] : null;
      return p != null ? p.AttackHoldTicks + p.AttackRecoverTicks - a.AiTicks : 0;
    }

    /// <summary>The duel as its own think. Stays in place, dormant until it
    /// finds a target; then wakes, charges, fires its volley while it has a
    /// line of sight, rests, and charges again while it still sees a target.</summary>
    private static void SampleThink(Shooter98Sim sim, Shooter98Actor a) {
      Shooter98Ai ai = sim.Ai;
      Shooter98AiProfile pr = ai.Profiles[a.Kind];
      // Knockback is cleared and the position is reset to the anchor, so hits never move the
      // sample.
      a.KnockX = a.KnockZ = 0;
      a.X = a.AiX;
      a.Z = a.AiZ;
      a.Input = Shooter98SimInput.None;
      // With absolute yaw the sample keeps its facing unless a target sets a new one below.
      a.Input.AbsoluteYaw = true;
      a.Input.Yaw = a.Yaw;

      // A hit counts once: the recorded tick catches up so the next think sees no new hurt.
      bool hurt = a.LastDamageTick > a.AiHurtTick;
      if (hurt) a.AiHurtTick = a.LastDamageTick;
      // A still-hostile target is kept. Otherwise sight is tried first, then hearing, and the last
      // attacker only on a fresh hit.
      if (!ai.IsEnemy(a, a.AiTarget, pr)) {
        int t = ai.Look(a, pr, false);
        if (t < 0) t = ai.Hear(a, pr);
        if (t < 0 && hurt && ai.IsEnemy(a, a.LastAttacker, pr)) t = a.LastAttacker;
        a.AiTarget = t;
      }
      // This means only that a target is held. Line of sight is checked separately before firing.
      bool see = a.AiTarget >= 0;

      switch (a.AiState) {
        case PhaseDormant:
          if (see) {
            a.AiState = PhaseWake;
            a.AiTicks = SampleWake;   // a short wind-up before the charge
          }
          break;
        case PhaseWake:
          // Wake and charge run to the end even if the target is lost meanwhile.
          if (--a.AiTicks <= 0) {
            a.AiState = PhaseCharge;
            a.AiTicks = SampleCharge;
          }
          break;
        case PhaseCharge: {
          if (--a.AiTicks <= 0) {
            a.AiState = PhaseVolley;
            a.AiTicks = SampleVolley;
          }
          break;
        }
        case PhaseVolley: {
          // Fires while the target is in its line of sight.
          if (see && sim.LineOfSight(a, sim.Actors[a.AiTarget])) a.Input.Buttons = 1;
          if (--a.AiTicks <= 0) {
            a.AiState = PhaseRest;
            a.AiTicks = SampleRestTicks[Skill(sim)];
          }
          break;
        }
        case PhaseRest: {
          if (--a.AiTicks <= 0) {
            // A target still held chains straight into another charge. Without one the sample goes
            // dormant and must find one to wake again.
            a.AiState = see ? PhaseCharge : PhaseDormant;
            a.AiTicks = see ? SampleCharge : 0;
          }
          break;
        }
        default:
          // Any unknown state falls back to dormant.
          a.AiState = PhaseDormant;
          break;
      }
      if (see) {
        Shooter98Actor t = sim.Actors[a.AiTarget];
        // Atan2(dx, dz) measures yaw from +Z toward +X.
        a.Input.Yaw = (float)Math.Atan2(t.X - a.X, t.Z - a.Z);
      }
    }

    /// <summary>Ticks since the sample's charge began, running on through the
    /// volley and the rest; -1 outside them.</summary>
    public static int SampleAttackElapsed(Shooter98Sim sim, Shooter98Actor a) {
      switch (a.AiState) {
        // Counts on across phases: charge covers 0–20, the volley starts at 21, the rest at 42,
        // and at normal the rest ends at 42+70 = 112.
        case PhaseCharge: return SampleCharge - a.AiTicks;
        case PhaseVolley: return SampleCharge + SampleVolley - a.AiTicks;
        case PhaseRest: return SampleCharge + SampleVolley + SampleRestTicks[Skill(sim)] - a.AiTicks;
        default: return -1;
      }
    }

    /// <summary>The active skill step, found from which sample profile the
    /// sim's AI holds; normal if none.</summary>
    public static int Skill(Shooter98Sim sim) {
      Shooter98Ai ai = sim.Ai;
      if (ai != null && KindSample < ai.Profiles.Length) {
        for (int s = 0; s < SampleProfiles.Length; s++) {
          // Reference equality is needed here because the three profiles have equal contents.
          if (ReferenceEquals(ai.Profiles[KindSample], SampleProfiles[s])) return s;
        }
      }
      return SkillNormal;
    }
  }
}
