/*
 * Builds a full endpoint URL by joining an environment-specific base address with an
 * operation-specific path segment.
 */
namespace Soltetor.OnlineSzamla.Communication
{
    public static class URLBuilder
    {
        public static string GetURL(InvoiceEnvironment environment, InvoiceOperation operation)
        {
            // Any value other than UserTest falls through to the live host, including undefined
            // enum values.
            var baseString = environment == InvoiceEnvironment.UserTest
                ? "https://api-test.onlineszamla.nav.gov.hu/invoiceService/"
                : "https://api.onlineszamla.nav.gov.hu/invoiceService/";

            // If an operation has no matching case, this stays empty and the bare base address is
            // returned.
            var operationString = string.Empty;
            switch (operation)
            {
                case InvoiceOperation.ManageInvoice:
                    operationString = "manageInvoice";
                    break;

                case InvoiceOperation.QueryInvoiceData:
                    operationString = "queryInvoiceData";
                    break;

                case InvoiceOperation.QueryInvoiceStatus:
                    operationString = "queryInvoiceStatus";
                    break;

                case InvoiceOperation.QueryTaxpayer:
                    operationString = "queryTaxpayer";
                    break;

                case InvoiceOperation.TokenExchange:
                    operationString = "tokenExchange";
                    break;
            }

            // For example, UserTest with QueryTaxpayer gives the test base followed by
            // queryTaxpayer. No slash is added because the base already ends with one.
            return $"{baseString}{operationString}";
        }
    }
}
