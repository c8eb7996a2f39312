/*
 * Interpolates the simulation into a drawable scene. Sync runs once after each model tick. It
 * copies every live slot's position into a current/previous pair, adds up distance walked, records
 * facing, feeds the tick's events to OnEvent and marks emptied crystal nodes on the map. Update
 * can then run any number of times for fractions of the next tick. It computes renderTime, blends
 * each unit between its previous and current position, and appends ruins, buildings, units,
 * corpses and effects to the scene before filling the console. The per-slot arrays and renderTime
 * are the state these methods share, so Sync must have seen a tick before Update draws it.
 */
using System;

namespace InternetCafeIdle
{
    public sealed partial class KingsSimView
    {
        /// <summary>Ticks a unit keeps its attack pose after a shot.</summary>
        private const int AttackPoseTicks = 6;
        /// <summary>Pixels walked per step of the move cycle.</summary>
        private const int StridePx = 4;

        /// <summary>
        /// Takes in the tick just run: each entity's last position becomes its previous one, and
        /// the tick's events start their effects, corpses and ruins.
        /// </summary>
        public void Sync()
        {
            // Time stamp of the start of the tick just run, in the same units as renderTime in
            // Update. For example, CurrentTick 10 gives 9 * Sub, and tick 0 clamps to 0, so event
            // effects line up with the frames drawn afterwards.
            int t = Math.Max(0, Sim.CurrentTick - 1) * Sub;
            // Events first, so a unit that fell this tick still has its slot's facing.
            for (int i = 0; i < Sim.EventCount; i++) OnEvent(in Sim.Event(i), t);

            // Slots past the high-water mark, or empty ones, get slotId 0. The next entity placed
            // there then fails the id match and starts fresh, and AddUnit skips the slot
            // meanwhile.
            int high = Math.Min(EntitySlots, Sim.EntityHighWater);
            for (int s = 0; s < EntitySlots; s++)
            {
                if (s >= high || Sim.Entity(s).Class == SpaceRtsEntityClass.None)
                {
                    slotId[s] = 0;
                    continue;
                }
                ref readonly KingsEntity e = ref Sim.Entity(s);
                // Both positions are fixed point, 256 per pixel, so TeleportFx is compared in
                // those units too.
                int dx = e.X - curX[s], dy = e.Y - curY[s];
                // A new entity in the slot, or a jump no walk could make, starts without a trail.
                if (!synced || slotId[s] != e.Id || Math.Abs(dx) > TeleportFx || Math.Abs(dy) > TeleportFx)
                {
                    slotId[s] = e.Id;
                    prevX[s] = curX[s] = e.X;
                    prevY[s] = curY[s] = e.Y;
                    moved[s] = 0;
                    walked[s] = 0;
                    // Putting the last shot far in the past keeps sinceShot in AddUnit well beyond
                    // AttackPoseTicks * Sub, so a fresh unit never starts in its attack pose.
                    lastShot[s] = -(1 << 30);
                }
                else
                {
                    // The old current position becomes the start of the blend, which AddUnit draws
                    // from prev (sub 0) to cur (sub Sub).
                    prevX[s] = curX[s];
                    prevY[s] = curY[s];
                    curX[s] = e.X;
                    curY[s] = e.Y;
                    moved[s] = dx != 0 || dy != 0 ? 1 : 0;
                    if (moved[s] != 0)
                    {
                        // The Move pose in AddUnit needs this stamp to equal CurrentTick, so a
                        // unit that stopped falls back to Idle or Work on the next Sync.
                        lastMoveTick[s] = Sim.CurrentTick;
                        // Accumulates the straight-line step in fixed point. For example, dx 300
                        // and dy 400 add 500, which drives the walk-cycle frame in AddUnit.
                        walked[s] += (int)KingsFx.ISqrt((long)dx * dx + (long)dy * dy);
                    }
                }
                // Recorded for every live slot after the events are handled, so OnEvent during the
                // next Sync still sees this tick's facing.
                lastFacing[s] = e.Facing;
            }

            // Capped by both counts so neither array is overrun. A node at zero or below,
            // including a negative amount, counts as depleted.
            int nodes = Math.Min(Map.CrystalCount, Sim.NodeCount);
            for (int i = 0; i < nodes; i++) Map.CrystalDepleted[i] = Sim.Node(i).Amount <= 0;
            // Set last, so the first Sync after construction sends every slot through the reset
            // branch.
            synced = true;
        }

