/*
 * Handles weapons and everything that travels along a ray. StepWeapon picks the weapon and checks
 * ammo and cooldown. Fire then takes one auto-aim slope and shoots each pellet either as a hitscan
 * or as a projectile. TraceGrid walks grid cells along a sloped ray against floors, ceilings,
 * Solid cells and open sky. Hitscan, AutoAim, SegmentClear, LineOfSight, projectile steps and
 * FindRoom all use it. StepProjectiles moves each projectile by one tick's segment, tests it
 * against cells and actors, and ends it with Explode, which does direct and splash damage, or
 * Gone, which does none.
 */
using System;
namespace InternetCafeIdle
{
    public sealed partial class Shooter98Sim
    {
        // ------------------------------------------------------------------
        // Weapons. Firing consumes ammo and cooldown; hitscan traces until a wall,
        // solid cell or actor; projectiles integrate along the traced slope and
        // are stepped after actors move.
        // ------------------------------------------------------------------

        private void StepWeapon(Shooter98Actor a, byte pressed)
        {
            // The cooldown counts down once per tick, whether or not anything fires.
            if (a.Cooldown > 0) a.Cooldown--;
            int want = a.Input.WeaponSelect;
            // A requested weapon is taken only if it is defined, owned, representable in the
            // 32-bit owned mask and not already selected. Selecting it raises the cooldown, so a
            // switch and a shot cannot happen in the same tick.
            if (want >= 0 && want!=a.Weapon && want < Weapons.Length && Weapons[want]!=null
                && want < 32 && (a.WeaponsOwned & (1 << want)) != 0)
                SelectWeapon(a, want);
            byte buttons=a.Input.Buttons;
            bool primary=(buttons&Shooter98SimInput.Fire)!=0;
            bool secondary=(buttons&Shooter98SimInput.Alt)!=0;
            // Firing follows the held buttons, so holding Fire repeats every time the cooldown
            // runs out.
            if (!primary && !secondary || a.Cooldown>0
                || a.Weapon<0 || a.Weapon >= Weapons.Length || Weapons[a.Weapon]==null) return;
            int wpn=a.Weapon;
            // Alt fires only while Fire is not held, and it uses the current weapon's AltWeapon
            // definition. A missing alt does nothing.
            if (!primary)
            {
                wpn=Weapons[wpn].AltWeapon;
                if (wpn<0 || wpn >= Weapons.Length || Weapons[wpn]==null) return;
            }
            Shooter98WeaponDef def=Weapons[wpn];
            // An AmmoType below zero means the weapon uses no ammo.
            if (def.AmmoType>=0 && a.Ammo[def.AmmoType] < def.AmmoPerShot)
            {
                // Press-edge only: a held trigger with a dry magazine must not spam.
                if ((pressed & (Shooter98SimInput.Fire|Shooter98SimInput.Alt))!=0)
                    Events.Push(Shooter98EventKind.NoAmmo, a.Index,-1, wpn,
                        a.X, a.Y + a.EyeHeight, a.Z);
                return;
            }
            // Ammo and cooldown come from the definition actually fired, so alt fire can cost and
            // wait differently.
            if (def.AmmoType >= 0) a.Ammo[def.AmmoType] -= def.AmmoPerShot;
            a.Cooldown = def.CooldownTicks;
            Fire(a, def, wpn);
        }

        /// <summary>Switching weapons is never free: the cooldown is raised to the
        /// configured switch delay.</summary>
        public void SelectWeapon(Shooter98Actor a, int weapon)
        {
            // Ownership is not checked here; StepWeapon and GivePickup check it before calling.
            a.Weapon = weapon;
            a.Cooldown = Math.Max(a.Cooldown, Config.WeaponSwitchTicks);
            Events.Push(Shooter98EventKind.WeaponSwitch, a.Index,-1, weapon, a.X, a.Y, a.Z);
        }

