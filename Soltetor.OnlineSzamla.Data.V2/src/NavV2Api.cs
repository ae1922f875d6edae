/*
 * Declares the XML shapes of the NAV 2.0 API requests and responses that XmlSerializer writes and
 * reads. Each request derives from BasicRequestType, so it carries header, user and software
 * blocks. Each response derives from BasicResponseType and so carries a result block. The concrete
 * classes are document roots named after the class in the api namespace. The classes are partial,
 * with constructors added in NavV2Headers, and public fields map to elements of the same name.
 */
using System;
using System.Xml.Serialization;

// NAV 2.0 invoiceApi classes (xsd style); only the members the code uses or stores.
namespace Soltetor.OnlineSzamla.Data.V2
{
    internal static class NavNs
    {
        /// <summary>
        /// These URIs become the XML namespaces of the classes that use them, so changing one
        /// changes every document sent or expected.
        /// </summary>
        public const string Api = "http://schemas.nav.gov.hu/OSA/2.0/api";
        public const string Data = "http://schemas.nav.gov.hu/OSA/2.0/data";
    }

    /// <summary>
    /// XmlEnum makes Item20 serialize as the text 2.0, the value the BasicHeaderType constructor
    /// sets.
    /// </summary>
    [XmlType(Namespace = NavNs.Api)]
    public enum RequestVersionType { [XmlEnum("2.0")] Item20 }

    /// <summary>
    /// TaxPayerManager treats only OK as success; anything else marks the check as ERR.
    /// </summary>
    [XmlType(Namespace = NavNs.Api)]
    public enum FunctionCodeType { OK, ERROR }

    [XmlType(Namespace = NavNs.Api)]
    public enum SoftwareOperationType { LOCAL_SOFTWARE, ONLINE_SERVICE }

    [XmlType(Namespace = NavNs.Api)]
    public enum ManageInvoiceOperationType { CREATE, MODIFY, STORNO }

    [XmlType(Namespace = NavNs.Api)]
    public enum InvoiceStatusType { RECEIVED, PROCESSING, SAVED, DONE, ABORTED }

    [XmlType(Namespace = NavNs.Api)]
    public enum TechnicalResultCodeType { CRITICAL, ERROR }

    [XmlType(Namespace = NavNs.Api)]
    public enum BusinessResultCodeType { ERROR, WARN, INFO }

    [XmlType(Namespace = NavNs.Api)]
    public partial class BasicHeaderType
    {
        public string requestId;
        /// <summary>
        /// Written as xs:dateTime; the same value also enters the request signature, so it must not
        /// change after the signature is made.
        /// </summary>
        public DateTime timestamp;
        public RequestVersionType requestVersion;
    }

    [XmlType(Namespace = NavNs.Api)]
    public partial class UserHeaderType
    {
        public string login;
        /// <summary>
        /// Holds the SHA-512 hash made by the UserHeaderType constructor, not the password itself.
        /// </summary>
        public string passwordHash;
        public string taxNumber;
        /// <summary>
        /// Set from GetRequestSignature in NavV2Headers.
        /// </summary>
        public string requestSignature;
    }

    [XmlType(Namespace = NavNs.Api)]
    public partial class SoftwareType
    {
        public string softwareId;
        public string softwareName;
        public SoftwareOperationType softwareOperation;
        public string softwareMainVersion;
        public string softwareDevName;
        public string softwareDevContact;
    }

    [XmlType(Namespace = NavNs.Api)]
    public partial class BasicRequestType
    {
        public BasicHeaderType header;
        public UserHeaderType user;
        public SoftwareType software;
    }

    [XmlType(Namespace = NavNs.Api)]
    public partial class BasicResultType
    {
        public FunctionCodeType funcCode;
        public string errorCode;
        public string message;
    }

    [XmlType(Namespace = NavNs.Api)]
    public partial class BasicResponseType
    {
        public BasicHeaderType header;
        public BasicResultType result;
        public SoftwareType software;
    }

    [XmlType(Namespace = NavNs.Api)]
    public partial class TechnicalValidationResultType
    {
        public TechnicalResultCodeType validationResultCode;
        public string validationErrorCode;
        public string message;
    }

    [XmlType(Namespace = NavNs.Api)]
    public partial class BusinessValidationResultType
    {
        public BusinessResultCodeType validationResultCode;
        public string validationErrorCode;
        public string message;
    }

    [XmlType(AnonymousType = true, Namespace = NavNs.Api)]
    [XmlRoot(Namespace = NavNs.Api, IsNullable = false)]
    public partial class TokenExchangeRequest : BasicRequestType { }

