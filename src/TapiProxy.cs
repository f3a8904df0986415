/*
 * Bridges the AddTapi telephony library to WebSocket clients. One instance, created through
 * getInstance, initializes TAPI, opens every available line for monitoring and publishes the lines
 * to LinesManager. Client requests arrive through dial, answerCall, hangupIncoming and
 * hangupOutgoing, which look up the real TapiLine by id and name and act on its calls. TAPI events
 * flow the other way: handlers build a TapiEvent and pass it with a client session to the stored
 * callback. The static activeCalls map ties each call to its client session from dialing or
 * ringing until disconnection.
 */
using System;
using System.Collections.Generic;
using Traysoft.AddTapi;
using LantaVio.types;
using SuperWebSocket;
using System.Collections.Concurrent;

namespace LantaVio
{
    class TapiProxy
    {
        private static string logName = typeof(TapiProxy).Name;

        /// <summary>
        /// Maps each live TAPI call to the client session that should receive its events. The value
        /// can be null when no client was bound to the line of an incoming call. Entries are added
        /// by dial and OnIncomingCall and removed by OnCallDisconnected.
        /// </summary>
        private static ConcurrentDictionary<TapiCall, WebSocketSession> activeCalls = new ConcurrentDictionary<TapiCall, WebSocketSession>();
        
        public delegate void TapiCallback(TapiEvent e, WebSocketSession clientSession);
        /// <summary>
        /// Receives every event this proxy produces; each event handler skips building an event
        /// when this is null.
        /// </summary>
        private TapiCallback callback;

        private static TapiProxy instance;

        private TapiProxy(TapiCallback callback)
        {
            this.callback = callback;
            initTapi();
        }

        /// <summary>
        /// Synchronized serializes concurrent first calls so only one instance is created. Only the
        /// first caller's callback is kept; the argument of any later call is ignored.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static TapiProxy getInstance(TapiCallback callback)
        {
            if(instance == null)
            {
                instance = new TapiProxy(callback);
            }
            return instance;
        }

        /// <summary>
        /// Matches on both PermanentID and Name, so a line whose name no longer matches is not
        /// found even with the right id. Instead of returning null it throws NoSuchLineException,
        /// which propagates out of the public request methods.
        /// </summary>
        private TapiLine findLine(TapiProxyLine proxyLine)
        {
            localLogDebug("try to find proxy line '" + proxyLine.lineName + "' with id " + proxyLine.lineId, "findLine");
            foreach (TapiLine l in TapiApp.Lines)
            {
                localLogDebug(" check tapi line with id " + l.PermanentID, "findLine");
                if (proxyLine.lineId.Equals(l.PermanentID) && proxyLine.lineName.Equals(l.Name))
                {
                    return (l);
                }
            }
            Logger.logError("The Line '" + proxyLine.lineName + "' with lineId '" + proxyLine.lineId + "' was not found.", logName);
            throw new NoSuchLineException();
        }

        /// <summary>
        /// TryAdd leaves an existing entry unchanged, so registering the same call twice keeps the
        /// first session. A null session is stored as is and logged as not registered.
        /// </summary>
        private static void registerCall(TapiCall call, WebSocketSession clientSession)
        {
            Logger.logInfo("register call " + call.CallID + " to " + (clientSession == null ? "not registered" : clientSession.SessionID), logName);
            lock (activeCalls){
                activeCalls.TryAdd(call, clientSession);
            }
        }

        /// <summary>
        /// Returns the session the call was tied to, or null if it was never registered, so the
        /// disconnect event still goes out with whatever session existed.
        /// </summary>
        private static WebSocketSession unregisterCall(TapiCall call)
        {
            WebSocketSession session;
            lock(activeCalls)
            {
                activeCalls.TryRemove(call, out session);
            }
            Logger.logInfo("unregister call " + call.CallID + " from " + (session == null ? "not registered" : session.SessionID), logName);
            return session;
        }

