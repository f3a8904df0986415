/*
 * Describes a TAPI line to clients by permanent id, name and addresses; clients name a line the
 * same way in their requests.
 */
using System.Collections.Generic;
using Traysoft.AddTapi;

namespace LantaVio.types
{
    public class TapiProxyLine
    {

        public long lineId { get; set; }

        public string lineName { get; set; }

        public List<string> adresses { get; set; }

        /// <summary>
        /// Lets deserialization rebuild a line sent by a client; adresses stays null in that case.
        /// </summary>
        public TapiProxyLine()
        {
        }

        /// <summary>
        /// Copies the line's address strings once at construction, so later changes to the TAPI
        /// line are not reflected.
        /// </summary>
        public TapiProxyLine(TapiLine tapiLine)
        {
            lineId = tapiLine.PermanentID;
            lineName = tapiLine.Name;

            adresses = new List<string>();
            foreach (TapiAddress a in tapiLine.Addresses)
            { 
                adresses.Add(a.Address);
            }
            
        }

        public override string ToString()
        {
            return lineName;
        }
    }

}
