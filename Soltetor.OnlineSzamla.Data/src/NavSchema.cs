/*
 * Declares XmlSerializer classes for the NAV Online Számla 1.1 messages and invoice data, each
 * bound to the api or data namespace so elements are matched on read and written on output.
 * Request roots derive from BasicRequestType, which carries header, user and software blocks, and
 * response roots derive from BasicResponseType, which carries header and result; only classes with
 * XmlRoot serve as whole documents. Optional value-typed elements are paired with an XmlIgnore'd
 * ...Specified flag that XmlSerializer checks before writing and sets on reading. Choice elements
 * are held in an object Item whose runtime type, or an ItemElementName enum, picks the element
 * name.
 */
using System;
using System.Xml.Serialization;

namespace Soltetor.OnlineSzamla.Data
{
    // The NAV 1.1 schema classes (invoiceApi.xsd, invoiceData.xsd) in xsd.exe style, only the
    // members this part uses. Field order is the schema's element order.
    internal static class NavNs
    {
        /// <summary>
        /// Api covers the message envelopes and Data the invoice content; XmlSerializer matches
        /// elements by namespace, so a wrong value makes it reject the root or skip the element.
        /// </summary>
        public const string Api = "http://schemas.nav.gov.hu/OSA/1.0/api";
        public const string Data = "http://schemas.nav.gov.hu/OSA/1.0/data";
    }

    [Serializable, XmlType(Namespace = NavNs.Api)]
    public partial class BasicHeaderType
    {
        /// <summary>
        /// Also hashed into requestSignature and used in the error log file name, so the same value
        /// must be given to UserHeaderType.
        /// </summary>
        public string requestId;
        /// <summary>
        /// The signature uses only its yyyyMMddHHmmss digits, so it must be the same DateTime given
        /// to UserHeaderType.
        /// </summary>
        public DateTime timestamp;
        /// <summary>
        /// The two-argument constructor sets Item11.
        /// </summary>
        public RequestVersionType requestVersion;
    }

    [Serializable, XmlType(Namespace = NavNs.Api)]
    public partial class UserHeaderType
    {
        public string login;
        /// <summary>
        /// Filled by GetPasswordHash with the SHA-512 of the password, not the password itself.
        /// </summary>
        public string passwordHash;
        public string taxNumber;
        /// <summary>
        /// Built by GetRequestSignature; for manageInvoice a CRC text is appended before hashing.
        /// </summary>
        public string requestSignature;
    }

    [Serializable, XmlType(Namespace = NavNs.Api)]
    public partial class SoftwareType
    {
        /// <summary>
        /// SoftwareType's constructor fills every field from constants.
        /// </summary>
        public string softwareId;
        public string softwareName;
        public SoftwareOperationType softwareOperation;
        public string softwareMainVersion;
        public string softwareDevName;
        public string softwareDevContact;
        public string softwareDevCountryCode;
    }

    [Serializable, XmlType(Namespace = NavNs.Api)]
    public partial class BasicRequestType
    {
        /// <summary>
        /// XmlSerializer writes inherited fields before a derived class's own, so these three
        /// blocks precede each request's specific elements.
        /// </summary>
        public BasicHeaderType header;
        public UserHeaderType user;
        public SoftwareType software;
    }

    [Serializable, XmlType(Namespace = NavNs.Api)]
    public partial class BasicResultType
    {
        /// <summary>
        /// GeneralErrorResponse.LogErrorToFile writes funcCode, errorCode and message as one text
        /// line.
        /// </summary>
        public FunctionCodeType funcCode;
        public string errorCode;
        public string message;
    }

    [Serializable, XmlType(Namespace = NavNs.Api)]
    public partial class BasicResponseType
    {
        /// <summary>
        /// LogErrorToFile names its file from header.requestId, so header must not be null.
        /// </summary>
        public BasicHeaderType header;
        public BasicResultType result;
    }

