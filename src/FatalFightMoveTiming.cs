namespace InternetCafeIdle
{
    /// <summary>
    /// One move's timing: its length, its active windows, its forward travel per tick, and the frames of
    /// its cancel and invulnerability windows.
    /// </summary>
    public sealed class FatalFightMoveTiming
    {
        /// <summary>The most active windows a move has.</summary>
        public const int MaxWindows = 4;

        public FatalFightMove Move;
        public bool Present;
        public bool Loop;
        public int Ticks;
        public int Frames;
        public int Active;
        public int Recovery;

        /// <summary>How many active windows this move has.</summary>
        public int WindowCount;
        public int SpeedPerFrame;

        /// <summary>`Travel[tick]` is the moving side's forward offset at that tick.</summary>
        public int[] Travel;
        public int[] BodyOffset;

        /// <summary>The forward travel this tick adds over the one before it.</summary>
        public int TravelDelta(int frame)
        {
            // Outside the array, or with no Travel, the move adds nothing.
            if (Travel == null || frame < 0 || frame >= Travel.Length) return 0;
            // Travel is cumulative, so tick 0 adds its own value. With {2, 5, 9}, tick 1 adds 3.
            return Travel[frame] - (frame > 0 ? Travel[frame - 1] : 0);
        }

        /// <summary>The forward travel the whole move covers.</summary>
        public int TravelTotal
        {
            // Travel is cumulative, so the last entry is the total.
            get { return Travel == null ? 0 : Travel[Travel.Length - 1]; }
        }

        /// <summary>`BodyOffset` for this tick, clamped to its ends; zero where there is none.</summary>
        public int BodyOffsetAt(int tick)
        {
            if (BodyOffset == null || BodyOffset.Length == 0) return 0;
            // Ticks past either end take the nearest entry. With 5 entries, tick 9 reads index 4
            // and tick -2 reads index 0.
            return BodyOffset[tick < 0 ? 0 : tick >= BodyOffset.Length ? BodyOffset.Length - 1 : tick];
        }

        /// <summary>Whether this frame lies inside any of the move's active windows.</summary>
        public bool IsActiveFrame(int frame)
        {
            for (int i = 0; i < WindowCount; i++)
            {
                // Windows are half-open: WindowStart is included and WindowEnd is not.
                if (frame >= WindowStart[i] && frame < WindowEnd[i]) return true;
            }
            return false;
        }

        /// <summary>The end of the move's last active window, or 0 if it has none.</summary>
        public int LastActiveEnd
        {
            // Relies on the windows being stored in order.
            get { return WindowCount > 0 ? WindowEnd[WindowCount - 1] : 0; }
        }

        /// <summary>Whether `frame` sits in the move's cancel window; false where it has none.</summary>
        public bool InCancelWindow(int frame)
        {
            // A CancelStart of -1 means no window, whatever CancelEnd holds.
            return CancelStart >= 0 && frame >= CancelStart && frame < CancelEnd;
        }

        /// <summary>Whether `frame` sits in the move's invulnerability window; false where it has none.</summary>
        public bool InInvulWindow(int frame)
        {
            return InvulStart >= 0 && frame >= InvulStart && frame < InvulEnd;
        }

        // -1 = absent: the move has no such frame or window.
        public int Startup = -1;

        /// <summary>The frames of the active windows, in order.</summary>
        public readonly int[] WindowStart = new int[MaxWindows];
        public readonly int[] WindowEnd = new int[MaxWindows];
        public int CancelStart = -1, CancelEnd = -1;
        public int InvulStart = -1, InvulEnd = -1;
        public int TakeOff = -1, Apex = -1, Land = -1, Contact = -1, Grab = -1, Release = -1;
    }
}
