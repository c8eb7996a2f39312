using System;

namespace InternetCafeIdle
{
    /// <summary>The simulation's movement half: circle-vs-cell ordered resolution,
    /// body stacking, the floor probe and falling, and the fit queries everything
    /// else (use, spawn, agents) builds on. Split out of the main file so the
    /// combat and scripting halves stay readable; state all lives on the sim.</summary>
    public sealed partial class Shooter98Sim
    {
        // Body contacts gain one millimetre beyond an exact touch so the next
        // query is robustly inside the non-blocked side despite rounding.
        private const float Eps  = 0.0001f;
        /// <summary>
        /// Also the input scale: StepActor multiplies ±1000 input units by it to get ±1.
        /// </summary>
        private const float Skin = 0.001f;
        /// <summary>
        /// Cell-touch tests shrink the radius by this, so a body lying flush against a wall does
        /// not count as touching that wall's cell.
        /// </summary>
        private const float Tol  = 0.002f;

        /// <summary>Moves horizontally by sweeping in sub-cell increments. Each
        /// increment resolves the actor circle against nearby cells in decreasing
        /// penetration order; a blocked increment falls back to moving along one
        /// axis, and a fully blocked one ends the move.</summary>
        private void MoveBody(Shooter98Actor a, float dx, float dz)
        {
            // Moves of zero or near zero, and moves of 1000 m or more in one call, are ignored.
            float length = (float)Math.Sqrt(dx * dx + dz * dz);
            if (length <= 0.000001f || length >= 1000f) return;
            // The floor sweep must sample at least twice per body radius. Grid
            // cells are allowed to be narrow, so cell-scaled steps are not enough.
            float maxStep = Math.Min(a.Radius * 0.5f, Level.CellSize * 0.25f);
            int steps = Math.Max(1, (int)Math.Ceiling(length / maxStep));
            float sx = dx / steps, sz = dz / steps;
            for (int i = 0; i < steps; i++)
            {
                // The full step is tried first, then x alone, then z alone. That is what lets a
                // body slide along a wall.
                if (TryMove(a, a.X + sx, a.Z + sz)) continue;
                if (sx != 0f && TryMove(a, a.X + sx, a.Z)) continue;
                if (sz != 0f && TryMove(a, a.X, a.Z + sz)) continue;
                // A sub-step blocked on every option ends the move; the remaining sub-steps are
                // dropped.
                break;
            }
        }

        private bool TryMove(Shooter98Actor a, float x, float z)
        {
            // The grid result is computed first. Actor push-out may then move it, and it has to be
            // checked against the grid again.
            if (!ResolveGrid(a, a.Y, ref x, ref z)) return false;
            float gridX = x, gridZ = z;
            if (!ResolveActors(a, a.Y, ref x, ref z) || !GridValid(a, a.Y, x, z))
            {
                // The fallback is the grid-only spot, accepted only when the body is escaping an
                // overlap it already had.
                if (!GridValid(a, a.Y, gridX, gridZ)
                    || !EscapeAllowed(a, a.Y, gridX, gridZ)) return false;
                x = gridX; z = gridZ;
            }
            a.X = x; a.Z = z;
            return true;
        }

        /// <summary>When the body already overlaps one or more actor circles, a
        /// destination that overlaps none of them more deeply than before is
        /// allowed. This lets bodies move away from each other; any newly deeper
        /// overlap still blocks. Cells remain unconditionally solid.</summary>
        private bool EscapeAllowed(Shooter98Actor a, float y, float x, float z)
        {
            // Only bodies that block other actors use the escape rule.
            if ((a.Flags & Shooter98Actor.FlagBlocking) == 0) return false;
            // An actor that starts with no overlap gets false, so the escape rule only ever frees
            // bodies that are already stuck together.
            bool overlapping = false;
            for (int i = 0; i < Actors.Length; i++)
            {
                Shooter98Actor other = Actors[i];
                if (other == a || !BodyBlocks(other, y, a.Height)) continue;
                float combined = a.Radius + other.Radius;
                float beforeX = a.X - other.X, beforeZ = a.Z - other.Z;
                float afterX = x - other.X, afterZ = z - other.Z;
                float before = Math.Max(0f, combined - (float)Math.Sqrt(
                    beforeX * beforeX + beforeZ * beforeZ));
                float after = Math.Max(0f, combined - (float)Math.Sqrt(
                    afterX * afterX + afterZ * afterZ));
                // The 2 mm threshold matches the residual ResolveActors accepts on its last pass.
                if (before > 0.002f) overlapping = true;
                if (after > 0.002f && after > before) return false;
            }
            return overlapping;
        }

