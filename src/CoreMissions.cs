/*
 * Defines the data shape of a mission level and paints its texture set in code. CoreMissionSpawn
 * and CoreMissionTable are plain containers. CoreMissionTextures copies the first twelve street
 * textures from a CoreLevelTextures built on the same palette and appends nine textures drawn in
 * code, giving a 21-entry array that is indexed by the constants and labelled by Names in the same
 * order. Each Build method starts from a solid texture and layers fills, bevels, rivets, stripes,
 * scorch marks and stamped string tables on top, so later calls overwrite earlier ones where they
 * overlap.
 */
namespace InternetCafeIdle
{
    public struct CoreMissionSpawn
    {
        public int Kind;
        public float Col;
        public float Row;
        public float YawDeg;
        public int Skills;
        public bool Ambush;

        /// <summary>
        /// Sets the flag on the receiver itself and returns a copy of it, so an inline spawn can be
        /// marked in one expression. Called on a local or an array element, it also changes that
        /// stored value, and the returned struct is a separate copy.
        /// </summary>
        public CoreMissionSpawn AsAmbush()
        {
            Ambush = true;
            return this;
        }
    }

    /// <summary>
    /// Every array field starts as an empty array, so loops over them need no null check unless a
    /// caller assigns null. Chamber has no default and stays null until it is set.
    /// </summary>
    public sealed class CoreMissionTable
    {
        public string Id;
        public string NameKey;
        public string BriefingKey;
        public string[] Rows;
        public string[] Ceilings;
        public string[] Lights;
        public CoreCellType[] Cells;
        public float CellSize = 2f;
        public float StepHeight = 0.6f;
        public float StartCol;
        public float StartRow;
        public float StartYawDeg;
        public int KeyRed = 1;

        public CoreMissionMover[] Movers = new CoreMissionMover[0];
        public CoreMissionSwitch[] Switches = new CoreMissionSwitch[0];
        public CoreMissionTrigger[] Triggers = new CoreMissionTrigger[0];
        public CoreMissionPickup[] Pickups = new CoreMissionPickup[0];
        public CoreMissionSpawn[] Spawns = new CoreMissionSpawn[0];
        public CoreMissionProp[] Props = new CoreMissionProp[0];
        public CoreMissionObjective[] Objectives = new CoreMissionObjective[0];
        public Shooter98GameThing[] Things = new Shooter98GameThing[0];
        public CoreMissionChamber Chamber;
    }

    public sealed class CoreMissionTextures
    {
        /// <summary>
        /// Mission indices continue straight after the street set. The street textures fill 0 to
        /// 11, PlantWall is 12 and each later constant adds one, so Count, 21, is both the array
        /// length and one past Pillar.
        /// </summary>
        public const int PlantWall = 12;
        public const int PlantFloor = PlantWall + 1;
        public const int GateDoor = PlantWall + 2;
        public const int Hazard = PlantWall + 3;
        public const int ChamberWall = PlantWall + 4;
        public const int ChamberFloor = PlantWall + 5;
        public const int SwitchPanel = PlantWall + 6;
        public const int BlastDoor = PlantWall + 7;
        public const int Pillar = PlantWall + 8;
        public const int Count = PlantWall + 9;

        public readonly CoreLevelTextures Street;
        public readonly Shooter98Texture[] All;

        /// <summary>
        /// Every builder and helper draws with this palette, which is why the constructor assigns
        /// it before any Build call.
        /// </summary>
        private readonly CorePalette pal;

        public CoreMissionTextures(CorePalette palette)
        {
            pal = palette;
            Street = new CoreLevelTextures(palette);
            All = new Shooter98Texture[Count];
            // Street.All needs at least twelve entries. Slots 0 to 11 keep the street indices, and
            // the nine builders then fill slots 12 to 20, one each.
            for (int i = 0; i < PlantWall; i++) All[i] = Street.All[i];
            All[PlantWall] = BuildPlantWall();
            All[PlantFloor] = BuildPlantFloor();
            All[GateDoor] = BuildGateDoor();
            All[Hazard] = BuildHazard();
            All[ChamberWall] = BuildChamberWall();
            All[ChamberFloor] = BuildChamberFloor();
            All[SwitchPanel] = BuildSwitchPanel();
            All[BlastDoor] = BuildBlastDoor();
            All[Pillar] = BuildPillar();
        }

