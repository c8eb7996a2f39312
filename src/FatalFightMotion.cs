namespace InternetCafeIdle
{
    // Directional input and special-move motions, read from a fighter's own
    // fixed-size input history so that looking back is an O(1) array read.
    public struct FatalFightInput
    {
        public const int Up = 1;
        public const int Down = 2;
        public const int Left = 4;
        public const int Right = 8;
        public const int LightPunch = 16;
        public const int HeavyPunch = 32;
        public const int LightKick = 64;
        public const int HeavyKick = 128;
        public const int Directions = Up | Down | Left | Right;
        public const int Buttons = LightPunch | HeavyPunch | LightKick | HeavyKick;
        public const int Punches = LightPunch | HeavyPunch;
        public const int Kicks = LightKick | HeavyKick;

        // One frame's held input: directions in the low nibble, the attack
        // buttons in the high nibble.
        public byte Bits;

        public FatalFightInput(int bits) => Bits = (byte)bits;
        public bool Has(int bit) => (Bits & bit) != 0;
    }

    // Directions here are facing-relative in numpad notation: 5 neutral, 4 back,
    // 6 forward, 2 down, 8 up, 1/3 down-back/down-forward, 7/9 up-back/up-forward.
    public static class FatalFightMotion
    {
        public const int HistoryLength = 64;
        /// <summary>
        /// This works as a mask because 64 is a power of two. Negative frames wrap too: -1 &amp; 63
        /// is 63.
        /// </summary>
        public const int HistoryMask = HistoryLength - 1;

        // How long each part of a motion may take, in sim frames.
        public const int DownForwardWindow = 12;
        public const int DownWindow = 16;
        public const int BackWindow = 3;
        public const int ChargeFrames = 30;
        public const int ChargeReleaseWindow = 10;
        public const int ForwardWindow = 8;
        public const int ButtonBuffer = 5;

        /// <summary>
        /// dir is the numpad number 1 to 9, which fits in the low nibble. It is stored as that
        /// number, not as the Up/Down/Left/Right bits.
        /// </summary>
        public static byte Pack(int dir, int bits) => (byte)(dir | (bits & FatalFightInput.Buttons));
        public static int Dir(byte[] history, int frame)
        {
            int dir = history[frame & HistoryMask] & FatalFightInput.Directions;
            // An empty nibble reads as neutral, so IsDown and IsUp never see 0.
            return dir != 0 ? dir : 5;
        }

        public static bool IsBack(int dir)
            => dir == 1 || dir == 4 || dir == 7;
        public static bool IsForward(int dir)
            => dir == 3 || dir == 6 || dir == 9;
        public static bool IsDown(int dir) => dir <= 3;
        public static bool IsUp(int dir) => dir >= 7;

        // Held direction bits -> facing-relative numpad direction.
        public static int RelativeDir(int bits, int facing)
        {
            int forward = facing > 0 ? FatalFightInput.Right : FatalFightInput.Left;
            int back = facing > 0 ? FatalFightInput.Left : FatalFightInput.Right;
            int fx = ((bits & forward) != 0 ? 1 : 0) - ((bits & back) != 0 ? 1 : 0);
            int fy = ((bits & FatalFightInput.Up) != 0 ? 1 : 0) - ((bits & FatalFightInput.Down) != 0 ? 1 : 0);
            // Opposite directions held together cancel. Example: facing right with Down|Right held
            // gives 5 + 1 - 3 = 3.
            return 5 + fx + 3 * fy;
        }

        // Down, then down-forward, shortly before the press.
        public static bool DownForward(byte[] history, int pressFrame, int now)
            => DownThen(history, pressFrame, now, 3);

        // Down, down-back, then back, shortly before the press.
        public static bool DownBackBack(byte[] history, int pressFrame, int now)
        {
            int oldest = now - HistoryMask;
            // The frame must be strictly after oldest, because DownThen starts from frame - 1,
            // which must still be in the history.
            for (int frame = pressFrame; frame >= pressFrame - BackWindow && frame > oldest; frame--)
                if (Dir(history, frame) == 4
                    && DownThen(history, frame - 1, now, 1))
                    return true;
            return false;
        }
        private static bool DownThen(byte[] history, int pressFrame, int now, int diagonal)
        {
            int oldest = now - HistoryMask;
            for (int frame = pressFrame; frame >= pressFrame - DownForwardWindow && frame >= oldest; frame--)
            {
                if (Dir(history, frame) != diagonal) continue;
                for (int back = frame - 1; back >= frame - DownWindow && back >= oldest; back--)
                    if (Dir(history, back) == 2) return true;
            }
            return false;
        }

        // Back held for at least ChargeFrames, then forward shortly before the press.
        public static bool ChargeBackForward(byte[] history, int pressFrame, int now)
        {
            int oldest = now - HistoryMask;
            for (int frame = pressFrame; frame >= pressFrame - ForwardWindow && frame >= oldest; frame--)
            {
                if (!IsForward(Dir(history, frame))) continue;
                for (int back = frame - 1; back >= frame - ChargeReleaseWindow && back >= oldest; back--)
                {
                    if (!IsBack(Dir(history, back))) continue;
                    int held = 0;
                    // Counts the back run that ends at this frame, stopping at the oldest slot.
                    // All 30 frames of charge must therefore still be in the 64-frame history.
                    for (int i = back; i >= oldest && IsBack(Dir(history, i)); i--) held++;
                    // A short run ends the search for this forward frame; older back frames are
                    // not tried.
                    if (held < ChargeFrames) break;
                    return true;
                }
            }
            return false;
        }
    }
}
