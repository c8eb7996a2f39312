/*
 * Provides the Kings sim's integer random generator, its tile grid and its balance tables.
 * FromCorners builds terrain layers and walkable/high flags once. MarkRamp, MarkNode, ClearNode,
 * Occupy and Release then edit the flag, node and occupant arrays in place, and IsOpen, CanStep,
 * RayOpen, CanSee and CanPlace read them back. KingsSimStats answers cost, time and prerequisite
 * questions by product. It sends unit products to Unit(f, kind) and the rest to Upgrade(p), and
 * keeps prerequisites as bit masks.
 */
namespace InternetCafeIdle
{
    // Deterministic, allocation-light grid arithmetic, independent of the ECS.

    /// <summary>SplitMix64-quality integer PRNG: pure value-type arithmetic, no floats, no global state.</summary>
    public struct KingsRng
    {
        /// <summary>
        /// The whole generator state. Because this is a value type, copying the struct forks the
        /// sequence, and the two copies then return the same numbers.
        /// </summary>
        public ulong State;

        /// <summary>
        /// The seed goes through uint, so a negative seed fills only the low 32 bits instead of
        /// sign-extending across all 64.
        /// </summary>
        public KingsRng(int seed) { State = 0x9E3779B97F4A7C15UL ^ unchecked((uint)seed); }

