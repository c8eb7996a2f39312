/*
 * Handles doors, lifts, switches, triggers and the Use action. AddMover, AddDoor, AddSwitch and
 * AddTrigger register content, grow the sim's arrays and, for movers and switches, claim cells in
 * cellMover and cellSwitch. Each tick StepMover moves every mover one step toward its target, and
 * MoverBlocker either reverses it on a living body or shortens the step against a corpse.
 * ApplyMover then writes the position into Level.Ceiling or Level.Floor and widens the dirty box
 * that Step republishes. Use walks grid cells ahead of an actor and reaches a switch or a
 * use-activated mover. Switches and triggers then run their two actions through RunAction, which
 * can drive movers again by tag.
 */
using System;
namespace InternetCafeIdle
{
    public sealed partial class Shooter98Sim
    {
        // ------------------------------------------------------------------
        // Doors, lifts, switches and triggers. Mover heights live in the level
        // arrays (Ceiling for a door, Floor for anything else), and a mover
        // change marks the dirty span so it is republished.
        // ------------------------------------------------------------------

        /// <summary>Adds a mover over a rectangle of cells. Its position runs between
        /// low and high and starts at home, which must be one of the two.</summary>
        public Shooter98Mover AddMover(Shooter98MoverKind kind,int cx0,int cz0,int cx1,int cz1,
                                       float low,float high,float home,int tag)
        {
            // Both corners must be on the map and in order, high must be above low, and home must
            // equal low or high exactly.
            if (!Level.InBounds(cx0,cz0) || !Level.InBounds(cx1,cz1) || cx1<cx0 || cz1<cz0
                || !(high>low) || home!=low && home!=high)
                throw new ArgumentException("Shooter98Sim.AddMover: bad cells or heights");
            // The new mover's Index is the current array length, which is where it is appended
            // below.
            Shooter98Mover m=new Shooter98Mover
            {Index=Movers.Length,Kind=kind,Tag=tag,Low=low,High=high,Home=home,Pos=home,
             MinX=cx0,MinZ=cz0,MaxX=cx1,MaxZ=cz1};
            m.Cells=new int[(cx1-cx0+1)*(cz1-cz0+1)];
            int n=0;
            for (int cz=cz0;cz<=cz1;cz++) for (int cx=cx0;cx<=cx1;cx++)
            {
                int ci=cz*Level.Width+cx;
                // A cell may belong to at most one mover and must not be Solid.
                if (cellMover[ci]>=0 || (Level.Flags[ci]&Shooter98CellFlags.Solid)!=0)
                    throw new ArgumentException("Shooter98Sim.AddMover: cell "+cx+","+cz
                                                +" is Solid or already moves");
                cellMover[ci]=m.Index;
                m.Cells[n++]=ci;
            }
            // The array is copied one longer on each add, so references taken from the old Movers
            // array do not see later movers.
            Shooter98Mover[] na=new Shooter98Mover[Movers.Length+1];
            Array.Copy(Movers,na,Movers.Length);na[Movers.Length]=m;Movers=na;
            // The home height is written into the level at once and the mover's box is marked
            // dirty.
            ApplyMover(m);
            return m;
        }

        /// <summary>A door is a one-cell mover whose ceiling runs from the cell's
        /// floor (closed, and where it starts) up to openCeiling.</summary>
        public Shooter98Mover AddDoor(int cx,int cz,float openCeiling,int tag)
        {
            if (!Level.InBounds(cx,cz)) throw new ArgumentException("Shooter98Sim.AddDoor: bad cell "+cx+","+cz);
            // The closed position is the cell's current floor, so a closed door's ceiling meets
            // its floor. Example: floor 0 and openCeiling 3 give low 0, high 3, starting at 0.
            float closed=Level.Floor[cz*Level.Width+cx];
            return AddMover(Shooter98MoverKind.Door,cx,cz,cx,cz,closed,openCeiling,closed,tag);
        }