        /// <summary>
        /// Draws a one-texel frame with the top and left edges in light, then the bottom and right
        /// edges in dark. Because the dark edges go last, the top-right and bottom-left corners end
        /// dark and only the top-left corner stays light. Callers that pass the darker shade as
        /// light get the reversed frame.
        /// </summary>
        private static void Bevel(Shooter98Texture t, int x, int y, int w, int h,
            byte light, byte dark)
        {
            t.FillRect(x, y, w, 1, light);
            t.FillRect(x, y, 1, h, light);
            t.FillRect(x, y + h - 1, w, 1, dark);
            t.FillRect(x + w - 1, y, 1, h, dark);
        }

        /// <summary>
        /// Draws a 2 by 2 square in shade bright whose bottom-right texel is four shades higher,
        /// capped at 7. For example, bright 1 gives a corner of 5, and bright 4 gives 7 instead of
        /// 8.
        /// </summary>
        private void Rivet(Shooter98Texture t, int x, int y, int bright = 1)
        {
            t.FillRect(x, y, 2, 2, pal.G(bright));
            t.Set(x + 1, y + 1, pal.G(System.Math.Min(7, bright + 4)));
        }

        /// <summary>
        /// Bands are measured from the rectangle's own corner: a texel takes a when (dx + dy) /
        /// period is even, else b. With period 6, sums 0 to 5 give a, 6 to 11 give b, and 12 to 17
        /// give a again.
        /// </summary>
        private static void Stripes(Shooter98Texture t, int x, int y, int w, int h,
            int period, byte a, byte b)
        {
            for (int dy = 0; dy < h; dy++)
                for (int dx = 0; dx < w; dx++)
                    t.Set(x + dx, y + dy, ((dx + dy) / period) % 2 == 0 ? a : b);
        }

