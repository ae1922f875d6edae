/*
 * Converts between UTF-8 text and Base64; one overload takes Base64 text as UTF-8 bytes and
 * returns raw decoded bytes.
 */
using System;
using System.Text;

namespace Soltetor.Crypto
{
    public static class Base64
    {
        public static string EncodeTo64(string toEncode)
        {
            var toEncodeAsBytes = Encoding.UTF8.GetBytes(toEncode);
            return Convert.ToBase64String(toEncodeAsBytes);
        }

        public static string DecodeFrom64(string encodedData)
        {
            var encodedDataAsBytes = Convert.FromBase64String(encodedData);
            return Encoding.UTF8.GetString(encodedDataAsBytes);
        }

        public static byte[] DecodeFrom64(byte[] encodedData)
        {
            // Input bytes are read as Base64 text, so invalid characters make Convert throw.
            return Convert.FromBase64String(Encoding.UTF8.GetString(encodedData));
        }
    }
}
