namespace InternetCafeIdle
{
    // Grid placement for the licence desktop's program icons. Placement is a pure, testable function of the icons'
    // current positions and the licence catalogue order; the caller applies the result by index.
    public static class LicenceDesktopIconLayout
    {
        // Icons whose x positions are closer than this are treated as the same display column.
        // Tolerates float noise without merging distinct columns.
        public const float ColumnTolerance = 10f;

        // Sorts the icons known by (x, y) into reading order: columns left-to-right, and top-to-bottom within a column.
        public static void SortReadingOrder(float[] x, float[] y, int[] order)
        {
            // n comes from order, so x and y must each hold at least n entries.
            int n = order.Length;
            for (int i = 0; i < n; i++) order[i] = i;
            // This is an insertion sort. Because ComesBefore is strict, icons that compare equal
            // keep their index order.
            for (int i = 1; i < n; i++)
            {
                int icon = order[i];
                int j = i - 1;
                while (j >= 0 && ComesBefore(x, y, icon, order[j])) { order[j + 1] = order[j]; j--; }
                order[j + 1] = icon;
            }
        }

        // Assigns one target cell per icon: catalogue programs (catalogRank[i] is the icon's catalogue rank, or -1 when it has
        // none) take the first cells in reading order, in catalogue order; every other icon then takes the following cells in
        // its own reading order. order and target are caller-owned scratch arrays of at least the icon count; target[i] is the
        // index of the icon whose current cell icon i moves to. Pure, so it can be verified without building a Unity scene.
        public static void AssignSlots(float[] x, float[] y, int[] catalogRank, int catalogCount, int[] order, int[] target)
        {
            int n = order.Length;
            SortReadingOrder(x, y, order);

            for (int i = 0; i < n; i++) target[i] = -1;

            // First pass: catalogue programs take the first cells in reading order, in catalogue order.
            int nextCell = 0; // reading-order index of the next free cell
            // Each rank places at most one icon. Extra icons sharing a rank wait for the second
            // pass, and a rank with no icon leaves no gap.
            for (int r = 0; r < catalogCount; r++)
            {
                for (int i = 0; i < n; i++)
                {
                    if (catalogRank[i] == r && target[i] < 0)
                    {
                        target[i] = order[nextCell++];
                        break;
                    }
                }
            }

            // Second pass: every icon not placed above takes the next cell, in reading order.
            for (int i = 0; i < n; i++)
            {
                int icon = order[i];
                // Each icon takes exactly one cell and nextCell reaches n, so target is a
                // permutation of the icon indices.
                if (target[icon] < 0) target[icon] = order[nextCell++];
            }
        }

        private static bool ComesBefore(float[] x, float[] y, int a, int b)
        {
            float dx = x[a] - x[b];
            // A gap of exactly 10 counts as separate columns. Example: x values 100 and 108 share
            // a column, while 100 and 110 do not.
            if (dx <= -ColumnTolerance || dx >= ColumnTolerance) return dx < 0f;
            // Larger Y comes first because engine Y grows upward.
            return y[a] > y[b]; // same column: the higher icon (larger engine Y) comes first
        }
    }
}
