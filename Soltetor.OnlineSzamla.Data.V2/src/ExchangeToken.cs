/*
 * Obtains a NAV exchange token. The constructor runs the whole request at once and keeps the
 * decrypted token in Token. GetToken serializes a signed TokenExchangeRequest to a file and has
 * XMLModifier rewrite it. It then posts the file, saves the raw reply beside it, and decrypts the
 * reply's token with the owner's second XML key.
 */
using Soltetor.Crypto;
using Soltetor.OnlineSzamla.Communication.Base;
using Soltetor.OnlineSzamla.Communication.V2;
using Soltetor.OnlineSzamla.Data.Base;
using Soltetor.Utils;
using System;
using System.IO;
using System.Xml.Serialization;

namespace Soltetor.OnlineSzamla.Data.V2
{
    public class ExchangeToken
    {
        public string Token { get; }

        public ExchangeToken(PostgresConnection pc)
        {
            Token = GetToken(pc);
        }

        /// <summary>
        /// Builds the request, writes it to a file, lets XMLModifier rewrite that file, then sends
        /// the file.
        /// </summary>
        private string GetToken(PostgresConnection pc)
        {
            Tulajdonos tulajdonos = new Tulajdonos(pc);
            NavParameter navParameter = new NavParameter(pc);

            string requestId = new RequestId(pc).Value;
            // One timestamp and one request id feed both the header and the signature, so the
            // signed values match the header that is sent.
            DateTime currentDateTime = DateHelper.GetUTCTime();

            TokenExchangeRequest requestObject = new TokenExchangeRequest
            {
                header = new BasicHeaderType(requestId, currentDateTime),
                user = new UserHeaderType(requestId, currentDateTime, tulajdonos),
                software = new SoftwareType(pc)
            };

            string fileName = $"{Directories.XMLDirectory}/token_request_{requestId}.xml";
            XmlSerializer xmlRequestSerializer = new XmlSerializer(typeof(TokenExchangeRequest));
            using (FileStream fileStream = new FileStream(fileName, FileMode.Create))
            {
                xmlRequestSerializer.Serialize(fileStream, requestObject);
            }

            // This must run after the stream is closed and before sending, because Send is given
            // the file name and sends what is on disk.
            XMLModifier.ModifyXMLFile(fileName);

            RequestSender requestSender = new RequestSender(URLBuilder.GetURL(navParameter.InvoiceEnvironment, InvoiceOperation.TokenExchange));
            string response = requestSender.Send(fileName);

            string responseFileName = $"{Directories.XMLDirectory}/token_response_{requestId}.xml";
            // The reply is saved before deserializing, so the raw text is kept even if parsing
            // fails.
            File.WriteAllText(responseFileName, response);

            XmlSerializer responseSerializer = new XmlSerializer(typeof(TokenExchangeResponse));
            TokenExchangeResponse tokenExchangeResponse = null;
            using (StringReader reader = new StringReader(response))
            {
                tokenExchangeResponse = responseSerializer.Deserialize(reader) as TokenExchangeResponse;
            }

            // The token is decrypted with NavXMLKey2, while the request signature uses NavXMLKey1.
            return tokenExchangeResponse.GetExchangeToken(tulajdonos.NavXMLKey2);
        }
    }

    public partial class TokenExchangeResponse
    {
        /// <summary>
        /// The token comes AES-128-ECB encrypted with the exchange key and PKCS#7 padded.
        /// </summary>
        public string GetExchangeToken(string exchangeKey)
        {
            string padded = Aes128ECB.DecryptBlock(encodedExchangeToken, exchangeKey);
            // The last character's code is the padding length: a result ending in four characters
            // of code 4 loses those four.
            return padded.Substring(0, padded.Length - padded[padded.Length - 1]);
        }
    }
}
