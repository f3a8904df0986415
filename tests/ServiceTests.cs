/*
 * Drives the running service end to end. An xUnit class fixture starts it once, and each test
 * opens WebSocket clients that send JSON events signed with the session's password and wait for
 * replies by type. The tests check line holding, dialing, answering, hanging up, the refusal of
 * bad requests, and shutdown. All tests share the one service and its telephony lines, so ByName
 * runs them in order of name, and the test named Stop_, which sorts last, stops the service after
 * every other test has run.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using LantaVio.types;
using Traysoft.AddTapi;
using WebSocketSharp;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace LantaVio
{
    /// <summary>
    /// Runs a class's tests in the order of their names, so that the service is stopped last.
    /// </summary>
    public class ByName : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            // Stop_TellsEachClientAndClosesIt sorts after every other name here, since no other
            // test name starts with a letter after S; a new test sorting after it would run
            // against a stopped service.
            return testCases.OrderBy(t => t.TestMethod.Method.Name);
        }
    }

    /// <summary>
    /// The service itself, started through its own OnStart.
    /// </summary>
    public class Service : LantaVio
    {
        public Service()
        {
            // Passes null as the start arguments; IClassFixture makes xUnit build one instance for
            // the whole class, so the service starts once.
            OnStart(null);
        }

        public void stop()
        {
            OnStop();
        }
    }

    /// <summary>
    /// A client program: JSON over a WebSocket on 127.0.0.1:8077, with the shipped session.
    /// </summary>
    class Client
    {
        /// <summary>
        /// The first session in sessions.properties; an empty list makes the index throw, so the
        /// file must hold at least one session.
        /// </summary>
        public static string sessionId = PropLoader.loadProperties()[0].SessionID;
        public WebSocket socket = new WebSocket("ws://127.0.0.1:8077/");
        public IList<TapiProxyLine> lines;
        /// <summary>
        /// Filled by the socket's message handler and drained by next, so replies are read in the
        /// order they arrive.
        /// </summary>
        private BlockingCollection<TapiEvent> received = new BlockingCollection<TapiEvent>();

        public Client()
        {
            socket.OnMessage += (sender, message) => received.Add(EventConverter.toEvent(message.Data));
            // Connect returns once the handshake is done, so send can be called right after
            // construction.
            socket.Connect();
        }

        /// <summary>
        /// A client bound to the session by listing the lines, holding the line of the index if any.
        /// </summary>
        public static Client bound(int lineIndex = -1)
        {
            Client client = new Client();
            client.send(new TapiEvent(TapiEventType.GETLINESOUT));
            // The reply's line objects are kept so that later requests send back exactly the lines
            // the service listed.
            client.lines = client.next(TapiEventType.GETLINESIN).avaliableLines;
            if (lineIndex >= 0)
            {
                client.send(new TapiEvent(TapiEventType.CONNECTLINEOUT) { line = client.lines[lineIndex] });
                client.next(TapiEventType.LINECONNECTEDIN);
            }
            return client;
        }

        public void send(TapiEvent e)
        {
            // The session id must be set before addCredentials, which looks up that session's
            // password to hash a fresh random nextNumber into checkNumber.
            e.sessionId = sessionId;
            Sec.addCredentials(e);
            socket.Send(EventConverter.fromEvent(e));
        }

        /// <summary>
        /// The next event of the type, skipping others; null when none comes in time.
        /// </summary>
        public TapiEvent next(TapiEventType type, int timeout = 5000)
        {
            TapiEvent e;
            // Each TryTake waits the full timeout again, so skipped events lengthen the total
            // wait; events of other types are dropped, not kept for a later call.
            while (received.TryTake(out e, timeout))
            {
                if (e._eventType == type)
                {
                    return e;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// The orderer is named by type and assembly as strings, so renaming either one stops xUnit
    /// from finding it.
    /// </summary>
    [TestCaseOrderer("LantaVio.ByName", "LantaVio.Tests")]
    public class ServiceTests : IClassFixture<Service>
    {
        private Service service;

        public ServiceTests(Service service)
        {
            this.service = service;
        }

        [Fact]
        public void ListLines()
        {
            Client client = new Client();
            client.send(new TapiEvent(TapiEventType.GETLINESOUT) { messageNumber = 4 });
            TapiEvent reply = client.next(TapiEventType.GETLINESIN);
            Assert.Equal(new[] { "Line 1", "Line 2" }, reply.avaliableLines.Select(l => l.lineName));
            // The reply's messageNumber is the request's plus one: 4 gives 5.
            Assert.Equal(5, reply.messageNumber);
            Assert.Equal(LantaVio.getVersion(), reply.mscServiceVersion);
            // The reply carries fresh credentials that verify against the same session's password.
            Assert.True(Sec.checkEvent(reply));

            Client stranger = new Client();
            // Sent raw, with no credentials and under a session id the properties file is not
            // expected to hold.
            stranger.socket.Send(EventConverter.fromEvent(new TapiEvent(TapiEventType.GETLINESOUT) { sessionId = "stranger" }));
            Assert.Null(stranger.next(TapiEventType.GETLINESIN, 1000));
            // No reply comes within a second, and the service closes the connection.
            Assert.Equal(WebSocketState.Closed, stranger.socket.ReadyState);
        }

        [Fact]
        public void ConnectLineTakesItFromItsHolder()
        {
            // Both clients use the one session id; a line is held by a WebSocket connection, not
            // by a session id.
            Client first = Client.bound(), second = Client.bound();
            first.send(new TapiEvent(TapiEventType.CONNECTLINEOUT) { line = first.lines[0] });
            Assert.Equal("Line 1", first.next(TapiEventType.LINECONNECTEDIN).line.lineName);
            second.send(new TapiEvent(TapiEventType.CONNECTLINEOUT) { line = second.lines[0] });
            Assert.NotNull(second.next(TapiEventType.LINECONNECTEDIN));
            // The earlier holder is told it lost the line once the second client takes it.
            Assert.NotNull(first.next(TapiEventType.LINEDISCONNECTEDIN));
        }

        [Fact]
        public void DisconnectLine()
        {
            Client client = Client.bound(0);
            client.send(new TapiEvent(TapiEventType.DISCONNECTLINEOUT) { line = client.lines[0], messageNumber = 7 });
            // The reply also follows the plus-one rule: 7 gives 8.
            Assert.Equal(8, client.next(TapiEventType.LINEDISCONNECTEDIN).messageNumber);
        }

        [Fact]
        public void DialAndHangUpOutgoing()
        {
            Client caller = Client.bound(0);
            string number = caller.lines[1].adresses[0];
            caller.send(new TapiEvent(TapiEventType.DIALOUT) { line = caller.lines[0], phoneNumber = number });
            // The reply echoes the dialed number in phoneNumber.
            Assert.Equal(number, caller.next(TapiEventType.OUTGOINGIN).phoneNumber);
            caller.send(new TapiEvent(TapiEventType.HANGUPOUTGOINGOUT) { line = caller.lines[0], phoneNumber = number });
            Assert.Equal(number, caller.next(TapiEventType.CALLDISCONNECTEDIN).phoneNumber);
        }

        [Fact]
        public void IncomingCallAcceptedAndHungUp()
        {
            Client caller = Client.bound(0), callee = Client.bound(1);
            string callerNumber = caller.lines[0].adresses[0];
            caller.send(new TapiEvent(TapiEventType.DIALOUT) { line = caller.lines[0], phoneNumber = callee.lines[1].adresses[0] });
            TapiEvent incoming = callee.next(TapiEventType.INCOMINGIN);
            Assert.Equal(callerNumber, incoming.phoneNumber);
            Assert.True(incoming.call.isIncoming);
            // The callee gets only the incoming side of the call: no OUTGOINGIN comes within half
            // a second.
            Assert.Null(callee.next(TapiEventType.OUTGOINGIN, 500));

            callee.send(new TapiEvent(TapiEventType.ACCEPTCALLOUT) { line = callee.lines[1] });
            Assert.NotNull(callee.next(TapiEventType.CALLANSWEREDIN));
            // Answering is reported to both ends of the call.
            Assert.NotNull(caller.next(TapiEventType.CALLANSWEREDIN));

            // A second call while the first is held: the ringing one is answered.
            caller.send(new TapiEvent(TapiEventType.DIALOUT) { line = caller.lines[0], phoneNumber = callee.lines[1].adresses[0] });
            Assert.NotNull(callee.next(TapiEventType.INCOMINGIN));
            callee.send(new TapiEvent(TapiEventType.ACCEPTCALLOUT) { line = callee.lines[1] });
            Assert.NotNull(callee.next(TapiEventType.CALLANSWEREDIN));

            // Hanging up an incoming call names the caller's number, as phoneNumber on the
            // request.
            callee.send(new TapiEvent(TapiEventType.HANGUPINCOMINGOUT) { line = callee.lines[1], phoneNumber = callerNumber });
            Assert.NotNull(callee.next(TapiEventType.CALLDISCONNECTEDIN));
            // Both ends are told the call ended.
            Assert.NotNull(caller.next(TapiEventType.CALLDISCONNECTEDIN));
        }

        [Fact]
        public void ClientLeavingReleasesItsLine()
        {
            Client caller = Client.bound(0), leaver = Client.bound(1);
            leaver.socket.Close();
            string number = caller.lines[1].adresses[0];
            caller.send(new TapiEvent(TapiEventType.DIALOUT) { line = caller.lines[0], phoneNumber = number });
            Assert.NotNull(caller.next(TapiEventType.OUTGOINGIN));
            caller.send(new TapiEvent(TapiEventType.HANGUPOUTGOINGOUT) { line = caller.lines[0], phoneNumber = number });
            Assert.NotNull(caller.next(TapiEventType.CALLDISCONNECTEDIN));

            // The call's end on the released line reaches nobody, and the service goes on answering.
            caller.send(new TapiEvent(TapiEventType.GETLINESOUT));
            Assert.NotNull(caller.next(TapiEventType.GETLINESIN));
            Assert.Null(LinesManager.getSessionForIncomingCall(LinesManager.getLine(2, "Line 2")));
        }

        [Fact]
        public void Rules_EventCheckerDropsMalformedRequests()
        {
            TapiProxyLine line = LinesManager.getLines()[0];
            // A CONNECTLINEOUT request with no line is refused.
            Assert.False(EventChecker.isOutEventOk(new TapiEvent(TapiEventType.CONNECTLINEOUT) { sessionId = Client.sessionId }));
            // A DIALOUT request with no phone number is refused.
            Assert.False(EventChecker.isOutEventOk(new TapiEvent(TapiEventType.DIALOUT) { sessionId = Client.sessionId, line = line }));
            // A type name that is not one of the request types is refused, even with a valid
            // session id.
            Assert.False(EventChecker.isOutEventOk(EventConverter.toEvent("{\"eventType\":\"RINGOUT\",\"sessionId\":\"" + Client.sessionId + "\"}")));
        }

        [Fact]
        public void Rules_EventConverterRefusesNonJson()
        {
            Assert.Null(EventConverter.toEvent("not json"));
        }

        [Fact]
        public void Rules_SecRefusesWrongCheckNumber()
        {
            Client client = Client.bound();
            TapiEvent e = new TapiEvent(TapiEventType.CONNECTLINEOUT) { sessionId = Client.sessionId, line = client.lines[0] };
            Sec.addCredentials(e);
            // Changing checkNumber by one is enough to fail the hash comparison.
            e.checkNumber++;
            Assert.False(Sec.checkEvent(e));
            client.socket.Send(EventConverter.fromEvent(e));
            // The service drops the wrongly signed request without replying.
            Assert.Null(client.next(TapiEventType.LINECONNECTEDIN, 1000));
        }

        [Fact]
        public void Stop_TellsEachClientAndClosesIt()
        {
            Client first = Client.bound(0), second = Client.bound();
            // Stopping tells each connected client that its lines are disconnected, whether or not
            // it held one, then closes its socket and every telephony line.
            service.stop();
            foreach (Client client in new[] { first, second })
            {
                Assert.NotNull(client.next(TapiEventType.LINEDISCONNECTEDIN));
                Assert.Equal(WebSocketState.Closed, client.socket.ReadyState);
            }
            Assert.DoesNotContain(TapiApp.Lines, l => l.IsOpen);
        }
    }
}
