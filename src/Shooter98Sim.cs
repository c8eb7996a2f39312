/*
 * Runs a fixed-tick world of actors, projectiles and pickups over a grid level, one tick per call
 * to Step. Step runs the work in a fixed order: AI bookkeeping, clearing the event queue, movers,
 * switch cooldowns, the think hook, actor movement with use and weapons, projectiles, triggers,
 * pickups, and finally republishing changed cells to the level. Actor, projectile and pickup
 * storage is sized once from the config and reused by slot, while movers, switches and triggers
 * grow as content is added. Damage feeds Die, Die feeds counters and mission state, and counters
 * feed goal flags that the Exit action checks. StateHash folds every field listed in it into one
 * 64-bit value.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>The headless simulation: no Unity types, no clock, no drawing.</summary>
    public sealed partial class Shooter98Sim
    {
        public readonly Shooter98Level       Level;
        public readonly Shooter98SimConfig   Config;
        public           Shooter98Rng        Rng;
        /// <summary>
        /// Incremented at the start of each Step, so the first stepped tick is 1; Damage and
        /// mission endings record this value.
        /// </summary>
        public           int                 Tick;
        /// <summary>
        /// One object per slot, created in the constructor and never replaced; SpawnActor and
        /// RemoveActor only reuse these instances, and the slot position is the actor's Index.
        /// </summary>
        public readonly Shooter98Actor[]     Actors;
        /// <summary>
        /// Entries are edited in place through ref and marked free by clearing Active;
        /// SpawnProjectile takes the first free one.
        /// </summary>
        public readonly Shooter98Projectile[] Projectiles;
        /// <summary>
        /// Same slot scheme as projectiles: AddPickup claims the first inactive entry and a taken
        /// pickup is released by clearing Active.
        /// </summary>
        public readonly Shooter98Pickup[]    Pickups;
        public readonly Shooter98EventQueue  Events;

        // Per-level content. The fixed arrays are indexed by ammo type or counter id.
        public Shooter98Mover[]    Movers = new Shooter98Mover[0];
        /// <summary>
        /// Switches and triggers, like Movers, start empty and are replaced by a copy one longer on
        /// each Add, so an entry's Index equals its position in the array.
        /// </summary>
        public Shooter98Switch[]   Switches = new Shooter98Switch[0];
        public Shooter98Trigger[]  Triggers = new Shooter98Trigger[0];
        public Shooter98WeaponDef[] Weapons = new Shooter98WeaponDef[0];
        /// <summary>
        /// Per ammo type 0..7. GiveAmmo refuses once an actor holds this many, so a type left at
        /// cap 0 can never be given at all.
        /// </summary>
        public readonly int[]      AmmoCap     = new int[8];
        /// <summary>
        /// AddCounter raises a counter by one. When its goal is above 0 and is reached, the flag
        /// bit named in CounterFlag is set in GoalFlags. Example: goal 3 and flag 2 set bit 2 on
        /// the third AddCounter; later calls reach SetFlag again, but it returns at once.
        /// </summary>
        public readonly int[]      Counters    = new int[8];
        public readonly int[]      CounterGoal = new int[8];
        /// <summary>
        /// The constructor fills this with -1, which means a counter sets no flag until one is
        /// assigned.
        /// </summary>
        public readonly int[]      CounterFlag = new int[8];
        /// <summary>
        /// A 32-bit set of goal bits. SetFlag and the ClearFlag action accept bits 0..31 only and
        /// ignore any others.
        /// </summary>
        public           int       GoalFlags;
        /// <summary>
        /// The Exit action succeeds only when every bit here is also in GoalFlags. Example:
        /// requires 0b101 with flags 0b001 leaves 0b100 missing, so an ExitLocked event carries
        /// 0b100 and the mission keeps running.
        /// </summary>
        public           int       ExitRequiresFlags;
        /// <summary>
        /// Stays -1 until Die fails the mission or the Exit action ends it; both then store the
        /// current Tick.
        /// </summary>
        public           int       MissionEndTick = -1;
        /// <summary>
        /// Die and RunAction move the mission to Failed or Exited only from Running, so whichever
        /// happens first holds.
        /// </summary>
        public           Shooter98MissionState Mission;
        /// <summary>
        /// Damage returns early for the actor at this index; -1 protects no one.
        /// </summary>
        public           int       NoDamageActor = -1;
        /// <summary>
        /// Called once per Step for each living non-player actor, before any actor moves. EnableAi
        /// installs the AI hook here.
        /// </summary>
        public           Shooter98ActorThink Think;
        /// <summary>
        /// Optional. When set it gets BeginStep every tick, OnDeath from Die and a share of
        /// StateHash.
        /// </summary>
        public           Shooter98Ai Ai;

        // Per-cell occupancy: index into Movers, or -1. cellSwitch is the same
        // table for switches.
        internal readonly int[]    cellMover;
        internal readonly int[]    cellSwitch;

        // Cells changed by movers since the level was last updated. Empty while x0>x1.
        public int DirtyX0 = int.MaxValue, DirtyZ0 = int.MaxValue;
        /// <summary>
        /// An inclusive box of cell coordinates that ApplyMover widens. The starting values make
        /// X0&gt;X1, which reads as empty. Step hands the box to Level.UpdateRegion and resets it
        /// only when Config.UpdateLevel is on; otherwise it keeps growing until ClearDirty is
        /// called.
        /// </summary>
        public int DirtyX1 = int.MinValue, DirtyZ1 = int.MinValue;

        public Shooter98Sim(Shooter98Level level, Shooter98SimConfig config, ulong seed)
        {
            // A level is required. A null config is replaced by a default one, because every size
            // below comes from it.
            Level  = level  ?? throw new ArgumentNullException(nameof(level));
            Config = config ?? new Shooter98SimConfig();
            // Seeded before anything else. Fire draws spread and damage rolls from this generator,
            // and StateHash includes its state.
            Rng.Seed(seed);
            Actors      = new Shooter98Actor[Config.MaxActors];
            for (int i = 0; i < Actors.Length; i++)
            {
                Actors[i] = new Shooter98Actor();
                // Each slot is reset with its own index, so Actors[i].Index == i from the start.
                Actors[i].Reset(i);
            }
            Projectiles = new Shooter98Projectile[Config.MaxProjectiles];
            Pickups     = new Shooter98Pickup[Config.MaxPickups];
            Events      = new Shooter98EventQueue(Config.MaxEvents);
            // One entry per grid cell, indexed cz * Width + cx as everywhere else in the sim.
            int n       = level.Width * level.Depth;
            cellMover   = new int[n];
            cellSwitch  = new int[n];
            // -1 marks a cell with no mover and no switch; AddMover and AddSwitch fill these in.
            for (int i = 0; i < n; i++) { cellMover[i] = -1; cellSwitch[i] = -1; }
            // Counters start with no flag attached; see CounterFlag.
            for (int i = 0; i < 8; i++) CounterFlag[i] = -1;
        }

        /// <summary>Claims a free actor slot. Null when the map is full; the caller
        /// decides what that means (a monster that cannot spawn is not an error).</summary>
        public Shooter98Actor SpawnActor(float x, float z, float yaw, float radius,
                                         float height, int flags)
        {
            // Takes the lowest free slot index, and nothing checks for walls or other bodies at
            // the spot. FindRoom and FitsAt are separate queries for that.
            for (int i = 0; i < Actors.Length; i++)
            {
                Shooter98Actor a = Actors[i];
                if (a.Active) continue;
                a.Reset(i);
                a.Active = true;
                a.Flags  = flags;
                a.X = x; a.Z = z;
                a.Yaw = Shooter98Util.WrapAngle(yaw);
                a.Radius = radius; a.Height = height;
                // Example: height 1.8 gives an eye height of 1.53, which Use, Fire and LineOfSight
                // use as the viewpoint.
                a.EyeHeight = height * 0.85f;
                // Places the feet on the highest floor the body's circle touches. It starts
                // grounded, so the first VerticalStep treats small drops as steps rather than a
                // fall.
                Support(a.X, a.Z, radius, out float floor, out _);
                a.Y = floor;
                a.OnGround = true;
                return a;
            }
            return null;
        }

        /// <summary>
        /// Returns the slot through the same Reset used at construction and spawn, and pushes no
        /// event.
        /// </summary>
        public void RemoveActor(Shooter98Actor a) { a.Reset(a.Index); }

        /// <summary>
        /// Arg depends on Kind: the ammo type, key bits, weapon index, armour absorb or counter id,
        /// as read by GivePickup. A cap of 0 means the taker's own maximum. Returns the slot, or -1
        /// when every slot is in use.
        /// </summary>
        public int AddPickup(Shooter98PickupKind kind, int amount, int arg,
                             float x, float z, float radius = 0.5f, int cap = 0)
        {
            for (int i = 0; i < Pickups.Length; i++)
            {
                if (Pickups[i].Active) continue;
                ref Shooter98Pickup p = ref Pickups[i];
                p.Active = true; p.Kind = kind; p.Amount = amount; p.Arg = arg;
                p.Cap = cap; p.X = x; p.Z = z;
                // Y is fixed here to the floor under the pickup's centre; after this only
                // StepPickups changes it, and only on mover cells.
                p.Y = Level.FloorAt(x, z); p.Radius = radius;
                return i;
            }
            return -1;
        }

        /// <summary>
        /// Creates the Ai once and reuses it afterwards. Each call sets Think to the AI hook again,
        /// replacing any other hook.
        /// </summary>
        public Shooter98Ai EnableAi()
        {
            if (Ai == null) Ai = new Shooter98Ai(this);
            Think = Shooter98Ai.Hook;
            return Ai;
        }

        // ------------------------------------------------------------------
        // One tick.
        // ------------------------------------------------------------------

        public void Step()
        {
            // The tick number goes up first, so every event and damage record made during this
            // step carries the new value.
            Tick++;
            if (Ai != null) Ai.BeginStep();
            // The queue is cleared after Ai.BeginStep. From here on it collects only this tick's
            // events, which stay readable, and are hashed by StateHash, until the next Step.
            Events.Clear();
            // Movers go first, so actors, projectiles and pickups all see this tick's floor and
            // ceiling heights.
            for (int i = 0; i < Movers.Length; i++) StepMover(Movers[i]);
            // Cooldowns count down before actors can press Use, so a cooldown of N blocks N steps.
            for (int i = 0; i < Switches.Length; i++)
                if (Switches[i].Cooldown > 0) Switches[i].Cooldown--;
            if (Think != null)
                for (int i = 0; i < Actors.Length; i++)
                {
                    Shooter98Actor a = Actors[i];
                    if (a.Alive && !a.Has(Shooter98Actor.FlagPlayer))
                        Think(this, a);
                }
            // Inactive slots are skipped. Dead actors still run StepActor so that corpses keep
            // falling.
            for (int i = 0; i < Actors.Length; i++)
                if (Actors[i].Active) StepActor(Actors[i]);
            // Projectiles move after actors, triggers test the positions actors reached this tick,
            // and pickups are collected last.
            StepProjectiles();
            StepTriggers();
            StepPickups();
            // Republishes only the box the movers touched during this and earlier unpublished
            // steps.
            if (Config.UpdateLevel && DirtyX0 <= DirtyX1)
            {
                Level.UpdateRegion(DirtyX0, DirtyZ0, DirtyX1, DirtyZ1);
                ClearDirty();
            }
        }

        public void ClearDirty()
        {
            DirtyX0 = DirtyZ0 = int.MaxValue;
            DirtyX1 = DirtyZ1 = int.MinValue;
        }

        private void StepActor(Shooter98Actor a)
        {
            // A corpse ignores input, turning and knockback, and only settles vertically.
            if (!a.Alive) { VerticalStep(a); return; }     // a corpse still falls/settles

            Shooter98SimInput i = a.Input;
            // An absolute yaw replaces the heading outright. Otherwise Turn is a rate, in
            // thousandths of full speed.
            if (i.AbsoluteYaw) a.Yaw = Shooter98Util.WrapAngle(i.Yaw);
            else if (i.Turn != 0)
            {
                // Hold-to-turn ramp: a held turn builds up to the full rate over
                // TurnRampTicks. Only for player-controlled actors.
                float rampMul = 1f;
                if (Config.TurnRampTicks > 0 && a.Has(Shooter98Actor.FlagPlayer))
                {
                    // TurnHeld counts ticks held in one direction, positive for right and negative
                    // for left. Reversing restarts the count at ±1. Example: TurnRampTicks 3
                    // clamps it to ±4, so successive ticks turn at 1/4, 2/4, 3/4 and then 4/4 of
                    // the full rate.
                    int h = i.Turn > 0
                        ? Math.Max(a.TurnHeld, 0) + 1 : Math.Min(a.TurnHeld, 0) - 1;
                    a.TurnHeld = Shooter98Util.Clamp(h,
                        -(Config.TurnRampTicks + 1), Config.TurnRampTicks + 1);
                    rampMul = (float)Math.Abs(a.TurnHeld) / (Config.TurnRampTicks + 1);
                }
                // Turn is in thousandths, so 1000 is the full TurnRate per second, divided across
                // TickRate ticks.
                a.Yaw = Shooter98Util.WrapAngle(a.Yaw
                      + Shooter98Util.Clamp(i.Turn, -1000, 1000) * Skin
                        * a.TurnRate * rampMul * (1f / Shooter98SimConfig.TickRate));
            }
            // Releasing the turn, or steering by absolute yaw, restarts the ramp.
            if (i.Turn == 0 || i.AbsoluteYaw) a.TurnHeld = 0;
            // Skin is 0.001, so this turns the ±1000 input into −1..1.
            float fwd = Shooter98Util.Clamp(i.Forward, -1000, 1000) * Skin;
            float str = Shooter98Util.Clamp(i.Strafe,  -1000, 1000) * Skin;
            // Normalise the combined vector so diagonal movement is not faster.
            float len2 = fwd * fwd + str * str;
            // Only vectors longer than 1 are scaled. Example: forward 1000 and strafe 1000 give
            // len2 = 2, so each axis becomes about 0.707. Partial inputs below length 1 keep their
            // size.
            if (len2 > 1f) { float inv = 1f / (float)Math.Sqrt(len2); fwd *= inv; str *= inv; }
            bool run = (i.Buttons & Shooter98SimInput.Run) != 0;
            float spd = run ? a.RunSpeed : a.Speed;
            // World-space axes from the yaw: forward is (sin, cos) (yaw 0 looks
            // down +z), and the right vector is 90 degrees clockwise from it.
            float sy = (float)Math.Sin(a.Yaw), cy = (float)Math.Cos(a.Yaw);
            // For yaw 0, forward is (0,1) and right is (1,0). The target velocity is the input mix
            // along these axes times the walk or run speed.
            float tgtX = (sy * fwd + cy * str) * spd;
            float tgtZ = (cy * fwd - sy * str) * spd;
            // Velocity smoothing: the velocity is pushed toward the input target
            // at a bounded rate, with separate ramps for moving and stopping.
            // Only for player-controlled actors, and only while a ramp is on.
            bool smooth = (Config.MoveAccelTicks > 0 || Config.MoveStopTicks > 0)
                          && a.Has(Shooter98Actor.FlagPlayer);
            // With smoothing on, the stored VelX and VelZ carry over between ticks. Without it
            // they are left alone and the target is used directly every tick.
            if (smooth)
            {
                // Any nonzero input uses the acceleration ramp and no input uses the stopping
                // ramp. A ramp of 0 for the current case makes velocity jump straight to the
                // target.
                int ticks = fwd != 0f || str != 0f ? Config.MoveAccelTicks
                                                   : Config.MoveStopTicks;
                if (ticks > 0)
                {
                    // Example: RunSpeed 8 and MoveAccelTicks 4 allow 2 m/s of change per tick, so
                    // full speed is reached from rest in 4 ticks. Walking uses the same step size,
                    // so it gets there sooner.
                    float step = a.RunSpeed / ticks;          // m/s one tick may add
                    float dx = tgtX - a.VelX, dz = tgtZ - a.VelZ;
                    float d2 = dx * dx + dz * dz;
                    if (d2 > step * step) { float k = step / (float)Math.Sqrt(d2);
                                            tgtX = a.VelX + dx * k;
                                            tgtZ = a.VelZ + dz * k; }
                }
                a.VelX = tgtX; a.VelZ = tgtZ;
            }
            // Knockback shares the per-tick speed cap.
            float kx = tgtX + a.KnockX, kz = tgtZ + a.KnockZ;
            float tot2 = kx * kx + kz * kz;
            float cap = Config.MaxBodySpeed;
            if (tot2 > cap * cap) { float k = cap / (float)Math.Sqrt(tot2); kx *= k; kz *= k; }
            // The position before the move is kept so the smoothing block below can tell how far
            // the wall resolution let the body travel.
            float beforeX = a.X, beforeZ = a.Z;
            // The velocity becomes a per-tick displacement. MoveBody sweeps it in small steps
            // against cells and other bodies.
            MoveBody(a, kx * (1f / Shooter98SimConfig.TickRate), kz * (1f / Shooter98SimConfig.TickRate));
            // Hitting a wall zeroes the accumulator along the blocked axis, or the
            // actor would stand ramping into it.
            if (smooth)
            {
                // Moving less than half the intended distance along an axis counts as blocked on
                // that axis, and the stored velocity for that axis is zeroed.
                if (Math.Abs(a.X - beforeX) < Math.Abs(kx * (1f / Shooter98SimConfig.TickRate)) * 0.5f) a.VelX = 0f;
                if (Math.Abs(a.Z - beforeZ) < Math.Abs(kz * (1f / Shooter98SimConfig.TickRate)) * 0.5f) a.VelZ = 0f;
            }
            // Knockback decays.
            a.KnockX *= Config.KnockDecay; a.KnockZ *= Config.KnockDecay;
            // Once the squared knockback falls below Eps it is snapped to exactly zero, so the
            // multiplication does not leave it shrinking forever.
            if (a.KnockX * a.KnockX + a.KnockZ * a.KnockZ < Eps)
                a.KnockX = a.KnockZ = 0f;
            // The vertical settle runs after the horizontal move, so it uses the floor under the
            // new position.
            VerticalStep(a);
            // Keeps only the buttons that went down this tick. Use and the no-ammo event both fire
            // once per press, not for every tick a button is held.
            byte pressed = (byte)(i.Buttons & ~a.PrevButtons);
            if ((pressed & Shooter98SimInput.Use) != 0
                && a.Has(Shooter98Actor.FlagCanUse)) Use(a);
            // Weapons read the held buttons from Input. The pressed set is passed only for the
            // no-ammo event.
            StepWeapon(a, pressed);
            // Saved last, so the next tick's edge test compares against this tick's buttons.
            a.PrevButtons = i.Buttons;
        }

        // ------------------------------------------------------------------
        // Damage and death.
        // ------------------------------------------------------------------

        public void Damage(Shooter98Actor target, int amount, int source)
        {
            // A call does nothing for dead or unshootable targets, for amounts of zero or less, or
            // for the NoDamageActor.
            if (!target.Alive || !target.Has(Shooter98Actor.FlagShootable)
                || amount <= 0 || target.Index == NoDamageActor) return;
            if (target.Armour > 0)
            {
                // ArmourAbsorb is in thousandths of the hit. Example: absorb 333 on a 30-point hit
                // soaks 30*333/1000 = 9 with integer division, limited to the armour left, and 21
                // reaches health.
                int soak = amount * target.ArmourAbsorb / 1000;
                if (soak > target.Armour) soak = target.Armour;
                target.Armour -= soak;
                amount        -= soak;
            }
            // Health can drop below zero here; Die then sets it to exactly 0.
            target.Health      -= amount;
            target.LastDamageTick = Tick;
            target.LastAttacker   = source;
            // The Damage event carries the amount left after armour.
            Events.Push(Shooter98EventKind.Damage, target.Index, source, amount,
                target.X, target.Y, target.Z);
            if (target.Health <= 0) Die(target, source);
        }

        private void Die(Shooter98Actor a, int source)
        {
            // Setting FlagDead takes the actor out of blocking, targeting and pickups. Its motion
            // is cleared so the corpse only falls.
            a.Health = 0; a.Flags |= Shooter98Actor.FlagDead;
            a.KnockX = a.KnockZ = 0f; a.VelX = a.VelZ = 0f; a.TurnHeld = 0;
            // The AI hears of the death before the corpse is moved or any event is pushed.
            if (Ai != null) Ai.OnDeath(a);
            // A corpse with a radius is shifted to nearby free room, else stays put.
            if (a.CorpseRadius > 0f
                && FindRoom(a.X, a.Z, a.Y, a.CorpseRadius, a.Height, a.CorpseShift,
                            a.Index, out float fx, out float fz))
            {
                a.X = fx; a.Z = fz;
            }
            // Death events carry the actor's Kind in Arg.
            Events.Push(Shooter98EventKind.Death, a.Index, source, a.Kind,
                a.X, a.Y, a.Z);
            // A negative DeathCounter means the death counts toward no goal.
            if (a.DeathCounter >= 0) AddCounter(a.DeathCounter);
            // The player's death fails the mission.
            if (a.Has(Shooter98Actor.FlagPlayer)
                && Mission == Shooter98MissionState.Running)
            {
                Mission = Shooter98MissionState.Failed;
                MissionEndTick = Tick;
                Events.Push(Shooter98EventKind.MissionFailed, a.Index, source, 0,
                    a.X, a.Y, a.Z);
            }
        }

        // ------------------------------------------------------------------
        // Pickups.
        // ------------------------------------------------------------------

        private void StepPickups()
        {
            for (int i = 0; i < Pickups.Length; i++)
            {
                if (!Pickups[i].Active) continue;
                ref Shooter98Pickup p = ref Pickups[i];
                // A pickup on a mover cell rides that cell's floor.
                int ci = Level.CellIndexAt(p.X, p.Z);
                // Pickups standing on a mover cell follow its current floor. Pickups elsewhere
                // keep the height they were given when added.
                if (ci >= 0 && cellMover[ci] >= 0) p.Y = Level.Floor[ci];
                // Actors are tried in index order. The first one that accepts the pickup takes it
                // and ends the loop for this pickup.
                for (int a = 0; a < Actors.Length; a++)
                {
                    Shooter98Actor c = Actors[a];
                    if (!c.Alive || !c.Has(Shooter98Actor.FlagCanPickup)) continue;
                    float dx = c.X - p.X, dz = c.Z - p.Z;
                    float rr = c.Radius + p.Radius;
                    // The circles must truly overlap; touching exactly does not count.
                    if (dx * dx + dz * dz >= rr * rr) continue;
                    // The pickup must lie between StepHeight below the feet and the top of the
                    // head. This lets a body collect items on a slightly lower step but not items
                    // on a ledge above it.
                    if (p.Y > c.Y + c.Height || p.Y < c.Y - Config.StepHeight) continue;
                    // When a pickup is refused, for example full health, it stays active and the
                    // next actor in order gets a chance.
                    if (!GivePickup(c, ref p)) continue;
                    p.Active = false;
                    Events.Push(Shooter98EventKind.Pickup, c.Index, i, (int)p.Kind,
                        p.X, p.Y, p.Z);
                    break;
                }
            }
        }

        private bool GivePickup(Shooter98Actor a, ref Shooter98Pickup p)
        {
            switch (p.Kind)
            {
                case Shooter98PickupKind.Health:
                {
                    // Example: health 90, cap 100 and amount 25 give 100. An actor already at 100
                    // refuses the pickup, so it is left lying.
                    int cap = p.Cap > 0 ? p.Cap : a.MaxHealth;
                    if (a.Health >= cap) return false;
                    a.Health = Math.Min(cap, a.Health + p.Amount);
                    return true;
                }
                case Shooter98PickupKind.Armour:
                {
                    int cap = p.Cap > 0 ? p.Cap : a.MaxArmour;
                    if (a.Armour >= cap) return false;
                    a.Armour = Math.Min(cap, a.Armour + p.Amount);
                    // A positive Arg also replaces the absorb rate in thousandths that Damage
                    // uses. An Arg of 0 keeps the current rate.
                    if (p.Arg > 0) a.ArmourAbsorb = p.Arg;
                    return true;
                }
                case Shooter98PickupKind.Ammo:
                    return GiveAmmo(a, p.Arg, p.Amount);
                case Shooter98PickupKind.Key:
                {
                    // Refused only when every key bit in Arg is already held. A pickup with even
                    // one new bit is taken.
                    if ((a.Keys & p.Arg) == p.Arg) return false;
                    a.Keys |= p.Arg;
                    return true;
                }
                case Shooter98PickupKind.Weapon:
                {
                    // An index without a defined weapon is never taken.
                    if (p.Arg < 0 || p.Arg >= Weapons.Length || Weapons[p.Arg] == null)
                        return false;
                    bool had = (a.WeaponsOwned & (1 << p.Arg)) != 0;
                    bool took = GiveAmmo(a, Weapons[p.Arg].AmmoType, p.Amount);
                    // A weapon the actor already owns is taken only for its ammo. A new weapon is
                    // taken even when that ammo is full, and it is selected, which starts the
                    // switch delay through SelectWeapon.
                    if (had && !took) return false;
                    a.WeaponsOwned |= 1 << p.Arg;
                    if (!had) SelectWeapon(a, p.Arg);
                    return true;
                }
                case Shooter98PickupKind.Goal:
                    // Goal pickups are always taken and raise the counter named by Arg.
                    AddCounter(p.Arg);
                    return true;
            }
            // Any kind not handled above is refused and stays on the map.
            return false;
        }

        public bool GiveAmmo(Shooter98Actor a, int type, int amount)
        {
            // Refused when the type is outside 0..7, the amount is not positive, or the actor is
            // already at the cap. Otherwise the amount is added and cut to the cap.
            if (type < 0 || type >= 8 || amount <= 0 || a.Ammo[type] >= AmmoCap[type])
                return false;
            a.Ammo[type] = Math.Min(AmmoCap[type], a.Ammo[type] + amount);
            return true;
        }

        // ------------------------------------------------------------------
        // Goal counters and actions (the "mission trigger" vocabulary).
        // ------------------------------------------------------------------

        public void AddCounter(int i)
        {
            // Counter ids outside 0..7 are ignored without an event.
            if (i < 0 || i >= 8) return;
            Counters[i]++;
            // The Counter event carries the new count in Other and the counter id in Arg.
            Events.Push(Shooter98EventKind.Counter, -1, Counters[i], i, 0, 0, 0);
            if (CounterGoal[i] > 0 && Counters[i] >= CounterGoal[i]
                && CounterFlag[i] >= 0)
                SetFlag(CounterFlag[i]);
        }

        public void SetFlag(int bit)
        {
            // Bits outside 0..31 are ignored. A bit that is already set pushes no second GoalFlag
            // event.
            if (bit < 0 || bit > 31) return;
            if ((GoalFlags & (1 << bit)) != 0) return;
            GoalFlags |= 1 << bit;
            Events.Push(Shooter98EventKind.GoalFlag, -1, 0, bit, 0, 0, 0);
        }

        /// <summary>Runs one data-driven script step. The same function serves
        /// switches, triggers and mission targets.</summary>
        public void RunAction(Shooter98Action action, int actor)
        {
            // Each action kind runs on its own. A kind not listed here does nothing.
            switch (action.Kind)
            {
                case Shooter98ActionKind.Activate:
                case Shooter98ActionKind.Open:
                case Shooter98ActionKind.Close:
                    // Activate, Open and Close apply to every mover whose Tag equals Arg, so one
                    // action can drive a group. Open sends toward Away (+1) and Close toward Home
                    // (−1).
                    for (int i = 0; i < Movers.Length; i++)
                    {
                        if (Movers[i].Tag != action.Arg) continue;
                        if (action.Kind == Shooter98ActionKind.Activate)
                            Activate(Movers[i], actor);
                        else
                            SendMover(Movers[i],
                                action.Kind == Shooter98ActionKind.Open ? +1 : -1, actor);
                    }
                    break;
                case Shooter98ActionKind.SetFlag:   SetFlag(action.Arg); break;
                case Shooter98ActionKind.ClearFlag:
                    // Clearing a flag pushes no event and bits outside 0..31 are ignored. A
                    // counter that is still at its goal does not set the bit again until
                    // AddCounter runs once more.
                    if (action.Arg >= 0 && action.Arg <= 31)
                        GoalFlags &= ~(1 << action.Arg);
                    break;
                case Shooter98ActionKind.AddCounter: AddCounter(action.Arg); break;
                case Shooter98ActionKind.Exit:
                    // Exit only acts while the mission is Running.
                    if (Mission == Shooter98MissionState.Running)
                    {
                        // missing holds the required bits that GoalFlags lacks. When any are
                        // missing the mission goes on and ExitLocked reports them.
                        int missing = ExitRequiresFlags & ~GoalFlags;
                        if (missing != 0)
                        {
                            Events.Push(Shooter98EventKind.ExitLocked, actor, 0, missing,
                                0, 0, 0);
                            break;
                        }
                        Mission = Shooter98MissionState.Exited;
                        MissionEndTick = Tick;
                        Events.Push(Shooter98EventKind.MissionExit, actor, 0, 0, 0, 0, 0);
                    }
                    break;
                case Shooter98ActionKind.Custom:
                    // Custom actions only push an event carrying Arg for code outside the sim to
                    // handle.
                    Events.Push(Shooter98EventKind.Custom, actor, 0, action.Arg, 0, 0, 0);
                    break;
            }
        }

        // ------------------------------------------------------------------
        // State hash over every persistent field that changes behaviour.
        // ------------------------------------------------------------------

        public ulong StateHash()
        {
            // Values are added in a fixed order, so the same state always gives the same sequence
            // of inputs to the hash.
            var h = Shooter98Hash.Start();
            h.Add(Tick);
            h.Add(Rng.State);
            h.Add((int)Mission);
            h.Add(MissionEndTick);
            h.Add(GoalFlags);
            h.Add(ExitRequiresFlags);
            for (int i = 0; i < Counters.Length; i++)
            {
                h.Add(Counters[i]); h.Add(CounterGoal[i]); h.Add(CounterFlag[i]);
            }
            for (int i = 0; i < AmmoCap.Length; i++) h.Add(AmmoCap[i]);
            // Both height arrays are hashed because movers write their positions into them.
            float[] fl = Level.Floor, cl = Level.Ceiling;
            for (int i = 0; i < fl.Length; i++) { h.Add(fl[i]); h.Add(cl[i]); }
            for (int i = 0; i < Actors.Length; i++)
            {
                Shooter98Actor a = Actors[i];
                // Free actor slots are skipped. Free projectile and pickup slots below are skipped
                // the same way and tagged with their slot index.
                if (!a.Active) continue;
                h.Add(a.Index); h.Add(a.Kind); h.Add(a.Team); h.Add(a.Flags);
                h.Add(a.X); h.Add(a.Y); h.Add(a.Z); h.Add(a.Yaw);
                h.Add(a.VelY); h.Add(a.KnockX); h.Add(a.KnockZ); h.Add(a.OnGround);
                h.Add(a.VelX); h.Add(a.VelZ); h.Add(a.TurnHeld);
                h.Add(a.Radius); h.Add(a.Height); h.Add(a.EyeHeight);
                h.Add(a.Speed); h.Add(a.RunSpeed); h.Add(a.TurnRate);
                h.Add(a.Health); h.Add(a.MaxHealth); h.Add(a.Armour);
                h.Add(a.MaxArmour); h.Add(a.ArmourAbsorb);
                h.Add(a.DeathCounter); h.Add(a.CorpseRadius); h.Add(a.CorpseShift);
                h.Add(a.CorpseHeight);
                h.Add(a.Keys); h.Add(a.WeaponsOwned); h.Add(a.Weapon); h.Add(a.Cooldown);
                for (int k = 0; k < a.Ammo.Length; k++) h.Add(a.Ammo[k]);
                h.Add((int)a.Input.Forward); h.Add((int)a.Input.Strafe);
                h.Add((int)a.Input.Turn);
                h.Add(a.Input.AbsoluteYaw); h.Add(a.Input.Yaw);
                h.Add((int)a.Input.Buttons); h.Add((int)a.Input.WeaponSelect);
                h.Add((int)a.PrevButtons);
                h.Add(a.LastDamageTick); h.Add(a.LastAttacker);
                h.Add(a.AiState); h.Add(a.AiTicks); h.Add(a.AiTarget);
                h.Add(a.AiA); h.Add(a.AiB); h.Add(a.AiX); h.Add(a.AiZ);
                h.Add(a.AiAttackWait); h.Add(a.AiHurtTick);
                for (int k = 0; k < a.AiPath.Length; k++) h.Add(a.AiPath[k]);
                h.Add(a.AiPathLen); h.Add(a.AiPathPos); h.Add(a.AiPathGoal);
                h.Add(a.AiRepath); h.Add(a.AiPathFails); h.Add(a.AiSearches);
                h.Add(a.AiPartial); h.Add(a.AiStuck); h.Add(a.AiSide);
                h.Add(a.AiBlocked);
                h.Add(a.AiStrafe); h.Add(a.AiAnchorX); h.Add(a.AiAnchorZ);
            }
            for (int i = 0; i < Projectiles.Length; i++)
            {
                ref Shooter98Projectile p = ref Projectiles[i];
                if (!p.Active) continue;
                h.Add(i); h.Add(p.Owner); h.Add(p.Weapon); h.Add(p.Damage); h.Add(p.Life);
                h.Add(p.X); h.Add(p.Y); h.Add(p.Z); h.Add(p.VX); h.Add(p.VY); h.Add(p.VZ);
            }
            for (int i = 0; i < Pickups.Length; i++)
            {
                ref Shooter98Pickup p = ref Pickups[i];
                if (!p.Active) continue;
                h.Add(i); h.Add((int)p.Kind); h.Add(p.Amount); h.Add(p.Arg); h.Add(p.Cap);
                h.Add(p.X); h.Add(p.Y); h.Add(p.Z); h.Add(p.Radius);
            }
            for (int i = 0; i < Movers.Length; i++)
            {
                Shooter98Mover m = Movers[i];
                h.Add(m.Index); h.Add((int)m.Kind); h.Add(m.Tag);
                for (int k = 0; k < m.Cells.Length; k++) h.Add(m.Cells[k]);
                h.Add(m.Low); h.Add(m.High); h.Add(m.Home);
                h.Add(m.Speed); h.Add(m.WaitTicks); h.Add(m.AutoReturn);
                h.Add(m.KeyMask); h.Add(m.UseActivated);
                h.Add(m.Pos); h.Add(m.Dir); h.Add(m.Wait); h.Add(m.Held);
                h.Add(m.MinX); h.Add(m.MinZ); h.Add(m.MaxX); h.Add(m.MaxZ);
            }
            for (int i = 0; i < Switches.Length; i++)
            {
                Shooter98Switch s = Switches[i];
                h.Add(s.Index); h.Add(s.Cell);
                h.Add((int)s.A.Kind); h.Add(s.A.Arg); h.Add((int)s.B.Kind); h.Add(s.B.Arg);
                h.Add(s.Once); h.Add(s.RepeatTicks); h.Add(s.KeyMask);
                h.Add(s.Used); h.Add(s.Cooldown);
            }
            for (int i = 0; i < Triggers.Length; i++)
            {
                Shooter98Trigger t = Triggers[i];
                h.Add(t.Index); h.Add(t.X0); h.Add(t.Z0); h.Add(t.X1); h.Add(t.Z1);
                h.Add((int)t.A.Kind); h.Add(t.A.Arg); h.Add((int)t.B.Kind); h.Add(t.B.Arg);
                h.Add(t.Once); h.Add(t.PlayersOnly); h.Add(t.Fired); h.Add(t.FireCount);
                for (int k = 0; k < t.Inside.Length; k++) h.Add(t.Inside[k]);
            }
            // This tick's events and the count of dropped events are part of the state too.
            h.Add(Events.Count); h.Add(Events.Dropped);
            for (int i = 0; i < Events.Count; i++)
            {
                ref Shooter98SimEvent e = ref Events.Items[i];
                h.Add((int)e.Kind); h.Add(e.Actor); h.Add(e.Other); h.Add(e.Arg);
                h.Add(e.X); h.Add(e.Y); h.Add(e.Z);
            }
            // The AI adds its own state only when it exists.
            if (Ai != null) Ai.AddHash(ref h);
            return h.Value;
        }
    }
}
