/*
 * Provides deterministic building blocks for a tile-based real-time strategy simulation: a seeded
 * integer RNG, a grid of terrain and occupancy, per-faction stat tables, a command record and
 * fixed-point integer math. A grid is built from a corner-height array, after which resource nodes
 * are marked and buildings occupy footprints, and these flags then drive the step, sight-line and
 * placement checks. All grid arrays share the index ty * Width + tx, and Occupant and NodeIndex
 * hold an index plus one so that 0 means empty. Nodes must be marked before CanPlace runs for the
 * HQ exclusion ring to take effect.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// Seeded random source whose whole state is one 64-bit value, so copying the struct forks the
    /// sequence and two equal seeds replay identical draws.
    /// </summary>
    public struct SpaceRtsRng
    {
        public ulong State;
        /// <summary>
        /// The seed is cast to uint before the XOR, so a negative seed fills only the low 32 bits
        /// instead of sign-extending into the high ones.
        /// </summary>
        public SpaceRtsRng(int seed) { State = 0x9E3779B97F4A7C15UL ^ unchecked((uint)seed); }
        /// <summary>
        /// Each call adds a fixed odd increment to State and then scrambles a copy with three
        /// xor-shift steps and two multiplies, so State itself moves by a constant step on every
        /// call.
        /// </summary>
        public ulong NextULong() { State += 0x9E3779B97F4A7C15UL; ulong z = State; z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL; z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL; return z ^ (z >> 31); }
        /// <summary>
        /// Returns a value in 0..maxExclusive-1 as the remainder of the 64-bit draw. Any bound of 1
        /// or less returns 0 without touching State, so such calls do not shift later draws.
        /// </summary>
        public int Next(int maxExclusive) { return maxExclusive <= 1 ? 0 : (int)(NextULong() % (uint)maxExclusive); }
    }

    /// <summary>
    /// Grid of tiles in row-major order, with terrain layer, flag bits, building slot and node
    /// index kept in parallel arrays.
    /// </summary>
    public sealed class SpaceRtsSimGrid
    {
        /// <summary>
        /// Bit flags in Flags; a tile can carry several at once, and FlagNearNode marks the
        /// exclusion ring that MarkNode writes around each node.
        /// </summary>
        public const byte FlagWalkable = 1, FlagHigh = 2, FlagRamp = 4, FlagNode = 8, FlagNearNode = 16;
        public readonly int Width, Height;
        public readonly byte[] Terrain, Flags;
        /// <summary>
        /// Occupant holds the building slot plus one and NodeIndex the node index plus one, so the
        /// default 0 means none. BuildingAt and NodeAt subtract the one back and return -1 for
        /// empty tiles.
        /// </summary>
        public readonly short[] Occupant, NodeIndex;
        public SpaceRtsSimGrid(int width, int height) { Width = width; Height = height; int n = width * height; Terrain = new byte[n]; Flags = new byte[n]; Occupant = new short[n]; NodeIndex = new short[n]; }

        /// <summary>
        /// corners holds (width + 1) * (height + 1) layer values, one per tile corner in row-major
        /// order. Layer 0 makes a tile unwalkable, and layer 5 sets FlagHigh, which Level reports
        /// as 1.
        /// </summary>
        public static SpaceRtsSimGrid FromCorners(byte[] corners, int width, int height)
        {
            var g = new SpaceRtsSimGrid(width, height);
            for (int ty = 0; ty < height; ty++) for (int tx = 0; tx < width; tx++)
            {
                int level = CentreLayer(corners, width, tx, ty);
                int i = ty * width + tx;
                g.Terrain[i] = (byte)level;
                byte f = 0;
                if (level != 0) f |= FlagWalkable;
                if (level == 5) f |= FlagHigh;
                g.Flags[i] = f;
            }
            return g;
        }

        // A tile takes the highest of its corners' layers whose corner mask covers the tile's
        // centre; if none does, it takes the lowest corner layer.
        public static int CentreLayer(byte[] corners, int width, int tx, int ty)
        {
            // Corner rows are width + 1 wide, so the four corners of tile (tx, ty) sit at columns
            // tx and tx + 1 of corner rows ty and ty + 1.
            int cs = width + 1;
            int c00 = corners[ty * cs + tx], c10 = corners[ty * cs + tx + 1];
            int c01 = corners[(ty + 1) * cs + tx], c11 = corners[(ty + 1) * cs + tx + 1];
            int min = c00 < c10 ? c00 : c10; min = c01 < min ? c01 : min; min = c11 < min ? c11 : min;
            int max = c00 > c10 ? c00 : c10; max = c01 > max ? c01 : max; max = c11 > max ? c11 : max;
            int tilePx = 16;
            // Whether any corner sits at layer 4 is passed on to InMask together with each
            // candidate layer's mask.
            bool hasHigh = c00 == 4 || c10 == 4 || c01 == 4 || c11 == 4;
            // Levels are tried from the highest corner downward. The loop stops above min, so a
            // tile whose corners are all equal returns that layer without calling InMask.
            for (int level = max; level > min; level--)
            {
                // Levels in between that no corner holds exactly are skipped. For corners 3, 3, 1,
                // 1, level 2 is skipped, so if level 3 fails the mask test the result is 1.
                if (c00 != level && c10 != level && c01 != level && c11 != level) continue;
                // Bits 1, 2, 4 and 8 mark the corners (top-left, top-right, bottom-left,
                // bottom-right) at or above the level. For corners 3, 3, 1, 1 at level 3 the mask
                // is 3.
                int mask = (c00 >= level ? 1 : 0) | (c10 >= level ? 2 : 0) | (c01 >= level ? 4 : 0) | (c11 >= level ? 8 : 0);
                // The test point is the tile centre: tile-local (8, 8) and world pixel (tx * 16 +
                // 8, ty * 16 + 8).
                if (!SpaceRtsTiles.InMask(mask, 8, 8, hasHigh, tx * tilePx + 8, ty * tilePx + 8, level)) continue;
                return level;
            }
            return min;
        }

        public void MarkRamp(int tx, int ty)
        {
            if (!InBounds(tx, ty)) return;
            Flags[ty * Width + tx] |= FlagRamp;
        }

        /// <summary>
        /// The node's own tile is flagged as a node, which IsOpen and CanPlace treat as blocked,
        /// and NodeIndex stores nodeIndex + 1.
        /// </summary>
        public void MarkNode(int tx, int ty, int nodeIndex)
        {
            if (!InBounds(tx, ty)) return;
            Flags[ty * Width + tx] |= FlagNode;
            NodeIndex[ty * Width + tx] = (short)(nodeIndex + 1);
            // Mark the ring around the node in which no HQ may be placed.
            int r = SpaceRtsSimStats.HqCrystalExclusion;
            // The ring is a square (2r + 1) tiles wide, 7 by 7 with r = 3, which includes the node
            // tile itself and is clipped at the map edge.
            for (int ny = ty - r; ny <= ty + r; ny++)
                for (int nx = tx - r; nx <= tx + r; nx++)
                    if (InBounds(nx, ny)) Flags[ny * Width + nx] |= FlagNearNode;
        }

        public void ClearNode(int tx, int ty)
        {
            if (!InBounds(tx, ty)) return;
            // The node bit must be cleared before the ring is rebuilt below; otherwise this node
            // would still count as covering its own neighbours.
            Flags[ty * Width + tx] &= unchecked((byte)~FlagNode);
            NodeIndex[ty * Width + tx] = 0;
            // Another node may still cover a tile in the ring; only drop what nothing covers.
            int r = SpaceRtsSimStats.HqCrystalExclusion;
            // For each tile in the old ring, its own (2r + 1)-square is searched for any remaining
            // node tile, which is up to 49 by 49 checks per clear when r = 3.
            for (int ny = ty - r; ny <= ty + r; ny++)
                for (int nx = tx - r; nx <= tx + r; nx++)
                {
                    if (!InBounds(nx, ny)) continue;
                    bool covered = false;
                    for (int my = ny - r; my <= ny + r && !covered; my++)
                        for (int mx = nx - r; mx <= nx + r; mx++)
                            if (InBounds(mx, my) && (Flags[my * Width + mx] & FlagNode) != 0) { covered = true; break; }
                    // Tiles still within reach of another node keep FlagNearNode, so overlapping
                    // rings from nearby nodes survive this clear.
                    if (covered) Flags[ny * Width + nx] |= FlagNearNode;
                    else Flags[ny * Width + nx] &= unchecked((byte)~FlagNearNode);
                }
        }

        public bool InBounds(int tx, int ty) { return tx >= 0 && ty >= 0 && tx < Width && ty < Height; }
        public SpaceRtsTerrain TerrainAt(int tx, int ty) { return InBounds(tx, ty) ? (SpaceRtsTerrain)Terrain[ty * Width + tx] : SpaceRtsTerrain.Void; }
        public bool IsWalkableTerrain(int tx, int ty) { return InBounds(tx, ty) && (Flags[ty * Width + tx] & FlagWalkable) != 0; }
        public bool IsOpen(int tx, int ty)
        {
            if (!InBounds(tx, ty)) return false;
            int i = ty * Width + tx;
            // Open means walkable, not a node tile and not occupied by a building. Units are not
            // recorded here, so they never close a tile.
            return (Flags[i] & (FlagWalkable | FlagNode)) == FlagWalkable && Occupant[i] == 0;
        }
        public int Level(int tx, int ty) { return InBounds(tx, ty) && (Flags[ty * Width + tx] & FlagHigh) != 0 ? 1 : 0; }
        public bool IsRamp(int tx, int ty) { return InBounds(tx, ty) && (Flags[ty * Width + tx] & FlagRamp) != 0; }
        public int BuildingAt(int tx, int ty) { return InBounds(tx, ty) ? Occupant[ty * Width + tx] - 1 : -1; }
        public int NodeAt(int tx, int ty) { return InBounds(tx, ty) ? NodeIndex[ty * Width + tx] - 1 : -1; }

        /// <summary>
        /// Moving between tiles is allowed when both are on the same level or when either one is a
        /// ramp.
        /// </summary>
        public bool LevelPassable(int ax, int ay, int bx, int by) { return Level(ax, ay) == Level(bx, by) || IsRamp(ax, ay) || IsRamp(bx, by); }
        /// <summary>
        /// dx and dy are expected to be -1, 0 or 1; a zero move is rejected, as is any step onto a
        /// tile that is not open.
        /// </summary>
        public bool CanStep(int tx, int ty, int dx, int dy)
        {
            int nx = tx + dx, ny = ty + dy;
            if (dx == 0 && dy == 0 || !IsOpen(nx, ny) || !LevelPassable(tx, ty, nx, ny)) return false;
            if (dx == 0 || dy == 0) return true;
            // A diagonal step also needs both orthogonal neighbours open, and all four edges of
            // the 2x2 block must be level-passable, so a move can never cut a blocked or raised
            // corner.
            return IsOpen(nx, ty) && IsOpen(tx, ny) && LevelPassable(tx, ty, nx, ty) && LevelPassable(tx, ty, tx, ny) && LevelPassable(nx, ty, nx, ny) && LevelPassable(tx, ny, nx, ny);
        }

        /// <summary>
        /// A viewer standing on a ramp sees as if it were on high ground.
        /// </summary>
        public int ViewerLevel(int tx, int ty) { return Level(tx, ty) == 1 || IsRamp(tx, ty) ? 1 : 0; }
        /// <summary>
        /// A target tile is visible only when its level is not above the viewer's, so low ground
        /// cannot see up onto high ground.
        /// </summary>
        public bool CanSee(int viewerLevel, int tx, int ty) { return Level(tx, ty) <= viewerLevel; }

        /// <summary>
        /// Walks a Bresenham-style line from a to b and fails at the first step CanStep refuses.
        /// The start tile is never tested, the end tile must be open, and a equal to b returns
        /// true.
        /// </summary>
        public bool RayOpen(int ax, int ay, int bx, int by)
        {
            int dx = bx - ax, dy = by - ay;
            int sx = dx < 0 ? -1 : 1;
            int sy = dy < 0 ? -1 : 1;
            dx = dx < 0 ? -dx : dx;
            dy = dy < 0 ? -dy : dy;
            int err = dx - dy;
            int x = ax, y = ay;
            while (x != bx || y != by)
            {
                int e2 = 2 * err, stepX = 0, stepY = 0;
                // Both branches can fire in one pass, which gives a diagonal step. From (0,0) to
                // (2,1) the steps are (1,0) and then (1,1).
                if (e2 > -dy) { err -= dy; stepX = sx; }
                if (e2 < dx) { err += dx; stepY = sy; }
                if (!CanStep(x, y, stepX, stepY)) return false;
                x += stepX; y += stepY;
            }
            return true;
        }

        /// <summary>
        /// Checks a size-by-size footprint whose top-left corner is at (tx, ty). A footprint of
        /// size 4 fits only when tx is no more than Width - 4.
        /// </summary>
        public SpaceRtsCommandResult CanPlace(SpaceRtsBuildingKind kind, int size, int tx, int ty)
        {
            if (size <= 0 || tx < 0 || ty < 0 || tx > Width - size || ty > Height - size) return SpaceRtsCommandResult.OutOfMap;
            // Every footprint tile must match the level of the top-left tile, so a footprint may
            // not span high and low ground.
            int level = Level(tx, ty);
            for (int y = ty; y < ty + size; y++) for (int x = tx; x < tx + size; x++)
            {
                int i = y * Width + x;
                byte f = Flags[i];
                if ((f & FlagWalkable) == 0 || (f & (FlagNode | FlagRamp)) != 0 || Occupant[i] != 0 || Level(x, y) != level) return SpaceRtsCommandResult.Blocked;
                // Only the HQ is refused inside a node's exclusion ring; other buildings can stand
                // next to nodes.
                if (kind == SpaceRtsBuildingKind.HQ && (f & FlagNearNode) != 0) return SpaceRtsCommandResult.Blocked;
            }
            return SpaceRtsCommandResult.Ok;
        }

        /// <summary>
        /// Slot is stored plus one so that Release, which writes 0, marks the tiles empty again.
        /// </summary>
        public void Occupy(int slot, int tx, int ty, int size) { Fill(tx, ty, size, (short)(slot + 1)); }
        public void Release(int tx, int ty, int size) { Fill(tx, ty, size, 0); }
        private void Fill(int tx, int ty, int size, short v)
        {
            // Tiles outside the map are skipped silently rather than raising an error.
            for (int y = ty; y < ty + size; y++) for (int x = tx; x < tx + size; x++) if (InBounds(x, y)) Occupant[y * Width + x] = v;
        }
    }

    public static partial class SpaceRtsSimStats
    {
        // ---------------------------------------------------------- economy constants
        // Supply is in points: the smallest unit takes 1.
        public const int TicksPerSecond = 20;
        public const int MaxSupply = 60;
        public const int StartCrystals = 100;
        public const int StartWorkers = 4;
        public const int QueueSize = 5;
        public const int CarryAmount = 5;   // crystals per haul; see CarryOf
        public const int MineTicks = 30;   // 1.5 s at a face, per crystal; see MineTicksOf
        // A node is finite.
        public const int NodeAmount = 1500;
        public const int SmallNodeAmount = 750;
        public const int HqCrystalExclusion = 3;   // tiles; an HQ may not rise this close to a node

        // ---------------------------------------------------------- repair and refund
        public const int RepairCostPercent = 25;
        public const int RefundPercent = 75;   // returned on a cancel or a sell
        public const int MinDamage = 1;   // no weapon rounds to nothing
        // The veil carries more crystal in one haul but spends longer at a face doing it.
        public const int VeiledCarryAmount = 8;   // crystals per haul — Veiled's
        public const int VeiledMineTicks = 76;   // 3.8 s at a face, per crystal — Veiled's

        // Thalassin mends a damaged hull idled at its own moorage.
        public const int MendCalmTicks = 100;   // 5 s of standing still at own moorage
        public const int MendIntervalTicks = 10;   // and then one plate every half a second
        public const int MendHp = 1;
        public const int MendReachPx = 48;   // reach from the moorage, in pixels

        /// <summary>
        /// Veiled hauls 8 crystals per trip and every other faction hauls 5.
        /// </summary>
        public static int CarryOf(SpaceRtsFaction f) { return f == SpaceRtsFaction.Veiled ? VeiledCarryAmount : CarryAmount; }
        public static int MineTicksOf(SpaceRtsFaction f) { return f == SpaceRtsFaction.Veiled ? VeiledMineTicks : MineTicks; }
        // Only Thalassin has moorage.
        public static bool MendsAtMoorage(SpaceRtsFaction f)
        {
            return f == SpaceRtsFaction.Thalassin;
        }

        // ---------------------------------------------------------- building stats
        private const int None = 0;
        private const int P = 256;
        private const SpaceRtsBuildingKind HQ = SpaceRtsBuildingKind.HQ;
        private const SpaceRtsBuildingKind Bar = SpaceRtsBuildingKind.Barracks;
        private const SpaceRtsBuildingKind Fac = SpaceRtsBuildingKind.Factory;
        private const SpaceRtsBuildingKind Lab = SpaceRtsBuildingKind.TechLab;

        /// <summary>
        /// Positional builder for a unit row. Its argument order sets the column order of every row
        /// in the Units table, and at is the producing building.
        /// </summary>
        private static SpaceRtsUnitStats U(int cost, int buildTicks, int hp, int armour, int damage, int range, int minRange, int cooldown, int speed, int sight, int supply, int radius, SpaceRtsBuildingKind at, int requires, int splashRadius, int splashPercent, int weaponsBonus, bool projectile)
        {
            var s = new SpaceRtsUnitStats();
            s.Cost = cost; s.BuildTicks = buildTicks; s.Hp = hp; s.Armour = armour; s.Damage = damage; s.Range = range; s.MinRange = minRange;
            s.Cooldown = cooldown; s.Speed = speed; s.Sight = sight; s.Supply = supply; s.Radius = radius; s.ProducedAt = at; s.Requires = requires;
            s.SplashRadius = splashRadius; s.SplashPercent = splashPercent; s.WeaponsBonus = weaponsBonus; s.Projectile = projectile;
            return s;
        }

        /// <summary>
        /// Positional builder for a building row, following the same column order as the
        /// BuildingTable entries.
        /// </summary>
        private static SpaceRtsBuildingStats B(int cost, int buildTicks, int hp, int armour, int sight, int supply, int footprint, int requires, int damage, int range, int cooldown)
        {
            var s = new SpaceRtsBuildingStats();
            s.Cost = cost; s.BuildTicks = buildTicks; s.Hp = hp; s.Armour = armour; s.Sight = sight; s.SupplyProvided = supply; s.Footprint = footprint; s.Requires = requires;
            s.Damage = damage; s.Range = range; s.Cooldown = cooldown;
            return s;
        }

        private static SpaceRtsUpgradeStats Up(int cost, int ticks, int requires) { var s = new SpaceRtsUpgradeStats(); s.Cost = cost; s.ResearchTicks = ticks; s.Requires = requires; return s; }

        /// <summary>
        /// Each building kind gets its own bit. A prerequisite mask is the OR of these bits, and a
        /// player's completed buildings form the same kind of mask.
        /// </summary>
        public static int Req(SpaceRtsBuildingKind k) { return 1 << (int)k; }
        /// <summary>
        /// True only if every bit in requires is present. For example, HasAll(0b1011, 0b0011) is
        /// true and HasAll(0b1011, 0b0100) is false; a requires of 0 always passes.
        /// </summary>
        public static bool HasAll(int completeMask, int requires) { return (completeMask & requires) == requires; }

        /// <summary>
        /// Tech Lab prerequisite mask used by the heavier unit rows and by both upgrades.
        /// </summary>
        private static readonly int RLab = Req(SpaceRtsBuildingKind.TechLab);

        // Human rows, then Thalassin rows.
        private static readonly SpaceRtsUnitStats[] Units = new SpaceRtsUnitStats[]
        {
            U(50,  300, 40,  0, 4,  10, 0, 24, 384, 7, 1, 5,  HQ,  0,   0,  0, 1, false),
            U(60,  360, 55,  0, 6,  64, 0, 18, 384, 8, 1, 5,  Bar, 0,   0,  0, 1, false),
            U(130, 500, 150, 2, 16, 32, 0, 24, 192, 7, 2, 7,  Bar, RLab,0,  0, 2, false),
            U(90,  400, 90,  1, 6,  40, 0, 16, 640, 10,2, 7,  Fac, 0,   0,  0, 1, false),
            U(200, 700, 150, 1, 44, 160,72, 88, 224, 10,3, 10, Fac, RLab,20,20, 3, true),
            U(50,  300, 36,  0, 4,  10, 0, 24, 384, 7, 1, 5,  HQ,  0,   0,  0, 1, false),
            U(60,  360, 50,  0, 7,  64, 0, 21, 384, 8, 1, 5,  Bar, 0,   0,  0, 1, false),
            U(130, 500, 144, 2, 18, 32, 0, 26, 192, 7, 2, 7,  Bar, RLab,0,  0, 2, false),
            U(90,  400, 84,  1, 6,  40, 0, 15, 672, 10,2, 7,  Fac, 0,   0,  0, 1, false),
            U(200, 700, 140, 1, 48, 152,72, 94, 224, 10,3, 10, Fac, RLab,20,20, 3, true),
        };

        // Human rows 0..5, then Thalassin rows 6..11.
        private static readonly SpaceRtsBuildingStats[] BuildingTable = new SpaceRtsBuildingStats[]
        {
            B(400,1600,1500,1, 10,10,4,0,  0,  0, 0), // HQ
            B(100, 500, 400,1,  6, 8,2,Req(HQ),0,0,0),
            B(150, 900,1000,1,  8, 0,3,Req(HQ),0,0,0),
            B(200,1100,1200,1,  8, 0,3,Req(Bar),0,0,0),
            B(150,1000, 800,1,  8, 0,3,Req(Fac),0,0,0),
            B(150, 600, 320,1,  9, 0,2,Req(Bar),12,112,20),
            B(400,1600,1450,1, 10,10,4,0,0,0,0),        // HQ (Thalassin)
            B(100, 500, 380,1,  6, 8,2,Req(HQ),0,0,0),
            B(150, 900, 950,1,  8, 0,3,Req(HQ),0,0,0),
            B(200,1100,1150,1,  8, 0,3,Req(Bar),0,0,0),
            B(150,1000, 780,1,  8, 0,3,Req(Fac),0,0,0),
            B(150, 600, 300,1,  9, 0,2,Req(Bar),14,112,24),
        };

        private static readonly SpaceRtsUpgradeStats WeaponsUpgrade = Up(150, 1600, Req(SpaceRtsBuildingKind.TechLab));
        private static readonly SpaceRtsUpgradeStats ArmourUpgrade = Up(150, 1600, Req(SpaceRtsBuildingKind.TechLab));

        // ---------------------------------------------------------- production product helpers
        // A SpaceRtsProduct encodes 0 = nothing (a queue slot / completed product may be empty)
        // and 1..5 = the unit kinds (UnitOf = product - 1).
        public static bool IsUnit(SpaceRtsProduct p) { return (int)p >= 1 && (int)p <= 5; }
        /// <summary>
        /// Upgrades are the only other product kind; IsUnit covers values 1 to 5.
        /// </summary>
        public static bool IsUpgrade(SpaceRtsProduct p) { return p == SpaceRtsProduct.UpgradeWeapons || p == SpaceRtsProduct.UpgradeArmour; }
        public static SpaceRtsUnitKind UnitOf(SpaceRtsProduct p) { return (SpaceRtsUnitKind)((int)p - 1); }
        public static SpaceRtsProduct ProductOf(SpaceRtsUnitKind k) { return (SpaceRtsProduct)((int)k + 1); }
        // A unit's values come from its faction's row; anything else from the upgrade table.
        public static SpaceRtsBuildingKind ProducedAt(SpaceRtsFaction f, SpaceRtsProduct p) { return IsUnit(p) ? Unit(f, UnitOf(p)).ProducedAt : SpaceRtsBuildingKind.TechLab; }
        /// <summary>
        /// Units take their cost, build time and prerequisites from the faction's row, while
        /// upgrades take the same values for every faction.
        /// </summary>
        public static int Cost(SpaceRtsFaction f, SpaceRtsProduct p) { return IsUnit(p) ? Unit(f, UnitOf(p)).Cost : Upgrade(p).Cost; }
        public static int Ticks(SpaceRtsFaction f, SpaceRtsProduct p) { return IsUnit(p) ? Unit(f, UnitOf(p)).BuildTicks : Upgrade(p).ResearchTicks; }
        public static int Requires(SpaceRtsFaction f, SpaceRtsProduct p) { return IsUnit(p) ? Unit(f, UnitOf(p)).Requires : Upgrade(p).Requires; }
        /// <summary>
        /// Only Skimmer and SiegeWalker count as vehicles.
        /// </summary>
        public static bool IsVehicle(SpaceRtsUnitKind k) { return k == SpaceRtsUnitKind.Skimmer || k == SpaceRtsUnitKind.SiegeWalker; }
    }

    /// <summary>
    /// A player order. Ids and IdCount name the selected units, and Kind decides which of the other
    /// fields are read.
    /// </summary>
    public struct SpaceRtsSimCommand
    {
        public const int MaxIds = 32;
        public SpaceRtsSimCommandKind Kind;
        public int Player;
        /// <summary>
        /// Only the first IdCount entries are meaningful. MaxIds gives the intended upper bound,
        /// but Make itself does not check it.
        /// </summary>
        public int[] Ids;
        public int IdCount;
        public int TargetId;
        public int X, Y;                                    // sim-pixel destination only
        public int TileX, TileY;                            // top-left in place
        public SpaceRtsBuildingKind Building;
        public SpaceRtsProduct Product;
        public int QueueSlot;
        /// <summary>
        /// Fields that Make does not set keep their defaults, so TargetId, X, Y, the tile fields
        /// and QueueSlot are all 0.
        /// </summary>
        public static SpaceRtsSimCommand Make(SpaceRtsSimCommandKind kind, int player, int[] ids, int idCount) { return new SpaceRtsSimCommand { Kind = kind, Player = player, Ids = ids, IdCount = idCount }; }
    }

    // Deterministic integer helpers. Positions are fixed point: 256 per pixel, 4096 per tile.
    public static class SpaceRtsFx
    {
        /// <summary>
        /// A shift of 8 gives 256 units per pixel; with 16-pixel tiles this makes 4096 per tile,
        /// which is why ToTile shifts by 12.
        /// </summary>
        public const int Shift = 8, One = 256;
        public const int TilePx = 16, TileFx = 4096;
        public static int FromPx(int px) { return px << Shift; }
        /// <summary>
        /// The arithmetic shift floors toward negative infinity, so ToPx(-1) is -1, not 0.
        /// </summary>
        public static int ToPx(int fx) { return fx >> Shift; }
        public static int ToTile(int fx) { return fx >> 12; }
        /// <summary>
        /// Gives the fixed-point centre of a tile; TileCentre(2) is 8192 + 2048 = 10240.
        /// </summary>
        public static int TileCentre(int tile) { return tile * TileFx + TileFx / 2; }
        /// <summary>
        /// Differences are widened to long before squaring, so map-scale fixed-point distances
        /// cannot overflow.
        /// </summary>
        public static long DistSq(int x0, int y0, int x1, int y1) { long dx = x1 - x0, dy = y1 - y0; return dx * dx + dy * dy; }
        public static int Dist(int x0, int y0, int x1, int y1) { return (int)ISqrt(DistSq(x0, y0, x1, y1)); }
        /// <summary>
        /// Returns the floor of the square root using the bit-by-bit method, with no floating
        /// point. Zero and negative inputs return 0.
        /// </summary>
        public static long ISqrt(long v)
        {
            if (v <= 0) return 0;
            long x = 0, bit = 1L << 62;
            while (bit > v) bit >>= 2;
            // For v = 10, bit starts at 4, x goes 0 → 4 → 3 while v goes 10 → 6 → 1, and the
            // result is 3.
            while (bit != 0) { if (v >= x + bit) { v -= x + bit; x = (x >> 1) + bit; } else x >>= 1; bit >>= 2; }
            return x;
        }
        /// <summary>
        /// Maps a direction to one of eight facings, 0 to 7: 0 for negative y, 2 for positive x, 4
        /// for positive y, 6 for negative x, and odd values for the diagonals between them. A zero
        /// vector keeps the current facing.
        /// </summary>
        public static int Facing8(int dx, int dy, int current)
        {
            if (dx == 0 && dy == 0) return current;
            long ax = dx < 0 ? -(long)dx : dx, ay = dy < 0 ? -(long)dy : dy;
            // tan(22.5) is about 106/256.
            if (ax * 256 <= ay * 106) return dy >= 0 ? 4 : 0;
            // For dx = 10 and dy = 3, 3 * 256 = 768 is at most 10 * 106 = 1060, so the result is
            // 2. With dy = 5, 1280 is over 1060, so the direction counts as diagonal and the
            // result is 3.
            if (ay * 256 <= ax * 106) return dx <= 0 ? 6 : 2;
            if (dx > 0) return dy >= 0 ? 3 : 1;
            return dy >= 0 ? 5 : 7;
        }
    }
}