        public Shooter98Switch AddSwitch(int cx,int cz,
                                          Shooter98Action a,Shooter98Action b=default)
        {
            int ci=cz*Level.Width+cx;
            // Each cell can hold only one switch.
            if (!Level.InBounds(cx,cz) || cellSwitch[ci]>=0) throw new ArgumentException("Shooter98Sim.AddSwitch: bad cell "+cx+","+cz);
            Shooter98Switch s=new Shooter98Switch{Index=Switches.Length,Cell=ci,A=a,B=b};
            cellSwitch[ci]=s.Index;
            Shooter98Switch[] na=new Shooter98Switch[Switches.Length+1];
            Array.Copy(Switches,na,Switches.Length);na[Switches.Length]=s;Switches=na;
            return s;
        }

        public Shooter98Trigger AddTrigger(int cx0,int cz0,int cx1,int cz1,
                                            Shooter98Action a,Shooter98Action b=default)
        {
            Shooter98Trigger t=new Shooter98Trigger
            {Index=Triggers.Length,X0=cx0,Z0=cz0,X1=cx1,Z1=cz1,A=a,B=b,
             Inside=new ulong[(Actors.Length+63)/64]};
            Shooter98Trigger[] na=new Shooter98Trigger[Triggers.Length+1];
            Array.Copy(Triggers,na,Triggers.Length);na[Triggers.Length]=t;Triggers=na;
            return t;
        }

        /// <summary>Toggles a mover: from rest at Home it heads Away; at rest Away
        /// an auto-returning mover renews its wait, any other heads Home; a mover
        /// travelling Home turns back Away.</summary>
        public void Activate(Shooter98Mover m,int actor)
        {
            // At rest at home, the mover starts toward Away.
            if (m.Dir==0 && m.Pos==m.Home) { SendMover(m,+1,actor); return; }
            if (m.Dir==0)
            {
                // At rest away from home, an auto-returning mover only restarts its wait, never
                // cutting a wait already longer; any other mover is sent home.
                if (m.AutoReturn) m.Wait=Math.Max(m.Wait,m.WaitTicks);
                else SendMover(m,-1,actor);
                return;
            }
            // A mover travelling home turns back toward Away. One already heading Away is left
            // alone.
            if (m.Dir<0) SendMover(m,+1,actor);
            // Already travelling toward Away: the cycle handles the return.
        }

        /// <summary>Sends a mover toward Away (dir&gt;0) or Home at its speed.</summary>
        public void SendMover(Shooter98Mover m,int dir,int actor)
        {
            float target=dir>0 ? m.Away : m.Home;
            // A mover already at the target only clears its direction. Arriving Away with
            // AutoReturn starts the wait, and no MoverStart event is pushed.
            if (m.Pos==target)
            {                        // already there: mark the state, travel nothing
                m.Dir=0;
                if (dir>0 && m.AutoReturn) m.Wait=Math.Max(m.Wait,m.WaitTicks);
                return;
            }
            // A repeat order in the same direction changes nothing and pushes no event.
            if (m.Dir==dir) return;
            m.Dir=dir;m.Wait=0;m.Held=false;
            Events.Push(Shooter98EventKind.MoverStart,actor,m.Index,dir,
                        CellCentreX(m),MoverY(m),CellCentreZ(m));
        }

