/*
 * Obtains an exchange token by building a token-exchange request from the owner record and a fresh
 * request id, writing it to an XML file, sending that file to the endpoint for the stored invoice
 * environment, and deserializing the reply. All of this runs in the constructor, so creating an
 * ExchangeToken reads the database and makes a network call. Token is fixed after that. Both the
 * request and the reply stay in the XML directory.
 */
using Soltetor.OnlineSzamla.Communication;
using Soltetor.OnlineSzamla.Data;
using Soltetor.Utils;
using System;
using System.IO;
using System.Xml.Serialization;

namespace Soltetor.OnlineSzamla.Data
{
    public class ExchangeToken
    {
        public string Token { get; }

        public ExchangeToken(PostgresConnection pc)
        {
            Token = GetToken(pc);
        }

        private string GetToken(PostgresConnection pc)
        {
            Tulajdonos tulajdonos = new Tulajdonos(pc);
            NavParameter navParameter = new NavParameter(pc);

            // This one id goes into the header, the user block and both file names, so the saved
            // request and response files of one exchange share a suffix.
            string requestId = new RequestId(pc).Value;
            DateTime currentDateTime = DateHelper.GetUTCTime();

            TokenExchangeRequest requestObject = new TokenExchangeRequest
            {
                header = new BasicHeaderType(requestId, currentDateTime),
                user = new UserHeaderType(requestId, currentDateTime, tulajdonos),
                software = new SoftwareType()
            };

            string fileName = $"{Directories.XMLDirectory}/token_request_{requestId}.xml";
            XmlSerializer xmlRequestSerializer = new XmlSerializer(typeof(TokenExchangeRequest));
            using (FileStream fileStream = new FileStream(fileName, FileMode.Create))
            {
                xmlRequestSerializer.Serialize(fileStream, requestObject);
            }

            // The request is sent from the file, so it goes out as ModifyXMLFile leaves it. The
            // using block has already closed the stream before this call.
            XMLModifier.ModifyXMLFile(fileName);

            RequestSender requestSender = new RequestSender(URLBuilder.GetURL(navParameter.InvoiceEnvironment, InvoiceOperation.TokenExchange));
            string response = requestSender.Send(fileName);

            string responseFileName = $"{Directories.XMLDirectory}/token_response_{requestId}.xml";
            // The raw reply is saved before parsing, so it stays on disk even if deserialization
            // throws.
            System.IO.File.WriteAllText(responseFileName, response);

            XmlSerializer responseSerializer = new XmlSerializer(typeof(TokenExchangeResponse));
            TokenExchangeResponse tokenExchangeResponse = null;
            using (System.IO.StringReader reader = new System.IO.StringReader(response))
            {
                tokenExchangeResponse = responseSerializer.Deserialize(reader) as TokenExchangeResponse;
            }

            // The key comes from the same Tulajdonos row that filled the user header of the
            // request.
            return tokenExchangeResponse.GetExchangeToken(tulajdonos.NavXMLKey2);
        }
    }
}
