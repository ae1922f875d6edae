/*
 * Names the invoice service operations; URLBuilder.GetURL turns each one into a camel-case path
 * appended to the environment's base URL.
 */
namespace Soltetor.OnlineSzamla.Communication.V2
{
	/// <summary>
	/// The invoice operation enum
	/// </summary>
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