        internal bool BlocksAt(int cx, int cz, Shooter98Actor a, float y)
        {
            // Cells outside the map block like walls.
            if (!Level.InBounds(cx, cz)) return true;
            int ci = cz * Level.Width + cx;
            if ((Level.Flags[ci] & Shooter98CellFlags.Solid) != 0) return true;
            float floor = Level.Floor[ci];
            float step  = Config.StepHeight;
            // A floor more than one step above the feet is a wall.
            if (floor > y + step + Eps) return true;
            float ceil  = Level.Ceiling[ci];
            // The body stands on whichever is higher, the cell floor or its current feet. That
            // keeps a body in mid-air from being blocked by a low ceiling it would only meet after
            // landing.
            float feet  = Math.Max(floor, y);
            if (ceil - feet < a.Height - Eps) return true;
            // Falls are permissive when moving: a step down is allowed and settles
            // in VerticalStep.
            return (a.Flags & Shooter98Actor.FlagNoDropOff) != 0
                && floor < y - step - Eps;
        }

        /// <summary>Ordered 2D circle/cell integration. Each pass resolves the
        /// deepest blocker first; on a tie the first one found wins.</summary>
        private bool ResolveGrid(Shooter98Actor a, float y,
                                 ref float x, ref float z)
        {
            float radius = a.Radius;
            float cell = Level.CellSize;
            // At most four push-outs. Any penetration still left after that is accepted.
            for (int pass = 0; pass < 4; pass++)
            {
                int x0 = (int)Math.Floor((x - radius) / cell);
                int x1 = (int)Math.Floor((x + radius) / cell);
                int z0 = (int)Math.Floor((z - radius) / cell);
                int z1 = (int)Math.Floor((z + radius) / cell);
                float best = 0f, bestX = 0f, bestZ = 0f;
                for (int cz = z0; cz <= z1; cz++)
                    for (int cx = x0; cx <= x1; cx++)
                    {
                        if (!BlocksAt(cx, cz, a, y)) continue;
                        float closestX = Shooter98Util.Clamp(x, cx * cell, (cx + 1) * cell);
                        float closestZ = Shooter98Util.Clamp(z, cz * cell, (cz + 1) * cell);
                        float ox = x - closestX, oz = z - closestZ;
                        float d2 = ox * ox + oz * oz;
                        if (d2 >= radius * radius) continue;
                        // A centre inside a blocking cell has no direction to push along, so the
                        // move fails.
                        if (d2 <= 0.000000000001f) return false;
                        float distance = (float)Math.Sqrt(d2);
                        float penetration = radius - distance;
                        if (penetration > best)
                        {
                            best = penetration;
                            // The push runs from the cell's closest point out through the centre,
                            // by the penetration plus Skin.
                            bestX = ox / distance * (penetration + Skin);
                            bestZ = oz / distance * (penetration + Skin);
                        }
                    }
                if (best == 0f) return true;
                x += bestX;
                z += bestZ;
            }
            return true;
        }

