/*
 * Describes a Partway level as data and turns it into a playable sim. PartWayLevelDef holds text
 * grid rows plus movers, switches, triggers, pickups, spawns, objectives and route steps, all
 * given in column/row terms, and its helpers convert them to world X/Z or to flipped cell rows.
 * PartWayLevel parses the grid into a Shooter98Level and applies ceilings, lights and side shading
 * before building it. CreateSim and AddWorld then fill a sim with the static world, and the two
 * violation counters audit the built level.
 */
using System.Collections.Generic;

namespace InternetCafeIdle
{
    public sealed class PartWaySwitchDef
    {
        public int Col;
        public int Row;
        public Shooter98Action A;
        public Shooter98Action B;
    }

    public sealed class PartWayTriggerDef
    {
        public int Col0;
        public int Row0;
        public int Col1;
        public int Row1;
        public Shooter98Action A;
        public Shooter98Action B;
    }

    public sealed class PartWayPickupDef
    {
        public Shooter98PickupKind Kind;
        public int Amount;
        public int Arg;
        public float Col;
        public float Row;

        public static PartWayPickupDef Ammo(int type, int amount, float col, float row)
        {
            // For ammo, Arg carries the ammo type given by the caller.
            return new PartWayPickupDef { Kind = Shooter98PickupKind.Ammo, Amount = amount, Arg = type, Col = col, Row = row };
        }

        public static PartWayPickupDef Health(int amount, float col, float row)
        {
            return new PartWayPickupDef { Kind = Shooter98PickupKind.Health, Amount = amount, Col = col, Row = row };
        }

        public static PartWayPickupDef Armour(int amount, float col, float row)
        {
            return new PartWayPickupDef { Kind = Shooter98PickupKind.Armour, Amount = amount, Arg = 500, Col = col, Row = row };
        }
    }

    public struct PartWaySpawn
    {
        public int Enemy;
        public float X;
        public float Z;
        public float Yaw;
        public int Mask;
        public bool Ambush;

        /// <summary>
        /// Sets Ambush on this value and returns the result, so it can be chained onto At(...) when
        /// writing a spawn list. Called on a variable, it also changes that variable.
        /// </summary>
        public PartWaySpawn AsAmbush()
        {
            Ambush = true;
            return this;
        }

        /// <summary>
        /// Mask is a bit set indexed by difficulty: a mask of 5 (bits 0 and 2) spawns on
        /// difficulties 0 and 2 but not on 1.
        /// </summary>
        public bool OnDifficulty(int difficulty)
        {
            return (Mask & (1 << difficulty)) != 0;
        }
    }

    public sealed class PartWayLevelDef
    {
        public string Id;
        public string Name;
        public float CellSize = 2f;
        public PartWayCellSpec[] Cells;
        public string[] Rows;
        public string[] CeilingRows;
        public string[] LightRows;
        public float StartX;
        public float StartZ;
        public float StartYaw;
        public float[] EnemyRadius;
        public float[] EnemyHeight;
        public float FadeLevelsPerMetre = 0.07f;
        public float FadeStart = 5f;
        public int MinLevel = 5;
        public int SideShadeX16 = -14;
        public float StepHeight = 0.6f;
        public PartWayMoverDef[] Movers;
        public PartWaySwitchDef[] Switches;
        public PartWayTriggerDef[] Triggers;
        public PartWayPickupDef[] Pickups;
        public PartWaySpawn[] Spawns;
        public PartWayObjectiveDef[] Objectives = new PartWayObjectiveDef[0];
        public PartWayRouteStep[] Route;
        public Shooter98GameThing[] Things = new Shooter98GameThing[0];
        /// <summary>Goal-flag bits the exit needs.</summary>
        public int ExitRequiresFlags;

        /// <summary>
        /// Taken from the first text row, so Rows needs at least one entry and the code relies on
        /// all rows having the same length.
        /// </summary>
        public int Width { get { return Rows[0].Length; } }