    [Serializable, XmlType(AnonymousType = true, Namespace = NavNs.Api), XmlRoot(Namespace = NavNs.Api, IsNullable = false)]
    public partial class TokenExchangeRequest : BasicRequestType
    {
    }

    [Serializable, XmlType(AnonymousType = true, Namespace = NavNs.Api), XmlRoot(Namespace = NavNs.Api, IsNullable = false)]
    public partial class TokenExchangeResponse : BasicResponseType
    {
        /// <summary>
        /// Arrives as base64 text, which XmlSerializer decodes into bytes; GetExchangeToken then
        /// decrypts them with the exchange key.
        /// </summary>
        [XmlElement(DataType = "base64Binary")]
        public byte[] encodedExchangeToken;
    }

    [Serializable, XmlType(AnonymousType = true, Namespace = NavNs.Api), XmlRoot(Namespace = NavNs.Api, IsNullable = false)]
    public partial class ManageInvoiceRequest : BasicRequestType
    {
        /// <summary>
        /// The plain token returned by TokenExchangeResponse.GetExchangeToken.
        /// </summary>
        public string exchangeToken;
        public InvoiceOperationListType invoiceOperations;
    }

    [Serializable, XmlType(AnonymousType = true, Namespace = NavNs.Api), XmlRoot(Namespace = NavNs.Api, IsNullable = false)]
    public partial class ManageInvoiceResponse : BasicResponseType
    {
        /// <summary>
        /// Sent back in QueryInvoiceStatusRequest.transactionId to ask for the results of this
        /// submission.
        /// </summary>
        public string transactionId;
    }

    [Serializable, XmlType(Namespace = NavNs.Api)]
    public partial class InvoiceOperationListType
    {
        /// <summary>
        /// bool fields have no Specified flag, so they are always written, false included.
        /// </summary>
        public bool technicalAnnulment;
        public bool compressedContent;
        /// <summary>
        /// A named XmlElement on an array flattens it: each item becomes an invoiceOperation
        /// element directly inside invoiceOperations, with no extra wrapper, and a null array
        /// writes none.
        /// </summary>
        [XmlElement("invoiceOperation")]
        public InvoiceOperationType[] invoiceOperation;
    }

    [Serializable, XmlType(Namespace = NavNs.Api)]
    public partial class InvoiceOperationType
    {
        /// <summary>
        /// Ties this operation to the processingResult with the same index in the status reply.
        /// </summary>
        public int index;
        public OperationType operation;
        /// <summary>
        /// The raw bytes are written as base64 text.
        /// </summary>
        [XmlElement(DataType = "base64Binary")]
        public byte[] invoice;
    }

    [Serializable, XmlType(AnonymousType = true, Namespace = NavNs.Api), XmlRoot(Namespace = NavNs.Api, IsNullable = false)]
    public partial class QueryInvoiceStatusRequest : BasicRequestType
    {
        public string transactionId;
        /// <summary>
        /// Always written, so false is sent explicitly.
        /// </summary>
        public bool returnOriginalRequest;
    }

    [Serializable, XmlType(AnonymousType = true, Namespace = NavNs.Api), XmlRoot(Namespace = NavNs.Api, IsNullable = false)]
    public partial class QueryInvoiceStatusResponse : BasicResponseType
    {
        /// <summary>
        /// XmlArrayItem keeps a processingResults wrapper and names each entry processingResult;
        /// with IsNullable false a null entry is left out rather than written as xsi:nil.
        /// </summary>
        [XmlArrayItem("processingResult", IsNullable = false)]
        public ProcessingResultType[] processingResults;
    }

