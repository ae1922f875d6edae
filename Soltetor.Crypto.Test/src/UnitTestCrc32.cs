/*
 * Checks CRC32 against the standard check value and shows that data fed in pieces gives the same
 * checksum as a single call.
 */
using System.Text;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace Soltetor.Crypto.Test
{
    [TestClass]
    public class UnitTestCrc32
    {
        /// <summary>
        /// The standard CRC-32 check value: CRC-32 of "123456789" is 0xCBF43926.
        /// </summary>
        [TestMethod]
        public void TestCrc32_CheckValue()
        {
            var crc = new CRC32();
            crc.AddData(Encoding.ASCII.GetBytes("123456789"));

            Assert.AreEqual(0xCBF43926u, crc.Crc32Value);
        }

        [TestMethod]
        public void TestCrc32_AddDataAccumulates()
        {
            var crc = new CRC32();
            crc.AddData(Encoding.ASCII.GetBytes("1234"));
            crc.AddData(Encoding.ASCII.GetBytes("56789"));

            // 3421780262 is 0xCBF43926, so feeding "1234" and then "56789" matches the single-call
            // checksum of "123456789".
            Assert.AreEqual(3421780262u, crc.Crc32Value);
        }
    }
}
