namespace InternetCafeIdle
{
    /// <summary>
    /// Turns a definition into a built Level, and fills the sim with the level's
    /// movers, switches, triggers and the pickups its mask allows at the chosen
    /// difficulty.
    /// </summary>
    public static class HellLevelBuilder
    {
        /// <summary>
        /// Each difficulty is a single bit so that masks can combine them. Populate and SpawnOn
        /// each take exactly one bit.
        /// </summary>
        public const int Easy = 1;

        public const int Normal = 2;

        public const int Hard = 4;

        public static Shooter98Level BuildLevel(HellLevelDef def, HellTextures textures)
        {
            Shooter98Level level = Shooter98Level.Parse(def.Rows, def.LegendFactory(textures), textures.All, 2f);
            level.TexelsPerMetre = 32f;
            level.SideShadeX16 = def.SideShadeX16;
            level.SideShadeZ16 = def.SideShadeZ16;
            level.SetLightRows(def.LightRows);
            // Build runs only after the shading and light rows are set.
            level.Build();
            return level;
        }

        /// <summary>A map row as a sim cell z; the rows count the other way.</summary>
        private static int Cz(HellLevelDef def, int row)
        {
            // With Depth 20, row 0 becomes z 19 and row 19 becomes z 0.
            return def.Depth - 1 - row;
        }

        public static Shooter98Mover[] Populate(Shooter98Sim sim, HellLevelDef def, int difficultyBit, bool pickups = true)
        {
            Shooter98Mover[] movers = new Shooter98Mover[def.Movers.Length];
            for (int i = 0; i < def.Movers.Length; i++)
            {
                HellMoverDef m = def.Movers[i];
                // Flipping rows reverses their order, so Row1 gives the lower z. With Row0 <= Row1
                // the mover spans cz0..cz1 in rising order, and triggers and objectives swap the
                // same way.
                int cz0 = Cz(def, m.Row1);
                int cz1 = Cz(def, m.Row0);
                // The mover starts at High when HomeHigh is set, and at Low otherwise.
                movers[i] = sim.AddMover(m.Kind, m.Col0, cz0, m.Col1, cz1, m.Low, m.High, m.HomeHigh ? m.High : m.Low, m.Tag);
                movers[i].Speed = m.Speed;
                movers[i].WaitTicks = m.WaitTicks;
                movers[i].AutoReturn = m.AutoReturn;
                movers[i].KeyMask = m.KeyMask;
                movers[i].UseActivated = m.UseActivated;
            }

            for (int i = 0; i < def.Switches.Length; i++)
            {
                HellSwitchDef s = def.Switches[i];
                Shooter98Switch sw = sim.AddSwitch(s.Col, Cz(def, s.Row), new Shooter98Action(s.Action, s.Arg));
                sw.KeyMask = s.KeyMask;
            }

            for (int i = 0; i < def.Triggers.Length; i++)
            {
                HellTriggerDef t = def.Triggers[i];
                sim.AddTrigger(t.Col0, Cz(def, t.Row1), t.Col1, Cz(def, t.Row0), new Shooter98Action(t.Action, t.Arg));
            }

            sim.ExitRequiresFlags = def.ExitRequiresFlags;

            if (pickups)
            {
                for (int i = 0; i < def.Pickups.Length; i++)
                {
                    HellPickupDef p = def.Pickups[i];
                    // A pickup is placed only if its mask shares the chosen bit, so a
                    // difficultyBit of 0 places none.
                    if ((p.Mask & difficultyBit) != 0)
                    {
                        sim.AddPickup(p.Kind, p.Amount, p.Arg, def.X(p.Col), def.Z(p.Row), 0.5f);
                    }
                }
            }

            // The level is built again only after every mover, switch, trigger and pickup has been
            // added.
            sim.Level.Build();
            return movers;
        }

        /// <summary>Run every flag action tied to a flag that was just set.</summary>
        public static void RunFlagActions(Shooter98Sim sim, HellLevelDef def, int flag)
        {
            for (int i = 0; i < def.FlagActions.Length; i++)
            {
                if (def.FlagActions[i].Flag == flag)
                {
                    // Every entry for the flag runs, in table order, and a flag with no entry does
                    // nothing.
                    sim.RunAction(new Shooter98Action(def.FlagActions[i].Action, def.FlagActions[i].Arg), -1);
                }
            }
        }

        /// <summary>Whether a placed spawn exists at a difficulty, the way pickups are gated.</summary>
        public static bool SpawnOn(HellSpawn s, int difficultyBit)
        {
            return (s.Mask & difficultyBit) != 0;
        }
    }