        /// <summary>
        /// Paints tiers from top to bottom: four 32-wide riveted panels, a layered strip at rows 24
        /// to 35 crossed by posts, two 64 by 64 plates carrying a recessed box, a placard and a
        /// grille, a rail at rows 100 to 103, and four lower panels with a dithered foot.
        /// </summary>
        private Shooter98Texture BuildPlantWall()
        {
            var t = new Shooter98Texture(128, 128, pal.G(3));
            for (int x = 0; x < 128; x += 32)
            {
                Bevel(t, x, 0, 32, 24, pal.G(2), pal.G(5));
                // Rivets land at offsets 4, 12, 20 and 28 within each panel, because d stops
                // before x + 30.
                for (int d = x + 4; d < x + 30; d += 8) Rivet(t, d, 3, 2);
            }
            t.FillRect(0, 24, 128, 12, pal.S(1));
            t.FillRect(0, 25, 128, 1, pal.G(1));
            t.FillRect(0, 26, 128, 3, pal.G(2));
            t.FillRect(0, 29, 128, 2, pal.G(4));
            t.FillRect(0, 31, 128, 1, pal.G(6));
            t.FillRect(0, 32, 128, 1, pal.R(2));
            t.FillRect(0, 33, 128, 1, pal.R(3));
            t.FillRect(0, 34, 128, 1, pal.R(5));
            // Posts at x 10, 42, 74 and 106 are drawn after the strip, so they sit over it.
            for (int x = 10; x < 128; x += 32)
            {
                t.FillRect(x, 24, 3, 12, pal.G(4));
                t.FillRect(x, 24, 1, 12, pal.G(1));
                t.FillRect(x + 2, 24, 1, 12, pal.G(6));
            }
            for (int x = 0; x < 128; x += 64)
            {
                Bevel(t, x, 36, 64, 64, pal.G(1), pal.G(6));
                t.FillRect(x + 1, 37, 62, 1, pal.G(2));
                Rivet(t, x + 3, 39);
                Rivet(t, x + 59, 39);
                Rivet(t, x + 3, 95);
                Rivet(t, x + 59, 95);
            }
            // The inner fill and the details after it cover the box interior but leave its bevel
            // frame.
            Bevel(t, 18, 52, 22, 28, pal.G(1), pal.G(6));
            t.FillRect(19, 53, 20, 26, pal.G(2));
            t.FillRect(28, 54, 1, 24, pal.G(5));
            t.FillRect(31, 62, 2, 7, pal.P(2));
            t.FillRect(31, 62, 1, 7, pal.P(1));
            t.FillRect(22, 56, 2, 2, pal.Machines.EyeAmber);
            t.FillRect(25, 37, 2, 15, pal.S(1));
            t.FillRect(25, 37, 1, 15, pal.G(4));
            // The 18 by 7 placard covers x 19 to 36 and rows 84 to 90.
            t.Stamp(Table(HazardPlacard), 19, 84);
            // Light and dark are swapped against the plates around it. Slats repeat every 4 rows
            // from row 48, which gives five.
            Bevel(t, 80, 46, 32, 24, pal.G(6), pal.G(1));
            for (int y = 48; y < 68; y += 4)
            {
                t.FillRect(82, y, 28, 2, pal.S(1));
                t.FillRect(82, y + 2, 28, 1, pal.G(1));
                t.FillRect(82, y + 3, 28, 1, pal.G(3));
            }
            // Each pair is an x offset from 82 and a streak length, hanging down from row 71. The
            // first pair gives a 5-texel streak at x 85. Shades alternate by pair index: pairs 0,
            // 2 and 4 use shade 5, and pairs 1 and 3 use shade 4.
            int[] wear = { 3, 5, 9, 3, 14, 7, 21, 4, 25, 6 };
            t.FillRect(82, 70, 28, 1, pal.G(4));
            for (int i = 0; i + 1 < wear.Length; i += 2)
                t.FillRect(82 + wear[i], 71, 1, wear[i + 1], i / 2 % 2 == 0 ? pal.G(5) : pal.G(4));
            t.FillRect(0, 100, 128, 1, pal.G(1));
            t.FillRect(0, 101, 128, 2, pal.G(2));
            t.FillRect(0, 103, 128, 1, pal.G(6));
            // Each bevel follows its fill and each rivet follows its bevel, so every layer stays
            // visible.
            for (int x = 0; x < 128; x += 32)
            {
                t.FillRect(x, 104, 32, 24, pal.G(4));
                Bevel(t, x, 104, 32, 24, pal.G(3), pal.G(6));
                Rivet(t, x + 4, 107, 2);
                Rivet(t, x + 26, 107, 2);
            }
            // The dithered foot overwrites rows 123 to 127 of these panels, including their bottom
            // bevel row.
            t.FillDither(0, 123, 128, 5, pal.G(4), pal.S(2), 8);
            return t;
        }