        public ulong NextULong()
        {
            // The state advances by a fixed odd step on each call, and the xor-shift-multiply
            // rounds below mix that counter into the returned value.
            State += 0x9E3779B97F4A7C15UL;
            ulong z = (State ^ (State >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        /// <summary>Uniform in [0, maxExclusive); 0 when maxExclusive <= 1.</summary>
        public int Next(int maxExclusive)
        {
            // Next(6) gives NextULong() % 6, a value in 0..5. For maxExclusive of 1, 0 or below it
            // returns 0 without calling NextULong, so the state does not advance and later draws
            // are unchanged.
            return maxExclusive <= 1 ? 0 : (int)(NextULong() % (ulong)maxExclusive);
        }
    }

    /// <summary>
    /// Per-tile static data derived once from corner heights. Per-tick queries
    /// (walkability, terrain, walls) and the shroud ray test are array reads on this struct.
    /// Tile (tx,ty) is bounded by corners (tx,ty)..(tx+1,ty+1); corner grid width = Width+1.
    /// </summary>
    public sealed class KingsSimGrid
    {
        // Flags bits.
        public const byte FlagWalkable = 1; // centre layer is not 0
        public const byte FlagHigh = 2;     // centre layer is the high plateau
        public const byte FlagRamp = 4;     // ramp marker (live edit toggle)
        public const byte FlagNode = 8;     // resource-node centre (footprint-blocked)
        /// <summary>
        /// Set on every in-bounds tile of the 7x7 square around a node centre, 3 tiles each way
        /// with diagonals included.
        /// </summary>
        public const byte FlagNearNode = 16; // within 3 tiles of a node centre

        public readonly int Width;
        public readonly int Height;
        public readonly byte[] Terrain; // SpaceRtsTerrain per tile
        public readonly byte[] Flags;
        /// <summary>
        /// Stored as slot+1 so that the default 0 means empty, and BuildingAt subtracts 1 to give
        /// -1 for none. A short caps slots at 32766.
        /// </summary>
        public readonly short[] Occupant;  // slot+1 of an occupying building, else 0
        /// <summary>
        /// Only the tile passed to MarkNode carries the index, stored as index+1. NodeAt returns -1
        /// on every other tile.
        /// </summary>
        public readonly short[] NodeIndex; // node array index+1 at the node's centre tile, else 0

        public KingsSimGrid(int width, int height)
        {
            Width = width;
            Height = height;
            // All four arrays are row-major with index ty*Width + tx, one entry per tile.
            Terrain = new byte[width * height];
            Flags = new byte[width * height];
            Occupant = new short[width * height];
            NodeIndex = new short[width * height];
        }

        /// <summary>Builds the static grid from a corner-height array.</summary>
        public static KingsSimGrid FromCorners(byte[] corners, int width, int height)
        {
            // corners must hold (width+1)*(height+1) levels in row-major order, because each tile
            // reads its four surrounding corners.
            var g = new KingsSimGrid(width, height);
            for (int ty = 0; ty < height; ty++)
            {
                for (int tx = 0; tx < width; tx++)
                {
                    int layer = CentreLayer(corners, width, tx, ty);
                    int i = ty * width + tx;
                    // Terrain keeps the raw layer, which TerrainAt later reads back as a
                    // SpaceRtsTerrain. Layer 0 is the only unwalkable value and layer 5 the only
                    // high one.
                    g.Terrain[i] = (byte)layer;
                    byte f = 0;
                    if (layer != 0) f |= FlagWalkable;
                    if (layer == 5) f |= FlagHigh;
                    g.Flags[i] = f;
                }
            }
            return g;
        }

        /// <summary>Highest corner level whose mask covers the tile centre, else the lowest corner level.</summary>
        public static int CentreLayer(byte[] corners, int width, int tx, int ty)
        {
            // Corner rows are one entry longer than tile rows. a is corner (tx,ty), b is
            // (tx+1,ty), c is (tx,ty+1) and d is (tx+1,ty+1).
            int cw = width + 1;
            int a = corners[ty * cw + tx], b = corners[ty * cw + tx + 1],
                c = corners[(ty + 1) * cw + tx], d = corners[(ty + 1) * cw + tx + 1];
            int min = a; if (b < min) min = b; if (c < min) min = c; if (d < min) min = d;
            int max = a; if (b > max) max = b; if (c > max) max = c; if (d > max) max = d;
            const int chasmLevel = 4, half = 8, tileSize = 16;
            // A corner at level 4 marks the tile as a hole for every InMask test below.
            bool hole = a == chasmLevel || b == chasmLevel || c == chasmLevel || d == chasmLevel;
            // Walks levels from the highest corner down, skips levels no corner has exactly, and
            // stops above the lowest. Corners 5,5,2,2 test k=5 with code 0b0011, skip 4 and 3, and
            // fall back to 2 if the centre lies outside the k=5 mask. A flat tile never enters the
            // loop.
            for (int k = max; k > min; k--)
            {
                if (a != k && b != k && c != k && d != k) continue;
                int code = (a >= k ? 0b0001 : 0) | (b >= k ? 0b0010 : 0) | (c >= k ? 0b0100 : 0) | (d >= k ? 0b1000 : 0);
                // The sample point is the tile's centre pixel, tx*16+8 by ty*16+8.
                if (SpaceRtsTiles.InMask(code, half, half, hole,
                        tx * tileSize + half, ty * tileSize + half, k)) return k;
            }
            return min;
        }

        public void MarkRamp(int tx, int ty) { if (InBounds(tx, ty)) Flags[ty * Width + tx] |= FlagRamp; }

        /// <summary>
        /// Sets the node bit and index on one tile and spreads FlagNearNode over a clipped 7x7
        /// square. Occupant is left untouched.
        /// </summary>
        public void MarkNode(int tx, int ty, int nodeIndex)
        {
            if (!InBounds(tx, ty)) return;
            Flags[ty * Width + tx] |= FlagNode;
            NodeIndex[ty * Width + tx] = (short)(nodeIndex + 1);
            const int band = 3;
            for (int dy = -band; dy <= band; dy++)
            {
                for (int dx = -band; dx <= band; dx++)
                {
                    if (InBounds(tx + dx, ty + dy)) Flags[(ty + dy) * Width + (tx + dx)] |= FlagNearNode;
                }
            }
        }

        public void ClearNode(int tx, int ty)
        {
            if (!InBounds(tx, ty)) return;
            // The node bit is cleared before the rescan below, so the removed node no longer
            // counts toward its own band.
            Flags[ty * Width + tx] &= unchecked((byte)~FlagNode);
            NodeIndex[ty * Width + tx] = 0;
            const int band = 3;
            // Each tile of the old 7x7 band is rebuilt by searching its own 7x7 neighbourhood for
            // any remaining node bit, so the bands of overlapping nodes survive. This costs up to
            // 49 reads per tile.
            for (int dy = -band; dy <= band; dy++)
            {
                for (int dx = -band; dx <= band; dx++)
                {
                    int nx = tx + dx, ny = ty + dy;
                    if (!InBounds(nx, ny)) continue;
                    bool stillNear = false;
                    // The outer loop condition and the inner break end the search at the first
                    // node found.
                    for (int ey = ny - band; ey <= ny + band && !stillNear; ey++)
                        for (int ex = nx - band; ex <= nx + band; ex++)
                            if (InBounds(ex, ey) && (Flags[ey * Width + ex] & FlagNode) != 0) { stillNear = true; break; }
                    if (stillNear) Flags[ny * Width + nx] |= FlagNearNode;
                    else Flags[ny * Width + nx] &= unchecked((byte)~FlagNearNode);
                }
            }
        }

        public bool InBounds(int tx, int ty) => tx >= 0 && ty >= 0 && tx < Width && ty < Height;

        public SpaceRtsTerrain TerrainAt(int tx, int ty) => InBounds(tx, ty) ? (SpaceRtsTerrain)Terrain[ty * Width + tx] : SpaceRtsTerrain.Void;

        public bool IsWalkableTerrain(int tx, int ty) => InBounds(tx, ty) && (Flags[ty * Width + tx] & FlagWalkable) != 0;

        /// <summary>Walkable terrain, not a node, not occupied by a building.</summary>
        public bool IsOpen(int tx, int ty)
        {
            if (!InBounds(tx, ty)) return false;
            int i = ty * Width + tx;
            // Masking both bits and comparing the result with FlagWalkable requires walkable set
            // and node clear in one test.
            return (Flags[i] & (FlagWalkable | FlagNode)) == FlagWalkable && Occupant[i] == 0;
        }

        /// <summary>
        /// Out-of-bounds tiles report level 0, the same as low ground.
        /// </summary>
        public int Level(int tx, int ty) => InBounds(tx, ty) && (Flags[ty * Width + tx] & FlagHigh) != 0 ? 1 : 0;

        public bool IsRamp(int tx, int ty) => InBounds(tx, ty) && (Flags[ty * Width + tx] & FlagRamp) != 0;

        public int BuildingAt(int tx, int ty) => InBounds(tx, ty) ? Occupant[ty * Width + tx] - 1 : -1;

        public int NodeAt(int tx, int ty) => InBounds(tx, ty) ? NodeIndex[ty * Width + tx] - 1 : -1;

        /// <summary>
        /// Tiles on different levels connect only when at least one of the two is a ramp.
        /// </summary>
        public bool LevelPassable(int ax, int ay, int bx, int by) => Level(ax, ay) == Level(bx, by) || IsRamp(ax, ay) || IsRamp(bx, by);

        /// <summary>Open & level-consistent step; diagonals also need both orthogonal cheek tiles open.</summary>
        public bool CanStep(int tx, int ty, int dx, int dy)
        {
            int nx = tx + dx, ny = ty + dy;
            // A zero step is refused. Only the destination is tested for openness; the source tile
            // is checked only through level passability.
            if ((dx == 0 && dy == 0) || !IsOpen(nx, ny) || !LevelPassable(tx, ty, nx, ny)) return false;
            if (dx == 0 || dy == 0) return true;
            // Diagonal steps may not cut corners. Stepping (1,1) from (2,2) also needs (3,2) and
            // (2,3) open, and all four sides of that 2x2 square must be level-passable.
            return IsOpen(nx, ty) && IsOpen(tx, ny)
                && LevelPassable(tx, ty, nx, ty) && LevelPassable(tx, ty, tx, ny)
                && LevelPassable(nx, ty, nx, ny) && LevelPassable(tx, ny, nx, ny);
        }

        /// <summary>
        /// Ramps count as high ground for the viewer, so a unit standing on a ramp sees onto the
        /// plateau.
        /// </summary>
        public int ViewerLevel(int tx, int ty) => Level(tx, ty) == 1 || IsRamp(tx, ty) ? 1 : 0;

        /// <summary>
        /// A level-1 viewer sees every tile, while a level-0 viewer sees only level-0 tiles,
        /// out-of-bounds ones included.
        /// </summary>
        public bool CanSee(int viewerLevel, int tx, int ty) => Level(tx, ty) <= viewerLevel;

        /// <summary>Bresenham walk between tile centres: true when every stepped tile is open+level-valid.</summary>
        public bool RayOpen(int ax, int ay, int bx, int by)
        {
            int dx = bx - ax; if (dx < 0) dx = -dx;
            int dy = by - ay; if (dy < 0) dy = -dy;
            int sx = ax < bx ? 1 : -1, sy = ay < by ? 1 : -1;
            // err holds the Bresenham error term. Both axes can step in one pass, which makes a
            // diagonal step that CanStep checks with its corner rules.
            int err = dx - dy;
            int x = ax, y = ay;
            // The start tile is never tested but the end tile is, and equal endpoints return true
            // at once. From (0,0) to (2,1), err starts at 1: the first pass steps (1,0), and the
            // second steps x and y together to reach (2,1).
            while (x != bx || y != by)
            {
                int e2 = 2 * err, stepX = 0, stepY = 0;
                if (e2 > -dy) { err -= dy; stepX = sx; }
                if (e2 < dx) { err += dx; stepY = sy; }
                if (!CanStep(x, y, stepX, stepY)) return false;
                x += stepX;
                y += stepY;
            }
            return true;
        }

        /// <summary>Validates a size x size footprint at (tx,ty): walkable land, no node, no ramp, no building, same level. The HQ also needs clearance from resource nodes.</summary>
        public KingsCommandResult CanPlace(SpaceRtsBuildingKind kind, int size, int tx, int ty)
        {
            // tx > Width - size rejects a footprint that would run past the right edge, so size 2
            // in the last column is OutOfMap. A non-positive size is also OutOfMap.
            if (size <= 0 || tx < 0 || ty < 0 || tx > Width - size || ty > Height - size) return KingsCommandResult.OutOfMap;
            // Every footprint tile must match the level of the top-left tile.
            int level = Level(tx, ty);
            for (int y = ty; y < ty + size; y++)
            {
                for (int x = tx; x < tx + size; x++)
                {
                    int i = y * Width + x;
                    byte f = Flags[i];
                    if ((f & FlagWalkable) == 0 || (f & (FlagNode | FlagRamp)) != 0 || Occupant[i] != 0 || Level(x, y) != level)
                    {
                        return KingsCommandResult.Blocked;
                    }
                    // Only the HQ is refused on tiles within 3 tiles of a node centre; other kinds
                    // ignore this flag.
                    if (kind == SpaceRtsBuildingKind.HQ && (f & FlagNearNode) != 0) return KingsCommandResult.Blocked;
                }
            }
            return KingsCommandResult.Ok;
        }

        /// <summary>
        /// Fill overwrites whatever occupant is already there and skips out-of-bounds tiles, so a
        /// footprint should pass CanPlace first.
        /// </summary>
        public void Occupy(int slot, int tx, int ty, int size) => Fill(tx, ty, size, (short)(slot + 1));

        public void Release(int tx, int ty, int size) => Fill(tx, ty, size, 0);

        private void Fill(int tx, int ty, int size, short v)
        {
            for (int y = ty; y < ty + size; y++)
                for (int x = tx; x < tx + size; x++)
                    if (InBounds(x, y)) Occupant[y * Width + x] = v;
        }
    }

    /// <summary>Balance numbers for the Kings simulation.</summary>
    public static partial class KingsSimStats
    {
        /// <summary>
        /// At 20 ticks per second, MineTicks 30 is 1.5 s, ChopTicks 48 is 2.4 s and the HQ's 4000
        /// build ticks are 200 s.
        /// </summary>
        public const int TicksPerSecond = 20;
        public const int MaxSupply = 50;
        public const int StartCrystals = 150;
        public const int StartWood = 100;
        public const int StartWorkers = 4;
        public const int QueueSize = 5;
        public const int CarryAmount = 5;
        public const int MineTicks = 30;
        public const int WoodCarryAmount = 8;
        public const int ChopTicks = 48;
        public const int NodeAmount = 1200;
        public const int SmallNodeAmount = 600;
        public const int TreeAmount = 60;
        public const int HqCrystalExclusion = 3;
        public const int RepairCostPercent = 25;
        public const int RefundPercent = 75;
        public const int MinDamage = 1;
        /// <summary>
        /// 64 is bit 6 of a requires mask, which otherwise holds Req(kind) building bits.
        /// </summary>
        public const int ReqCrown = 64;

        private const int None = 0;
        private const int P = 256;
        private const SpaceRtsBuildingKind HQ = SpaceRtsBuildingKind.HQ;
        private const SpaceRtsBuildingKind Bar = SpaceRtsBuildingKind.Barracks;
        private const SpaceRtsBuildingKind Fac = SpaceRtsBuildingKind.Factory;
        private const int C = ReqCrown;

        /// <summary>
        /// A requires mask of Req(Barracks)|ReqCrown passes HasAll only when both bits are in
        /// completeMask. None (0) always passes.
        /// </summary>
        public static int Req(SpaceRtsBuildingKind k) => 1 << (int)k;

        public static bool HasAll(int completeMask, int requires) => (completeMask & requires) == requires;

        private static KingsUnitStats U(int cost, int wood, int buildTicks, int hp, int armour, int damage, int range,
            int minRange, int cooldown, int speed, int sight, int supply, int radius, SpaceRtsBuildingKind at, int requires,
            int splashRadius, int splashPercent, int weaponsBonus, bool projectile, int bonusVsHeavy)
        {
            var s = new KingsUnitStats
            {
                Cost = cost, Wood = wood, BuildTicks = buildTicks, Hp = hp, Armour = armour, Damage = damage,
                Range = range, MinRange = minRange, Cooldown = cooldown, Speed = speed, Sight = sight,
                Supply = supply, Radius = radius, ProducedAt = at, Requires = requires, SplashRadius = splashRadius,
                SplashPercent = splashPercent, WeaponsBonus = weaponsBonus, Projectile = projectile, BonusVsHeavy = bonusVsHeavy
            };
            return s;
        }

        private static KingsBuildingStats B(int cost, int wood, int buildTicks, int hp, int armour, int sight, int supply,
            int footprint, int requires, int damage, int range, int cooldown)
        {
            return new KingsBuildingStats
            {
                Cost = cost, Wood = wood, BuildTicks = buildTicks, Hp = hp, Armour = armour,
                Sight = sight, SupplyProvided = supply, Footprint = footprint, Requires = requires,
                Damage = damage, Range = range, Cooldown = cooldown
            };
        }

        private static KingsUpgradeStats Up(int cost, int wood, int ticks, int requires)
        {
            return new KingsUpgradeStats { Cost = cost, Wood = wood, ResearchTicks = ticks, Requires = requires };
        }

        /// <summary>
        /// Products 1..5 are units. UnitOf subtracts 1, so product 3 is unit kind 2, the
        /// RocketInfantry row, and ProductOf adds the 1 back.
        /// </summary>
        public static bool IsUnit(KingsProduct p) => (int)p >= 1 && (int)p <= 5;

        public static bool IsUpgrade(KingsProduct p) => p == KingsProduct.UpgradeWeapons || p == KingsProduct.UpgradeArmour;

        public static bool IsResearch(KingsProduct p) => IsUpgrade(p) || p == KingsProduct.Coronation;

        public static SpaceRtsUnitKind UnitOf(KingsProduct p) => (SpaceRtsUnitKind)((int)p - 1);

        public static KingsProduct ProductOf(SpaceRtsUnitKind k) => (KingsProduct)((int)k + 1);

        public static SpaceRtsBuildingKind ProducedAt(KingsFaction f, KingsProduct p)
        {
            if (IsUnit(p)) return Unit(f, UnitOf(p)).ProducedAt;
            // Among non-unit products, Coronation is researched at the HQ and any other at the
            // Barracks.
            return p == KingsProduct.Coronation ? SpaceRtsBuildingKind.HQ : SpaceRtsBuildingKind.Barracks;
        }

        /// <summary>
        /// These four lookups send unit products to Unit rows and every other product to
        /// Upgrade(p), so they expect either a unit or a research product.
        /// </summary>
        public static int Cost(KingsFaction f, KingsProduct p) => IsUnit(p) ? Unit(f, UnitOf(p)).Cost : Upgrade(p).Cost;

        public static int WoodCost(KingsFaction f, KingsProduct p) => IsUnit(p) ? Unit(f, UnitOf(p)).Wood : Upgrade(p).Wood;

        public static int Ticks(KingsFaction f, KingsProduct p) => IsUnit(p) ? Unit(f, UnitOf(p)).BuildTicks : Upgrade(p).ResearchTicks;

        public static int Requires(KingsFaction f, KingsProduct p) => IsUnit(p) ? Unit(f, UnitOf(p)).Requires : Upgrade(p).Requires;

        public static bool IsVehicle(SpaceRtsUnitKind k) => k == SpaceRtsUnitKind.SiegeWalker;

        /// <summary>
        /// A wood trip carries 8 per 48 ticks; other resources carry 5 per 30 ticks.
        /// </summary>
        public static int CarryOf(KingsResource r) => r == KingsResource.Wood ? WoodCarryAmount : CarryAmount;

        public static int WorkTicksOf(KingsResource r) => r == KingsResource.Wood ? ChopTicks : MineTicks;

        /// <summary>
        /// Rows are indexed by SpaceRtsUnitKind. This array must stay declared above HarrowmoorUnits,
        /// because static initialisers run in textual order and HarrowmoorUnits copies rows 0, 1
        /// and 4 from it.
        /// </summary>
        private static readonly KingsUnitStats[] Units =
        {
            //              cost wood ticks   hp arm dmg rng min  cd  spd sight sup  r  at       requires splash% bonus proj  vsheavy
            U(50, 0, 240, 40, 0, 3, 10, 0, 24, 384, 7, 1, 5, SpaceRtsBuildingKind.HQ, None, 0, 0, 1, false, 0),                // Worker
            U(35, 25, 300, 60, 1, 7, 12, 0, 20, 384, 7, 1, 5, SpaceRtsBuildingKind.Barracks, None, 0, 0, 1, false, 6),         // RifleInfantry
            U(80, 40, 440, 140, 2, 12, 14, 0, 22, 576, 8, 2, 8, SpaceRtsBuildingKind.Barracks, C, 0, 0, 2, false, 0),          // RocketInfantry, needs ReqCrown
            U(25, 40, 320, 40, 0, 5, 96, 0, 26, 384, 9, 1, 5, SpaceRtsBuildingKind.Factory, None, 0, 0, 1, true, 0),           // ScoutBuggy
            U(120, 140, 640, 120, 1, 40, 160, 64, 90, 160, 9, 3, 10, SpaceRtsBuildingKind.Factory, C, 20, 20, 3, true, 0),     // SiegeWalker, needs ReqCrown
        };

        /// <summary>Harrowmoor variant: tougher but slower rocket infantry and a shorter-ranged scout buggy. Timings/costs unchanged.</summary>
        private static readonly KingsUnitStats[] HarrowmoorUnits =
        {
            Units[0], Units[1],
            U(80, 40, 440, 155, 2, 12, 14, 0, 22, 512, 8, 2, 8, SpaceRtsBuildingKind.Barracks, C, 0, 0, 2, false, 0),
            U(25, 40, 320, 40, 0, 5, 88, 0, 26, 384, 9, 1, 5, SpaceRtsBuildingKind.Factory, None, 0, 0, 1, true, 0),
            Units[4],
        };

        /// <summary>
        /// Rows follow the trailing names. Columns are cost, wood, ticks, hp, armour, sight,
        /// supply, footprint, requires, damage, range and cooldown. Only DefensiveTower has a
        /// weapon (8 damage, range 112, cooldown 24), and only HQ (10) and PowerGenerator (5)
        /// supply.
        /// </summary>
        private static readonly KingsBuildingStats[] BuildingTable =
        {
            //                  cost wood ticks   hp arm sight sup fp requires
            B(200, 200, 4000, 2000, 2, 10, 10, 4, None, 0, 0, 0),                              // HQ
            B(0, 50, 400, 350, 1, 5, 5, 2, Req(SpaceRtsBuildingKind.HQ), 0, 0, 0),                  // PowerGenerator
            B(0, 125, 800, 1000, 1, 7, 0, 3, Req(SpaceRtsBuildingKind.HQ), 0, 0, 0),                // ManaExtractor
            B(25, 150, 900, 1000, 1, 7, 0, 3, Req(SpaceRtsBuildingKind.Barracks), 0, 0, 0),         // Barracks
            B(0, 60, 300, 400, 0, 6, 0, 2, Req(SpaceRtsBuildingKind.HQ), 0, 0, 0),                  // Factory
            B(60, 100, 700, 700, 2, 10, 0, 2, C, 8, 112, 24),                                    // DefensiveTower, needs ReqCrown
        };

        /// <summary>
        /// Coronation takes 1200 ticks, which is 60 s. Weapons and Armour each take 900 ticks, 45
        /// s, and both need ReqCrown.
        /// </summary>
        private static readonly KingsUpgradeStats CoronationResearch = Up(250, 150, 1200, Req(SpaceRtsBuildingKind.Barracks));
        private static readonly KingsUpgradeStats WeaponsUpgrade = Up(125, 75, 900, C);
        private static readonly KingsUpgradeStats ArmourUpgrade = Up(100, 100, 900, C);
    }
}
