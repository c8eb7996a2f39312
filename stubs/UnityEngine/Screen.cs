// Stand-in for the Unity engine: screen and cursor (not Unity itself; see README).
namespace UnityEngine
{
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1
    }

    public enum CursorMode
    {
        Auto = 0
    }

    /// <summary>A refresh rate as a ratio (numerator / denominator hertz).</summary>
    public struct RefreshRate
    {
        private readonly uint numerator;
        private readonly uint denominator;

        internal RefreshRate(uint numerator, uint denominator)
        {
            this.numerator = numerator;
            this.denominator = denominator;
        }
    }

    public struct Resolution
    {
        public int width { get; set; }

        public int height { get; set; }

        public RefreshRate refreshRateRatio { get; set; }
    }

    /// <summary>
    /// The window the game would draw into: 1920x1080 full-screen window until SetResolution
    /// changes it (the host calls SetResolution to pick another size). The one display offers
    /// 1920x1080 at 60 Hz.
    /// </summary>
    public static class Screen
    {
        private static readonly RefreshRate DisplayRate = new RefreshRate(60, 1);

        public static int width { get; private set; } = 1920;

        public static int height { get; private set; } = 1080;

        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        public static Resolution currentResolution
        {
            get { return new Resolution { width = width, height = height, refreshRateRatio = DisplayRate }; }
        }

        public static Resolution[] resolutions
        {
            get { return new[] { new Resolution { width = 1920, height = 1080, refreshRateRatio = DisplayRate } }; }
        }

        public static Rect safeArea
        {
            get { return new Rect(0f, 0f, width, height); }
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate)
        {
            Screen.width = Mathf.Max(1, width);
            Screen.height = Mathf.Max(1, height);
            fullScreenMode = fullscreenMode;
        }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;

        public static CursorLockMode lockState { get; set; }

        /// <summary>Keeps nothing visible: the stand-in has no cursor to change.</summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
        }
    }
}
