/*
 * Declares the NAV 2.0 invoice data document: an InvoiceData root holding the invoice number, the
 * issue date and invoice elements, each with reference, head, lines and summary. The two namespace
 * blocks only place SupplierInfoType in the Communication.V2 namespace. Its inner using reaches
 * NavNs and the address and tax number types, and every class still serializes into the data XML
 * namespace. XmlSerializer conventions drive the shape: bool fields ending in Specified decide
 * whether an optional value is written. XmlChoiceIdentifier pairs choose an element name, and
 * XmlArrayItem fields get a wrapper element.
 */
using System;
using System.Xml.Serialization;

// NAV 2.0 invoiceData classes (xsd style); only the members the code uses.
namespace Soltetor.OnlineSzamla.Communication.V2
{
    using Soltetor.OnlineSzamla.Data.V2;

    /// <summary>
    /// Deserializing a document that carries a value not listed in one of these enums throws.
    /// </summary>
    [XmlType(Namespace = NavNs.Data)]
    public enum PaymentMethodType { TRANSFER, CASH, CARD, OTHER }

    [XmlType(Namespace = NavNs.Data)]
    public enum UnitOfMeasureType { PIECE, KILOGRAM, TON, KWH, DAY, HOUR, MINUTE, MONTH, LITER, KILOMETER, CUBIC_METER, METER, LINEAR_METER, CARTON, PACK, OWN }

    [XmlType(Namespace = NavNs.Data)]
    public enum ProductCodeCategoryType { VTSZ, SZJ, OTHER }

    [XmlType(Namespace = NavNs.Data)]
    public partial class SupplierInfoType
    {
        public TaxNumberType supplierTaxNumber;
        /// <summary>
        /// When left null, this element is omitted, because XmlSerializer skips null reference
        /// fields.
        /// </summary>
        public TaxNumberType groupMemberTaxNumber;
        public string communityVatNumber;
        public string supplierName;
        public AddressType supplierAddress;
        /// <summary>
        /// A bool without a Specified partner is always written, so false appears as an explicit
        /// element.
        /// </summary>
        public bool individualExemption;
    }
}

namespace Soltetor.OnlineSzamla.Data.V2
{
    using Soltetor.OnlineSzamla.Communication.V2;

    [XmlType(Namespace = NavNs.Data)]
    public enum InvoiceCategoryType { NORMAL }

    [XmlType(Namespace = NavNs.Data)]
    public enum InvoiceAppearanceType { PAPER }

    [XmlType(Namespace = NavNs.Data)]
    public enum LineOperationType { CREATE }

    [XmlType(Namespace = NavNs.Data)]
    public enum LineNatureIndicatorType { PRODUCT, SERVICE }

    /// <summary>
    /// IncludeInSchema = false: this enum only tells XmlSerializer which element name to use and is
    /// never written itself.
    /// </summary>
    [XmlType(Namespace = NavNs.Data, IncludeInSchema = false)]
    public enum ItemChoiceType { productCodeValue }

    [XmlType(Namespace = NavNs.Data, IncludeInSchema = false)]
    public enum ItemChoiceType1 { vatDomesticReverseCharge, vatExemption, vatOutOfScope, vatPercentage }

