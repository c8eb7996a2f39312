/*
 * Builds one level of the shooter: a character grid and a light grid, a legend that turns each
 * grid character into a solid or open cell, and the movers, switches, triggers, pickups, spawns,
 * route, objectives and text hooks placed on that grid. Create gathers all of it into a new
 * HellLevelDef and hands over Legend as a factory rather than a built legend. Switches and flag
 * actions reach movers by tag, while objectives and game things point into Movers and Switches by
 * array position, so the order of those arrays matters.
 */
using System;
using UnityEngine;
namespace InternetCafeIdle
{
    /// <summary>
    /// All members are static. Create returns a new HellLevelDef on each call, but Rows, LightRows
    /// and FlickerPools are single static arrays that every returned definition references.
    /// </summary>
    public static class HellLevelBore
    {
        /// <summary>
        /// Mover tags. Switches, flag actions and route wait steps reach a mover only through its
        /// Tag, so changing a value here must be matched in the mover list in Create.
        /// </summary>
        public const int TagShutter = 1;
        public const int TagGate = 3;
        public const int TagRockDoor = 4;
        public const int TagHatch = 5;
        public const int TagPlug = 6;

        /// <summary>
        /// These two values are also used as plain numbers elsewhere in this class. TagLift1 is a
        /// wall or side texture index in several legend entries. TagLift2 supplies row 12 for the
        /// shutter mover and the pump switch. Changing either value moves or retextures those as
        /// well.
        /// </summary>
        public const int TagLift1 = 11;
        public const int TagLift2 = 12;

        /// <summary>
        /// Ceiling height for the tall cavern cells 'y', 'e' and 'Y'. Two health pickups also use
        /// it as their row, so there it simply stands for 12.
        /// </summary>
        public const float CavernCeiling = 12f;

        /// <summary>
        /// Matched by the keycard pickup (as both its amount and its arg), by KeyMask on movers 1
        /// and 5, and by the 'card' objective.
        /// </summary>
        public const int KeyRed = 1;
        /// <summary>
        /// Named by the route's FinalTarget step, by the single flag action that opens the rock
        /// door, and by the 'maw' objective.
        /// </summary>
        public const int FlagFinalDead = 1;

        /// <summary>
        /// Ammo type values passed as the arg of ammo pickups. Shell pickups always give 6 and
        /// rivet pickups always give 40 in this level.
        /// </summary>
        public const int AmmoShells = 0;
        public const int AmmoRivets = 1;

        /// <summary>
        /// Builds a new legend on each call, mapping every character that appears in Rows to a cell
        /// definition. Solid entries carry only a wall texture. Open entries go through Open, which
        /// sets floor and ceiling heights, four texture indices and a light level. 'L' and 'v' are
        /// built with Open and then get Peg = 1 by hand, the same flag the cell overload of Door
        /// sets on 'k', 'K', 'z' and 'g'.
        /// </summary>
        public static Shooter98CellLegend Legend(HellTextures t)
        {
            Shooter98CellLegend L = new Shooter98CellLegend();
            L.Map('#', Solid(0));
            L.Map('S', Solid(1));
            L.Map('R', Solid(2));
            L.Map('B', Solid(6));
            L.Map('V', Solid(13));
            L.Map('P', Solid(9));
            L.Map('D', Solid(14));
            L.Map('C', Solid(TagLift1));
            L.Map('W', Solid(19));
            L.Map('F', Solid(20));
            L.Map('M', Solid(21));
            L.Map('A', Solid(22));
            L.Map('I', Solid(23));
            L.Map('J', Solid(24));
            // Traced example: ',' gives Floor 0, Ceiling 4, FloorTex 17, CeilingTex 8, LowerTex 1,
            // UpperTex and WallTex both 1, and Light 4.
            L.Map('.', Open(0f, 3f, 5, 8, 0, 0, 3));
            L.Map(',', Open(0f, 4f, 17, 8, 1, 1, 4));
            L.Map('h', Open(0f, 5f, 16, 8, 15, 1, 4));
            L.Map('p', Open(1f, 5f, 5, 8, 15, 1, 4));
            // 'L' cells sit one unit up (floor 1). They fill columns 16-17 and 24-25 of rows
            // 18-19, exactly where the two platform lifts run between 0 and 1.
            Shooter98CellDef grav = Open(1f, 5f, 10, 8, 15, 1, 4);
            grav.Peg = 1;
            L.Map('L', grav);
            // 'c' fills the start area at the left edge of the map. The player starts at column 2,
            // row 19, which is a 'c' cell.
            L.Map('c', Open(0f, 3f, 10, 8, TagLift1, TagLift1, 5));
            L.Map('d', Open(0f, 2.6f, 5, 8, 0, 0, 3));
            // Door cells. Each open ceiling equals the High of the mover that covers the cell: 'k'
            // is 2.6 for the bore gate, 'K' is 3 for the hall hatch, 'z' is 3 for the shutter and
            // 'g' is 3 for the rock door.
            L.Map('k', Door(2.6f, 5, 0, 3, 3));
            L.Map('K', Door(3f, 5, 1, 3, 4));
            L.Map('z', Door(3f, 5, 1, 4, 4));
            L.Map('g', Door(3f, 5, 6, TagLift2, 3));
            L.Map('q', Open(0f, 3.5f, 18, 6, 6, 6, 2));
            L.Map('j', Open(0f, 4f, 18, 6, 6, 6, 3));
            // Cavern cells reach CavernCeiling, and 'w' and 'Y' raise the floor to 0.5.
            L.Map('y', Open(0f, CavernCeiling, 18, 6, 6, 13, 3));
            L.Map('e', Open(0f, CavernCeiling, 7, 6, 6, 13, 5));
            L.Map('w', Open(0.5f, 6f, 18, 6, 6, 13, 3));
            L.Map('Y', Open(0.5f, CavernCeiling, 18, 6, 6, 13, 3));
            // 'v' has floor and ceiling both at 4, which is also the plug mover's High. The plug
            // covers the two 'v' columns 49-50 in rows 18-19, so these cells are defined with no
            // gap between floor and ceiling.
            Shooter98CellDef lip = Open(4f, 4f, 18, 6, 25, 25, 4);
            lip.Peg = 1;
            L.Map('v', lip);
            // 'r', 'n' and 'o' fill the east chamber (columns 96-109) around the valve switch. 'n'
            // raises the floor to 0.5 and 'o' lowers the ceiling to 2.
            L.Map('r', Open(0f, 6f, 26, 8, 15, 23, 5));
            L.Map('o', Open(0f, 2f, 5, 8, 23, 23, 6));
            L.Map('n', Open(0.5f, 6f, 5, 8, 15, 23, 6));
            // 'x' and 'u' fill the exit cage at columns 69-72, rows 27-30, which is ringed by 'C'.
            // The exit trigger covers its inner 'u' cells.
            L.Map('x', Open(0f, 3.5f, 5, 8, TagLift1, TagLift1, 5));
            L.Map('u', Open(0f, 3.5f, 10, 8, TagLift1, TagLift1, 6));
            return L;
        }

