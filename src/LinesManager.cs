/*
 * Keeps the list of proxy lines and, for each line, the WebSocket session that now holds it.
 * initLines replaces the whole list, and getLine searches it. registerIncomingSession and
 * removeIncomingSession change holders under a lock on the class, while getSessionForIncomingCall
 * reads the concurrent dictionary without taking that lock.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LantaVio.types;
using SuperWebSocket;

namespace LantaVio
{
    /// <summary>
    /// The TAPI lines and the client holding each. A line holds one client at a time.
    /// </summary>
    class LinesManager
    {
        private static List<TapiProxyLine> lines = new List<TapiProxyLine>();
        private static ConcurrentDictionary<TapiProxyLine, WebSocketSession> lineSessions = new ConcurrentDictionary<TapiProxyLine, WebSocketSession>();

        public static void initLines(List<TapiProxyLine> proxyLines)
        {
            lines = proxyLines;
        }

        public static List<TapiProxyLine> getLines()
        {
            return lines;
        }

        public static TapiProxyLine getLine(long lineId, string lineName)
        {
            // Gives the first line whose id and name both match; a line found by id alone is not
            // enough.
            return lines.Find(l => l.lineId == lineId && l.lineName == lineName);
        }

        /// <returns>The line's previous holder when another client held it, else null.</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static WebSocketSession registerIncomingSession(WebSocketSession session, TapiProxyLine line)
        {
            // The holder is read and replaced inside the same synchronized call, so two clients
            // taking the line at once cannot both see the same previous holder.
            WebSocketSession oldSession = getSessionForIncomingCall(line);
            lineSessions[line] = session;
            // Registering the same session again gives null, so the caller has no earlier holder
            // to notify.
            return oldSession == session ? null : oldSession;
        }

        /// <returns>True when the client held any line.</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static bool removeIncomingSession(WebSocketSession session)
        {
            bool removed = false;
            // ToList fixes the matching entries before any removal, and a session holding several
            // lines loses all of them.
            foreach (var entry in lineSessions.Where(entry => entry.Value == session).ToList())
            {
                removed |= lineSessions.TryRemove(entry.Key, out _);
            }
            return removed;
        }

        public static WebSocketSession getSessionForIncomingCall(TapiProxyLine line)
        {
            WebSocketSession session = null;
            // A line with no holder leaves session null.
            lineSessions.TryGetValue(line, out session);
            return session;
        }
    }
}