        /// <summary>
        /// Paints four 64 by 64 quadrants. The left column gets a tread pattern, the top right a
        /// plain plate with a scorch and scuffs, and the bottom right a double-bevelled plate with
        /// slots and corner triangles. A riveted seam is then drawn around every quadrant.
        /// </summary>
        private Shooter98Texture BuildPlantFloor()
        {
            var t = new Shooter98Texture(128, 128, pal.G(4));
            // Both passes fill the left column only, since ox stays 0. The second pass, for rows
            // 64 to 127, swaps px and py, so its pattern is the first one transposed.
            for (int qy = 0; qy < 2; qy++)
            {
                int ox = 0, oy = qy * 64;
                for (int dy = 0; dy < 64; dy++)
                    for (int dx = 0; dx < 64; dx++)
                    {
                        int px = qy == 0 ? dx : dy;
                        int py = qy == 0 ? dy : dx;
                        // Blocks of 8 by 8 alternate in a checkerboard. Even blocks use (px + py)
                        // % 8 and odd blocks use (px - py + 64) % 8, so neighbouring blocks run
                        // diagonals in opposite directions. The +64 keeps the value non-negative,
                        // since px - py is at least -63. For px 3 and py 10, the block sum 0 + 1
                        // is odd, so u = (3 - 10 + 64) % 8 = 1.
                        int u = ((px / 8 + py / 8) & 1) == 0 ? (px + py) % 8 : (px - py + 64) % 8;
                        t.Set(ox + dx, oy + dy, u < 2 ? pal.G(5) : u == 2 ? pal.G(3) : pal.G(4));
                    }
            }
            t.FillRect(64, 0, 64, 64, pal.G(3));
            Scorch(t, Table(ScorchMask), 84, 20, pal.G(3), pal.G(5), 8);
            // Each triplet is x, y and width for a one-texel horizontal scuff. The first runs from
            // x 70 to 78 on row 10.
            int[] wear = { 70, 10, 9, 100, 14, 6, 74, 50, 12, 108, 46, 7, 90, 56, 5 };
            for (int i = 0; i + 2 < wear.Length; i += 3)
                t.FillRect(wear[i], wear[i + 1], wear[i + 2], 1, pal.G(2));
            t.FillRect(64, 64, 64, 64, pal.G(3));
            Bevel(t, 76, 76, 40, 40, pal.G(6), pal.G(1));
            Bevel(t, 77, 77, 38, 38, pal.G(2), pal.G(5));
            t.FillRect(84, 94, 8, 3, pal.S(1));
            t.FillRect(100, 94, 8, 3, pal.S(1));
            t.FillRect(84, 97, 8, 1, pal.G(1));
            t.FillRect(100, 97, 8, 1, pal.G(1));
            // The first triangle sits in the quadrant's top-left corner from (67, 67). The second
            // mirrors it into the bottom-right corner: for i = 0 its row is 124, from x 120 to
            // 124.
            for (int i = 0; i < 5; i++)
            {
                t.FillRect(67, 67 + i, 5 - i, 1, pal.A(3));
                t.FillRect(125 - (5 - i), 124 - i, 5 - i, 1, pal.A(3));
            }
            // Seams and rivets go last so they cross every quadrant's content.
            for (int qy = 0; qy < 128; qy += 64)
                for (int qx = 0; qx < 128; qx += 64)
                {
                    Bevel(t, qx, qy, 64, 64, pal.G(2), pal.G(6));
                    Rivet(t, qx + 3, qy + 3);
                    Rivet(t, qx + 59, qy + 3);
                    Rivet(t, qx + 3, qy + 59);
                    Rivet(t, qx + 59, qy + 59);
                }
            return t;
        }

        private Shooter98Texture BuildGateDoor()
        {
            var t = new Shooter98Texture(64, 64, pal.G(4));
            // Each 8-row slat steps through shades 2, 3, 4, 4, 5, 6, 7, 7 from its top row down.
            // For example, row 13 has y % 8 = 5 and gets shade 6.
            for (int y = 0; y < 64; y++)
                t.FillRect(0, y, 64, 1, (y % 8) switch
                {
                    0 => pal.G(2), 1 => pal.G(3), 2 or 3 => pal.G(4),
                    4 => pal.G(5), 5 => pal.G(6), _ => pal.G(7)
                });
            t.FillRect(0, 0, 1, 64, pal.G(1));
            t.FillRect(63, 0, 1, 64, pal.G(7));
            t.FillRect(0, 40, 64, 2, pal.S(2));
            Stripes(t, 0, 42, 64, 12, 6, pal.A(2), pal.S(1));
            t.FillRect(0, 54, 64, 2, pal.S(2));
            // Rivets fall on rows 4, 20, 36 and 52. The last one is drawn over the striped band.
            for (int y = 4; y < 64; y += 16)
            {
                Rivet(t, 3, y);
                Rivet(t, 59, y);
            }
            // The 20 by 9 mask covers x 22 to 41 and rows 6 to 14.
            Scorch(t, Table(ScorchMask), 22, 6, pal.G(4), pal.G(6), 8);
            return t;
        }

        private Shooter98Texture BuildHazard()
        {
            var t = new Shooter98Texture(64, 64, pal.S(1));
            Stripes(t, 0, 0, 64, 64, 8, pal.A(3), pal.S(2));
            // Only texels still holding pal.A(3) are tested, so the other stripe colour never
            // changes. Where the level 4 dither is on, those texels become pal.A(4).
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                    if (t.Get(x, y) == pal.A(3) && Shooter98Dither.On(x, y, 4))
                        t.Set(x, y, pal.A(4));
            t.FillRect(0, 0, 64, 2, pal.G(5));
            t.FillRect(0, 62, 64, 2, pal.G(6));
            return t;
        }