        /// <summary>
        /// Lookup without removal, because the connect and outgoing-state handlers can fire several
        /// times for one call.
        /// </summary>
        private static WebSocketSession getClientSessionForActiveCall(TapiCall call)
        {
            WebSocketSession session;
            lock (activeCalls)
            {
                activeCalls.TryGetValue(call, out session);
            }
            Logger.logInfo("retrieve session for call " + call.CallID + ": " + (session == null ? "not registered" : session.SessionID), logName);
            return session;
        }

        /// <summary>
        /// Prefixes the message with the calling method's name so log lines show where they came
        /// from.
        /// </summary>
        private static void localLogInfo(string message, string location)
        {
            Logger.logInfo(location + ": " + message, logName);
        }

        private static void localLogDebug(string message, string location)
        {
        }

        /// <summary>
        /// The TAPI application is initialized before handlers are attached and before Lines is
        /// enumerated. An exception stops setup at that point and is only logged, so
        /// LinesManager.initLines may never run and clients then see no lines.
        /// </summary>
        private void initTapi()
        {
            try
            {
                TapiApp.SerialNumber = "YOUR-ADDTAPI-SERIAL-NUMBER";
                TapiApp.Initialize("LantaVio");

                TapiApp.TapiError += OnTapiError;
                TapiApp.LineClosed += OnLineClosed;
                TapiApp.IncomingCall += OnIncomingCall;
                TapiApp.CallConnected += OnCallConnected;
                TapiApp.CallDisconnected += OnCallDisconnected;
                TapiApp.CallState += OnCallStateChanged;
                
                // Every line TAPI reports is published, even one that OpenLine failed to open,
                // because OpenLine logs its own failures instead of throwing.
                List<TapiProxyLine> avaliableProxyLines = new List<TapiProxyLine>();

                foreach (TapiLine line in TapiApp.Lines)
                {
                    OpenLine(line);
                    avaliableProxyLines.Add(new TapiProxyLine(line));
                }
                LinesManager.initLines(avaliableProxyLines);
            }
            catch (TapiException ex)
            {
                Logger.logException(ex, logName);
            }
            catch (Exception ex)
            {
                Logger.logException(ex, logName);
            }
        }

        /// <summary>
        /// Copies the call's numbers, direction and id into a new TapiProxyCall on e. It changes
        /// and returns the same event, so callers can ignore the return value.
        /// </summary>
        private static TapiEvent setCall(TapiEvent e, TapiEventArgs args)
        {
            TapiProxyCall call = new TapiProxyCall();
            call.calledNumber = args.Call.CalledID;
            call.callerNumber = args.Call.CallerID;
            call.isIncoming = TapiCallDirection.Inbound.Equals(args.Call.Direction);
            call.callID = args.Call.CallID;

            e.call = call;
            return e;
        }

        /// <summary>
        /// Picks the remote party's number: the caller ID for an inbound call, the called ID for an
        /// outbound call. With no call, or another direction, phoneNumber keeps its previous value.
        /// </summary>
        private static TapiEvent setPhoneNumber(TapiEvent e, TapiEventArgs args)
        {
            if (args.Call != null)
            {
                if (TapiCallDirection.Inbound.Equals(args.Call.Direction))
                {
                    e.phoneNumber = args.Call.CallerID;
                }
                if (TapiCallDirection.Outbound.Equals(args.Call.Direction))
                {
                    e.phoneNumber = args.Call.CalledID;
                }
            }
            return e;
        }

