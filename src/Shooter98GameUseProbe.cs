using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// The Use probe: the switch or door a line from the player hits first. Index is -1
    /// when the target has none.
    /// </summary>
    public static class Shooter98GameUseProbe
    {
        /// <summary>
        /// Walks the grid cells along the player's facing up to the use range; the first
        /// switch, usable mover or blocking cell wins.
        /// </summary>
        public static Shooter98GameUseTarget Probe(Shooter98Sim sim, Shooter98Actor a,
            out int index, out bool locked)
        {
            index = -1;
            locked = false;
            Shooter98Level level = sim.Level;
            // Yaw 0 faces +Z: sin gives the X component and cos the Z component of a unit
            // direction, so ray parameters are in metres.
            float fx = (float)Math.Sin(a.Yaw), fz = (float)Math.Cos(a.Yaw);
            // Range is counted from the actor's centre, so the body radius is added to the use
            // range.
            float range = a.Radius + sim.Config.UseRange;
            float cs = level.CellSize;

            // DDA over the cells crossed, in boundary-crossing order, stopping at `range`.
            int cx = (int)Math.Floor(a.X / cs), cz = (int)Math.Floor(a.Z / cs);
            // On a zero component the step is -1 but never taken, because that axis's tMax is
            // infinite.
            int stepX = fx > 0f ? 1 : -1, stepZ = fz > 0f ? 1 : -1;
            // Distance along the ray to the first X boundary. Example: X 2.5, cell 1, fx 1 gives
            // 0.5.
            float tMaxX = Math.Abs(fx) < 1e-9f ? float.PositiveInfinity
                : ((stepX > 0 ? (cx + 1) * cs : cx * cs) - a.X) / fx;
            float tMaxZ = Math.Abs(fz) < 1e-9f ? float.PositiveInfinity
                : ((stepZ > 0 ? (cz + 1) * cs : cz * cs) - a.Z) / fz;
            // Distance along the ray between consecutive X boundaries.
            float dt = Math.Abs(fx) < 1e-9f ? float.PositiveInfinity : cs / Math.Abs(fx);
            float dtz = Math.Abs(fz) < 1e-9f ? float.PositiveInfinity : cs / Math.Abs(fz);
            // One boundary per loop. The distance is measured where the ray crosses it.
            for (int step = 0; step < 64; step++)
            {
                float cross;
                // On a tie the Z boundary is crossed first.
                if (tMaxX < tMaxZ) { cross = tMaxX; tMaxX += dt; cx += stepX; }
                else { cross = tMaxZ; tMaxZ += dtz; cz += stepZ; }
                if (cross > range) return Shooter98GameUseTarget.None;
                // Outside the grid, a blocking cell ends the probe with no target; otherwise the
                // walk continues.
                if (!level.InBounds(cx, cz))
                {
                    if (sim.BlocksAt(cx, cz, a, a.Y)) return Shooter98GameUseTarget.None;
                    continue;
                }
                int ci = cz * level.Width + cx;
                int si = sim.cellSwitch[ci];
                if (si >= 0)
                {
                    Shooter98Switch sw = sim.Switches[si];
                    // A used switch that is once-only, or whose action is one-way, no longer
                    // answers.
                    if (sw.Used && (sw.Once || OneWay(sw.A.Kind))) return Shooter98GameUseTarget.None;
                    index = si;
                    // Locked when any bit of the mask is missing from the actor's keys. The switch
                    // is still reported.
                    locked = (sw.KeyMask & ~a.Keys) != 0;
                    return Shooter98GameUseTarget.Switch;
                }
                int mi = sim.cellMover[ci];
                if (mi >= 0 && sim.Movers[mi].UseActivated)
                {
                    Shooter98Mover m = sim.Movers[mi];
                    index = mi;
                    locked = (m.KeyMask & ~a.Keys) != 0;
                    bool isDoor = m.Kind == Shooter98MoverKind.Door;
                    // Only a door that is opening, or resting away from home, is skipped. A
                    // closing or locked door is still reported.
                    if (isDoor && !locked && (m.Dir > 0 || (m.Dir == 0 && m.Pos != m.Home)))
                    {
                        // An opening or open door needs no response by use.
                        index = -1;
                        return Shooter98GameUseTarget.None;
                    }
                    return isDoor ? Shooter98GameUseTarget.Door : Shooter98GameUseTarget.Lift;
                }
                // Reached only when the mover is not use-activated. It reports the mover's index
                // as Fixed.
                if (mi >= 0 && sim.Movers[mi].Dir == 0
                    && sim.Movers[mi].Pos == sim.Movers[mi].Home
                    && sim.BlocksAt(cx, cz, a, a.Y))
                {
                    // A resting mover that blocks in its own cell.
                    index = mi;
                    return Shooter98GameUseTarget.Fixed;
                }
                if (sim.BlocksAt(cx, cz, a, a.Y))
                {
                    return Shooter98GameUseTarget.None;
                }
            }
            return Shooter98GameUseTarget.None;
        }

        /// <summary>Actions that cannot be used again once done.</summary>
        static bool OneWay(Shooter98ActionKind kind)
        {
            return kind == Shooter98ActionKind.Open || kind == Shooter98ActionKind.Exit
                || kind == Shooter98ActionKind.SetFlag;
        }
    }
}
