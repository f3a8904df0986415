using System.Collections.Generic;
using LantaVio.types;

namespace LantaVio
{
    /// <summary>
    /// Checks the structure of events: client requests before they are handled and replies before
    /// they are sent.
    /// </summary>
    class EventChecker
    {
        private static HashSet<TapiEventType> outTypes = new HashSet<TapiEventType>
        {
            TapiEventType.GETLINESOUT, TapiEventType.CONNECTLINEOUT, TapiEventType.DISCONNECTLINEOUT,
            TapiEventType.DIALOUT, TapiEventType.HANGUPOUTGOINGOUT, TapiEventType.ACCEPTCALLOUT,
            TapiEventType.HANGUPINCOMINGOUT
        };

        private static HashSet<TapiEventType> inTypes = new HashSet<TapiEventType>
        {
            TapiEventType.GETLINESIN, TapiEventType.LINECONNECTEDIN, TapiEventType.LINEDISCONNECTEDIN,
            TapiEventType.OUTGOINGIN, TapiEventType.CALLANSWEREDIN, TapiEventType.INCOMINGIN,
            TapiEventType.CALLDISCONNECTEDIN, TapiEventType.ERRORIN
        };

        /// <summary>
        /// A request carries a session id, every request but GETLINESOUT a line, and DIALOUT a
        /// phone number.
        /// </summary>
        public static bool isOutEventOk(TapiEvent e)
        {
            return outTypes.Contains(e._eventType) && e.sessionId != null
                && (e._eventType == TapiEventType.GETLINESOUT || e.line != null)
                && (e._eventType != TapiEventType.DIALOUT || !string.IsNullOrEmpty(e.phoneNumber));
        }

        public static bool isInEventOk(TapiEvent e)
        {
            return inTypes.Contains(e._eventType) && e.sessionId != null;
        }
    }
}
