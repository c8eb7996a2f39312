using UnityEngine;

namespace InternetCafeIdle
{
    internal readonly struct RuntimePlatformFeatureSet
    {
        public RuntimePlatformFeatureSet(bool isWebPlayer, bool isWindowsPlayer)
        {
            IsWebPlayer = isWebPlayer;
            RunsGameplayWhenUnfocused = isWindowsPlayer && !isWebPlayer;
            SupportsNativeFileDialog = isWindowsPlayer && !isWebPlayer;
            SupportsApplicationQuit = !isWebPlayer;
            SupportsDesktopDisplaySettings = !isWebPlayer;
            SupportsRuntimeScreenshotFileWrite = !isWebPlayer;
            SupportsBrowserFileTransfer = isWebPlayer;
            RequiresAudioInteraction = isWebPlayer;
        }

        public bool IsWebPlayer { get; }
        public bool RunsGameplayWhenUnfocused { get; }
        public bool SupportsNativeFileDialog { get; }
        public bool SupportsApplicationQuit { get; }
        public bool SupportsDesktopDisplaySettings { get; }
        public bool SupportsRuntimeScreenshotFileWrite { get; }
        public bool SupportsBrowserFileTransfer { get; }
        public bool RequiresAudioInteraction { get; }
    }

    /// <summary>
    /// Isolates supported platform branches so future platform support can be
    /// added without changing gameplay code.
    /// </summary>
    internal static class RuntimePlatformCapabilities
    {
        public static RuntimePlatformFeatureSet Current { get; } = Evaluate(
            IsWebPlayerBuild(),
            IsWindowsPlayerBuild());

        internal static RuntimePlatformFeatureSet Evaluate(bool isWebPlayer, bool isWindowsPlayer)
            => new RuntimePlatformFeatureSet(isWebPlayer, isWindowsPlayer);

        private static bool IsWebPlayerBuild()
        {
#if UNITY_WEBGL && !UNITY_EDITOR
            return true;
#else
            return false;
#endif
        }

        private static bool IsWindowsPlayerBuild()
        {
#if UNITY_STANDALONE_WIN && !UNITY_EDITOR
            return true;
#else
            return false;
#endif
        }
    }

    /// <summary>
    /// Focus and pause are distinct player states. Pause always stops play.
    /// Desktop focus loss may keep play active; web keeps its original rule.
    /// </summary>
    internal sealed class RuntimeActivityState
    {
        private readonly bool runsGameplayWhenUnfocused;
        private bool paused;
        private bool resumedFramePending;
        private bool focused = true;

        public RuntimeActivityState(bool runsGameplayWhenUnfocused)
        {
            this.runsGameplayWhenUnfocused = runsGameplayWhenUnfocused;
        }

        public bool IsActive => (focused || runsGameplayWhenUnfocused) && !paused;

        public bool SetFocus(bool hasFocus) => SetState(hasFocus, paused);

        public bool SetPaused(bool isPaused) => SetState(focused, isPaused);

        public bool ConsumeResumedFrame()
        {
            if (!resumedFramePending)
                return false;

            resumedFramePending = false;
            return true;
        }

        private bool SetState(bool hasFocus, bool isPaused)
        {
            var wasActive = IsActive;
            focused = hasFocus;
            paused = isPaused;

            if (!wasActive && IsActive)
                resumedFramePending = true;

            return wasActive && !IsActive;
        }
    }
}
