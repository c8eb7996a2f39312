using UnityEngine;

namespace InternetCafeIdle
{
    // SpaceRtsEnums.cs declares SpaceRtsMenuStep as well, with the same members: that copy is
    // built, this one is left out.
#if SPACERTS_MENU_STEP_COPY
    internal enum SpaceRtsMenuStep
    {
        None,
        Moved,
        Activated,
        Changed,
        Refused
    }
#endif

    // Shared focus for every launch and settings screen, so keyboard and pointer drive them identically.
    internal sealed class SpaceRtsMenu
    {
        /// <summary>
        /// Add ignores rows beyond this count, so row indices above 7 never exist.
        /// </summary>
        public const int MaxRows = 8;

        private readonly int[] x = new int[MaxRows];
        private readonly int[] y = new int[MaxRows];
        private readonly int[] w = new int[MaxRows];
        private readonly int[] h = new int[MaxRows];
        private readonly bool[] value = new bool[MaxRows];
        public readonly bool[] Enabled = new bool[MaxRows];

        public int Count { get; private set; }
        public int Selected { get; set; }

        /// <summary>
        /// Rows out of range count as not being value rows.
        /// </summary>
        public bool IsValueRow(int row) { return row >= 0 && row < Count && value[row]; }
        public void Clear() { Count = 0; }

        public void Add(int rowX, int rowY, int width, int height, bool isValue = false, bool enabled = true)
        {
            if (Count >= MaxRows) return;
            x[Count] = rowX;
            y[Count] = rowY;
            w[Count] = width;
            h[Count] = height;
            value[Count] = isValue;
            Enabled[Count] = enabled;
            Count++;
        }

        public int RowAt(int px, int py)
        {
            for (int i = 0; i < Count; i++)
            {
                if (px >= x[i] && py >= y[i] && px < x[i] + w[i] && py < y[i] + h[i]) return i;
            }
            return -1;
        }

        public bool Select(int row)
        {
            // For a disabled or out-of-range row, Selected is left unchanged and false is
            // returned.
            if (row < 0 || row >= Count || !Enabled[row]) return false;
            Selected = row;
            return true;
        }

        // direction is meaningful for Changed: -1 previous or left, +1 next or right.
        // for Changed: pointer on the left third of a value row is -1, otherwise +1.
        public SpaceRtsMenuStep Step(SpaceRtsKeys keys, in SpaceRtsInputFrame frame, bool pointerMoved, out int row, out int direction)
        {
            row = Selected;
            direction = 0;
            // Returning early here keeps the lookups below from indexing an empty menu.
            if (Count == 0) return SpaceRtsMenuStep.None;
            int hovered = frame.Inside ? RowAt(frame.X, frame.Y) : -1;

            // A click is handled before any keys in the same frame. Clicking a disabled row
            // reports Refused with that row, without moving focus.
            if (frame.LeftDown && hovered >= 0)
            {
                row = hovered;
                if (!Enabled[hovered]) return SpaceRtsMenuStep.Refused;
                Selected = hovered;
                if (value[hovered])
                {
                    // With x=100 and w=90, clicks at 100–129 step back and clicks at 130–189 step
                    // forward.
                    direction = frame.X < x[hovered] + w[hovered] / 3 ? -1 : 1;
                    return SpaceRtsMenuStep.Changed;
                }
                return SpaceRtsMenuStep.Activated;
            }

            if (keys.WasPressed(SpaceRtsKeys.Up) || keys.WasPressed(SpaceRtsKeys.Down))
            {
                // If both Up and Down are pressed, Up wins.
                int step = keys.WasPressed(SpaceRtsKeys.Up) ? -1 : 1;
                for (int i = 1; i <= Count; i++)
                {
                    // Wraps in both directions. The double modulo keeps the result non-negative:
                    // Selected 0, step -1, Count 5 gives 4. The first enabled row wins, and if
                    // only the current row is enabled the result is None.
                    int next = ((Selected + step * i) % Count + Count) % Count;
                    if (!Enabled[next]) continue;
                    bool moved = next != Selected;
                    Selected = next;
                    row = next;
                    return moved ? SpaceRtsMenuStep.Moved : SpaceRtsMenuStep.None;
                }
                return SpaceRtsMenuStep.None;
            }

            // Selected is used as an index here, so it must stay within 0 to Count-1.
            if (value[Selected] && Enabled[Selected])
            {
                if (keys.WasPressed(SpaceRtsKeys.Left) || keys.WasPressed(SpaceRtsKeys.Right))
                {
                    direction = keys.WasPressed(SpaceRtsKeys.Left) ? -1 : 1;
                    return SpaceRtsMenuStep.Changed;
                }
            }

            if (keys.WasPressed(SpaceRtsKeys.Enter))
            {
                if (!Enabled[Selected]) return SpaceRtsMenuStep.Refused;
                if (value[Selected])
                {
                    // Enter on a value row always steps forward.
                    direction = 1;
                    return SpaceRtsMenuStep.Changed;
                }
                return SpaceRtsMenuStep.Activated;
            }

            // Hover moves focus only when the pointer moved, so a pointer sitting still does not
            // undo keyboard navigation.
            if (pointerMoved && hovered >= 0 && hovered != Selected && Enabled[hovered])
            {
                Selected = hovered;
                row = hovered;
                return SpaceRtsMenuStep.Moved;
            }
            return SpaceRtsMenuStep.None;
        }
    }
}
