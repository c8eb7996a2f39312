/*
 * Defines one complete level as static data: a character map (Rows) whose symbols are looked up in
 * a legend of cell specs, a matching grid of per-cell light digits (Lights), and a FlawLevelDef
 * (Def) that adds stairs, movers, switches, an exit trigger, pickups, enemy spawns, a scripted
 * route, objectives and interactable things. Small factory helpers build the legend entries,
 * spawns, pickups and route steps, so each table entry stays one short call. Nothing runs here
 * except static initialisation: Def is built once from Rows, Lights and the result of BuildLegend,
 * and the code that consumes FlawLevelDef interprets every value. Cross-references are numeric.
 * Switch Arg values match mover Tags, while route waits, objectives and things use array
 * positions.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// Every member is static. The public surface is KeyBit, GoalFlaw, Rows, Lights and Def, and
    /// the rest are private builders.
    /// </summary>
    public static class FlawLevel1
    {

        /// <summary>
        /// A solid wall cell sets only Symbol, Solid and WallTex, so its heights, light and other
        /// textures keep FlawCellSpec's own defaults.
        /// </summary>
        static FlawCellSpec Wall(char sym, int tex) { return new FlawCellSpec { Symbol = sym, Solid = true, WallTex = tex }; }
        /// <summary>
        /// An open cell with floor and ceiling heights. Here upperTex falls back to -1, but the
        /// entries below that use object initialisers and omit UpperTex get the field's own
        /// default, which need not be -1. This helper never sets Sky or Peg, so cells that need
        /// those are written out in full.
        /// </summary>
        static FlawCellSpec Room(char sym, float floor, float ceiling, int floorTex, int ceilTex, int wallTex, int light, int upperTex = -1)
        { return new FlawCellSpec { Symbol = sym, Floor = floor, Ceiling = ceiling, FloorTex = floorTex, CeilingTex = ceilTex, WallTex = wallTex, UpperTex = upperTex, Light = light }; }

        /// <summary>
        /// Builds the table that map characters are resolved against: walls first, then open cells,
        /// then a generated block. Each symbol appears once across the whole list, so a new entry
        /// needs a character not used here or in the loop at the end.
        /// </summary>
        static FlawCellSpec[] BuildLegend()
        {
            var L = new List<FlawCellSpec>();
            // '#' fills the solid space between the areas of Rows, with wall texture 0.
            L.Add(Wall('#', 0));
            L.Add(Wall('N', 2));
            L.Add(Wall('M', 3));
            L.Add(Wall('K', 4));
            L.Add(Wall('C', 5));
            L.Add(Wall('c', 1));
            L.Add(Wall('n', 7));
            L.Add(Wall('t', 8));
            L.Add(Wall('p', 6));
            L.Add(Wall('q', 9));
            L.Add(Wall('u', 10));
            // 'R' and 'r' form the outer wall of the sunken rings at rows 0 to 12, and the two
            // symbols differ only in texture (19 and 20).
            L.Add(Wall('R', 19));
            L.Add(Wall('r', 20));
            L.Add(Wall('B', 15));
            L.Add(Wall('X', 14));
            L.Add(Wall('S', 33));
            // 'T' uses wall texture 8, the same as 't', so the two characters draw the same wall
            // and differ only in symbol.
            L.Add(Wall('T', 8));
            L.Add(Wall('Z', 32));
            L.Add(Wall('V', 31));
            L.Add(Wall('W', 34));
            L.Add(Wall('z', 35));
            L.Add(Wall('s', 36));

            // '.' and 'Y' make up the cloister around the start position, from floor 0 to ceiling
            // 6. 'Y' differs only in floor texture 30, which marks the doorway pairs at columns
            // 5-6 of rows 32, 39 and 40.
            L.Add(Room('.', 0f, 6f, 11, 18, 3, 4));
            L.Add(Room('Y', 0f, 6f, 30, 18, 3, 4));
            // 'w' is the only legend entry with Sky set, and it gives no CeilingTex. In Rows it is
            // the 2x2 patch at columns 5-6, rows 36-37, which the route notes call the well.
            L.Add(new FlawCellSpec { Symbol = 'w', Floor = 0f, Ceiling = 6f, Sky = true, FloorTex = 11, WallTex = 3, Light = 6 });
            // The nave cells ',', '/' and 'U' share floor 0 and ceiling 12. That is twice the
            // cloister's height, so the balconies at floor 4 still have 8 units of headroom.
            L.Add(Room(',', 0f, 12f, 11, 18, 3, 3));
            // '=' raises the floor to 4 under the same 12 ceiling. This forms the balconies at
            // columns 1-2 and 9-10 of rows 16 to 24, where row 23's east pair is the shutter cell
            // 'G' instead.
            L.Add(Room('=', 4f, 12f, 13, 18, 3, 3));
            // '/' keeps floor 0 here, but the four stair runs in Def cover exactly its cells
            // (columns 1, 2, 9 and 10, rows 25 to 31). Starting at 0.5 on row 31 and stepping 0.5
            // per cell northward, they reach 3.5 on row 25, half a step below the '=' balcony at
            // 4.
            L.Add(Room('/', 0f, 12f, 11, 18, 3, 3));
            L.Add(Room('U', 0f, 12f, 30, 18, 3, 3));
            // 'L', 'D', 'E', 'G' and 'H' are the only cells with Peg = 1, and they are exactly the
            // cells the five movers in Def cover. 'L' is the lift at columns 11-12, rows 19-20,
            // and its floor of 4 equals the lift's Home and High.
            L.Add(new FlawCellSpec { Symbol = 'L', Floor = 4f, Ceiling = 12f, FloorTex = 13, CeilingTex = 18, WallTex = 14, Light = 2, Peg = 1 });
            // The crypt cells 'g', 'o', 'y', 'D', 'E' and 'H' run from -8 to -5. Their floor lies
            // 12 units below the balcony floor of 4, which is the lift's travel from High 4 down
            // to Low -8.
            L.Add(new FlawCellSpec { Symbol = 'g', Floor = -8f, Ceiling = -5f, FloorTex = 12, CeilingTex = 18, WallTex = 1, UpperTex = 9, Light = 2 });
            // 'o' differs from 'g' only in UpperTex. In Rows it sits beside the two sealed doors,
            // at (24, 6) next to the exit door and at (19, 12) next to the sigil door.
            L.Add(new FlawCellSpec { Symbol = 'o', Floor = -8f, Ceiling = -5f, FloorTex = 12, CeilingTex = 18, WallTex = 1, UpperTex = 19, Light = 2 });
            // 'y' has no UpperTex set. It fills the four cells east of the exit door, which are
            // the ones the exit trigger in Def covers.
            L.Add(new FlawCellSpec { Symbol = 'y', Floor = -8f, Ceiling = -5f, FloorTex = 12, CeilingTex = 18, WallTex = 1, Light = 3 });
            // 'D' is the sigil door cell at column 19, row 13. Its floor of -8 equals that mover's
            // Low and Home values.
            L.Add(new FlawCellSpec { Symbol = 'D', Floor = -8f, Ceiling = -5f, FloorTex = 12, CeilingTex = 18, WallTex = 1, UpperTex = 16, Light = 2, Peg = 1 });
            L.Add(new FlawCellSpec { Symbol = 'E', Floor = -8f, Ceiling = -5f, FloorTex = 12, CeilingTex = 18, WallTex = 1, UpperTex = 17, Light = 2, Peg = 1 });
            L.Add(new FlawCellSpec { Symbol = 'G', Floor = 4f, Ceiling = 12f, FloorTex = 13, CeilingTex = 18, WallTex = 3, UpperTex = 14, Light = 3, Peg = 1 });
            L.Add(new FlawCellSpec { Symbol = 'H', Floor = -8f, Ceiling = -5f, FloorTex = 12, CeilingTex = 18, WallTex = 1, UpperTex = 14, Light = 2, Peg = 1 });
            // '_', 'b', 'v' and '%' share a ceiling of 4 and form the pit room south of the
            // portcullis. 'v' at -14 is the pit floor, and 'b' at -8 is the two-wide causeway at
            // columns 19-20 that the route crosses.
            L.Add(Room('_', -8f, 4f, 12, 18, 9, 2));
            L.Add(Room('b', -8f, 4f, 13, 18, 9, 2));
            L.Add(Room('v', -14f, 4f, 12, 18, 9, 2));
            // '%' starts at -8.5 and is the column 16 strip of rows 25 to 36. The last stair run
            // lowers it by 0.5 per cell over 12 cells, so -8.5 + 11 × -0.5 = -14 at row 36, level
            // with the 'v' floor.
            L.Add(Room('%', -8.5f, 4f, 12, 18, 9, 2));
            L.Add(Room('P', -7.5f, 4f, 11, 18, 9, 3));
            // 'F' is the pair at columns 19-20 of row 38, half a unit above the surrounding '_' at
            // -8. The route calls it the dais.
            L.Add(Room('F', -7.5f, 4f, 30, 18, 9, 3));
            // The rings '5' to '8' step down by half a unit each toward the middle: -8, -8.5, -9,
            // -9.5. The letters added by the loop at the end sit at -10 in the centre of rows 1 to
            // 11, columns 14 to 24.
            L.Add(Room('5', -8f, 6f, 11, 18, 19, 3));
            L.Add(Room('6', -8.5f, 6f, 11, 18, 19, 3));
            L.Add(Room('7', -9f, 6f, 11, 18, 19, 3));
            L.Add(Room('8', -9.5f, 6f, 11, 18, 19, 3));
            // 'A' and 'Q' form the Scriptorium lanes, from floor 4 to ceiling 8. 'Q' marks the
            // gaps in the dividing rows, which sit at columns 1-2 in rows 3 and 9 and at columns
            // 10-11 in rows 6 and 12. That is why the route zigzags between x 1.8 and 10.5.
            L.Add(Room('A', 4f, 8f, 13, 18, 33, 3, 3));
            L.Add(Room('Q', 4f, 8f, 30, 18, 33, 3, 3));
            // 'x' passages keep the crypt's 3-unit height (-8 to -5). The halls built from 'm',
            // 'O', 'J' and 'I' are one unit taller (-8 to -4).
            L.Add(Room('x', -8f, -5f, 12, 18, 1, 3, 1));
            L.Add(Room('m', -8f, -4f, 12, 18, 1, 4, 1));
            L.Add(Room('O', -8f, -4f, 30, 18, 1, 4, 1));
            L.Add(Room('J', -8f, -4f, 13, 18, 1, 4, 1));
            // 'I' sits half a unit above the surrounding hall floor. The key pickup at (58.5, 52)
            // lies on one of its cells, which the route calls the key's dais.
            L.Add(Room('I', -7.5f, -4f, 30, 18, 1, 4, 1));
            // Each character becomes an open cell at floor -10 whose floor texture is 21 plus its
            // index. So 'a' gets 21, 'h' (index 4) gets 25, and 'l' (index 8) gets 29.
            string renaissance = "adefhijkl";
            // In Rows these nine letters form the 3x3 block ade/fhi/jkl at columns 18-20, rows
            // 5-7, so every tile of the centre has a distinct texture. Inserting a letter shifts
            // the texture of every letter after it.
            for (int i = 0; i < renaissance.Length; i++)
                L.Add(Room(renaissance[i], -10f, 6f, 21 + i, 18, 19, 4));
            return L.ToArray();
        }

        /// <summary>
        /// Mask is a bit set, and the table uses the values 1, 4, 6 and 7. At the two positions
        /// used twice, (7.5, 21.5) and (1.5, 20.5), one spawn has mask 6 (bits 2 and 4) and the
        /// other has mask 1 with AsAmbush(), so no single bit selects both.
        /// </summary>
        static FlawSpawn S(int id, float col, float row, float yawDeg, int mask)
        { return new FlawSpawn { EnemyId = id, Col = col, Row = row, YawDeg = yawDeg, Mask = mask }; }

        /// <summary>
        /// Col and Row are fractional positions in the Rows grid, column first. For example, (58.5,
        /// 52) falls in column 58 of row 52. In the table, Weapon entries use Arg 1 and 2, Ammo
        /// uses 0 and 1, and the one Key entry uses 1, the same value as KeyBit.
        /// </summary>
        static FlawPickupSpec P(Shooter98PickupKind kind, int amount, int arg, float col, float row)
        { return new FlawPickupSpec { Kind = kind, Amount = amount, Arg = arg, Col = col, Row = row }; }

        /// <summary>
        /// Walk sets no Radius, unlike Take (0.35) and Use (0.25), so it keeps FlawRouteStep's
        /// default.
        /// </summary>
        static FlawRouteStep Walk(float col, float row, string note = null)
        { return new FlawRouteStep { Kind = FlawRouteKind.Walk, Col = col, Row = row, Note = note }; }
        /// <summary>
        /// A Take step aims at a pickup's own coordinates. Take(4.5, 29.5) matches the weapon
        /// pickup and Take(58.5, 52) matches the key, so moving a pickup also means moving its
        /// step.
        /// </summary>
        static FlawRouteStep Take(float col, float row, string note)
        { return new FlawRouteStep { Kind = FlawRouteKind.Take, Col = col, Row = row, Radius = 0.35f, Note = note }; }
        /// <summary>
        /// Every Use in this route faces yaw 0 from a point just south of the switch or door it
        /// acts on. For example, (10.5, 1.4) is below the ring at (10, 0) and (19.5, 14.4) is below
        /// the sigil door at row 13, so yaw 0 points toward lower row numbers. The start yaw of 0
        /// likewise faces the first step north.
        /// </summary>
        static FlawRouteStep Use(float col, float row, float yawDeg, string note)
        { return new FlawRouteStep { Kind = FlawRouteKind.Use, Col = col, Row = row, YawDeg = yawDeg, Arg = 1, Radius = .25f, Note = note }; }
        /// <summary>
        /// mover is a position in Def.Movers, not a Tag. WaitMover(3, ...) waits on the shutter,
        /// which has Tag 4 and which the Scriptorium switch opens with Arg 4. WaitMover(0, ...)
        /// waits on the lift, which has Tag 1. Reordering Movers changes these positions but not
        /// the Tags.
        /// </summary>
        static FlawRouteStep WaitMover(int mover, int atAway, string note)
        { return new FlawRouteStep { Kind = FlawRouteKind.WaitMover, Arg = mover, Arg2 = atAway, Note = note }; }

        /// <summary>
        /// This is the key's bit. The sigil door's KeyMask and the exit door's OpenOnFlag use it,
        /// while the Key pickup and the KeyHeld objective carry the literal value 1 instead.
        /// </summary>
        public const int KeyBit = 1;
        /// <summary>
        /// The route's GoalFlag step and the 'flaw' objective both use the literal Arg 1, which is
        /// the same value as this constant.
        /// </summary>
        public const int GoalFlaw = 1;

        /// <summary>
        /// index is a position in Def.Switches. Ring(0) and Ring(1) are the two bell pulls, Ring(2)
        /// is the Scriptorium ring and Ring(3) is the Reliquary ring.
        /// </summary>
        static Shooter98GameThing Ring(int index, string done)
        { return new Shooter98GameThing { Kind = Shooter98GameThingKind.Switch, Index = index, UseKey = "flaw.use.ring", DoneKey = done }; }

        /// <summary>
        /// Both bell-pull switches use this as their DoneKey, so either pull leads to the same
        /// line.
        /// </summary>
        const string LineBell = "flaw.level.undercroft.line.bell";

        /// <summary>
        /// This is the level map: one string per row, one legend symbol per column, with row 0 at
        /// the top, and every coordinate in Def indexes into it. Switches sit in wall cells, such
        /// as 'B' at (10, 0) and (12, 18). The start at (6, 40.5) falls in a 'Y' cell of the
        /// cloister.
        /// </summary>
        public static readonly string[] Rows =
        {
            "#SZSVTSzSVBV####RrRRRrR#########################################",
            "SAAAAAAAAAAAS##R5555555R########################################",
            "TAAAAAAAAAAAZ#R666666666R#######################################",
            "SQQSSSSSSSSSSR56777777765R######################################",
            "SAAAAAAAAAAATR56788888765r######################################",
            "SAAAAAAAAAAASr5678ade8765Rcc####################################",
            "TSSSSSSSSSQQSR5678fhi876oEyyc###################################",
            "SAAAAAAAAAAASr5678jkl8765Ryyc###################################",
            "SAAAAAAAAAAATR56788888765rcc####################################",
            "SQQSSSSSSSSSSR56777777765R######################################",
            "TAAAAAAAAAAAW#R666666666R#######################################",
            "SAAAAAAAAAAAS##R5555555R########################################",
            "SSSSSSSSSSQQT###RRrorRR#########################################",
            "SAAAAAAAAAAAS##ZnVtDtVnW########TZVsTZVWTsVsTZV####zTZVVBVVZTsV#",
            "TAAAAAAAAAAAS#Zgggggggggz######VmmmmmmmmmmmmmmmV##VmmmmmOOmmmmm#",
            "#AANKNMKMNMS##ngggggggggn######Zmmmmmmmmmmmmmmms##ZmmmmmOOmmmmm#",
            "N==,,,,,,==M##tggpgggpggt######TmmmpmmmpmmmpmmmT##Tmmmmmmmmmmmm#",
            "K==,,UU,,==K##ngggggggggn######smmmmmmmmmmmmmmmZ##Wmmmmmmmmmmmm#",
            "N==,,,,,,==BBctgggggggggnTnZnVnVmmmmmmmmmmmmmmmV##Vmmmpmmmmpmmm#",
            "M==,,,,,,==LLggggpgggpgggxxxxxxxJJJJJJJOOJJJJJJZ##smmmmmmmmmmmm#",
            "N==,,,,,,==LLggggggggggggxxxxxxxJJJJJJJOOJJJJJJT##Tmmmpmmmmpmmm#",
            "K==,,UU,,==BBcVgggggggggVnVnTnZZmmmmmmmmmmmmmmmz##Zmmmmmmmmmmmm#",
            "N==,,,,,,==M###cqqqHHqqq#######VmmmmmmmmmmmmmmmV###ZTsVVxxnWTZV#",
            "M==,,,,,,GGK###q___gg___q######WmmmpmmmpmmmpmmmZ#######nxxZ#####",
            "N==,,,,,,==M###u________u######TmmmmmmmmmmmmmmmT#######Txxn#####",
            "M//,,UU,,//N###q%vvbbvvvq######Zmmmmmmmmmmmmmmms#######nxxV#####",
            "N//,,,,,,//M###q%vvbbvvvq#######TZVsTsVZTzVZnxxT#######Zxxn#####",
            "M//,,,,,,//N###q%vvbbvvvq###################Vxxn#######nxxT#####",
            "N//,,,,,,//M###q%vvbbvvvq###################nxxW#######Vxxn#####",
            "M//,,UU,,//N###q%vvbbvvvq###################Txxn#######nxxZ#####",
            "N//,,,,,,//M###q%vvbbvvvq###################nxxV#######Txxn#####",
            "M//,,,,,,//N###u%vvbbvvvu###################ZxxnTnsnVnTnxxV#####",
            "#MNMNYYMNMN####q%vvbbvvvq###################nxxxxxxxxxxxxxn#####",
            "#M........M####q%vvbbvvvq###################VxxxxxxxxxxxxxT#####",
            "#M.p....p.M####q%vvbbvvvq####################TnZnVnTnznVnT######",
            "#C........C####q%vvbbvvvq#######################################",
            "#M...ww...M####q%vvbbvvvq#######################################",
            "#M...ww...M####q________q#######################################",
            "#C........C####u___FF___u#######################################",
            "#M.p.YY.p.M#####qqqggqqq########################################",
            "#M...YY...M#######nxxT##########################################",
            "##MMCMMCMM########Vxxn##########################################",
            "##################nxxZ##########################################",
            "##################Txxn######################TZVZTsVWTsVZTzVsT###",
            "##################nxxV#####################XmmmmmmmmmmmmmmmmmX##",
            "#########VZXTsXVZXZxxnzXTsXVWXTZXV#########VmmmmmmmmmmmmmmmmmV##",
            "########Zmmmmmmmmmmmmmmmmmmmmmmmmms########ZmmmmmmmmmmmmmmmmmW##",
            "########XmmmmmmmmmmmmmmmmmmmmmmmmmX########XmmmmpmmmmpmmmmmmmX##",
            "########TmmmmpmmmpmmmmmmmpmmmpmmmmT########TmmmmmmmmmmmmmmmmmT##",
            "########smmmmmmmmmmmmmmmmmmmmmmmmmZ########zmmmmmmmmmmmmmIIImZ##",
            "########XmmmmmmmmmmmmmmmmmmmmmmmmmXTnZnVnTnXmmmmmmmmmmmmmIIImX##",
            "########VmJJJJJJJJJJOOJJJJJJJJJJJmxxxxxxxxxxJJJJJJJJJJJJJIIImV##",
            "########WmJJJJJJJJJJOOJJJJJJJJJJJmxxxxxxxxxxJJJJJJJJJJJJJIIImZ##",
            "########XmmmmmmmmmmmmmmmmmmmmmmmmmXnVnTnsnVXmmmmmmmmmmmmmIIImX##",
            "########TmmmmmmmmmmmmmmmmmmmmmmmmmT########TmmmmmmmmmmmmmIIImT##",
            "########ZmmmmpmmmpmmmmmmmpmmmpmmmmW########Zmmmmpmmmmpmmmmmmms##",
            "########XmmmmmmmmmmmmmmmmmmmmmmmmmX########XmmmmmmmmmmmmmmmmmX##",
            "########VmmmmmmmmmmmmmmmmmmmmmmmmmV########VmmmmmmmmmmmmmmmmmV##",
            "#########VsXTZXVZXTzXVsXTZXVsXTWXV#########ZmmmmmmmmmmmmmmmmmZ##",
            "############################################XVZXTsXVzXTZXVWXT###",
            "################################################################",
            "################################################################"
        };

        /// <summary>
        /// These are light digits over the same grid as Rows, with '.' where no digit is given. For
        /// example, row 5, column 14 holds '7' over the outer '5' ring cell. How a digit combines
        /// with the legend's Light value is up to the code that reads LightRows.
        /// </summary>
        public static readonly string[] Lights =
        {
            "................................................................",
            ".5..565.........6765676.........................................",
            ".65..5.........456545654........................................",
            ".5............54454445456.......................................",
            "..........56..65444444567.......................................",
            "...........5..76545554456.......................................",
            "..............65445554445344....................................",
            "...........5..76545554456.44....................................",
            "..........56..65444444567.......................................",
            ".5............54445454456.......................................",
            ".65............445656544........................................",
            ".5.........5....5676765.........................................",
            "..........56.......7............................................",
            ".5.........5.......7............................................",
            ".65............556767655........65.565.565.565.....565.....565..",
            ".5.............655656556........5...5...5...5.5....55.......5...",
            ".6567667656....76.535.67........65...........56....65...........",
            ".7656556567....653333356........5.............5....5............",
            ".6545445456....765333335........................................",
            ".5444444445356765.333.56.65.5.................5....5............",
            ".65444444443356533333567.5.565...............56....65.......5...",
            ".7654444445....333333356......................5....565.....565..",
            ".6544444456........33...........................................",
            ".5444444567.....65333356........5.............5.........5.......",
            ".4444444456.....76533567........65..5...5....56.........65......",
            ".4444444445.....65333356........65.565.565....5.........5.......",
            ".4444444444.....53333335.....................56..........5......",
            ".4444444444.....33333333......................5.........56......",
            ".4444444444.....33333333.....................5...........5......",
            ".4444444444.....53333335.....................65.........5.......",
            ".4444444444.....65333356.....................5..........65......",
            ".4444444444.....76533567................................5.......",
            ".....55.........65333356.....................5.565.5.565.5......",
            "..55555555......53333335.....................65.5.565.5.56......",
            "..6.5555.6......33333333........................................",
            "..76666667......33333333........................................",
            "..65666656......53333335........................................",
            "..65666656......65333356........................................",
            "..76666667......76544567........................................",
            "..6.6556.6......................................................",
            "..56766765.........56...........................................",
            "....................5...........................................",
            "...................5............................................",
            "...................65...........................................",
            "...................5........................65.565.565.565.56...",
            "............................................5...5...5...5...5...",
            "...........565.........565...565................................",
            ".........5..5...........5.....5..5..........5...............5...",
            ".........65.....................56..........65.............56...",
            ".........5.......................5..........5...............5...",
            "................................................................",
            "..................................565.5.565.....................",
            "...................................5.565.5......................",
            ".........5.......................5..........5...............5...",
            ".........65.....................56..........65.............56...",
            ".........5.......................5..........5...............5...",
            "............5.....5.....5.....5.................................",
            "...........565...565...565...565................5.....5.....5...",
            "...............................................565...565...56...",
            "................................................................",
            "................................................................",
            "................................................................"
        };

        /// <summary>
        /// Def is built once during type initialisation. C# runs static field initialisers in text
        /// order, so Def must stay below Rows and Lights, or it would read them while they are
        /// still null. The exit trigger covers the four 'y' cells at columns 26-27, rows 6-7, east
        /// of the exit door at (25, 6). The only enemy with id 2 spawns at (19.5, 6.5), on the ring
        /// centre's 'h' cell, where the 'flaw' objective also sits. The 'lift' objective's area
        /// spans columns 13-24, rows 14-21, the crypt hall reached by riding the lift down.
        /// </summary>
        public static readonly FlawLevelDef Def = new FlawLevelDef
        {
            Id = "undercroft",
            Name = "Harrowmoor Undercroft",
            Rows = Rows,
            LightRows = Lights,
            Legend = BuildLegend(),
            StartCol = 6f, StartRow = 40.5f, StartYawDeg = 0f,
            ExitRequiresFlags = 2,
            Stairs = new[] {
                new FlawStairRun { Col = 1, Row = 31, DRow = -1, Count = 7, StartFloor = .5f, Step = .5f },
                new FlawStairRun { Col = 2, Row = 31, DRow = -1, Count = 7, StartFloor = .5f, Step = .5f },
                new FlawStairRun { Col = 9, Row = 31, DRow = -1, Count = 7, StartFloor = .5f, Step = .5f },
                new FlawStairRun { Col = 10, Row = 31, DRow = -1, Count = 7, StartFloor = .5f, Step = .5f },
                new FlawStairRun { Col = 16, Row = 25, DRow = 1, Count = 12, StartFloor = -8.5f, Step = -.5f } },
            Movers = new[] {
                // 0: the bell lift
                new FlawMoverSpec { Kind = FlawMoverKind.Lift, Col0 = 11, Row0 = 19, Col1 = 12, Row1 = 20, Low = -8f, High = 4f, Home = 4f,
                    Tag = 1, Speed = 3f, AutoReturn = false, UseActivated = false },
                // 1: the sigil door, opened with the key
                new FlawMoverSpec { Kind = FlawMoverKind.Door, Col0 = 19, Row0 = 13, Col1 = 19, Row1 = 13, Low = -8f, High = -5f, Home = -8f,
                    Tag = 2, Speed = 2f, AutoReturn = false, KeyMask = KeyBit },
                // 2: the exit door
                new FlawMoverSpec { Kind = FlawMoverKind.Door, Col0 = 25, Row0 = 6, Col1 = 25, Row1 = 6, Low = -8f, High = -5f, Home = -8f,
                    Tag = 3, Speed = 2f, AutoReturn = false, UseActivated = false, OpenOnFlag = KeyBit },
                // 3: the balcony shutter
                new FlawMoverSpec { Kind = FlawMoverKind.Door, Col0 = 9, Row0 = 23, Col1 = 10, Row1 = 23, Low = 4f, High = 12f, Home = 4f,
                    Tag = 4, Speed = 3f, AutoReturn = false, UseActivated = false },
                // 4: the portcullis of the crypt hall
                new FlawMoverSpec { Kind = FlawMoverKind.Door, Col0 = 19, Row0 = 22, Col1 = 20, Row1 = 22, Low = -8f, High = -5f, Home = -8f,
                    Tag = 5, Speed = 2f, AutoReturn = false, UseActivated = false },
            },
            Switches = new[] {
                new FlawSwitchSpec { Col = 12, Row = 18, Action = Shooter98ActionKind.Activate, Arg = 1, Note = "bell pull, north wall of the shaft" },
                new FlawSwitchSpec { Col = 12, Row = 21, Action = Shooter98ActionKind.Activate, Arg = 1, Note = "bell pull, south wall of the shaft" },
                new FlawSwitchSpec { Col = 10, Row = 0, Action = Shooter98ActionKind.Open, Arg = 4, Note = "ring at the end of the Scriptorium: opens the balcony shutter" },
                new FlawSwitchSpec { Col = 56, Row = 13, Action = Shooter98ActionKind.Open, Arg = 5, Note = "ring in the Reliquary: opens the portcullis of the crypt hall" },
            },
            Triggers = new[] { new FlawTriggerSpec { Col0 = 26, Row0 = 6, Col1 = 27, Row1 = 7, Action = Shooter98ActionKind.Exit, Once = false } },
            Pickups = new[] {
                P(Shooter98PickupKind.Health, 25, 0, 2.5f, 36.5f), P(Shooter98PickupKind.Weapon, 8, 1, 4.5f, 29.5f), P(Shooter98PickupKind.Ammo, 6, 0, 3.5f, 27.5f),
                P(Shooter98PickupKind.Health, 25, 0, 7.5f, 29.5f), P(Shooter98PickupKind.Ammo, 6, 0, 8f, 18.5f),
                P(Shooter98PickupKind.Health, 25, 0, 1.5f, 17.5f), P(Shooter98PickupKind.Armour, 50, 0, 9.5f, 17.5f),
                P(Shooter98PickupKind.Ammo, 8, 0, 2f, 21.5f), P(Shooter98PickupKind.Health, 25, 0, 3f, 13.5f),
                P(Shooter98PickupKind.Ammo, 8, 0, 10.5f, 11f), P(Shooter98PickupKind.Health, 25, 0, 2.5f, 7.5f), P(Shooter98PickupKind.Armour, 50, 0, 10f, 4.5f),
                P(Shooter98PickupKind.Ammo, 8, 0, 6f, 1.5f), P(Shooter98PickupKind.Ammo, 8, 0, 15.5f, 14.5f), P(Shooter98PickupKind.Ammo, 8, 0, 23.5f, 15f),
                P(Shooter98PickupKind.Health, 25, 0, 19.5f, 21f), P(Shooter98PickupKind.Weapon, 4, 2, 23.5f, 21f), P(Shooter98PickupKind.Ammo, 4, 1, 15.5f, 21f),
                P(Shooter98PickupKind.Health, 25, 0, 33.5f, 16.5f), P(Shooter98PickupKind.Ammo, 8, 0, 38f, 17f), P(Shooter98PickupKind.Ammo, 4, 1, 42.5f, 24f),
                P(Shooter98PickupKind.Health, 25, 0, 45.5f, 29.5f), P(Shooter98PickupKind.Ammo, 8, 0, 50.5f, 32.5f), P(Shooter98PickupKind.Ammo, 4, 1, 56.5f, 26.5f),
                P(Shooter98PickupKind.Armour, 50, 0, 60.5f, 15f), P(Shooter98PickupKind.Health, 50, 0, 53f, 15f), P(Shooter98PickupKind.Ammo, 4, 1, 61f, 19f),
                P(Shooter98PickupKind.Ammo, 4, 1, 17.5f, 23.5f), P(Shooter98PickupKind.Health, 50, 0, 17.5f, 37.5f), P(Shooter98PickupKind.Armour, 50, 0, 22.5f, 37.5f),
                P(Shooter98PickupKind.Ammo, 8, 0, 22.5f, 24f), P(Shooter98PickupKind.Health, 25, 0, 19.5f, 44f), P(Shooter98PickupKind.Ammo, 8, 0, 12f, 50f),
                P(Shooter98PickupKind.Ammo, 4, 1, 30f, 54f), P(Shooter98PickupKind.Health, 25, 0, 26.5f, 50.5f), P(Shooter98PickupKind.Armour, 50, 0, 14.5f, 56.5f),
                P(Shooter98PickupKind.Ammo, 4, 1, 38f, 52f), P(Shooter98PickupKind.Ammo, 8, 0, 46f, 48f), P(Shooter98PickupKind.Health, 50, 0, 55f, 56f),
                P(Shooter98PickupKind.Ammo, 4, 1, 52f, 56f), P(Shooter98PickupKind.Health, 25, 0, 47.5f, 51.5f), P(Shooter98PickupKind.Key, 0, 1, 58.5f, 52f),
                P(Shooter98PickupKind.Ammo, 4, 1, 16.5f, 10.5f), P(Shooter98PickupKind.Ammo, 8, 0, 22.5f, 10.5f), P(Shooter98PickupKind.Health, 25, 0, 15.5f, 2.5f),
                P(Shooter98PickupKind.Health, 25, 0, 23.5f, 2.5f), P(Shooter98PickupKind.Ammo, 4, 1, 17.5f, 5.5f), P(Shooter98PickupKind.Health, 25, 0, 21.5f, 10.5f),
                P(Shooter98PickupKind.Health, 50, 0, 16.5f, 15.5f), P(Shooter98PickupKind.Armour, 50, 0, 22.5f, 15.5f),
            },
            Spawns = new[] {
                S(0, 8.5f, 36.5f, 180f, 4), S(0, 4.5f, 26.5f, 180f, 6), S(0, 3.5f, 26.5f, 180f, 1).AsAmbush(),
                S(0, 7.5f, 21.5f, 200f, 6), S(0, 7.5f, 21.5f, 200f, 1).AsAmbush(),
                S(0, 9.5f, 17.5f, 270f, 6), S(0, 1.5f, 20.5f, 90f, 6), S(0, 1.5f, 20.5f, 90f, 1).AsAmbush(),
                S(0, 5.5f, 17.5f, 180f, 4), S(1, 6.5f, 19.5f, 180f, 6), S(0, 3.6f, 23.5f, 0f, 6),
                S(0, 7f, 13.8f, 180f, 7), S(0, 3.5f, 10.8f, 0f, 6), S(0, 9f, 10.6f, 90f, 6),
                S(0, 5.5f, 7.6f, 0f, 7), S(0, 9f, 8f, 270f, 4), S(1, 6f, 4.6f, 0f, 6),
                S(0, 3.5f, 5f, 90f, 4), S(0, 4.5f, 1.6f, 90f, 7), S(0, 8f, 2f, 270f, 6),
                S(1, 18.5f, 16.5f, 270f, 7), S(1, 20.5f, 18f, 270f, 6), S(0, 15.5f, 15f, 180f, 7),
                S(0, 23f, 20f, 270f, 6), S(0, 20.5f, 15.5f, 0f, 6), S(0, 34f, 17.5f, 0f, 7).AsAmbush(),
                S(0, 41.5f, 22.5f, 180f, 4), S(1, 44.5f, 16.5f, 270f, 6), S(0, 37f, 22f, 90f, 4),
                S(0, 45.5f, 29.5f, 0f, 7), S(0, 51.5f, 32.8f, 90f, 6), S(0, 56.5f, 27.5f, 0f, 6),
                S(0, 53f, 16.5f, 0f, 7), S(1, 60f, 15.5f, 270f, 6), S(0, 55f, 19.5f, 0f, 4),
                S(0, 17.5f, 37.5f, 0f, 7), S(1, 22f, 37.5f, 0f, 6), S(0, 21.5f, 23.5f, 180f, 4),
                S(0, 14.5f, 49.5f, 0f, 7).AsAmbush(), S(1, 26.5f, 50f, 90f, 6), S(0, 23.5f, 54.5f, 0f, 4),
                S(0, 11.5f, 54f, 0f, 4), S(0, 30.5f, 48.5f, 270f, 7), S(0, 39.5f, 51.8f, 270f, 6),
                S(0, 49.5f, 47.5f, 90f, 7), S(0, 50.5f, 55.5f, 0f, 4), S(1, 56f, 47.5f, 180f, 6),
                S(0, 58.5f, 56.5f, 270f, 4), S(0, 54f, 53f, 90f, 6),
                S(2, 19.5f, 6.5f, 180f, 7), S(0, 16.5f, 3.5f, 135f, 6), S(0, 22.5f, 9.5f, 315f, 6),
            },
            Route = new[] {
                Walk(4.5f, 38f, "cloister, west of the well"), Walk(4.5f, 34.5f), Walk(6f, 33f, "to the nave door"), Walk(6f, 31.5f, "nave, south end"),
                Take(4.5f, 29.5f, "the twin-bore on its rack"), Walk(3.5f, 31.5f), Walk(1.5f, 30.5f, "foot of the west stairs"),
                Walk(1.5f, 24f, "top of the west stairs"), Walk(1.5f, 16.5f, "west balcony, north end"), Walk(1.5f, 15.5f, "arch to the Scriptorium"),
                Walk(1.8f, 13.8f, "lane 1"), Walk(10.5f, 13.5f), Walk(10.5f, 11f, "lane 2"), Walk(1.8f, 10.8f), Walk(1.8f, 8f, "lane 3"),
                Walk(10.5f, 7.8f), Walk(10.5f, 4.8f, "lane 4"), Walk(1.8f, 4.8f), Walk(1.8f, 1.8f, "lane 5"), Walk(10.5f, 1.6f),
                Use(10.5f, 1.4f, 0f, "pull the ring: the balcony shutter rises"), WaitMover(3, 1, "shutter open"),
                Walk(1.8f, 1.8f, "back through the stacks"), Walk(1.8f, 4.8f), Walk(10.5f, 4.8f), Walk(10.5f, 7.8f), Walk(1.8f, 7.8f),
                Walk(1.8f, 10.8f), Walk(10.5f, 10.8f), Walk(10.5f, 13.5f), Walk(1.8f, 13.8f), Walk(1.5f, 15.5f, "arch"),
                Walk(1.5f, 24f, "down the west balcony"), Walk(1.5f, 30.5f), Walk(3.5f, 31.5f), Walk(9.5f, 31.5f, "foot of the east stairs"),
                Walk(9.5f, 24f, "top of the stairs, east balcony"), Walk(9.5f, 21f, "through the open shutter"), Walk(9.5f, 19.5f),
                Walk(12.5f, 19.5f, "onto the bell lift"), Use(12.5f, 19.5f, 0f, "pull the bell ring"), WaitMover(0, 1, "lift rides down 12 m"),
                Walk(13.5f, 19.5f, "off the lift into the crypt"), Walk(15.5f, 20.6f), Walk(23.5f, 20.7f, "hall, east door"), Walk(25.5f, 19.8f),
                Walk(33f, 19.8f, "Ossuary hall"), Walk(45.5f, 20.8f), Walk(45.5f, 26.5f, "passage south"), Walk(45.5f, 32.6f),
                Walk(56.5f, 32.6f, "passage east"), Walk(56.5f, 22.5f, "passage north"), Walk(56.5f, 17f, "Reliquary"), Walk(56.5f, 14.5f),
                Use(56.5f, 14.4f, 0f, "pull the ring: the portcullis of the crypt hall lifts"), WaitMover(4, 1, "portcullis open"),
                Walk(56.5f, 17f, "back"), Walk(56.5f, 22.5f), Walk(56.5f, 32.6f), Walk(45.5f, 32.6f), Walk(45.5f, 26.5f), Walk(45.5f, 20.8f),
                Walk(33f, 19.8f), Walk(25.5f, 19.8f), Walk(23.5f, 20.7f, "hall, east door"), Walk(20f, 21.2f, "hall, towards the south opening"),
                Walk(20f, 22.5f, "through the portcullis"), Walk(20f, 23.5f, "pit room ledge"), Walk(20f, 36.5f, "across the causeway"),
                Walk(20f, 38.5f, "the dais"), Walk(20f, 41f, "south passage"), Walk(20f, 45f), Walk(20f, 49.5f, "Cistern hall"),
                Walk(24f, 51.5f), Walk(33f, 51.5f), Walk(43f, 51.5f, "passage east"), Walk(56f, 51.5f, "key chamber"),
                Take(58.5f, 52f, "the sigil key on its dais"), Walk(56f, 51.5f), Walk(43f, 51.5f), Walk(33f, 51.5f), Walk(24f, 51.5f),
                Walk(20f, 49.5f), Walk(20f, 45f), Walk(20f, 41f), Walk(20f, 38.5f), Walk(20f, 36f), Walk(20f, 23f, "back over the causeway"),
                Walk(20f, 22.2f), Walk(19.5f, 20.5f), Walk(19.5f, 14.4f, "in front of the sealed door"),
                Use(19.5f, 14.4f, 0f, "open the sigil door with the key"), WaitMover(1, 1, "door open"),
                Walk(19.5f, 13.5f, "through the door"), Walk(19.5f, 12.4f, "portal"), Walk(19.5f, 9f, "into the Rent"),
                new FlawRouteStep { Kind = FlawRouteKind.GoalFlag, Arg = 1, Note = "the Flaw dies (set by the check until the target exists)" },
                WaitMover(2, 1, "exit door open"), Walk(23.5f, 6.5f, "east, to the exit portal"), Walk(24.5f, 6.5f),
                Walk(25.5f, 6.5f, "exit door"), Walk(26.5f, 6.5f, "alcove: exit trigger"),
            },
            Objectives = new[] {
                new FlawObjectiveSpec { Text = "scriptorium", Col = 10, Row = 0, Kind = Shooter98GameObjectiveKind.SwitchUsed, Arg = 2 },
                new FlawObjectiveSpec { Text = "lift", Col = 12, Row = 18, Kind = Shooter98GameObjectiveKind.Area, Col0 = 13, Row0 = 14, Col1 = 24, Row1 = 21 },
                new FlawObjectiveSpec { Text = "portcullis", Col = 56, Row = 13, Kind = Shooter98GameObjectiveKind.SwitchUsed, Arg = 3 },
                new FlawObjectiveSpec { Text = "key", Col = 58, Row = 52, Kind = Shooter98GameObjectiveKind.KeyHeld, Arg = 1 },
                new FlawObjectiveSpec { Text = "door", Col = 19, Row = 13, Kind = Shooter98GameObjectiveKind.MoverOpen, Arg = 1 },
                new FlawObjectiveSpec { Text = "flaw", Col = 19, Row = 6, Kind = Shooter98GameObjectiveKind.GoalFlag, Arg = 1 },
                new FlawObjectiveSpec { Text = "leave", Col = 26, Row = 6, Kind = Shooter98GameObjectiveKind.Exited },
            },
            Things = new[] {
                Ring(0, LineBell), Ring(1, LineBell), Ring(2, "flaw.level.undercroft.line.shutter"), Ring(3, "flaw.level.undercroft.line.portcullis"),
                new Shooter98GameThing { Kind = Shooter98GameThingKind.Mover, Index = 0, StandKey = "flaw.level.undercroft.line.lift_idle" },
                new Shooter98GameThing { Kind = Shooter98GameThingKind.Mover, Index = 1, UseKey = "flaw.use.door", LockedKey = "flaw.use.sealed",
                    DoneKey = "flaw.level.undercroft.line.sigil_door" },
                new Shooter98GameThing { Kind = Shooter98GameThingKind.Mover, Index = 2, DoneKey = "flaw.level.undercroft.line.exit" },
                new Shooter98GameThing { Kind = Shooter98GameThingKind.Mover, Index = 3, LockedKey = "flaw.use.shutter" },
                new Shooter98GameThing { Kind = Shooter98GameThingKind.Mover, Index = 4, LockedKey = "flaw.use.portcullis" } },
        };
    }
}
