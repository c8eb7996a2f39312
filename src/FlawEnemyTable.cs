using System;

namespace InternetCafeIdle
{
    // Data-driven enemy roster: one row per enemy kind. The renderer
    // (`FlawEnemyView.ByKind[kind]`) and the game layer both read this table.
    // Kind 0 is left unused. Penitent is kind 1, Warden is kind 2 and Gate is
    // kind 3. Read-only static data.
    public static class FlawEnemyTable
    {
        /// <summary>
        /// Linear scan over Rows. Any kind with no row, kind 0 included, gives null.
        /// </summary>
        public static FlawEnemyStats ByKind(int kind)
        {
            for (int i = 0; i < Rows.Length; i++)
                if (Rows[i].Kind == kind) return Rows[i];
            return null;
        }

        // Game-layer view of the rows.
        public static Shooter98GameEnemyKind[] GameKinds()
        {
            // Builds a new array on each call, in the same order as Rows.
            var kinds = new Shooter98GameEnemyKind[Rows.Length];
            for (int i = 0; i < Rows.Length; i++)
            {
                FlawEnemyStats s = Rows[i];
                kinds[i] = new Shooter98GameEnemyKind
                {
                    Kind = s.Kind, Id = s.Id, Spawn = s.Spawn,
                    FinalTarget = s.FinalTarget,
                    FireSound = s.FireSound, PainSound = s.PainSound,
                    DeathSound = s.DeathSound, WakeSound = s.WakeSound
                };
            }
            return kinds;
        }

        public static int SpawnPenitent(Shooter98Sim sim, float x, float z, float yaw)
        {
            return SpawnWalker(sim, Penitent, x, z, yaw);
        }

        public static int SpawnWarden(Shooter98Sim sim, float x, float z, float yaw)
        {
            return SpawnWalker(sim, Warden, x, z, yaw);
        }

        // The shared ground-walker spawn body: every walker is on team 2 and
        // owns only the weapon of its row.
        public static int SpawnWalker(Shooter98Sim sim, FlawEnemyStats s, float x,
            float z, float yaw)
        {
            // The row's weapon slot must already exist in sim.Weapons. Otherwise spawning throws
            // rather than give the actor a weapon that is not set up.
            if (sim.Weapons == null || sim.Weapons.Length <= s.Weapon
                || sim.Weapons[s.Weapon] == null)
                throw new InvalidOperationException(
                    "FlawEnemyTable.Spawn: call FlawBrains.Setup(sim, skill) first.");
            Shooter98Actor a = sim.SpawnActor(x, z, yaw, s.Radius, s.Height, 14);
            // A failed spawn in the sim is reported as index -1, not thrown.
            if (a == null) return -1;
            a.Kind = s.Kind;
            a.Team = 2;
            a.Health = a.MaxHealth = s.Health;
            // Speed and run speed are the same.
            a.EyeHeight = s.EyeHeight;
            a.Speed = a.RunSpeed = s.Speed;
            // Corpse layout.
            a.CorpseRadius = s.CorpseRadius;
            a.CorpseShift = s.CorpseShift;
            a.CorpseHeight = s.CorpseHeight;
            // One bit per weapon slot, so weapon 3 gives 8 and weapon 4 gives 16.
            a.WeaponsOwned = 1 << s.Weapon;
            a.Weapon = s.Weapon;
            return a.Index;
        }

        public static readonly FlawEnemyStats Penitent = new FlawEnemyStats
        {
            EnemyId = 0, Kind = 1, Id = "penitent", Health = 40, Radius = 0.45f,
            Height = 1.95f, EyeHeight = 1.55f, Speed = 3.2f,
            CorpseRadius = 1f, CorpseShift = 1.2f, CorpseHeight = 0.5f,
            Weapon = 3,
            FireSound = "flaw_penitent_fire", PainSound = "flaw_penitent_pain",
            DeathSound = "flaw_penitent_death", WakeSound = "flaw_penitent_wake",
            Spawn = SpawnPenitent
        };

        public static readonly FlawEnemyStats Warden = new FlawEnemyStats
        {
            EnemyId = 1, Kind = 2, Id = "warden", Health = 180, Radius = 0.8f,
            Height = 2.3f, EyeHeight = 1.6f, Speed = 2.2f,
            CorpseRadius = 1f, CorpseShift = 1.2f, CorpseHeight = 0.9f,
            Weapon = 4,
            FireSound = "flaw_warden_fire", PainSound = "flaw_warden_pain",
            DeathSound = "flaw_warden_death", WakeSound = "flaw_warden_wake",
            Spawn = SpawnWarden
        };

        // Kind 3, the fixed end encounter: it does not move and is the final
        // target.
        public static readonly FlawEnemyStats Gate = new FlawEnemyStats
        {
            EnemyId = 2, Kind = 3, Id = "gate", Health = 600, Radius = 1.6f,
            Height = 4.6f, EyeHeight = 2.8f, Speed = 0f, Weapon = 5,
            FinalTarget = true,
            FireSound = "flaw_gate_fire", PainSound = "flaw_gate_pain",
            DeathSound = "flaw_gate_death", WakeSound = "flaw_gate_wake",
            Spawn = FlawEnemyGate.Spawn
        };

        /// <summary>
        /// Static initialisers run in text order, so Rows must stay below the three rows it lists.
        /// Declared above them, it would hold nulls. This order also sets the order that GameKinds
        /// returns.
        /// </summary>
        public static readonly FlawEnemyStats[] Rows = { Penitent, Warden, Gate };
    }
}