        /// <summary>
        /// Only Solid and WallTex are set; every other field keeps its default.
        /// </summary>
        static Shooter98CellDef Solid(int wallTex)
        {
            Shooter98CellDef def = new Shooter98CellDef();
            def.Solid = true;
            def.WallTex = wallTex;
            return def;
        }

        /// <summary>
        /// WallTex is copied from upperTex, so an open cell's wall texture always equals its upper
        /// texture.
        /// </summary>
        static Shooter98CellDef Open(float floor, float ceiling,
            int floorTex, int ceilingTex, int lowerTex, int upperTex, int light)
        {
            Shooter98CellDef def = new Shooter98CellDef();
            def.Floor = floor;
            def.Ceiling = ceiling;
            def.FloorTex = floorTex;
            def.CeilingTex = ceilingTex;
            def.LowerTex = lowerTex;
            def.UpperTex = upperTex;
            def.WallTex = upperTex;
            def.Light = light;
            return def;
        }

        /// <summary>
        /// Cell overload of Door, with five arguments. It makes a floor-level open cell with
        /// ceiling texture 8, uses the door texture as its upper (and therefore wall) texture, and
        /// sets Peg = 1. The two Door overloads differ only in parameter count and types.
        /// </summary>
        static Shooter98CellDef Door(float openCeiling, int floorTex, int lowerTex, int doorTex, int light)
        {
            Shooter98CellDef d = Open(0f, openCeiling, floorTex, 8, lowerTex, doorTex, light);
            d.Peg = 1;
            return d;
        }

        /// <summary>
        /// Mover overload of Door. The door travels between 0 and the given open height at speed
        /// 2.5, has HomeHigh false and AutoReturn off. Use activation and key requirements are not
        /// set here; Create adjusts them afterwards by index.
        /// </summary>
        static HellMoverDef Door(int col0, int row0, int col1, int row1,
            float open, int tag, string note)
        {
            HellMoverDef m = new HellMoverDef();
            m.Kind = Shooter98MoverKind.Door;
            m.Col0 = col0; m.Row0 = row0; m.Col1 = col1; m.Row1 = row1;
            m.Low = 0f; m.High = open;
            m.HomeHigh = false;
            m.Tag = tag;
            m.Speed = 2.5f;
            m.AutoReturn = false;
            m.Note = note;
            return m;
        }

        /// <summary>
        /// Platform lift with range 0 to 1, home at the high end, speed 2, WaitTicks 70 and
        /// AutoReturn on. The route depends on this: it calls the lift, waits for it to leave home,
        /// steps on, then waits for it to be home again.
        /// </summary>
        static HellMoverDef Lift(int col0, int row0, int col1, int row1, int tag, string note)
        {
            HellMoverDef m = new HellMoverDef();
            m.Kind = Shooter98MoverKind.Lift;
            m.Col0 = col0; m.Row0 = row0; m.Col1 = col1; m.Row1 = row1;
            m.Low = 0f; m.High = 1f;
            m.HomeHigh = true;
            m.Tag = tag;
            m.Speed = 2f;
            m.WaitTicks = 70;
            m.AutoReturn = true;
            m.Note = note;
            return m;
        }

        /// <summary>
        /// A Lift-kind mover with a caller-chosen High, home high, AutoReturn off and UseActivated
        /// false. It is moved by the valve switch, whose Action is Open and whose Arg is TagPlug.
        /// </summary>
        static HellMoverDef Plug(int col0, int row0, int col1, int row1, float high,
            int tag, string note)
        {
            HellMoverDef m = new HellMoverDef();
            m.Kind = Shooter98MoverKind.Lift;
            m.Col0 = col0; m.Row0 = row0; m.Col1 = col1; m.Row1 = row1;
            m.Low = 0f; m.High = high;
            m.HomeHigh = true;
            m.Tag = tag;
            m.Speed = 2.5f;
            m.AutoReturn = false;
            m.UseActivated = false;
            m.Note = note;
            return m;
        }

