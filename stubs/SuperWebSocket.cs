// Stand-in for SuperWebSocket (SuperSocket's WebSocket server), which NuGet does not serve here.
// It holds only the members that LantaVio calls and hands the WebSocket protocol on to
// websocket-sharp (WebSocketSharp-netstandard).
using System;

namespace SuperWebSocket
{
    /// <summary>
    /// A client's connection to the server.
    /// </summary>
    public class WebSocketSession
    {
        private WebSocketSharp.WebSocket socket;

        public string SessionID { get; }

        internal WebSocketSession(string sessionId, WebSocketSharp.WebSocket socket)
        {
            SessionID = sessionId;
            this.socket = socket;
        }

        /// <summary>
        /// Does nothing on a connection that is no longer open.
        /// </summary>
        public void Send(string message)
        {
            try
            {
                socket.Send(message);
            }
            catch (InvalidOperationException)
            {
            }
        }

        public void Close()
        {
            socket.Close();
        }
    }

    public class WebSocketServer
    {
        public event Action<WebSocketSession> NewSessionConnected;
        public event Action<WebSocketSession, string> SessionClosed;
        public event Action<WebSocketSession, string> NewMessageReceived;

        private WebSocketSharp.Server.WebSocketServer server;
        private int maxConnectionNumber;

        public void Setup(int port, int maxConnectionNumber)
        {
            this.maxConnectionNumber = maxConnectionNumber;
            server = new WebSocketSharp.Server.WebSocketServer(port);
            server.AddWebSocketService<Connection>("/", connection => connection.owner = this);
        }

        public void Start()
        {
            server.Start();
        }

        public void Stop()
        {
            server.Stop();
        }

        /// <summary>
        /// Logs what a handler throws, so that the connection stays open.
        /// </summary>
        private static void raise(Action handler)
        {
            try
            {
                handler();
            }
            catch (Exception ex)
            {
                Console.WriteLine(DateTime.Now + " ERROR WebSocketServer: " + ex);
            }
        }

        private class Connection : WebSocketSharp.Server.WebSocketBehavior
        {
            internal WebSocketServer owner;
            private WebSocketSession session;

            protected override void OnOpen()
            {
                session = new WebSocketSession(ID, Context.WebSocket);
                if (Sessions.Count > owner.maxConnectionNumber)
                {
                    session.Close();
                    return;
                }
                raise(() => owner.NewSessionConnected?.Invoke(session));
            }

            protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
            {
                raise(() => owner.NewMessageReceived?.Invoke(session, e.Data));
            }

            protected override void OnClose(WebSocketSharp.CloseEventArgs e)
            {
                raise(() => owner.SessionClosed?.Invoke(session, e.Reason));
            }
        }
    }
}