        private void StepMover(Shooter98Mover m)
        {
            if (m.Dir==0)
            {
                // A resting mover counts its wait down, and reaching zero away from home sends it
                // home. A wait reaching zero at home does nothing.
                if (m.Wait>0 && --m.Wait==0 && m.Pos!=m.Home)
                    SendMover(m,-1,-1);
                return;
            }
            float target=m.Dir>0 ? m.Away : m.Home;
            // Speed is in units per second, spread over TickRate ticks.
            float step=m.Speed*(1f/Shooter98SimConfig.TickRate);
            // The step is cut so the mover stops exactly on its target and never goes past it.
            float next=target>m.Pos ? Math.Min(target,m.Pos+step)
                                    : Math.Max(target,m.Pos-step);
            // MoverBlocker may also shorten next against a corpse. A living body in the way
            // reverses the mover instead, and that body's index is reported as the event's actor.
            int blocker=MoverBlocker(m,ref next);
            if (blocker>=0)
            { m.Dir=-m.Dir;m.Wait=0;m.Held=false;
              Events.Push(Shooter98EventKind.MoverReverse,blocker,
                          m.Index,m.Dir,CellCentreX(m),MoverY(m),CellCentreZ(m));
              return; }
            // When a corpse stopped the mover completely, MoverStop with Arg 2 is pushed once. The
            // mover then stays in Held until it can move again.
            if (next==m.Pos)
            {
                if (!m.Held)
                { m.Held=true;
                  Events.Push(Shooter98EventKind.MoverStop,
                              -1,m.Index,2,
                              CellCentreX(m),MoverY(m),CellCentreZ(m)); }
                return;
            }
            // Leaving the held state announces the restart.
            if (m.Held)
            { m.Held=false;
              Events.Push(Shooter98EventKind.MoverStart,-1,m.Index,m.Dir,
                          CellCentreX(m),MoverY(m),CellCentreZ(m)); }
            m.Pos=next;ApplyMover(m);
            // On arrival MoverStop carries Arg 1 at the Away end and 0 at home. Only the Away end
            // of an AutoReturn mover starts the return wait.
            if (m.Pos==target)
            { bool awayEnd = m.Dir>0; m.Dir=0;
              m.Wait=awayEnd && m.AutoReturn ? m.WaitTicks : 0;
              Events.Push(Shooter98EventKind.MoverStop,-1,
                          m.Index,awayEnd?1:0,CellCentreX(m),MoverY(m),CellCentreZ(m)); }
        }

        /// <summary>Finds a living actor in the way of a closing door or a rising
        /// lift, or -1. A corpse in the way instead clamps next so the mover stops
        /// against it.</summary>
        private int MoverBlocker(Shooter98Mover m,ref float next)
        {
            // Closing means a door's ceiling going down or any other mover's floor going up.
            // Movement in the other direction never blocks.
            bool closing = m.Kind==Shooter98MoverKind.Door ? next<m.Pos
                         : next>m.Pos;
            if (!closing) return -1;
            float cell=Level.CellSize;
            for (int i=0;i<Actors.Length;i++)
            {
                Shooter98Actor a=Actors[i];
                if (!a.Active) continue;
                // The circle is shrunk by Tol, or halved for tiny bodies, so a body just touching
                // a cell edge does not count as standing in it.
                float r=Math.Max(a.Radius-Tol,a.Radius*0.5f);
                int x0=(int)Math.Floor((a.X-r)/cell),x1=(int)Math.Floor((a.X+r)/cell);
                int z0=(int)Math.Floor((a.Z-r)/cell),z1=(int)Math.Floor((a.Z+r)/cell);
                // Quick rejection: the body's cell span must overlap the mover's box.
                if (x1<m.MinX || x0>m.MaxX || z1<m.MinZ || z0>m.MaxZ) continue;
                bool member=false;
                float ceil=float.PositiveInfinity,fl=float.NegativeInfinity;
                for (int cz=z0;cz<=z1;cz++) for (int cx=x0;cx<=x1;cx++)
                {
                    if (!Level.InBounds(cx,cz) || !CircleTouchesCell(a.X,a.Z,r,cx,cz)) continue;
                    int ci=cz*Level.Width+cx;
                    bool isMember=cellMover[ci]==m.Index;
                    member|=isMember;
                    // In the mover's own door cells the ceiling tested is the proposed next
                    // position; every other cell keeps its stored ceiling.
                    float top = isMember && m.Kind==Shooter98MoverKind.Door
                              ? next : Level.Ceiling[ci];
                    if (top<ceil) ceil=top;
                    if (Level.Floor[ci]>fl) fl=Level.Floor[ci];
                }
                if (!member) continue;
                bool door = m.Kind==Shooter98MoverKind.Door;
                // A corpse keeps its own, lower height.
                float ch=a.Alive ? a.Height : a.CorpseHeight;
                // For a door the body stands on the highest floor it touches. For a lift it stands
                // on the new lift height if that is above its feet.
                float feet=door ? Math.Max(a.Y,fl) : Math.Max(a.Y,next);
                if (feet+ch<=ceil+Eps)
                {
                    // A lift that lifts a living body must also find room for the bodies standing
                    // on it. The first one that would be pressed into a ceiling blocks.
                    int stacked=!door && feet>a.Y && a.Alive
                        ? StackBlocker(a,feet+a.Height,0) : -1;
                    if (stacked>=0) return stacked;
                    continue;
                }
                // A living body that does not fit reverses the mover.
                if (a.Alive) return i;
                // A corpse limits the step instead. A door can close no lower than the corpse's
                // top, and a lift can rise no higher than ceiling minus corpse height. Neither
                // limit ever moves the mover backward past its current position.
                next=door
                    ? Math.Min(m.Pos,Math.Max(next,feet+ch))
                    : Math.Max(m.Pos,Math.Min(next,ceil-ch));
            }
            return -1;
        }