        /// <summary>
        /// Builds the scene for a moment <paramref name="sub"/> 256ths past the previous tick:
        /// fog, ruins, buildings, units, corpses, effects and the console's readouts.
        /// </summary>
        public void Update(int sub)
        {
            // sub is kept within 0..Sub, so the blend in AddUnit never overshoots the current
            // position.
            sub = Clamp(sub, 0, Sub);
            // Uses the same base as Sync's stamp, plus the fraction and finaleSub. For example,
            // tick 10 with sub = Sub / 2 gives 9 * Sub + Sub / 2.
            renderTime = Math.Max(0, Sim.CurrentTick - 1) * Sub + sub + finaleSub;
            KingsScene s = Scene;
            s.ObjectCount = 0;
            s.Tick = renderTime / Sub;
            s.ViewerPlayer = ViewerPlayer;
            // A spectator sees the whole map. The chosen fog is copied into the scene's own array,
            // sized by the scene.
            KingsFog seen = Spectator ? fullFog : Sim.Vision(ViewerPlayer);
            Array.Copy(seen.State, s.Fog.State, s.Fog.State.Length);

            // Objects are appended in this order: ruins, buildings, units, corpses, effects. Each
            // Add checks Room, so once MaxObjects is reached the later kinds are dropped first.
            AddRuins(s);
            int high = Math.Min(EntitySlots, Sim.EntityHighWater);
            for (int slot = 0; slot < high; slot++)
            {
                ref readonly KingsEntity e = ref Sim.Entity(slot);
                if (e.Class == SpaceRtsEntityClass.Building) AddBuilding(s, slot, in e);
            }
            for (int slot = 0; slot < high; slot++)
            {
                ref readonly KingsEntity e = ref Sim.Entity(slot);
                // Only units whose id Sync has recorded are drawn, so a unit that appeared since
                // the last Sync has no stale prev/cur pair to blend from.
                if (e.Class == SpaceRtsEntityClass.Unit && slotId[slot] == e.Id) AddUnit(s, slot, in e, sub);
            }
            AddCorpses(s);
            AddEffects(s);
            FillConsole(s.Console);
        }

        /// <summary>The centre of the player's keep in world pixels, or of its start site once the keep is gone.</summary>
        public void BaseOf(int player, out int x, out int y)
        {
            // The first keep owned by the player, in slot order, wins.
            int high = Math.Min(EntitySlots, Sim.EntityHighWater);
            for (int slot = 0; slot < high; slot++)
            {
                ref readonly KingsEntity e = ref Sim.Entity(slot);
                if (e.Class == SpaceRtsEntityClass.Building && e.Owner == player && e.Building == SpaceRtsBuildingKind.HQ)
                {
                    x = Px(e.X);
                    y = Px(e.Y);
                    return;
                }
            }
            // Tiles are 16 pixels, so this is the centre of a keep footprint laid at the start
            // tile. For example, footprint 4 gives half = 32, and start tile 10 gives 192.
            int half = KingsArt.FootprintTiles(SpaceRtsBuildingKind.HQ) * 16 / 2;
            x = Sim.Def.StartTileX[player] * 16 + half;
            y = Sim.Def.StartTileY[player] * 16 + half;
        }

        private bool Room(KingsScene s, int x, int y)
        {
            // Callers skip the object when the scene is full or the point lies outside the
            // camera's view.
            return s.ObjectCount < KingsScene.MaxObjects && !Culled(x, y, s.CameraX, s.CameraY);
        }

        private void AddBuilding(KingsScene s, int slot, in KingsEntity e)
        {
            // Culling tests the centre of the footprint, not its corner.
            int half = KingsArt.FootprintTiles(e.Building) * 16 / 2;
            if (!Room(s, e.TileX * 16 + half, e.TileY * 16 + half)) return;
            KingsSceneObject o = s.AddBuilding(e.Faction, e.Owner, e.Building, e.TileX, e.TileY);
            if (KingsArt.FacingsAreVariants(e.Building)) o.Facing = Look(e.Id, e.Building, e.Owner);
            else if (e.Building == SpaceRtsBuildingKind.Turret) o.Facing = e.Facing;
            int ticks = renderTime / Sub;
            if (!e.Complete)
            {
                // Max(1) guards against a zero BuildTicks. For example, progress 150 of 300 with 4
                // stages gives stage 2.
                int total = Math.Max(1, KingsSimStats.Building(e.Faction, e.Building).BuildTicks);
                o.State(KingsBuildingState.Construction, e.BuildProgress * KingsArt.ConstructionStages / total);
            }
            else if (e.Building == SpaceRtsBuildingKind.Turret && renderTime - lastShot[slot] < AttackPoseTicks * Sub)
                o.State(KingsBuildingState.Attack, (renderTime - lastShot[slot]) / (2 * Sub));
            else if (e.Hp * 100 < e.MaxHp * DamagedPercent)
                o.State(KingsBuildingState.Damaged, ticks / 4);
            else
                o.State(KingsBuildingState.Complete, ticks / 8);
            // Every drawn building carries its health bar, whichever state was chosen above.
            o.Hp(e.Hp, e.MaxHp);
            if (IsSelected(e.Id)) o.Select();
        }