        /// <summary>
        /// A null line or an already open line is logged and skipped rather than reopened, so
        /// calling this twice on one line does no harm.
        /// </summary>
        private void OpenLine(TapiLine line)
        {
            if (line == null)
            {
                Logger.logError("The line is not selected", logName);
                return;
            }

            if (line.IsOpen)
            {
                Logger.logError("The line " + line.Name + " is already opened.", logName);
                return;
            }

            try
            {
                line.RingsToAnswer = 0;
                line.Open(true, null, TapiMediaMode.None);
                line.NoAnswerTimeout = 10;

                Logger.logInfo("Started monitoring line '" + line.Name + "' with id : '" + line.PermanentID + "'; media mode: '" + line.OpenMediaModes + "'", logName);

            }
            catch (TapiException ex)
            {
                Logger.logError("Line '" + line.Name + "': " + ex.Message + ". TapiError: " + ex.TapiError, logName);
            }
            catch (Exception ex)
            {
                Logger.logException(ex, logName);
            }
        }

        /// <summary>
        /// The receiving session is the one LinesManager has bound to the line. The call is
        /// registered even when no session is found, so later connect and disconnect events for it
        /// look up null. Without a session the event is built but never sent.
        /// </summary>
        private void OnIncomingCall(object sender, TapiEventArgs args)
        {
            Logger.logInfo(String.Format("Incoming call from {0} {1} on line '{2}'.",
                args.Call.CallerIDName, args.Call.CallerID, args.Line.Name), logName);
            
            if (callback != null)
            {
                TapiProxyLine line = LinesManager.getLine(args.Call.Line.PermanentID, args.Call.Line.Name);
                WebSocketSession session = LinesManager.getSessionForIncomingCall(line);
                registerCall(args.Call, session);
                TapiEvent e = new TapiEvent(TapiEventType.INCOMINGIN);
                e.phoneNumber = args.Call.CallerID;
                e.line = line;
                if(session == null)
                {
                    Logger.logInfo("no clientSession for incoming call: " + e.line.lineId, logName);
                    return;
                }

                // The call details are only filled in once a session exists to receive them.
                setCall(e, args);
                callback(e, session);
            }
        }

        /// <summary>
        /// findLine sits outside the try, so an unknown line reaches the caller as
        /// NoSuchLineException, while dialing errors are only logged. A line found closed is
        /// reopened first. The new call is registered to clientSession so its state, connect and
        /// disconnect events reach the client that dialed.
        /// </summary>
        public void dial(TapiEvent e, WebSocketSession clientSession)
        {
            localLogInfo("dial number: " + e.phoneNumber, "dial");
            TapiLine line = findLine(e.line);
            try
            {
                if (!line.IsOpen)
                {
                    OpenLine(line);
                }
                TapiCall call = line.Dial(e.phoneNumber, false);
                registerCall(call, clientSession);
                Logger.logInfo(String.Format("Dialing {0} on line '{1}'", e.phoneNumber, line.Name), logName);
            }
            catch (Exception ex)
            {
                Logger.logException(ex, logName);
            }
        }
        /// <summary>
        /// Answers only the first inbound call in the Offering state on the line; other ringing
        /// calls are left alone. If no call is in that state, nothing happens.
        /// </summary>
        public void answerCall(TapiEvent e)
        {
            localLogInfo("answer call for session: " + e.sessionId, "answerCall");
            TapiLine line = findLine(e.line);
            if (line != null)
            {
                foreach (TapiCall call in line.Calls)
                {
                    if (TapiCallDirection.Inbound.Equals(call.Direction) && TapiCallState.Offering.Equals(call.State))
                    {
                        localLogDebug("call answered", "answerCall");
                        call.Answer();
                        break;
                    }
                }
            }
            else
            {
                Logger.logError("Line '" + e.line.lineName + "' for answering call is not found", logName);
            }
        }