        private void Fire(Shooter98Actor a, Shooter98WeaponDef def, int w)
        {
            // Shots start at eye height on the actor's centre.
            float ox = a.X, oy = a.Y + a.EyeHeight, oz = a.Z;
            float sy = (float)Math.Sin(a.Yaw), cy = (float)Math.Cos(a.Yaw);
            // One auto-aim slope per trigger pull, shared by every pellet.
            float aim = AutoAim(a, ox, oy, oz, sy, cy, def.Range);
            Events.Push(Shooter98EventKind.Fire, a.Index,-1, w, ox, oy, oz);
            // A weapon with 0 pellets still fires one.
            int pellets = Math.Max(1, def.Pellets);
            for (int p=0;p<pellets;p++)
            {
                float spin = a.Yaw;
                // Each pellet gets its own heading: the yaw plus a random offset scaled by Spread.
                // The damage roll is also per pellet.
                if (def.Spread > 0f) spin += def.Spread * Rng.NextSigned();
                int dmg = def.Damage
                        + (def.DamageRandom>0 ? Rng.Next(def.DamageRandom + 1) : 0);
                float dx = (float)Math.Sin(spin), dz = (float)Math.Cos(spin);
                // Projectile weapons fill projectile slots; the others resolve at once.
                if (def.Projectile)
                    SpawnProjectile(a.Index, w, ox, oy, oz, dx, dz, aim, dmg);
                else
                    Hitscan(a, def, w, ox, oy, oz, dx, dz, aim, dmg);
            }
        }

        /// <summary>The steepest vertical slope auto-aim will choose.</summary>
        public const float MaxAimSlope=1f;

        /// <summary>
        /// Only actors crossed by the horizontal ray along the exact yaw are considered, not along
        /// pellet headings. Of those, the nearest shootable non-teammate within range whose line is
        /// clear wins. Returns 0 when there is none.
        /// </summary>
        private float AutoAim(Shooter98Actor a, float ox, float oy, float oz,
                              float sy, float cy, float range)
        {
            float bestT = float.PositiveInfinity, bestSlope = 0f;
            for (int i = 0; i < Actors.Length; i++)
            {
                Shooter98Actor t = Actors[i];
                if (t == a || !t.Alive || !t.Has(Shooter98Actor.FlagShootable)
                    || t.Team == a.Team) continue;
                if (!RayCircle(ox, oz, sy, cy, t.X, t.Z, t.Radius,
                               out float tIn, out float tOut)) continue;
                if (tIn > range || tIn >= bestT) continue;
                // The forward distance to the target's centre, never below the entry distance or 5
                // cm, so the slope cannot blow up at close range.
                float distance = Math.Max((t.X - ox) * sy + (t.Z - oz) * cy,
                                          Math.Max(tIn, 0.05f));
                // Aims at the target's mid-height, limited to ±MaxAimSlope. Example: mid-height 2
                // m above the eye at 10 m gives slope 0.2.
                float slope    = Math.Max(-MaxAimSlope, Math.Min(MaxAimSlope,
                    (t.Y + t.Height*0.5f - oy) / distance));
                float tipY = oy + slope*tIn, tailY = oy + slope*Math.Min(tOut, range);
                // A clamped slope can pass over or under the target. It only counts if the aimed
                // line is within the body's height somewhere between entry and exit.
                if (Math.Max(tipY,tailY) < t.Y || Math.Min(tipY,tailY) > t.Y+t.Height) continue;
                // The grid must be clear up to the entry point, so targets behind walls are not
                // aimed at.
                if (TraceGrid(ox,oy,oz,sy,cy,slope,tIn,out _,out _)!=Shooter98TraceHit.None) continue;
                bestT = tIn; bestSlope = slope;
            }
            return bestSlope;
        }

