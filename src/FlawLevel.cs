using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>One legend entry. Heights in metres; textures are slot ids (-1 keeps the level default).</summary>
    public sealed class FlawCellSpec
    {
        public char Symbol;
        public float Floor;
        public float Ceiling = 3f;
        public bool Sky;
        public bool Solid;
        public byte Peg;
        public int FloorTex = -1;
        public int CeilingTex = -1;
        public int WallTex = -1;
        public int LowerTex = -1;
        public int UpperTex = -1;
        public int Light = 3;
    }

    /// <summary>
    /// A static stair run: each <see cref="Count"/> consecutive cells step the floor by <see cref="Step"/>.
    /// The authored runs are re-stamped after parsing.
    /// </summary>
    public sealed class FlawStairRun
    {
        /// <summary>First tile's top face, metres.</summary>
        public float StartFloor;
        /// <summary>Rise per step, metres (signed).</summary>
        public float Step = 0.5f;
        /// <summary>First cell, ascii columns/rows.</summary>
        public int Col;
        public int Row;
        /// <summary>Cells in the run.</summary>
        public int Count;
        /// <summary>Direction from one cell to the next.</summary>
        public int DCol = 1;
        public int DRow;
    }

    public enum FlawMoverKind { Lift, Door }

    /// <summary>A mover as the level lays it out: design rows, metre heights, wait before returning.</summary>
    public sealed class FlawMoverSpec
    {
        public FlawMoverKind Kind;
        public int Col0, Row0, Col1, Row1;
        public float Low, High, Home;
        public int Tag;
        public float Speed = 2f;
        public int WaitTicks = 105;
        public bool AutoReturn = true;
        public bool UseActivated = true;
        /// <summary>Goal flag that also opens this mover.</summary>
        public int OpenOnFlag = -1;
        /// <summary>Keys required to use this mover; 0 = no keys.</summary>
        public int KeyMask;
    }

    /// <summary>A switch: runs <see cref="Action"/> with <see cref="Arg"/>.</summary>
    public sealed class FlawSwitchSpec
    {
        public int Col, Row;
        public Shooter98ActionKind Action = Shooter98ActionKind.Activate;
        public int Arg;
        /// <summary>Whether the switch fires only once.</summary>
        public bool Once;
        /// <summary>Inert label; documentation only.</summary>
        public string Note;
    }

    /// <summary>
    /// A level goal, placed on its map cell.
    /// <c>Text</c> keys <c>flaw.level.&lt;id&gt;.goal.&lt;Text&gt;</c>; the id is <see cref="FlawLevelDef.Id"/>.
    /// </summary>
    public sealed class FlawObjectiveSpec
    {
        public string Text;
        public int Col, Row;
        public Shooter98GameObjectiveKind Kind;
        public int Arg;
        /// <summary>Column/row ranges in design orientation.</summary>
        public int Col0, Row0, Col1, Row1;
    }

    /// <summary>
    /// An invisible zone that runs <see cref="Action"/> with <see cref="Arg"/> when entered. Rows are
    /// design rows; they are flipped on conversion, like the switches.
    /// </summary>
    public sealed class FlawTriggerSpec
    {
        public int Col0, Row0, Col1, Row1;
        public Shooter98ActionKind Action = Shooter98ActionKind.Exit;
        public int Arg;
        public bool Once = true;
    }

    /// <summary>A pickup. Col/Row are design cells; <see cref="FlawLevelDef.CreateSim"/> converts them to metres.</summary>
    public sealed class FlawPickupSpec
    {
        public Shooter98PickupKind Kind;
        public int Amount;
        public int Arg;
        public int Cap;
        public float Col, Row;
    }

    public struct FlawSpawn
    {
        public int EnemyId;
        /// <summary>Placement in design cell-coordinates; the adapter converts rows to metric.</summary>
        public float Col, Row;
        public float YawDeg;
        public int Mask;
        /// <summary>Starts in ambush state.</summary>
        public bool Ambush;

        /// <summary>Skill bits: Easy, Normal, Hard.</summary>
        public const int Easy = 1, Normal = 2, Hard = 4, All = Easy | Normal | Hard;

        /// <summary>
        /// Sets Ambush on this value and returns a copy. On an array element it also changes the
        /// stored element.
        /// </summary>
        public FlawSpawn AsAmbush() { Ambush = true; return this; }
    }

    /// <summary>
    /// Everything level-specific: map, legend, movers, switches, triggers, pickups, goals and spawns.
    /// Z is metric north; rows follow the text art, north row first.
    /// </summary>
    public sealed class FlawLevelDef
    {
        public string Id, Name;
        public string[] Rows;
        public float CellSize = 2f;
        public FlawCellSpec[] Legend;
        public FlawStairRun[] Stairs = Array.Empty<FlawStairRun>();

        /// <summary>Optional per-cell light override rows.</summary>
        public string[] LightRows;

        /// <summary>Player start in design cell-coordinates: column and row (fractional, centre = .5); row 0 is the north edge of the text map.</summary>
        public float StartCol, StartRow, StartYawDeg;

        /// <summary>Flag bits required to take the exit (0 = none).</summary>
        public int ExitRequiresFlags;
        public int SideShadeX16 = -20;
        public int SideShadeZ16;
        public float FadeLevelsPerMetre = 0.12f;
        public float FadeStart = 3f;
        public int MinLevel = 1;
        public FlawMoverSpec[] Movers = Array.Empty<FlawMoverSpec>();
        public FlawSwitchSpec[] Switches = Array.Empty<FlawSwitchSpec>();
        public FlawTriggerSpec[] Triggers = Array.Empty<FlawTriggerSpec>();
        public FlawPickupSpec[] Pickups = Array.Empty<FlawPickupSpec>();
        public FlawObjectiveSpec[] Objectives = Array.Empty<FlawObjectiveSpec>();
        public FlawSpawn[] Spawns = Array.Empty<FlawSpawn>();

        public FlawRouteStep[] Route = Array.Empty<FlawRouteStep>();

        public Shooter98GameThing[] Things = Array.Empty<Shooter98GameThing>();

        /// <summary>
        /// Taken from the first row only, so every row is expected to be this long, and an empty
        /// Rows array throws here.
        /// </summary>
        public int Width
        {
            get { return Rows[0].Length; }
        }

        public int Depth
        {
            get { return Rows.Length; }
        }

        public float X(float col)
        {
            return col * CellSize;
        }

        /// <summary>
        /// Continuous metric north coordinate of a design row. Row 0 is the north edge, at Depth *
        /// CellSize. With Depth 10 and CellSize 2, row 0.5 gives 19.
        /// </summary>
        public float Z(float row)
        {
            return (Depth - row) * CellSize;
        }

        /// <summary>Grid column of a design column.</summary>
        public int Cx(float col)
        {
            return (int)Math.Floor(col);
        }

        /// <summary>Grid row of a design row (the text grid flips rows).</summary>
        public int Cz(float row)
        {
            // Grid rows count up from the south, so design row 0 is grid row Depth - 1. With Depth
            // 10, row 2.7 gives 7.
            return Depth - 1 - (int)Math.Floor(row);
        }

        public float StartX
        {
            get { return X(StartCol); }
        }

        public float StartZ
        {
            get { return Z(StartRow); }
        }

        public float StartYaw
        {
            // Converts degrees to radians: 90 gives about 1.571.
            get { return StartYawDeg * (float)(Math.PI / 180.0); }
        }

        /// <summary>Counts border cells that are not solid.</summary>
        public int RingGaps(Shooter98Level lv, List<string> report = null)
        {
            int gaps = 0;
            // The top and bottom rows are scanned in full. The side columns skip their first and
            // last row, so corners are counted once. A 10 x 8 map has 2*10 + 2*6 = 32 ring cells.
            for (int i = 0; i < lv.Width; i++)
                gaps += OpenAt(lv, i, 0, report) + OpenAt(lv, i, lv.Depth - 1, report);
            for (int j = 1; j < lv.Depth - 1; j++)
                gaps += OpenAt(lv, 0, j, report) + OpenAt(lv, lv.Width - 1, j, report);
            return gaps;
        }

        static int OpenAt(Shooter98Level lv, int cx, int cz, List<string> report)
        {
            // Flags are stored row-major, with index cz * Width + cx.
            if ((lv.Flags[cz * lv.Width + cx] & Shooter98CellFlags.Solid) != 0) return 0;
            if (report != null) report.Add("open border cell " + cx + "," + cz);
            return 1;
        }

        /// <summary>
        /// A Sky cell's ceiling may not be lower than any in-grid, non-Sky, non-Solid neighbour's
        /// ceiling, and no mover cell may be Sky or Solid.
        /// </summary>
        public int ContentRuleViolations(Shooter98Level lv, List<string> report = null)
        {
            int n = 0;
            for (int cz = 0; cz < lv.Depth; cz++)
            {
                for (int cx = 0; cx < lv.Width; cx++)
                {
                    int here = cz * lv.Width + cx;
                    // Only non-solid Sky cells are checked. A solid Sky cell is treated as a wall.
                    if ((lv.Flags[here] & Shooter98CellFlags.Sky) == 0
                        || (lv.Flags[here] & Shooter98CellFlags.Solid) != 0) continue;
                    for (int d = 0; d < 4; d++)
                    {
                        // The four neighbours are +x, -x, +z and -z.
                        int nx = cx + (d == 0 ? 1 : d == 1 ? -1 : 0), nz = cz + (d == 2 ? 1 : d == 3 ? -1 : 0);
                        if (!lv.InBounds(nx, nz)) continue;
                        int ni = nz * lv.Width + nx;
                        // A neighbour that is itself Sky or Solid, or whose ceiling is not higher,
                        // passes. Each failing neighbour counts on its own, so one Sky cell can
                        // add up to 4.
                        if ((lv.Flags[ni] & (Shooter98CellFlags.Sky | Shooter98CellFlags.Solid)) != 0
                            || lv.Ceiling[ni] <= lv.Ceiling[here]) continue;
                        n++;
                        if (report != null)
                            report.Add("sky cell " + cx + "," + cz + " ceiling " + lv.Ceiling[here]
                                + " < neighbour " + nx + "," + nz + " " + lv.Ceiling[ni]);
                    }
                }
            }
            for (int i = 0; i < Movers.Length; i++)
            {
                FlawMoverSpec M = Movers[i];
                for (int row = M.Row0; row <= M.Row1; row++)
                    for (int col = M.Col0; col <= M.Col1; col++)
                    {
                        // Mover rows are design rows and go through Cz. Columns map straight to
                        // grid x.
                        int here = Cz(row) * lv.Width + col;
                        if ((lv.Flags[here] & (Shooter98CellFlags.Sky | Shooter98CellFlags.Solid)) == 0) continue;
                        n++;
                        if (report != null) report.Add("mover " + i + " cell " + col + "," + row + " is Sky or Solid");
                    }
            }
            return n;
        }

        /// <summary>Parses text + legend, stamps the authored stair runs, applies the lighting overrides and side shading, builds.</summary>
        public Shooter98Level BuildLevel(Shooter98Texture[] textures)
        {
            var legend = new Shooter98CellLegend();
            for (int i = 0; i < Legend.Length; i++)
            {
                FlawCellSpec C = Legend[i];
                legend.Map(C.Symbol, new Shooter98CellDef
                {
                    Floor = C.Floor, Ceiling = C.Ceiling,
                    FloorTex = C.FloorTex, CeilingTex = C.CeilingTex, WallTex = C.WallTex,
                    LowerTex = C.LowerTex, UpperTex = C.UpperTex, Light = C.Light,
                    Sky = C.Sky, Solid = C.Solid, Peg = C.Peg
                });
            }
            // Parse runs only after every legend symbol is mapped.
            var lv = Shooter98Level.Parse(Rows, legend, textures, CellSize);
            for (int i = 0; i < Stairs.Length; i++)
            {
                FlawStairRun r = Stairs[i];
                for (int k = 0; k < r.Count; k++)
                {
                    // Stair rows are design rows and are flipped like Cz. Columns are not flipped.
                    // StartFloor 0, Step 0.5 and Count 4 give floors 0, 0.5, 1.0 and 1.5.
                    int cx = r.Col + k * r.DCol, cz = Depth - 1 - (r.Row + k * r.DRow);
                    // Overwrites the floor the legend gave these cells, so stair runs win over the
                    // legend.
                    lv.Floor[cz * lv.Width + cx] = r.StartFloor + k * r.Step;
                }
            }
            if (LightRows != null) lv.SetLightRows(LightRows);
            lv.SideShadeX16 = SideShadeX16;
            lv.SideShadeZ16 = SideShadeZ16;
            // Called after the stair, light and side-shade edits.
            lv.Build();
            return lv;
        }

        public Shooter98GameObjective[] ShellObjectives()
        {
            var g = new Shooter98GameObjective[Objectives.Length];
            for (int i = 0; i < g.Length; i++)
            {
                FlawObjectiveSpec G = Objectives[i];
                g[i] = new Shooter98GameObjective
                {
                    TextKey = "flaw.level." + Id + ".goal." + G.Text,
                    CellX = G.Col, CellZ = Cz(G.Row), Kind = G.Kind, Arg = G.Arg,
                    X0 = G.Col0, X1 = G.Col1, Z0 = Cz(G.Row1), Z1 = Cz(G.Row0)
                };
            }
            return g;
        }

        /// <summary>Distance fade settings per level.</summary>
        public void ConfigureRenderer(Shooter98Renderer r)
        {
            r.FadeLevelsPerMetre = FadeLevelsPerMetre;
            r.FadeStart = FadeStart;
            r.MinLevel = MinLevel;
        }

        /// <summary>Builds the sim: movers, switches, triggers and pickups placed on the grid, rows flipped.</summary>
        public Shooter98Sim CreateSim(Shooter98Level level, ulong seed)
        {
            // A StepHeight of 0.6 m is above the default stair rise of 0.5 m.
            var sim = new Shooter98Sim(level, new Shooter98SimConfig { StepHeight = 0.6f }, seed);
            for (int i = 0; i < Movers.Length; i++)
            {
                FlawMoverSpec M = Movers[i];
                // Z bounds are swapped for the same reason as the objectives: the row flip
                // reverses Row0/Row1.
                Shooter98Mover mv = sim.AddMover(M.Kind == FlawMoverKind.Door ? Shooter98MoverKind.Door : Shooter98MoverKind.Lift,
                    M.Col0, Cz(M.Row1), M.Col1, Cz(M.Row0), M.Low, M.High, M.Home, M.Tag);
                mv.Speed = M.Speed;
                mv.WaitTicks = M.WaitTicks;
                mv.AutoReturn = M.AutoReturn;
                mv.KeyMask = M.KeyMask;
                mv.UseActivated = M.UseActivated;
            }
            for (int i = 0; i < Switches.Length; i++)
            {
                FlawSwitchSpec W = Switches[i];
                // Once is set on the switch the sim returns, not on the spec.
                sim.AddSwitch(W.Col, Cz(W.Row), new Shooter98Action(W.Action, W.Arg)).Once = W.Once;
            }
            for (int i = 0; i < Triggers.Length; i++)
            {
                FlawTriggerSpec T = Triggers[i];
                // The trigger zone is flipped like the movers, with Cz(Row1) as the low z.
                sim.AddTrigger(T.Col0, Cz(T.Row1), T.Col1, Cz(T.Row0), new Shooter98Action(T.Action, T.Arg)).Once = T.Once;
            }
            for (int i = 0; i < Pickups.Length; i++)
            {
                FlawPickupSpec U = Pickups[i];
                // Pickups keep fractional positions, so they use X/Z, not the cell-index Cx/Cz.
                // With CellSize 2, col 3.5 gives x 7.
                sim.AddPickup(U.Kind, U.Amount, U.Arg, X(U.Col), Z(U.Row), 0.5f, U.Cap);
            }
            sim.ExitRequiresFlags = ExitRequiresFlags;
            // The level is built again after movers, switches and triggers are added. The dirty
            // state is cleared only after that.
            level.Build();
            sim.ClearDirty();
            return sim;
        }

        /// <summary>Sets the goal flag and opens every mover whose <see cref="FlawMoverSpec.OpenOnFlag"/> matches it.</summary>
        public void ApplyGoalFlag(Shooter98Sim sim, int flag, int actorIndex)
        {
            // The flag is set before any matching mover is opened. Each mover whose OpenOnFlag
            // equals the flag gets its own Open by Tag.
            sim.RunAction(new Shooter98Action(Shooter98ActionKind.SetFlag, flag), actorIndex);
            for (int i = 0; i < Movers.Length; i++)
                if (Movers[i].OpenOnFlag == flag)
                    sim.RunAction(new Shooter98Action(Shooter98ActionKind.Open, Movers[i].Tag), actorIndex);
        }
    }

    public static class FlawLevels
    {
        public static readonly FlawLevelDef[] All = { FlawLevel1.Def };
    }
}