        /// <summary>
        /// Paints a 64 by 256 column: shaded edge columns, a riveted cap, two notched grooves, a
        /// mid band with the lamp stamp, and a striped, dithered foot from row 222 down.
        /// </summary>
        private Shooter98Texture BuildPillar()
        {
            var t = new Shooter98Texture(64, 256, pal.G(3));
            t.FillRect(0, 0, 1, 256, pal.G(1));
            t.FillRect(1, 0, 1, 256, pal.G(2));
            t.FillRect(62, 0, 1, 256, pal.G(5));
            t.FillRect(63, 0, 1, 256, pal.G(7));
            t.FillRect(0, 0, 64, 16, pal.G(5));
            t.FillRect(0, 16, 64, 2, pal.G(1));
            t.FillRect(0, 18, 64, 2, pal.S(2));
            // Five rivets, at x 6, 19, 32, 45 and 58.
            for (int x = 6; x < 64; x += 13) Rivet(t, x, 6, 2);
            // Runs once for the groove at x 18 and once for the groove at x 44. Each groove spans
            // rows 20 to 221, ending where the foot band begins.
            for (int x0 = 0; x0 < 2; x0++)
            {
                int x = x0 == 0 ? 18 : 44;
                t.FillRect(x, 20, 1, 202, pal.G(5));
                t.FillRect(x + 1, 20, 1, 202, pal.G(1));
                // Notches come every 24 rows from row 30, eight in all, with the last at row 198.
                for (int y = 30; y < 222; y += 24)
                {
                    t.FillRect(x - 1, y, 3, 2, pal.G(2));
                    t.Set(x + 1, y + 1, pal.G(6));
                }
            }
            t.FillRect(0, 128, 64, 1, pal.G(6));
            t.FillRect(0, 129, 64, 1, pal.G(1));
            Rivet(t, 5, 132);
            Rivet(t, 57, 132);
            // The lamp table is 20 wide, so x 22 centres it in 64 texels. Its 16 rows run from 136
            // to 151.
            t.Stamp(Table(CagedLamp), 22, 136);
            t.FillRect(0, 222, 64, 2, pal.S(2));
            Stripes(t, 0, 224, 64, 28, 8, pal.A(3), pal.S(2));
            // Same brightening pass as the hazard texture, at level 3 and limited to the 28
            // striped rows.
            for (int y = 224; y < 252; y++)
                for (int x = 0; x < 64; x++)
                    if (t.Get(x, y) == pal.A(3) && Shooter98Dither.On(x, y, 3))
                        t.Set(x, y, pal.A(4));
            t.FillRect(0, 252, 64, 4, pal.S(2));
            return t;
        }

