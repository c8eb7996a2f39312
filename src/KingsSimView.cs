/*
 * Turns simulation events into timed visual state for one viewer. Shots become projectile effects
 * with a delayed hit spark and a hit flash, unit deaths become corpses and explosions, and
 * destroyed buildings become bursts, smoke and ruins. Times are counted in sub-ticks (Sub per sim
 * tick), and death visuals start when the last projectile aimed at the victim lands, found by
 * scanning the active effects. Effects, corpses and ruins live in fixed pools that reuse a free
 * slot or else evict the entry ending soonest. Each event also adds weighted heat to a coarse grid
 * that HottestFight reads to give the camera a target.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed partial class KingsSimView
    {
        public const int MaxEffects = 192;
        public const int MaxCorpses = 64;
        public const int MaxSelection = 32;
        public const int MaxRuins = 32;

        /// <summary>
        /// Sub-ticks per sim tick; every Start, End and t value here is in these units, so tick
        /// counts are multiplied by Sub before being stored.
        /// </summary>
        private const int Sub = 256;
        /// <summary>
        /// Ticks a corpse keeps lying after its death animation; CorpseTicks adds this plus 16
        /// more.
        /// </summary>
        private const int CorpseLieTicks = 60;
        /// <summary>
        /// Length in ticks of each fade stage used by FadeStep, so the last two stages cover 16
        /// ticks in total.
        /// </summary>
        private const int FadeStepTicks = 8;
        private const int DamagedPercent = 55;
        /// <summary>
        /// Ticks a ruin lasts after the collapse, counted from its CollapseAt time.
        /// </summary>
        private const int RuinTicks = 600;
        private const int TeleportFx = 16384;
        /// <summary>
        /// Map tiles per heat cell along each axis.
        /// </summary>
        private const int CellTiles = 8;
        /// <summary>
        /// Pixels of slack left and right of the view before something counts as off screen.
        /// </summary>
        private const int CullMargin = 96;
        /// <summary>
        /// Capacity of the per-entity render arrays below; OnUnitDied indexes them with the entity
        /// id masked to its low ten bits.
        /// </summary>
        private const int EntitySlots = 320;
        private const int ShotSlots = 256;
        private const int ViewHeight = 356;

        /// <summary>
        /// Simulation this view reads from; it is never replaced after construction.
        /// </summary>
        public readonly KingsSim Sim;

        public readonly KingsMap Map;

        public readonly KingsScene Scene;

        public int ViewerPlayer;

        public bool Spectator;

        /// <summary>
        /// Map-sized fog grid reset to 2 in the constructor.
        /// </summary>
        private readonly KingsFog fullFog;
        /// <summary>
        /// Per-node art placement, one entry per resource node, filled once from the definition's
        /// NodeArt.
        /// </summary>
        private readonly int[] nodeArtX;
        private readonly int[] nodeArtY;
        private readonly int[] nodeArtSize;
        private readonly int[] nodeArtVariant;
        private readonly int cellsW;
        private readonly int cellsH;
        /// <summary>
        /// Heat grid in cells of CellTiles tiles; heat holds total weight and heatX/heatY hold
        /// pixel positions times weight, so a weighted centre is their quotient.
        /// </summary>
        private readonly int[] heat;
        private readonly long[] heatX;
        private readonly long[] heatY;

        /// <summary>
        /// Entity id last seen in each slot; OnUnitDied trusts lastFacing only when this still
        /// matches the dying id.
        /// </summary>
        private readonly int[] slotId;
        private readonly int[] prevX;
        private readonly int[] prevY;
        private readonly int[] curX;
        private readonly int[] curY;
        private readonly int[] moved;
        private readonly int[] walked;
        private readonly int[] lastMoveTick;
        /// <summary>
        /// Sub-tick time of each slot's most recent ShotFired event.
        /// </summary>
        private readonly int[] lastShot;
        /// <summary>
        /// Time window, from and to, in which a slot's unit shows a hit flash; OnShot sets it to
        /// one tick starting when the projectile lands.
        /// </summary>
        private readonly int[] flashFrom;
        private readonly int[] flashTo;
        private readonly byte[] lastFacing;

        /// <summary>
        /// Per-shot-slot render state, sized by ShotSlots.
        /// </summary>
        private readonly int[] projSource;
        private readonly int[] projPrevX;
        private readonly int[] projPrevY;
        private readonly int[] projCurX;
        private readonly int[] projCurY;
        private readonly int[] projTotal;
        private readonly int[] projPrevLeft;
        private readonly int[] projCurLeft;

        /// <summary>
        /// Effect pool; Spawn fills it and ArrivalAt scans it for projectiles still flying at a
        /// target.
        /// </summary>
        private readonly Fx[] fx;
        private readonly Corpse[] corpses;
        private readonly Ruin[] ruins;
        private readonly int[] selection;
        private int selectionCount;
        /// <summary>
        /// Render clock in sub-ticks, exposed through RenderTime.
        /// </summary>
        private int renderTime;
        private bool synced;
        private int finaleSub;

        public KingsSimView(KingsSim sim, KingsMap map = null)
        {
            Sim = sim;
            // With no map given, a fresh one is built from the simulation's definition.
            Map = map ?? sim.Def.BuildMap();
            Scene = new KingsScene(Map);
            fullFog = new KingsFog(Map.Width, Map.Height);
            fullFog.Reset(2);

            int nodes = sim.NodeCount;
            nodeArtX = new int[nodes];
            nodeArtY = new int[nodes];
            nodeArtSize = new int[nodes];
            nodeArtVariant = new int[nodes];
            for (int i = 0; i < nodes; i++)
            {
                sim.Def.NodeArt(i, out nodeArtX[i], out nodeArtY[i], out nodeArtSize[i], out nodeArtVariant[i]);
            }

            // Ceiling division so a partial block of tiles at the edge still gets a cell, e.g.
            // width 100 gives (100 + 7) / 8 = 13 cells.
            cellsW = (Map.Width + CellTiles - 1) / CellTiles;
            cellsH = (Map.Height + CellTiles - 1) / CellTiles;
            heat = new int[cellsW * cellsH];
            heatX = new long[heat.Length];
            heatY = new long[heat.Length];

            slotId = new int[EntitySlots];
            prevX = new int[EntitySlots];
            prevY = new int[EntitySlots];
            curX = new int[EntitySlots];
            curY = new int[EntitySlots];
            moved = new int[EntitySlots];
            walked = new int[EntitySlots];
            lastMoveTick = new int[EntitySlots];
            lastShot = new int[EntitySlots];
            flashFrom = new int[EntitySlots];
            flashTo = new int[EntitySlots];
            lastFacing = new byte[EntitySlots];
            // Every slot starts with a shot time far in the past, so it is earlier than any real
            // shot time.
            for (int i = 0; i < lastShot.Length; i++)
            {
                lastShot[i] = -(1 << 30);
            }

            projSource = new int[ShotSlots];
            projPrevX = new int[ShotSlots];
            projPrevY = new int[ShotSlots];
            projCurX = new int[ShotSlots];
            projCurY = new int[ShotSlots];
            projTotal = new int[ShotSlots];
            projPrevLeft = new int[ShotSlots];
            projCurLeft = new int[ShotSlots];

            fx = new Fx[MaxEffects];
            corpses = new Corpse[MaxCorpses];
            ruins = new Ruin[MaxRuins];
            selection = new int[MaxSelection];
        }

        public int RenderTime
        {
            get { return renderTime; }
        }

        public int FinaleSubTicks
        {
            get { return finaleSub; }
            // Negative values are stored as zero.
            set { finaleSub = value < 0 ? 0 : value; }
        }

        /// <summary>
        /// Copies the first count ids; anything past MaxSelection is dropped.
        /// </summary>
        public void SetSelection(int[] ids, int count)
        {
            selectionCount = 0;
            for (int i = 0; i < count && selectionCount < MaxSelection; i++)
            {
                selection[selectionCount++] = ids[i];
            }
        }

        public void ClearSelection()
        {
            selectionCount = 0;
        }

        private bool IsSelected(int id)
        {
            for (int i = 0; i < selectionCount; i++)
            {
                if (selection[i] == id)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Routes one event to its visual handler at sub-tick time t; event kinds not listed here
        /// produce nothing.
        /// </summary>
        private void OnEvent(in KingsSimEvent ev, int t)
        {
            switch (ev.Kind)
            {
                case SpaceRtsSimEventKind.ShotFired:
                    OnShot(in ev, t);
                    break;
                case SpaceRtsSimEventKind.Impact:
                    // Hit sparks are skipped here because OnShot already schedules one for when
                    // the projectile lands.
                    if (ev.Effect != KingsEffectKind.HitSpark)
                    {
                        // Other impact effects appear right away at the impact point, 4 pixels up,
                        // and add heat weight 2.
                        Spawn(ev.Effect, t, Life(ev.Effect), Px(ev.X), Px(ev.Y), 4, 0);
                        AddHeat(ev.X, ev.Y, 2);
                    }
                    break;
                case SpaceRtsSimEventKind.UnitDied:
                    OnUnitDied(in ev, t);
                    break;
                case SpaceRtsSimEventKind.BuildingDestroyed:
                    OnBuildingDestroyed(in ev, t);
                    break;
            }
        }

        /// <summary>
        /// Schedules a projectile from shooter to target plus a hit spark and target flash at the
        /// landing time; ev.X/ev.Y is the origin and Value2/Value3 the target, both in fixed-point
        /// units that Px shifts down to pixels.
        /// </summary>
        private void OnShot(in KingsSimEvent ev, int t)
        {
            int shooter;
            if (Sim.TryGetSlot(ev.EntityId, out shooter))
            {
                lastShot[shooter] = t;
            }

            // Heat goes at the target position, and it is added before the siege check so siege
            // shots still count.
            AddHeat(ev.Value2, ev.Value3, 1);
            if (ev.Effect == KingsEffectKind.ShotSiege)
            {
                // Siege shots get no projectile, spark or flash here.
                return;
            }

            int x0 = Px(ev.X), y0 = Px(ev.Y);
            int x1 = Px(ev.Value2), y1 = Px(ev.Value3);
            int m = MuzzleHeight(in ev);

            int targetSlot;
            // Buildings are aimed higher (half height 10 rather than 7) when the target id still
            // resolves to a building.
            bool building = Sim.TryGetSlot(ev.OtherId, out targetSlot)
                && Sim.Entity(targetSlot).Class == SpaceRtsEntityClass.Building;
            int targetHalf = building ? 10 : 7;

            int dx = x1 - x0, dy = y1 - y0;
            int dist = (int)KingsFx.ISqrt((long)dx * dx + (long)dy * dy);
            bool siegeSlug = ev.Effect == KingsEffectKind.ShotHeavy;
            int speed = siegeSlug ? 11 : 14;
            // Flight time is distance over speed, kept between 6 and 24 ticks; a 140-pixel shot at
            // speed 14 gives 140 * 256 / 14 = 2560, i.e. 10 ticks.
            int impactTick = Clamp(dist * Sub / speed, 6 * Sub, 24 * Sub);

            // The vertical term compares aim height with muzzle height, so the sprite tilts toward
            // where the shot actually travels, using one of 16 facings.
            int facing = SpaceRtsSpriteSheet.FacingFor(dx, -(dy - (targetHalf - m)), 16);

            // HitSpark shots spawn no projectile (p is -1); the other shots record their landing
            // point and target so ArrivalAt can find them.
            int p = ev.Effect == KingsEffectKind.HitSpark ? -1 : Spawn(ev.Effect, t, impactTick, x0, y0, m, facing);
            if (p >= 0)
            {
                fx[p].X1 = x1;
                fx[p].Y1 = y1;
                fx[p].H1 = targetHalf;
                fx[p].TargetId = ev.OtherId;
            }

            // The spark starts exactly when the projectile's effect ends, at the target's aim
            // height.
            Spawn(KingsEffectKind.HitSpark, t + impactTick, Life(KingsEffectKind.HitSpark), x1, y1, targetHalf, 0);

            // Slot lookup is repeated so the flash is written only to a slot that still holds the
            // target id.
            if (!building && targetSlot >= 0 && ev.OtherId != 0 && Sim.TryGetSlot(ev.OtherId, out targetSlot))
            {
                flashFrom[targetSlot] = t + impactTick;
                flashTo[targetSlot] = t + impactTick + Sub;
            }
        }

        /// <summary>
        /// Height in pixels above the ground where a shot leaves its shooter: turrets use 14, and
        /// units use a height by kind, with 9 for kinds not listed.
        /// </summary>
        private static int MuzzleHeight(in KingsSimEvent ev)
        {
            if (ev.Effect == KingsEffectKind.ShotTurret)
            {
                return 14;
            }
            switch (ev.Unit)
            {
                case SpaceRtsUnitKind.Worker:
                    return 6;
                case SpaceRtsUnitKind.Heavy:
                    return 10;
                case SpaceRtsUnitKind.Skimmer:
                    return 8;
                case SpaceRtsUnitKind.SiegeWalker:
                    return 20;
                default:
                    return 9;
            }
        }

        /// <summary>
        /// Latest End among active effects aimed at targetId, or t if none is later, so death
        /// visuals wait for the last shot still in flight.
        /// </summary>
        private int ArrivalAt(int targetId, int t)
        {
            int last = t;
            for (int i = 0; i < MaxEffects; i++)
            {
                if (fx[i].Active && fx[i].TargetId == targetId && fx[i].End > last)
                {
                    last = fx[i].End;
                }
            }
            return last;
        }

        private void OnUnitDied(in KingsSimEvent ev, int t)
        {
            int arrive = ArrivalAt(ev.EntityId, t);
            int x = Px(ev.X), y = Px(ev.Y);
            // The low ten bits of the id pick the slot, and the facing recorded there is used only
            // if slotId confirms the same entity; otherwise facing 4 is used.
            int slot = ev.EntityId & 1023;
            int c = FreeCorpse();
            corpses[c].Active = true;
            corpses[c].Faction = Sim.Player(ev.Player).Faction;
            corpses[c].Player = ev.Player;
            corpses[c].Unit = ev.Unit;
            corpses[c].X = x;
            corpses[c].Y = y;
            corpses[c].Facing = slotId[slot] == ev.EntityId ? lastFacing[slot] : 4;
            corpses[c].Start = arrive;
            // A corpse lasts its death animation, 60 lying ticks and 16 more, counted from when
            // the last shot lands.
            corpses[c].End = arrive + CorpseTicks(ev.Unit) * Sub;

            bool siege = ev.Unit == SpaceRtsUnitKind.SiegeWalker;
            // Siege walkers explode with a large blast and get smoke 18 ticks later; other units
            // play the plain death effect.
            KingsEffectKind death = siege ? KingsEffectKind.ExplosionLarge : KingsEffectKind.Death;
            Spawn(death, arrive, Life(death), x, y + 1, 2, 0);
            if (siege)
            {
                Spawn(KingsEffectKind.Smoke, arrive + 18 * Sub, Life(KingsEffectKind.Smoke), x + 3, y - 2, 6, 0);
            }
            AddHeat(ev.X, ev.Y, 4);
        }

        /// <summary>
        /// Schedules a building's destruction: staggered large blasts along its width, three
        /// hash-placed small blasts, two smoke puffs, heat weight 8 and a ruin in a pooled slot.
        /// </summary>
        private void OnBuildingDestroyed(in KingsSimEvent ev, int t)
        {
            int arrive = ArrivalAt(ev.EntityId, t);
            int x = Px(ev.X), y = Px(ev.Y);
            // Half the footprint width in pixels, at 16 pixels per tile.
            int half = KingsArt.FootprintTiles(ev.Building) * 16 / 2;

            // One large blast per footprint tile minus one, never fewer than one, each one tick
            // after the previous.
            int bursts = Math.Max(1, KingsArt.FootprintTiles(ev.Building) - 1);
            for (int i = 0; i < bursts; i++)
            {
                // Spreads blasts evenly across about two thirds of the width; a 4-tile building
                // (half 32, 3 bursts) gives offsets -21, 0 and 21.
                int dx = bursts == 1 ? 0 : ((2 * i - (bursts - 1)) * half * 2 / (3 * (bursts - 1)));
                // Even bursts sit a quarter-half lower and odd ones an eighth-half higher, which
                // staggers the row.
                int dy = ((i & 1) == 0) ? half / 4 : -half / 8;
                Spawn(KingsEffectKind.ExplosionLarge, arrive + i * Sub,
                    Life(KingsEffectKind.ExplosionLarge), x + dx, y + dy + 2, 4, 0);
            }

            // Multiplicative hash of the id, so the same building always gets the same small-blast
            // layout.
            uint hash = (uint)(ev.EntityId * unchecked((int)0x9E3779B1));
            for (int i = 0; i < 3; i++)
            {
                // Each blast reads its own bits of the hash; dx spans roughly -3/4 to +5/4 of half
                // and dy roughly -1/2 to +1.1 of half, and they go off 4, 8 and 12 ticks after
                // arrival.
                int dx = (int)((hash >> (i * 8)) & 255u) * half / 128 - half / 2 - half / 4;
                int dy = (int)((hash >> (i * 8 + 4)) & 255u) * half / 160 - half / 2;
                Spawn(KingsEffectKind.ExplosionSmall, arrive + (i + 1) * 4 * Sub,
                    Life(KingsEffectKind.ExplosionSmall), x + dx, y + dy, 6, 0);
            }

            Spawn(KingsEffectKind.Smoke, arrive + 16 * Sub, Life(KingsEffectKind.Smoke),
                x - 4, y - 4, 10, 0);
            Spawn(KingsEffectKind.Smoke, arrive + 24 * Sub, Life(KingsEffectKind.Smoke),
                x + 5, y - 1, 8, 0);

            AddHeat(ev.X, ev.Y, 8);

            // Ruin pool: take the first inactive slot, or else evict the ruin that ends soonest.
            int r = 0;
            int rOldest = int.MaxValue;
            for (int i = 0; i < MaxRuins; i++)
            {
                if (!ruins[i].Active)
                {
                    r = i;
                    break;
                }
                if (ruins[i].End < rOldest)
                {
                    rOldest = ruins[i].End;
                    r = i;
                }
            }

            int tiles = KingsArt.FootprintTiles(ev.Building);
            ref Ruin g = ref ruins[r];
            g.Active = true;
            g.Faction = Sim.Player(ev.Player).Faction;
            g.Player = ev.Player;
            g.Building = ev.Building;
            g.Variant = Look(ev.EntityId, ev.Building, ev.Player);
            // Converts the centre pixel to the footprint's top-left tile, rounded to the nearest
            // tile; x 200 with 2 tiles gives (200 - 16 + 8) / 16 = 12.
            g.TileX = (x - tiles * 16 / 2 + 8) / 16;
            g.TileY = (y - tiles * 16 / 2 + 8) / 16;
            // Start is the event time and CollapseAt the landing of the last shot, so the ruin
            // knows both when the building was reported dead and when it visually falls.
            g.Start = t;
            g.CollapseAt = arrive;
            g.End = arrive + RuinTicks * Sub;
        }

        /// <summary>Sprite variant of a building: the command centre shows whether its owner is crowned,
        /// other buildings pick a variant from their entity id.</summary>
        private int Look(int entityId, SpaceRtsBuildingKind type, int owner)
        {
            if (type == SpaceRtsBuildingKind.HQ)
            {
                return Sim.Player(owner).Crowned ? 1 : 0;
            }
            return Variant(entityId, type);
        }

        /// <summary>
        /// Building types whose facings act as variants get one picked from a hash of the id; other
        /// types always get variant 0, since count is 1.
        /// </summary>
        private static int Variant(int entityId, SpaceRtsBuildingKind type)
        {
            int count = KingsArt.FacingsAreVariants(type) ? KingsArt.BuildingFacings(type) : 1;
            return (int)(((uint)(entityId * unchecked((int)0x9E3779B1)) >> 16) % (uint)count);
        }

        private static int CorpseTicks(SpaceRtsUnitKind kind)
        {
            return DeathTicks(kind) + CorpseLieTicks + 16;
        }

        private static int DeathTicks(SpaceRtsUnitKind kind)
        {
            return KingsArt.AnimFrameCount(kind, SpaceRtsAnim.Death)
                * KingsArt.AnimTicksPerFrame(kind, SpaceRtsAnim.Death);
        }

        /// <summary>
        /// Fade stage near an end time: 2 in the last 8 ticks, 1 from 8 to 16 ticks before, 0
        /// earlier; 10 ticks left gives 1.
        /// </summary>
        private static int FadeStep(int t, int end)
        {
            int left = end - t;
            return left <= FadeStepTicks * Sub ? 2 : left <= FadeStepTicks * Sub * 2 ? 1 : 0;
        }

        /// <summary>
        /// Whole animation length in sub-ticks: frame count times ticks per frame times Sub.
        /// </summary>
        private static int Life(KingsEffectKind kind)
        {
            return KingsEffects.FrameCount(kind) * KingsArt.EffectTicksPerFrame(kind) * Sub;
        }

        /// <summary>
        /// Claims the first free effect slot, or else evicts the effect with the earliest End, and
        /// returns its index; the effect starts with equal endpoints and no target.
        /// </summary>
        private int Spawn(KingsEffectKind kind, int start, int duration, int x, int y, int h, int facing)
        {
            int slot = -1;
            int oldest = int.MaxValue;
            for (int i = 0; i < MaxEffects; i++)
            {
                if (!fx[i].Active)
                {
                    slot = i;
                    break;
                }
                if (fx[i].End < oldest)
                {
                    oldest = fx[i].End;
                    slot = i;
                }
            }

            ref Fx e = ref fx[slot];
            e.Active = true;
            e.Kind = kind;
            e.Start = start;
            // Every effect lasts at least one tick, even if its duration is shorter.
            e.End = start + Math.Max(Sub, duration);
            e.X0 = e.X1 = x;
            e.Y0 = e.Y1 = y;
            e.H0 = e.H1 = h;
            e.Facing = facing;
            // Cleared so a reused slot is not counted by ArrivalAt; OnShot sets it again for
            // projectiles.
            e.TargetId = 0;
            return slot;
        }

        /// <summary>
        /// Index of the first inactive corpse, or else the corpse with the earliest End; slot 0 if
        /// all ends tie at int.MaxValue.
        /// </summary>
        private int FreeCorpse()
        {
            int slot = 0;
            int oldest = int.MaxValue;
            for (int i = 0; i < MaxCorpses; i++)
            {
                if (!corpses[i].Active)
                {
                    return i;
                }
                if (corpses[i].End < oldest)
                {
                    oldest = corpses[i].End;
                    slot = i;
                }
            }
            return slot;
        }

        /// <summary>
        /// Adds weight at a fixed-point position: the cell comes from its tile, and points outside
        /// the grid are dropped. Weight is scaled by Sub, and the pixel sums are weighted the same
        /// way so HottestFight can take a centroid.
        /// </summary>
        private void AddHeat(int fxX, int fxY, int weight)
        {
            int cx = KingsFx.ToTile(fxX) / CellTiles;
            int cy = KingsFx.ToTile(fxY) / CellTiles;
            if (cx < 0 || cy < 0 || cx >= cellsW || cy >= cellsH)
            {
                return;
            }
            int i = cy * cellsW + cx;
            int w = weight * Sub;
            heat[i] += w;
            heatX[i] += (long)Px(fxX) * w;
            heatY[i] += (long)Px(fxY) * w;
        }
        /// <summary>
        /// Advance one render frame. <paramref name="alpha"/> is the fraction of the current sim tick
        /// that has elapsed.
        /// </summary>
        public void Update(float alpha)
        {
            // Alpha is clamped to 0..1 and scaled to sub-ticks, so 0.5 becomes 128 for the integer
            // overload.
            Update((int)(Clamp01(alpha) * Sub));
        }

        /// <summary>
        /// Resource kind a worker is gathering, or None unless it is a worker on a Gather order
        /// whose node id still resolves.
        /// </summary>
        private KingsResource ToolOf(in KingsEntity e)
        {
            int node;
            if (e.Unit != SpaceRtsUnitKind.Worker || e.Order != SpaceRtsOrder.Gather
                || e.GatherNode == 0 || !Sim.TryGetNode(e.GatherNode, out node))
            {
                return KingsResource.None;
            }
            return Sim.Node(node).Kind;
        }

        /// <summary>What a unit should face while it is working: towards its resource node, its order
        /// target or its build site.</summary>
        private int WorkFacing(in KingsEntity e, int facing)
        {
            int tx, ty;
            // Priority goes from gather node (while gathering or returning cargo) to order target
            // entity to build site; the given facing is passed to Facing8 and returned unchanged
            // when none apply.
            if (e.GatherNode != 0 && (e.Order == SpaceRtsOrder.Gather || e.Order == SpaceRtsOrder.ReturnCargo)
                && Sim.TryGetNode(e.GatherNode, out int node))
            {
                tx = Sim.Node(node).X;
                ty = Sim.Node(node).Y;
            }
            else if (e.OrderTarget != 0 && Sim.TryGetSlot(e.OrderTarget, out int slot))
            {
                tx = Sim.Entity(slot).X;
                ty = Sim.Entity(slot).Y;
            }
            else if (e.Order == SpaceRtsOrder.Build)
            {
                tx = e.OrderX;
                ty = e.OrderY;
            }
            else
            {
                return facing;
            }
            return KingsFx.Facing8(tx - e.X, ty - e.Y, facing);
        }

        /// <summary>
        /// True when a pixel lies outside the view widened by CullMargin at the sides, 48 pixels
        /// above and MaxEffects pixels below.
        /// </summary>
        private static bool Culled(int x, int y, int camX, int camY)
        {
            return x < camX - CullMargin
                || x >= camX + KingsConsole.ViewWidth + CullMargin
                || y < camY - 48
                || y >= camY + ViewHeight + MaxEffects;
        }
        /// <summary>Point the camera at a world pixel.</summary>
        public void CentreOn(int worldPxX, int worldPxY)
        {
            Scene.CenterCamera(worldPxX, worldPxY);
        }

        /// <summary>Centre the camera over a rectangle of map, in pixels.</summary>
        public void CentreOnArea(int x0, int y0, int x1, int y1)
        {
            Scene.CenterCamera((x0 + x1) / 2, (y0 + y1) / 2);
        }

        /// <summary>
        /// Pan towards a point no faster than <paramref name="maxStepPx"/> per call, resting once
        /// within <paramref name="deadZonePx"/>.
        /// </summary>
        public void Follow(int worldPxX, int worldPxY, int maxStepPx, int deadZonePx = 24)
        {
            KingsScene s = Scene;
            // Gap from the current view centre to the point, per axis.
            int gapX = worldPxX - (s.CameraX + KingsConsole.ViewWidth / 2);
            int gapY = worldPxY - (s.CameraY + ViewHeight / 2);
            s.CameraX += FollowStep(gapX, maxStepPx, deadZonePx);
            s.CameraY += FollowStep(gapY, maxStepPx, deadZonePx);
            // Clamped after stepping so following a point near an edge never scrolls past the map.
            Map.ClampCamera(ref s.CameraX, ref s.CameraY, KingsConsole.ViewWidth, ViewHeight);
        }

        /// <summary>
        /// Signed step that closes a gap: zero inside the dead zone, otherwise an eighth of the
        /// excess, at least 1 and at most maxStep. A gap of 104 with dead zone 24 and max 6 gives
        /// 80 / 8 = 10, capped to 6.
        /// </summary>
        private static int FollowStep(int gap, int maxStep, int deadZone)
        {
            int abs = gap < 0 ? -gap : gap;
            if (abs <= deadZone)
            {
                return 0;
            }
            int step = Clamp((abs - deadZone) / 8, 1, maxStep);
            return gap < 0 ? -step : step;
        }
        /// <summary>
        /// Weighted centre of the heaviest 3x3 block of heat cells, in world pixels; false while the
        /// map is too quiet.
        /// </summary>
        public bool HottestFight(out int worldPxX, out int worldPxY)
        {
            // Sums each cell's 3x3 block, clipped at the grid edge; only a strictly larger sum
            // replaces the best, so ties keep the first block in row order.
            long best = 0;
            int bx = -1, by = -1;
            for (int y = 0; y < cellsH; y++)
            {
                for (int x = 0; x < cellsW; x++)
                {
                    long sum = 0;
                    for (int j = y - 1; j <= y + 1; j++)
                    {
                        for (int i = x - 1; i <= x + 1; i++)
                        {
                            if (i >= 0 && j >= 0 && i < cellsW && j < cellsH)
                            {
                                sum += heat[j * cellsW + i];
                            }
                        }
                    }
                    if (sum > best)
                    {
                        best = sum;
                        bx = x;
                        by = y;
                    }
                }
            }

            worldPxX = worldPxY = 0;
            // Below two ticks of weight, e.g. a single shot, there is no fight worth reporting;
            // this also keeps the division below away from zero.
            if (best < 2 * Sub)
            {
                return false;
            }

            // Centroid of the chosen block: the pixel sums divided by the total weight.
            long weight = 0, sxs = 0, sys = 0;
            for (int j = by - 1; j <= by + 1; j++)
            {
                for (int i = bx - 1; i <= bx + 1; i++)
                {
                    if (i >= 0 && j >= 0 && i < cellsW && j < cellsH)
                    {
                        int c = j * cellsW + i;
                        weight += heat[c];
                        sxs += heatX[c];
                        sys += heatY[c];
                    }
                }
            }
            worldPxX = (int)(sxs / weight);
            worldPxY = (int)(sys / weight);
            return true;
        }
        /// <summary>
        /// Fixed-point world units to pixels: the value has 8 fraction bits, so 2560 gives 10.
        /// </summary>
        private static int Px(int fx)
        {
            return fx >> 8;
        }

        private static int Clamp(int v, int lo, int hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }

        private static float Clamp01(float v)
        {
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }

        private struct Corpse
        {
            public bool Active;
            public KingsFaction Faction;
            public int Player;
            public SpaceRtsUnitKind Unit;
            public int X, Y;
            public int Facing;
            public int Start, End;
        }

        /// <summary>
        /// One pooled visual effect: it moves from (X0, Y0, H0) to (X1, Y1, H1) between Start and
        /// End in sub-ticks, and stationary effects keep both ends equal.
        /// </summary>
        private struct Fx
        {
            public bool Active;
            public KingsEffectKind Kind;
            public int Start, End;
            public int X0, Y0, X1, Y1;
            public int H0, H1;
            public int Facing;
            public int TargetId;
        }

        /// <summary>
        /// Ruin of a destroyed building, anchored at its top-left tile; CollapseAt is when the last
        /// shot landed and End is RuinTicks after that.
        /// </summary>
        private struct Ruin
        {
            public bool Active;
            public KingsFaction Faction;
            public int Player;
            public SpaceRtsBuildingKind Building;
            public int Variant;
            public int TileX, TileY;
            public int Start, End;
            public int CollapseAt;
        }
    }
}