        private void Hitscan(Shooter98Actor a, Shooter98WeaponDef def, int w,
                             float ox, float oy, float oz, float dx,float dz,float slope, int dmg)
        {
            // The wall trace runs first, and its distance limits the actor test, so a body behind
            // a wall cannot be hit.
            Shooter98TraceHit trace = TraceGrid(ox, oy, oz, dx, dz, slope, def.Range,
                                                out float wallT, out int wallCell);
            float hitT; int hit = RayActor(a.Index, ox, oy, oz, dx, dz, slope,
                                           wallT, 0f, out hitT);
            if (hit >= 0)
            {
                Shooter98Actor b = Actors[hit];
                Events.Push(Shooter98EventKind.HitActor, a.Index, hit, w,
                    ox + dx * hitT, oy + slope * hitT, oz + dz * hitT);
                Damage(b,dmg,a.Index);
                // Knockback is applied along the shot heading and grows with damage. Example:
                // Knockback 0.05 and 20 damage add 1 m/s.
                b.KnockX += dx * def.Knockback * dmg;
                b.KnockZ += dz * def.Knockback * dmg;
                return;
            }
            // Missing into open air or sky produces no impact event. A wall event carries the
            // surface kind in its Other field.
            if (trace == Shooter98TraceHit.None || trace == Shooter98TraceHit.Sky) return;
            Events.Push(Shooter98EventKind.HitWall, a.Index,
                (int)trace, w, ox + dx * wallT, oy + slope*wallT, oz + dz * wallT);
        }

        /// <summary>
        /// Intersects a ray with a circle, with the direction taken as unit length. Example: origin
        /// (0,0), direction (0,1) and a circle of radius 1 at (0,5) give b=-5, c=24, disc=1, so
        /// tIn=4 and tOut=6. A circle wholly behind the origin is a miss, and an origin inside
        /// gives tIn 0.
        /// </summary>
        private static bool RayCircle(float ox,float oz,float dx,float dz,float cx,float cz,
                                       float r,out float tIn,out float tOut)
        {
            float fx=ox-cx, fz=oz-cz;
            float b=fx*dx+fz*dz;
            float c=fx*fx+fz*fz-r*r;
            float disc=b*b-c;
            tIn=tOut=0f;
            if (disc<0f) return false;
            float sq=(float)Math.Sqrt(disc);
            tOut=-b+sq;
            if (tOut<0f) return false;
            tIn=Math.Max(0f,-b-sq);
            return true;
        }

        /// <summary>Nearest living damageable actor along a bounded ray,
        /// or -1. Hitscan and projectiles both use this.</summary>
        public int RayActor(int ignore, float ox,float oy,float oz,float dx,float dz,
                            float slope,float maxT,float grow,out float tHit)
        {
            // tHit starts at maxT, so only actors entered within maxT can be hit. On equal entry
            // distance the lower index keeps the hit.
            int best=-1; tHit=maxT;
            for (int i=0;i<Actors.Length;i++)
            {
                Shooter98Actor t=Actors[i];
                // grow makes the test circle wider and the height span larger; projectiles pass
                // their radius here.
                if (i==ignore || !t.Alive || !t.Has(Shooter98Actor.FlagShootable)) continue;
                if (!RayCircle(ox,oz,dx,dz,t.X,t.Z,t.Radius+grow,out float tIn,out float tOut)) continue;
                if (tIn > tHit) continue;
                if (best>=0 && tIn==tHit) continue;
                // The height check uses the stretch of ray between entry and exit, cut at maxT.
                float tipLimit=Math.Min(tOut,maxT);
                float tipY=oy+slope*tIn, tailY=oy+slope*tipLimit;
                // The ray's height span runs from entry to exit in either
                // direction, so never assume y and t increase together.
                if (Math.Max(tipY,tailY)<t.Y-grow || Math.Min(tipY,tailY)>t.Y+t.Height+grow)
                    continue;
                best=i;tHit=tIn;
            }
            return best;
        }