        /// <summary>
        /// Paints a 128 by 256 wall in bands: a riveted header, a trim band holding two strips in
        /// pal.Fire shades, eight bevelled pal.Pl panels, a band at rows 128 to 143 with two red
        /// lights, two grey lower plates, and a striped, slotted and dithered base.
        /// </summary>
        private Shooter98Texture BuildChamberWall()
        {
            var t = new Shooter98Texture(128, 256, pal.Pl(3));
            byte trimSaturated = pal.Fire[5], trimCool = pal.Fire[4];
            t.FillRect(0, 0, 128, 20, pal.S(1));
            t.FillRect(0, 4, 128, 2, pal.G(2));
            t.FillRect(0, 6, 128, 8, pal.G(4));
            t.FillRect(0, 14, 128, 2, pal.G(6));
            t.FillRect(0, 16, 128, 4, pal.S(3));
            for (int x = 6; x < 128; x += 16) Rivet(t, x, 8, 2);
            t.FillRect(0, 20, 128, 12, pal.G(5));
            t.FillRect(0, 20, 128, 1, pal.G(3));
            t.FillRect(0, 31, 128, 1, pal.S(3));
            // Strips start at x 8 and x 72, each 48 wide inside a 52-wide surround. Notch lines
            // fall every 6 texels from x + 3, eight per strip.
            for (int i = 0; i < 2; i++)
            {
                int x = 8 + i * 64, y = 22;
                t.FillRect(x - 2, y, 52, 8, pal.S(2));
                t.FillRect(x, y + 1, 48, 6, trimCool);
                t.FillRect(x, y + 2, 48, 4, trimSaturated);
                for (int d = x + 3; d < x + 48; d += 6) t.FillRect(d, y, 1, 8, pal.G(6));
            }
            // Four columns by two rows of 32 by 48 panels fill rows 32 to 127.
            for (int x = 0; x < 128; x += 32)
                for (int i = 0; i < 2; i++)
                {
                    int y = i == 0 ? 32 : 80;
                    Bevel(t, x, y, 32, 48, pal.Pl(1), pal.Pl(6));
                    t.FillRect(x + 15, y + 2, 1, 44, pal.Pl(2));
                    t.FillRect(x + 16, y + 2, 1, 44, pal.Pl(5));
                    PlumRivet(t, x + 3, y + 3);
                    PlumRivet(t, x + 27, y + 3);
                    PlumRivet(t, x + 3, y + 43);
                    PlumRivet(t, x + 27, y + 43);
                }
            // Each triplet is x, y and length for a vertical streak that starts 3 rows below the
            // listed y. The first runs at x 4 from row 38 for 9 rows.
            int[] wear = { 4, 35, 9, 28, 83, 6, 60, 35, 11, 100, 83, 7, 92, 35, 5 };
            for (int i = 0; i + 2 < wear.Length; i += 3)
                t.FillRect(wear[i], wear[i + 1] + 3, 1, wear[i + 2], pal.Pl(5));
            t.Stamp(Table(HazardPlacard), 39, 42);
            Bevel(t, 68, 92, 24, 26, pal.Pl(6), pal.Pl(1));
            for (int y = 95; y < 116; y += 4)
            {
                t.FillRect(70, y, 20, 2, pal.S(2));
                t.FillRect(70, y + 2, 20, 1, pal.Pl(2));
            }
            t.FillRect(0, 128, 128, 16, pal.S(2));
            t.FillRect(0, 131, 128, 1, pal.P(1));
            t.FillRect(0, 132, 128, 5, pal.P(3));
            t.FillRect(0, 137, 128, 2, pal.S(2));
            for (int x = 0; x < 128; x += 32)
            {
                t.FillRect(x + 2, 129, 4, 14, pal.G(3));
                t.FillRect(x + 2, 129, 4, 1, pal.G(1));
                t.FillRect(x + 5, 129, 1, 14, pal.G(6));
            }
            // Lights sit at x 18 and x 82. The 2 by 2 light leaves the 3 by 3 backing visible
            // along its right and bottom lines.
            for (int x = 18; x < 128; x += 64)
            {
                t.FillRect(x, 133, 3, 3, pal.S(1));
                t.FillRect(x, 133, 2, 2, pal.Machines.EyeRed);
            }
            // The lamp, grille and scorch that follow are drawn on top of these plates, which span
            // rows 144 to 223.
            for (int x = 0; x < 128; x += 64)
            {
                t.FillRect(x, 144, 64, 80, pal.G(3));
                Bevel(t, x, 144, 64, 80, pal.G(1), pal.G(6));
                t.FillRect(x + 1, 145, 62, 1, pal.G(2));
                Rivet(t, x + 3, 147);
                Rivet(t, x + 59, 147);
                Rivet(t, x + 3, 218);
                Rivet(t, x + 59, 218);
            }
            t.Stamp(Table(CagedLamp), 22, 156);
            Bevel(t, 80, 164, 32, 40, pal.G(6), pal.G(1));
            for (int y = 167; y < 201; y += 4)
            {
                t.FillRect(82, y, 28, 2, pal.S(1));
                t.FillRect(82, y + 2, 28, 1, pal.G(2));
            }
            Scorch(t, Table(ScorchMask), 30, 192, pal.G(3), pal.G(5), 8);
            Scorch(t, Table(ScorchMask), 100, 62, pal.Pl(3), pal.Pl(5), 8);
            // Rows 224 to 229 are striped, row 230 is a dark rule, and rows 231 to 255 form the
            // base, whose last six rows are dithered.
            Stripes(t, 0, 224, 128, 6, 6, pal.A(2), pal.S(1));
            t.FillRect(0, 230, 128, 1, pal.S(2));
            t.FillRect(0, 231, 128, 25, pal.G(5));
            t.FillRect(0, 231, 128, 1, pal.G(3));
            for (int x = 10; x < 128; x += 32)
            {
                t.FillRect(x, 238, 12, 2, pal.S(1));
                t.FillRect(x, 240, 12, 1, pal.G(3));
            }
            t.FillDither(0, 250, 128, 6, pal.G(5), pal.S(2), 8);
            return t;
        }

