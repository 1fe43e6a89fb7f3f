using BepInEx.Logging;

namespace LucanaMod
{
    // The mod's log, written through the plug-in's logger. A lock keeps lines whole when the
    // audio thread logs at the same time as the game.
    public static class Log
    {
        private static readonly object gate = new object();
        private static ManualLogSource logSource;

        // Debug lines are written only while this is on (the "Debug Logging" option).
        public static bool Verbose;

        internal static void Init(ManualLogSource source)
        {
            logSource = source;
        }

        public static void Debug(string message)
        {
            if (Verbose)
                lock (gate) logSource?.LogDebug(message);
        }

        public static void Info(string message)
        {
            lock (gate) logSource?.LogInfo(message);
        }

        public static void Warning(string message)
        {
            lock (gate) logSource?.LogWarning(message);
        }

        public static void Error(string message)
        {
            lock (gate) logSource?.LogError(message);
        }
    }
}
