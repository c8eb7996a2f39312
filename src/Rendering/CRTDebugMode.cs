/*
 * Seven CRT view modes with pinned integer values; Final is zero and so the default.
 */
namespace InternetCafeIdle.Rendering {
    public enum CRTDebugMode
    {
        Final = 0,
        Bypass = 1,
        Curvature = 2,
        Scanlines = 3,
        Glitch = 4,
        ChromaticAberration = 5,
        Noise = 6,
    }
}