    [XmlType(AnonymousType = true, Namespace = NavNs.Data)]
    [XmlRoot(Namespace = NavNs.Data, IsNullable = false)]
    public partial class InvoiceData
    {
        public string invoiceNumber;
        [XmlElement(DataType = "date")]
        public DateTime invoiceIssueDate;
        public InvoiceMainType invoiceMain;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class InvoiceMainType
    {
        /// <summary>
        /// Each item must be an InvoiceType and is written as an invoice element; any other object
        /// type makes serialization fail.
        /// </summary>
        [XmlElement("invoice", typeof(InvoiceType))]
        public object[] Items;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class InvoiceType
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

    [XmlType(Namespace = NavNs.Data)]
    public partial class InvoiceReferenceType
    {
        public string originalInvoiceNumber;
        public bool modifyWithoutMaster;
        public int modificationIndex;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class InvoiceHeadType
    {
        public SupplierInfoType supplierInfo;
        public CustomerInfoType customerInfo;
        public InvoiceDetailType invoiceDetail;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class TaxNumberType
    {
        public string taxpayerId;
        public string vatCode;
        public string countyCode;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class AddressType
    {
        [XmlElement("simpleAddress", typeof(SimpleAddressType))]
        public object Item;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class SimpleAddressType
    {
        public string countryCode;
        public string postalCode;
        public string city;
        public string additionalAddressDetail;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class CustomerInfoType
    {
        public TaxNumberType customerTaxNumber;
        public TaxNumberType groupMemberTaxNumber;
        public string communityVatNumber;
        public string thirdStateTaxId;
        public string customerName;
        public AddressType customerAddress;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class InvoiceDetailType
    {
        public InvoiceCategoryType invoiceCategory;
        [XmlElement(DataType = "date")]
        public DateTime invoiceDeliveryDate;
        [XmlElement(DataType = "date")]
        public DateTime invoiceDeliveryPeriodStart;
        /// <summary>
        /// XmlSerializer writes invoiceDeliveryPeriodStart only while this is true, and the flag
        /// itself is never serialized. With both period flags false, only invoiceDeliveryDate
        /// appears.
        /// </summary>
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
        public bool smallBusinessIndicator;
        public string currencyCode;
        /// <summary>
        /// Always written, as 0 if never set.
        /// </summary>
        public decimal exchangeRate;
        public bool selfBillingIndicator;
        public PaymentMethodType paymentMethod;
        /// <summary>
        /// Leave this false to omit paymentMethod entirely; true with an unset value writes
        /// TRANSFER, the enum's first member.
        /// </summary>
        [XmlIgnore]
        public bool paymentMethodSpecified;
        [XmlElement(DataType = "date")]
        public DateTime paymentDate;
        [XmlIgnore]
        public bool paymentDateSpecified;
        public bool cashAccountingIndicator;
        public InvoiceAppearanceType invoiceAppearance;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class LineType
    {
        /// <summary>
        /// Held as a string, the type XmlSerializer maps nonNegativeInteger to; put digits only,
        /// such as "1".
        /// </summary>
        [XmlElement(DataType = "nonNegativeInteger")]
        public string lineNumber;
        public LineModificationReferenceType lineModificationReference;
        public bool advanceIndicator;
        [XmlArrayItem("productCode", IsNullable = false)]
        public ProductCodeType[] productCodes;
        public bool lineExpressionIndicator;
        public LineNatureIndicatorType lineNatureIndicator;
        public string lineDescription;
        public decimal quantity;
        /// <summary>
        /// quantity, unitOfMeasure and unitPrice are each written only when their Specified flag is
        /// true, so a line can omit them.
        /// </summary>
        [XmlIgnore]
        public bool quantitySpecified;
        public UnitOfMeasureType unitOfMeasure;
        [XmlIgnore]
        public bool unitOfMeasureSpecified;
        public decimal unitPrice;
        [XmlIgnore]
        public bool unitPriceSpecified;
        /// <summary>
        /// Only lineAmountsNormal is declared, so Item must be a LineAmountsNormalType.
        /// </summary>
        [XmlElement("lineAmountsNormal", typeof(LineAmountsNormalType))]
        public object Item;
        public bool intermediatedService;
        public AggregateInvoiceLineDataType aggregateInvoiceLineData;
        public bool depositIndicator;
        /// <summary>
        /// Written as an ekaerIds wrapper with one ekaerId per string; a null array omits the
        /// wrapper.
        /// </summary>
        [XmlArrayItem("ekaerId", IsNullable = false)]
        public string[] ekaerIds;
        public bool obligatedForProductFee;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class LineModificationReferenceType
    {
        [XmlElement(DataType = "nonNegativeInteger")]
        public string lineNumberReference;
        public LineOperationType lineOperation;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class ProductCodeType
    {
        public ProductCodeCategoryType productCodeCategory;
        /// <summary>
        /// The choice has one member, productCodeValue, so ItemElementName keeps its default and
        /// the string is always written under that name.
        /// </summary>
        [XmlElement("productCodeValue", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class LineAmountsNormalType
    {
        public LineNetAmountDataType lineNetAmountData;
        public VatRateType lineVatRate;
        public LineVatDataType lineVatData;
        public LineGrossAmountDataType lineGrossAmountData;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class LineNetAmountDataType
    {
        /// <summary>
        /// Each amount comes with a HUF twin; these classes do no conversion, so the caller fills
        /// both.
        /// </summary>
        public decimal lineNetAmount;
        public decimal lineNetAmountHUF;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class LineVatDataType
    {
        public decimal lineVatAmount;
        public decimal lineVatAmountHUF;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class LineGrossAmountDataType
    {
        public decimal lineGrossAmountNormal;
        public decimal lineGrossAmountNormalHUF;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class VatRateType
    {
        /// <summary>
        /// Set Item and ItemElementName together: vatPercentage takes a decimal, vatExemption a
        /// string, and vatDomesticReverseCharge and vatOutOfScope a bool. If the chosen name and
        /// the type of Item disagree, serialization throws.
        /// </summary>
        [XmlElement("vatDomesticReverseCharge", typeof(bool))]
        [XmlElement("vatExemption", typeof(string))]
        [XmlElement("vatOutOfScope", typeof(bool))]
        [XmlElement("vatPercentage", typeof(decimal))]
        [XmlChoiceIdentifier("ItemElementName")]
        public object Item;
        /// <summary>
        /// Left unset, this defaults to vatDomesticReverseCharge, the enum's first member.
        /// </summary>
        [XmlIgnore]
        public ItemChoiceType1 ItemElementName;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class AggregateInvoiceLineDataType
    {
        public decimal lineExchangeRate;
        [XmlElement(DataType = "date")]
        public DateTime lineDeliveryDate;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class SummaryType
    {
        /// <summary>
        /// Each entry must be a SummaryNormalType and is written as summaryNormal.
        /// </summary>
        [XmlElement("summaryNormal", typeof(SummaryNormalType))]
        public object[] Items;
        public SummaryGrossDataType summaryGrossData;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class SummaryNormalType
    {
        /// <summary>
        /// One summaryByVatRate element is written per array entry, directly under summaryNormal.
        /// </summary>
        [XmlElement("summaryByVatRate")]
        public SummaryByVatRateType[] summaryByVatRate;
        public decimal invoiceNetAmount;
        public decimal invoiceNetAmountHUF;
        public decimal invoiceVatAmount;
        public decimal invoiceVatAmountHUF;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class SummaryByVatRateType
    {
        public VatRateType vatRate;
        public VatRateNetDataType vatRateNetData;
        public VatRateVatDataType vatRateVatData;
        public VatRateGrossDataType vatRateGrossData;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class VatRateNetDataType
    {
        public decimal vatRateNetAmount;
        public decimal vatRateNetAmountHUF;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class VatRateVatDataType
    {
        public decimal vatRateVatAmount;
        public decimal vatRateVatAmountHUF;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class VatRateGrossDataType
    {
        public decimal vatRateGrossAmount;
        public decimal vatRateGrossAmountHUF;
    }

    [XmlType(Namespace = NavNs.Data)]
    public partial class SummaryGrossDataType
    {
        /// <summary>
        /// Unlike the per-rate amounts, the gross totals sit outside summaryNormal, directly under
        /// invoiceSummary.
        /// </summary>
        public decimal invoiceGrossAmount;
        public decimal invoiceGrossAmountHUF;
    }
}