        /// <summary>Walks grid cells along a ray that climbs <paramref name="slope"/>
        /// metres per metre, against the floor and ceiling of each cell crossed.
        /// Solid cells stop it. A ray that rises above the ceilings through Sky
        /// cells and leaves the map, or keeps climbing at its range, reports Sky.</summary>
        public Shooter98TraceHit TraceGrid(float ox,float oy,float oz,float dx,float dz,
                                            float slope,float maxDist,
                                            out float dist,out int cell)
        {
            Shooter98Level L = Level;
            float cell0 = L.CellSize;
            // An origin off the map reports Wall at distance 0.
            int cx = (int)Math.Floor(ox / cell0), cz = (int)Math.Floor(oz / cell0);
            dist = 0f; cell = -1;
            if (!L.InBounds(cx, cz)) return Shooter98TraceHit.Wall;
            int c = cz * L.Width + cx;
            cell = c;
            bool inSky = false;
            // Distance at which the ray rose above the ceilings.
            float skyCross = 0f;
            // cell always ends as the last cell entered, and dist ends as the distance of the
            // stop.
            int startFlags = L.Flags[c];
            // Inside a Solid cell only the air above its top is open.
            if ((startFlags & Shooter98CellFlags.Solid) != 0)
            {
                // Starting inside a Solid cell is open only above its facade top, where the ray is
                // treated as already above the ceilings.
                if (oy < FacadeTop(c)) return Shooter98TraceHit.Wall;
                inSky = true;
            }
            else
            {
                // An origin below its floor or above a non-sky ceiling, but still under the facade
                // top, is stopped at once.
                if (oy < L.Floor[c]) return Shooter98TraceHit.Floor;
                if (oy > L.Ceiling[c])
                {
                    if ((startFlags & Shooter98CellFlags.Sky) == 0 && oy < FacadeTop(c))
                        return Shooter98TraceHit.Ceiling;
                    inSky = true;    // start above a Sky shell: open air
                }
            }
            // A grid traversal like Use's. An axis with almost no movement never crosses a
            // boundary.
            int stepX = dx > 0f ? 1 : -1, stepZ = dz > 0f ? 1 : -1;
            bool sx = Math.Abs(dx) < 1e-9f, sz = Math.Abs(dz) < 1e-9f;
            float tMaxX = sx ? float.PositiveInfinity
                             : ((stepX > 0 ? (cx + 1) * cell0 : cx * cell0) - ox) / dx;
            float tMaxZ = sz ? float.PositiveInfinity
                             : ((stepZ > 0 ? (cz + 1) * cell0 : cz * cell0) - oz) / dz;
            float tDX = sx ? float.PositiveInfinity : cell0 / Math.Abs(dx);
            float tDZ = sz ? float.PositiveInfinity : cell0 / Math.Abs(dz);
            float tPrev = 0f;
            // A straight line cannot cross more than about Width+Depth cells, so the guard bounds
            // the loop without cutting a real path short.
            int guard = L.Width + L.Depth + 4;
            while (guard-- > 0)
            {
                float tNext = Math.Min(tMaxX, tMaxZ);
                float tEnd = Math.Min(tNext, maxDist);
                // A Sky cell that is not Solid: open above its ceiling.
                bool openSky=(L.Flags[c]&(Shooter98CellFlags.Solid
                    |Shooter98CellFlags.Sky))==Shooter98CellFlags.Sky;
                // Above the ceilings and heading down: over an open Sky cell the ray drops back
                // inside once it passes below the ceiling within this segment. Anywhere else,
                // reaching the facade top is a hit reported as Floor.
                if (inSky && slope<0f)
                {
                    // Descending above the ceilings: back under an open Sky
                    // cell's ceiling, or onto the top of anything else.
                    if (openSky) inSky=(L.Ceiling[c]-oy)/slope>tEnd;
                    else
                    {
                        float zTop=(FacadeTop(c)-oy)/slope;
                        if (zTop<=tEnd)
                        {
                            dist=Math.Max(zTop,tPrev);
                            return Shooter98TraceHit.Floor;
                        }
                    }
                }
                // Inside a cell, the distance to the floor plane is (floor − oy)/slope. Example:
                // oy 1.5, floor 0 and slope −0.25 give 6. The hit is reported only if that
                // distance falls inside the current segment, and never earlier than where the
                // segment started.
                if (!inSky && slope < 0f)
                {
                    // Descending: hits the floor of the current cell.
                    float zF = (L.Floor[c] - oy) / slope;
                    if (zF <= tEnd)
                    {
                        dist = Math.Max(zF, tPrev); return Shooter98TraceHit.Floor;
                    }
                }
                else if (!inSky && slope > 0f)
                {
                    // Rising rays meet the ceiling plane the same way. An open Sky cell lets them
                    // out into the above-ceiling state, and skyCross records where they left.
                    float zC = (L.Ceiling[c] - oy) / slope;
                    if (zC <= tEnd)
                    {
                        // An open Sky cell lets a rising ray out above its
                        // ceiling; any other ceiling stops it.
                        if (!openSky)
                        { dist = Math.Max(zC, tPrev); return Shooter98TraceHit.Ceiling; }
                        inSky = true; skyCross = Math.Max(zC, tPrev);
                    }
                }
                // The range ends in this cell. An above-ceiling ray that Escapes reports Sky at
                // the point it left the ceilings; any other ray reports None at full range.
                if (tNext >= maxDist)
                {
                    dist = maxDist;
                    if (inSky && Escapes(oy, slope, c, cx, cz,
                                         tMaxX, tMaxZ, tDX, tDZ, stepX, stepZ))
                    { dist = skyCross; return Shooter98TraceHit.Sky; }
                    return Shooter98TraceHit.None;
                }
                if (tMaxX < tMaxZ) { cx += stepX; tMaxX += tDX; }
                else { cz += stepZ; tMaxZ += tDZ; }
                dist = tNext;
                // Leaving the map is Sky for an above-ceiling ray and Wall for everything else.
                if (!L.InBounds(cx, cz))
                {
                    if (inSky) { dist = skyCross; return Shooter98TraceHit.Sky; }
                    return Shooter98TraceHit.Wall;
                }
                // The ray's height where it enters the new cell.
                float level = oy + slope * tNext;
                int prev = c;
                c = cz * L.Width + cx;
                cell = c;
                if (inSky)
                {
                    // Above the ceilings, the crossing either stays in open air, drops back into
                    // an open Sky cell, or is blocked.
                    int cross = AboveSkyCross(prev, c, level);
                    if (cross < 0) return Shooter98TraceHit.Wall;
                    inSky = cross > 0;
                }
                else
                {
                    // Entering a Solid cell, or a cell whose floor is above the
                    // ray, is a wall.
                    if ((L.Flags[c] & Shooter98CellFlags.Solid) != 0
                        || level < L.Floor[c])
                        return Shooter98TraceHit.Wall;
                    // Passing over a ceiling is open only when both cells are Sky. Otherwise the
                    // raised ceiling acts as a wall.
                    if (level > L.Ceiling[c])
                    {
                        // Passing above a ceiling is only open air between two
                        // Sky cells.
                        if ((L.Flags[c] & L.Flags[prev] & Shooter98CellFlags.Sky) == 0)
                            return Shooter98TraceHit.Wall;
                        inSky = true;
                        skyCross = tNext;
                    }
                }
                tPrev = tNext;
            }
            // Reached only when the guard runs out; this counts as a clear path.
            dist = maxDist;
            return Shooter98TraceHit.None;
        }

