/*
 * Adds constructors to the API header classes that fill the header, user and software blocks from
 * the owner record and the connection. The three-argument and five-argument UserHeaderType
 * constructors compute the request signature with the owner's first XML key. They pass it to the
 * four-argument constructor, which hashes the password.
 */
using Soltetor.Crypto;
using Soltetor.OnlineSzamla.Data.Base;
using Soltetor.Utils;
using System;
using System.Globalization;
using System.Text;

namespace Soltetor.OnlineSzamla.Data.V2
{
    public partial class BasicHeaderType
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to deserialize responses.
        /// </summary>
        public BasicHeaderType() { }

        public BasicHeaderType(string requestId, DateTime timestamp)
        {
            this.requestId = requestId;
            this.timestamp = timestamp;
            requestVersion = RequestVersionType.Item20;
        }
    }

    public partial class UserHeaderType
    {
        public UserHeaderType() { }

        public UserHeaderType(string requestId, DateTime timestamp, Tulajdonos tulajdonos)
            : this(tulajdonos.NavLoginName, tulajdonos.NavPassword, tulajdonos.TulajdonosAdoszam1,
                   GetRequestSignature(requestId, timestamp, tulajdonos.NavXMLKey1)) { }

        public UserHeaderType(string requestId, DateTime timestamp, Tulajdonos tulajdonos, ManageInvoiceOperationType operation, string base64Invoice)
            : this(tulajdonos.NavLoginName, tulajdonos.NavPassword, tulajdonos.TulajdonosAdoszam1,
                   GetRequestSignature(requestId, timestamp, tulajdonos.NavXMLKey1, (operation, base64Invoice))) { }

        public UserHeaderType(string login, string password, string taxNumber, string requestSignature)
        {
            this.login = login;
            // Only the SHA-512 hash of the password goes into the request.
            passwordHash = Hashes.GetSHA512Hash(password);
            this.taxNumber = taxNumber;
            this.requestSignature = requestSignature;
        }

        /// <summary>
        /// SHA3-512 of requestId + timestamp (yyyyMMddHHmmss) + signing key, followed for manageInvoice
        /// by the SHA3-512 of operation + base64 invoice of each operation in index order.
        /// </summary>
        public static string GetRequestSignature(string requestId, DateTime timestamp, string signKey,
                                                 params (ManageInvoiceOperationType operation, string base64Invoice)[] operations)
        {
            // Invariant culture and a fixed pattern give 14 digits, year first, whatever the
            // machine's locale; the callers here pass UTC time from DateHelper.GetUTCTime.
            var sb = new StringBuilder(requestId + timestamp.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + signKey);
            // Token exchange and taxpayer queries pass no operations, so their signature covers
            // only the id, the time and the key.
            foreach (var op in operations)
                sb.Append(Hashes.GetSHA3_512Hash(op.operation.ToString() + op.base64Invoice));
            // The joined string is hashed once more; the per-operation hashes are appended, not
            // the raw invoices.
            return Hashes.GetSHA3_512Hash(sb.ToString());
        }
    }

    public partial class SoftwareType
    {
        // The maker's own data: placeholders, kept here only.
        public const string SoftwareId = "HU00000000-OSZ-V20";
        public const string MainVersion = "2.0";
        public const string DevName = "Szoftverfejlesztő";
        public const string DevContact = "info@example.com";

        public SoftwareType() { }

        public SoftwareType(PostgresConnection pc)
        {
            softwareId = SoftwareId;
            // softwareName is the connection's MainProgramName; the other fields come from the
            // constants above.
            softwareName = pc.MainProgramName;
            softwareOperation = SoftwareOperationType.LOCAL_SOFTWARE;
            softwareMainVersion = MainVersion;
            softwareDevName = DevName;
            softwareDevContact = DevContact;
        }
    }
}
