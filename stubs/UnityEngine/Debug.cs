// Stand-in for the Unity engine: the log (not Unity itself; see README).
using System;

namespace UnityEngine
{
    /// Writes every message to standard error, one line per message with its level in brackets.
    public static class Debug
    {
        public static void Log(object message)
        {
            Write("Log", message);
        }

        public static void Log(object message, Object context)
        {
            Write("Log", message);
        }

        public static void LogWarning(object message)
        {
            Write("Warning", message);
        }

        public static void LogWarning(object message, Object context)
        {
            Write("Warning", message);
        }

        public static void LogError(object message)
        {
            Write("Error", message);
        }

        public static void LogError(object message, Object context)
        {
            Write("Error", message);
        }

        public static void LogException(Exception exception)
        {
            Write("Exception", exception);
        }

        public static void LogException(Exception exception, Object context)
        {
            Write("Exception", exception);
        }

        private static void Write(string level, object message)
        {
            Console.Error.WriteLine("[" + level + "] " + (message ?? "Null"));
        }
    }
}