        /// <summary>A lift raising a body also raises the bodies standing on it:
        /// returns the first body in that stack that would be pressed into its
        /// ceiling, or -1.</summary>
        private int StackBlocker(Shooter98Actor a,float newTop,int depth)
        {
            // The stack is followed at most four bodies deep, and only through living blocking
            // bodies.
            if (depth>=4 || (a.Flags&(Shooter98Actor.FlagBlocking|Shooter98Actor.FlagDead))!=Shooter98Actor.FlagBlocking)
                return -1;
            float top=a.Y+a.Height;
            // A body counts as standing on a if its feet are no more than StepHeight above a's
            // top. The limit uses the new top to include bodies that a is about to reach.
            float limit=Math.Max(top+Tol,newTop+Config.StepHeight+Eps);
            for (int i=0;i<Actors.Length;i++)
            {
                Shooter98Actor o=Actors[i];
                if (o==a || !o.Active || (o.Flags&(Shooter98Actor.FlagBlocking|Shooter98Actor.FlagDead))!=Shooter98Actor.FlagBlocking
                    || o.Y>limit || top>o.Y+Config.StepHeight+Eps) continue;
                float dx=o.X-a.X,dz=o.Z-a.Z;float rr=a.Radius+o.Radius;
                if (dx*dx+dz*dz>=rr*rr) continue;
                // o is carried to at least the new top, and its room is checked against the lowest
                // ceiling its circle touches.
                float need=Math.Max(o.Y,newTop);
                Support(o.X,o.Z,o.Radius,out float fl,out float ceil);
                if (need+o.Height>ceil+Eps) return i;
                int found=StackBlocker(o,need+o.Height,depth+1);
                if (found>=0) return found;
            }
            return -1;
        }

        /// <summary>Publishes the mover's current position to its cells: the
        /// ceiling for a door, the floor for anything else.</summary>
        private void ApplyMover(Shooter98Mover m)
        {
            // A door writes its ceiling and every other mover writes its floor, for all of its
            // cells.
            for (int i=0;i<m.Cells.Length;i++)
            {
                if (m.Kind==Shooter98MoverKind.Door)
                { Level.Ceiling[m.Cells[i]]=m.Pos; }
                else
                { Level.Floor[m.Cells[i]]=m.Pos; }
            }
            // Mark the mover's bounding box for republishing.
            DirtyX0=Math.Min(DirtyX0,m.MinX);DirtyZ0=Math.Min(DirtyZ0,m.MinZ);
            DirtyX1=Math.Max(DirtyX1,m.MaxX);DirtyZ1=Math.Max(DirtyZ1,m.MaxZ);
        }