        /// <summary>
        /// Paints a 128 by 128 floor: the checkerboard tread top left, corner triangles on a plain
        /// top right, a slatted grate bottom left, a scorch bottom right, and then seams and rivets
        /// over all four quadrants.
        /// </summary>
        private Shooter98Texture BuildChamberFloor()
        {
            var t = new Shooter98Texture(128, 128, pal.Pl(3));
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Same block checkerboard as BuildPlantFloor, without the transposed copy and
                    // with a different shade order: u of 0 or 1 gives shade 4, 2 gives shade 2,
                    // and the rest give shade 3.
                    int u = (((x / 8 + y / 8) & 1) == 0 ? (x + y) : (x - y + 64)) % 8;
                    t.Set(x, y, u < 2 ? pal.G(4) : u == 2 ? pal.G(2) : pal.G(3));
                }
            // For i = 0 the mirrored triangle's row is 61, from x 120 to 125.
            for (int i = 0; i < 6; i++)
            {
                t.FillRect(66, 2 + i, 6 - i, 1, pal.A(3));
                t.FillRect(126 - (6 - i), 61 - i, 6 - i, 1, pal.A(3));
            }
            // The grate covers x 4 to 59 and rows 68 to 123. Thirteen slats run every 4 rows from
            // row 70, and the bars at x 6, 19, 32 and 45 are drawn over them.
            t.FillRect(4, 68, 56, 56, pal.G(2));
            for (int y = 70; y < 122; y += 4) t.FillRect(6, y, 52, 2, pal.S(1));
            for (int x = 6; x < 58; x += 13) t.FillRect(x, 68, 2, 56, pal.G(3));
            Scorch(t, Table(ScorchMask), 84, 86, pal.Pl(3), pal.Pl(5), 8);
            for (int qy = 0; qy < 128; qy += 64)
                for (int qx = 0; qx < 128; qx += 64)
                {
                    Bevel(t, qx, qy, 64, 64, pal.Pl(1), pal.Pl(6));
                    PlumRivet(t, qx + 3, qy + 3);
                    PlumRivet(t, qx + 59, qy + 3);
                    PlumRivet(t, qx + 3, qy + 59);
                    PlumRivet(t, qx + 59, qy + 59);
                }
            return t;
        }

        private void PlumRivet(Shooter98Texture t, int x, int y)
        {
            t.FillRect(x, y, 2, 2, pal.Pl(1));
            t.Set(x + 1, y + 1, pal.Pl(6));
        }

        /// <summary>
        /// Copies a mask onto t with its top-left at (x, y), skipping mask texels of 255 so the
        /// texture shows through. A texel equal to pal.S(1) always takes cold. Any other texel
        /// takes cold where the dither is on at level16, and torch otherwise. The dither is sampled
        /// at texture coordinates, so the same mask placed elsewhere gives a different texel
        /// arrangement.
        /// </summary>
        private void Scorch(Shooter98Texture t, Shooter98Texture mask,
            int x, int y, byte torch, byte cold, int level16)
        {
            byte a = pal.S(1);
            for (int dy = 0; dy < mask.Height; dy++)
                for (int dx = 0; dx < mask.Width; dx++)
                {
                    byte u = mask.Texels[dy * mask.Width + dx];
                    if (u == 255) continue;
                    int px = x + dx, py = y + dy;
                    t.Set(px, py, u == a || Shooter98Dither.On(px, py, level16) ? cold : torch);
                }
        }

        /// <summary>
        /// The longest row length is passed to CorePalette.Fit with the rows, and the fitted rows
        /// are decoded with the palette legend. An empty table gives a width of 0.
        /// </summary>
        private Shooter98Texture Table(string[] rows)
        {
            int w = 0;
            foreach (string r in rows) w = System.Math.Max(w, r.Length);
            return Shooter98Texture.FromRows(CorePalette.Fit(rows, w), pal.Legend());
        }

