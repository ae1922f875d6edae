/*
 * Strips hyphens and dots from a product code, so "AB-12.3" becomes "AB123", then accepts only 2
 * to 30 uppercase ASCII letters or digits.
 */
using System.Text.RegularExpressions;

namespace Soltetor.OnlineSzamla.Data.Base
{
	public static class ProductCodeValidator
	{
		public static string ProductCodeValueModerate(string PCVInInvoice)
		{
			return PCVInInvoice.Replace("-", "").Replace(".", "");
		}

		public static bool IsValidProductCode(string productCode)
		{
			return Regex.IsMatch(productCode, @"^[A-Z0-9]{2,30}$");
		}
	}
}