        /// <summary>
        /// The middle of the mover's cell box in world units. Example: MinX 2, MaxX 3 and cell size
        /// 2 give (2+3+1)*0.5*2 = 6.
        /// </summary>
        private float CellCentreX(Shooter98Mover m)
            => (m.MinX + m.MaxX + 1) * 0.5f * Level.CellSize;

        private float CellCentreZ(Shooter98Mover m)
            => (m.MinZ + m.MaxZ + 1) * 0.5f * Level.CellSize;

        /// <summary>
        /// Event height: a lift's current floor, or for a door the floor of its first cell.
        /// </summary>
        private float MoverY(Shooter98Mover m)
        {
            if (m.Kind != Shooter98MoverKind.Door)
                return m.Pos;
            return Level.Floor[m.Cells[0]];
        }

        // ------------------------------------------------------------------
        // Use: walk the grid cells ahead of the actor, up to its reach, and act
        // on the first switch or use-activated mover; a blocking cell ends the
        // search with a failed use.
        // ------------------------------------------------------------------

        private void Use(Shooter98Actor a)
        {
            // Walks cells along the facing direction with a grid traversal. tMaxX and tMaxZ are
            // the distances to the next cell boundary on each axis, and tDX and tDZ are the
            // distance per whole cell.
            float dx=(float)Math.Sin(a.Yaw),dz=(float)Math.Cos(a.Yaw);
            // Reach is measured from the body's centre, so it adds the radius to UseRange.
            float maxDist=a.Radius+Config.UseRange;
            float cell=Level.CellSize;
            int cx0=(int)Math.Floor(a.X/cell),cz0=(int)Math.Floor(a.Z/cell);
            int stepX=dx>0f?1:-1,stepZ=dz>0f?1:-1;
            float tMaxX=Math.Abs(dx)<1e-9f ? float.PositiveInfinity
                             : ((stepX>0 ? (cx0+1)*cell : cx0*cell)-a.X)/dx;
            float tMaxZ=Math.Abs(dz)<1e-9f ? float.PositiveInfinity
                             : ((stepZ>0 ? (cz0+1)*cell : cz0*cell)-a.Z)/dz;
            float tDX=Math.Abs(dx)<1e-9f ? float.PositiveInfinity : cell/Math.Abs(dx);
            float tDZ=Math.Abs(dz)<1e-9f ? float.PositiveInfinity : cell/Math.Abs(dz);
            // The first iteration already steps into the next cell, so the actor's own cell is
            // never tested. At most 64 cells are visited.
            for (int steps=0;steps<64;steps++)
            {
                float t;
                if (tMaxX<tMaxZ) { t=tMaxX;tMaxX+=tDX;cx0+=stepX; }
                else { t=tMaxZ;tMaxZ+=tDZ;cz0+=stepZ; }
                // The search stops quietly, without a UseFail event, once the next boundary is
                // beyond reach.
                if (t>maxDist) return;
                float eyeX=a.X+dx*t,eyeZ=a.Z+dz*t;
                if (Level.InBounds(cx0,cz0))
                {
                    int ci=cz0*Level.Width+cx0;
                    // A switch in a cell wins over a mover in the same cell.
                    if (cellSwitch[ci]>=0)
                    { UseSwitch(Switches[cellSwitch[ci]],a);return; }
                    if (cellMover[ci]>=0 && Movers[cellMover[ci]].UseActivated)
                    {
                        // A locked mover needs every key in its mask.
                        Shooter98Mover dm=Movers[cellMover[ci]];
                        // A mover needs every key in its mask. Locked reports the missing bits at
                        // the point along the ray.
                        int missing=dm.KeyMask&~a.Keys;
                        if (missing!=0) { Events.Push(Shooter98EventKind.Locked,
                            a.Index,dm.Index,missing,eyeX,a.Y+a.EyeHeight,eyeZ);return; }
                        Activate(dm,a.Index);
                        return;
                    }
                }
                // A cell that blocks movement ends the search with UseFail. BlocksAt treats an
                // off-map cell as blocking.
                if (BlocksAt(cx0,cz0,a,a.Y))
                {
                    Events.Push(Shooter98EventKind.UseFail,a.Index,-1,0,
                                eyeX,a.Y+a.EyeHeight,eyeZ);
                    return;
                }
            }
        }

