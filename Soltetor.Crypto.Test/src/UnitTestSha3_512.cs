/*
 * Checks Hashes.GetSHA3_512Hash against fixed SHA3-512 digests. Each test hashes one string and
 * compares the result with a 128-character uppercase hex string. The last test feeds the two
 * index-hash digests back in as part of a longer input, so a change in those earlier outputs also
 * shows up there.
 */
using System;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace Soltetor.Crypto.Test
{
    [TestClass]
    public class UnitTestSha3_512
    {
        [TestMethod]
        public void TestSha3_512_test()
        {
            string input = "test";
            // ToUpper is applied because Assert.AreEqual compares strings case-sensitively, so the
            // method under test must return uppercase hex.
            string expected = "9ece086e9bac491fac5c1d1046ca11d737b92a2b2ebd93f005d7b710110c0a678288166e7fbe796883a4f2e9b3ca9f484f521d0ce464345cc1aec96779149c14".ToUpper();
            string actual = Hashes.GetSHA3_512Hash(input);

            Assert.AreEqual(expected, actual);
        }

        [TestMethod]
        public void TestSha3_512_IndexHash1()
        {
            string input = "CREATEQWJjZDEyMzQ=";
            string expected = "4317798460962869BC67F07C48EA7E4A3AFA301513CEB87B8EB94ECF92BC220A89C480F87F0860E85E29A3B6C0463D4F29712C5AD48104A6486CE839DC2F24CB";

            string actual = Hashes.GetSHA3_512Hash(input);

            Assert.AreEqual(expected, actual);
        }

        [TestMethod]
        public void TestSha3_512_IndexHash2()
        {
            string input = "MODIFYRGNiYTQzMjE=";
            string expected = "A881218238933F6FFB9E167445CB4DAA9749BCF484FDE48AB7649FD25E8B634A4736A65A7C4A8E2831119F739837E006566F97370415AAD55E268605206F2A6C";

            string actual = Hashes.GetSHA3_512Hash(input);

            Assert.AreEqual(expected, actual);
        }

        [TestMethod]
        public void TestSha3_512_ExampleRequestSignature()
        {
            // After a fixed prefix, the input ends with the expected digests of
            // TestSha3_512_IndexHash1 and TestSha3_512_IndexHash2, in that order.
            string input = "TSTKFT122256420171230182545ce-8f5e-215119fa7dd621DLMRHRLH2S4317798460962869BC67F07C48EA7E4A3AFA301513CEB87B8EB94ECF92BC220A89C480F87F0860E85E29A3B6C0463D4F29712C5AD48104A6486CE839DC2F24CBA881218238933F6FFB9E167445CB4DAA9749BCF484FDE48AB7649FD25E8B634A4736A65A7C4A8E2831119F739837E006566F97370415AAD55E268605206F2A6C";
            string expected = "60bc80609ee3b8f42fe904200a49a1921a1dada08d55319acd40c59f626514b74eea49011d372600a10dbcf8199d590da9c2841d987308f2d83dae17c2470c42".ToUpper();
            string actual = Hashes.GetSHA3_512Hash(input);

            Assert.AreEqual(expected, actual);
        }
    }
}
