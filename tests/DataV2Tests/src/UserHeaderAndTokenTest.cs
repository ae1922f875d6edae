/*
 * Checks the V2 UserHeaderType signing helpers and TokenExchangeResponse decryption against fixed
 * expected values.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace Soltetor.OnlineSzamla.Data.V2.Test
{
    [TestClass]
    public class UserHeaderAndTokenTest
    {
        [TestMethod]
        public void RequestSignature_ManageInvoice_AppendsOperationHashes()
        {
            // The example of Soltetor.Crypto.Test's TestSha3_512_ExampleRequestSignature.
            string signature = UserHeaderType.GetRequestSignature("TSTKFT1222564", new DateTime(2017, 12, 30, 18, 25, 45),
                "ce-8f5e-215119fa7dd621DLMRHRLH2S",
                (ManageInvoiceOperationType.CREATE, "QWJjZDEyMzQ="), (ManageInvoiceOperationType.MODIFY, "RGNiYTQzMjE="));

            // The method returns uppercase hex, so the lowercase reference value is converted to
            // uppercase before the comparison.
            Assert.AreEqual("60bc80609ee3b8f42fe904200a49a1921a1dada08d55319acd40c59f626514b74eea49011d372600a10dbcf8199d590da9c2841d987308f2d83dae17c2470c42".ToUpper(), signature);
        }

        [TestMethod]
        public void PasswordHash_IsUpperCaseSha512()
        {
            // The constructor fills passwordHash itself; only that field is checked, and the other
            // arguments play no part here.
            var user = new UserHeaderType("navtechuser01", "NavTech#2026", "12345676", "");

            Assert.AreEqual("CA73B0A349AA5394D7DEC713165F461C14229E7F16EDD6BD0118B3C7373D5F76DE221B1CDD2A38C5620E46B91CD289844C6F7305A033BEA4C7E816DDA39E1757", user.passwordHash);
        }

        [TestMethod]
        public void GetExchangeToken_DecryptsAndStripsPadding()
        {
            // This is 45 bytes of UTF-8, so the ciphertext spans three 16-byte blocks, with 3
            // bytes of PKCS#7 padding for GetExchangeToken to strip.
            const string token = "0f3d1c9e-7b2a-4e51-9a0c-5d8e2f1b6a47TESTTOKEN";
            const string key = "TestXchgKey16chr";
            byte[] encrypted;
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = Encoding.UTF8.GetBytes(key);
                byte[] plain = Encoding.UTF8.GetBytes(token);
                encrypted = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
            }
            // The same message as in V1, but in the 2.0 API namespace.
            string xml = "<TokenExchangeResponse xmlns=\"http://schemas.nav.gov.hu/OSA/2.0/api\"><encodedExchangeToken>"
                + Convert.ToBase64String(encrypted) + "</encodedExchangeToken></TokenExchangeResponse>";

            var response = (TokenExchangeResponse)new XmlSerializer(typeof(TokenExchangeResponse)).Deserialize(new StringReader(xml));

            // Any padding bytes left over would make the two strings differ.
            Assert.AreEqual(token, response.GetExchangeToken(key));
        }
    }
}
