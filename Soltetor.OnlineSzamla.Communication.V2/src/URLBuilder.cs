namespace Soltetor.OnlineSzamla.Communication.V2
{
	using Soltetor.OnlineSzamla.Communication.Base;

	/// <summary>
	/// Class to build invoice URLs
	/// </summary>
	public static class URLBuilder
	{
		/// <summary>
		/// Gets the URL by environment and invoice operation
		/// </summary>
		/// <param name="environment">The environment</param>
		/// <param name="operation">The invoice operation</param>
		/// <returns>The URL</returns>
		public static string GetURL(InvoiceEnvironment environment, InvoiceOperation operation)
		{
			string environmentURLPart;

			if (environment == InvoiceEnvironment.UserTest)
			{
				// The base ends with a slash so the operation name can be appended directly
				// without a separator.
				environmentURLPart = "https://api-test.onlineszamla.nav.gov.hu/invoiceService/v2/";
			}
			else
			{
				// Every value other than UserTest, including any future environment value, resolves to
				// the live server.
				environmentURLPart = "https://api.onlineszamla.nav.gov.hu/invoiceService/v2/";
			}

			string operationURLPart;

			switch (operation)
			{
				case InvoiceOperation.ManageAnnulment:
					operationURLPart = "manageAnnulment";
					break;
				case InvoiceOperation.ManageInvoice:
					operationURLPart = "manageInvoice";
					break;
				case InvoiceOperation.QueryInvoiceChainDigest:
					operationURLPart = "queryInvoiceChainDigest";
					break;
				case InvoiceOperation.QueryInvoiceCheck:
					operationURLPart = "queryInvoiceCheck";
					break;
				case InvoiceOperation.QueryInvoiceData:
					operationURLPart = "queryInvoiceData";
					break;
				case InvoiceOperation.QueryInvoiceDigest:
					operationURLPart = "queryInvoiceDigest";
					break;
				case InvoiceOperation.QueryTransactionList:
					operationURLPart = "queryTransactionList";
					break;
				case InvoiceOperation.QueryTransactionStatus:
					operationURLPart = "queryTransactionStatus";
					break;
				case InvoiceOperation.QueryTaxpayer:
					operationURLPart = "queryTaxpayer";
					break;
				case InvoiceOperation.TokenExchange:
					operationURLPart = "tokenExchange";
					break;
				// An operation value outside the listed cases, such as a cast integer, yields just
				// the base URL with no operation path.
				default:
					// Should never fall into here
					operationURLPart = string.Empty;
					break;
			}

			// For example, UserTest with QueryTaxpayer gives the test base followed by
			// "queryTaxpayer".
			return $"{environmentURLPart}{operationURLPart}";
		}
	}
}
