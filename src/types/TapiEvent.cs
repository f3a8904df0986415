/*
 * Defines the message exchanged with WebSocket clients and the list of its event types. The type
 * travels as a string through eventType, while _eventType holds the enum value and is kept out of
 * JavaScriptSerializer output by ScriptIgnore. Client requests use types ending in OUT, such as
 * GETLINESOUT. Events built by TapiProxy use types ending in IN.
 */
using System.Collections.Generic;
using System;
using System.Web.Script.Serialization;

namespace LantaVio.types
{
    public enum TapiEventType
    {
        GETLINESOUT,
        GETLINESIN,
        CONNECTLINEOUT,
        LINECONNECTEDIN,
        DISCONNECTLINEOUT,
        LINEDISCONNECTEDIN,
        DIALOUT,
        OUTGOINGIN,
        HANGUPOUTGOINGOUT,
        CALLANSWEREDIN,
        INCOMINGIN,
        ACCEPTCALLOUT,
        HANGUPINCOMINGOUT,
        CALLDISCONNECTEDIN,
        ERRORIN,
        UNKNOWN
    }

    public class TapiEvent
    {
        #region EventType

        [ScriptIgnore]
        public TapiEventType _eventType;

        /// <summary>
        /// The serialized form of the type. A null or unrecognized string becomes UNKNOWN instead
        /// of throwing. Matching is exact and case-sensitive, so "DIALOUT" becomes DIALOUT but
        /// "dialout" becomes UNKNOWN.
        /// </summary>
        public string eventType
        {
            get
            {
                return _eventType.ToString();
            }
            set
            {
                _eventType = TapiEventType.UNKNOWN;
                if (value != null)
                {
                    foreach (TapiEventType en in Enum.GetValues(typeof(TapiEventType)))
                    {
                        if (value.Equals(en.ToString()))
                        {
                            _eventType = en;
                            break;
                        }
                    }
                }
            }
        }

        #endregion EventType

        public bool isRequest { get; set; }

        public int messageNumber { get; set; }

        public string sessionId { get; set; }

        public TapiProxyLine line { get; set; }

        public string phoneNumber { get; set; }

        public long nextNumber { get; set; }

        public long checkNumber { get; set; }

        public TapiProxyCall call { get; set; }

        public IList<TapiProxyLine> avaliableLines { get; set; }

        public string message { get; set; }

        public string mscServiceVersion { get; set; }

        /// <summary>
        /// The parameterless constructor lets a serializer create the object; the type stays
        /// UNKNOWN until eventType is set.
        /// </summary>
        public TapiEvent()
        {
            this._eventType = TapiEventType.UNKNOWN;
        }

        public TapiEvent(TapiEventType eventType)
        {
            this._eventType = eventType;
        }

        /// <summary>
        /// Builds a single-quoted, colon-separated summary for logs, with the service version after
        /// the closing quote. A null line gives an empty name, e.g. 'DIALOUT:abc::123:5:True':2.1.
        /// </summary>
        public override string ToString()
        {
            string lineName = line == null ? "" : line.lineName;
            return "'" + eventType + ":" + sessionId + ":" + lineName + ":" + phoneNumber + ":" + messageNumber + ":" + isRequest + "':" + mscServiceVersion;
        }
    }
}
