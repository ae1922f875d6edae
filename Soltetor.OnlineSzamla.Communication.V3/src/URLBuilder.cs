/*
 * Builds the full endpoint address for an invoice service call by joining a base address, chosen
 * from the environment, with a path segment chosen from the operation. The class has one static
 * method and holds no state, so calls need no set order.
 */
using Soltetor.OnlineSzamla.Communication.Base;

namespace Soltetor.OnlineSzamla.Communication.V3
{
    /// <summary>
    /// The URLBuilder class
    /// </summary>
    public static class URLBuilder
    {
        /// <summary>
        /// Gets the url.
        /// </summary>
        /// <param name="environment">The environment.</param>
        /// <param name="operation">The operation.</param>
        /// <returns>The url</returns>
        public static string GetURL(InvoiceEnvironment environment, InvoiceOperation operation)
        {
            // Any environment value other than UserTest resolves to the live host. Both base addresses
            // end in a slash so the operation name appends as the final path segment.
            string environmentStr = environment == InvoiceEnvironment.UserTest ? "https://api-test.onlineszamla.nav.gov.hu/invoiceService/v3/" : "https://api.onlineszamla.nav.gov.hu/invoiceService/v3/";
            string operationStr;
            // Each member maps to its own name with the first letter lowercased, so QueryTaxpayer
            // becomes queryTaxpayer. A member added to InvoiceOperation needs a case here, or it
            // falls through to the default.
            switch (operation)
            {
                case InvoiceOperation.ManageAnnulment:
                    operationStr = "manageAnnulment";
                    break;
                case InvoiceOperation.ManageInvoice:
                    operationStr = "manageInvoice";
                    break;
                case InvoiceOperation.QueryInvoiceChainDigest:
                    operationStr = "queryInvoiceChainDigest";
                    break;
                case InvoiceOperation.QueryInvoiceCheck:
                    operationStr = "queryInvoiceCheck";
                    break;
                case InvoiceOperation.QueryInvoiceData:
                    operationStr = "queryInvoiceData";
                    break;
                case InvoiceOperation.QueryInvoiceDigest:
                    operationStr = "queryInvoiceDigest";
                    break;
                case InvoiceOperation.QueryTransactionList:
                    operationStr = "queryTransactionList";
                    break;
                case InvoiceOperation.QueryTransactionStatus:
                    operationStr = "queryTransactionStatus";
                    break;
                case InvoiceOperation.QueryTaxpayer:
                    operationStr = "queryTaxpayer";
                    break;
                case InvoiceOperation.TokenExchange:
                    operationStr = "tokenExchange";
                    break;
                // An undefined operation value, such as a cast integer, gives an empty segment.
                // The result is then just the base address with its trailing slash, and no
                // exception is thrown.
                default:
                    operationStr = string.Empty;
                    break;
            }
            // For example, UserTest with TokenExchange gives the test host's v3 service path
            // followed by tokenExchange.
            return $"{environmentStr}{operationStr}";
        }
    }
}
