/*
 * Adds constructors and helpers to the schema classes: header and user blocks built from a request
 * id, timestamp and a Tulajdonos's NAV credentials, a fixed software block, decryption of the
 * exchange token and a text error log. The requestId and timestamp given to BasicHeaderType must
 * also be given to UserHeaderType, because the signature hashes them.
 */
using System;
using System.Globalization;
using System.IO;
using Soltetor.Crypto;
using Soltetor.Utils;

namespace Soltetor.OnlineSzamla.Data
{
    public partial class BasicHeaderType
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create instances when reading,
        /// here and in UserHeaderType.
        /// </summary>
        public BasicHeaderType()
        {
        }

        public BasicHeaderType(string requestId, DateTime timestamp)
        {
            this.requestId = requestId;
            this.timestamp = timestamp;
            requestVersion = RequestVersionType.Item11;
        }
    }

    public partial class UserHeaderType
    {
        public UserHeaderType()
        {
        }

        /// <summary>
        /// Passes an empty crc, so the signature covers only requestId, timestamp and key, as for
        /// every call except manageInvoice.
        /// </summary>
        public UserHeaderType(string requestId, DateTime timestamp, Tulajdonos tulajdonos)
            : this(requestId, timestamp, "", tulajdonos)
        {
        }

        /// <summary>
        /// crc is the CRC32 value (decimal text) that manageInvoice appends to the signature.
        /// </summary>
        public UserHeaderType(string requestId, DateTime timestamp, string crc, Tulajdonos tulajdonos)
        {
            login = tulajdonos.NavLoginName;
            passwordHash = GetPasswordHash(tulajdonos.NavPassword);
            taxNumber = tulajdonos.TulajdonosAdoszam1;
            requestSignature = GetRequestSignature(requestId, timestamp, tulajdonos.NavXMLKey1, crc);
        }

        public static string GetPasswordHash(string password)
        {
            return Hashes.GetSHA512Hash(password);
        }

        /// <summary>
        /// SHA-512 (upper-case hex) of requestId + timestamp (yyyyMMddHHmmss) + signing key + crc.
        /// </summary>
        public static string GetRequestSignature(string requestId, DateTime timestamp, string signKey, string crc = "")
        {
            // The invariant culture keeps the digits culture-independent, and the format drops
            // milliseconds and makes no time zone conversion.
            return Hashes.GetSHA512Hash(requestId + timestamp.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + signKey + crc);
        }
    }

    public partial class SoftwareType
    {
        // Placeholders for the maker's own software block.
        private const string SoftwareId = "ONLINESZAMLA-V1-01";
        private const string SoftwareName = "OnlineSzamlaKonzol";
        private const string SoftwareMainVersion = "1.0";
        private const string SoftwareDevName = "Software developer";
        private const string SoftwareDevContact = "support@example.com";
        private const string SoftwareDevCountryCode = "HU";

        public SoftwareType()
        {
            softwareId = SoftwareId;
            softwareName = SoftwareName;
            softwareOperation = SoftwareOperationType.LOCAL_SOFTWARE;
            softwareMainVersion = SoftwareMainVersion;
            softwareDevName = SoftwareDevName;
            softwareDevContact = SoftwareDevContact;
            softwareDevCountryCode = SoftwareDevCountryCode;
        }
    }

    public partial class TokenExchangeResponse
    {
        /// <summary>
        /// encodedExchangeToken is AES-128-ECB encrypted with the exchange key and PKCS#7 padded.
        /// </summary>
        public string GetExchangeToken(string key)
        {
            string token = Aes128ECB.DecryptBlock(encodedExchangeToken, key);
            // The last character gives the pad length: a 28-character token decrypts to 32
            // characters ending in four characters of value 4, and cutting 4 leaves the 28.
            return token.Substring(0, token.Length - token[token.Length - 1]);
        }
    }

    public partial class GeneralErrorResponse
    {
        public void LogErrorToFile()
        {
            // Writes one line, funcCode errorCode message, as .txt, apart from the .xml the V2
            // class writes; File.WriteAllText replaces an earlier file for the same requestId.
            File.WriteAllText($"{Directories.XMLDirectory}/general_error_response_{header.requestId}.txt",
                $"{result.funcCode} {result.errorCode} {result.message}");
        }
    }
}
