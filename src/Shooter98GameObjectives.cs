namespace InternetCafeIdle
{
    /// <summary>
    /// Tracks a level's tasks: which bullets the player has seen done. A bullet once done
    /// stays done; Current is the first one not yet done.
    /// </summary>
    public sealed class Shooter98GameObjectives
    {
        public int Count { get { return list.Length; } }
        public int Current { get; private set; }          // index of the first not-done, Count when none
        public bool AllDone { get { return Current >= list.Length; } }
        public Shooter98GameObjective this[int index] { get { return list[index]; } }
        public bool IsDone(int index) { return index >= 0 && index < list.Length && done[index]; }

        /// <summary>The text key for the current bullet, or null.</summary>
        public string CurrentKey { get { return Current < list.Length ? list[Current].TextKey : null; } }

        /// <summary>
        /// A null level or null Objectives leaves the tracker with an empty list, and AllDone is
        /// then true at once.
        /// </summary>
        public void Reset(Shooter98GameLevel level)
        {
            list = level != null && level.Objectives != null ? level.Objectives : None;
            // The array is grown, never shrunk, so a shorter later level reuses the larger one.
            if (done.Length < list.Length) done = new bool[list.Length];
            System.Array.Clear(done, 0, done.Length);   // cleared over the held length
            Current = 0;
        }

        /// <summary>
        /// Marks every requirement that holds and advances past the done prefix. Done bullets may
        /// lie beyond a gap, so one scan records them all and the advance stops at the first
        /// hole. Returns true when Current moved.
        /// </summary>
        public bool Update(Shooter98Sim sim, Shooter98Actor player)
        {
            // Done flags latch. A KeyHeld bullet stays done even if the key is later lost, and
            // bullets past a hole are recorded too.
            for (int a = 0; a < list.Length; a++)
                if (!done[a] && Holds(list[a], sim, player))
                    done[a] = true;
            // Example: done = [T, F, T] gives Current 1. Once index 1 holds, Current jumps
            // straight to 3, which equals Count, and AllDone becomes true.
            int next = 0;
            while (next < list.Length && done[next]) next++;
            bool changed = next != Current;
            Current = next;
            return changed;
        }

        /// <summary>One requirement evaluated from the current state.</summary>
        public static bool Holds(Shooter98GameObjective o, Shooter98Sim sim, Shooter98Actor player)
        {
            switch (o.Kind)
            {
                case Shooter98GameObjectiveKind.KeyHeld:
                    // A zero mask would trivially match, so Arg 0 never holds.
                    return (player.Keys & o.Arg) == o.Arg && o.Arg != 0;
                case Shooter98GameObjectiveKind.SwitchUsed:
                    return o.Arg >= 0 && o.Arg < sim.Switches.Length && sim.Switches[o.Arg].Used;
                case Shooter98GameObjectiveKind.MoverOpen:
                    // True while the mover is away from its home position.
                    return o.Arg >= 0 && o.Arg < sim.Movers.Length && sim.Movers[o.Arg].Pos != sim.Movers[o.Arg].Home;
                case Shooter98GameObjectiveKind.GoalFlag:
                    // Arg is a bit index. C# masks an int shift count to its low five bits, so
                    // only 0–31 mean distinct flags.
                    return (sim.GoalFlags & (1 << o.Arg)) != 0;
                case Shooter98GameObjectiveKind.TargetDead:
                    return TargetDead(sim, o.Arg);
                case Shooter98GameObjectiveKind.Area:
                    float s = sim.Level.CellSize;
                    // Floor rather than a cast, so a coordinate of -0.5 maps to cell -1, not cell
                    // 0.
                    int cx = (int)System.Math.Floor(player.X / s);
                    int cz = (int)System.Math.Floor(player.Z / s);
                    // Bounds are inclusive on both ends, and a dead player never counts as inside.
                    return player.Alive && cx >= o.X0 && cx <= o.X1 && cz >= o.Z0 && cz <= o.Z1;
                case Shooter98GameObjectiveKind.Exited:
                    return sim.Mission == Shooter98MissionState.Exited;
                default:
                    return false;
            }
        }

        /// <summary>Every target of this kind dead, and at least one of them present.</summary>
        private static bool TargetDead(Shooter98Sim sim, int kind)
        {
            bool any = false;
            for (int a = 0; a < sim.Actors.Length; a++)
            {
                Shooter98Actor x = sim.Actors[a];
                // Inactive actors, other kinds, and actors for which Has(1) is true are not
                // counted.
                if (!x.Active || x.Kind != kind || x.Has(1)) continue;
                any = true;
                if (x.Alive) return false;
            }
            // False when no such actor is present, so a level with none of that kind never
            // completes this bullet.
            return any;
        }

        private Shooter98GameObjective[] list = None;
        private bool[] done = new bool[0];   // capacity may exceed Count; index with the held count
        private static readonly Shooter98GameObjective[] None = new Shooter98GameObjective[0];
    }
}
