using System.Collections.Generic;
using System.IO;

namespace LantaVio
{
    class PropLoader
    {
        private static string logName = typeof(PropLoader).Name;

        /// <summary>
        /// Reads the client sessions from sessions.properties beside the program, one a line as
        /// sessionId=password. Blank lines and # comments are skipped; no file gives an empty list.
        /// </summary>
        public static List<TapiSession> loadProperties()
        {
            List<TapiSession> sessions = new List<TapiSession>();
            // Beside the program itself: under mono-service the base directory is the working folder.
            string path = Path.Combine(Path.GetDirectoryName(typeof(PropLoader).Assembly.Location), "sessions.properties");
            if (!File.Exists(path))
            {
                Logger.logWarning("No properties file: " + path, logName);
                return sessions;
            }
            foreach (string row in File.ReadAllLines(path))
            {
                string line = row.Trim();
                int separator = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith("#") || separator < 0)
                {
                    continue;
                }
                sessions.Add(new TapiSession(line.Substring(0, separator).Trim(), line.Substring(separator + 1).Trim()));
            }
            return sessions;
        }
    }
}