        private void AddUnit(KingsScene s, int slot, in KingsEntity e, int sub)
        {
            // The long product keeps large coordinate differences from overflowing. For example,
            // prev 1000, cur 1256 and sub = Sub / 2 give 1128 before Px.
            int x = Px(prevX[slot] + (int)((long)(curX[slot] - prevX[slot]) * sub / Sub));
            int y = Px(prevY[slot] + (int)((long)(curY[slot] - prevY[slot]) * sub / Sub));
            if (!Room(s, x, y)) return;
            int facing = e.Facing;
            SpaceRtsAnim anim;
            int frame;
            // Poses are chosen in priority order: attack, move, work, idle. A negative sinceShot,
            // meaning a shot stamped after renderTime, does not count as attacking.
            int sinceShot = renderTime - lastShot[slot];
            if (sinceShot >= 0 && sinceShot < AttackPoseTicks * Sub)
            {
                anim = SpaceRtsAnim.Attack;
                frame = sinceShot / (KingsArt.AnimTicksPerFrame(e.Unit, anim) * Sub);
            }
            else if (moved[slot] != 0 && lastMoveTick[slot] == Sim.CurrentTick)
            {
                anim = SpaceRtsAnim.Move;
                // The walk frame follows the ground covered rather than the clock: one frame per
                // StridePx pixels walked.
                frame = Px(walked[slot]) / StridePx;
            }
            else if (e.State == SpaceRtsEntityState.Working && KingsArt.HasAnim(e.Unit, SpaceRtsAnim.Work))
            {
                anim = SpaceRtsAnim.Work;
                frame = renderTime / (KingsArt.AnimTicksPerFrame(e.Unit, anim) * Sub);
                // WorkFacing may turn a working unit away from its stored facing.
                facing = WorkFacing(in e, facing);
            }
            else
            {
                anim = SpaceRtsAnim.Idle;
                frame = renderTime / (KingsArt.AnimTicksPerFrame(e.Unit, anim) * Sub);
            }
            KingsSceneObject o = s.AddUnit(e.Faction, e.Owner, e.Unit, x, y, facing, anim, frame);
            // Cargo is shown only while Carry is above zero, whatever CarryKind holds.
            o.Cargo = e.Carry > 0 ? e.CarryKind : KingsResource.None;
            o.Carrying = o.Cargo != KingsResource.None;
            if (anim == SpaceRtsAnim.Work) o.Tool = ToolOf(in e);
            // The flash window runs from flashFrom up to, but not including, flashTo.
            o.Flash = renderTime >= flashFrom[slot] && renderTime < flashTo[slot];
            o.Hp(e.Hp, e.MaxHp);
            if (IsSelected(e.Id)) o.Select();
        }

        private void AddRuins(KingsScene s)
        {
            for (int i = 0; i < MaxRuins; i++)
            {
                ref Ruin g = ref ruins[i];
                if (!g.Active) continue;
                // An expired ruin frees its slot here, as the scene is built.
                if (renderTime >= g.End) { g.Active = false; continue; }
                int half = KingsArt.FootprintTiles(g.Building) * 16 / 2;
                if (!Room(s, g.TileX * 16 + half, g.TileY * 16 + half)) continue;
                KingsSceneObject o = s.AddBuilding(g.Faction, g.Player, g.Building, g.TileX, g.TileY);
                if (KingsArt.FacingsAreVariants(g.Building)) o.Facing = g.Variant;
                // Until the last shot lands the building still stands, burning.
                if (renderTime < g.CollapseAt)
                {
                    o.State(KingsBuildingState.Damaged, renderTime / Sub / 4);
                    continue;
                }
                // Collapse frames count from CollapseAt. For example, with CollapseTicksPerFrame 2
                // and renderTime 5 * Sub past CollapseAt, the step is 2. After the last frame the
                // ruin lies flat as rubble, fading toward End.
                int step = (renderTime - g.CollapseAt) / (KingsArt.CollapseTicksPerFrame * Sub);
                if (step < KingsArt.CollapseFrames)
                {
                    o.State(KingsBuildingState.Collapse, step);
                    continue;
                }
                o.State(KingsBuildingState.Rubble, 0);
                o.Flat = true;
                o.Fade = FadeStep(renderTime, g.End);
            }
        }