        /// <summary>Collides against actor circles once a grid candidate is chosen,
        /// in up to four passes that push out of the deepest overlap first.</summary>
        private bool ResolveActors(Shooter98Actor a, float y,
                                   ref float x, ref float z)
        {
            // Bodies that do not block others pass through everyone.
            if ((a.Flags & Shooter98Actor.FlagBlocking) == 0) return true;
            for (int pass = 0; pass < 4; pass++)
            {
                float best = 0f, bestX = 0f, bestZ = 0f;
                for (int i = 0; i < Actors.Length; i++)
                {
                    Shooter98Actor other = Actors[i];
                    if (other==a || !BodyBlocks(other,y,a.Height)) continue;
                    float dx = x-other.X, dz = z-other.Z;
                    float combined = a.Radius + other.Radius;
                    float d2=dx*dx+dz*dz;
                    if (d2>=combined*combined) continue;
                    float distance = (float)Math.Sqrt(d2);
                    float penetration = combined - distance;
                    if (penetration > best)
                    {
                        best=penetration;
                        // Coincident centres have no direction, so the push goes along +x.
                        if (distance>0.000001f)
                        {
                            bestX=dx/distance*(penetration+Skin);
                            bestZ=dz/distance*(penetration+Skin);
                        }
                        else { bestX=penetration+Skin; bestZ=0f; }
                    }
                }
                if (best<=0f) return true;
                // On the last pass, the move is accepted only when the remaining overlap is 2 mm
                // or less.
                if (pass==3)
                    return best <= 0.002f;
                x+=bestX; z+=bestZ;
            }
            return true;
        }

        /// <summary>
        /// Only a living, blocking body counts, and only if its height span overlaps. The strict
        /// tests let a body stand exactly on top of another.
        /// </summary>
        private static bool BodyBlocks(Shooter98Actor b,float y,float height)
            => b.Active && (b.Flags&(Shooter98Actor.FlagBlocking
                                     |Shooter98Actor.FlagDead))
                              ==Shooter98Actor.FlagBlocking
               && y<b.Y+b.Height && b.Y<y+height;

        /// <summary>The move-time cell-access test: every cell the slightly
        /// shrunken circle touches must not block, and the body must fit between
        /// the highest floor and the lowest ceiling among them.</summary>
        private bool GridValid(Shooter98Actor a,float y,float x,float z)
        {
            float radius = a.Radius - Tol;
            // Bodies thinner than Tol use half their radius instead.
            if (radius <= 0f) radius = a.Radius * 0.5f;
            float cell = Level.CellSize;
            int x0 = (int)Math.Floor((x - radius) / cell);
            int x1 = (int)Math.Floor((x + radius) / cell);
            int z0 = (int)Math.Floor((z - radius) / cell);
            int z1 = (int)Math.Floor((z + radius) / cell);
            float floor = float.NegativeInfinity, ceiling = float.PositiveInfinity;
            for (int cz=z0;cz<=z1;cz++) for (int cx=x0;cx<=x1;cx++)
            {
                if (!CircleTouchesCell(x,z,radius,cx,cz)) continue;
                if (BlocksAt(cx,cz,a,y)) return false;
                int ci=cz*Level.Width+cx;
                floor=Math.Max(floor,Level.Floor[ci]);
                ceiling=Math.Min(ceiling,Level.Ceiling[ci]);
            }
            // The body must fit between the highest floor and the lowest ceiling it touches, with
            // its feet at the higher of y and that floor.
            return ceiling-Math.Max(y,floor)>=a.Height-Eps;
        }

        private bool CircleTouchesCell(float x,float z,float r,int cx,int cz)
        {
            float cell=Level.CellSize;
            float px=Shooter98Util.Clamp(x,cx*cell,(cx+1)*cell);
            float pz=Shooter98Util.Clamp(z,cz*cell,(cz+1)*cell);
            float dx=x-px,dz=z-pz;
            // Exact contact does not count as touching. Contained circles have
            // dx=dz=0 and therefore still touch the cell itself.
            return dx*dx+dz*dz<r*r;
        }

        // ------------------------------------------------------------------
        // Floor support and falling.
        // ------------------------------------------------------------------