        /// <summary>
        /// Route step helpers. Go builds a Goto step with arg 0, and S builds any kind with an
        /// explicit arg. Wait and FinalTarget steps pass 0,0 as coordinates and carry a mover tag
        /// or flag in arg.
        /// </summary>
        static HellRouteStep Go(float col, float row, string note = null)
        {
            return new HellRouteStep(HellRouteKind.Goto, col, row, 0, note);
        }

        static HellRouteStep S(HellRouteKind kind, float col, float row, int arg, string note)
        {
            return new HellRouteStep(kind, col, row, arg, note);
        }

        /// <summary>
        /// Arguments are the enemy type, cell position, facing in degrees and a mask. Only types 0,
        /// 1 and 2 are used, and type 2 appears once.
        /// </summary>
        static HellSpawn E(int enemy, float col, float row, float yaw, int mask)
        {
            return new HellSpawn(enemy, col, row, yaw, mask);
        }

        /// <summary>
        /// The mask defaults to 7, which sets the three low bits. Entries that pass 6 clear the
        /// lowest bit. Armour pickups pass 50 with arg 500, and weapon pickups pass arg 1 or 2.
        /// </summary>
        static HellPickupDef P(Shooter98PickupKind kind, int amount, int arg,
            float col, float row, int mask = 7)
        {
            return new HellPickupDef(kind, amount, arg, col, row, mask);
        }

