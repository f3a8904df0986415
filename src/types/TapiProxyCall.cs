/*
 * Call details sent to clients: the direction, both numbers and TAPI's call id, filled in by
 * TapiProxy.setCall.
 */
using System;

namespace LantaVio.types
{
    public class TapiProxyCall
    {
        public bool isIncoming { get; set; }

        public String callerNumber { get; set; }

        public String calledNumber { get; set; }

        public int callID { get; set; }
    }
}
