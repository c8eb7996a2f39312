/*
 * Follows a running simulation for display. After each sim tick, Sync turns that tick's events
 * into timed effects, corpses and combat heat, and shifts each slot's position history by one
 * step. Update then runs every frame and rebuilds the scene, placing entities between the last two
 * ticks and playing effects and corpses by a shared clock of ticks × 256. Update before the first
 * Sync leaves the scene empty. Camera helpers, base lookup and the heat grid let a caller pan to
 * bases or to the busiest fight.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Owns the sim for a run, turns its events into world effects, and
    /// builds the scene the renderer draws.
    ///
    /// Positions are sub-pixel (1/256 of an art pixel); rendering uses an
    /// integer alpha in [0..256] between sim steps.
    /// </summary>
    public sealed partial class SpaceRtsSimView
    {
        /// <summary>
        /// When a pool is full, a new effect or corpse takes the slot with the earliest End.
        /// Selections beyond 32 ids are dropped.
        /// </summary>
        public const int MaxEffects = 192;
        public const int MaxCorpses = 64;
        public const int MaxSelection = 32;

        /// <summary>
        /// 256 sub-units per tick for times, and per pixel for sim positions. Px divides by it with
        /// a shift.
        /// </summary>
        private const int Sub = 256;
        private const int CorpseTicks = 70;
        /// <summary>
        /// A move of more than 0x4000 sub-pixels, 64 px, in one tick counts as a jump and is not
        /// interpolated.
        /// </summary>
        private const int TeleportFx = 0x4000;
        private const int CellTiles = 8; // combat-heat grid cell
        /// <summary>
        /// Matches the renderer's view test: 96 px to each side, 48 above, and 192 below.
        /// </summary>
        private const int CullMargin = 96;

        public readonly SpaceRtsSim Sim;
        public readonly SpaceRtsMap Map;
        public readonly SpaceRtsScene Scene;

        public int ViewerPlayer;
        /// <summary>
        /// A spectator sees through the fully revealed fog. Otherwise the viewer player's vision is
        /// used.
        /// </summary>
        public bool Spectator;

        /// <summary>A fully revealed fog.</summary>
        private readonly SpaceRtsFog fullFog;

        // Node art baked once.
        private readonly int[] nodeArtX, nodeArtY, nodeArtSize, nodeArtVariant;

        private readonly int cellsW, cellsH;
        /// <summary>
        /// Per cell, heat sums weight × Sub. heatX and heatY sum pixel position × that weight, so
        /// dividing by heat gives the weighted centre.
        /// </summary>
        private readonly int[] heat;
        private readonly long[] heatX, heatY;

        // --- per-entity continuity, indexed by slot ---
        private readonly int[] slotId = new int[320];
        /// <summary>
        /// Pixel positions from the last two Syncs, which are the ends of the interpolation.
        /// </summary>
        private readonly int[] prevX = new int[320];
        private readonly int[] prevY = new int[320];
        private readonly int[] curX = new int[320];
        private readonly int[] curY = new int[320];
        private readonly int[] moved = new int[320];
        /// <summary>
        /// Pixels moved in total, used to step the walk cycle. It restarts when a slot is fresh.
        /// </summary>
        private readonly int[] walked = new int[320];
        /// <summary>
        /// Time of the last Sync at which the slot moved, in tick × 256 units.
        /// </summary>
        private readonly int[] lastMoveTick = new int[320];
        private readonly int[] lastShot = new int[320];
        /// <summary>
        /// Half-open time window during which a unit is drawn flashing.
        /// </summary>
        private readonly int[] flashFrom = new int[320];
        private readonly int[] flashTo = new int[320];
        private readonly byte[] lastFacing = new byte[320];

        private readonly int[] projSource = new int[256];
        private readonly int[] projPrevX = new int[256];
        private readonly int[] projPrevY = new int[256];
        private readonly int[] projCurX = new int[256];
        private readonly int[] projCurY = new int[256];
        private readonly int[] projTotal = new int[256];
        private readonly int[] projPrevLeft = new int[256];
        private readonly int[] projCurLeft = new int[256];

        private readonly Fx[] fx = new Fx[MaxEffects];
        private readonly Corpse[] corpses = new Corpse[MaxCorpses];

        private readonly int[] selection = new int[MaxSelection];
        private int selectionCount;
        private int renderTime;
        private bool synced;

        public SpaceRtsSimView(SpaceRtsSim sim, SpaceRtsMap map = null)
        {
            Sim = sim;
            Map = map ?? sim.Def.BuildMap();
            Scene = new SpaceRtsScene(Map);
            // Fog state 2 is the one the renderer treats as fully visible.
            fullFog = new SpaceRtsFog(Map.Width, Map.Height);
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

            // Rounded up, so a partial cell at the far edge still gets a heat cell. For example,
            // 100 gives 13 cells.
            cellsW = (Map.Width + CellTiles - 1) / CellTiles;
            cellsH = (Map.Height + CellTiles - 1) / CellTiles;
            heat = new int[cellsW * cellsH];
            heatX = new long[heat.Length];
            heatY = new long[heat.Length];

            for (int i = 0; i < lastShot.Length; i++)
            {
                lastShot[i] = int.MinValue / 2;
            }
        }

        public int RenderTime
        {
            get { return renderTime; }
        }

        /// <summary>
        /// Replaces the selection with the first count ids, keeping at most MaxSelection of them.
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

        private void OnEvent(in SpaceRtsSimEvent ev, int t)
        {
            switch (ev.Kind)
            {
                case SpaceRtsSimEventKind.ShotFired:
                    OnShot(ev, t);
                    break;

                case SpaceRtsSimEventKind.Impact:
                    // Spark impacts are skipped here because OnShot already schedules a spark for
                    // the moment the shot lands. Other impacts appear at once, at height 4, with
                    // heat 2.
                    if (ev.Effect != SpaceRtsEffectKind.HitSpark)
                    {
                        // Sparks are already spawned when the shot is fired.
                        Spawn(ev.Effect, t, Life(ev.Effect), Px(ev.X), Px(ev.Y), 4, 0);
                        AddHeat(ev.X, ev.Y, 2);
                    }

                    break;

                case SpaceRtsSimEventKind.UnitDied:
                {
                    OnUnitDied(ev, t);
                    break;
                }

                case SpaceRtsSimEventKind.BuildingDestroyed:
                    OnBuildingDestroyed(ev, t);
                    break;

                case SpaceRtsSimEventKind.BuildingPlaced:
                case SpaceRtsSimEventKind.BuildingCompleted:
                    // Placement and completion need no effect, since the building itself shows up
                    // on the next Update.
                    break;
            }
        }

        /// <summary>
        /// Records the shooter's shot time and adds heat 1 at the target. For every shot except
        /// siege, it schedules a projectile from the muzzle to the target's centre height, a spark
        /// when it lands, and a flash on a unit target.
        /// </summary>
        private void OnShot(in SpaceRtsSimEvent ev, int t)
        {
            int slot;
            if (Sim.TryGetSlot(ev.EntityId, out slot))
            {
                lastShot[slot] = t;
            }

            AddHeat(ev.Value2, ev.Value3, 1);
            if (ev.Effect == SpaceRtsEffectKind.ShotSiege)
            {
                return;
            }

            int sx = Px(ev.X), sy = Px(ev.Y), tx = Px(ev.Value2), ty = Px(ev.Value3);
            int muzzle = MuzzleHeight(ev);

            int tSlot;
            bool structure = Sim.TryGetSlot(ev.OtherId, out tSlot) &&
                             Sim.Entity(tSlot).Class == SpaceRtsEntityClass.Building;
            int targetCentre = structure ? 10 : 7;

            int dx = tx - sx, dy = ty - sy;
            // Flight time scales with distance at 14 px per tick, or 11 for heavy shots, clamped
            // to 1.5..6 ticks. For example, 70 px at 14 gives 70 × 256 / 14 = 1280, which is 5
            // ticks.
            int dist = (int)SpaceRtsFx.ISqrt((long)dx * dx + (long)dy * dy);
            int speed = ev.Effect == SpaceRtsEffectKind.ShotHeavy ? 11 : 14;
            int duration = Clamp(dist * Sub / speed, 384, 1536);

            // Y is negated so up is positive, and the height difference between muzzle and target
            // centre is folded in, picking one of 16 directions.
            int facing = SpaceRtsSpriteSheet.FacingFor(dx, -(dy - (targetCentre - muzzle)), 16);
            int slotIdx = Spawn(ev.Effect, t, duration, sx, sy, muzzle, facing);
            // The spawned effect starts with equal ends. Setting X1, Y1 and H1 makes it travel,
            // and TargetId lets ArrivalAt find it.
            if (slotIdx >= 0)
            {
                fx[slotIdx].X1 = tx;
                fx[slotIdx].Y1 = ty;
                fx[slotIdx].H1 = targetCentre;
                fx[slotIdx].TargetId = ev.OtherId;
            }

            Spawn(SpaceRtsEffectKind.HitSpark, t + duration, Life(SpaceRtsEffectKind.HitSpark),
                tx, ty, targetCentre, 0);

            // The second lookup refills tSlot before indexing. Only a unit target flashes, for one
            // tick starting at arrival.
            if (!structure && tSlot >= 0 && ev.OtherId != 0 &&
                Sim.TryGetSlot(ev.OtherId, out tSlot))
            {
                flashFrom[tSlot] = t + duration;
                flashTo[tSlot] = t + duration + Sub;
            }
        }

        /// <summary>
        /// Height above the ground point where a shot leaves: 14 for turret shots, otherwise by
        /// unit kind, and 9 for any other kind.
        /// </summary>
        private static int MuzzleHeight(in SpaceRtsSimEvent ev)
        {
            if (ev.Effect == SpaceRtsEffectKind.ShotTurret)
            {
                return 14; // the turret's barrel over the plinth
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

        /// <summary>The latest end time of the effects aimed at a target.</summary>
        private int ArrivalAt(int targetId, int t)
        {
            int arrive = t;
            for (int i = 0; i < MaxEffects; i++)
            {
                if (fx[i].Active && fx[i].TargetId == targetId && fx[i].End > arrive)
                {
                    arrive = fx[i].End;
                }
            }

            return arrive;
        }

        /// <summary>
        /// Leaves a corpse that plays its death from arrival and lasts 70 ticks. It also spawns an
        /// explosion; large units also get smoke 18 ticks later. Heat 4 is added.
        /// </summary>
        private void OnUnitDied(in SpaceRtsSimEvent ev, int t)
        {
            int arrive = ArrivalAt(ev.EntityId, t);
            int x = Px(ev.X), y = Px(ev.Y);

            // The low ten bits of the id are taken as its slot. The last facing there is used only
            // if that slot still holds this id; otherwise facing 4 is used.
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
            corpses[c].End = arrive + CorpseTicks * Sub;

            bool big = ev.Unit == SpaceRtsUnitKind.Heavy || ev.Unit == SpaceRtsUnitKind.Skimmer ||
                       ev.Unit == SpaceRtsUnitKind.SiegeWalker;
            Spawn(big ? SpaceRtsEffectKind.ExplosionLarge : SpaceRtsEffectKind.ExplosionSmall,
                arrive, Life(big ? SpaceRtsEffectKind.ExplosionLarge : SpaceRtsEffectKind.ExplosionSmall),
                x, y + 1, 2, 0);
            if (big)
            {
                Spawn(SpaceRtsEffectKind.Smoke, arrive + 18 * Sub,
                    Life(SpaceRtsEffectKind.Smoke), x + 3, y - 2, 6, 0);
            }

            AddHeat(ev.X, ev.Y, 4);
        }

        /// <summary>
        /// Spawns a large explosion at arrival, then three small bursts at 4, 8 and 12 ticks, then
        /// two smokes at 16 and 24 ticks. Heat 8 is added.
        /// </summary>
        private void OnBuildingDestroyed(in SpaceRtsSimEvent ev, int t)
        {
            int arrive = ArrivalAt(ev.EntityId, t);
            int x = Px(ev.X), y = Px(ev.Y);
            int half = SpaceRtsArt.FootprintTiles(ev.Building) * 16 / 2;

            Spawn(SpaceRtsEffectKind.ExplosionLarge, arrive,
                Life(SpaceRtsEffectKind.ExplosionLarge), x, y + 2, 4, 0);

            // Several bursts staged across the footprint; the stagger is seeded
            // from the id so a destroyed building always bursts the same way.
            uint seed = unchecked((uint)ev.EntityId * 0x9E3779B1u);
            for (int i = 0; i < 3; i++)
            {
                // Byte i of the seed spreads x from about -0.75 to 1.25 half. The y bytes start 4
                // bits later and overlap the x bytes. For example, with half 16: x goes from -12
                // to 19 and y from -8 to 17.
                int ox = (int)((seed >> (i * 8)) & 0xFFu) * half / 128 - half / 2 - half / 4;
                int oy = (int)((seed >> (i * 8 + 4)) & 0xFFu) * half / 160 - half / 2;
                Spawn(SpaceRtsEffectKind.ExplosionSmall, arrive + (i + 1) * 4 * Sub,
                    Life(SpaceRtsEffectKind.ExplosionSmall), x + ox, y + oy, 6, 0);
            }

            // Rising smoke that outlives the fire.
            Spawn(SpaceRtsEffectKind.Smoke, arrive + 16 * Sub, Life(SpaceRtsEffectKind.Smoke),
                x - 4, y - 4, 10, 0);
            Spawn(SpaceRtsEffectKind.Smoke, arrive + 24 * Sub, Life(SpaceRtsEffectKind.Smoke),
                x + 5, y - 1, 8, 0);
            AddHeat(ev.X, ev.Y, 8);
        }

        /// <summary>
        /// Effect length in time units. For example, 6 frames at 3 ticks each give 18 × 256 = 4608.
        /// </summary>
        private static int Life(SpaceRtsEffectKind kind)
        {
            return SpaceRtsEffects.FrameCount(kind) * SpaceRtsArt.EffectTicksPerFrame(kind) * Sub;
        }

        /// <summary>
        /// Uses the first inactive slot. If every slot is active, it overwrites the one ending
        /// soonest. Ends start equal, so the effect stays in place unless the caller moves them.
        /// Life is at least one tick.
        /// </summary>
        private int Spawn(SpaceRtsEffectKind kind, int start, int duration,
                          int x, int y, int h, int facing)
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

            fx[slot].Active = true;
            fx[slot].Kind = kind;
            fx[slot].Start = start;
            fx[slot].End = start + Math.Max(Sub, duration);
            fx[slot].X0 = fx[slot].X1 = x;
            fx[slot].Y0 = fx[slot].Y1 = y;
            fx[slot].H0 = fx[slot].H1 = h;
            fx[slot].Facing = facing;
            fx[slot].TargetId = 0;
            return slot;
        }

        /// <summary>
        /// Returns the first inactive corpse. If all are active, it returns the one ending soonest,
        /// which the caller then overwrites.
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
        /// Takes sim fixed-point coordinates. Points outside the grid add nothing.
        /// </summary>
        private void AddHeat(int fxX, int fxY, int weight)
        {
            int cx = SpaceRtsFx.ToTile(fxX) / CellTiles;
            int cy = SpaceRtsFx.ToTile(fxY) / CellTiles;
            if (cx < 0 || cy < 0 || cx >= cellsW || cy >= cellsH)
            {
                return;
            }

            int i = cy * cellsW + cx;
            int w = weight * Sub;
            heat[i] += w;
            heatX[i] += Px(fxX) * (long)w;
            heatY[i] += Px(fxY) * (long)w;
        }

        public void Update(float alpha)
        {
            // Alpha is clamped to 0..1 and mapped to 0..256 sub-units across the tick.
            Update((int)(Clamp01(alpha) * Sub));
        }

        /// <summary>Which way an entity should face, from what it is working on.</summary>
        private int WorkFacing(in SpaceRtsEntity e, int facing)
        {
            int px, py;
            int slot;

            // A worker gathering or returning cargo faces its node.
            int node;
            if (e.GatherNode != 0 && (e.Order == SpaceRtsOrder.Gather || e.Order == SpaceRtsOrder.ReturnCargo)
                && Sim.TryGetNode(e.GatherNode, out node))
            {
                px = Sim.Node(node).X;
                py = Sim.Node(node).Y;
            }
            else if (e.OrderTarget != 0 && Sim.TryGetSlot(e.OrderTarget, out slot))
            {
                px = Sim.Entity(slot).X;
                py = Sim.Entity(slot).Y;
            }
            else if (e.Order == SpaceRtsOrder.Build)
            {
                px = e.OrderX;
                py = e.OrderY;
            }
            else
            {
                return facing;
            }

            return SpaceRtsFx.Facing8(px - e.X, py - e.Y, facing);
        }

        private static bool Culled(int x, int y, int camX, int camY)
        {
            return x < camX - CullMargin || x >= camX + SpaceRtsConsole.ViewWidth + CullMargin ||
                   y < camY - 48 || y >= camY + 350 + CullMargin * 2;
        }

        // -- following the sim ---------------------------------------------

        /// <summary>
        /// Catches up with the tick just run: its events become effects, corpses and heat, and
        /// every live entity's position moves one step along for interpolation.
        /// </summary>
        public void Sync()
        {
            int t = Sim.CurrentTick * Sub;
            for (int i = 0; i < Sim.EventCount; i++)
            {
                OnEvent(in Sim.Event(i), t);
            }

            for (int s = 0; s < slotId.Length; s++)
            {
                ref readonly SpaceRtsEntity e = ref Sim.Entity(s);
                if (e.Id == 0)
                {
                    slotId[s] = 0;
                    continue;
                }

                int x = Px(e.X), y = Px(e.Y);
                // A new occupant, or a jump too long to walk, starts without a trail.
                bool fresh = slotId[s] != e.Id || Math.Abs(e.X - (curX[s] << 8)) > TeleportFx
                             || Math.Abs(e.Y - (curY[s] << 8)) > TeleportFx;
                prevX[s] = fresh ? x : curX[s];
                prevY[s] = fresh ? y : curY[s];
                curX[s] = x;
                curY[s] = y;
                // A fresh slot has prev equal to cur, so it never counts as moved, and its walked
                // total restarts at 0.
                moved[s] = prevX[s] != x || prevY[s] != y ? 1 : 0;
                if (moved[s] != 0)
                {
                    walked[s] += Math.Abs(x - prevX[s]) + Math.Abs(y - prevY[s]);
                    lastMoveTick[s] = t;
                }
                else if (fresh)
                {
                    walked[s] = 0;
                }

                lastFacing[s] = e.Facing;
                slotId[s] = e.Id;
            }

            synced = true;
        }

        /// <summary>
        /// Rebuilds the scene between the last two ticks: sub runs 0..256 across the tick, and
        /// positions are drawn that far along from the previous tick's.
        /// </summary>
        private void Update(int sub)
        {
            SpaceRtsScene sc = Scene;
            // Drawing runs one tick behind. For example, tick 10 with sub 128 gives 2432, halfway
            // between ticks 9 and 10.
            renderTime = Math.Max(0, Sim.CurrentTick - 1) * Sub + sub;
            sc.Tick = Sim.CurrentTick;
            sc.ViewerPlayer = ViewerPlayer;
            sc.Fog = Spectator ? fullFog : Sim.Vision(ViewerPlayer);
            sc.ObjectCount = 0;
            if (!synced)
            {
                return;
            }

            int camX = sc.CameraX, camY = sc.CameraY;
            // Entities fill the scene first, then corpses, then effects. When MaxObjects is
            // reached, effects are the first to be dropped.
            for (int s = 0; s < slotId.Length && sc.ObjectCount < SpaceRtsScene.MaxObjects; s++)
            {
                ref readonly SpaceRtsEntity e = ref Sim.Entity(s);
                if (e.Id == 0 || slotId[s] != e.Id)
                {
                    continue;
                }

                // Linear blend. For example, prev 100, cur 104 and sub 64 give 101.
                int x = prevX[s] + (curX[s] - prevX[s]) * sub / Sub;
                int y = prevY[s] + (curY[s] - prevY[s]) * sub / Sub;
                if (Culled(x, y, camX, camY))
                {
                    continue;
                }

                SpaceRtsSceneObject o;
                if (e.Class == SpaceRtsEntityClass.Building)
                {
                    // State priority: unfinished, then firing, then below half hp, then complete.
                    SpaceRtsBuildingState state = !e.Complete ? SpaceRtsBuildingState.Construction
                        : e.AttackTicks > 0 ? SpaceRtsBuildingState.Attack
                        : e.Hp * 2 < e.MaxHp ? SpaceRtsBuildingState.Damaged : SpaceRtsBuildingState.Complete;
                    int frames = SpaceRtsArt.BuildingStateFrameCount(e.Building, state);
                    int buildTicks = SpaceRtsSimStats.Building(e.Faction, e.Building).BuildTicks;
                    // A scaffold shows how far it has come; other states loop every 8 ticks a frame.
                    int frame = state == SpaceRtsBuildingState.Construction
                        ? Math.Min(frames - 1, e.BuildProgress * frames / Math.Max(1, buildTicks))
                        : renderTime / (8 * Sub) % Math.Max(1, frames);
                    o = sc.AddBuilding(e.Faction, e.Owner, e.Building, e.TileX, e.TileY).State(state, frame);
                    if (e.Building == SpaceRtsBuildingKind.Turret)
                    {
                        o.Facing = e.Facing;
                    }
                }
                else
                {
                    // Move is shown if the slot moved within the last tick of render time.
                    SpaceRtsAnim anim = e.AttackTicks > 0 ? SpaceRtsAnim.Attack
                        : e.State == SpaceRtsEntityState.Working ? SpaceRtsAnim.Work
                        : renderTime - lastMoveTick[s] <= Sub ? SpaceRtsAnim.Move : SpaceRtsAnim.Idle;
                    int count = SpaceRtsArt.AnimFrameCount(e.Unit, anim);
                    int per = SpaceRtsArt.AnimTicksPerFrame(e.Unit, anim);
                    // Walk frames advance one per 4 px walked, so the stride follows distance
                    // rather than time.
                    int frame = anim == SpaceRtsAnim.Move
                        ? walked[s] / 4 % count
                        : renderTime / (Math.Max(1, per) * Sub) % count;
                    o = sc.AddUnit(e.Faction, e.Owner, e.Unit, x, y, e.Facing, anim, frame);
                    o.Carrying = e.Carry > 0;
                    o.Flash = renderTime >= flashFrom[s] && renderTime < flashTo[s];
                }

                o.Hp(e.Hp, e.MaxHp);
                o.Selected = IsSelected(e.Id);
            }

            for (int i = 0; i < MaxCorpses && sc.ObjectCount < SpaceRtsScene.MaxObjects; i++)
            {
                ref Corpse c = ref corpses[i];
                if (!c.Active)
                {
                    continue;
                }

                // Expired corpses are freed here. A corpse before its Start, waiting on an
                // arriving shot, is kept but not shown.
                if (renderTime >= c.End)
                {
                    c.Active = false;
                    continue;
                }

                if (renderTime < c.Start || Culled(c.X, c.Y, camX, camY))
                {
                    continue;
                }

                int count = SpaceRtsArt.AnimFrameCount(c.Unit, SpaceRtsAnim.Death);
                int per = Math.Max(1, SpaceRtsArt.AnimTicksPerFrame(c.Unit, SpaceRtsAnim.Death));
                // The death plays once and holds its last frame.
                int frame = Math.Min(count - 1, (renderTime - c.Start) / (per * Sub));
                sc.AddUnit(c.Faction, c.Player, c.Unit, c.X, c.Y, c.Facing, SpaceRtsAnim.Death, frame);
            }

            for (int i = 0; i < MaxEffects && sc.ObjectCount < SpaceRtsScene.MaxObjects; i++)
            {
                ref Fx f = ref fx[i];
                if (!f.Active)
                {
                    continue;
                }

                if (renderTime >= f.End)
                {
                    f.Active = false;
                    continue;
                }

                if (renderTime < f.Start)
                {
                    continue;
                }

                int span = Math.Max(1, f.End - f.Start);
                int along = renderTime - f.Start;
                // The product is taken in long so that large gaps over long spans cannot overflow
                // int.
                int x = f.X0 + (int)((long)(f.X1 - f.X0) * along / span);
                int y = f.Y0 + (int)((long)(f.Y1 - f.Y0) * along / span);
                if (Culled(x, y, camX, camY))
                {
                    continue;
                }

                int h = f.H0 + (int)((long)(f.H1 - f.H0) * along / span);
                int frame = Math.Min(SpaceRtsEffects.FrameCount(f.Kind) - 1,
                    along / (Math.Max(1, SpaceRtsArt.EffectTicksPerFrame(f.Kind)) * Sub));
                sc.AddEffect(f.Kind, x, y, frame, f.Facing, h);
            }

            FillConsole(sc.Console);
        }

        /// <summary>The viewer's crystals, supply, clock and upgrades, and the queue of a lone selected building of theirs.</summary>
        private void FillConsole(SpaceRtsConsoleState c)
        {
            ref readonly SpaceRtsPlayerState me = ref Sim.Player(ViewerPlayer);
            c.Crystals = me.Crystals;
            c.SupplyUsed = me.SupplyUsed;
            c.SupplyMax = me.SupplyCap;
            c.ClockSeconds = Sim.ElapsedSeconds;
            c.WeaponsLevel = me.WeaponsLevel;
            c.ArmourLevel = me.ArmourLevel;
            c.QueueCount = 0;
            c.QueueProgress = 0;
            int slot;
            if (selectionCount != 1 || !Sim.TryGetSlot(selection[0], out slot))
            {
                return;
            }

            ref readonly SpaceRtsEntity b = ref Sim.Entity(slot);
            if (b.Class != SpaceRtsEntityClass.Building || b.Owner != ViewerPlayer)
            {
                return;
            }

            c.QueueCount = Math.Min((int)b.QueueCount, SpaceRtsConsoleState.QueueSize);
            for (int i = 0; i < c.QueueCount; i++)
            {
                SpaceRtsProduct product = Sim.QueueAt(slot, i);
                // Products that are not units are shown as Worker entries. Progress is the first
                // item's percentage.
                c.Queue[i] = SpaceRtsSimStats.IsUnit(product) ? SpaceRtsSimStats.UnitOf(product) : SpaceRtsUnitKind.Worker;
            }

            if (c.QueueCount > 0)
            {
                c.QueueProgress = b.ProduceProgress * 100 / Math.Max(1, SpaceRtsSimStats.Ticks(b.Faction, Sim.QueueAt(slot, 0)));
            }
        }

        /// <summary>Where a player's base stands, in world px: its first HQ, else any of its buildings, else any of its units.</summary>
        public bool BaseOf(int player, out int worldPxX, out int worldPxY)
        {
            int best = -1, bestRank = 3;
            for (int s = 0; s < Sim.EntityHighWater; s++)
            {
                ref readonly SpaceRtsEntity e = ref Sim.Entity(s);
                if (e.Id == 0 || e.Owner != player)
                {
                    continue;
                }

                int rank = e.Class == SpaceRtsEntityClass.Unit ? 2 : e.Building == SpaceRtsBuildingKind.HQ ? 0 : 1;
                if (rank < bestRank)
                {
                    best = s;
                    bestRank = rank;
                }
            }

            worldPxX = best >= 0 ? Px(Sim.Entity(best).X) : Map.PixelWidth / 2;
            worldPxY = best >= 0 ? Px(Sim.Entity(best).Y) : Map.PixelHeight / 2;
            return best >= 0;
        }

        // -- camera -------------------------------------------------------

        /// <summary>Recentres the view in one snap.</summary>
        public void CentreOn(int worldPxX, int worldPxY)
        {
            Scene.CenterCamera(worldPxX, worldPxY);
        }

        /// <summary>Recentres the view on the middle of a rectangle.</summary>
        public void CentreOnArea(int x0, int y0, int x1, int y1)
        {
            Scene.CenterCamera((x0 + x1) / 2, (y0 + y1) / 2);
        }

        /// <summary>
        /// One frame of a damped chase towards a world-pixel focus: the gap is
        /// closed at a capped per-frame speed so a long jump becomes a visible
        /// pan rather than a teleport, and a small dead zone keeps the view from
        /// twitching over a focus that is already near the centre.
        /// </summary>
        public void Follow(int worldPxX, int worldPxY, int maxStepPx, int deadZonePx = 24)
        {
            SpaceRtsScene sc = Scene;
            int cx = sc.CameraX + SpaceRtsConsole.ViewWidth / 2;
            int cy = sc.CameraY + 350 / 2;
            sc.CameraX += FollowStep(worldPxX - cx, maxStepPx, deadZonePx);
            sc.CameraY += FollowStep(worldPxY - cy, maxStepPx, deadZonePx);
            Map.ClampCamera(ref sc.CameraX, ref sc.CameraY, SpaceRtsConsole.ViewWidth, 350);
        }

        /// <summary>
        /// Speed grows with distance past the dead zone, is at least 1, and is capped. For example,
        /// gap 100 with dead zone 24 gives 76 / 8 = 9; gap 30 gives 1.
        /// </summary>
        private static int FollowStep(int gap, int maxStep, int deadZone)
        {
            int mag = gap < 0 ? -gap : gap;
            if (mag <= deadZone)
            {
                return 0;
            }

            int step = Clamp((mag - deadZone) / 8, 1, maxStep);
            return gap < 0 ? -step : step;
        }

        /// <summary>
        /// Finds the cell whose 3x3 neighbourhood holds the most combat heat and
        /// returns the heat-weighted centre of that neighbourhood, in world px.
        /// </summary>
        public bool HottestFight(out int worldPxX, out int worldPxY)
        {
            long best = 0;
            int hotX = -1;
            int hotY = -1;
            for (int cy = 0; cy < cellsH; cy++)
            {
                for (int cx = 0; cx < cellsW; cx++)
                {
                    long s = 0;
                    for (int y = cy - 1; y <= cy + 1; y++)
                    {
                        for (int x = cx - 1; x <= cx + 1; x++)
                        {
                            if (x < 0 || y < 0 || x >= cellsW || y >= cellsH)
                            {
                                continue;
                            }

                            s += heat[y * cellsW + x];
                        }
                    }

                    if (s > best)
                    {
                        best = s;
                        hotX = cx;
                        hotY = cy;
                    }
                }
            }

            worldPxX = worldPxY = 0;
            // At least 2 × Sub is needed, for example one impact or two shots. Ties keep the first
            // cell scanned.
            if (best < 2 * Sub)
            {
                return false;
            }

            long sx = 0, sy = 0, sw = 0;
            for (int y = hotY - 1; y <= hotY + 1; y++)
            {
                for (int x = hotX - 1; x <= hotX + 1; x++)
                {
                    if (x < 0 || y < 0 || x >= cellsW || y >= cellsH)
                    {
                        continue;
                    }

                    int i = y * cellsW + x;
                    sw += heat[i];
                    sx += heatX[i];
                    sy += heatY[i];
                }
            }

            // sw equals best here, so it is never zero.
            worldPxX = (int)(sx / sw);
            worldPxY = (int)(sy / sw);
            return true;
        }

        private static int Px(int fx)
        {
            // An arithmetic shift rounds toward negative infinity, so -1 sub-pixel gives -1.
            return fx >> 8;
        }

        private static int Clamp(int v, int lo, int hi)
        {
            return v < lo ? lo : v > hi ? hi : v;
        }

        private static float Clamp01(float v)
        {
            return v < 0f ? 0f : v > 1f ? 1f : v;
        }

        // -- structures ---------------------------------------------------

        private struct Fx
        {
            public bool Active;
            public SpaceRtsEffectKind Kind;
            public int Start, End;
            public int X0, Y0, X1, Y1;
            public int H0, H1;
            public int Facing;
            public int TargetId;
        }

        /// <summary>
        /// A dead unit's death animation, shown from Start and freed at End.
        /// </summary>
        private struct Corpse
        {
            public bool Active;
            public SpaceRtsFaction Faction;
            public int Player;
            public SpaceRtsUnitKind Unit;
            public int X, Y;
            public int Facing;
            public int Start, End;
        }
    }
}
