// Stand-in for the Unity engine: the application (not Unity itself; see README).
using System;
using System.IO;

namespace UnityEngine
{
    /// The running player. Quit only asks: the host sees StandInPlayer.QuitRequested and runs
    /// the quit sequence (StandInPlayer.Quit).
    public static class Application
    {
        internal static string persistentPath;

        public static bool isPlaying => true;

        public static bool isEditor => false;

        public static bool isFocused { get; internal set; } = true;

        /// The folder StandInPlayer.Reset set, created on first use; by default a folder in the
        /// system's temporary folder.
        public static string persistentDataPath
        {
            get
            {
                if (string.IsNullOrEmpty(persistentPath))
                {
                    persistentPath = Path.Combine(Path.GetTempPath(), "internetcafeidle-standin");
                }
                Directory.CreateDirectory(persistentPath);
                return persistentPath;
            }
        }

        /// The folder the program runs from.
        public static string dataPath => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        public static int targetFrameRate { get; set; } = -1;

        /// Asked when the player is about to quit; a handler returning false cancels the quit.
        public static event Func<bool> wantsToQuit;

        public static void Quit()
        {
            StandInPlayer.QuitRequested = true;
        }

        /// Logs the address; nothing is opened.
        public static void OpenURL(string url)
        {
            Debug.Log("Application.OpenURL: " + url);
        }

        /// The stand-in's single scene has build index 0.
        public static bool CanStreamedLevelBeLoaded(int levelIndex)
        {
            return levelIndex == 0;
        }

        // True unless a wantsToQuit handler returns false.
        internal static bool AskWantsToQuit()
        {
            Func<bool> handlers = wantsToQuit;
            if (handlers == null)
            {
                return true;
            }
            foreach (Func<bool> handler in handlers.GetInvocationList())
            {
                try
                {
                    if (!handler())
                    {
                        return false;
                    }
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
            return true;
        }

        internal static void Reset(string dataFolder)
        {
            persistentPath = dataFolder;
            isFocused = true;
            targetFrameRate = -1;
            wantsToQuit = null;
        }
    }
}