        /// <summary>
        /// Disconnects every inbound call on the line whose caller ID equals the event's number. A
        /// null number matches only calls that have no caller ID.
        /// </summary>
        public void hangupIncoming(TapiEvent e)
        {
            localLogInfo("try hangup incoming call from phonenumber: " + e.phoneNumber, "hangupIncoming");
            TapiLine line = findLine(e.line);
            foreach (TapiCall call in line.Calls)
            {
                if (TapiCallDirection.Inbound.Equals(call.Direction))
                {
                    if ((e.phoneNumber == null && call.CallerID == null)
                        || (e.phoneNumber != null && e.phoneNumber.Equals(call.CallerID)))
                    {
                        localLogDebug(" try to disconnect call with callID: " + call.CallID, "hangupIncoming");
                        call.Disconnect();
                    }
                }
            }
        }

        /// <summary>
        /// Needs both a number and a line. It disconnects every outbound call on that line to the
        /// given number, not just the first.
        /// </summary>
        public void hangupOutgoing(TapiEvent e)
        {
            if(e.phoneNumber == null || e.line == null)
            {
                Logger.logWarning("Either phone number or line in event is null. The hangup of call is not possible.", logName);
                return;
            }
            localLogInfo(" trying to hangup outgoing call to phonenumber: " + e.phoneNumber, "hangupOutgoing");
            TapiLine line = findLine(e.line);
            foreach (TapiCall call in line.Calls)
            {
                if (TapiCallDirection.Outbound.Equals(call.Direction)
                    && e.phoneNumber != null && e.phoneNumber.Equals(call.CalledID))
                {
                    localLogDebug(" trying to disconnect call: " + call.CallID, "hangupOutgoing");
                    call.Disconnect();
                }
            }
        }

        /// <summary>
        /// Reached only through OnCallStateChanged, so one outgoing call can produce several
        /// OUTGOINGIN events, one per qualifying state change. The session comes from activeCalls,
        /// so a call not placed through dial reaches the callback with a null session.
        /// </summary>
        private void OnOutgoingCall(object sender, TapiEventArgs args)
        {
            localLogInfo(String.Format("Outgoing call to {0} on line '{1}' with lineId {2}.",
                args.Call.CalledID, args.Line.Name, args.Line.PermanentID), "OnOutgoingCall");
            
            if (callback != null)
            {
                TapiEvent e = new TapiEvent(TapiEventType.OUTGOINGIN);
                TapiProxyLine line = LinesManager.getLine(args.Call.Line.PermanentID, args.Call.Line.Name);
                WebSocketSession session = getClientSessionForActiveCall(args.Call);
                localLogDebug("clientSession: " + (session == null ? "null" : session.SessionID), "OnOutgoingCall");
                e.phoneNumber = args.Call.CalledID;
                e.line = line;
                setCall(e, args);
                callback(e, session);
            }
        }

        /// <summary>
        /// Fires for both directions with the same CALLANSWEREDIN type; setPhoneNumber chooses the
        /// remote number by direction.
        /// </summary>
        private void OnCallConnected(object sender, TapiEventArgs args)
        {
            string message;

            if (args.Call.Direction == TapiCallDirection.Inbound)
            {
                message = String.Format("Connected incoming call from {0} on line '{1}'", args.Call.CallerID, args.Line.Name);
            }
            else
            {
                message = String.Format("Connected outgoing call to {0} on line '{1}'", args.Call.CalledID, args.Line.Name);
            }
            Logger.logInfo(message, logName);

            if (callback != null)
            {

                TapiEvent e = new TapiEvent(TapiEventType.CALLANSWEREDIN);
                TapiProxyLine line = LinesManager.getLine(args.Call.Line.PermanentID, args.Call.Line.Name);
                WebSocketSession session = getClientSessionForActiveCall(args.Call);
                localLogInfo("clientSession: " + (session == null ? "null" : session.SessionID), "OnCallConnected");
                setPhoneNumber(e, args);
                e.line = line;

                setCall(e, args);
                callback(e, session);
            }
        }

