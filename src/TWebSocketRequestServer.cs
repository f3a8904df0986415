/*
 * Accepts WebSocket client messages and turns each one into a TapiEvent. It validates the event
 * and passes it, with the sending session, to the callback given at construction. Connects and
 * closes are logged, and a closed session is removed from LinesManager's incoming-session records.
 * A GETLINESOUT request also registers its sender with SessionManager before the callback runs.
 */
using System;
using LantaVio.types;
using SuperWebSocket;

namespace LantaVio
{
    /// <summary>
    /// Receives each converted and checked client event along with the session it came from, so
    /// replies can be sent back to the same client.
    /// </summary>
    delegate void TapiEventCallback(TapiEvent e, WebSocketSession clientSession);

    class TWebSocketRequestServer : AbstractWebSocketServer
    {
        private static string logName = typeof(TWebSocketRequestServer).Name;
        private TapiEventCallback tapiEventCallback;

        public TWebSocketRequestServer(int port, int maxConnections, TapiEventCallback callback) : base(port, maxConnections)
        {
            tapiEventCallback = callback;
            bindNewMessageReceived(webSocketServer);
        }

        /// <summary>
        /// The webSocketServer instance comes from the base class; all three handlers are attached
        /// once, from the constructor.
        /// </summary>
        private void bindNewMessageReceived(WebSocketServer webSocketServer)
        {
            webSocketServer.NewSessionConnected += (webSocketSession) =>
            {
                Logger.logInfo("new websocket session with id '" + webSocketSession.SessionID + "' is connected.", logName);
            };
            webSocketServer.SessionClosed += (webSocketSession, reason) =>
            {
                Logger.logInfo("websocket session with id: " + webSocketSession.SessionID + " is closed", logName);
                LinesManager.removeIncomingSession(webSocketSession);
            };
            webSocketServer.NewMessageReceived += (clientSession, message) =>
            {
                Logger.logInfo("received message: " + message, logName);

                // A message that cannot be converted or fails the checks is logged and dropped,
                // and the client gets no reply.
                TapiEvent e = EventConverter.toEvent(message);
                if (e == null)
                {
                    Logger.logError("The message cannot be converted to event; (" + message + ")", logName);
                    return;
                }
                Logger.logInfo(message + ": " + e.eventType, logName);
                if (!EventChecker.isOutEventOk(e))
                {
                    Logger.logError("The event did not pass checks; (" + message + ")", logName);
                    return;
                }

                // Registration happens before the callback, so SessionManager already knows the
                // session when the lines request is handled.
                if (TapiEventType.GETLINESOUT.Equals(e._eventType))
                {
                    SessionManager.addClientSession(clientSession, e);
                }
                tapiEventCallback(e, clientSession);
            };
        }
    }
}
