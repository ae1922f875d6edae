/*
 * Normalizes and checks product codes. ProductCodeValueModerate strips hyphens and dots, so
 * "84.71-30" becomes "847130". IsValidProductCode accepts only 2 to 30 uppercase ASCII letters or
 * digits.
 */
using Soltetor.OnlineSzamla.Communication;
using System;
using System.Text.RegularExpressions;

namespace Soltetor.OnlineSzamla.Data
{
    public static class ProductCodeValidator
    {
        public static string ProductCodeValueModerate(string PCVInInvoice)
        {
            return PCVInInvoice.Replace("-", "").Replace(".", "");
        }

        public static bool IsValidProductCode(string productCode)
            => Regex.IsMatch(productCode, @"^[A-Z0-9]{2,30}$");
    }
}