    [XmlType(AnonymousType = true, Namespace = NavNs.Api)]
    [XmlRoot(Namespace = NavNs.Api, IsNullable = false)]
    public partial class TokenExchangeResponse : BasicResponseType
    {
        /// <summary>
        /// XmlSerializer decodes the base64 text into these bytes; GetExchangeToken decrypts them
        /// into the token string.
        /// </summary>
        [XmlElement(DataType = "base64Binary")]
        public byte[] encodedExchangeToken;
        public DateTime tokenValidityFrom;
        public DateTime tokenValidityTo;
    }

    [XmlType(Namespace = NavNs.Api)]
    public partial class InvoiceOperationType
    {
        public int index;
        public ManageInvoiceOperationType invoiceOperation;
        /// <summary>
        /// Set raw bytes here; XmlSerializer writes them as base64 text.
        /// </summary>
        [XmlElement(DataType = "base64Binary")]
        public byte[] invoiceData;
    }

    [XmlType(Namespace = NavNs.Api)]
    public partial class InvoiceOperationListType
    {
        /// <summary>
        /// Tells the receiver whether invoiceData is compressed; nothing here compresses the data
        /// itself.
        /// </summary>
        public bool compressedContent;
        /// <summary>
        /// XmlElement on the array writes each operation as a repeated invoiceOperation element
        /// directly under invoiceOperations, with no extra wrapper.
        /// </summary>
        [XmlElement("invoiceOperation")]
        public InvoiceOperationType[] invoiceOperation;
    }

    [XmlType(AnonymousType = true, Namespace = NavNs.Api)]
    [XmlRoot(Namespace = NavNs.Api, IsNullable = false)]
    public partial class ManageInvoiceRequest : BasicRequestType
    {
        public string exchangeToken;
        public InvoiceOperationListType invoiceOperations;
    }

    [XmlType(AnonymousType = true, Namespace = NavNs.Api)]
    [XmlRoot(Namespace = NavNs.Api, IsNullable = false)]
    public partial class ManageInvoiceResponse : BasicResponseType
    {
        public string transactionId;
    }

    [XmlType(AnonymousType = true, Namespace = NavNs.Api)]
    [XmlRoot(Namespace = NavNs.Api, IsNullable = false)]
    public partial class QueryTransactionStatusRequest : BasicRequestType
    {
        public string transactionId;
        public bool returnOriginalRequest;
    }

    [XmlType(Namespace = NavNs.Api)]
    public partial class ProcessingResultType
    {
        public int index;
        public InvoiceStatusType invoiceStatus;
        /// <summary>
        /// Each message becomes its own technicalValidationMessages element; a null or empty array
        /// writes none.
        /// </summary>
        [XmlElement("technicalValidationMessages")]
        public TechnicalValidationResultType[] technicalValidationMessages;
        [XmlElement("businessValidationMessages")]
        public BusinessValidationResultType[] businessValidationMessages;
        [XmlElement(DataType = "base64Binary")]
        public byte[] originalRequest;
    }

    [XmlType(Namespace = NavNs.Api)]
    public partial class ProcessingResultListType
    {
        [XmlElement("processingResult")]
        public ProcessingResultType[] processingResult;
    }

    [XmlType(AnonymousType = true, Namespace = NavNs.Api)]
    [XmlRoot(Namespace = NavNs.Api, IsNullable = false)]
    public partial class QueryTransactionStatusResponse : BasicResponseType
    {
        public ProcessingResultListType processingResults;
    }

    [XmlType(AnonymousType = true, Namespace = NavNs.Api)]
    [XmlRoot(Namespace = NavNs.Api, IsNullable = false)]
    public partial class QueryTaxpayerRequest : BasicRequestType
    {
        /// <summary>
        /// PartnerAdoszamokEllenorzese puts only the first eight characters of a partner's tax
        /// number here.
        /// </summary>
        public string taxNumber;
    }

    [XmlType(AnonymousType = true, Namespace = NavNs.Api)]
    [XmlRoot(Namespace = NavNs.Api, IsNullable = false)]
    public partial class QueryTaxpayerResponse : BasicResponseType
    {
        /// <summary>
        /// Read only when funcCode is OK: true gives status OK, and false gives HIBÁS.
        /// </summary>
        public bool taxpayerValidity;
    }

    [XmlType(AnonymousType = true, Namespace = NavNs.Api)]
    [XmlRoot(Namespace = NavNs.Api, IsNullable = false)]
    public partial class GeneralErrorResponse : BasicResponseType
    {
        /// <summary>
        /// Its root name differs from the other responses, so deserializing such a reply as
        /// QueryTaxpayerResponse or TokenExchangeResponse throws instead of returning an object.
        /// </summary>
        [XmlElement("technicalValidationMessages")]
        public TechnicalValidationResultType[] technicalValidationMessages;
    }
}
