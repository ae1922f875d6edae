/*
 * Checks how the V2 FendalorData maps item types to product code categories. It also checks how
 * GetCustomerInfoType places a customer's tax number in the Hungarian, group, EU or third-country
 * field, reading a row from a live PostgreSQL server.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Npgsql;
using Soltetor.OnlineSzamla.Communication.V2;

namespace Soltetor.OnlineSzamla.Data.V2.Test
{
    [TestClass]
    public class FendalorDataRulesTest
    {
        [DataTestMethod]
        [DataRow(0, ProductCodeCategoryType.SZJ)]
        [DataRow(6, ProductCodeCategoryType.SZJ)]
        [DataRow(8, ProductCodeCategoryType.SZJ)]
        [DataRow(1, ProductCodeCategoryType.VTSZ)]
        [DataRow(5, ProductCodeCategoryType.VTSZ)]
        [DataRow(7, ProductCodeCategoryType.VTSZ)]
        [DataRow(9, ProductCodeCategoryType.OTHER)]
        public void TetelFajta_MapsItemTypeToProductCodeCategory(int tetelTipus, ProductCodeCategoryType expected)
        {
            Assert.AreEqual(expected, FendalorData.Tetel_fajta(tetelTipus));
        }

        // Result: customerTaxNumber | groupMemberTaxNumber | communityVatNumber | thirdStateTaxId | customerName
        [DataTestMethod]
        [DataRow("12345678-2-02", "", 0, 0, "12345678 2 02||||Vevő Bt.")]
        [DataRow("12345678-4-02", "87654321-5-03", 0, 0, "87654321 5 03|12345678 4 02|||Vevő Bt.")]
        [DataRow("ATU 1234", "", 0, 1, "||ATU1234||Vevő Bt.")]
        [DataRow("US 99", "", 1, 0, "|||US99|Vevő Bt.")]
        [DataRow("", "", 0, 0, "||||X")]
        public void GetCustomerInfoType_SplitsTaxNumberByKind(string adoszam, string csoportos, int mentes, int mentesEu, string expected)
        {
            // Needs a reachable local PostgreSQL server with this login; no table is read.
            using (var conn = new NpgsqlConnection("Host=127.0.0.1;Database=postgres;Username=onlineszamla;Password=onlineszamla;Pooling=false"))
            {
                conn.Open();
                // A SELECT without FROM returns one row of the parameters as named columns, so the
                // real reader path is tested without any test tables.
                var cmd = new NpgsqlCommand(@"SELECT :adoszam AS adoszam, :cs AS adoszam_csoportos, 'Vevő Bt.' AS nev, 'Szentes' AS telepules,
                    '6600' AS iszam, 'Kossuth u. 2.' AS cim, '' AS orszag_kod, :m AS afa_mentes_forgalom, :eu AS afa_mentes_forgalom_eu", conn);
                cmd.Parameters.AddWithValue("adoszam", adoszam);
                cmd.Parameters.AddWithValue("cs", csoportos);
                cmd.Parameters.AddWithValue("m", mentes);
                cmd.Parameters.AddWithValue("eu", mentesEu);
                using (var reader = cmd.ExecuteReader())
                {
                    // The single row must be read before GetCustomerInfoType can access its
                    // columns.
                    reader.Read();
                    CustomerInfoType c = FendalorData.GetCustomerInfoType(reader);
                    Assert.AreEqual(expected, $"{Tax(c.customerTaxNumber)}|{Tax(c.groupMemberTaxNumber)}|{c.communityVatNumber}|{c.thirdStateTaxId}|{c.customerName}");
                }
            }
        }

        /// <summary>
        /// A missing tax number prints as an empty field, so the expected strings have empty places
        /// between the bars.
        /// </summary>
        private static string Tax(TaxNumberType t) => t == null ? "" : $"{t.taxpayerId} {t.vatCode} {t.countyCode}";
    }
}