        /// <summary>
        /// Assembles a new HellLevelDef from the helpers and static grids. Later entries refer to
        /// earlier arrays by position: Create itself, Objectives and Things all index into Movers,
        /// and Objectives and Things index into Switches.
        /// </summary>
        public static HellLevelDef Create()
        {
            HellLevelDef def = new HellLevelDef();
            def.Name = "Bore Station Nine";
            // One string per map row, read through the legend. A column is a character index
            // within the string, so the pickup at (15.5, 10.5) lies at the middle of column 15,
            // row 10.
            def.Rows = Rows;
            def.LightRows = LightRows;
            // Passed as a method group, so the legend is built when the level code calls the
            // factory with its textures, not here.
            def.LegendFactory = Legend;
            // The start is the 'c' cell at (2, 19), facing 90 degrees. The first route step heads
            // to (9.5, 19), the 'd' cell in column 9 of that row.
            def.StartCol = 2f;
            def.StartRow = 19f;
            def.StartYawDeg = 90f;
            def.ExitRequiresFlags = 2;
            def.Flicker = FlickerPools;

            // --- Movers ------------------------------------------------------
            def.Movers = new HellMoverDef[]
            {
                Door(21, TagLift2, 22, TagLift2, 3f, TagShutter, "hall shutter: opened by the pump switch"),
                Door(34, 18, 34, 19, 2.6f, TagGate, "bore gate"),
                Door(70, 26, 71, 26, 3f, TagRockDoor, "rock door to the exit lift"),
                Lift(16, 18, 17, 19, TagLift1, "NW platform lift"),
                Lift(24, 18, 25, 19, TagLift2, "SE platform lift (keycard)"),
                Door(16, 25, 17, 25, 3f, TagHatch, "hall hatch to the barracks (red keycard)"),
                Plug(49, 18, 50, 19, 4f, TagPlug, "blast plug: lowered by the valve switch in the pump chamber")
            };
            // These lines depend on the order of Movers above. Index 0 is the shutter and index 2
            // the rock door; the pump switch and the FlagFinalDead action open them, and use
            // activation is off. Indices 1 (bore gate) and 5 (hall hatch) need KeyRed. Reordering
            // the list means updating these indices, the Things entries and the gate objective's
            // Arg of 1.
            def.Movers[0].UseActivated = false;
            // The bore gate covers the two 'k' cells at column 34, rows 18-19. Its open height of
            // 2.6 matches the 'k' ceiling.
            def.Movers[1].KeyMask = KeyRed;
            // The rock door covers the 'g' cells at columns 70-71 of row 26, directly above the
            // exit cage.
            def.Movers[2].UseActivated = false;
            // The hall hatch covers the 'K' cells at columns 16-17 of row 25, leading south into
            // the barracks.
            def.Movers[5].KeyMask = KeyRed;

            // --- Switches ----------------------------------------------------
            def.Switches = new HellSwitchDef[]
            {
                new HellSwitchDef { Col = 26, Row = TagLift2, Action = Shooter98ActionKind.Open, Arg = TagShutter },
                new HellSwitchDef { Col = 109, Row = 7, Action = Shooter98ActionKind.Open, Arg = TagPlug }
            };

            // Switch 0 sits on the 'P' wall cell at column 26, row 12 and opens TagShutter; the
            // shutter's 'z' cells are in the same row. Switch 1 sits on the 'J' wall cell at
            // column 109, row 7 and opens TagPlug. The single trigger covers the 'u' cells at
            // columns 70-71, rows 28-29, where the route's last step ends.
            def.Triggers = new HellTriggerDef[]
            {
                new HellTriggerDef { Col0 = 70, Row0 = 28, Col1 = 71, Row1 = 29, Action = Shooter98ActionKind.Exit, Arg = 0 }
            };

            // When FlagFinalDead is set, this entry opens the TagRockDoor mover. Mover 2 has use
            // activation off, so this is how the route gets the rock door open.
            def.FlagActions = new HellFlagAction[]
            {
                new HellFlagAction { Flag = FlagFinalDead, Action = Shooter98ActionKind.Open, Arg = TagRockDoor }
            };

            // --- Pickups -------------------------------------------------------
            def.Pickups = new HellPickupDef[]
            {
                P(Shooter98PickupKind.Weapon, 8, 1, 15.5f, 10.5f),
                P(Shooter98PickupKind.Armour, 50, 500, 15.5f, 8f),
                P(Shooter98PickupKind.Ammo, 6, AmmoShells, 13.5f, 10.5f),
                P(Shooter98PickupKind.Ammo, 6, AmmoShells, 17.5f, 5.5f, 6),
                P(Shooter98PickupKind.Ammo, 6, AmmoShells, 20.5f, 10.5f),
                P(Shooter98PickupKind.Health, 25, 0, 29.5f, 10.5f),
                P(Shooter98PickupKind.Armour, 50, 500, 17.5f, 15.5f),
                P(Shooter98PickupKind.Ammo, 6, AmmoShells, 18.5f, 16.5f),
                P(Shooter98PickupKind.Ammo, 6, AmmoShells, 23.5f, 13.5f),
                P(Shooter98PickupKind.Health, 25, 0, 17.5f, 23.5f),
                P(Shooter98PickupKind.Key, KeyRed, KeyRed, 25.5f, 21.5f),
                P(Shooter98PickupKind.Health, 25, 0, 26.5f, 22.5f),
                P(Shooter98PickupKind.Weapon, 60, 2, 19.5f, 32.5f),
                P(Shooter98PickupKind.Ammo, 40, AmmoRivets, 14.5f, 32.5f),
                P(Shooter98PickupKind.Health, 25, 0, 13.5f, 27.5f),
                P(Shooter98PickupKind.Health, 25, 0, 11f, 22.5f),
                P(Shooter98PickupKind.Ammo, 6, AmmoShells, 33f, 28f),
                P(Shooter98PickupKind.Health, 25, 0, 22f, 1.5f),
                P(Shooter98PickupKind.Health, 25, 0, 30.5f, 1.5f),
                P(Shooter98PickupKind.Health, 25, 0, 33f, 23f),
                P(Shooter98PickupKind.Ammo, 40, AmmoRivets, 33f, 31f),
                P(Shooter98PickupKind.Health, 25, 0, 40.5f, 21.5f),
                P(Shooter98PickupKind.Ammo, 6, AmmoShells, 46.5f, 15.5f),
                P(Shooter98PickupKind.Health, 25, 0, 44f, 10f),
                P(Shooter98PickupKind.Ammo, 40, AmmoRivets, 52f, 6.5f),
                P(Shooter98PickupKind.Health, 25, 0, 58f, 10.5f),
                P(Shooter98PickupKind.Ammo, 6, AmmoShells, 67f, 3f),
                P(Shooter98PickupKind.Health, 25, 0, 72.5f, 7f, 6),
                P(Shooter98PickupKind.Armour, 50, 500, 82.5f, 4f),
                P(Shooter98PickupKind.Health, 25, 0, 80.5f, 9.5f, 6),
                P(Shooter98PickupKind.Ammo, 40, AmmoRivets, 87.5f, 10f),
                P(Shooter98PickupKind.Health, 25, 0, 93f, 7f, 6),
                P(Shooter98PickupKind.Health, 25, 0, 99f, CavernCeiling),
                P(Shooter98PickupKind.Health, 25, 0, 107f, CavernCeiling, 6),
                P(Shooter98PickupKind.Ammo, 6, AmmoShells, 100f, 3f),
                P(Shooter98PickupKind.Health, 25, 0, 105f, 20f),
                P(Shooter98PickupKind.Ammo, 40, AmmoRivets, 105f, 29f),
                P(Shooter98PickupKind.Health, 25, 0, 90f, 34f),
                P(Shooter98PickupKind.Ammo, 6, AmmoShells, 75f, 33.5f),
                P(Shooter98PickupKind.Health, 25, 0, 54f, 30f),
                P(Shooter98PickupKind.Ammo, 6, AmmoShells, 60f, 37f, 6),
                P(Shooter98PickupKind.Health, 25, 0, 44f, 28f, 6),
                P(Shooter98PickupKind.Health, 25, 0, 60.5f, 16f),
                P(Shooter98PickupKind.Health, 25, 0, 60.5f, 22f),
                P(Shooter98PickupKind.Armour, 50, 500, 62f, 19f),
                P(Shooter98PickupKind.Ammo, 40, AmmoRivets, 62f, 15.5f),
                P(Shooter98PickupKind.Ammo, 6, AmmoShells, 62f, 23f),
                P(Shooter98PickupKind.Health, 25, 0, 68f, 24f, 6),
                P(Shooter98PickupKind.Ammo, 40, AmmoRivets, 70f, 15.5f)
            };

            // Spawn masks use the same values as pickup masks: 7, 6 and 4. The single type-2 enemy
            // stands at (78, 19), the same cell the 'maw' objective labels in the breach cavern.
            // Two spawns are marked AsAmbush: one in the cave past the bore gate and one on the
            // sluice gallery.
            def.Spawns = new HellSpawn[]
            {
                E(0, 11f, 12f, 0f, 7),
                E(0, 11f, 26f, 180f, 6),
                E(0, 18f, 2f, 90f, 7),
                E(0, 29f, 2f, 270f, 6),
                E(0, 33f, 10f, 180f, 7),
                E(0, 33f, 24f, 0f, 7),
                E(0, 33f, 31f, 270f, 6),
                E(0, 22f, 36f, 90f, 7),
                E(0, 29.5f, 5f, 180f, 7),
                E(0, 26f, 7f, 90f, 6),
                E(0, 16f, 7f, 180f, 7),
                E(0, 17.5f, 5f, 180f, 4),
                E(0, 21.5f, 8f, 0f, 6),
                E(1, 21f, 22f, 0f, 6),
                E(1, 25.5f, 14.5f, 180f, 7),
                E(1, 17.5f, 22.5f, 90f, 4),
                E(0, 20.5f, 16f, 180f, 7),
                E(0, 23.5f, 16.5f, 270f, 7),
                E(0, 18f, 15.5f, 180f, 6),
                E(0, 26f, 21.5f, 270f, 7),
                E(0, 22f, 23f, 0f, 4),
                E(0, 16f, 27.5f, 180f, 7),
                E(0, 17f, 30f, 90f, 7),
                E(1, 17f, 32.5f, 0f, 6),
                E(0, 37f, 19f, 270f, 6),
                E(0, 41f, 16.5f, 270f, 7)
                    .AsAmbush(),
                E(1, 45.5f, 16f, 270f, 6),
                E(0, 44f, 10.5f, 90f, 6),
                E(0, 54.5f, 6.5f, 180f, 7),
                E(1, 63f, 3f, 90f, 6),
                E(0, 58.5f, 9f, 0f, 6),
                E(0, 67f, 10.5f, 90f, 4),
                E(0, 82.5f, 9f, 270f, 7),
                E(1, 86.5f, 3.5f, 270f, 6),
                E(0, 93f, 7f, 270f, 4),
                E(1, 99.5f, 3.5f, 90f, 6),
                E(0, 106.5f, 4f, 270f, 7),
                E(1, 104.5f, 11.5f, 270f, 4),
                E(0, 100f, 11f, 0f, 4),
                E(0, 105f, 18f, 0f, 6),
                E(0, 88f, 33.5f, 90f, 6),
                E(0, 66f, 33.5f, 90f, 7)
                    .AsAmbush(),
                E(1, 60.5f, 36.5f, 0f, 4),
                E(0, 54f, 31.5f, 0f, 6),
                E(0, 44f, 30f, 180f, 4),
                E(0, 64.5f, 15.5f, 270f, 7),
                E(0, 64.5f, 23f, 270f, 6),
                E(0, 72f, 16f, 270f, 7),
                E(0, 72f, 23f, 270f, 4),
                E(1, 66.5f, 19f, 270f, 6),
                E(1, 74.5f, 16.5f, 270f, 4),
                E(2, 78f, 19f, 270f, 7)
            };

            // --- Route ---------------------------------------------------------
            def.Route = new HellRouteStep[]
            {
                Go(9.5f, 19f, "out of the lift cage, through the landing door"),
                Go(11f, 19f),
                Go(11f, 2f),
                Go(33f, 2f),
                Go(33f, 8f),
                // the pump chamber: clear its corners, pull the shutter
                Go(31.5f, 8f, "pump room door"),
                Go(29.5f, 8f),
                Go(29.5f, 10.5f),
                Go(26.5f, 11.75f),
                S(HellRouteKind.Use, 26.5f, 12.5f, 0, "pump switch: opens the hall shutter"),
                S(HellRouteKind.WaitAway, 0f, 0f, TagShutter, "shutter open"),
                Go(29.5f, 10.5f),
                Go(29.5f, 8f),
                Go(33f, 8f),
                Go(33f, 2f),
                Go(22f, 2f),
                Go(22f, 14f, "through the foyer and the shutter into the hall"),
                Go(22f, 17.5f),
                // the SE platform lift, the red keycard, the barracks
                Go(25f, 17.7f),
                S(HellRouteKind.Use, 25f, 18.5f, 0, "call the SE platform lift"),
                S(HellRouteKind.WaitAway, 0f, 0f, TagLift2, "lift down"),
                Go(25f, 18.8f, "step on"),
                S(HellRouteKind.WaitHome, 0f, 0f, TagLift2, "lift up with the player"),
                Go(25.5f, 21.5f, "red keycard"),
                Go(22.5f, 22.5f, "off the platform"),
                Go(21f, 24.2f),
                Go(17f, 24.6f),
                S(HellRouteKind.Use, 17f, 25.5f, 0, "hall hatch (red keycard)"),
                S(HellRouteKind.WaitAway, 0f, 0f, TagHatch, "hatch open"),
                Go(17f, 27.5f, "the barracks"),
                Go(17f, 32f),
                Go(19.5f, 32.5f, "rivet driver"),
                Go(14.5f, 32.5f),
                Go(17f, 34f),
                Go(17f, 36f),
                Go(33f, 36f, "the bottom ring"),
                Go(33f, 20f),
                Go(33.7f, 19f),
                S(HellRouteKind.Use, 34.5f, 19f, 0, "bore gate (red keycard)"),
                S(HellRouteKind.WaitAway, 0f, 0f, TagGate, "gate open"),
                Go(36f, 19f, "the rock passage"),
                Go(42f, 18.5f, "Sump Mouth cave: the plug is shut"),
                Go(44f, 14f),
                Go(44f, 7f, "north tunnel"),
                Go(56f, 7f, "coolant gallery"),
                Go(58.5f, 6f, "relay room"),
                Go(58.5f, 3f),
                Go(66.5f, 3f),
                Go(67.5f, 7f),
                Go(69f, 7f),
                Go(76f, 7f),
                Go(78f, 8f, "compressor deck"),
                Go(82.5f, 8f),
                Go(82.5f, 4f),
                Go(86.5f, 4f),
                Go(87.5f, 6.5f),
                Go(89f, 7f),
                Go(96f, 7f, "to the pump chamber"),
                Go(99.5f, 6.5f),
                Go(100.5f, 4.5f),
                Go(105.5f, 4.5f),
                Go(107.5f, 7f),
                Go(108.6f, 7.5f),
                S(HellRouteKind.Use, 109.5f, 7.5f, 0,
                  "valve switch: lowers the blast plug"),
                Go(106f, 10f, "the descent"),
                Go(105f, 13f),
                Go(105f, 33.5f),
                Go(62f, 34f, "sluice gallery"),
                Go(59.5f, 30f, "sluice room"),
                Go(54.5f, 30f),
                Go(52.5f, 34f),
                Go(44f, 34f),
                Go(44f, 24f, "south tunnel"),
                Go(44f, 20f),
                Go(47f, 19f, "the plug"),
                S(HellRouteKind.WaitAway, 0f, 0f, TagPlug, "plug down"),
                Go(50f, 19f),
                Go(58f, 19f, "approach tunnel"),
                Go(62f, 19f, "the breach cavern"),
                Go(68f, 19f),
                Go(72f, 19.5f),
                S(HellRouteKind.FinalTarget, 0f, 0f, FlagFinalDead,
                  "the Breachmaw dies: flag 1, the rock door opens"),
                S(HellRouteKind.WaitAway, 0f, 0f, TagRockDoor, "rock door open"),
                Go(71f, 23f),
                Go(71f, 26.5f),
                Go(71f, 29f, "exit lift pad: Mission Exited")
            };

            // --- Labels and game text -----------------------------------------
            def.Objectives = new PartWayObjectiveDef[]
            {
                new PartWayObjectiveDef
                {
                    // Objectives are listed in the order the route meets them. The SwitchUsed Args
                    // 0 and 1 match the pump and valve positions in Switches, and the MoverOpen
                    // Arg 1 matches the bore gate's position in Movers. KeyHeld and GoalFlag take
                    // the key and flag values. Col and Row place each label; for example, 'card'
                    // at (25, 21) sits beside the keycard pickup at (25.5, 21.5).
                    Text = "pump", Col = 26, Row = 12,
                    Kind = Shooter98GameObjectiveKind.SwitchUsed, Arg = 0
                },
                new PartWayObjectiveDef
                {
                    Text = "card", Col = 25, Row = 21,
                    Kind = Shooter98GameObjectiveKind.KeyHeld, Arg = KeyRed
                },
                new PartWayObjectiveDef
                {
                    Text = "gate", Col = 34, Row = 18,
                    Kind = Shooter98GameObjectiveKind.MoverOpen, Arg = 1
                },
                new PartWayObjectiveDef
                {
                    Text = "valve", Col = 109, Row = 7,
                    Kind = Shooter98GameObjectiveKind.SwitchUsed, Arg = 1
                },
                new PartWayObjectiveDef
                {
                    Text = "maw", Col = 78, Row = 19,
                    Kind = Shooter98GameObjectiveKind.GoalFlag, Arg = FlagFinalDead
                },
                new PartWayObjectiveDef
                {
                    Text = "exit", Col = 70, Row = 28,
                    Kind = Shooter98GameObjectiveKind.Exited
                }
            };

            // Game things attach string keys to entries of Switches or Movers, chosen by Kind and
            // Index. Both switches get a use key and a done key, the gate, shutter, hatch and plug
            // get a locked key, and the rock door gets a done key. Movers 3 and 4, the platform
            // lifts, have no entry.
            def.Things = new Shooter98GameThing[]
            {
                new Shooter98GameThing
                {
                    // Index here is a position in Switches (or Movers), not a mover tag.
                    Kind = Shooter98GameThingKind.Switch, Index = 0,
                    UseKey = "hell.use.pump",
                    DoneKey = "hell.level.bore.line.shutter"
                },
                new Shooter98GameThing
                {
                    Kind = Shooter98GameThingKind.Switch, Index = 1,
                    UseKey = "hell.use.valve",
                    DoneKey = "hell.level.bore.line.plug"
                },
                new Shooter98GameThing
                {
                    Kind = Shooter98GameThingKind.Mover, Index = 0,
                    LockedKey = "hell.use.shutter"
                },
                new Shooter98GameThing
                {
                    Kind = Shooter98GameThingKind.Mover, Index = 1,
                    LockedKey = "hell.use.locked"
                },
                new Shooter98GameThing
                {
                    Kind = Shooter98GameThingKind.Mover, Index = 2,
                    DoneKey = "hell.level.bore.line.rock_door"
                },
                new Shooter98GameThing
                {
                    Kind = Shooter98GameThingKind.Mover, Index = 5,
                    LockedKey = "hell.use.locked"
                },
                new Shooter98GameThing
                {
                    Kind = Shooter98GameThingKind.Mover, Index = 6,
                    LockedKey = "hell.use.plug"
                }
            };

            // The Route above follows the order the gating forces. The pump switch comes before
            // the route crosses the shutter row at column 22. The keycard, reached by riding the
            // SE lift, comes before both keyed doors. The valve Use has no wait after it; the
            // route waits for TagPlug to leave home only on reaching the plug at (47, 19).
            // FinalTarget names FlagFinalDead and is followed by a wait on TagRockDoor before the
            // walk to the exit trigger.
            return def;
        }

