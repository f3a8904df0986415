// Stand-in for Traysoft.AddTapi, a commercial wrapper of Windows TAPI: neither it, TAPI nor phone
// lines exist here. It holds only the members that LantaVio calls and acts as a small switch
// between its own lines, read from lines.txt beside the program (one line a row:
// permanent id;name;address). Its events are raised on a thread of its own, in order, a moment
// after the call that caused them has returned. CallState is raised on each change of a call's
// state, after the event that the change has, if any.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Traysoft.AddTapi
{
    public enum TapiCallDirection { Inbound, Outbound }

    public enum TapiCallState { Dialing, Proceeding, Ringing, Offering, Connected, Disconnected }

    public enum TapiMediaMode { None }

    public class TapiEventArgs : EventArgs
    {
        public TapiLine Line { get; internal set; }

        public TapiCall Call { get; internal set; }
    }

    public class TapiErrorEventArgs : EventArgs
    {
        public TapiLine Line { get; }

        public string Message { get; }
    }

    public class TapiException : Exception
    {
        public int TapiError { get; }
    }

    public class TapiAddress
    {
        public string Address { get; internal set; }
    }

    public static class TapiApp
    {
        private static BlockingCollection<Action> events = new BlockingCollection<Action>();

        /// <summary>
        /// The vendor's licence key: stored, not checked here.
        /// </summary>
        public static string SerialNumber { get; set; }

        public static List<TapiLine> Lines { get; } = new List<TapiLine>();

        public static event EventHandler<TapiErrorEventArgs> TapiError;
        public static event EventHandler<TapiEventArgs> LineClosed;
        public static event EventHandler<TapiEventArgs> IncomingCall;
        public static event EventHandler<TapiEventArgs> CallConnected;
        public static event EventHandler<TapiEventArgs> CallDisconnected;
        public static event EventHandler<TapiEventArgs> CallState;

        public static void Initialize(string appName)
        {
            string folder = Path.GetDirectoryName(typeof(TapiApp).Assembly.Location);
            foreach (string row in File.ReadAllLines(Path.Combine(folder, "lines.txt")))
            {
                string[] fields = row.Split(';');
                if (fields.Length == 3)
                {
                    Lines.Add(new TapiLine(int.Parse(fields[0]), fields[1], fields[2]));
                }
            }
            new Thread(() =>
            {
                foreach (Action raise in events.GetConsumingEnumerable())
                {
                    Thread.Sleep(20);
                    raise();
                }
            }) { IsBackground = true }.Start();
        }

        public static void Shutdown()
        {
            events.CompleteAdding();
        }

        /// <summary>
        /// An outbound call from the line; when the number is another open line's address, that
        /// line is offered an inbound call from this one.
        /// </summary>
        internal static TapiCall dial(TapiLine line, string number)
        {
            TapiLine called = Lines.Find(l => l.IsOpen && l.Address == number);
            TapiCall outbound = new TapiCall(line, TapiCallDirection.Outbound, line.Address, line.Name, number);
            post(outbound, TapiCallState.Dialing, () => null);
            if (called != null)
            {
                TapiCall inbound = new TapiCall(called, TapiCallDirection.Inbound, line.Address, line.Name, number);
                inbound.Peer = outbound;
                outbound.Peer = inbound;
                post(inbound, TapiCallState.Offering, () => IncomingCall);
            }
            post(outbound, called == null ? TapiCallState.Proceeding : TapiCallState.Ringing, () => null);
            return outbound;
        }

        internal static void answer(TapiCall call)
        {
            if (call.Direction == TapiCallDirection.Inbound && call.State == TapiCallState.Offering)
            {
                post(call, TapiCallState.Connected, () => CallConnected);
                post(call.Peer, TapiCallState.Connected, () => CallConnected);
            }
        }

        internal static void disconnect(TapiCall call)
        {
            foreach (TapiCall c in new[] { call, call.Peer })
            {
                if (c != null && c.Line.remove(c))
                {
                    post(c, TapiCallState.Disconnected, () => CallDisconnected);
                }
            }
        }

        private static void post(TapiCall call, TapiCallState state, Func<EventHandler<TapiEventArgs>> handler)
        {
            events.Add(() =>
            {
                call.State = state;
                TapiEventArgs args = new TapiEventArgs { Line = call.Line, Call = call };
                handler()?.Invoke(null, args);
                CallState?.Invoke(null, args);
            });
        }
    }

    public class TapiLine
    {
        private List<TapiCall> calls = new List<TapiCall>();

        internal TapiLine(int permanentId, string name, string address)
        {
            PermanentID = permanentId;
            Name = name;
            Address = address;
            Addresses = new[] { new TapiAddress { Address = address } };
        }

        internal string Address { get; }

        public int PermanentID { get; }

        public string Name { get; }

        public TapiAddress[] Addresses { get; }

        public bool IsOpen { get; private set; }

        public TapiMediaMode OpenMediaModes { get; private set; }

        public int RingsToAnswer { get; set; }

        public int NoAnswerTimeout { get; set; }

        /// <summary>
        /// A copy, so that calls can be disconnected while it is walked.
        /// </summary>
        public TapiCall[] Calls
        {
            get
            {
                lock (calls)
                {
                    return calls.ToArray();
                }
            }
        }

        public void Open(bool owner, object callbackData, TapiMediaMode mediaModes)
        {
            IsOpen = true;
            OpenMediaModes = mediaModes;
        }

        public void Close()
        {
            IsOpen = false;
        }

        public TapiCall Dial(string number, bool wait)
        {
            return TapiApp.dial(this, number);
        }

        internal void add(TapiCall call)
        {
            lock (calls)
            {
                calls.Add(call);
            }
        }

        internal bool remove(TapiCall call)
        {
            lock (calls)
            {
                return calls.Remove(call);
            }
        }
    }

    public class TapiCall
    {
        private static int lastCallId;

        internal TapiCall(TapiLine line, TapiCallDirection direction, string callerId, string callerIdName, string calledId)
        {
            CallID = Interlocked.Increment(ref lastCallId);
            Line = line;
            Direction = direction;
            CallerID = callerId;
            CallerIDName = callerIdName;
            CalledID = calledId;
            line.add(this);
        }

        internal TapiCall Peer { get; set; }

        public int CallID { get; }

        public TapiLine Line { get; }

        public TapiCallDirection Direction { get; }

        public TapiCallState State { get; internal set; }

        public string CallerID { get; }

        public string CallerIDName { get; }

        public string CalledID { get; }

        public void Answer()
        {
            TapiApp.answer(this);
        }

        public void Disconnect()
        {
            TapiApp.disconnect(this);
        }
    }
}
