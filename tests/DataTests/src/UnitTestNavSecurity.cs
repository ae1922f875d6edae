/*
 * Checks the V1 signing and token helpers against values computed here: the request signature and
 * password hash against SHA-512 of the documented input, and GetExchangeToken against a token
 * encrypted here with the same key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace Soltetor.OnlineSzamla.Data.Test
{
    [TestClass]
    public class UnitTestNavSecurity
    {
        private const string SignKey = "sk-2d0i-5t0z50n37lc8y0ITGKGPVVJUE";
        /// <summary>
        /// Sixteen ASCII characters, so its UTF-8 bytes are exactly the 128-bit key that AES-128
        /// needs.
        /// </summary>
        private const string ExchangeKey = "TestXchgKey16chr";

        /// <summary>
        /// BitConverter.ToString gives pairs like "0A-FF"; dropping the dashes leaves uppercase
        /// hex, so the helpers under test must also return uppercase.
        /// </summary>
        private static string Sha512Hex(string text)
        {
            using (var sha = SHA512.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
            }
        }

        /// <summary>
        /// requestId + yyyyMMddHHmmss timestamp + signing key; manageInvoice appends the CRC32 value.
        /// </summary>
        [TestMethod]
        public void TestRequestSignature()
        {
            // A single-digit month, hour, minute and second test the zero padding: 9:05:07 must
            // become 090507.
            var timestamp = new DateTime(2024, 3, 1, 9, 5, 7);

            Assert.AreEqual(Sha512Hex("101" + "20240301090507" + SignKey),
                UserHeaderType.GetRequestSignature("101", timestamp, SignKey));
            // The optional fourth argument is appended directly after the key, with no separator.
            Assert.AreEqual(Sha512Hex("102" + "20240301090507" + SignKey + "3421780262"),
                UserHeaderType.GetRequestSignature("102", timestamp, SignKey, "3421780262"));
        }

        [TestMethod]
        public void TestPasswordHash()
        {
            Assert.AreEqual(Sha512Hex("NavTech#2026"), UserHeaderType.GetPasswordHash("NavTech#2026"));
        }

        /// <summary>
        /// The service sends the token AES-128-ECB encrypted with the exchange key, PKCS#7 padded, base64.
        /// </summary>
        [TestMethod]
        public void TestGetExchangeToken()
        {
            const string token = "5f0c2e1a-token-4b7d";
            byte[] plain = Encoding.UTF8.GetBytes(token);
            byte[] encrypted;
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = Encoding.UTF8.GetBytes(ExchangeKey);
                encrypted = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
            }
            // The element is in the V1 API namespace, which TokenExchangeResponse is deserialized
            // from.
            string xml = "<TokenExchangeResponse xmlns=\"http://schemas.nav.gov.hu/OSA/1.0/api\"><encodedExchangeToken>"
                + Convert.ToBase64String(encrypted) + "</encodedExchangeToken></TokenExchangeResponse>";
            var response = (TokenExchangeResponse)new XmlSerializer(typeof(TokenExchangeResponse)).Deserialize(new StringReader(xml));

            // Decrypting with the same key must give back the exact token, with the padding
            // removed.
            Assert.AreEqual(token, response.GetExchangeToken(ExchangeKey));
        }
    }
}
