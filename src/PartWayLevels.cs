/*
 * Defines one level, Ridge Annex, as static data: a character grid with a legend of cell specs,
 * plus a ceiling grid, movers, switches, a trigger, pickups, enemy spawns, a scripted route,
 * objectives and use prompts. Build fills a new PartWayLevelDef field by field and calls Legend
 * for the cell table. The result is created once during static initialisation and exposed through
 * RidgeAnnex and the one-element All array. The parts refer to each other by number rather than by
 * reference: switch actions and route waits name mover tags, while objectives and things name
 * positions in the Switches and Movers arrays. Reordering an array or renumbering a constant
 * therefore has to be carried through the rest of Build.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    public static class PartWayLevels
    {
        /// <summary>
        /// Enemy kind numbers. The spawns in Build pass the same values 0, 1 and 2 as literals, and
        /// EnemyRadius and EnemyHeight each hold three values in this order.
        /// </summary>
        public const int EnemyHillThing = 0;
        public const int EnemyPatroller = 1;
        public const int EnemyFinal = 2;

        /// <summary>
        /// Mover tags. Switch actions reach movers through these numbers, not through array
        /// positions. TagPower is shared by the power door (mover 0) and the lift (mover 1), so one
        /// action reaches both. TagSecurity is shared by movers 5 and 6.
        /// </summary>
        public const int TagPower = 1;
        public const int TagExitDoor = 4;
        public const int TagOfficeDoor = 5;
        public const int TagPowerDoor = 6;
        public const int TagSecurity = 7;

        /// <summary>
        /// Flag numbers used by SetFlag actions, ExitRequiresFlags and the GoalFlag objective.
        /// Switch 0 sets FlagPowerOn and switch 1 sets FlagSecurityOpen.
        /// </summary>
        public const int FlagSampleOut = 1;
        public const int FlagPowerOn = 2;
        public const int FlagSecurityOpen = 3;

        /// <summary>
        /// Only mover 0, the power door, sets a KeyMask, and it uses this value.
        /// </summary>
        public const int KeyPower = 1;

        /// <summary>
        /// Builds the legend that gives each grid character a PartWayCellSpec: a generated run of
        /// eleven stair cells plus a hand-written table of walls, sky cells, open cells and doors.
        /// Each character appears in one entry only, so a new entry needs a character that is not
        /// already taken, including 'A' to 'K'.
        /// </summary>
        static PartWayCellSpec[] Legend()
        {
            // Makes eleven entries, 'A' to 'K', each with a first height 0.5 above the one before.
            // 'A' gets -13.5 + 0.5 * 0 = -13.5 and 'K' gets -13.5 + 0.5 * 10 = -8.5. Row 11 of
            // Rows places them in columns 11 to 21, between a 'y' cell at -14 and a 'w' cell at
            // -8, so every step along that row is 0.5.
            PartWayCellSpec[] stone = new PartWayCellSpec[11];
            for (int i = 0; i < stone.Length; i++)
                stone[i] = PartWayCellSpec.Open((char)('A' + i), -13.5f + 0.5f * i,
                    1f, 14, 20, 7, 26, 7, 7, true);
            // Wall takes a character and a number. SkyCell and Open take a character, two heights
            // and further settings, and Door takes a single height. The ramp follows the same 0.5
            // rule as the stairs: 'p' 2, '3' 1.5, '4' 1, '5' 0.5, then '.' at 0, laid out in
            // columns 3-8, 9, 10 and 11 of rows 36-37. 'S', 'd', 'e' and 'T' are the cells under
            // movers 0, 2 and 3, 4, and 5. 'l' is the only Pegged entry and lies under the lift,
            // mover 1.
            PartWayCellSpec[] extra = new PartWayCellSpec[]
            {
                PartWayCellSpec.Wall('#', 0),
                PartWayCellSpec.Wall('%', 1),
                PartWayCellSpec.Wall('&', 2),
                PartWayCellSpec.Wall('@', 3),
                PartWayCellSpec.Wall('$', 4),
                PartWayCellSpec.Wall('^', 5),
                PartWayCellSpec.Wall('*', 6),
                PartWayCellSpec.Wall('~', 7),
                PartWayCellSpec.Wall('+', 8),
                PartWayCellSpec.Wall('=', 9),
                PartWayCellSpec.Wall('M', 29),
                PartWayCellSpec.Wall('P', 30),
                PartWayCellSpec.SkyCell('.', 0f, 6f, 17, 5, 10, true),
                PartWayCellSpec.SkyCell(',', 0f, 6f, 18, 5, 10, true),
                PartWayCellSpec.SkyCell('p', 2f, 6f, 18, 5, 10, true),
                PartWayCellSpec.SkyCell('3', 1.5f, 6f, 18, 5, 10, true),
                PartWayCellSpec.SkyCell('4', 1f, 6f, 18, 5, 10, true),
                PartWayCellSpec.SkyCell('5', 0.5f, 6f, 18, 5, 10, true),
                PartWayCellSpec.SkyCell('h', 1.1f, 6f, 17, 5, 10, false),
                PartWayCellSpec.SkyCell('j', 0.5f, 6f, 17, 5, 10, true),
                PartWayCellSpec.Open('g', 0f, 4.5f, 14, 19, 0, 0, 0, 10, true),
                PartWayCellSpec.Open('f', 0f, 5f, 13, 19, 0, 0, 0, 11, true),
                PartWayCellSpec.Open('c', 0f, 3.6f, 14, 19, 0, 0, 0, 9, true),
                PartWayCellSpec.Open('o', 0f, 3.4f, 15, 19, 0, 0, 0, 10, true),
                PartWayCellSpec.Open('k', 0f, 4.2f, 14, 19, 3, 3, 3, 8, true),
                PartWayCellSpec.Open('b', 0f, 6f, 14, 19, 0, 0, 0, 10, true),
                PartWayCellSpec.Open('x', 1.2f, 6f, 24, 19, 0, 24, 0, 10, false),
                PartWayCellSpec.Open('a', 0f, 3.8f, 13, 19, 0, 0, 0, 11, true),
                PartWayCellSpec.Open('z', 1f, 3.4f, 13, 19, 0, 25, 0, 10, false),
                PartWayCellSpec.Open('Z', 1f, 5f, 13, 19, 0, 25, 0, 11, false),
                PartWayCellSpec.Door('S', 0f, 14, 20, 0, 10, 10),
                PartWayCellSpec.Door('d', 0f, 14, 19, 0, 11, 9),
                PartWayCellSpec.Door('e', -8f, 14, 20, 6, 12, 8),
                PartWayCellSpec.Open('l', -8f, 3.6f, 27, 20, 4, 3, 0, 9, true).Pegged(),
                PartWayCellSpec.Open('n', -8f, -4f, 14, 20, 7, 7, 7, 8, true),
                PartWayCellSpec.Open('r', -8f, -4f, 14, 20, 7, 7, 7, 8, true),
                PartWayCellSpec.Open('v', -8f, 1f, 16, 20, 7, 3, 7, 9, true),
                PartWayCellSpec.Open('w', -8f, 1f, 14, 20, 7, 3, 7, 9, true),
                PartWayCellSpec.Open('y', -14f, 1f, 21, 20, 7, 7, 7, 6, true),
                PartWayCellSpec.SkyCell('s', -8f, 2f, 34, 6, 8, true),
                PartWayCellSpec.SkyCell('L', -8f, -5f, 17, 5, 8, true),
                PartWayCellSpec.Open('q', -8f, -3f, 34, 20, 6, 6, 6, 8, true),
                PartWayCellSpec.SkyCell('u', -8f, 2f, 22, 6, 11, true),
                PartWayCellSpec.SkyCell('U', -8f, 2f, 28, 6, 11, true),
                PartWayCellSpec.Open('m', -8f, -4f, 31, 19, 29, 29, 29, 9, true),
                PartWayCellSpec.Open('i', -8f, -4f, 13, 19, 29, 29, 29, 10, true),
                PartWayCellSpec.Open('N', -8f, -3.6f, 14, 19, 29, 29, 29, 9, true),
                PartWayCellSpec.Open('R', -8f, -4f, 15, 19, 29, 29, 29, 10, true),
                PartWayCellSpec.Open('O', -8f, -3.5f, 14, 20, 29, 29, 29, 8, true),
                PartWayCellSpec.Open('X', -6.8f, -4f, 24, 19, 29, 24, 29, 9, false),
                PartWayCellSpec.Open('Y', -7f, -4f, 13, 19, 29, 25, 29, 10, false),
                PartWayCellSpec.Door('T', -8f, 14, 20, 7, 10, 8),
                PartWayCellSpec.SkyCell('t', -7.5f, 2f, 17, 5, 10, true),
            };
            // Puts extra first and the stairs after it. The hand-written entries keep indices 0 to
            // extra.Length - 1, and 'A' lands at index extra.Length.
            PartWayCellSpec[] all = new PartWayCellSpec[stone.Length + extra.Length];
            System.Array.Copy(extra, all, extra.Length);
            System.Array.Copy(stone, 0, all, extra.Length, stone.Length);
            return all;
        }

        /// <summary>
        /// Assembles the whole level and returns it; the RidgeAnnex initialiser calls it once.
        /// Array order is part of the data, because Things and the SwitchUsed objectives point into
        /// Movers and Switches by index.
        /// </summary>
        static PartWayLevelDef Build()
        {
            PartWayLevelDef l = new PartWayLevelDef();
            l.Id = "ridge-annex";
            l.Name = "Ridge Annex";
            l.CellSize = 2f;
            l.Cells = Legend();
            // Holds forty strings, one per grid row. The Row values below index these strings and
            // the Col values index the characters within them. For example, mover 0 covers column
            // 28 of rows 23 and 24, which are the 'S' door characters in those strings.
            l.Rows = new string[]
            {
                "~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~MMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMM",
                "~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~MMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMMM",
                "~^^^^^***yvvvvvvvvvvvywwwww~~~~~~~~~~~~MMMMMMMiiiiiiiiiiiiPPPPPPPPMMMMMMMMMMMMMMMMMM",
                "~^^ssss**yvvvvvvvvvvvywwwww~~~~~~~~~~~~MMMMMMMiiiYYiiiiiiimmmmmmmmNNNNNNNNNNNNNNMMMM",
                "~^LUuuUs*yvvyyyyyyyvvywwwww~~~~~~~~~~~~PMPMPMPiiiYYiiiiiiimmmmmmmmNNNNNNNNNNNNNNMMMM",
                "~^LuttussvvvyvvvvvvvvywwwwwTnnnnnnnnnnmmmmmmmmiiiiiiiYYiiiPPPPPPPPMMPMPPMPPMPPNNMMMM",
                "~^LuttussvvvyvvvvvvvvywwwwwTnnnnnnnnnnmmmmmmmmiiiiiiiYYiiiMMMMMMMMNNNNNNNNNNNNNNMMMM",
                "~^LUuuUs*yyyyvvyyyyyyywwwww~~~nn~~~~nn~MPMPMPMiiiYYiiiiiiiMMMMMMMMNNNNNNNNNNNNNNMMMM",
                "~^^qqqq**yyyyvvvvvvvvvwwwww~~nnnnnn~nn~MMMMMMMiiiYYiiiiiXXMMMMMMMMNNMMMMMMMMMMMMMMMM",
                "~***ee***yyyyvvvvvvvvvwwwww~~nnnnnn~nn~MMMMMMMiiiiiiiiiiiiMMMMMMMMNNMMMMMMMMMMMMMMMM",
                "~~~~rr~~~yyyyyyyyyyyyywwwww~~nnnnnn~nn~PMPMPMPMM========MMMMMMMMMMRRRRRRXXRRRRRRRMMM",
                "~~~~rr~~~yyABCDEFGHIJKwwwww~~~~~~~~~nnmmmmmmmmOOOOOOOOOOXXOOMMMMMMRRRRRRRRRRRRRRRMMM",
                "~~~~rr~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~nnmmmmmmmmOOOOXOOOOOOOOOMMMMMMRRYYYYYYYYYYYRRMMM",
                "~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~nn~MPMPMPMOOOOOOOOOOOOXOMMMMMMRRRRRRRRRRRRRRR+MM",
                "######+############################$ll$#####MMOOOXXXXXXXXXXXMMMMMMRRRRRRRRRRRRRRRMMM",
                "###kkkkkk######%&%%###%%###########$ll$#####MMOOOOOOOOOOOOOOmmmmmmRRRYYYYYYYYYYYYMMM",
                "###kkkkkk#ccccaazzaaaaaaaaaa#bbbxxbbbbbbbb##MMOOOOOOOOOOOOOOmmmmmmRRRRRRRRRRRRRRRMMM",
                "###kkkkkk#ccccaaaaaaaazzaaaa#bbbbbbbbbbbxb##MMOOOOOOXXOOOOOOMMMMMMRRRRRRRRRRRXXXRMMM",
                "###dd#####ccc#@@@@@@@@@@@@aa#bbxxxxxxxxxxx##MMOOOOOOOOOOOOOOMMMMMMMMMMMMMMMMMMMMMMMM",
                "###ccoozz#ccc#aZZZaaaaaazaaa#bbbbxbbbbbxbb##^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^",
                "###ccoooo#ccc#zaaaaaaaaaaaaa#bbbbbbbbxbbbb##^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^",
                "###cc#ozz#ccc####&##dd##&####xxxxxxxxxxxbb##^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^",
                "###cc#####ccc#ffffffffffffff#bbbbbbbxbbbbb##^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^",
                "###ccoooocccc#ffffffffffffffSbbbbbbxbbbbbb##^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^",
                "###ccoooocccc#fffffffffZZZffSbbbxxbbbbbbbb##^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^",
                "###ccoooo#ccc#f==fffffffffff#bbbbxbbbbbbbb##^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^",
                "###ccozzo#ccc#f==fffffffffff#bbbbbbbbxxbbb##^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^",
                "##################&#gg#&####################^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^",
                "^^^^^^^^^^^^^^^^...,,,,.......^^^.h......jjj.^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^",
                "^^^^^^^^^^^^^^..h..,,,,...h........jjjj......^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^",
                "^^^^^^^^^^^^^^..,..,,,,..,..,..h..,jjjj.,..,^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^",
                "^^^^^^^^^^^^^^.....,,,,...................h.^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^",
                "^^^^^^^^^^^^............hhh^^hhhhhhhhhhh^^hhhhhhhhhh^^hhhhhhh^^^^^^^^^^^^^^^^^^^^^^^",
                "^^^pppppp^^^...............................h.................^^^^^^^^^^^^^^^^^^^^^^^",
                "^^^pppppp^^^.,..,..,..,..,..,..h..,..,..,..,..,..,..h..,....h^^^^^^^^^^^^^^^^^^^^^^^",
                "^^^pppppp^^^hhhhhhhh^^hhhhhhhhhhh^^hhhhhhhhhhhh^hhhhhhh..&#..^^^^^^^^^^^^^^^^^^^^^^^",
                "^^^pppppp345.,..,..,..,..,.h,..,..,..,..,..,.h,..,..,..,.##..^^^^^^^^^^^^^^^^^^^^^^^",
                "^^^pppppp345....h....................h....................h..^^^^^^^^^^^^^^^^^^^^^^^",
                "^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^",
                "^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^",
            };
            // Uses the same forty-row layout as Rows, with digits only in rows 28 to 37, and those
            // digits sit exactly over non-'^' cells of Rows. In row 28 the digits fill columns
            // 16-29 and 33-44, where Rows has '.', ',', 'h' and 'j'. Columns 30-32 stay '.' here,
            // over the '^^^' in Rows.
            l.CeilingRows = new string[]
            {
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "....................................................................................",
                "................66666666666666...666666666666.......................................",
                "..............5765765576576557657655765765576.......................................",
                "..............576576557657655765765576576557........................................",
                "..............576576557657655765765576576557........................................",
                "............655765765576576..76576557657..5765765576..6557657.......................",
                "............6557657655765765576576557657655765765576576557657.......................",
                "............6557657655765765576576557657655765765576576557657.......................",
                "............65576576..76576557657..576576557657.557657655..57.......................",
                "............655765765576576557657655765765576576557657655..57.......................",
                "............6557657655765765576576557657655765765576576557657.......................",
                "....................................................................................",
                "....................................................................................",
            };
            l.LightRows = null;
            l.FadeLevelsPerMetre = 0.07f;
            l.FadeStart = 5f;
            l.MinLevel = 5;
            l.SideShadeX16 = -14;
            // This value exceeds every 0.5 difference between neighbouring stair and ramp cells
            // built in Legend.
            l.StepHeight = 0.6f;
            // Each array holds three values, one per Enemy constant. Read in the order 0, 1, 2,
            // the last pair (radius 1.2, height 3.0) is the largest.
            l.EnemyRadius = new float[] { 0.6f, 0.8f, 1.2f };
            l.EnemyHeight = new float[] { 1.6f, 1.9f, 3.0f };
            // The start point 5.5, 36.5 is also the first Go of Route. It lies in column 5 of row
            // 36, a 'p' cell at the high end of the 'p', '3', '4', '5' ramp.
            l.StartX = l.X(5.5f);
            l.StartZ = l.Z(36.5f);
            // StartYaw is a radian value, a quarter turn, while the spawn facings passed to At
            // below are the whole numbers 0, 90, 180 and 270.
            l.StartYaw = Mathf.PI / 2;
            // Seven movers. Things refers to them by array position, while actions and route waits
            // address them by Tag. The power door 0 and the lift 1 share TagPower, so switch 0's
            // single Activate starts both. Movers 2 and 3 have AutoReturn with WaitTicks 140.
            // Movers 4, 5 and 6 have UseActivated false, and switch 1's Open of TagSecurity
            // reaches 5 and 6. The lift's Low and Home are both -8, with High 0 and Speed 3.
            l.Movers = new PartWayMoverDef[]
            {
                new PartWayMoverDef { Col0 = 28, Row0 = 23, Col1 = 28, Row1 = 24, Kind = Shooter98MoverKind.Door, Low = 0f, High = 4f, Home = 0f, Tag = TagPower, Speed = 1f, AutoReturn = false, UseActivated = true, KeyMask = KeyPower },
                new PartWayMoverDef { Col0 = 36, Row0 = 14, Col1 = 37, Row1 = 15, Kind = Shooter98MoverKind.Lift, Low = -8f, High = 0f, Home = -8f, Tag = TagPower, Speed = 3f, AutoReturn = false, UseActivated = true },
                new PartWayMoverDef { Col0 = 20, Row0 = 21, Col1 = 21, Row1 = 21, Kind = Shooter98MoverKind.Door, Low = 0f, High = 3f, Home = 0f, Tag = TagOfficeDoor, Speed = 2.5f, AutoReturn = true, WaitTicks = 140, UseActivated = true },
                new PartWayMoverDef { Col0 = 3, Row0 = 18, Col1 = 4, Row1 = 18, Kind = Shooter98MoverKind.Door, Low = 0f, High = 3f, Home = 0f, Tag = TagPowerDoor, Speed = 2.5f, AutoReturn = true, WaitTicks = 140, UseActivated = true },
                new PartWayMoverDef { Col0 = 4, Row0 = 9, Col1 = 5, Row1 = 9, Kind = Shooter98MoverKind.Door, Low = -8f, High = -4f, Home = -8f, Tag = TagExitDoor, Speed = 2f, AutoReturn = false, UseActivated = false },
                new PartWayMoverDef { Col0 = 27, Row0 = 5, Col1 = 27, Row1 = 6, Kind = Shooter98MoverKind.Door, Low = -8f, High = -4f, Home = -8f, Tag = TagSecurity, Speed = 1.5f, AutoReturn = false, UseActivated = false },
                new PartWayMoverDef { Col0 = 38, Row0 = 11, Col1 = 38, Row1 = 12, Kind = Shooter98MoverKind.Door, Low = -8f, High = -4f, Home = -8f, Tag = TagSecurity, Speed = 1.5f, AutoReturn = false, UseActivated = false },
            };
            // Each switch carries two actions: A targets movers by tag and B sets a flag. Switch 0
            // sits at column 6, row 14, a '+' wall cell, and switch 1 sits at column 81, row 13.
            // Their positions 0 and 1 in this array match the SwitchUsed objectives' Arg and the
            // first two Things.
            l.Switches = new PartWaySwitchDef[]
            {
                new PartWaySwitchDef { Col = 6, Row = 14, A = new Shooter98Action(Shooter98ActionKind.Activate, TagPower), B = new Shooter98Action(Shooter98ActionKind.SetFlag, FlagPowerOn) },
                new PartWaySwitchDef { Col = 81, Row = 13, A = new Shooter98Action(Shooter98ActionKind.Open, TagSecurity), B = new Shooter98Action(Shooter98ActionKind.SetFlag, FlagSecurityOpen) },
            };
            // Covers columns 4-5 of row 12, which are 'r' cells past exit door mover 4 in row 9.
            // The exit objective names the same cell, 4, 12, and the route's last point (5, 12.5)
            // falls in this row.
            l.Triggers = new PartWayTriggerDef[]
            {
                new PartWayTriggerDef { Col0 = 4, Row0 = 12, Col1 = 5, Row1 = 12, A = new Shooter98Action(Shooter98ActionKind.Exit, 0) },
            };
            // The exit requires the flag that switch 0's B action sets. FlagSecurityOpen and
            // FlagSampleOut are not part of this requirement.
            l.ExitRequiresFlags = FlagPowerOn;
            // Each Ammo entry takes a leading 0 and an amount of 18 or 24, each Health entry 25
            // and each Armour entry 50, all followed by a fractional position. No other part of
            // Build refers to this list by index.
            l.Pickups = new PartWayPickupDef[]
            {
                PartWayPickupDef.Ammo(0, 18, 14.5f, 36.5f),
                PartWayPickupDef.Health(25, 33.5f, 37.5f),
                PartWayPickupDef.Ammo(0, 18, 47.5f, 36.5f),
                PartWayPickupDef.Ammo(0, 24, 58.5f, 33.5f),
                PartWayPickupDef.Armour(50, 59.5f, 36.5f),
                PartWayPickupDef.Health(25, 50.5f, 33.5f),
                PartWayPickupDef.Ammo(0, 18, 38.5f, 33.5f),
                PartWayPickupDef.Ammo(0, 24, 27.5f, 33.5f),
                PartWayPickupDef.Health(25, 17.5f, 31.5f),
                PartWayPickupDef.Ammo(0, 18, 36.5f, 29.5f),
                PartWayPickupDef.Armour(50, 43f, 30.5f),
                PartWayPickupDef.Ammo(0, 18, 25.5f, 25.5f),
                PartWayPickupDef.Health(25, 16.5f, 23.5f),
                PartWayPickupDef.Ammo(0, 18, 26.5f, 20f),
                PartWayPickupDef.Armour(50, 26f, 16.5f),
                PartWayPickupDef.Ammo(0, 18, 18.5f, 16.5f),
                PartWayPickupDef.Ammo(0, 18, 11.5f, 21.5f),
                PartWayPickupDef.Health(25, 11.5f, 25.5f),
                PartWayPickupDef.Ammo(0, 18, 8.5f, 24.5f),
                PartWayPickupDef.Health(25, 6.5f, 20.5f),
                PartWayPickupDef.Armour(50, 8.5f, 26.5f),
                PartWayPickupDef.Ammo(0, 18, 7.5f, 16.5f),
                PartWayPickupDef.Health(25, 4.5f, 15.5f),
                PartWayPickupDef.Health(25, 30.5f, 24.5f),
                PartWayPickupDef.Ammo(0, 24, 40f, 25.5f),
                PartWayPickupDef.Ammo(0, 18, 35.5f, 20.5f),
                PartWayPickupDef.Health(25, 31.5f, 19.5f),
                PartWayPickupDef.Armour(50, 41f, 19.5f),
                PartWayPickupDef.Ammo(0, 24, 32.5f, 17.5f),
                PartWayPickupDef.Health(25, 40.5f, 16.5f),
                PartWayPickupDef.Ammo(0, 18, 36.5f, 9.5f),
                PartWayPickupDef.Health(25, 31.5f, 8.5f),
                PartWayPickupDef.Ammo(0, 18, 33.5f, 10f),
                PartWayPickupDef.Ammo(0, 18, 44.5f, 5.5f),
                PartWayPickupDef.Health(25, 48.5f, 5.5f),
                PartWayPickupDef.Ammo(0, 24, 56.5f, 3.5f),
                PartWayPickupDef.Armour(50, 52f, 8.5f),
                PartWayPickupDef.Ammo(0, 18, 63.5f, 3.5f),
                PartWayPickupDef.Health(25, 72.5f, 3.5f),
                PartWayPickupDef.Ammo(0, 18, 78.5f, 6.5f),
                PartWayPickupDef.Ammo(0, 18, 74.5f, 11.5f),
                PartWayPickupDef.Armour(50, 68.5f, 13.5f),
                PartWayPickupDef.Health(25, 78.5f, 13.5f),
                PartWayPickupDef.Ammo(0, 18, 70.5f, 16.5f),
                PartWayPickupDef.Health(25, 62.5f, 15.5f),
                PartWayPickupDef.Ammo(0, 24, 55.5f, 15.5f),
                PartWayPickupDef.Ammo(0, 18, 57.5f, 12.5f),
                PartWayPickupDef.Ammo(0, 18, 24.5f, 10f),
                PartWayPickupDef.Health(25, 22.5f, 4.5f),
                PartWayPickupDef.Ammo(0, 18, 17.5f, 8.5f),
                PartWayPickupDef.Health(25, 14.5f, 5.5f),
                PartWayPickupDef.Armour(50, 15.5f, 2.5f),
                PartWayPickupDef.Ammo(0, 24, 3.5f, 7.5f),
                PartWayPickupDef.Health(25, 6.5f, 3.5f),
            };
            // At takes an enemy kind, a position, a facing of 0, 90, 180 or 270, and a last number
            // of 4, 6 or 7. Two spawns are marked AsAmbush. The single kind-2 spawn, at (5, 6),
            // sits beside the route's ClearTarget wait at (6.8, 6), just before the exit door.
            l.Spawns = new PartWaySpawn[]
            {
                l.At(0, 24.5f, 36.5f, 270, 7), l.At(0, 30.5f, 33.5f, 90, 6),
                l.At(0, 38.5f, 36.5f, 180, 4), l.At(0, 44.5f, 33.5f, 270, 7),
                l.At(0, 50.5f, 36.5f, 270, 4),
                l.At(1, 56.5f, 34.5f, 180, 6), l.At(0, 58.5f, 34f, 180, 7),
                l.At(0, 34.5f, 33.5f, 0, 4), l.At(0, 26.5f, 33.5f, 270, 7),
                l.At(0, 17.5f, 30.5f, 270, 4), l.At(0, 22.5f, 29.5f, 180, 7),
                l.At(0, 16.5f, 24.5f, 0, 6), l.At(1, 22.5f, 20.5f, 90, 7),
                l.At(0, 16.5f, 20.5f, 90, 6), l.At(0, 24.5f, 16.5f, 270, 7),
                l.At(0, 17.5f, 17.5f, 90, 4), l.At(0, 11.5f, 19.5f, 180, 7),
                l.At(1, 11.5f, 25.5f, 0, 6), l.At(0, 7.5f, 24.5f, 270, 6),
                l.At(0, 3.5f, 21.5f, 0, 7).AsAmbush(),
                l.At(1, 4f, 22.5f, 0, 6), l.At(0, 7.5f, 20.5f, 270, 4),
                l.At(0, 6f, 16f, 180, 7),
                l.At(0, 34.5f, 25.5f, 90, 7),
                l.At(1, 39.5f, 24.5f, 270, 4),
                l.At(0, 32.5f, 23.5f, 270, 7).AsAmbush(),
                l.At(1, 31.5f, 20.5f, 90, 7), l.At(0, 34.5f, 16.5f, 270, 4),
                l.At(0, 31.5f, 9.5f, 0, 6),
                l.At(0, 42.5f, 6.5f, 270, 6), l.At(0, 52.5f, 3.5f, 270, 7),
                l.At(0, 47.5f, 8.5f, 0, 7),
                l.At(1, 55.5f, 6.5f, 270, 7), l.At(0, 51.5f, 6.5f, 270, 4),
                l.At(0, 61.5f, 3.5f, 270, 6),
                l.At(1, 70.5f, 3.5f, 270, 6), l.At(0, 75.5f, 4.5f, 270, 7),
                l.At(0, 73.5f, 6.5f, 0, 6),
                l.At(1, 75.5f, 10.5f, 270, 6),
                l.At(0, 78.5f, 13.5f, 270, 7), l.At(0, 70.5f, 13.5f, 90, 6),
                l.At(0, 76.5f, 16.5f, 0, 4), l.At(1, 54.5f, 16.5f, 270, 7),
                l.At(0, 48.5f, 16.5f, 0, 6), l.At(0, 54.5f, 12.5f, 180, 4),
                l.At(0, 24.5f, 8.5f, 270, 7),
                l.At(0, 24.5f, 3.5f, 180, 6), l.At(0, 16.5f, 8.5f, 90, 7),
                l.At(1, 17.5f, 5.5f, 90, 6), l.At(0, 15.5f, 2.5f, 270, 7),
                l.At(0, 10.5f, 5.5f, 0, 4),
                l.At(0, 3.5f, 7.5f, 0, 7), l.At(0, 6.5f, 4.5f, 180, 6),
                l.At(2, 5f, 6f, 90, 7),
            };
            // A scripted path of Go points, with Use steps that take two points and Wait steps.
            // Each WaitMover number equals the Tag of the mover just used or reached. It is 5
            // after the office door (mover 2, crossed at row 21), 6 after the power-room door
            // (mover 3, row 18), 1 at the power door and the lift, 7 after the security switch,
            // and 4 before the exit door. The order matters: the waits on tag 1 come only after
            // the Use toward switch 0 at (6.5, 13.5), whose action activates tag 1.
            l.Route = new PartWayRouteStep[]
            {
                l.Go(5.5f, 36.5f), l.Go(25.5f, 36.5f), l.Go(26.5f, 37.5f),
                l.Go(35.5f, 37.5f), l.Go(36.5f, 36.5f),
                l.Go(43.5f, 36.5f), l.Go(44.5f, 37.5f), l.Go(54.5f, 37.5f), l.Go(55.5f, 36.5f),
                l.Go(55.5f, 34.5f), l.Go(54.5f, 34.5f), l.Go(53.5f, 33.5f),
                l.Go(45.5f, 33.5f), l.Go(44.5f, 34.5f), l.Go(33.5f, 34.5f), l.Go(32.5f, 33.5f),
                l.Go(23.5f, 33.5f), l.Go(23.5f, 30.5f), l.Go(21f, 28.6f),
                l.Go(21f, 26.5f), l.Go(21.5f, 23.5f), l.Go(20.5f, 22.5f), l.Use(20.5f, 22.5f, 20.5f, 20.5f),
                l.Wait(PartWayRouteAction.WaitMover, 5), l.Go(20.5f, 21.5f),
                l.Go(21.5f, 20.5f), l.Go(25.5f, 20.5f), l.Go(26.5f, 19.5f), l.Go(26.5f, 17.5f),
                l.Go(25.5f, 17.5f), l.Go(24.5f, 16.5f), l.Go(19.5f, 16.5f),
                l.Go(18.5f, 17.5f), l.Go(12.5f, 17.5f), l.Go(11.5f, 16.5f),
                l.Go(11.5f, 23.5f), l.Go(4f, 23.5f), l.Go(4f, 20f), l.Use(4f, 19.5f, 4f, 17.5f),
                l.Wait(PartWayRouteAction.WaitMover, 6), l.Go(4f, 17f), l.Go(6.5f, 15.6f),
                l.Use(6.5f, 15.6f, 6.5f, 13.5f), l.Go(4f, 17.3f), l.Use(4f, 17.5f, 4f, 19.5f),
                l.Wait(PartWayRouteAction.WaitMover, 6), l.Go(4f, 20.5f), l.Go(4.5f, 23.5f),
                l.Go(10.5f, 23.5f), l.Go(10.5f, 17.5f), l.Go(11.5f, 16.5f), l.Go(14.5f, 16.5f),
                l.Go(15.5f, 17.5f), l.Go(20.5f, 17.5f), l.Go(21.5f, 16.5f), l.Go(25.5f, 16.5f),
                l.Go(26.5f, 17.5f), l.Go(26.5f, 19.5f), l.Go(25.5f, 20.5f),
                l.Go(20.5f, 20.5f), l.Use(20.5f, 20.5f, 20.5f, 22.5f),
                l.Wait(PartWayRouteAction.WaitMover, 5), l.Go(20.5f, 21.5f),
                l.Go(21.5f, 22.5f), l.Go(26.5f, 22.5f), l.Go(27f, 23.8f),
                l.Wait(PartWayRouteAction.WaitMover, 1), l.Go(34.5f, 23.5f),
                l.Go(34.5f, 24.5f), l.Go(38.5f, 24.5f), l.Go(40.5f, 22.5f), l.Go(40.5f, 20.5f),
                l.Go(38.5f, 20.5f), l.Go(38.5f, 19.5f), l.Go(35.5f, 19.5f), l.Go(34.5f, 20.5f),
                l.Go(31.5f, 20.5f), l.Go(30.5f, 19.5f), l.Go(30.5f, 17.5f),
                l.Go(36.5f, 17.5f), l.Go(36.5f, 15.6f), l.Use(36.5f, 15.6f, 36.5f, 14.4f),
                l.Wait(PartWayRouteAction.WaitMover, 1), l.Go(36.8f, 12f),
                l.Go(36.8f, 7f), l.Go(38.5f, 5.5f), l.Go(51.5f, 5.5f), l.Go(52.5f, 4.5f),
                l.Go(78.5f, 4.5f), l.Go(78.5f, 6.5f), l.Go(68.5f, 6.5f), l.Go(67.5f, 7.5f), l.Go(67.5f, 10.5f),
                l.Go(70.5f, 10.5f), l.Go(71.5f, 11.5f), l.Go(79.5f, 11.5f),
                l.Go(79.5f, 12.5f), l.Go(80.5f, 13.5f), l.Use(80.5f, 13.5f, 81.5f, 13.5f),
                l.Wait(PartWayRouteAction.WaitMover, 7), l.Go(68.5f, 13.5f), l.Go(66.5f, 15.5f),
                l.Go(48.5f, 15.5f), l.Go(48.5f, 14.5f), l.Go(46.5f, 12.5f), l.Go(37.5f, 12.5f),
                l.Go(36.5f, 11.5f), l.Go(36.5f, 6.5f), l.Go(29.5f, 6.5f), l.Go(28.5f, 5.5f),
                l.Go(26.5f, 5.5f), l.Go(22.5f, 9f), l.Go(15.5f, 9.5f), l.Go(14.5f, 8.5f),
                l.Go(14.5f, 6.5f), l.Go(18.5f, 6.5f), l.Go(19.5f, 5.5f), l.Go(19.5f, 3.5f),
                l.Go(11.5f, 3.5f), l.Go(11.5f, 4.5f), l.Go(10.5f, 5.5f), l.Go(9.5f, 5.5f),
                l.Go(8.5f, 6f), l.Go(6.8f, 6f), l.Wait(PartWayRouteAction.ClearTarget, 1),
                l.Go(5f, 7.9f), l.Wait(PartWayRouteAction.WaitMover, 4),
                l.Go(5f, 9.5f), l.Go(5f, 11f), l.Go(5f, 12.5f),
            };
            // Each Col and Row matches what the objective names: switch 0 at 6, 14, switch 1 at
            // 81, 13, the lift at 36, 14, and the trigger at 4, 12. The SwitchUsed Arg values 0
            // and 1 match the switches' positions in Switches, and GoalFlag's Arg is a flag
            // constant. The Area objectives add a rectangle from Col0, Row0 to Col1, Row1.
            l.Objectives = new PartWayObjectiveDef[]
            {
                new PartWayObjectiveDef { Text = "lobby", Col = 20, Row = 27, Kind = Shooter98GameObjectiveKind.Area, Col0 = 14, Row0 = 22, Col1 = 27, Row1 = 26 },
                new PartWayObjectiveDef { Text = "power", Col = 6, Row = 14, Kind = Shooter98GameObjectiveKind.SwitchUsed, Arg = 0 },
                new PartWayObjectiveDef { Text = "lift", Col = 36, Row = 14, Kind = Shooter98GameObjectiveKind.Area, Col0 = 28, Row0 = 5, Col1 = 38, Row1 = 13 },
                new PartWayObjectiveDef { Text = "security", Col = 81, Row = 13, Kind = Shooter98GameObjectiveKind.SwitchUsed, Arg = 1 },
                new PartWayObjectiveDef { Text = "sample", Col = 5, Row = 6, Kind = Shooter98GameObjectiveKind.GoalFlag, Arg = FlagSampleOut },
                new PartWayObjectiveDef { Text = "exit", Col = 4, Row = 12, Kind = Shooter98GameObjectiveKind.Exited },
            };
            // Attaches message keys to switches and movers by array Index. UseKey is set for both
            // switches and the lift, LockedKey for power door 0, exit door 4 and security doors 5
            // and 6, and DoneKey for the exit door. Movers 2 and 3 have no entry, so reordering
            // Movers or Switches moves these keys onto other objects.
            l.Things = new Shooter98GameThing[]
            {
                new Shooter98GameThing { Kind = Shooter98GameThingKind.Switch, Index = 0, UseKey = "partway.use.breakers" },
                new Shooter98GameThing { Kind = Shooter98GameThingKind.Switch, Index = 1, UseKey = "partway.use.security" },
                new Shooter98GameThing { Kind = Shooter98GameThingKind.Mover, Index = 0, LockedKey = "partway.use.no_power" },
                new Shooter98GameThing { Kind = Shooter98GameThingKind.Mover, Index = 1, UseKey = "partway.use.lift" },
                new Shooter98GameThing { Kind = Shooter98GameThingKind.Mover, Index = 4, LockedKey = "partway.use.exit_door", DoneKey = "partway.level.ridge_annex.line.exit" },
                new Shooter98GameThing { Kind = Shooter98GameThingKind.Mover, Index = 5, LockedKey = "partway.use.lockdown" },
                new Shooter98GameThing { Kind = Shooter98GameThingKind.Mover, Index = 6, LockedKey = "partway.use.lockdown" },
            };
            return l;
        }

        /// <summary>
        /// Built once when the class initialises. It must stay declared above All, because static
        /// field initialisers run in text order and All would otherwise capture null.
        /// </summary>
        public static readonly PartWayLevelDef RidgeAnnex = Build();
        public static readonly PartWayLevelDef[] All = new PartWayLevelDef[] { RidgeAnnex };
    }
}
