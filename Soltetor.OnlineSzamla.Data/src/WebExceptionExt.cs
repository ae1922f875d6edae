/*
 * Extension that reads the body of a failed HTTP response as a GeneralErrorResponse. It needs
 * ex.Response to be non-null, which holds only when the server actually answered. The reader
 * disposes the response stream after deserialization.
 */
using Soltetor.OnlineSzamla.Communication;
using System.Net;
using System.Xml.Serialization;

namespace Soltetor.OnlineSzamla.Data
{
    public static class WebExceptionExt
    {
        public static GeneralErrorResponse GetWebErrorResponse(this WebException ex)
        {
            XmlSerializer xs = new XmlSerializer(typeof(GeneralErrorResponse));
            GeneralErrorResponse generalErrorResponse = null;

            using (System.IO.StreamReader reader = new System.IO.StreamReader(ex.Response.GetResponseStream()))
            {
                generalErrorResponse = xs.Deserialize(reader) as GeneralErrorResponse;
            }

            return generalErrorResponse;
        }
    }
}
