/*
 * Eight CRT presets with pinned values; Custom is zero, so a default-initialized preset reads as
 * Custom.
 */
namespace InternetCafeIdle.Rendering {
    public enum CRTPreset
    {
        Custom = 0,
        CleanCRT = 1,
        PixelArtCRT = 2,
        HeavyVHSCRT = 3,
        SubtleUICRT = 4,
        BrokenMonitor = 5,
        LiteMobileCRT = 6,
        InternetCafeCRT = 7,
    }
}