    /// <summary>
    /// Flickers the light of pools of cells, each pool by a fixed pattern stepped
    /// by tick; on a dark step every cell is clamped to the pool's dim level.
    /// </summary>
    public sealed class HellFlicker
    {
        private readonly Shooter98Level level;

        private readonly int[][] pools;

        private readonly byte[][] on;

        private static readonly string[] Patterns = new string[] { "1111101111110110", "1101111111111011", "1111111011010111", "1110111111101111" };

        private readonly bool[] isOn;

        public HellFlicker(Shooter98Level lv, int[][] flickerPools)
        {
            level = lv;
            // With no pools, Step does nothing.
            pools = flickerPools ?? new int[0][];
            on = new byte[pools.Length][];
            isOn = new bool[pools.Length];
            for (int i = 0; i < pools.Length; i++)
            {
                int[] r = pools[i];
                int w = r[2] - r[0] + 1;
                int h = r[3] - r[1] + 1;
                on[i] = new byte[w * h];
                int n = 0;
                for (int z = r[1]; z <= r[3]; z++)
                {
                    for (int x = r[0]; x <= r[2]; x++)
                    {
                        // A pool is {x0, z0, x1, z1, dim} in inclusive sim cells, and z is turned
                        // back into a map row to index Light. For example, a pool {2, 3, 4, 5,
                        // dim} snapshots 3 x 3 = 9 values.
                        on[i][n++] = lv.Light[(lv.Depth - 1 - z) * lv.Width + x];
                    }
                }

                // Every pool starts lit, matching its snapshot, so a pool is rewritten only when
                // its pattern first reaches a dark step.
                isOn[i] = true;
            }
        }

        public void Step(int tick15)
        {
            for (int i = 0; i < pools.Length; i++)
            {
                // Pools share the four patterns by i & 3, and the i * 5 offset puts pools on the
                // same pattern out of phase. The & 15 wraps any tick, negative ones too, into the
                // 16 steps, so pool 5 at tick 3 reads pattern 1 at step (3 + 25) & 15 = 12.
                bool want = Patterns[i & 3][((tick15 + i * 5) & 15)] == '1';
                if (want != isOn[i])
                {
                    isOn[i] = want;
                    int[] r = pools[i];
                    int n = 0;
                    for (int z = r[1]; z <= r[3]; z++)
                    {
                        for (int x = r[0]; x <= r[2]; x++)
                        {
                            int row = level.Depth - 1 - z;
                            // A dark step takes the smaller of the pool's dim level r[4] and the
                            // lit value, so a cell already dimmer than r[4] keeps its own light. A
                            // lit step restores the snapshot, which overwrites any other change
                            // made to these cells since construction.
                            level.Light[row * level.Width + x] = want ? on[i][n] : (byte)System.Math.Min(r[4], on[i][n]);
                            n++;
                        }
                    }

                    // Only pools that switched this tick are rewritten and updated. The region is
                    // given in map rows, so z1 gives the first row and z0 the last.
                    level.UpdateRegion(r[0], level.Depth - 1 - r[3], r[2], level.Depth - 1 - r[1]);
                }
            }
        }
    }

    /// <summary>
    /// One placed enemy: a definition, where it starts, the way it faces,
    /// which difficulties it is spawned at, and whether it waits in ambush.
    /// </summary>
    public struct HellSpawn
    {
        public int Enemy;

        public float Col;

        public float Row;

        public float YawDeg;

        public int Mask;

        public bool Ambush;

        /// <summary>The same spawn, marked as an ambush.</summary>
        public HellSpawn AsAmbush()
        {
            // On a struct this sets Ambush on the receiver itself and returns a copy. Called on a
            // readonly field, it changes only a hidden copy.
            Ambush = true;
            return this;
        }

        public HellSpawn(int enemy, float col, float row, float yawDeg, int mask)
        {
            Enemy = enemy;
            Col = col;
            Row = row;
            YawDeg = yawDeg;
            Mask = mask;
            Ambush = false;
        }
    }

    /// <summary>One placed pickup, gated by a difficulty mask.</summary>
    public struct HellPickupDef
    {
        public Shooter98PickupKind Kind;

        public int Amount;

        public int Arg;

        public float Col;

        public float Row;

        public int Mask;

