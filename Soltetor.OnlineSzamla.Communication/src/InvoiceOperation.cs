/*
 * Names the service endpoints, each of which URLBuilder maps to a path segment.
 */
namespace Soltetor.OnlineSzamla.Communication
{
    public enum InvoiceOperation
    {
        ManageInvoice,
        QueryInvoiceData,
        QueryInvoiceStatus,
        QueryTaxpayer,
        TokenExchange
    }
}