        /// <summary>A ray above the ceilings crossing from prev into c at height y:
        /// 1 while it stays in open air, 0 when it is back under c's open sky,
        /// -1 when it is blocked.</summary>
        private int AboveSkyCross(int prev, int c, float y)
        {
            Shooter98Level L = Level;
            // Any non-sky or Solid cell must be cleared at its facade top, and so must the
            // previous ceiling when coming from open sky. An open Sky cell allows passing above
            // its ceiling, or dropping into it from open sky above its floor.
            bool prevSky = (L.Flags[prev] & (Shooter98CellFlags.Solid | Shooter98CellFlags.Sky))
                           == Shooter98CellFlags.Sky;
            if ((L.Flags[c] & (Shooter98CellFlags.Solid | Shooter98CellFlags.Sky))
                != Shooter98CellFlags.Sky)
            {
                float under = prevSky ? Math.Max(FacadeTop(c), L.Ceiling[prev])
                                      : FacadeTop(c);
                return y >= under ? 1 : -1;
            }
            if (y > L.Ceiling[c]) return 1;
            return prevSky && y >= L.Floor[c] ? 0 : -1;
        }

        private float FacadeTop(int c)
        {
            // With a Top array the facade height is read per cell. Without one, a Solid cell can
            // never be passed over.
            if (Level.Top != null) return Level.Top[c];
            return (Level.Flags[c] & Shooter98CellFlags.Solid) == 0
                ? Level.Ceiling[c] : float.PositiveInfinity;
        }

