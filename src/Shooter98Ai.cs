/*
 * Drives the non-player actors one tick at a time. Dispatch, exposed as Hook, finds the actor's
 * profile and either calls that profile's own Think or calls Run. Run moves the actor through the
 * idle, alert, chase, attack, pain and dead states and writes its Input for the tick. BeginStep
 * must run before any actor thinks in a step: it resets the step's node budget and copies Fire
 * events into the noise arrays that Hear reads. Chase follows short paths from Search, a
 * breadth-first search over cell or corner nodes that shares per-node scratch arrays stamped per
 * search. AddHash folds the noise buffer and the search counters into the state hash.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// Monster behavior for the simulation. Sees and hears enemies, chases them over a node
    /// grid with a body-clearance BFS, strafes, attacks and presses use on doors in its way.
    ///
    /// Every tuning value lives in its <see cref="Shooter98AiProfile"/>; a profile that brings
    /// its own Think replaces this behavior for that kind.
    /// </summary>
    public sealed class Shooter98Ai
    {
        /// <summary>
        /// Values of AiState. StateDead is set only by OnDeath and falls to Run's default branch,
        /// which just stands.
        /// </summary>
        public const int StateIdle = 0;
        public const int StateAlert = 1;
        public const int StateChase = 2;
        public const int StateAttack = 3;
        public const int StatePain = 4;
        public const int StateDead = 5;

        /// <summary>
        /// Search keeps at most this many steps of a found path, counted from the start, so a long
        /// route is walked in pieces.
        /// </summary>
        public const int PathMax = 16;
        public const int MaxNoise = 32;
        /// <summary>
        /// Idle looks only when (Tick + Index) % 4 == 0, which spreads the actors' sight checks
        /// over four ticks.
        /// </summary>
        public const int LookInterval = 4;
        /// <summary>
        /// At the 35-tick rate in Shooter98SimConfig, a success waits one second before the next
        /// search. A failure waits GiveUpTicks times the failure count capped at four, so two
        /// failures give 210 ticks.
        /// </summary>
        public const int RepathTicks = 35;
        public const int GiveUpTicks = 105;
        public const int StuckTicks = 35;
        /// <summary>
        /// This is a squared distance, so a waypoint closer than 0.5 units counts as passed.
        /// </summary>
        public const float Progress = 0.5f * 0.5f;
        public const float WaypointReach = 0.5f;
        /// <summary>
        /// From the second stuck episode without progress, Steer picks a random escape heading and
        /// Search also refuses nodes that other bodies occupy.
        /// </summary>
        public const int BlockedEpisodes = 2;

        public readonly Shooter98Sim Sim;
        public Shooter98AiProfile[] Profiles = Array.Empty<Shooter98AiProfile>();

        // The shots fired in the events seen at the start of the step.
        public readonly int[] NoiseActor = new int[MaxNoise];
        public readonly float[] NoiseX = new float[MaxNoise];
        public readonly float[] NoiseZ = new float[MaxNoise];
        public int NoiseCount;

        /// <summary>
        /// Move starts a search only while NodesThisTick + MaxSearchNodes &lt;= NodesPerTick. Since
        /// one search expands at most MaxSearchNodes, the searches started from Move keep a step
        /// within NodesPerTick.
        /// </summary>
        public int MaxSearchNodes = 1200;
        public int NodesPerTick = 2400;
        /// <summary>
        /// Wake stores this sentinel in AiTicks. Run spots it, resets it to 0 and requests the
        /// profile weapon on the actor's own turn.
        /// </summary>
        const int Woken = int.MinValue;

        internal Shooter98Ai(Shooter98Sim sim)
        {
            Sim = sim;
            // Each scratch array gets one slot per grid cell, which covers every node index cz *
            // Width + cx in both node layouts.
            int n = sim.Level.Width * sim.Level.Depth;
            queue = new int[n];
            parent = new int[n];
            visit = new int[n];
            fitStamp = new int[n];
            fitOk = new bool[n];
            fitGround = new float[n];
            trail = new int[n];
        }

        /// <summary>Grows the table to cover <paramref name="kind"/>.</summary>
        public void SetProfile(int kind, Shooter98AiProfile profile)
        {
            if (kind < 0) throw new ArgumentOutOfRangeException(nameof(kind));
            // Slots between the old length and kind stay null. For example, growing a 2-slot table
            // for kind 5 gives length 6 with kinds 2 to 4 null, and Dispatch skips those.
            if (kind >= Profiles.Length) Array.Resize(ref Profiles, kind + 1);
            Profiles[kind] = profile;
        }

        /// <summary>Alerts a monster that has not looked for one itself — a sleeping guard.</summary>
        public void Wake(Shooter98Actor a, int target)
        {
            a.AiState = StateChase;
            a.AiTarget = target;
            // AiPartial -1 drops any remembered partial goal, so the next Search starts fresh.
            a.AiTicks = Woken;
            a.AiAttackWait = 0;
            a.AiPartial = -1;
        }

        static void Dispatch(Shooter98Sim sim, Shooter98Actor a)
        {
            Shooter98Ai ai = sim.Ai;
            if (ai == null || a.Kind < 0 || a.Kind >= ai.Profiles.Length
                || ai.Profiles[a.Kind] == null) return;
            Shooter98AiProfile p = ai.Profiles[a.Kind];
            if (p.Think != null) p.Think(sim, a);
            else ai.Run(a, p);
        }

        /// <summary>
        /// Only the first MaxNoise Fire events are copied, in queue order; any later Fire events in
        /// that step go unheard.
        /// </summary>
        internal void BeginStep()
        {
            NodesThisTick = 0;
            NoiseCount = 0;
            Shooter98EventQueue events = Sim.Events;
            for (int i = 0; i < events.Count && NoiseCount < MaxNoise; i++)
            {
                ref Shooter98SimEvent e = ref events.Items[i];
                if (e.Kind != Shooter98EventKind.Fire) continue;
                NoiseActor[NoiseCount] = e.Actor;
                NoiseX[NoiseCount] = e.X;
                NoiseZ[NoiseCount] = e.Z;
                NoiseCount++;
            }
        }

        internal void OnDeath(Shooter98Actor a)
        {
            // With AiState dead, Run only stands. Clearing the path, the sidestep and Input leaves
            // nothing from the last tick.
            a.AiState = StateDead;
            a.AiPathLen = a.AiPathPos = 0;
            a.AiSide = 0;
            a.Input = Shooter98SimInput.None;
        }

        internal void AddHash(ref Shooter98Hash h)
        {
            h.Add(NoiseCount);
            // All MaxNoise slots are hashed, not just the first NoiseCount, so entries left over
            // from earlier steps also feed the hash.
            for (int i = 0; i < MaxNoise; i++)
            {
                h.Add(NoiseActor[i]);
                h.Add(NoiseX[i]);
                h.Add(NoiseZ[i]);
            }
            // The search cost counters are part of the state too.
            h.Add(NodesThisTick);
            h.Add(PeakNodesPerTick);
            h.Add(Searches);
            h.Add(FailedSearches);
            h.Add(NodesTotal);
        }

        // ---- behavior ---------------------------------------------------------------

        public static readonly Shooter98ActorThink Hook = Dispatch;

        public void Run(Shooter98Actor a, Shooter98AiProfile p)
        {
            // This is reset each tick, so a weapon request lasts one tick unless RaiseWeapon sets
            // it again.
            a.Input.WeaponSelect = -1;

            if (a.AiTicks == Woken) { a.AiTicks = 0; RaiseWeapon(a, p); }

            // Reacts to the change rather than testing damage directly.
            if (a.LastDamageTick > a.AiHurtTick)
            {
                // Recording the damage tick makes Hurt run once per new damage tick.
                a.AiHurtTick = a.LastDamageTick;
                Hurt(a, p);
            }

            switch (a.AiState)
            {
                case StateIdle: Idle(a, p); break;
                case StateAlert: Alert(a, p); break;
                case StateChase: Chase(a, p); break;
                case StateAttack: Attack(a, p); break;
                case StatePain:
                    Stand(a);
                    if (--a.AiTicks <= 0) a.AiState = IsEnemy(a, a.AiTarget, p) ? StateChase : StateIdle;
                    break;
                default: Stand(a); break;
            }
        }

        void Hurt(Shooter98Actor a, Shooter98AiProfile p)
        {
            // An enemy attacker becomes the target even during a chase or an attack. Only Idle or
            // Alert actors are switched to Chase and raise their weapon.
            if (IsEnemy(a, a.LastAttacker, p))
            {
                if (a.AiState == StateIdle || a.AiState == StateAlert)
                {
                    a.AiState = StateChase; a.AiTicks = 0; RaiseWeapon(a, p);
                }
                a.AiTarget = a.LastAttacker;
            }
            // PainChance is per thousand: 250 passes Rng.Next(1000) < 250 a quarter of the time.
            // Pain interrupts the current state with PainTicks of standing, and on expiry returns
            // to Chase or Idle.
            if (p.PainChance > 0 && Sim.Rng.Next(1000) < p.PainChance)
            {
                a.AiState = StatePain;
                a.AiTicks = p.PainTicks;
            }
        }

        void Idle(Shooter98Actor a, Shooter98AiProfile p)
        {
            Stand(a);

            // When flag 256 is set, the actor skips hearing and looks without the field-of-view
            // limit.
            bool blind = a.Has(256);
            int target = blind ? -1 : Hear(a, p);
            if (target < 0 && (Sim.Tick + a.Index) % LookInterval == 0) target = Look(a, p, !blind);
            if (target < 0) return;

            a.AiState = StateAlert;
            a.AiTarget = target;
            // The reaction delay is ReactionTicks plus 0 to ReactionRandom inclusive; for example,
            // 10 and 5 give 10 to 15 ticks of Alert.
            a.AiTicks = p.ReactionTicks + (p.ReactionRandom > 0 ? Sim.Rng.Next(p.ReactionRandom + 1) : 0);
            RaiseWeapon(a, p);
            Face(a, Sim.Actors[target]);
        }

        void Alert(Shooter98Actor a, Shooter98AiProfile p)
        {
            Stand(a);
            if (!IsEnemy(a, a.AiTarget, p)) { a.AiState = StateIdle; return; }
            Face(a, Sim.Actors[a.AiTarget]);
            if (--a.AiTicks <= 0) { a.AiState = StateChase; a.AiAttackWait = 0; }
        }

        void Chase(Shooter98Actor a, Shooter98AiProfile p)
        {
            if (!IsEnemy(a, a.AiTarget, p))
            {
                // A lost target is replaced by the nearest visible enemy in any direction. If
                // there is none, the actor drops its path and goes idle.
                int found = Look(a, p, fov : false);
                if (found < 0) { a.AiState = StateIdle; a.AiTarget = -1; a.AiPathLen = a.AiPathPos = 0; Stand(a); return; }
                a.AiTarget = found;
            }
            Shooter98Actor t = Sim.Actors[a.AiTarget];
            float dx = t.X - a.X, dz = t.Z - a.Z;
            float dist = (float)Math.Sqrt(dx * dx + dz * dz);

            if (a.AiAttackWait > 0) a.AiAttackWait--;
            // An attack needs all of these: the wait is over, the distance is within
            // [MinAttackRange, AttackRange], the weapon is ready, an AttackChance-per-thousand
            // roll passes, and there is line of sight. Attack then runs this same tick.
            if (a.AiAttackWait <= 0 && dist <= p.AttackRange && dist >= p.MinAttackRange
                && WeaponReady(a) && Sim.Rng.Next(1000) < p.AttackChance && Sim.LineOfSight(a, t))
            {
                a.AiState = StateAttack;
                a.AiTicks = p.AttackHoldTicks + p.AttackRecoverTicks;
                Attack(a, p);
                return;
            }

            // Strafes keep the body facing the target while it steps sideways.
            if (a.AiStrafe == 0 && p.StrafeChance > 0 && dist <= p.AttackRange
                && Sim.Rng.Next(1000) < p.StrafeChance && Sim.LineOfSight(a, t))
            {
                // The strafe lasts StrafeTicks plus up to half again, so 20 gives 20 to 30 ticks,
                // and a random sign picks the side. Sidestep counts it down toward zero and falls
                // back to Move when blocked.
                int ticks = p.StrafeTicks + Sim.Rng.Next(p.StrafeTicks / 2 + 1);
                a.AiStrafe = Sim.Rng.Next(2) == 0 ? ticks : -ticks;
            }
            if (a.AiStrafe != 0 && Sidestep(a, p, t)) return;

            Move(a, p, t, dist);
        }

        bool Sidestep(Shooter98Actor a, Shooter98AiProfile p, Shooter98Actor t)
        {
            int side = a.AiStrafe > 0 ? 1 : -1;
            // Yaw is Atan2(dx, dz), so the facing is (sin, cos) and (cos, -sin) is perpendicular
            // to it.
            float yaw = (float)Math.Atan2(t.X - a.X, t.Z - a.Z);
            float reach = (a.Radius + 0.4f) * side;
            float sx = (float)Math.Cos(yaw) * reach, sz = -(float)Math.Sin(yaw) * reach;
            float floor;
            // The strafe is cancelled if the body would not fit Radius + 0.4 to the side, or if
            // the floor there differs by more than StepHeight.
            if (!Sim.FitsAt(a.X + sx, a.Z + sz, a.Radius, a.Height, a.Index, true, out floor)
                || Math.Abs(floor - a.Y) > Sim.Config.StepHeight + 1e-4f)
            {
                a.AiStrafe = 0;
                return false;
            }

            a.Input.AbsoluteYaw = true;
            a.Input.Yaw = yaw;
            a.Input.Turn = 0;
            a.Input.Forward = 0;
            a.Input.Strafe = (short)(side * p.StrafeSpeed);
            a.Input.Buttons = 0;
            a.AiSide = 0;
            a.AiStuck = 0;
            // Moving the anchor keeps strafing from counting as stuck time in Steer.
            a.AiAnchorX = a.X; a.AiAnchorZ = a.Z;
            a.AiStrafe -= side;
            return true;
        }

        void Attack(Shooter98Actor a, Shooter98AiProfile p)
        {
            Stand(a);
            if (!IsEnemy(a, a.AiTarget, p)) { a.AiState = StateChase; return; }
            Face(a, Sim.Actors[a.AiTarget]);

            // AiTicks counts down from AttackHoldTicks + AttackRecoverTicks. Fire is held once
            // WindupTicks have passed and until only the recover ticks remain. For example, with
            // hold 10, recover 5 and windup 3, fire is pressed while AiTicks is 12 down to 6,
            // which is seven ticks.
            if (a.AiTicks > p.AttackRecoverTicks
                && p.AttackHoldTicks + p.AttackRecoverTicks - a.AiTicks >= p.WindupTicks)
                a.Input.Buttons = Shooter98SimInput.Fire;

            if (--a.AiTicks <= 0)
            {
                a.AiState = StateChase;
                a.AiAttackWait = p.AttackPause + (p.AttackPauseRandom > 0 ? Sim.Rng.Next(p.AttackPauseRandom + 1) : 0);
            }
        }

        void Move(Shooter98Actor a, Shooter98AiProfile p, Shooter98Actor t, float dist)
        {
            if (a.AiRepath > 0) a.AiRepath--;
            if (p.Stationary || dist <= p.HoldDistance) { Stand(a); Face(a, t); return; }

            bool corner = CornerNodes(a);
            int goal = NodeAt(t.X, t.Z, corner);
            float gx = t.X, gz = t.Z;

            // When the actor's node and the goal node are within one node of each other, the path
            // is skipped and the actor steers straight at the target.
            if (!Near(NodeAt(a.X, a.Z, corner), goal))
            {
                // A search runs only when no remaining path leads near the goal node, the cooldown
                // is over, and the step budget still holds a full search.
                if (!(a.AiPathPos < a.AiPathLen && Near(a.AiPathGoal, goal))
                    && a.AiRepath <= 0 && NodesThisTick + MaxSearchNodes <= NodesPerTick)
                    Search(a, t.X, t.Z);

                while (a.AiPathPos < a.AiPathLen)
                {
                    NodePos(a.AiPath[a.AiPathPos], corner, out float nx, out float nz);
                    float ddx = nx - a.X, ddz = nz - a.Z;
                    if (ddx * ddx + ddz * ddz > Progress) { gx = nx; gz = nz; break; }
                    a.AiPathPos++;
                }

                // With no path left after a failed search it waits, facing the target.
                if (a.AiPathPos >= a.AiPathLen && a.AiPathFails > 0)
                {
                    Stand(a); Face(a, t);
                    return;
                }
            }

            // With the path used up and no failures, the goal stays at the target's own position.
            Steer(a, p, gx, gz);
        }

        void Steer(Shooter98Actor a, Shooter98AiProfile p, float gx, float gz)
        {
            a.Input.AbsoluteYaw = true;
            a.Input.Yaw = (float)Math.Atan2(gx - a.X, gz - a.Z);
            a.Input.Turn = 0;
            a.Input.Forward = p.ChaseForward;
            a.Input.Strafe = 0;
            a.Input.Buttons = p.Run ? Shooter98SimInput.Run : (byte)0;

            float ddx = a.X - a.AiAnchorX, ddz = a.Z - a.AiAnchorZ;
            // Only actors with flag 16 check the cell Radius + 0.6 ahead along the steering
            // heading for a door.
            Shooter98Mover door = a.Has(16) ? DoorAhead(a, a.Input.Yaw) : null;

            // Presses use on a door that is not opening; an opening door is waited on, not counted as stuck.
            if (door != null && door.Dir <= 0 && (Sim.Tick & 1) == 0) a.Input.Buttons |= Shooter98SimInput.Use;

            // An opening door resets the stuck count but not AiBlocked.
            if (door != null && door.Dir > 0)
            {
                a.AiAnchorX = a.X; a.AiAnchorZ = a.Z; a.AiStuck = 0;
            }
            else if (ddx * ddx + ddz * ddz > 0.0625f)
            {
                // Moving more than 0.25 units (0.0625 squared) from the anchor counts as progress
                // and clears the stuck episodes.
                a.AiAnchorX = a.X; a.AiAnchorZ = a.Z; a.AiStuck = 0; a.AiBlocked = 0;
            }
            else if (++a.AiStuck >= StuckTicks)
            {
                a.AiBlocked++;
                a.AiStuck = 0;
                a.AiPathLen = a.AiPathPos = 0;
                // The wished heading is the eighth-turn nearest the steering yaw: yaw -π/2 rounds
                // to -2, which & 7 turns into 6. From the second episode on, the wished heading is
                // random.
                int wish = a.AiBlocked >= BlockedEpisodes
                    ? Sim.Rng.Next(8)
                    : (int)Math.Round(a.Input.Yaw / (Math.PI / 4)) & 7;
                int dir = Sim.Rng.Next(2) == 0 ? 1 : -1;
                int picked = -1;
                float step = a.Radius + 0.6f, stepUp = Sim.Config.StepHeight + 1e-4f;
                for (int k = 0; k < 8 && picked < 0; k++)
                {
                    // Candidates are tried in the order wish, +dir, -dir, +2dir, -2dir, +3dir,
                    // -3dir, +4dir. The + 8 & 7 applies to the whole sum and wraps it into 0..7.
                    int h = wish + dir * ((k + 1) / 2) * (k % 2 == 1 ? 1 : -1) + 8 & 7;
                    float vx = (float)Math.Sin(h * (Math.PI / 4)) * step;
                    float vz = (float)Math.Cos(h * (Math.PI / 4)) * step;
                    float midFloor, endFloor;
                    // A heading is accepted only if the body fits at both half and full step, with
                    // both floors within StepHeight of its own.
                    if (Sim.FitsAt(a.X + vx * 0.5f, a.Z + vz * 0.5f, a.Radius, a.Height, a.Index, false, out midFloor)
                        && Sim.FitsAt(a.X + vx, a.Z + vz, a.Radius, a.Height, a.Index, false, out endFloor)
                        && Math.Abs(midFloor - a.Y) <= stepUp && Math.Abs(endFloor - a.Y) <= stepUp) picked = h;
                }
                // AiSide packs the heading + 1 in the hundreds and a 10 to 24 tick count below
                // that; heading 3 with a roll of 4 gives 414. The +1 keeps heading 0 from encoding
                // as zero.
                a.AiSide = ((picked >= 0 ? picked : Sim.Rng.Next(8)) + 1) * 100 + 10 + Sim.Rng.Next(15);
            }

            if (a.AiSide != 0)
            {
                // Counting 414 down, 401 is the last value used, so the sidestep lasts 14 ticks,
                // which is 10 plus the roll.
                a.Input.Yaw = Shooter98Util.WrapAngle((float)((a.AiSide / 100 - 1) * (Math.PI / 4)));
                a.Input.Forward = p.ChaseForward;
                a.AiSide = (a.AiSide - 1) % 100 == 0 ? 0 : a.AiSide - 1;
            }
        }

        Shooter98Mover DoorAhead(Shooter98Actor a, float yaw)
        {
            float ahead = a.Radius + 0.6f;
            int cell = Sim.Level.CellIndexAt(a.X + (float)Math.Sin(yaw) * ahead,
                                             a.Z + (float)Math.Cos(yaw) * ahead);
            if (cell < 0 || Sim.cellMover[cell] < 0) return null;
            Shooter98Mover m = Sim.Movers[Sim.cellMover[cell]];
            float floor = Sim.Level.Floor[cell];

            // A door is returned only if it is use-activated, needs no key the actor lacks, rises
            // high enough for the actor's height, and its cell's ceiling gap is currently lower
            // than that height.
            if (m.Kind != Shooter98MoverKind.Door || !m.UseActivated
                || (m.KeyMask & ~a.Keys) != 0
                || m.High - floor < a.Height - 1e-4f
                || Sim.Level.Ceiling[cell] - floor >= a.Height) return null;
            return m;
        }

        void Stand(Shooter98Actor a)
        {
            // Moving the anchor here means standing never counts toward being stuck.
            a.Input.Forward = 0; a.Input.Strafe = 0; a.Input.Turn = 0;
            a.Input.AbsoluteYaw = false; a.Input.Buttons = 0;
            a.AiSide = 0; a.AiStuck = 0;
            a.AiAnchorX = a.X; a.AiAnchorZ = a.Z;
            a.AiStrafe = 0;
        }

        static void Face(Shooter98Actor a, Shooter98Actor t)
        {
            a.Input.AbsoluteYaw = true;
            a.Input.Yaw = (float)Math.Atan2(t.X - a.X, t.Z - a.Z);
        }

        void RaiseWeapon(Shooter98Actor a, Shooter98AiProfile p)
        {
            if (p.Weapon >= 0 && p.Weapon != a.Weapon) a.Input.WeaponSelect = (sbyte)p.Weapon;
        }

        bool WeaponReady(Shooter98Actor a)
        {
            int w = a.Weapon;
            Shooter98WeaponDef[] defs = Sim.Weapons;
            if (w < 0 || w >= defs.Length || defs[w] == null || a.Cooldown > 0) return false;
            Shooter98WeaponDef d = defs[w];
            return d.AmmoType < 0 || a.Ammo[d.AmmoType] >= d.AmmoPerShot;
        }

        // ---- senses -----------------------------------------------------------------

        public bool IsEnemy(Shooter98Actor a, int index, Shooter98AiProfile p)
        {
            if (index < 0 || index >= Sim.Actors.Length || index == a.Index) return false;
            Shooter98Actor t = Sim.Actors[index];
            // Team & 31 picks one of 32 HostileTeams bits, so teams 1 and 33 share a bit. A
            // same-team actor is never an enemy.
            return t.Alive && t.Has(4)
                && t.Team != a.Team && (p.HostileTeams & (1 << (t.Team & 31))) != 0;
        }

        public int Look(Shooter98Actor a, Shooter98AiProfile p, bool fov)
        {
            // Distances here are squared. The range shrinks to each accepted candidate, so the
            // result is the nearest visible enemy.
            float range = p.SightRange * p.SightRange;
            float sin = (float)Math.Sin(a.Yaw), cos = (float)Math.Cos(a.Yaw);
            int best = -1;
            Shooter98Actor[] all = Sim.Actors;
            for (int i = 0; i < all.Length; i++)
            {
                if (!IsEnemy(a, i, p)) continue;
                Shooter98Actor t = all[i];
                float dx = t.X - a.X, dz = t.Z - a.Z;
                float d2 = dx * dx + dz * dz;
                if (d2 > range) continue;
                // The check is dot(offset, facing) >= FovCos * distance, meaning the angle's
                // cosine is at least FovCos. FovCos <= -1 or being within NearSense skips it.
                if (fov && p.FovCos > -1f && d2 > p.NearSense * p.NearSense
                    && dx * sin + dz * cos < p.FovCos * (float)Math.Sqrt(d2)) continue;
                if (!Sim.LineOfSight(a, t)) continue;
                range = d2;
                best = i;
            }
            return best;
        }

        /// <summary>
        /// The first shot within hearing range, irrespective of facing: its shooter when that
        /// is an enemy, or the target of a teammate who fired at an enemy, so one monster's
        /// fight draws in the others nearby.
        /// </summary>
        public int Hear(Shooter98Actor a, Shooter98AiProfile p)
        {
            // The first matching shot in event order wins, not the nearest one.
            float range = p.HearRange * p.HearRange;
            for (int i = 0; i < NoiseCount; i++)
            {
                float dx = NoiseX[i] - a.X, dz = NoiseZ[i] - a.Z;
                if (dx * dx + dz * dz > range) continue;
                int src = NoiseActor[i];
                if (IsEnemy(a, src, p)) return src;
                if (src >= 0 && src < Sim.Actors.Length && Sim.Actors[src].Team == a.Team
                    && IsEnemy(a, Sim.Actors[src].AiTarget, p)) return Sim.Actors[src].AiTarget;
            }
            return -1;
        }

        // ---- node navigator ----------------------------------------------------------

        static readonly int[] StepX = { 1, -1, 0, 0, 1, -1, 1, -1 };
        static readonly int[] StepZ = { 0, 0, 1, -1, 1, 1, -1, -1 };

        // The query scratch, one slot per node and stamped per search so nothing is cleared.
        readonly int[] queue, parent, visit, fitStamp;
        readonly int[] trail;
        readonly bool[] fitOk;
        readonly float[] fitGround;
        /// <summary>
        /// The stamp goes up once per search, so a visit or fitStamp entry equal to it means the
        /// current search. The other fields fix the FitsGrid and BodyFree arguments for the whole
        /// search.
        /// </summary>
        int stamp, searchKeys, searchIgnore;
        bool searchBodies;

        public const int ResultFound = 1;
        public const int ResultUnreachable = 2;
        public const int ResultLimit = 3;
        public const int ResultNoStart = 4;

        /// <summary>Nodes expanded since <see cref="BeginStep"/>; cleared each step.</summary>
        public int NodesThisTick;
        public int PeakNodesPerTick;
        public int Searches;
        public int FailedSearches;
        public int NodesTotal;

        public bool CornerNodes(Shooter98Actor a)
        {
            // Body width in cells is ceil(2r / CellSize), at least 1, and even widths use corner
            // nodes. With CellSize 1, radius 0.5 gives 1 and uses centres, while 0.8 gives 2 and
            // uses corners.
            int half = Math.Max(1, (int)Math.Ceiling(2 * a.Radius / Sim.Level.CellSize - 0.0001f));
            return (half & 1) == 0;
        }

        public void NodePos(int node, bool corner, out float x, out float z)
        {
            int w = Sim.Level.Width; float s = Sim.Level.CellSize, c = corner ? 1f : 0.5f;
            x = (node % w + c) * s;
            z = (node / w + c) * s;
        }

        public int NodeAt(float x, float z, bool corner)
        {
            Shooter98Level lv = Sim.Level;
            float s = lv.CellSize;
            int cx, cz, maxX = lv.Width - 1, maxZ = lv.Depth - 1;
            if (corner)
            {
                // This rounds to the nearest grid line and subtracts one: with s = 1, x = 3.4
                // gives floor(3.9) - 1 = 2, the corner at x = 3.
                cx = (int)Math.Floor(x / s + 0.5f) - 1;
                cz = (int)Math.Floor(z / s + 0.5f) - 1;
                maxX--; maxZ--;
            }
            else { cx = (int)Math.Floor(x / s); cz = (int)Math.Floor(z / s); }
            cx = Math.Max(0, Math.Min(maxX, cx));
            cz = Math.Max(0, Math.Min(maxZ, cz));
            return cz * lv.Width + cx;
        }

        public bool Near(int n, int m)
        {
            if (n < 0 || m < 0) return false;
            int w = Sim.Level.Width;
            return Math.Abs(n % w - m % w) <= 1 && Math.Abs(n / w - m / w) <= 1;
        }

        /// <summary>
        /// Breadth-first search from the actor to a node next to <paramref name="tx"/>/
        /// <paramref name="tz"/>, refusing nodes and midpoints the body does not fit and steps
        /// higher than the actor can climb. Expands at most <see cref="MaxSearchNodes"/> nodes;
        /// when the budget runs out the explored node nearest the target is walked to instead.
        /// </summary>
        public int Search(Shooter98Actor a, float tx, float tz)
        {
            Shooter98Level lv = Sim.Level;
            int w = lv.Width, d = lv.Depth;
            bool corner = CornerNodes(a);
            int maxX = corner ? w - 2 : w - 1, maxZ = corner ? d - 2 : d - 1;
            float r = a.Radius, h = a.Height;
            float stepUp = Sim.Config.StepHeight + 1e-4f;

            stamp++;
            searchKeys = a.Has(16) ? a.Keys & int.MaxValue : -1;
            // Other bodies block nodes only from the second stuck episode on, and searchIgnore
            // keeps the actor from blocking itself.
            searchBodies = a.AiBlocked >= BlockedEpisodes;
            searchIgnore = a.Index;

            int goal = NodeAt(tx, tz, corner);
            // StartNode returns -1 when no nearby node fits; the queue then stays empty and the
            // search ends as ResultNoStart.
            int start = StartNode(a, corner, r, h);

            int found = -1, qh = 0, qt = 0, expanded = 0;
            int nearest = start, bestD = int.MaxValue;
            int gx = goal % w, gz = goal / w;
            bool overBudget = false;

            if (start >= 0)
            {
                queue[qt++] = start; visit[start] = stamp; parent[start] = -1;
            }

            while (qh < qt)
            {
                int n = queue[qh++];
                // The goal test happens on dequeue, so breadth-first order gives the node within
                // one step of the goal that is fewest steps away, with diagonals counting as one
                // step.
                if (Near(n, goal)) { found = n; break; }
                if (expanded >= MaxSearchNodes) { overBudget = true; break; }
                expanded++;

                int nx = n % w, nz = n / w;
                // This is the squared grid distance to the goal; the explored node with the
                // smallest value is the fallback target.
                int dd = (nx - gx) * (nx - gx) + (nz - gz) * (nz - gz);
                if (dd < bestD) { bestD = dd; nearest = n; }

                NodePos(n, corner, out float px, out float pz);
                float pg = fitGround[n];
                for (int dir = 0; dir < 8; dir++)
                {
                    int mx = nx + StepX[dir], mz = nz + StepZ[dir];
                    if (mx < 0 || mz < 0 || mx > maxX || mz > maxZ) continue;
                    int m = mz * w + mx;
                    if (visit[m] == stamp || !NodeFits(m, corner, r, h)) continue;
                    NodePos(m, corner, out float qx, out float qz);
                    // Checked at the midpoint as well, because that is where the actor passes.
                    float mxp = (px + qx) * 0.5f, mzp = (pz + qz) * 0.5f;
                    if (Math.Abs(fitGround[m] - pg) > stepUp) continue;
                    if (!Sim.FitsGrid(mxp, mzp, r, h, false, searchKeys, out float midFloor)) continue;
                    if (searchBodies && !Sim.BodyFree(mxp, mzp, r, h, midFloor, searchIgnore)) continue;
                    // Marking nodes as visited when they are queued puts each node in the queue
                    // only once, so Width * Depth slots are enough.
                    visit[m] = stamp; parent[m] = n;
                    queue[qt++] = m;
                }
            }

            NodesThisTick += expanded;
            NodesTotal += expanded;
            PeakNodesPerTick = Math.Max(PeakNodesPerTick, NodesThisTick);
            Searches++;
            a.AiSearches++;
            a.AiPathPos = 0;
            a.AiPathGoal = goal;

            if (found < 0 && overBudget && nearest != start)
            {
                // Walks to the explored node nearest the goal, unless the previous partial goal
                // was nearer and has been reached again.
                int p = a.AiPartial, ddx = p % w - gx, ddz = p / w - gz;
                // A remembered partial goal nearer than this search's best is kept only if this
                // search reached it again. Otherwise found stays -1 and the search fails.
                if (p < 0 || ddx * ddx + ddz * ddz >= bestD) found = nearest;
                else if (visit[p] == stamp) found = p;
            }
            a.AiPartial = found >= 0 & overBudget ? found : -1;

            if (found < 0)
            {
                FailedSearches++;
                a.AiPathLen = 0;
                a.AiPathFails++;
                // The backoff is 105, 210, 315, then 420 ticks for the first through fourth and
                // later failures.
                a.AiRepath = GiveUpTicks * Math.Min(a.AiPathFails, 4);
                return start < 0 ? ResultNoStart : qh < qt ? ResultLimit : ResultUnreachable;
            }

            int len = 0;
            // This follows parent links back from found, leaving start out, then keeps the first
            // PathMax steps in forward order; a 20-step route keeps steps 1 to 16.
            for (int i = found; i != start; i = parent[i]) trail[len++] = i;
            int keep = Math.Min(len, PathMax);
            for (int i = 0; i < keep; i++) a.AiPath[i] = trail[len - 1 - i];
            a.AiPathLen = keep;
            a.AiPathFails = 0;
            a.AiRepath = RepathTicks;
            return overBudget ? ResultLimit : ResultFound;
        }

        // The fitting node nearest the actor among the node it stands on and its eight neighbours.
        int StartNode(Shooter98Actor a, bool corner, float r, float h)
        {
            Shooter98Level lv = Sim.Level;
            int w = lv.Width, d = lv.Depth;
            int maxX = corner ? w - 2 : w - 1, maxZ = corner ? d - 2 : d - 1;
            int n = NodeAt(a.X, a.Z, corner);
            int best = -1;
            float bestD = float.PositiveInfinity;
            for (int k = -1; k < 8; k++)
            {
                int mx = n % w + (k < 0 ? 0 : StepX[k]), mz = n / w + (k < 0 ? 0 : StepZ[k]);
                if (mx < 0 || mz < 0 || mx > maxX || mz > maxZ) continue;
                int m = mz * w + mx;
                if (!NodeFits(m, corner, r, h)) continue;
                NodePos(m, corner, out float px, out float pz);
                float dd = (px - a.X) * (px - a.X) + (pz - a.Z) * (pz - a.Z);
                if (dd < bestD) { bestD = dd; best = m; }
            }
            return best;
        }

        bool NodeFits(int n, bool corner, float r, float h)
        {
            // The fit is cached per node for one search. That holds because radius, height, keys
            // and body settings stay fixed within a search.
            if (fitStamp[n] != stamp)
            {
                fitStamp[n] = stamp;
                NodePos(n, corner, out float x, out float z);
                fitOk[n] = Sim.FitsGrid(x, z, r, h, false, searchKeys, out fitGround[n])
                    && (!searchBodies
                        || Sim.BodyFree(x, z, r, h, fitGround[n], searchIgnore));
            }
            return fitOk[n];
        }
    }
}
