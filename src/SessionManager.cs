/*
 * Keeps two static registries: configured TapiSession objects keyed by SessionID, and connected
 * websocket sessions mapped to the TapiSession they belong to. initTapiSessions fills the first
 * map. addClientSession checks a client's event with Sec.checkEvent, looks up the event's
 * sessionId in that map, and links the websocket to the result or closes it. The lookup methods
 * read both maps without the type lock and rely on ConcurrentDictionary. initTapiSessions must run
 * first, or every client registration is refused.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using LantaVio.types;
using SuperWebSocket;
namespace LantaVio
{
    class SessionManager
    {
        private static string logName = typeof(SessionManager).Name;
        private static ConcurrentDictionary<string, TapiSession> tapiSessions = new ConcurrentDictionary<string, TapiSession>();
        private static ConcurrentDictionary<WebSocketSession, TapiSession> clientSessions = new ConcurrentDictionary<WebSocketSession, TapiSession>();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static void initTapiSessions(List<TapiSession> sessions)
        {
            if (sessions == null || sessions.Count == 0)
            {
                Logger.logError("The client configuration was not found.", logName);
                return;
            }

            foreach (TapiSession tapiSession in sessions)
            {
                // TryAdd keeps the first session for a duplicate SessionID and silently drops any
                // later one.
                tapiSessions.TryAdd(tapiSession.SessionID, tapiSession);
            }
        }

        public static TapiSession getSession(string sessionId)
        {
            TapiSession tapiSession = null;
            // Yields null for an unknown id; a null sessionId makes ConcurrentDictionary throw
            // ArgumentNullException.
            tapiSessions.TryGetValue(sessionId, out tapiSession);
            return tapiSession;
        }

        /// <returns>Returns all client sessions.</returns>
        public static List<WebSocketSession> getAllClientSessions()
        {
            // The new list is a snapshot of the keys at this moment and does not reflect later
            // additions.
            return new List<WebSocketSession>(clientSessions.Keys);
        }

        /// <summary>
        /// When the client connects it will have to send the tapi event telling that its a client event.
        /// This helps to identify the client session and to assign the session to a tapi session.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static void addClientSession(WebSocketSession clientSession, TapiEvent e)
        {
            //if the event cannot be validated terminate the session
            if (!Sec.checkEvent(e))
            {
                Logger.logWarning("Closing websocket - check failed", logName);
                clientSession.Close();
                return;
            }

            TapiSession tapiSession = getSession(e.sessionId);

            if (tapiSession == null)
            {
                Logger.logWarning("Received event with unknown session id. The websocket session will be closed.", logName);
                clientSession.Close();
                return;
            }

            Logger.logInfo("Creating session: " + clientSession.SessionID, logName);
            // If this websocket is already registered, TryAdd fails and the earlier mapping stays.
            clientSessions.TryAdd(clientSession, tapiSession);
        }

        public static TapiSession getTapiSessionForClientSession(WebSocketSession clientSession)
        {
            TapiSession tapiSession = null;
            // Returns null when the websocket never registered or was closed during registration.
            clientSessions.TryGetValue(clientSession, out tapiSession);
            return tapiSession;
        }
    }
}
