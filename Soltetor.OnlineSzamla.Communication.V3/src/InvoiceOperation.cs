/*
 * Lists the invoice service operations; URLBuilder turns each member into the final path segment
 * of its endpoint address.
 */
namespace Soltetor.OnlineSzamla.Communication.V3
{
    public enum InvoiceOperation
    {
        ManageAnnulment,
        ManageInvoice,
        QueryInvoiceChainDigest,
        QueryInvoiceCheck,
        QueryInvoiceData,
        QueryInvoiceDigest,
        QueryTransactionList,
        QueryTransactionStatus,
        QueryTaxpayer,
        TokenExchange
    }
}