        /// <summary>Walkable surface under a horizontal body: the highest floor
        /// among the non-Solid cells it touches, plus the lowest ceiling there.
        /// Falls back to the body's own column when the probe finds nothing.</summary>
        public void Support(float x, float z, float radius, out float maxFloor, out float minCeil)
        {
            // Example: radius 0.4 probes with 0.398; radius 0.003 probes with 0.0015.
            float r = Math.Max(radius - Tol, radius * 0.5f);
            float cell = Level.CellSize;
            int x0 = (int)Math.Floor((x - r) / cell), x1 = (int)Math.Floor((x + r) / cell);
            int z0 = (int)Math.Floor((z - r) / cell), z1 = (int)Math.Floor((z + r) / cell);
            maxFloor = float.NegativeInfinity; minCeil = float.PositiveInfinity;
            for (int cz = z0; cz <= z1; cz++)
                for (int cx = x0; cx <= x1; cx++)
                {
                    if (!Level.InBounds(cx, cz)) continue;
                    if (!CircleTouchesCell(x, z, r, cx, cz)) continue;
                    int ci = cz * Level.Width + cx;
                    // Solid cells give no footing; their floors are ignored.
                    if ((Level.Flags[ci] & Shooter98CellFlags.Solid) != 0) continue;
                    if (maxFloor < Level.Floor[ci]) maxFloor = Level.Floor[ci];
                    if (minCeil > Level.Ceiling[ci]) minCeil = Level.Ceiling[ci];
                }
            // When every touched cell is Solid or off the map, the centre's column is used.
            if (maxFloor == float.NegativeInfinity)
            { maxFloor = Level.FloorAt(x, z); minCeil = Level.CeilingAt(x, z); }
        }

        /// <summary>Settles a body onto what is under it. A grounded body snaps
        /// down small steps; otherwise it falls under gravity until it lands.
        /// A living blocking body may also stand on top of other bodies.</summary>
        private void VerticalStep(Shooter98Actor a)
        {
            Support(a.X, a.Z, a.Radius, out float floor, out float ceil);
            // Other bodies are only considered as footing when the actor is above its floor, and
            // only for living blocking bodies.
            if (a.Y > floor + Eps && a.Alive
                && (a.Flags & Shooter98Actor.FlagBlocking) != 0)
                floor = Math.Max(floor, BodyFloor(a, ceil));
            // A grounded body snaps down drops of up to one step instead of falling.
            if (a.OnGround && a.Y > floor && a.Y - floor <= Config.StepHeight + Eps)
                a.Y = floor;
            if (a.Y <= floor) { Land(a, floor); return; }
            a.OnGround = false;
            // Falling speed is capped at MaxFallSpeed.
            a.VelY     = Math.Max(a.VelY - Config.Gravity * (1f / Shooter98SimConfig.TickRate),
                                  -Config.MaxFallSpeed);
            a.Y       += a.VelY * (1f / Shooter98SimConfig.TickRate);
            // A body that passes through the floor during this tick's integration lands on it.
            if (a.Y <= floor) Land(a, floor);
        }

        private float BodyFloor(Shooter98Actor a,float ceil)
        {
            float best=float.NegativeInfinity;
            // Only bodies whose top is at most one step above the feet can be stood on.
            float limit=a.Y+Config.StepHeight+Eps;
            for (int i=0;i<Actors.Length;i++)
            {
                Shooter98Actor o=Actors[i];
                if (o==a || !o.Active || (o.Flags&(Shooter98Actor.FlagBlocking
                                                   |Shooter98Actor.FlagDead))
                                          !=Shooter98Actor.FlagBlocking) continue;
                float top=o.Y+o.Height;
                // The tallest candidate wins, unless standing on it would push the head into the
                // ceiling.
                if (top>limit || top<=best || top+a.Height>ceil+Eps) continue;
                float dx=a.X-o.X,dz=a.Z-o.Z;float rr=a.Radius+o.Radius;
                if (dx*dx+dz*dz<rr*rr) best=top;
            }
            return best;
        }

        private void Land(Shooter98Actor a,float floor)
        {
            // The event value is the fall speed times 100, cut to an integer: 7.5 m/s gives 750.
            if (!a.OnGround && -a.VelY>=Config.LandEventSpeed)
                Events.Push(Shooter98EventKind.Land,a.Index,-1,(int)(-a.VelY*100),
                    a.X,floor,a.Z);
            a.Y=floor;a.VelY=0f;a.OnGround=true;
        }

        /// <summary>A body of the given size fits at (x,z) when the grid has room
        /// for it and no other body overlaps it. ignore is the actor index to skip
        /// (-1 for none). The ground height is returned through groundY.</summary>
        public bool FitsAt(float x,float z,float radius,float height,int ignore,
                           bool avoidMovers,out float groundY)
        {
            if (!FitsGrid(x,z,radius,height,avoidMovers,out groundY)) return false;
            return BodyFree(x,z,radius,height,groundY,ignore);
        }