        // --- The map ---------------------------------------------------------

        public static readonly string[] Rows = new string[]
        {
"################################################################################################################",
"##########.......d.........d......######################IIIIIIIIIIIIII######IIIIIIIIIIIIII######IIIIWWWWWWWIII##",
"##########.......d.........d......######################I,,,,,,,,,,,,I######IhhIIhhhhhhhhI######IrrrrrrrrrrrrI##",
"##########..#SSddSS#,,,,#RRRRRR#..######################I,,,,,,,,,,,,I######IhhIIhhhhhhhhI######IrrrrrrrrrrrrI##",
"##########..S,,,,,,S,,,,R,,,,,,R..######################I,,,IIIIII,,,I######IhhIIhhhhhhhhI######IrrrrrrrrrrrrI##",
"##########..S,S,,,,S,,,,R,,,,,,R..########BVBIIIIIIIIIIII,,,IIIIII,,,IIIIIIIIhhIIhhhhhhhhIIIIIIIIrrrrrrrrrrrrI##",
"##########..S,S,,,,S,,,,R,,RR,,R..########Vqq............,,,IIIIII,,,........hhIIhhhhhhhh........rrrrnnnnrrroI##",
"##########..S,,,,,,S,,,,R,,RR,,d..########Fqq............,,,IIIIII,,,........hhhhhhhIIhhh........rrrrnAAnrrroJ##",
"##########ddS,,,,,,S,,,,R,,RR,,d..########FqqIIIIIIIIIIII,,,IIIIII,,,IIIIIIIIhhhhhhhIIhhhIIIIIIIIrrrrnAAnrrroI##",
"##########..S,,,,SSS,,,,R,,,,,,R..########FqqI##########I,,,IIIIII,,,I######IhhhhhhhIIhhhI######IrrrrnnnnrrrrI##",
"##########..S,,,,,,S,,,,R,,,,,,R..########FqqI##########I,,,,,,,,,,,,I######IhhhhhhhIIhhhI######IrrrrrrrrrrrrI##",
"##########..S,,,,,,S,,,,R,,,,,,R..########FqqI##########I,,,,,,,,,,,,I######IhhhhhhhIIhhhI######IrrrrrrrrrrrrI##",
"##########..#SSSSSSSSzzSSRPRRRR#dd########FqqI##########IIIIIIIIIIIIII######MMMMMMMIIIIIII######IrrrrrrrrrrrrI##",
"##########..###ShhhhhhhhhhhhS###..####FFFFFqqFFFFF########BVBBMMMMMBVBBVBBMMMMMMMM##############IrrrrrrrrrrrrI##",
"##########..###SpppphhhhhhhhS###..####FwwjjjjjjwwM########VyYYYYYYYYYYYYYYYYYYYYyM##############IIIIIIIIqqIIII##",
"###SSSSSS#..###SpppphhhhShShS###..W###FjjjjjjjjjjM########ByyyyyyyyyyyyyyyyyyyyyyM#####################IqqI#####",
"##S,,,,,,S..###SpppphhhhhhhhS###..W###FjjjjjjjjjjM########ByyyyyyyyyyyeeeeyyyyyyyM#####################FqqF#####",
"#CC,,,,,,S..###SpppphhhhhhhhS###..WBBVFjjjjjjjjjjMFBVBBVBBVyyyeeeeyyeeeeeeyyyyyyyM#####################FqqF#####",
"Ccc,,,,,,d..###SLLhhhDDhLLhhS###..kqqqqjjjjjjjjjjvvqqqqqqqqyyyeeeeyyeeyyyyyyyyyyyM#####################FqqF#####",
"Ccc,,,,,,d..###SLLhhhDDhLLhhS###..kqqqqjjeejjjjjjvvqqqqqqqqyyyyyyyyyyyyyyyyyyyyyyM#####################FqqF#####",
"#CC,,,,,,S..###ShhhhhhhhppppS###..WBBVFjjjjjjeejjMFBVBBVBBVyyyyyyyyyyyyyyyyyyyyyyM#####################MqqM#####",
"##S,,,,,,S..###ShhhShhhhppppS###..W###FjjejjjjjjjM########ByyyyyyyeeeeyyyeeeeyyyyM#####################MqqM#####",
"###SSSSSS#..###ShhhhhhhhppppS###..W###FjjjjjjjjjjM########FyyyeeeyeeeeyyyeeeeyyyyM#####################MqqM#####",
"##########..###ShhhShhhhppppS###..####FwwjjjjjjwwM########FyyyeeeyyyyyyyyyyyyyyyyM#####################MqqM#####",
"##########..###ShhhhhhhhhhhhS###..####FFFFFqqFFFFF########FyyyyyyyyyyyyyyyyyyyyyyM#####################MqqM#####",
"##########..#RRRKKRRRSSSSSSS####..########FqqF############FyYYYYYYYYyyyyyyYYYYYYyM#####################FqqF#####",
"##########..R,,,,,,,,R##########..########FqqF############FFFFMMMMMFFFggFFMMMMMMMM#####################FqqF#####",
"##########..R,,,,,,,,R##########..########FqqF######################CxxxxC#############################FqqF#####",
"##########..R,RR,,RR,R##########..########FqqF#####IIIIIIIIIIIII####CxuuxC#############################FqqF#####",
"##########ddR,,,,,,,,R##########dd########FqqF#####I,,,,,,,,,,,I####CxuuxC#############################FqqF#####",
"##########..R,,,,,,,,R##########..########FqqF#####I,,,,,,,,,,,I####CxxxxC#############################FqqF#####",
"##########..R,RR,,RR,R##########..########FqqF#####I,,,,III,,,,I####FCCCCF#############################FqqF#####",
"##########..R,,,,,,,,R##########..########FqqFFFFFII,,,,III,,,,IIFFFFFFFFFMMMMMMFFFFFFFFFFFFMMMMMMFFFFFFqqF#####",
"##########..R,,,,,,,,R##########..########Fqqqqqqqqq,,,,III,,,,qqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqF#####",
"##########..#RRRddRRR###########..########Fqqqqqqqqq,,,,III,,,,qqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqF#####",
"##########.......d.........d......########FFFFFFFFII,,,,III,,,,IIFFFFFFFFFMMMMMMFFFFFFFFFFFFMMMMMMFFFFFFFFF#####",
"##########.......d.........d......#################I,,,,III,,,,I################################################",
"###################################################I,,,,,,,,,,,I################################################",
"###################################################I,,,,,,,,,,,I################################################",
"###################################################IIIIIIIIIIIII################################################"
        };

