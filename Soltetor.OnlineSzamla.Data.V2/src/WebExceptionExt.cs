/*
 * Reads a NAV error reply out of a WebException into a GeneralErrorResponse, and lets such a
 * response save itself as XML under its header's requestId.
 */
using Soltetor.Utils;
using System.IO;
using System.Net;
using System.Xml.Serialization;

namespace Soltetor.OnlineSzamla.Data.V2
{
    public static class WebExceptionExt
    {
        public static GeneralErrorResponse GetWebErrorResponse(this WebException ex)
        {
            XmlSerializer xs = new XmlSerializer(typeof(GeneralErrorResponse));
            GeneralErrorResponse generalErrorResponse = null;

            // Expects a WebException that carries a server reply, since the body is read from
            // ex.Response; disposing the reader also closes the response stream.
            using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
            {
                generalErrorResponse = xs.Deserialize(reader) as GeneralErrorResponse;
            }

            return generalErrorResponse;
        }
    }

    public partial class GeneralErrorResponse
    {
        /// <summary>
        /// Writes the error beside the request and response files, under the request id it answers.
        /// </summary>
        public void LogErrorToFile()
        {
            XmlSerializer xs = new XmlSerializer(typeof(GeneralErrorResponse));
            // FileMode.Create overwrites an earlier file for the same requestId; header must be
            // set, as it is on a deserialized reply.
            using (FileStream fs = new FileStream($"{Directories.XMLDirectory}/general_error_response_{header.requestId}.xml", FileMode.Create))
            {
                xs.Serialize(fs, this);
            }
        }
    }
}
