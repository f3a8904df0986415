/*
 * Runs as a Windows service that relays telephony events between WebSocket clients and a TAPI
 * proxy. OnStart loads session properties, takes the proxy singleton with tapiProxyCallback and
 * opens a WebSocket server on port 8077 with websocketCallback. Each client event is validated,
 * checked against known sessions and lines, then either answered here or passed to the proxy by
 * event type. Replies go through _sendEventBackToClient, which adds credentials before
 * serializing. OnStop sends a line-disconnected event to every client session and closes it, then
 * stops the server and the proxy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceProcess;
using SuperWebSocket;
using LantaVio.types;

namespace LantaVio
{
    public class LantaVio : ServiceBase
    {
        public static string progName = "MSC TAPI Service";

        /// <summary>
        /// Passed to the WebSocket server as its connection limit.
        /// </summary>
        private const int MAX_CONNECTIONS = 300;
        private static String logName = typeof(LantaVio).Name;
        private TWebSocketRequestServer websocketServer;
        private TapiProxy tapiProxy;
        /// <summary>
        /// Reported to clients as mscServiceVersion in every reply built by handleGetLines and
        /// handleConnectLine.
        /// </summary>
        private const string version = "1.1.0";
        private IContainer components;

        public static String getVersion()
        {
            return version;
        }

        public LantaVio()
        {
            this.InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            initServer();
        }

        void initServer()
        {
            // Sessions are loaded before the server is created, so the session checks in
            // websocketCallback have data once clients can connect.
            SessionManager.initTapiSessions(PropLoader.loadProperties());
            tapiProxy = TapiProxy.getInstance(tapiProxyCallback);
            websocketServer = new TWebSocketRequestServer(8077, MAX_CONNECTIONS,
                websocketCallback);
        }

        /// <summary>
        /// Receives events raised by the proxy. They skip EventChecker and Sec.addCredentials,
        /// unlike replies sent through _sendEventBackToClient, and are serialized as they are.
        /// </summary>
        void tapiProxyCallback(TapiEvent e, WebSocketSession clientSession)
        {
            if (clientSession == null)
            {
                Logger.logInfo("No client session for " + e.eventType + ": not sent", logName);
                return;
            }
            // Proxy events answer no client message, so the number is reset to 0 rather than
            // derived from a request.
            e.messageNumber = 0;
            e.isRequest = true;
            //calls that occur via tapiProxy are always requests
            string answer = EventConverter.fromEvent(e);
            clientSession.Send(answer);
        }

        void websocketCallback(TapiEvent e, WebSocketSession clientSession)
        {
            Logger.logInfo("Received TapiEvent: " + e.ToString(), logName);
            

            // GETLINESOUT bypasses the structure and security checks; it still needs a known
            // session id below.
            if (!TapiEventType.GETLINESOUT.Equals(e._eventType))
            {
                if (!EventChecker.isOutEventOk(e))
                {
                    Logger.logWarning("Received TapiEvent is not properly constructed. It cannot be processed.",
                        logName);
                    return;
                }
                if (! Sec.checkEvent(e))
                {
                    Logger.logWarning("Security check failed.", logName);
                    return;
                }
            }

            // Any event type not matched below is dropped silently after the receipt log. Only
            // dial passes the client session to the proxy. Accept and hangup pass the event alone.
            if (TapiEventType.GETLINESOUT.Equals(e._eventType))
            {
                if (checkSessionId(e))
                {
                    handleGetLines(e, clientSession);
                }
            }
            else if (TapiEventType.CONNECTLINEOUT.Equals(e._eventType))
            {
                if (checkSessionId(e))
                {
                    handleConnectLine(e, clientSession);
                }
            }
            else if (TapiEventType.DISCONNECTLINEOUT.Equals(e._eventType))
            {
                if(checkSessionAndLine(e))
                {
                    handleDisconnectLine(e, clientSession);
                }
            }
            else if (TapiEventType.DIALOUT.Equals(e._eventType))
            {
                if (checkSessionAndLine(e))
                {
                    tapiProxy.dial(e, clientSession);
                }
            }
            else if (TapiEventType.ACCEPTCALLOUT.Equals(e._eventType))
            {
                if(checkSessionAndLine(e))
                {
                    tapiProxy.answerCall(e);
                }
            }
            else if (TapiEventType.HANGUPINCOMINGOUT.Equals(e._eventType))
            {
                if(checkSessionAndLine(e))
                {
                    tapiProxy.hangupIncoming(e);
                }
            }
            else if (TapiEventType.HANGUPOUTGOINGOUT.Equals(e._eventType))
            {
                if (checkSessionAndLine(e))
                {
                    tapiProxy.hangupOutgoing(e);
                }
            }
        }
         
        /// <summary>
        /// Short-circuits, so an unknown session fails before the line is looked up.
        /// </summary>
        private bool checkSessionAndLine(TapiEvent e)
        {
            return checkSessionId(e) && checkLine(e);
        }

        private bool checkSessionId(TapiEvent e)
        {
            if (SessionManager.getSession(e.sessionId) == null)
            {
                Logger.logWarning("checkSessionId failed", logName);
                return false;
            }
            return true;
        }

        private bool checkLine(TapiEvent e)
        {
            // The interpolation uses null-conditional access so the warning can be logged even
            // when e itself is null.
            if (e == null || e.line == null || e.sessionId == null)
            {
                Logger.logWarning($"checkLine failed: {e}, {e?.line}, {e?.sessionId}", logName);
                return false;
            }
            // A line must match both lineId and lineName in LinesManager.
            if(LinesManager.getLine(e.line.lineId, e.line.lineName) == null)
            {
                Logger.logWarning("checkLine failed: line not found: " + e.line.lineId + ";" + e.line.lineName, logName);
                return false;
            }
            TapiSession session = SessionManager.getSession(e.sessionId);
            if (session == null)
            {
                Logger.logWarning("checkLine failed: session not found: " + e.sessionId, logName);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Replies with the current line list. The message number is the request's plus one, so
        /// request 4 gets reply 5.
        /// </summary>
        private void handleGetLines(TapiEvent requestEvent, WebSocketSession clientSession)
        {
            TapiEvent answerToAsyncMessage = new TapiEvent(TapiEventType.GETLINESIN)
            {
                mscServiceVersion = getVersion(),
                isRequest = false,
                messageNumber = requestEvent.messageNumber + 1,
                sessionId = requestEvent.sessionId,
                avaliableLines = LinesManager.getLines()
            };

            _sendEventBackToClient(answerToAsyncMessage, clientSession);
        }

        private void handleConnectLine(TapiEvent requestEvent, WebSocketSession clientSession)
        {
            // The line object from LinesManager is sent back, not the one from the request.
            TapiProxyLine line = LinesManager.getLine(requestEvent.line.lineId, requestEvent.line.lineName);
            if (line == null)
            {
                Logger.logError($"Line '{requestEvent.line.lineName} with lineId {requestEvent.line.lineId}' is not found for session: {requestEvent.sessionId}", logName);
                return;
            }

            // Registering returns the session that held this line before, if any. That session
            // gets a line-disconnected event with no request, so its message number keeps the
            // TapiEvent default.
            WebSocketSession oldSession = LinesManager.registerIncomingSession(clientSession, line);
            if (oldSession != null)
            {
                Logger.logInfo("Disconnect old session: " + oldSession.SessionID, logName);
                sendLineDisconnected(oldSession, null);
            }

            //send connected
            TapiEvent lineConnectedEvent = new TapiEvent(TapiEventType.LINECONNECTEDIN)
            {
                mscServiceVersion = getVersion(),
                isRequest = false,
                messageNumber = requestEvent.messageNumber + 1,
                sessionId = requestEvent.sessionId,
                line = line
            };
            _sendEventBackToClient(lineConnectedEvent, clientSession);
        }

        void handleDisconnectLine(TapiEvent requestEvent, WebSocketSession clientSession)
        {
            TapiProxyLine line = LinesManager.getLine(requestEvent.line.lineId, requestEvent.line.lineName);
            if (line == null)
            {
                Logger.logError($"Line '{requestEvent.line.lineName} with lineId {requestEvent.line.lineId}' is not found for session: {requestEvent.sessionId}", logName);
                return;
            }

            // Removal is by client session, not by line. The notification goes out only when the
            // session was registered.
            bool disconnected = LinesManager.removeIncomingSession(clientSession);
            if(disconnected)
            {
                sendLineDisconnected(clientSession, requestEvent);
            }
        }

        /// <summary>
        /// Passing a null requestEvent means the disconnect was not asked for by this client, as
        /// after a takeover or at shutdown.
        /// </summary>
        void sendLineDisconnected(WebSocketSession clientSession, TapiEvent requestEvent)
        {
            if (clientSession == null)
            {
                Logger.logWarning("cannot disconnect: no session", logName);
                return;
            }
            // The session id is taken from the TAPI session mapped to the client connection, not
            // from any request event.
            TapiSession tapiSession = SessionManager.getTapiSessionForClientSession(clientSession);
            if (tapiSession == null)
            {
                Logger.logWarning("cannot disconnect: no tapi session", logName);
                return;
            }

            TapiEvent lineDisconnectedEvent = new TapiEvent(TapiEventType.LINEDISCONNECTEDIN);
            lineDisconnectedEvent.isRequest = true;
            lineDisconnectedEvent.sessionId = tapiSession.SessionID;
            if (requestEvent != null)
            {
                lineDisconnectedEvent.messageNumber = requestEvent.messageNumber + 1;
            }
            _sendEventBackToClient(lineDisconnectedEvent, clientSession);
        }

        private static void _sendEventBackToClient(TapiEvent e, WebSocketSession clientSession)
        {
            if (e == null || clientSession == null)
            {
                Logger.logError("sendEventToClient: " + ((e == null) ? "no event " : "") + ((clientSession == null) ? "client session unknown " : ""), logName);
                return;
            }
            if (e.sessionId == null)
            {
                Logger.logError("sendEventToClient: no tapi session " + clientSession.SessionID, logName);
                return;
            }
            if (!EventChecker.isInEventOk(e))
            {
                Logger.logError("sendEventToClient: parameter check failed for event " + e._eventType, logName);
                return;
            }
            TapiSession session = SessionManager.getSession(e.sessionId);
            _sendEventBackToClient(e, clientSession, session);
        }

        private static void _sendEventBackToClient(TapiEvent e, WebSocketSession clientSession, TapiSession tapiSession)
        {
            if (e == null || clientSession == null)
            {
                Logger.logError("sendEventToClient: " + ((e == null) ? "no event " : "") + ((clientSession == null) ? "client session unknown " : ""), logName);
                return;
            }
            if (tapiSession == null)
            {
                Logger.logError("sendEventToClient: cannot determine tapi session " + e.sessionId, logName);
                return;
            }
            // Credentials are added just before serializing, so every event sent through this path
            // carries them.
            Sec.addCredentials(e);
            string answer = EventConverter.fromEvent(e);
            Logger.logInfo("sendEventToClient " + clientSession.SessionID + ": " + answer, logName);
            clientSession.Send(answer);
        }

        void shutdownServer()
        {
            // Each client is unregistered from its lines before being notified.
            // sendLineDisconnected still works then because it looks up the TAPI session, not the
            // line.
            List<WebSocketSession> clientSessions = SessionManager.getAllClientSessions();
            if (clientSessions != null)
            {
                foreach (var clientSession in clientSessions)
                {
                    //disconnect lines
                    LinesManager.removeIncomingSession(clientSession);

                    //notify client application that lines have been disconnected
                    Logger.logInfo("shutdownServer: trying to disconnect session " + clientSession.SessionID, logName);
                    sendLineDisconnected(clientSession, null);
                    Logger.logInfo("shutdownServer: closing session", logName);
                    // Sessions are closed after the notification is sent, since Send needs an open
                    // connection.
                    clientSession.Close();
                }
            }

            //shutdown websocket server
            websocketServer.stop();
            // The proxy is closed after the WebSocket server stops, then TAPI itself is shut down
            // through the static call.
            tapiProxy.closeProxy();
            TapiProxy.shutdownTapi();

            Logger.logInfo("The websocket server has been shut down.", logName);
        }

        protected override void OnStop()
        {
            shutdownServer();
        }

        protected override void Dispose(bool disposing)
        {
            // Follows the ServiceBase dispose pattern. The container is released only on explicit
            // disposal, then the base class cleans up.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "MSC TAPI Service";
        }
    }
}
