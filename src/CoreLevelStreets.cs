/*
 * Defines the Core Level as character maps and builds it into a level. The constructor parses Map
 * through the cell legend, overrides sky-cell ceilings from Ceilings, loads Lights and builds the
 * level, then makes the sky and the prop list. ApplyCeilings and Z both put text row 0 at the
 * highest z. X, Z, P and Spawn turn map columns and rows into world units. SkyRuleViolations and
 * Reachability check the built level: the first flags sky cells lower than a roofed neighbour, and
 * the second flood-fills from the start and reports walkable cells it cannot reach.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    // The Core Level geography: a cell map with per-cell ceilings and lights,
    // the placed props, the player start and the machine spawns.
    //
    // Map legend:
    //   '#', 'W', 'w', 'C', 'S'   solid walls with different wall textures
    //   '.', ':', '|', '-'        open floor with different floor textures
    //   ','                        raised open floor
    //   'a'                        open floor, darker
    //   '_'                        raised platform
    //   'r', 'R', 'm'              raised reactor floors
    //   'h', 'H'                   high pads
    //   'n', ';'                   roofed raised floor (ceiling 3 / 4.5)
    //   'o'                        roofed floor (ceiling 4.5)
    public sealed class CoreLevelStreets
    {
        /// <summary>
        /// World units per map cell. X(13.5) is 27, and Z converts rows with the same factor.
        /// </summary>
        public const float CellSize = 2f;
        // Highest floor rise a walker can step up.
        public const float StepUp = 0.6f;
        // Headroom needed to stand in a cell.
        public const float Headroom = 1.8f;
        /// <summary>
        /// These symbols are only used to decide which cells Reachability counts and reports. 'h',
        /// 'H' and the solid symbols are not among them.
        /// </summary>
        public const string WalkableSymbols = ".:|-,noa_;rRm";

        /// <summary>
        /// Bit masks this class tests on Level.Flags. A cell can carry SolidFlag, SkyFlag, or
        /// neither, which is a roofed cell.
        /// </summary>
        private const int SkyFlag = 1;
        private const int SolidFlag = 2;

        public readonly CorePalette Palette;
        public readonly CoreLevelTextures Textures;
        public readonly Shooter98Level Level;
        public readonly Shooter98Texture Sky;
        public readonly CorePropPlacement[] Props;

        /// <summary>
        /// The lowest light value MachineLight returns.
        /// </summary>
        public const int MachineMinLight = 5;

        /// <summary>
        /// ApplyCeilings reads the Flags that Parse set, so it must come after Parse. Ceilings,
        /// lights and the side-shade values are all set before Level.Build is called.
        /// </summary>
        public CoreLevelStreets(CorePalette palette)
        {
            Palette = palette;
            Textures = new CoreLevelTextures(palette);
            Level = Shooter98Level.Parse(Map, Legend(), Textures.All, CellSize);
            ApplyCeilings(Level, Ceilings);
            Level.SetLightRows(Lights);
            Level.SideShadeX16 = -16;
            Level.SideShadeZ16 = 0;
            Level.Build();
            Sky = CoreLevelSky.Build(palette);
            Props = BuildProps();
        }

        /// <summary>
        /// Solid symbols differ only in wall texture. Most open symbols go through Open, which
        /// makes sky cells with a 9-unit ceiling. 'n', 'o' and ';' are written out in full without
        /// Sky, so they are roofed at 3 or 4.5.
        /// </summary>
        private static Shooter98CellLegend Legend()
        {
            return new Shooter98CellLegend()
                .Map('#', new Shooter98CellDef { Solid = true, WallTex = 0 })
                .Map('W', new Shooter98CellDef { Solid = true, WallTex = 1 })
                .Map('w', new Shooter98CellDef { Solid = true, WallTex = 2 })
                .Map('C', new Shooter98CellDef { Solid = true, WallTex = 3 })
                .Map('S', new Shooter98CellDef { Solid = true, WallTex = 9 })
                .Map('.', Open(0f, 4, 3, 3))
                .Map(':', Open(0f, 11, 3, 3))
                .Map('|', Open(0f, 5, 3, 3))
                .Map('-', Open(0f, 6, 3, 3))
                .Map(',', Open(0.15f, 7, 3, 3))
                .Map('a', Open(0f, 4, 3, 2))
                .Map('_', Open(0.3f, 3, 3, 3))
                .Map('r', Open(0.5f, 8, 8, 3))
                .Map('R', Open(1f, 8, 8, 3))
                .Map('m', Open(1.5f, 8, 8, 3))
                .Map('h', Open(1.2f, 8, 0, 3))
                .Map('H', Open(3.5f, 8, 0, 3))
                .Map('n', new Shooter98CellDef
                {
                    Floor = 0.15f, Ceiling = 3f, FloorTex = 7, CeilingTex = 3,
                    WallTex = 0, LowerTex = 3, UpperTex = 2, Light = 1,
                })
                .Map('o', new Shooter98CellDef
                {
                    Floor = 0f, Ceiling = 4.5f, FloorTex = 4, CeilingTex = 10,
                    WallTex = 3, LowerTex = 3, UpperTex = 3, Light = 1,
                })
                .Map(';', new Shooter98CellDef
                {
                    Floor = 0.15f, Ceiling = 4.5f, FloorTex = 7, CeilingTex = 10,
                    WallTex = 3, LowerTex = 3, UpperTex = 3, Light = 1,
                });
        }

        // An open-sky cell.
        private static Shooter98CellDef Open(float floor, int floorTex, int lowerTex, int light)
        {
            // A sky cell with a fixed ceiling of 9 that ApplyCeilings can later override. This
            // overload shares its name with the standability check Open(Shooter98Level, int).
            return new Shooter98CellDef
            {
                Floor = floor, Ceiling = 9f, Sky = true, FloorTex = floorTex,
                WallTex = 0, LowerTex = lowerTex, UpperTex = 3, Light = light,
            };
        }

        // Ceiling overrides for sky cells: '1'-'9' = metres, 'a' = 10, 'b' = 11,
        // anything else keeps the cell's own ceiling.
        private static void ApplyCeilings(Shooter98Level lv, string[] rows)
        {
            // Each row is read to its own length, so a short Ceilings row leaves the remaining
            // cells unchanged.
            for (int row = 0; row < rows.Length; row++)
            {
                for (int col = 0; col < rows[row].Length; col++)
                {
                    char c = rows[row][col];
                    float ceiling;
                    // c - '0' turns '6' into 6. '0' falls outside the range and takes the -1 path.
                    if (c >= '1' && c <= '9') ceiling = c - '0';
                    else if (c == 'b') ceiling = 11f;
                    else if (c == 'a') ceiling = 10f;
                    else ceiling = -1f;

                    // Rows are flipped. In a level as deep as Map's 28 rows, text row 0 maps to z
                    // = 27 and text row 27 to z = 0.
                    int i = (lv.Depth - 1 - row) * lv.Width + col;
                    // The -1 sentinel fails ceiling > 0, and cells without SkyFlag are skipped.
                    // Roofed and solid cells therefore keep the ceiling their legend gave them.
                    if (ceiling > 0f && (lv.Flags[i] & SkyFlag) != 0)
                        lv.Ceiling[i] = ceiling;
                }
            }
        }

        // Map columns -> level world units.
        public static float X(float col) { return col * CellSize; }
        /// <summary>
        /// For ScoutSpawn, column 17.6 gives X = 35.2, row 14.5 gives Z = (28 - 14.5) * 2 = 27, and
        /// -110 degrees becomes about -1.92 radians.
        /// </summary>
        private static CoreMachineSpawn Spawn(string id, float col, float row, float yawDeg)
        {
            return new CoreMachineSpawn { Id = id, X = X(col), Z = Z(row), Yaw = yawDeg * Mathf.Deg2Rad };
        }
        // Machine model shading reads the level's cell light, never below MachineMinLight.
        public int MachineLight(float x, float z)
        {
            // The result is never below MachineMinLight. If LightAt returns 3, the machine is
            // shaded at 5; a value of 7 passes through unchanged.
            return Math.Max(Level.LightAt(x, z, 2), MachineMinLight);
        }
        /// <summary>
        /// Unlike X, rows are flipped. Row 0 gives 56, row 27 gives 2, and a fractional row such as
        /// 1.32 gives 53.36.
        /// </summary>
        public static float Z(float row)
        {
            return (Map.Length - row) * CellSize;
        }
        /// <summary>
        /// Converts like Spawn; burning defaults to false. The first console lands at X = 27, Z =
        /// 53.36 and yaw pi.
        /// </summary>
        private static CorePropPlacement P(CorePropKind kind, float col, float row, float yawDeg,
                                           bool burning = false)
        {
            return new CorePropPlacement
            {
                Kind = kind, X = X(col), Z = Z(row),
                Yaw = yawDeg * Mathf.Deg2Rad, Burning = burning,
            };
        }

        /// <summary>
        /// Returns a new array of 23 placements on each call, in the order listed.
        /// </summary>
        private static CorePropPlacement[] BuildProps() { return new[] {
            P(CorePropKind.Console, 13.5f, 1.32f, 180f),
            P(CorePropKind.Pylon, 17.5f, 1.5f, 0f),
            P(CorePropKind.Barrier, 11.3f, 6.6f, 12f),
            P(CorePropKind.Barrel, 16.5f, 5.5f, 0f, true),
            P(CorePropKind.Barrier, 11.7f, 9.7f, -8f),
            P(CorePropKind.Barrel, 16.5f, 10.3f, 0f, true),
            P(CorePropKind.Barrel, 16.62f, 11f, 30f),
            P(CorePropKind.Car, 12.2f, 14.9f, 18f, true),
            P(CorePropKind.Pylon, 21.5f, 13.5f, 8f),
            P(CorePropKind.Barrel, 20.4f, 12.4f, 0f, true),
            P(CorePropKind.Barrel, 4.5f, 14.5f, 0f, true),
            P(CorePropKind.Barrel, 4.35f, 15.25f, 40f),
            P(CorePropKind.TrafficLight, 16.75f, 17.3f, 0f),
            P(CorePropKind.TrafficLight, 10.3f, 21.7f, 180f),
            P(CorePropKind.Car, 21.5f, 19.5f, 96f, true),
            P(CorePropKind.Car, 7f, 18.9f, 76f),
            P(CorePropKind.Barrier, 25.4f, 18.3f, 90f),
            P(CorePropKind.Barrier, 25.6f, 19.5f, 84f),
            P(CorePropKind.Barrier, 25.3f, 20.7f, 95f),
            P(CorePropKind.Barrel, 9.6f, 21.55f, 0f),
            P(CorePropKind.Barrel, 11.4f, 18.4f, 0f, true),
            P(CorePropKind.Car, 14.6f, 22.8f, -14f),
            P(CorePropKind.Barrier, 12.4f, 25.2f, 4f),
        }; }

        /// <summary>
        /// Direction codes: 0 is +x and 1 is -x, while StepZ makes 2 +z and 3 -z. Each code moves
        /// along one axis only, so the four codes give the orthogonal neighbours and never a
        /// diagonal.
        /// </summary>
        private static int StepX(int dir) { return dir == 0 ? 1 : dir == 1 ? -1 : 0; }
        private static int StepZ(int dir) { return dir == 2 ? 1 : dir == 3 ? -1 : 0; }

        // Counts sky cells whose roofed (neither sky nor solid) neighbour has a higher ceiling.
        public int SkyRuleViolations(List<string> report = null)
        {
            var lv = Level;
            int violations = 0;
            for (int z = 0; z < lv.Depth; z++)
            {
                for (int x = 0; x < lv.Width; x++)
                {
                    int i = z * lv.Width + x;
                    // Only open sky cells are checked as the lower side of a pair.
                    if ((lv.Flags[i] & SkyFlag) == 0 || (lv.Flags[i] & SolidFlag) != 0) continue;
                    for (int dir = 0; dir < 4; dir++)
                    {
                        int nx = x + StepX(dir);
                        int nz = z + StepZ(dir);
                        // Neighbours outside the grid are skipped, so edge cells have fewer than
                        // four checks.
                        if (!lv.InBounds(nx, nz)) continue;
                        int n = nz * lv.Width + nx;
                        // Masking both flags and testing for zero picks out roofed cells only.
                        // Solid and sky neighbours never count, whatever their ceiling.
                        if ((lv.Flags[n] & (SkyFlag | SolidFlag)) == 0 && lv.Ceiling[n] > lv.Ceiling[i])
                        {
                            violations++;
                            report?.Add("sky cell " + x + "," + z + " ceiling " + lv.Ceiling[i]
                                        + " < neighbour " + nx + "," + nz + " " + lv.Ceiling[n]);
                        }
                    }
                }
            }
            return violations;
        }

        // Flood fill from the start over standable cells, stepping up at most StepUp.
        // Returns the number of cells reached.
        public int Reachability(out int walkable, out int unreachable, List<string> report = null)
        {
            var lv = Level;
            var seen = new bool[lv.Width * lv.Depth];
            var queue = new Queue<int>();
            // StartX and StartZ are already world units and go straight into CellIndexAt. They are
            // not map columns like the ones P and Spawn take; 27 is column 13.5 by X's scale.
            int start = lv.CellIndexAt(StartX, StartZ);
            // Cells are marked when queued, not when dequeued, so each cell enters the queue once
            // and reached counts it once.
            seen[start] = true;
            queue.Enqueue(start);
            int reached = 0;
            while (queue.Count > 0)
            {
                int i = queue.Dequeue();
                reached++;
                int x = i % lv.Width;
                int z = i / lv.Width;
                for (int dir = 0; dir < 4; dir++)
                {
                    int nx = x + StepX(dir);
                    int nz = z + StepZ(dir);
                    if (!lv.InBounds(nx, nz)) continue;
                    int n = nz * lv.Width + nx;
                    // Only rises are limited; drops of any height pass. The bound sits just above
                    // StepUp, so a rise of exactly 0.6 is allowed. 'r' (0.5) to 'R' (1.0) passes,
                    // while '.' (0) to 'R' is a rise of 1.0 and is blocked.
                    if (!seen[n] && Open(lv, n) && !(lv.Floor[n] - lv.Floor[i] > 0.60010004f))
                    {
                        seen[n] = true;
                        queue.Enqueue(n);
                    }
                }
            }
            // walkable and unreachable are counted by symbol, while reached counts every visited
            // cell whatever its symbol. reached therefore need not equal walkable - unreachable.
            walkable = 0;
            unreachable = 0;
            for (int i = 0; i < seen.Length; i++)
            {
                if (WalkableSymbols.IndexOf(lv.Symbol[i]) < 0) continue;
                walkable++;
                if (!seen[i])
                {
                    unreachable++;
                    // The reported coordinates are cell x and z indices, not Map column and text
                    // row; z runs opposite to the text rows.
                    report?.Add("unreachable " + lv.Symbol[i] + " at " + (i % lv.Width) + "," + (i / lv.Width));
                }
            }
            return reached;
        }

        // A cell is standable if it is not solid and is either open to the sky
        // or has at least Headroom between floor and ceiling.
        static bool Open(Shooter98Level lv, int i)
        {
            // Sky cells count as standable at any ceiling. Roofed cells need at least 1.8 of
            // headroom: an 'n' cell has 3 - 0.15 = 2.85 and passes.
            if ((lv.Flags[i] & SolidFlag) != 0) return false;
            return (lv.Flags[i] & SkyFlag) != 0
                || lv.Ceiling[i] - lv.Floor[i] >= Headroom;
        }

        /// <summary>
        /// A 28 by 28 grid. Ceilings and Lights line up with it cell for cell. Map must stay
        /// declared above the spawn fields, because static initialisers run in text order and Spawn
        /// reads Map.Length through Z.
        /// </summary>
        public static readonly string[] Map = new[]
        {
            "#########wwwwwwwww##########",
            "#ww#w#Ww#,,,,,,,,,#ww#ww#ww#",
            "#ww#w#ww#,.......,#ww#ww#ww#",
            "#w#Ww#W##,.......,##w#ww#ww#",
            "##w#ww#w#,.......,#w#Ww#w#w#",
            "#w#Ww#W#w#,.:|..,#Ww#W#wW#w#",
            "#w#Ww#Ww##,.rr..,#W#wW#w#ww#",
            "#w#Ww#Ww##;oRmro;#Ww#Ww#W#w#",
            "#w#W#w#w##CorRRoC#W#ww#w#ww#",
            "#w#ww#W#w#,..r:.,#Ww#w#wW#w#",
            "#w#W#ww#w#,..|..,#HHhHHH#w##",
            "####aaaaaa,..|..,w_r__RR##w#",
            "####a#W#w#,..|..,_____rm#w##",
            "####a#w#w#,.:|..,h_____R##w#",
            "####a#W#Sn,..|..,___r___#ww#",
            "####a#w#Sn,..|..,HrR____##w#",
            "####a#W#w#,..|:.,#HHH#hH#w##",
            "####,,,,,,,.....,,,,,,,,,,,#",
            "####,........:..,......:...#",
            "####,------.....-----------#",
            "####,...:......:,..........#",
            "####,,,,,,,.....,,,,,,,,,,,#",
            "#w#w#HmRrr,..|..,#W#w#ww#w##",
            "#w#W#HmmRr,:.|..,nS#w#w#Ww##",
            "#w#w#HHmRr,..|..,nS#w#w#W#w#",
            "#w#W###HH#,..|..,#W#w#ww#w##",
            "##########,..|..,###########",
            "############################",
        };

        // Cell ceilings for sky cells ('.' = keep; 1-9 = metres; 'a' = 10, 'b' = 11).
        public static readonly string[] Ceilings =
        {
            "............................",
            ".........aaaaaaaaa..........",
            ".........aaaaaaaaa..........",
            ".........aaaaaaaaa..........",
            ".........aaaaaaaaa..........",
            "............................",
            "..........6666666...........",
            "............666.............",
            "............666.............",
            "..........6666666...........",
            "..................888888....",
            "....777777........888888....",
            "....7............8888888....",
            "....7............8888888....",
            "....7............8888888....",
            "....7............8888888....",
            "....7.............888888....",
            "....8888888.....8888888888..",
            "....8888888.....8888888888..",
            "....8888888.....8888888888..",
            "....8888888.....8888888888..",
            "....8888888.....8888888888..",
            ".....77777..................",
            ".....77777..................",
            ".....77777..................",
            ".......77...................",
            "............................",
            "............................",
        };

        // Per-cell light rows.
        public static readonly string[] Lights =
        {
            "............................",
            ".............4..............",
            "............343.............",
            "............333.............",
            "..............445...........",
            ".............4456...........",
            "..............445...........",
            "............................",
            "...............3............",
            "...............45...........",
            "..............456...........",
            "...............45..454......",
            "..................45654.....",
            "....4......454....4554......",
            "...565....45654..5554.......",
            "...565....45754.............",
            "....4......454..............",
            "..........454.......345.....",
            "..........565......45754.4..",
            "..........454......457545...",
            "....................345..5..",
            "........3...................",
            ".......343..................",
            "........3...................",
            "............................",
            "............................",
            "............................",
            "............................",
        };

        /// <summary>
        /// Start position in world units, passed straight to CellIndexAt by Reachability.
        /// </summary>
        public static readonly float StartX = 27f;
        public static readonly float StartZ = 3.6f;
        public static readonly float StartYaw = 0f;

        /// <summary>
        /// Built during static initialisation, after Map, by converting column 17.6 and row 14.5
        /// through Spawn.
        /// </summary>
        public static readonly CoreMachineSpawn ScoutSpawn = Spawn("Scout", 17.6f, 14.5f, -110f);
        public static readonly CoreMachineSpawn CarrierSpawn = Spawn("Carrier", 14.6f, 3.2f, 180f);
        /// <summary>
        /// Lists both spawns in Scout, Carrier order.
        /// </summary>
        public static readonly CoreMachineSpawn[] MachineSpawns = { ScoutSpawn, CarrierSpawn };
    }
}
