/*
 * Posts a file's text as an XML body to a URI fixed at construction, and returns the response body
 * as a string. Each Send call builds a new request.
 */
using System.Text;
using System.IO;
using System.Net;

namespace Soltetor.OnlineSzamla.Communication.Base
{
    public class RequestSender
    {
        public string RequestUriString { get; private set; }

        public RequestSender(string requestUriString)
        {
            this.RequestUriString = requestUriString;
        }

        public string Send(string fileName)
        {
            // This sets the protocol process-wide, so it affects every later request in the
            // application, not only this one.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(RequestUriString);
        httpWebRequest.Method = "POST";
        httpWebRequest.ContentType = "application/xml";
        httpWebRequest.Accept = "application/xml";

        // The text is re-encoded as UTF-8, so ContentLength counts bytes, not characters.
        byte[] toSend = Encoding.UTF8.GetBytes(File.ReadAllText(fileName));

        httpWebRequest.ContentLength = toSend.Length;
        Stream stream = httpWebRequest.GetRequestStream();
        stream.Write(toSend, 0, toSend.Length);
        stream.Close();

        string response = null;
            // GetResponse throws a WebException on error status codes, so a string is returned
            // only for successful responses.
            using (StreamReader reader = new StreamReader(httpWebRequest.GetResponse().GetResponseStream()))
            {
                response = reader.ReadToEnd();
            }
            return response;
    }
}
}
