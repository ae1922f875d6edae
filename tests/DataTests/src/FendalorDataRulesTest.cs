/*
 * Checks two FendalorData rules against tables of cases: the error code CheckAdoszam gives for
 * each kind of malformed tax number, and the product code category Tetel_fajta gives for a line
 * type.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace Soltetor.OnlineSzamla.Data.Test
{
    [TestClass]
    public class FendalorDataRulesTest
    {
        /// <summary>
        /// Each failing row breaks one part of the valid first row; the -5 row differs from it only
        /// in the eighth digit.
        /// </summary>
        [DataTestMethod]
        [DataRow("12345676-2-42", 0)]
        [DataRow("1234567-2-42", -1)]
        [DataRow("1234567A-2-42", -2)]
        [DataRow("12345676-6-42", -3)]
        [DataRow("12345676-2-21", -4)]
        [DataRow("12345675-2-42", -5)]
        public void CheckAdoszam_ReturnsErrorCode(string adoszam, int expected)
        {
            Assert.AreEqual(expected, FendalorData.CheckAdoszam(adoszam));
        }

        [DataTestMethod]
        [DataRow(0, ProductCodeCategoryType.SZJ)]
        [DataRow(5, ProductCodeCategoryType.VTSZ)]
        [DataRow(7, ProductCodeCategoryType.VTSZ)]
        [DataRow(10, ProductCodeCategoryType.OTHER)]
        public void Tetel_fajta_MapsLineTypeToCategory(int tetelTipus, ProductCodeCategoryType expected)
        {
            Assert.AreEqual(expected, FendalorData.Tetel_fajta(tetelTipus));
        }
    }
}
