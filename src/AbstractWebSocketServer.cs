using SuperWebSocket;

namespace LantaVio
{
    /// <summary>
    /// Starts the WebSocket server on the port, accepting at most maxConnections clients.
    /// Subclasses bind their handlers on webSocketServer.
    /// </summary>
    abstract class AbstractWebSocketServer
    {
        private static string logName = typeof(AbstractWebSocketServer).Name;
        protected WebSocketServer webSocketServer;

        protected AbstractWebSocketServer(int port, int maxConnections)
        {
            webSocketServer = new WebSocketServer();
            webSocketServer.Setup(port, maxConnections);
            webSocketServer.Start();
            Logger.logInfo("The websocket server is listening on port " + port, logName);
        }

        public void stop()
        {
            webSocketServer.Stop();
        }
    }
}