        /// <summary>Whether a ray that reached its range above the ceilings keeps
        /// climbing out of the map through open air. A descending ray never does.</summary>
        private bool Escapes(float oy, float slope, int c, int cx, int cz,
                             float tMaxX, float tMaxZ, float tDX, float tDZ,
                             int stepX, int stepZ)
        {
            // Follows the same grid traversal past the range, rising at the same slope. Reaching
            // the map edge in open air counts as escaping. Any crossing that is blocked or drops
            // back under a ceiling does not. Running out of the guard also counts as escaping.
            if (slope < 0f) return false;
            Shooter98Level L = Level;
            int guard = L.Width + L.Depth + 4;
            while (guard-- > 0)
            {
                float t;
                if (tMaxX < tMaxZ) { t = tMaxX; cx += stepX; tMaxX += tDX; }
                else { t = tMaxZ; cz += stepZ; tMaxZ += tDZ; }
                if (!L.InBounds(cx, cz)) return true;
                int c2 = cz * L.Width + cx;
                if (AboveSkyCross(c, c2, oy + slope * t) <= 0) return false;
                c = c2;
            }
            return true;
        }

        /// <summary>Line of sight between two 3D points: clear when a grid trace
        /// from (x0,y0,z0) to (x1,y1,z1) hits nothing. Where the two points share
        /// a spot the test is containment in that cell.</summary>
        public bool SegmentClear(float x0,float y0,float z0,float x1,float y1,float z1)
        {
            // The ray uses the normalised horizontal direction and a slope of rise over horizontal
            // distance. Example: (0,1,0) to (3,2,4) gives dist 5, direction (0.6,0.8) and slope
            // 0.2.
            float dx=x1-x0,dz=z1-z0;
            float dist=(float)Math.Sqrt(dx*dx+dz*dz);
            // For points in the same column, the test is whether both heights lie within that one
            // non-Solid cell's floor and ceiling.
            if (dist<Eps)
            {
                int ci=Level.CellIndexAt(x0,z0);
                return ci>=0 && (Level.Flags[ci]&Shooter98CellFlags.Solid)==0
                    && Math.Min(y0,y1)>=Level.Floor[ci]
                    && Math.Max(y0,y1)<=Level.Ceiling[ci];
            }
            float blocked;
            int cell;
            // Only None counts as clear; Sky is a blocked result here.
            return TraceGrid(x0,y0,z0,dx/dist,dz/dist,(y1-y0)/dist,dist,
                out blocked,out cell)==Shooter98TraceHit.None;
        }

        /// <summary>Line of sight between two actors, from a's eye to b's eye or
        /// to b's mid-body.</summary>
        public bool LineOfSight(Shooter98Actor a,Shooter98Actor b)
        {
            // Either target height being visible is enough. The test runs from a's eye only, so
            // LineOfSight(a,b) and LineOfSight(b,a) can differ.
            float ay=a.Y+a.EyeHeight;
            return SegmentClear(a.X,ay,a.Z,b.X,b.Y+b.EyeHeight,b.Z)
                || SegmentClear(a.X,ay,a.Z,b.X,b.Y+b.Height*0.5f,b.Z);
        }

        // ------------------------------------------------------------------
        // Projectiles.
        // ------------------------------------------------------------------

        private void SpawnProjectile(int owner,int w,float ox,float oy,float oz,
                                      float dx,float dz,float slope,int dmg)
        {
            // Takes the first free slot.
            Shooter98WeaponDef def=Weapons[w];
            for (int i=0;i<Projectiles.Length;i++)
            {
                if (Projectiles[i].Active) continue;
                // Scale so the 3D speed, not the horizontal one, is the weapon's
                // projectile speed.
                float speed3=def.ProjectileSpeed/(float)Math.Sqrt(1f+slope*slope);
                ref Shooter98Projectile p=ref Projectiles[i];
                p.Active=true;p.Owner=owner;p.Weapon=w;p.Damage=dmg;p.Life=def.ProjectileLifeTicks;
                p.X=ox;p.Y=oy;p.Z=oz;p.VX=dx*speed3;p.VZ=dz*speed3;p.VY=slope*speed3;
                return;
            }
            // With no free slot the shot ends at once with ProjectileGone, after its ammo and
            // cooldown were already spent.
            Events.Push(Shooter98EventKind.ProjectileGone, owner,-1, w, ox,oy,oz);
        }