        /// <summary>
        /// When a callback is set, the call is removed from activeCalls here, so this is the last
        /// event that can reach the call's session.
        /// </summary>
        private void OnCallDisconnected(object sender, TapiEventArgs args)
        {
            localLogInfo(String.Format("Disconnected the call on line '{0}'", args.Line.Name), "OnCallDisconnected");

            if (callback != null)
            {
                TapiEvent e = new TapiEvent(TapiEventType.CALLDISCONNECTEDIN);
                TapiProxyLine line = LinesManager.getLine(args.Call.Line.PermanentID, args.Call.Line.Name);
                WebSocketSession session = unregisterCall(args.Call);
                localLogDebug("clientSession: " + (session == null ? "null" : session.SessionID), "OnCallDisconnected");
                e.line = line;
                setPhoneNumber(e, args);
                setCall(e, args);

                callback(e, session);
            }
        }

        /// <summary>
        /// Only outbound calls in the Dialing, Offering, Proceeding or Ringing states produce an
        /// event. All other states, and every inbound state change, are only logged.
        /// </summary>
        private void OnCallStateChanged(object sender, TapiEventArgs args)
        {
            TapiCallState state = args.Call.State;
            localLogInfo(String.Format("The call on line '{0}' is changed. State is '{1}'", args.Line.Name, state), "OnCallStateChanged");
            if (TapiCallDirection.Outbound.Equals(args.Call.Direction) && (TapiCallState.Dialing.Equals(state)
                || TapiCallState.Offering.Equals(state)
                || TapiCallState.Proceeding.Equals(state)
                || TapiCallState.Ringing.Equals(state)))
            {
                OnOutgoingCall(sender, args);
            }
            else 
            {
                localLogDebug(String.Format("The TapiCallState on line '{0}' is {1}. No message was sent.", args.Line.Name, state), "OnCallStateChanged");
            }
        }

        /// <summary>
        /// TAPI errors are only logged; no event is sent to clients.
        /// </summary>
        private void OnTapiError(object sender, TapiErrorEventArgs args)
        {
            string message;
            if (args.Line != null)
            {
                message = String.Format("TapiError event, line '{0}'. {1}", args.Line.Name, args.Message);
            }
            else
            {
                message = String.Format("TapiError event. {0}", args.Message);
            }

            Logger.logError(message, logName);
        }

        /// <summary>
        /// Sends LINEDISCONNECTEDIN to the session LinesManager holds for the line; the line is not
        /// reopened here.
        /// </summary>
        private void OnLineClosed(object sender, TapiEventArgs args)
        {
            localLogInfo(String.Format("LineClosed event, line '{0}' was forcibly closed by Windows.",
                  args.Line.Name), "OnLineClosed");

            if (callback != null)
            {
                TapiEvent e = new TapiEvent(TapiEventType.LINEDISCONNECTEDIN);
                TapiProxyLine line = LinesManager.getLine(args.Line.PermanentID, args.Line.Name);
                WebSocketSession session = LinesManager.getSessionForIncomingCall(line);
                localLogDebug("clientSession: " + (session == null ? "null" : session.SessionID), "OnLineClosed");
                e.line = line;
                callback(e, session);
            }
        }

        /// <summary>
        /// Closes open lines one at a time, logging a failure on one line and going on with the
        /// rest. TAPI itself stays initialized until shutdownTapi is called.
        /// </summary>
        public void closeProxy()
        {
            foreach (TapiLine line in TapiApp.Lines)
            {
                try
                {
                    if (line.IsOpen)
                    {
                        line.Close();
                    }
                }
                catch (TapiException ex)
                {
                    Logger.logException(ex, logName);
                }
                catch (Exception ex)
                {
                    Logger.logException(ex, logName);
                }
            }
        }

        /// <summary>
        /// Static, so it can run without an instance; failures are logged rather than thrown.
        /// </summary>
        public static void shutdownTapi()
        {
            try
            {
                TapiApp.Shutdown();
            }
            catch (TapiException ex)
            {
                Logger.logException(ex, logName);
            }
            catch (Exception ex)
            {
                Logger.logException(ex, logName);
            }
        }

    }
}