        /// <summary>
        /// Character grid assigned to the level's LightRows field. Each character is '.' or a digit
        /// from 2 to 7.
        /// </summary>
        public static readonly string[] LightRows = new string[]
        {
"................................................................................................................",
"..........444433444445665444445544..............................................................................",
"..........444433444445665444445544.......................555333333555........554444444555........555555555555...",
"..........554444444455554444444444.......................555333333555........554444444555........544455554445...",
"..........554555555455554556666444.......................555444444555........554444444555........544455554445...",
"..........554555555455554556666444.......................555444444555........554444444555........544666666445...",
"..........554556655455554666666433.........223355533322225554444445553322233355444444455533553333544666666446...",
"..........444556655455554666666433.........223355533322225554444445553322233355444444455533553333544666666446...",
"..........444556655454454666666433.........33............555444444555........554444444555........544666666446...",
"..........444556655454454676666433.........33............555444444555........554444444555........544666666445...",
"..........334555555454454676666433.........33............555333333555........554444444555........544666666445...",
"..........334555555454454676666444.........33............555333333555........554444444555........544455554445...",
"..........334444444444444444444444.........33....................................................544455554445...",
"..........334444555555555555444444.........33....................................................555555555555...",
"..........334444666655555555444444.....4444444455..........4444444455555555444444.......................44......",
"..........444444666644444455444455.....4444444455..........4445555555555555666666.......................44......",
"...666666.444444666644444455444466.....4444444455..........4445555555555555666666.......................44......",
"...666666.444444666666664455444466.....4444444455..........4445555555555555667777.......................44......",
".556666665554444554467764455444455.2222444444445544332233554445555555555555667777.......................44......",
".556666665664444554467764455444444.2222444444445544332233554445555555555555667777.......................33......",
"...666666.664444554466666666444444.....4444444455..........4444444455555555667777.......................33......",
"...666666.554444554444446677444444.....4444444455..........4444444455555555667777.......................33......",
"..........444444554444446677444433.....4444444455..........4444444455555555667777.......................33......",
"..........444444555555556666444433.....4444444455..........4444444455555555666666.......................33......",
"..........334444555555555555444433.........33..............4444444455555555666666.......................44......",
"..........334444444444444444444433.........44..............4444444455555555444444.......................44......",
"..........334444444444444444444433.........44........................4444...............................44......",
"..........334444444444444444444433.........44........................5555...............................44......",
"..........334444444444444444444444.........44........................5775...............................33......",
"..........444455555544444444444444.........33.......55555555555......5775...............................33......",
"..........444455555544444444444444.........33.......56665555445......5555...............................33......",
"..........554444444444444444444455.........33.......56665555445.........................................33......",
"..........554444444444444444444455.........33.......56665555445.........................................33......",
"..........554443333444444444444455.........334555554566655554433444455555555544433333334333334444455555555......",
"..........554444444444444444444455.........334555554555555554433444455555555544433333334333334444455555555......",
"..........445665444433333344443344..................55555555445.................................................",
"..........445665444433333344443344..................54445555445.................................................",
"....................................................54445555445.................................................",
"....................................................54445555445.................................................",
"................................................................................................................"
        };

        /// <summary>
        /// Seven pools of five integers each, assigned to the level's Flicker field in Create. Like
        /// Rows and LightRows, this one array instance is shared by every definition Create
        /// returns.
        /// </summary>
        public static readonly int[][] FlickerPools = new int[][]
        {
            new int[] { 10, 19, 11, 20, 4 },
            new int[] { 22, 1, 23, 2, 4 },
            new int[] { 32, 16, 33, 17, 4 },
            new int[] { 26, 9, 26, 11, 5 },
            new int[] { 47, 6, 49, 7, 2 },
            new int[] { 100, 5, 105, 10, 4 },
            new int[] { 77, 17, 80, 22, 4 }
        };
    }
}