        private void StepProjectiles()
        {
            // dt is one tick's length in seconds.
            const float dt=1f/Shooter98SimConfig.TickRate;
            for (int i=0;i<Projectiles.Length;i++)
            {
                if (!Projectiles[i].Active) continue;
                ref Shooter98Projectile p=ref Projectiles[i];
                Shooter98WeaponDef def=Weapons[p.Weapon];
                // A projectile left inside a floor or a closed ceiling, for example one a mover
                // has swept over, explodes there before it moves.
                int ci=Level.CellIndexAt(p.X,p.Z);
                if (ci>=0 && (Level.Flags[ci]&Shooter98CellFlags.Solid)==0)
                {
                    // A projectile below its cell's floor, or inside the ceiling of
                    // a cell with no open sky, explodes on that surface.
                    if (p.Y<Level.Floor[ci])
                    { Explode(ref p,p.X,Level.Floor[ci]+0.02f,p.Z,-1);continue; }
                    if (p.Y>Level.Ceiling[ci] && (Level.Flags[ci]&Shooter98CellFlags.Sky)==0
                        && p.Y<FacadeTop(ci))
                    {
                        Explode(ref p,p.X,Math.Max(Level.Floor[ci],
                            Level.Ceiling[ci]-0.02f),p.Z,-1);continue;
                    }
                }
                // Gravity is applied before the move, so the first step already curves.
                p.VY-=def.ProjectileGravity*dt;
                float mx=p.VX*dt, my=p.VY*dt, mz=p.VZ*dt;
                float dist=(float)Math.Sqrt(mx*mx+mz*mz);
                // With no horizontal motion, TraceGrid cannot be used. The column's floor and
                // ceiling are tested directly, and a Sky ceiling lets the projectile leave without
                // exploding.
                if (dist<=0.000001f)
                {
                    // Straight vertical travel stays in one column: test its floor
                    // and ceiling directly.
                    int col=Level.CellIndexAt(p.X,p.Z);
                    float y=p.Y+my;
                    if (col<0 || y<=Level.Floor[col])
                        Explode(ref p,p.X,col<0 ? p.Y:Level.Floor[col]+0.02f,p.Z,-1);
                    else if (y>=Level.Ceiling[col])
                    {
                        if ((Level.Flags[col]&Shooter98CellFlags.Sky)!=0) Gone(ref p);
                        else Explode(ref p,p.X,Level.Ceiling[col]-0.02f,p.Z,-1);
                    }
                    else { p.Y=y; Age(ref p); }
                    continue;
                }
                // The direction is divided by the horizontal distance, so nx and nz are a unit
                // vector and ny is the slope, as TraceGrid expects.
                float nx=mx/dist, ny=my/dist, nz=mz/dist;
                Shooter98TraceHit wall = TraceGrid(p.X, p.Y, p.Z, nx,nz,ny,dist,
                                                   out float wallT, out _);
                // Only actors before the wall hit count. The owner is skipped and the test uses
                // the projectile's radius.
                int hit=RayActor(p.Owner,p.X,p.Y,p.Z,nx,nz,ny,wallT,def.ProjectileRadius,out float hitT);
                if (hit>=0)
                    { Explode(ref p,p.X+nx*hitT,p.Y+ny*hitT,p.Z+nz*hitT,hit); continue; }
                // Passing out through the sky removes the projectile without damage.
                if (wall == Shooter98TraceHit.Sky) { Gone(ref p); continue; }
                if (wall != Shooter98TraceHit.None)
                {
                    // Stop two centimetres short of the surface that was hit.
                    float at=Math.Max(0f, wallT - 0.02f);
                    float y=p.Y+ny*at;
                    if (wall == Shooter98TraceHit.Floor) y+=0.02f;
                    else if (wall == Shooter98TraceHit.Ceiling) y-=0.02f;
                    Explode(ref p, p.X+nx*at, y, p.Z+nz*at, -1); continue;
                }
                // Lifetime falls only on free moves; hitting something ends the projectile at
                // once.
                p.X+=mx; p.Y+=my; p.Z+=mz;
                Age(ref p);
            }
        }