    [Serializable, XmlType(Namespace = NavNs.Api)]
    public partial class ProcessingResultType
    {
        public int index;
        public InvoiceStatusType invoiceStatus;
        /// <summary>
        /// Flattened like invoiceOperation: repeated technicalValidationMessages elements sit
        /// directly in processingResult, and a null array writes none.
        /// </summary>
        [XmlElement("technicalValidationMessages")]
        public TechnicalValidationResultType[] technicalValidationMessages;
        [XmlElement("businessValidationMessages")]
        public BusinessValidationResultType[] businessValidationMessages;
    }

    [Serializable, XmlType(Namespace = NavNs.Api)]
    public partial class TechnicalValidationResultType
    {
        public TechnicalResultCodeType validationResultCode;
        public string validationErrorCode;
        public string message;
    }

    [Serializable, XmlType(Namespace = NavNs.Api)]
    public partial class BusinessValidationResultType
    {
        public BusinessResultCodeType validationResultCode;
        public string validationErrorCode;
        public string message;
    }

    [Serializable, XmlType(AnonymousType = true, Namespace = NavNs.Api), XmlRoot(Namespace = NavNs.Api, IsNullable = false)]
    public partial class QueryTaxpayerRequest : BasicRequestType
    {
        public string taxNumber;
    }

    [Serializable, XmlType(AnonymousType = true, Namespace = NavNs.Api), XmlRoot(Namespace = NavNs.Api, IsNullable = false)]
    public partial class QueryTaxpayerResponse : BasicResponseType
    {
        public bool taxpayerValidity;
    }

    [Serializable, XmlType(AnonymousType = true, Namespace = NavNs.Api), XmlRoot(Namespace = NavNs.Api, IsNullable = false)]
    public partial class GeneralErrorResponse : BasicResponseType
    {
    }

    [Serializable, XmlType(AnonymousType = true, Namespace = NavNs.Data), XmlRoot(Namespace = NavNs.Data, IsNullable = false)]
    public partial class Invoice
    {
        /// <summary>
        /// The only mapped type is InvoiceExchangeType, written as invoiceExchange; assigning any
        /// other type makes Serialize throw.
        /// </summary>
        [XmlElement("invoiceExchange", typeof(InvoiceExchangeType))]
        public object Item;
    }

    [Serializable, XmlType(Namespace = NavNs.Data)]
    public partial class InvoiceExchangeType
    {
        public InvoiceReferenceType invoiceReference;
        public InvoiceHeadType invoiceHead;
        /// <summary>
        /// Written as an invoiceLines wrapper holding one line element per entry.
        /// </summary>
        [XmlArrayItem("line", IsNullable = false)]
        public LineType[] invoiceLines;
        public SummaryType invoiceSummary;
    }

    [Serializable, XmlType(Namespace = NavNs.Data)]
    public partial class InvoiceReferenceType
    {
        public string originalInvoiceNumber;
        /// <summary>
        /// DataType date writes yyyy-MM-dd only, so any time part is dropped; modificationTimestamp
        /// below keeps the full date and time.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime modificationIssueDate;
        public DateTime modificationTimestamp;
        /// <summary>
        /// Always written because it has no Specified flag.
        /// </summary>
        public bool modifyWithoutMaster;
    }

    [Serializable, XmlType(Namespace = NavNs.Data)]
    public partial class InvoiceHeadType
    {
        public SupplierInfoType supplierInfo;
        public CustomerInfoType customerInfo;
        public InvoiceDataType invoiceData;
    }

    [Serializable, XmlType(Namespace = NavNs.Data)]
    public partial class SupplierInfoType
    {
        public TaxNumberType supplierTaxNumber;
        public TaxNumberType groupMemberTaxNumber;
        public string communityVatNumber;
        public string supplierName;
        public AddressType supplierAddress;
        public bool individualExemption;
    }

    [Serializable, XmlType(Namespace = NavNs.Data)]
    public partial class CustomerInfoType
    {
        public TaxNumberType customerTaxNumber;
        public TaxNumberType groupMemberTaxNumber;
        public string communityVatNumber;
        public string thirdStateTaxId;
        public string customerName;
        public AddressType customerAddress;
    }