        private Shooter98Texture BuildSwitchPanel()
        {
            var t = new Shooter98Texture(64, 64, pal.G(3));
            Bevel(t, 0, 0, 64, 64, pal.G(1), pal.G(6));
            Stripes(t, 14, 10, 36, 44, 4, pal.A(2), pal.S(1));
            t.FillRect(17, 13, 30, 38, pal.S(2));
            Bevel(t, 17, 13, 30, 38, pal.G(6), pal.G(3));
            t.FillRect(18, 14, 28, 36, pal.S(1));
            t.FillRect(30, 18, 4, 22, pal.G(7));
            t.FillRect(29, 17, 6, 1, pal.G(2));
            t.FillRect(29, 24, 6, 8, pal.G(2));
            t.FillRect(30, 25, 4, 6, pal.G(4));
            t.FillRect(26, 42, 12, 6, pal.P(3));
            t.FillRect(27, 43, 10, 4, pal.Machines.EyeRed);
            Rivet(t, 4, 4); Rivet(t, 58, 4); Rivet(t, 4, 58); Rivet(t, 58, 58);
            return t;
        }

        /// <summary>
        /// Three V-shaped bands, each 7 rows tall and 12 rows apart, drop half a row per column
        /// away from x 32. Band 0 starts at row 4 in the centre and row 20 at x 0. Band 2 starts at
        /// row 28 in the centre and row 44 at x 0, ending at row 50. The frame, split, rivets and
        /// scorch are drawn over the bands.
        /// </summary>
        private Shooter98Texture BuildBlastDoor()
        {
            var t = new Shooter98Texture(64, 64, pal.G(4));
            for (int i = 0; i < 3; i++)
            {
                byte band = i % 2 == 0 ? pal.A(2) : pal.S(1);
                for (int x = 0; x < 64; x++)
                    t.FillRect(x, 4 + System.Math.Abs(x - 32) / 2 + i * 12, 1, 7, band);
            }
            Bevel(t, 0, 0, 64, 64, pal.G(1), pal.G(7));
            t.FillRect(31, 0, 2, 64, pal.G(7));
            t.FillRect(30, 0, 1, 64, pal.G(2));
            for (int y = 6; y < 64; y += 16) { Rivet(t, 4, y); Rivet(t, 58, y); }
            Scorch(t, Table(ScorchMask), 8, 46, pal.G(4), pal.G(6), 8);
            return t;
        }

        /// <summary>
        /// Labels in index order, 21 in all, one per slot of All, with plant-wall at index 12.
        /// </summary>
        public static readonly string[] Names =
        {
            "brick", "brick-window", "brick-window-dark", "concrete", "asphalt",
            "lane-ns", "lane-ew", "sidewalk", "rubble", "shutter", "girder",
            "asphalt-broken",
            "plant-wall", "plant-floor", "gate-door", "hazard", "chamber-wall",
            "chamber-floor", "switch-panel", "blast-door", "pillar"
        };

        /// <summary>
        /// A 20 by 9 mask for Scorch.
        /// </summary>
        private static readonly string[] ScorchMask =
        {
            ".....ooooo..........",
            "...oooooooooo.......",
            "..oooopppoooooo.....",
            ".ooopppppppooooo....",
            ".oopppppppppoooo....",
            ".oooopppppppooo.....",
            "..ooooppppooooo.....",
            "....oooooooooo......",
            "......oooooo........"
        };

        /// <summary>
        /// An 18 by 7 table stamped on both wall textures.
        /// </summary>
        private static readonly string[] HazardPlacard =
        {
            "pppppppppppppppppp",
            "pvvvvppvvvvppvvvvp",
            "ppvvvvppvvvvppvvvp",
            "pppvvvvppvvvvppvvp",
            "ppvvvvppvvvvppvvvp",
            "pvvvvppvvvvppvvvvp",
            "pppppppppppppppppp"
        };

        /// <summary>
        /// A 20 by 16 table stamped on the pillar and the chamber wall.
        /// </summary>
        private static readonly string[] CagedLamp =
        {
            "......IIIIIIII......",
            ".....IKKKKKKKKI.....",
            "....IK????????KI....",
            "...IK?K?K??K?K?KI...",
            "...IK?K?K00K?K?KI...",
            "...IK?K?0000?K?KI...",
            "...IK?K?0000?K?KI...",
            "...IK?K?K00K?K?KI...",
            "...IK?K?K??K?K?KI...",
            "....IK????????KI....",
            ".....IKKKKKKKKI.....",
            "......IIIIIIII......",
            "........ILLI........",
            "........ILLI........",
            "......GGHHHHGG......",
            "......HKKKKKKH......"
        };
    }
}
