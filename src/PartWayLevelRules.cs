/*
 * Applies goal-flag effects to a running sim. When flag bit 4 is set, every door mover tagged 1
 * loses its key requirement. When bit 2 is set, pad floor cells get their darkened texture and
 * PadDarkLight, and tag-4 movers that are idle at home are activated. Bit 4 is handled before the
 * bit-2 early return, so either flag works without the other.
 */
using System;

namespace InternetCafeIdle
{
    /// Goal-flag consequences for the Partway levels: unlocking doors and darkening used pads.
    public static class PartWayLevelRules
    {
        public const int PadDarkLight = 8;

        /// <summary>
        /// Swaps floor texture 22 for 32 and 28 for 33, and tracks the bounding box of the changed
        /// cells. Column is i % Width and row is i / Width, so on a width-10 level index 23 is
        /// column 3, row 2. maxX stays -1 when nothing changed, which skips the region update.
        /// Because 32 and 33 are not matched again, a repeat call changes no cells.
        /// </summary>
        static void DarkenPads(Shooter98Level lv)
        {
            int minX = int.MaxValue, minZ = int.MaxValue, maxX = -1, maxZ = -1;
            for (int i = 0; i < lv.FloorTex.Length; i++)
            {
                short t = lv.FloorTex[i];
                if (t != 22 && t != 28) continue;
                lv.FloorTex[i] = (short)(t == 22 ? 32 : 33);
                lv.Light[i] = PadDarkLight;
                int c = i % lv.Width, r = i / lv.Width;
                minX = Math.Min(minX, c);
                minZ = Math.Min(minZ, r);
                maxX = Math.Max(maxX, c);
                maxZ = Math.Max(maxZ, r);
            }

            if (maxX >= 0) lv.UpdateRegion(minX, minZ, maxX, maxZ);
        }

        public static void Apply(Shooter98Sim sim)
        {
            Shooter98Mover[] movers = sim.Movers;
            if ((sim.GoalFlags & 4) != 0)
            {
                for (int i = 0; i < movers.Length; i++)
                {
                    if (movers[i].Tag == 1 && movers[i].Kind == Shooter98MoverKind.Door) movers[i].KeyMask = 0;
                }
            }

            if ((sim.GoalFlags & 2) == 0) return;

            DarkenPads(sim.Level);
            for (int i = 0; i < movers.Length; i++)
            {
                Shooter98Mover m = movers[i];
                if (m.Tag == 4 && m.Dir == 0 && m.Pos == m.Home) sim.Activate(m, -1);
            }
        }
    }
}