    [Serializable, XmlType(Namespace = NavNs.Data)]
    public partial class TaxNumberType
    {
        public string taxpayerId;
        public string vatCode;
        public string countyCode;
    }

    [Serializable, XmlType(Namespace = NavNs.Data)]
    public partial class AddressType
    {
        /// <summary>
        /// Only simpleAddress is mapped, so Item must hold a SimpleAddressType or be null.
        /// </summary>
        [XmlElement("simpleAddress", typeof(SimpleAddressType))]
        public object Item;
    }

    [Serializable, XmlType(Namespace = NavNs.Data)]
    public partial class SimpleAddressType
    {
        // The schema's default; the element is required, so it is always written.
        public string countryCode = "HU";
        public string postalCode;
        public string city;
        public string additionalAddressDetail;
    }

    [Serializable, XmlType(Namespace = NavNs.Data)]
    public partial class InvoiceDataType
    {
        public string invoiceNumber;
        public InvoiceCategoryType invoiceCategory;
        /// <summary>
        /// Written only when invoiceIssueDateSpecified is true, and that flag is set when the
        /// element is read; leaving it false drops the date without any error. The same pairing
        /// holds for every ...Specified field below.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime invoiceIssueDate;
        [XmlIgnore]
        public bool invoiceIssueDateSpecified;
        [XmlElement(DataType = "date")]
        public DateTime invoiceDeliveryDate;
        [XmlIgnore]
        public bool invoiceDeliveryDateSpecified;
        [XmlElement(DataType = "date")]
        public DateTime invoiceDeliveryPeriodStart;
        [XmlIgnore]
        public bool invoiceDeliveryPeriodStartSpecified;
        [XmlElement(DataType = "date")]
        public DateTime invoiceDeliveryPeriodEnd;
        [XmlIgnore]
        public bool invoiceDeliveryPeriodEndSpecified;
        [XmlElement(DataType = "date")]
        public DateTime invoiceAccountingDeliveryDate;
        [XmlIgnore]
        public bool invoiceAccountingDeliveryDateSpecified;
        public string currencyCode;
        /// <summary>
        /// Without exchangeRateSpecified the rate is not written even if nonzero.
        /// </summary>
        public decimal exchangeRate;
        [XmlIgnore]
        public bool exchangeRateSpecified;
        public bool selfBillingIndicator;
        /// <summary>
        /// An enum defaults to its first member, so the flag, not the value, decides whether
        /// paymentMethod appears.
        /// </summary>
        public PaymentMethodType paymentMethod;
        [XmlIgnore]
        public bool paymentMethodSpecified;
        [XmlElement(DataType = "date")]
        public DateTime paymentDate;
        [XmlIgnore]
        public bool paymentDateSpecified;
        /// <summary>
        /// No Specified flag, so always written.
        /// </summary>
        public bool cashAccountingIndicator;
        public InvoiceAppearanceType invoiceAppearance;
    }

    [Serializable, XmlType(Namespace = NavNs.Data)]
    public partial class LineType
    {
        public string lineNumber;
        public LineModificationReferenceType lineModificationReference;
        public bool advanceIndicator;
        [XmlArrayItem("productCode", IsNullable = false)]
        public ProductCodeType[] productCodes;
        public string lineDescription;
        /// <summary>
        /// quantity and unitPrice follow the Specified pattern; a zero value with the flag set is
        /// still written.
        /// </summary>
        public decimal quantity;
        [XmlIgnore]
        public bool quantitySpecified;
        /// <summary>
        /// UnitOfMeasureType declares only OWN and there is no Specified flag, so every line writes
        /// unitOfMeasure OWN; the actual unit goes in unitOfMeasureOwn, which is written only when
        /// not null.
        /// </summary>
        public UnitOfMeasureType unitOfMeasure;
        public string unitOfMeasureOwn;
        public decimal unitPrice;
        [XmlIgnore]
        public bool unitPriceSpecified;
        /// <summary>
        /// Only lineAmountsNormal is mapped here.
        /// </summary>
        [XmlElement("lineAmountsNormal", typeof(LineAmountsNormalType))]
        public object Item;
        public bool intermediatedService;
        public AggregateInvoiceLineDataType aggregateInvoiceLineData;
        public bool depositIndicator;
        /// <summary>
        /// A null array writes no ekaerIds wrapper at all; an empty one writes an empty wrapper.
        /// </summary>
        [XmlArrayItem("ekaerId", IsNullable = false)]
        public string[] ekaerIds;
        public bool obligatedForProductFee;
    }