        private void AddCorpses(KingsScene s)
        {
            for (int i = 0; i < MaxCorpses; i++)
            {
                ref Corpse c = ref corpses[i];
                if (!c.Active) continue;
                if (renderTime >= c.End) { c.Active = false; continue; }
                if (!Room(s, c.X, c.Y)) continue;
                // Until the last shot at it lands, the fallen unit still stands.
                int since = renderTime - c.Start;
                // Before Start the unit is drawn with the default pose. After it, the Death frames
                // advance with time since Start.
                KingsSceneObject o = since < 0
                    ? s.AddUnit(c.Faction, c.Player, c.Unit, c.X, c.Y, c.Facing)
                    : s.AddUnit(c.Faction, c.Player, c.Unit, c.X, c.Y, c.Facing, SpaceRtsAnim.Death,
                        since / (KingsArt.AnimTicksPerFrame(c.Unit, SpaceRtsAnim.Death) * Sub));
                // Only the dying or dead body fades toward End, never the still-standing unit.
                if (since >= 0) o.Fade = FadeStep(renderTime, c.End);
            }
        }

        private void AddEffects(KingsScene s)
        {
            for (int i = 0; i < MaxEffects; i++)
            {
                ref Fx e = ref fx[i];
                if (!e.Active) continue;
                if (renderTime >= e.End) { e.Active = false; continue; }
                // An effect that has not begun yet stays active and is simply not drawn.
                if (renderTime < e.Start) continue;
                // Past the two checks above, End is greater than Start, so span is never zero.
                int span = e.End - e.Start, gone = renderTime - e.Start;
                // Shots fly from their start to their target over their life; the rest stand still.
                int x = e.X0 + (int)((long)(e.X1 - e.X0) * gone / span);
                int y = e.Y0 + (int)((long)(e.Y1 - e.Y0) * gone / span);
                int h = e.H0 + (int)((long)(e.H1 - e.H0) * gone / span);
                if (!Room(s, x, y)) continue;
                s.AddEffect(e.Kind, x, y, gone / (KingsArt.EffectTicksPerFrame(e.Kind) * Sub), e.Facing, h);
            }
        }

        /// <summary>The viewer's stores, housing and clock, and the queue of a lone selected building of theirs.</summary>
        private void FillConsole(KingsConsoleState c)
        {
            ref readonly KingsPlayerState me = ref Sim.Player(ViewerPlayer);
            c.Crystals = me.Crystals;
            c.Wood = me.Wood;
            c.SupplyUsed = me.SupplyUsed;
            c.SupplyMax = me.SupplyCap;
            c.ClockSeconds = Sim.ElapsedSeconds;
            c.WeaponsLevel = me.WeaponsLevel;
            c.ArmourLevel = me.ArmourLevel;
            // The queue fields are cleared first, so each early return below leaves an empty
            // queue.
            c.QueueCount = 0;
            c.QueueProgress = 0;
            int slot;
            // Only a single selection whose id still resolves to a live slot shows a queue.
            if (selectionCount != 1 || !Sim.TryGetSlot(selection[0], out slot)) return;
            ref readonly KingsEntity b = ref Sim.Entity(slot);
            if (b.Class != SpaceRtsEntityClass.Building || b.Owner != ViewerPlayer) return;
            // The console shows at most QueueSize entries, even if the building holds more.
            c.QueueCount = Math.Min((int)b.QueueCount, KingsConsoleState.QueueSize);
            for (int i = 0; i < c.QueueCount; i++)
            {
                c.QueueProducts[i] = Sim.QueueAt(slot, i);
                // QueueProducts keeps the real product. Queue holds a unit kind, and anything that
                // is not a unit maps to Worker there.
                c.Queue[i] = KingsSimStats.IsUnit(c.QueueProducts[i]) ? KingsSimStats.UnitOf(c.QueueProducts[i]) : SpaceRtsUnitKind.Worker;
            }
            if (c.QueueCount > 0)
                c.QueueProgress = b.ProduceProgress * 100 / Math.Max(1, KingsSimStats.Ticks(b.Faction, c.QueueProducts[0]));
        }
    }
}
