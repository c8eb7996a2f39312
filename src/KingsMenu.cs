namespace InternetCafeIdle
{
    // Selectable row stack with the classic RTS menu cursor. Up/Down wrap and skip greyed rows; Left/Right adjusts a value
    // row; Enter or a click activates. Built per screen: Clear, then Add one rect per row in selection order.
    internal sealed class KingsMenu
    {
        /// <summary>
        /// Add ignores rows beyond this limit.
        /// </summary>
        public const int MaxRows = 8;
        public readonly bool[] Enabled = new bool[MaxRows];
        private readonly int[] x = new int[MaxRows];
        private readonly int[] y = new int[MaxRows];
        private readonly int[] w = new int[MaxRows];
        private readonly int[] h = new int[MaxRows];
        private readonly bool[] value = new bool[MaxRows];

        public int Count { get; private set; }
        public int Selected { get; set; }

        public bool IsValueRow(int row)
        {
            return row >= 0 && row < Count && value[row];
        }

        public void Clear()
        {
            // Selected is not reset here. Step indexes value[Selected] and Enabled[Selected]
            // directly, so it must stay a valid index below MaxRows.
            Count = 0;
        }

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
                // When row rects overlap, the row added first wins.
                if (px >= x[i] && py >= y[i] && px < x[i] + w[i] && py < y[i] + h[i]) return i;
            }
            return -1;
        }

        // Selects a row if it is enabled (a click path; keyboard/step navigation skips disabled rows).
        public bool Select(int row)
        {
            if (row < 0 || row >= Count || !Enabled[row]) return false;
            Selected = row;
            return true;
        }

        // Advances the menu by one frame of input. `row` is the row the step acted on (the selection when nothing happened)
        // and `direction` is -1/+1 for a value step, 0 otherwise.
        public SpaceRtsMenuStep Step(KingsKeys keys, in KingsInputFrame frame, bool pointerMoved, out int row, out int direction)
        {
            row = Selected;
            direction = 0;
            if (Count == 0) return SpaceRtsMenuStep.None;

            // Only one action is taken per frame, in this priority: click, Up/Down, Left/Right,
            // Enter, then hover.
            int pointerRow = frame.Inside ? RowAt(frame.X, frame.Y) : -1;
            if (frame.LeftDown && pointerRow >= 0)
            {
                row = pointerRow;
                if (!Enabled[pointerRow]) return SpaceRtsMenuStep.Refused; // disabled row: visible but not operable
                Selected = pointerRow;
                if (value[pointerRow])
                {
                    // A click in the left third steps back, and anywhere else steps forward.
                    // Example: x 100 and width 90 give -1 for X below 130.
                    direction = frame.X < x[pointerRow] + w[pointerRow] / 3 ? -1 : 1;
                    return SpaceRtsMenuStep.Changed;
                }
                return SpaceRtsMenuStep.Activated;
            }

            if (keys.WasPressed(KingsKeys.Up) || keys.WasPressed(KingsKeys.Down))
            {
                // Up wins when Up and Down are pressed on the same tick.
                int step = keys.WasPressed(KingsKeys.Up) ? -1 : 1;
                // Tries at most Count rows, ending back on Selected. If that is the only enabled
                // row the result is None, and it is also None when no row is enabled.
                for (int i = 1; i <= Count; i++)
                {
                    // The double modulo keeps the index non-negative. Example: Selected 0, step
                    // -1, Count 5 gives (-1 % 5 + 5) % 5 = 4.
                    int candidate = ((Selected + step * i) % Count + Count) % Count;
                    if (Enabled[candidate])
                    {
                        bool moved = candidate != Selected;
                        Selected = candidate;
                        row = candidate;
                        return moved ? SpaceRtsMenuStep.Moved : SpaceRtsMenuStep.None;
                    }
                }
                return SpaceRtsMenuStep.None;
            }

            // Left wins over Right. A disabled value row ignores both.
            if (value[Selected] && Enabled[Selected] && (keys.WasPressed(KingsKeys.Left) || keys.WasPressed(KingsKeys.Right)))
            {
                direction = keys.WasPressed(KingsKeys.Left) ? -1 : 1;
                return SpaceRtsMenuStep.Changed;
            }
            if (keys.WasPressed(KingsKeys.Enter))
            {
                if (!Enabled[Selected]) return SpaceRtsMenuStep.Refused;
                if (value[Selected])
                {
                    // Enter on a value row steps forward, the same as Right.
                    direction = 1;
                    return SpaceRtsMenuStep.Changed;
                }
                return SpaceRtsMenuStep.Activated;
            }
            // Hover only selects when the pointer actually moved, so a still pointer never undoes
            // a keyboard choice.
            if (pointerMoved && pointerRow >= 0 && pointerRow != Selected && Enabled[pointerRow])
            {
                Selected = pointerRow;
                row = pointerRow;
                return SpaceRtsMenuStep.Moved;
            }
            return SpaceRtsMenuStep.None;
        }
    }
}
