using System;

namespace Soltetor.OnlineSzamla.Data
{
    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.nav.gov.hu/OSA/1.0/data")]
    public enum AnnulmentCodeType
    {
        ERRATIC_DATA,
        ERRATIC_INVOICE_NUMBER,
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.nav.gov.hu/OSA/1.0/api")]
    public enum BusinessResultCodeType
    {
        ERROR,
        WARN,
        INFO,
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.nav.gov.hu/OSA/1.0/api")]
    public enum FunctionCodeType
    {
        OK,
        ERROR,
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.nav.gov.hu/OSA/1.0/api")]
    public enum HeaderVersionType
    {
        [System.Xml.Serialization.XmlEnumAttribute("1.0")]
        Item10,
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.nav.gov.hu/OSA/1.0/data")]
    public enum InvoiceAppearanceType
    {
        PAPER,
        ELECTRONIC,
        EDI,
        UNKNOWN,
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.nav.gov.hu/OSA/1.0/data")]
    public enum InvoiceCategoryType
    {
        NORMAL,
        SIMPLIFIED,
        AGGREGATE,
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.nav.gov.hu/OSA/1.0/api")]
    public enum InvoiceStatusType
    {
        RECEIVED,
        PROCESSING,
        DONE,
        ABORTED,
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.nav.gov.hu/OSA/1.0/data", IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        productCodeOwnValue,
        productCodeValue,
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.nav.gov.hu/OSA/1.0/data", IncludeInSchema = false)]
    public enum ItemChoiceType1
    {
        marginSchemeNoVat,
        marginSchemeVat,
        vatDomesticReverseCharge,
        vatExemption,
        vatOutOfScope,
        vatPercentage,
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.nav.gov.hu/OSA/1.0/data")]
    public enum LineOperationType
    {
        CREATE,
        MODIFY,
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.nav.gov.hu/OSA/1.0/data")]
    public enum MarginSchemeType
    {
        TRAVEL_AGENCY,
        SECOND_HAND,
        ARTWORK,
        ANTIQUES,
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.nav.gov.hu/OSA/1.0/api")]
    public enum OperationType
    {
        CREATE,
        MODIFY,
        STORNO,
        ANNUL,
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.nav.gov.hu/OSA/1.0/data")]
    public enum PaymentMethodType
    {
        TRANSFER,
        CASH,
        CARD,
        VOUCHER,
        OTHER,
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.nav.gov.hu/OSA/1.0/data")]
    public enum ProductCodeCategoryType
    {
        VTSZ,
        SZJ,
        KN,
        AHK,
        CSK,
        KT,
        EJ,
        OWN,
        OTHER,
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.nav.gov.hu/OSA/1.0/data")]
    public enum ProductFeeMeasuringUnitType
    {
        DARAB,
        KG,
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.nav.gov.hu/OSA/1.0/data")]
    public enum ProductFeeOperationType
    {
        REFUND,
        DEPOSIT,
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.nav.gov.hu/OSA/1.0/data")]
    public enum ProductStreamType
    {
        BATTERY,
        PACKAGING,
        OTHER_PETROL,
        ELECTRONIC,
        TIRE,
        COMMERCIAL,
        PLASTIC,
        OTHER_CHEMICAL,
        PAPER,
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.nav.gov.hu/OSA/1.0/api")]
    public enum RequestVersionType
    {
        [System.Xml.Serialization.XmlEnumAttribute("1.0")]
        Item10,
        [System.Xml.Serialization.XmlEnumAttribute("1.1")]
        Item11,
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.nav.gov.hu/OSA/1.0/api")]
    public enum SoftwareOperationType
    {
        LOCAL_SOFTWARE,
        ONLINE_SERVICE,
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.nav.gov.hu/OSA/1.0/api")]
    public enum SourceType
    {
        WEB,
        XML,
        MGM,
        OPG,
        OSZ,
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.nav.gov.hu/OSA/1.0/data")]
    public enum TakeoverType
    {
        [System.Xml.Serialization.XmlEnumAttribute("01")]
        Item01,
        [System.Xml.Serialization.XmlEnumAttribute("02_aa")]
        Item02_aa,
        [System.Xml.Serialization.XmlEnumAttribute("02_ab")]
        Item02_ab,
        [System.Xml.Serialization.XmlEnumAttribute("02_b")]
        Item02_b,
        [System.Xml.Serialization.XmlEnumAttribute("02_c")]
        Item02_c,
        [System.Xml.Serialization.XmlEnumAttribute("02_d")]
        Item02_d,
        [System.Xml.Serialization.XmlEnumAttribute("02_ea")]
        Item02_ea,
        [System.Xml.Serialization.XmlEnumAttribute("02_eb")]
        Item02_eb,
        [System.Xml.Serialization.XmlEnumAttribute("02_fa")]
        Item02_fa,
        [System.Xml.Serialization.XmlEnumAttribute("02_fb")]
        Item02_fb,
        [System.Xml.Serialization.XmlEnumAttribute("02_ga")]
        Item02_ga,
        [System.Xml.Serialization.XmlEnumAttribute("02_gb")]
        Item02_gb,
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.nav.gov.hu/OSA/1.0/api")]
    public enum TechnicalResultCodeType
    {
        CRITICAL,
        ERROR,
    }
}
