using System;
using System.Web.Script.Serialization;
using LantaVio.types;

namespace LantaVio
{
    class EventConverter
    {
        /// <returns>The event of a JSON text, or null when the text is not such JSON.</returns>
        public static TapiEvent toEvent(string text)
        {
            try
            {
                return new JavaScriptSerializer().Deserialize<TapiEvent>(text);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string fromEvent(TapiEvent e)
        {
            return new JavaScriptSerializer().Serialize(e);
        }
    }
}