        private void UseSwitch(Shooter98Switch sw,Shooter98Actor a)
        {
            int ci=sw.Cell;
            // Turns the cell index back into the world centre of the cell, for event positions.
            float wx=(ci%Level.Width+0.5f)*Level.CellSize;
            float wz=(ci/Level.Width+0.5f)*Level.CellSize;
            // A spent one-shot switch or one still cooling down pushes UseFail with Arg 1 and runs
            // nothing.
            if (sw.Once && sw.Used || sw.Cooldown>0)
            {
                Events.Push(Shooter98EventKind.UseFail,a.Index,sw.Index,1,
                            wx,a.Y+a.EyeHeight,wz);
                return;
            }
            int missing=sw.KeyMask & ~a.Keys;
            if (missing!=0)
            {
                Events.Push(Shooter98EventKind.Locked,a.Index,sw.Index,missing,
                            wx,a.Y+a.EyeHeight,wz);
                return;
            }
            // Used is set on every successful press. Only Once switches are blocked by it later,
            // while repeatable ones wait out RepeatTicks.
            sw.Used=true;
            sw.Cooldown=sw.Once ? 0 : sw.RepeatTicks;
            Events.Push(Shooter98EventKind.Switch,a.Index,sw.Index,0,
                        wx,a.Y+a.EyeHeight,wz);
            // A runs before B, both credited to the pressing actor.
            RunAction(sw.A,a.Index);
            RunAction(sw.B,a.Index);
        }

        private void StepTriggers()
        {
            float cell=Level.CellSize;
            for (int ti=0;ti<Triggers.Length;ti++)
            {
                Shooter98Trigger t=Triggers[ti];
                for (int ai=0;ai<Actors.Length;ai++)
                {
                    Shooter98Actor a=Actors[ai];
                    // Players always count. Other actors count only when they carry FlagTriggers
                    // and the trigger is not PlayersOnly. A dead actor is never inside.
                    bool eligible=a.Alive && (a.Has(Shooter98Actor.FlagPlayer) || (!t.PlayersOnly && a.Has(Shooter98Actor.FlagTriggers)));
                    // Membership is decided by the cell under the actor's centre, not by its
                    // circle.
                    int cx=(int)Math.Floor(a.X/cell);
                    int cz=(int)Math.Floor(a.Z/cell);
                    bool inside= eligible
                              && cx>=t.X0 && cx<=t.X1 && cz>=t.Z0 && cz<=t.Z1;
                    // Slot ai maps to bit ai&63 of word ai>>6. The bit is updated every tick, even
                    // when nothing fires.
                    ulong bit=1UL<<(ai & 63);
                    ulong was=t.Inside[ai>>6];
                    if (inside) t.Inside[ai>>6]|=bit;
                    else t.Inside[ai>>6]&=~bit;
                    // A trigger fires only on the tick an actor enters. Staying inside does
                    // nothing, and leaving then coming back fires again unless the trigger is
                    // Once.
                    if (!(inside && (was&bit)==0)) continue;
                    if (t.Once && t.Fired) continue;
                    t.Fired=true;t.FireCount++;
                    Events.Push(Shooter98EventKind.Trigger,ai,t.Index,0,
                                a.X,a.Y,a.Z);
                    RunAction(t.A,ai);
                    RunAction(t.B,ai);
                }
            }
        }
    }
}
