/*
 * Posts the contents of an XML file to one fixed endpoint and returns the response body as text.
 * The URI is set once in the constructor and reused by every Send call.
 */
using System.IO;
using System.Net;
using System.Text;

namespace Soltetor.OnlineSzamla.Communication
{
    public class RequestSender
    {
        public string RequestUriString { get; private set; }

        public RequestSender(string requestUriString)
        {
            RequestUriString = requestUriString;
        }

        public string Send(string fileName)
        {
            var webRequest = (HttpWebRequest)WebRequest.Create(RequestUriString);
            webRequest.Method = "POST";
            webRequest.ContentType = "application/xml";
            webRequest.Accept = "application/xml";

            // The file is read as text and re-encoded as UTF-8, so ContentLength is a byte count
            // rather than a character count. The two differ for non-ASCII text.
            var xml = File.ReadAllText(fileName);
            var buffer = Encoding.UTF8.GetBytes(xml);
            webRequest.ContentLength = buffer.Length;
            var requestStream = webRequest.GetRequestStream();
            requestStream.Write(buffer, 0, buffer.Length);
            requestStream.Close();

            string responseString;
            // GetResponse throws WebException on a non-success HTTP status, so error bodies never
            // reach this return path.
            using (var reader = new StreamReader(webRequest.GetResponse().GetResponseStream()))
            {
                responseString = reader.ReadToEnd();
            }

            return responseString;
        }
    }
}