        private void Age(ref Shooter98Projectile p)
        {
            // Life counts moves, so a projectile with ProjectileLifeTicks N makes at most N free
            // moves.
            if (--p.Life <= 0) Gone(ref p);
        }

        private void Gone(ref Shooter98Projectile p)
        {
            // Removes the projectile without damage or splash.
            p.Active = false;
            Events.Push(Shooter98EventKind.ProjectileGone, p.Owner,-1, p.Weapon, p.X, p.Y, p.Z);
        }

        private void Explode(ref Shooter98Projectile p,float x,float y,float z,int direct)
        {
            p.Active = false;
            Shooter98WeaponDef def=Weapons[p.Weapon];
            // The Explode event carries the direct target in Other, or -1.
            Events.Push(Shooter98EventKind.Explode, p.Owner,direct, p.Weapon, x, y, z);
            if (direct>=0)
            {
                Shooter98Actor b=Actors[direct];
                // Direct-hit knockback follows the horizontal flight direction and grows with
                // damage. A projectile falling straight down pushes nothing.
                float sp=(float)Math.Sqrt(p.VX*p.VX+p.VZ*p.VZ);
                Damage(b,p.Damage,p.Owner);
                if (sp>Eps)
                { b.KnockX+=p.VX/sp*def.Knockback*p.Damage; b.KnockZ+=p.VZ/sp*def.Knockback*p.Damage; }
            }
            // Splash skips the direct target, so one explosion never damages it twice.
            if (def.SplashDamage>0 && def.SplashRadius>0f)
                Splash(x,y,z,def,p.Owner,direct);
        }

        /// <summary>
        /// Deals falloff damage to every living shootable actor within SplashRadius of the point,
        /// measured to the nearest point of the actor's upright cylinder. The owner is included
        /// only when SelfSplash is set. The blast point must also have a clear line to the actor's
        /// mid-body.
        /// </summary>
        public void Splash(float x,float y,float z,Shooter98WeaponDef def,int owner,int exclude)
        {
            float r=def.SplashRadius;
            for (int i=0;i<Actors.Length;i++)
            {
                Shooter98Actor t=Actors[i];
                if (i==exclude || !t.Alive || !t.Has(Shooter98Actor.FlagShootable)) continue;
                if (i==owner && !def.SelfSplash) continue;
                float dx=t.X-x,dz=t.Z-z;
                float d=(float)Math.Sqrt(dx*dx+dz*dz);
                float horizontal=Math.Max(0f,d-t.Radius);
                // Vertical gap to the cylinder: 0 when the point lies within its height.
                float vertical=y<t.Y ? t.Y-y : y>t.Y+t.Height ? y-(t.Y+t.Height) : 0f;
                float distance=(float)Math.Sqrt(horizontal*horizontal
                                                +vertical*vertical);
                if (distance>=r) continue;
                // Linear falloff, cut toward zero. Example: SplashDamage 100, radius 4 and
                // distance 1 give 75. Near the edge this can round to 0, and such an actor is
                // skipped.
                int di=(int)(def.SplashDamage*(r-distance)/r);
                if (di<=0) continue;
                if (!SegmentClear(x,y,z,t.X,t.Y+t.Height*0.5f,t.Z)) continue;
                Damage(t,di,owner);
                // The push is outward from the blast and horizontal, with size Knockback times
                // damage. An actor centred exactly on the point gets none.
                if (d>Eps)
                { float kk=def.Knockback*di/d; t.KnockX+=dx*kk; t.KnockZ+=dz*kk; }
            }
        }
    }
}
