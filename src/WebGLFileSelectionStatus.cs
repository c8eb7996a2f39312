/*
 * Outcomes of a WebGL file pick, pinned to fixed values with Success as zero.
 */
namespace InternetCafeIdle {
    internal enum WebGLFileSelectionStatus {
        Success = 0,
        Canceled = 1,
        TooLarge = 2,
        Failed = 3,
        Busy = 4,
    }
}
