/*
 * Holds a client's session id and password, set and logged at construction; Name and Vorname can
 * be set later.
 */
using System;
using LantaVio.types;

namespace LantaVio
{
    public class TapiSession
    {
        private static String logName = typeof(TapiSession).Name;

        public String Name { get; set; }

        public String Vorname { get; set; }

        public String SessionID { get; set; }

        public String Password { get; set; }

        public TapiProxyLine Line { get; }

        public TapiSession(String sessionId, String password)
        {
            Logger.logInfo("created TapiSession: " + sessionId, logName);
            SessionID = sessionId;
            Password = password;

        }

    }
}