        internal bool BodyFree(float x,float z,float radius,float height,float groundY,int ignore)
        {
            for (int i=0;i<Actors.Length;i++)
            {
                Shooter98Actor o=Actors[i];
                if (i==ignore || !BodyBlocks(o,groundY,height)) continue;
                float dx=x-o.X,dz=z-o.Z;float rr=radius+o.Radius;
                if (dx*dx+dz*dz<rr*rr) return false;
            }
            return true;
        }

        public bool FitsGrid(float x,float z,float radius,float height,bool avoidMovers,
                             out float groundY)
            => FitsGrid(x,z,radius,height,avoidMovers,-1,out groundY);

        /// <summary>
        /// doorKeys -1 treats every door as its current ceiling. Otherwise a door the keys can open
        /// counts at its open height.
        /// </summary>
        internal bool FitsGrid(float x,float z,float radius,float height,bool avoidMovers,
                               int doorKeys,out float groundY)
        {
            float r=Math.Max(radius-Tol,radius*0.5f);
            float cell=Level.CellSize;
            int x0=(int)Math.Floor((x-r)/cell),x1=(int)Math.Floor((x+r)/cell);
            int z0=(int)Math.Floor((z-r)/cell),z1=(int)Math.Floor((z+r)/cell);
            float lo=float.NegativeInfinity,hi=float.PositiveInfinity;
            float lowestCeil=float.PositiveInfinity;
            groundY=0f;
            for (int cz=z0;cz<=z1;cz++) for (int cx=x0;cx<=x1;cx++)
            {
                if (!CircleTouchesCell(x,z,r,cx,cz)) continue;
                // Unlike Support, a touched cell off the map refuses the spot.
                if (!Level.InBounds(cx,cz)) return false;   // off the map
                int ci=cz*Level.Width+cx;
                if ((Level.Flags[ci]&Shooter98CellFlags.Solid)!=0
                    || (avoidMovers && cellMover[ci]>=0)) return false;
                if (lo<Level.Floor[ci]) lo=Level.Floor[ci];
                if (hi>Level.Floor[ci]) hi=Level.Floor[ci];
                float ceil=Level.Ceiling[ci];
                if (doorKeys>=0 && cellMover[ci]>=0)
                {
                    Shooter98Mover dm=Movers[cellMover[ci]];
                    // A door the body can open is not a ceiling for it.
                    if (dm.Kind==Shooter98MoverKind.Door && dm.UseActivated
                        && (dm.KeyMask&~doorKeys)==0) ceil=Math.Max(ceil,dm.High);
                }
                if (lowestCeil>ceil) lowestCeil=ceil;
            }
            groundY=lo;
            // The touched floors must lie within one step of each other, and the
            // body must fit under the lowest ceiling.
            return lo-hi<=Config.StepHeight+Eps
                   && lowestCeil-lo>=height-Eps;
        }

        /// <summary>Finds a free spot for a body near (x,z): the spot itself, else
        /// rings of 16 directions at quarter-metre steps out to maxShift, each one
        /// reachable by a clear horizontal trace from the start.</summary>
        public bool FindRoom(float x,float z,float y,float radius,float height,float maxShift,
                             int ignore,out float fx,out float fz)
        {
            fx=x; fz=z;
            if (FitsAt(x,z,radius,height,ignore,true,out float ground)) return true;
            // Example: maxShift 1 gives rings at 0.25, 0.5, 0.75 and 1, with 16 directions each,
            // 22.5 degrees apart.
            for (int ring=1;ring*0.25f<=maxShift+Eps;ring++)
            {
                float shift=ring*0.25f;
                for (int k=0;k<16;k++)
                {
                    double angle=k*(Math.PI/8.0);
                    float sx=(float)Math.Sin(angle),sz=(float)Math.Cos(angle);
                    float px=x+sx*shift,pz=z+sz*shift;
                    if (FitsAt(px,pz,radius,height,ignore,true,out ground)
                        && TraceGrid(x,y+Config.StepHeight+0.05f,z,sx,sz,0f,shift,
                                     out _,out _)==Shooter98TraceHit.None)
                    {
                        fx=px; fz=pz;
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
