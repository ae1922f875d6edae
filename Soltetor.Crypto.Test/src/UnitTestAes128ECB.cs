using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace Soltetor.Crypto.Test
{
    [TestClass]
    public class UnitTestAes128ECB
    {
        /// <summary>
        /// Accented letters take two bytes in UTF-8: all 32 bytes of these 16 characters are encrypted.
        /// </summary>
        [TestMethod]
        public void TestAes128ECB_RoundTripsAccentedText()
        {
            const string text = "ÁÉÍÓÖŐÚÜáéíóöőúü";

            byte[] encrypted = Aes128ECB.EncryptBlock(text, "TestXchgKey16chr");

            Assert.AreEqual(32, encrypted.Length);
            Assert.AreEqual(text, Aes128ECB.DecryptBlock(encrypted, "TestXchgKey16chr"));
        }
    }
}
