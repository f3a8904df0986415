using System;

namespace LantaVio
{
    /// <summary>
    /// Writes one line a message to standard output, with the time, the level and the log name.
    /// </summary>
    class Logger
    {
        public static void logInfo(string message, string logName)
        {
            log("INFO", message, logName);
        }

        public static void logWarning(string message, string logName)
        {
            log("WARN", message, logName);
        }

        public static void logError(string message, string logName)
        {
            log("ERROR", message, logName);
        }

        public static void logException(Exception ex, string logName)
        {
            log("ERROR", ex.ToString(), logName);
        }

        private static void log(string level, string message, string logName)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + logName + ": " + message);
        }
    }
}