    [Serializable, XmlType(Namespace = NavNs.Data)]
    public enum UnitOfMeasureType
    {
        OWN,
    }

    [Serializable, XmlType(Namespace = NavNs.Data)]
    public partial class LineModificationReferenceType
    {
        public string lineNumberReference;
        public LineOperationType lineOperation;
    }

    [Serializable, XmlType(Namespace = NavNs.Data)]
    public partial class ProductCodeType
    {
        public ProductCodeCategoryType productCodeCategory;
        [XmlElement("productCodeValue", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    [Serializable, XmlType(Namespace = NavNs.Data)]
    public partial class LineAmountsNormalType
    {
        public decimal lineNetAmount;
        public VatRateType lineVatRate;
        public decimal lineVatAmount;
        [XmlIgnore]
        public bool lineVatAmountSpecified;
        public decimal lineVatAmountHUF;
        [XmlIgnore]
        public bool lineVatAmountHUFSpecified;
        public decimal lineGrossAmountNormal;
        [XmlIgnore]
        public bool lineGrossAmountNormalSpecified;
    }

    [Serializable, XmlType(Namespace = NavNs.Data)]
    public partial class VatRateType
    {
        /// <summary>
        /// Item holds a bool for vatDomesticReverseCharge or vatOutOfScope, or a decimal for
        /// vatPercentage; since two choices share the bool type, ItemElementName decides the
        /// element name and must match the value's type.
        /// </summary>
        [XmlElement("vatDomesticReverseCharge", typeof(bool))]
        [XmlElement("vatOutOfScope", typeof(bool))]
        [XmlElement("vatPercentage", typeof(decimal))]
        [XmlChoiceIdentifier("ItemElementName")]
        public object Item;
        [XmlIgnore]
        public ItemChoiceType1 ItemElementName;
    }

    [Serializable, XmlType(Namespace = NavNs.Data)]
    public partial class AggregateInvoiceLineDataType
    {
        public decimal lineExchangeRate;
        /// <summary>
        /// Written as a date only, with no time part.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime lineDeliveryDate;
    }

    [Serializable, XmlType(Namespace = NavNs.Data)]
    public partial class SummaryType
    {
        /// <summary>
        /// Flattened: each entry is a summaryNormal element directly inside invoiceSummary, and
        /// only SummaryNormalType is mapped.
        /// </summary>
        [XmlElement("summaryNormal", typeof(SummaryNormalType))]
        public object[] Items;
    }

    [Serializable, XmlType(Namespace = NavNs.Data)]
    public partial class SummaryNormalType
    {
        /// <summary>
        /// Flattened, one summaryByVatRate element per entry directly inside summaryNormal.
        /// </summary>
        [XmlElement("summaryByVatRate")]
        public SummaryByVatRateType[] summaryByVatRate;
        public decimal invoiceNetAmount;
        public decimal invoiceVatAmount;
        public decimal invoiceVatAmountHUF;
    }

    [Serializable, XmlType(Namespace = NavNs.Data)]
    public partial class SummaryByVatRateType
    {
        public VatRateType vatRate;
        public decimal vatRateNetAmount;
        public decimal vatRateVatAmount;
    }
}