        /// The tagged goals, cell-resolved.
        public Shooter98GameObjective[] ShellObjectives(string levelId)
        {
            // Each goal's text key joins the level id and the goal's Text. Rows are flipped to
            // cell Z as Depth - 1 - row, and the rectangle's row ends are swapped so Z0 comes from
            // Row1. With depth 10, Row0 2 and Row1 4, this gives Z0 5 and Z1 7.
            var o = new Shooter98GameObjective[Objectives.Length];
            for (int i = 0; i < o.Length; i++)
            {
                PartWayObjectiveDef d = Objectives[i];
                o[i] = new Shooter98GameObjective
                {
                    TextKey = "partway.level." + levelId + ".goal." + d.Text,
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

            return o;
        }

        public int Depth { get { return Rows.Length; } }

        public float X(float col) { return col * CellSize; }
        /// <summary>
        /// Z counts down from the top text row using Rows.Length - row, not Depth - 1 - row as the
        /// cell conversions do. With 10 rows and CellSize 2, row 3 gives Z 14 and column 1.5 gives
        /// X 3.
        /// </summary>
        public float Z(float row) { return (Rows.Length - row) * CellSize; }

        public PartWaySpawn At(int enemy, float col, float row, float yawDeg, int mask)
        {
            // Yaw is given in degrees and multiplied by pi/180, so 90 becomes about 1.5708
            // radians. Ambush starts false.
            return new PartWaySpawn
            {
                Enemy = enemy,
                X = X(col),
                Z = Z(row),
                Yaw = yawDeg * 0.017453292f,
                Mask = mask,
            };
        }

        public PartWayRouteStep Go(float col, float row)
        {
            return new PartWayRouteStep { Action = PartWayRouteAction.Go, X = X(col), Z = Z(row) };
        }

        public PartWayRouteStep Use(float col, float row, float aimCol, float aimRow)
        {
            // Both the standing point and the aim point are converted to world coordinates.
            return new PartWayRouteStep { Action = PartWayRouteAction.Use, X = X(col), Z = Z(row), AimX = X(aimCol), AimZ = Z(aimRow) };
        }

        public PartWayRouteStep Wait(PartWayRouteAction action, int arg)
        {
            // Wait steps carry only the action and its argument, with no position.
            return new PartWayRouteStep { Action = action, Arg = arg };
        }
    }

    public sealed class PartWayLevel
    {
        public readonly PartWayLevelDef Def;
        public readonly PartWayPalette Palette;
        public readonly PartWayTextures Textures;
        public readonly Shooter98Texture Sky;
        public readonly Shooter98Level Level;

        public PartWayLevel(PartWayPalette palette, PartWayLevelDef def, PartWayTextures textures = null, Shooter98Texture sky = null)
        {
            // Missing textures are built from the palette, and a missing sky comes from
            // PartWayLevelSky.Build. Every cell symbol is mapped into the legend before the rows
            // are parsed. Ceilings, lights and side shading are all set before Build is called
            // last.
            Palette = palette;
            Def = def;
            Textures = textures ?? new PartWayTextures(palette);
            Sky = sky ?? PartWayLevelSky.Build(palette);
            var legend = new Shooter98CellLegend();
            for (int i = 0; i < def.Cells.Length; i++) legend.Map(def.Cells[i].Symbol, def.Cells[i].ToCellDef());
            Level = Shooter98Level.Parse(def.Rows, legend, Textures.All, def.CellSize);
            ApplyCeilings(Level, def.CeilingRows);

            if (def.LightRows != null) Level.SetLightRows(def.LightRows);
            Level.SideShadeX16 = def.SideShadeX16;
            Level.SideShadeZ16 = 0;
            Level.Build();
        }

        public void ConfigureRenderer(Shooter98Renderer r)
        {
            r.Sky = Sky;
            r.SkyTop = 0;
            // Sky top and texel density are the same fixed values for every level; only the fade
            // settings come from the definition.
            r.SkyTexelsPer360 = 1536;
            r.FadeLevelsPerMetre = Def.FadeLevelsPerMetre;
            r.FadeStart = Def.FadeStart;
            r.MinLevel = Def.MinLevel;
        }

        public Shooter98Sim CreateSim(ulong seed)
        {
            // CreateSim adds the static world with pickups, but not the player or enemies.
            var sim = new Shooter98Sim(Level, new Shooter98SimConfig { StepHeight = Def.StepHeight }, seed);
            AddWorld(sim);
            return sim;
        }

        /// <summary>The static world: movers, switches, triggers and pickups. Player and enemies are
        /// left to the caller.</summary>
        public void AddWorld(Shooter98Sim sim, bool withPickups = true)
        {
            PartWayLevelDef d = Def;
            int depth = d.Depth;
            for (int i = 0; i < d.Movers.Length; i++)
            {
                PartWayMoverDef m = d.Movers[i];
                // Mover rectangles are flipped like objectives: Row1 gives the low cell Z and Row0
                // the high one.
                Shooter98Mover mov = sim.AddMover(m.Kind, m.Col0, depth - 1 - m.Row1, m.Col1, depth - 1 - m.Row0, m.Low, m.High, m.Home, m.Tag);
                mov.Speed = m.Speed;
                mov.WaitTicks = m.WaitTicks;
                mov.AutoReturn = m.AutoReturn;
                mov.UseActivated = m.UseActivated;
                mov.KeyMask = m.KeyMask;
            }

            // Switch and trigger rows are flipped to cell Z in the same way.
            for (int i = 0; i < d.Switches.Length; i++) { PartWaySwitchDef s = d.Switches[i]; sim.AddSwitch(s.Col, depth - 1 - s.Row, s.A, s.B); }
            for (int i = 0; i < d.Triggers.Length; i++)
            {
                PartWayTriggerDef t = d.Triggers[i];
                sim.AddTrigger(t.Col0, depth - 1 - t.Row1, t.Col1, depth - 1 - t.Row0, t.A, t.B);
            }

            if (withPickups)
            {
                for (int i = 0; i < d.Pickups.Length; i++)
                {
                    PartWayPickupDef p = d.Pickups[i];
                    // Pickups use world coordinates from X/Z, so fractional columns and rows place
                    // them inside a cell.
                    sim.AddPickup(p.Kind, p.Amount, p.Arg, d.X(p.Col), d.Z(p.Row), 0.5f, 0);
                }
            }

            sim.ExitRequiresFlags = d.ExitRequiresFlags;
        }

        /// <summary>
        /// A digit from 1 to 9 sets that cell's ceiling height, but only on cells with flag bit 1.
        /// Other characters, including '0', leave the cell unchanged. Text rows are flipped: with
        /// depth 10, text row 0, column 3 holding '4' sets index 9*Width+3 to 4.
        /// </summary>
        static void ApplyCeilings(Shooter98Level lv, string[] rows)
        {
            if (rows == null) return;
            for (int r = 0; r < rows.Length; r++)
            {
                string row = rows[r];
                for (int c = 0; c < row.Length; c++)
                {
                    char ch = row[c];
                    int i = (lv.Depth - 1 - r) * lv.Width + c;
                    if (ch >= '1' && ch <= '9' && (lv.Flags[i] & 1) != 0) lv.Ceiling[i] = (float)(ch - '0');
                }
            }
        }

        /// <summary>
        /// Counts border cells that are not solid. Corners are checked by both loops, so a single
        /// open corner counts as 2.
        /// </summary>
        public int SolidRingViolations()
        {
            Shooter98Level lv = Level;
            int v = 0;
            for (int c = 0; c < lv.Width; c++) { if (!lv.IsSolid(c, 0)) v++; if (!lv.IsSolid(c, lv.Depth - 1)) v++; }
            for (int r = 0; r < lv.Depth; r++) { if (!lv.IsSolid(0, r)) v++; if (!lv.IsSolid(lv.Width - 1, r)) v++; }
            return v;
        }

        /// <summary>
        /// Cells with flag bit 2 are skipped entirely. A bit-1 cell whose ceiling is not more than
        /// 0.01 above its floor counts once. Each in-bounds neighbour with neither flag bit and a
        /// higher ceiling counts once more, so a sky cell with ceiling 3 next to a plain cell with
        /// ceiling 4 adds 1. When report is null, no messages are built.
        /// </summary>
        public int SkyRuleViolations(List<string> report = null)
        {
            Shooter98Level lv = Level;
            int v = 0;
            for (int r = 0; r < lv.Depth; r++)
            {
                for (int c = 0; c < lv.Width; c++)
                {
                    int i = r * lv.Width + c;
                    if ((lv.Flags[i] & 2) != 0) continue;
                    if ((lv.Flags[i] & 1) != 0 && lv.Ceiling[i] <= lv.Floor[i] + 0.01f)
                    {
                        v++;
                        report?.Add("sky cell " + c + "," + r + " is closed (door in the sky)");
                    }

                    if ((lv.Flags[i] & 1) == 0) continue;

                    for (int d = 0; d < 4; d++)
                    {
                        int nc = c + (d == 0 ? 1 : d == 1 ? -1 : 0);
                        int nr = r + (d == 2 ? 1 : d == 3 ? -1 : 0);
                        if (!lv.InBounds(nc, nr)) continue;
                        int ni = nr * lv.Width + nc;
                        if ((lv.Flags[ni] & 3) != 0) continue;
                        if (lv.Ceiling[ni] <= lv.Ceiling[i]) continue;
                        v++;
                        report?.Add("sky cell " + c + "," + r + " ceiling " + lv.Ceiling[i] + " < neighbour " + nc + "," + nr + " " + lv.Ceiling[ni]);
                    }
                }
            }

            return v;
        }
    }
}