        /// <summary>
        /// If left out, the mask is Easy | Normal | Hard = 7, so the pickup appears at every
        /// difficulty.
        /// </summary>
        public HellPickupDef(Shooter98PickupKind kind, int amount, int arg, float col, float row, int mask = HellLevelBuilder.Easy | HellLevelBuilder.Normal | HellLevelBuilder.Hard)
        {
            Kind = kind;
            Amount = amount;
            Arg = arg;
            Col = col;
            Row = row;
            Mask = mask;
        }
    }

    /// <summary>One placed mover, in cells and floor heights.</summary>
    public sealed class HellMoverDef
    {
        public Shooter98MoverKind Kind;

        public int Col0;

        public int Row0;

        public int Col1;

        public int Row1;

        public float Low;

        public float High;

        public bool HomeHigh;

        public int Tag;

        public int KeyMask;

        public string Note;

        public float Speed = 2f;

        public int WaitTicks = 105;

        public bool AutoReturn = true;

        public bool UseActivated = true;
    }

    /// <summary>One step of the level's route, in cells.</summary>
    public struct HellRouteStep
    {
        public HellRouteKind Kind;

        public float Col;

        public float Row;

        public int Arg;

        public string Note;

        public HellRouteStep(HellRouteKind kind, float col, float row, int arg = 0, string note = null)
        {
            Kind = kind;
            Col = col;
            Row = row;
            Arg = arg;
            Note = note;
        }
    }

    /// <summary>
    /// Everything a hell-branch level is, pure data: the map, the table of the
    /// things that can stand in a grid cell, the spawns, the pickups each
    /// difficulty adds, the movers, switches and triggers, the lights that
    /// flicker, the objectives, and the route the level can be played along.
    /// </summary>
    public sealed class HellLevelDef
    {
        public const float CellSize = 2f;

        public static readonly float[] SpawnRadius = new float[] { 0.6f, 0.9f, 1.2f };

        public string Name;

        public string[] Rows;

        public string[] LightRows;

        public System.Func<HellTextures, Shooter98CellLegend> LegendFactory;

        public int SideShadeX16 = -16;

        public int SideShadeZ16;

        public int MinLevel;

        public float StartCol;

        public float StartRow;

        public float StartYawDeg;

        /// <summary>
        /// Unlike Objectives and Things, these arrays have no default, and Populate and
        /// RunFlagActions read their Length. They must be set, even if only to empty arrays.
        /// </summary>
        public HellMoverDef[] Movers;

        public HellSwitchDef[] Switches;

        public HellTriggerDef[] Triggers;

        public HellFlagAction[] FlagActions;

        public int ExitRequiresFlags;

        public HellPickupDef[] Pickups;

        public HellSpawn[] Spawns;

        public HellRouteStep[] Route;

        public float FadeLevelsPerMetre = 0.15f;

        public float FadeStart = 3f;

        public PartWayObjectiveDef[] Objectives = new PartWayObjectiveDef[0];

        public Shooter98GameThing[] Things = new Shooter98GameThing[0];

        public int[][] Flicker;

        /// <summary>The level's goals for the way the game presents them: the text keys follow
        /// the level's id, and the map cells become sim cells (the row turns round).</summary>
        public Shooter98GameObjective[] ShellObjectives(string levelId)
        {
            Shooter98GameObjective[] goals = new Shooter98GameObjective[Objectives.Length];
            for (int i = 0; i < goals.Length; i++)
            {
                PartWayObjectiveDef d = Objectives[i];
                goals[i] = new Shooter98GameObjective
                {
                    TextKey = "hell.level." + levelId + ".goal." + d.Text,
                    CellX = d.Col,
                    CellZ = Depth - 1 - d.Row,
                    Kind = d.Kind,
                    Arg = d.Arg,
                    X0 = d.Col0,
                    X1 = d.Col1,
                    Z0 = Depth - 1 - d.Row1,
                    Z1 = Depth - 1 - d.Row0,
                };
            }

            return goals;
        }

        /// <summary>
        /// Width is read from the first row, so Rows must hold at least one row.
        /// </summary>
        public int Width => Rows[0].Length;

        public int Depth => Rows.Length;

        public float X(float col)
        {
            return col * CellSize;
        }

        public float Z(float row)
        {
            // A fractional row lands inside its cell. With Depth 10, row 2.5 gives (10 - 2.5) * 2
            // = 15, the middle of cell z 7, which spans 14 to 16. X works the same way, with col
            // 3.5 giving 7.
            return (Depth - row) * CellSize;
        }

        public float YawRad(float deg)
        {
            return deg * (UnityEngine.Mathf.PI / 180f);
        }
    }
}
