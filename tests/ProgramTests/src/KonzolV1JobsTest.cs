/*
 * Runs the V1 console program on a fresh customer database against the local NAV replacement, once
 * per customer flavour where that matters. Each job is checked by the rows it leaves locally and
 * centrally, by its console output and by its work files. Owner sets the VAT threshold and start
 * date, Invoice adds one-line invoices, and Request reads back the XML that was sent. One
 * RunUntil(Heartbeat) runs one job cycle; a second cycle in the same test needs the _currentip_nav
 * rows deleted first, because otherwise the cycle guard refuses the start.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace OnlineSzamla.ProgramTests
{
    /// <summary>The V1 console's jobs, each on a fresh customer database against the NAV replacement.</summary>
    [TestClass]
    public class KonzolV1JobsTest
    {
        /// <summary>
        /// The heartbeat job's console line; RunUntil stops when it appears, and this is taken as
        /// the end of one cycle.
        /// </summary>
        private const string Heartbeat = "Jelenlét jelző futtatása...";

        [DataTestMethod]
        [DataRow("KerRend")]
        [DataRow("TH_Szamla")]
        [DataRow("Ber_Szamla")]
        public void Sending_MarksDueInvoicesAndSendsStornoAfterOriginalIsDone(string flavour)
        {
            using (var db = new TestDatabase())
            using (var runner = new ProgramRunner(StartTest.KonzolV1, db.Name, flavour))
            {
                Owner(db, flavour);
                // V-2's net of 10 is under the threshold of 100 that Owner sets, so V-2 should
                // stay unmarked while V-1, at 1000, is marked.
                int original = Invoice(db, flavour, "V-1"), small = Invoice(db, flavour, "V-2", net: 10);
                // The storno can only go out once V-1 is DONE, which takes the first cycle, hence
                // the second run.
                int storno = Invoice(db, flavour, "V-1S", "V-1", -1000);

                runner.RunUntil(Heartbeat);
                // Clears the cycle guard's record so that the second start is not refused.
                db.Execute("DELETE FROM _currentip_nav");
                string output = runner.RunUntil(Heartbeat);

                // KerRend keeps its invoice heads in raktar_mozgas_fej, and the other flavours
                // keep theirs in szamla.
                string table = flavour == "KerRend" ? "raktar_mozgas_fej" : "szamla";
                Assert.AreEqual("1,0", db.Scalar($"SELECT string_agg(nav_kuldendo::text, ',' ORDER BY kod) FROM {table} WHERE kod IN (:a, :b)",
                    ("a", original), ("b", small)));
                // Two rows, for V-1 and its storno; V-2, under the threshold, was never sent.
                Assert.AreEqual("DONE,DONE", db.Scalar("SELECT string_agg(invoice_status, ',' ORDER BY fej_kod) FROM nav_invoices"));
                string xml = Request(db, storno);
                StringAssert.Contains(xml, "<originalInvoiceNumber>V-1</originalInvoiceNumber>");
                // V-1 has one line, so the storno's line continues the numbering at 2.
                StringAssert.Contains(xml, "<lineNumberReference>2</lineNumberReference>");
                // A default DateTime in the XML, or the could-not-parse message in the output,
                // would point to a field that was read wrongly.
                Assert.IsFalse(xml.Contains("0001-01-01") || output.Contains("nem értelmezhető"), output);
                // Exactly one request file carries a STORNO operation, so the storno was not sent
                // twice across the two cycles.
                Assert.AreEqual(1, runner.XmlWorkFiles("manage_inv_request_*.xml").Count(f => File.ReadAllText(f).Contains("<operation>STORNO</operation>")));
            }
        }

        [TestMethod]
        public void StatusPolling_StoresDoneAndAbortedWithTheAnswer()
        {
            using (var db = new TestDatabase())
            using (var runner = new ProgramRunner(StartTest.KonzolV1, db.Name))
            {
                Owner(db, "KerRend");
                Invoice(db, "KerRend", "P-1");
                // With an empty invoice number, the replacement aborts the invoice with the
                // message invoiceNumber missing.
                Invoice(db, "KerRend", "");

                runner.RunUntil(Heartbeat);

                // For a DONE answer without a <message>, ' ' || NULL is NULL and coalesce turns it
                // into an empty suffix, so DONE rows show only the status.
                Assert.AreEqual("DONE,ABORTED invoiceNumber missing", db.Scalar(@"SELECT string_agg(invoice_status || coalesce(' ' ||
                    substring(convert_from(inv_stat_response, 'UTF8') from '<message>(.*)</message>'), ''), ',' ORDER BY fej_kod) FROM nav_invoices"));
            }
        }

        [DataTestMethod]
        [DataRow("KerRend")]
        [DataRow("TH_Szamla")]
        [DataRow("Ber_Szamla")]
        public void CentralLog_CopiesAbortedInvoiceOnTheNextCycle(string flavour)
        {
            using (var db = new TestDatabase())
            using (var runner = new ProgramRunner(StartTest.KonzolV1, db.Name, flavour))
            {
                Owner(db, flavour);
                Invoice(db, flavour, "");
                runner.RunUntil(Heartbeat);
                // After the first cycle, the aborted invoice is stored but not yet copied to the
                // central log.
                Assert.AreEqual(0L, db.Scalar("SELECT count(*) FROM nav_invoices WHERE fendalor_log = 1"));
                // Lets the next start get past the cycle guard.
                db.Execute("DELETE FROM _currentip_nav");

                runner.RunUntil(Heartbeat);

                // The flagged row's transaction id is the key of its copy in the central database.
                string transactionId = (string)db.Scalar("SELECT transaction_id FROM nav_invoices WHERE fendalor_log = 1");
                // The central copy carries the owner's tax number, the status and the service's
                // message.
                Assert.AreEqual("12345676-2-42 ABORTED invoiceNumber missing", TestDatabase.Scalar(StartTest.V1Central,
                    @"SELECT adoszam || ' ' || invoice_status || ' ' || substring(convert_from(inv_stat_response, 'UTF8') from '<message>(.*)</message>')
                      FROM kr_2007_nav_szamla_kuldes WHERE transaction_id = :t AND bizonylat_fajta = 5", ("t", transactionId)));

                // Copied centrally but not flagged (the flag update failed): flagged on the next cycle.
                db.Execute("UPDATE nav_invoices SET fendalor_log = 0; DELETE FROM _currentip_nav");
                runner.RunUntil(Heartbeat);
                Assert.AreEqual(1, db.Scalar("SELECT fendalor_log FROM nav_invoices WHERE transaction_id = :t", ("t", transactionId)));
            }
        }

        [TestMethod]
        public void PartnerTaxNumbers_AreCheckedAsTheCodeDecides()
        {
            using (var db = new TestDatabase())
            using (var runner = new ProgramRunner(StartTest.KonzolV1, db.Name))
            {
                Owner(db, "KerRend");
                // The rows, in kod order: a Hungarian number with a country, one judged faulty, an
                // EU-exempt partner, a third-country exempt partner, and a number too short to be
                // a tax number.
                db.Execute(@"INSERT INTO partner (adoszam, orszag, afa_mentes_forgalom, afa_mentes_forgalom_eu) VALUES ('10000001-2-06', 'Magyarország', 0, 0),
                             ('10000009-2-06', '', 0, 0), ('ATU12345678', '', 0, 1), ('US123456', '', 1, 0), ('1234', '', 0, 0)");

                runner.RunUntil(Heartbeat);

                // Each result is the check outcome joined with the international-id code: 0 for
                // the Hungarian and error rows, 1 for the EU row and 2 for the third-country row.
                // Only partners the job has checked are included.
                Assert.AreEqual("OK0,HIBÁS0,EUTAG1,KÜLFÖLDI2,ERR0", db.Scalar(@"SELECT string_agg(adoszam_ellenorzes_eredmenye || adoszam_nemzetkozi_azonositas, ','
                    ORDER BY kod) FROM partner WHERE adoszam_ellenorizve IS NOT NULL"));
            }
        }

        [TestMethod]
        public void RefusedRequestAndException_AreReportedAndLogged()
        {
            using (var db = new TestDatabase())
            using (var runner = new ProgramRunner(StartTest.KonzolV1, db.Name))
            {
                // With a wrong password, the replacement refuses the login.
                db.AddKerRendOwner("rossz jelszó");
                db.AddReferenceData();
                Invoice(db, "KerRend", "R-1");

                StringAssert.Contains(runner.RunUntil(Heartbeat), "\nInvalid login or password\n");
                // The refused request is filed as a text file holding the result code, the error
                // code and the message.
                Assert.AreEqual("ERROR INVALID_USER Invalid login or password", File.ReadAllText(runner.XmlWorkFiles("general_error_response_*.txt").Single()));

                // A NULL payment method makes the cycle throw a FormatException; clearing
                // _currentip_nav lets the cycle run again.
                db.Execute("UPDATE raktar_mozgas_fej SET fizetesmod_kod = NULL; DELETE FROM _currentip_nav");
                // Takes the central time before the run, so that only error rows written by this
                // cycle are counted.
                DateTime started = (DateTime)TestDatabase.Scalar(StartTest.V1Central, "SELECT localtimestamp");
                runner.RunUntil(Heartbeat);

                Assert.AreEqual(1L, db.Scalar("SELECT count(*) FROM nav_hiba WHERE hiba LIKE 'FormatException%'"));
                // The central row is found by the owner's tax number and the start time, because
                // other runs share the central database.
                Assert.AreEqual(1L, TestDatabase.Scalar(StartTest.V1Central, @"SELECT count(*) FROM kr_2007_nav_hiba
                    WHERE adoszam = '12345676-2-42' AND esemeny_timestamp >= :started AND hiba LIKE 'program:38: FormatException%'", ("started", started)));
            }
        }

        [TestMethod]
        public void CycleGuard_SecondStartInsideTheWindowDoesNothing()
        {
            using (var db = new TestDatabase())
            using (var runner = new ProgramRunner(StartTest.KonzolV1, db.Name))
            {
                Owner(db, "KerRend");
                // The first start records the cycle in _currentip_nav, which is left in place
                // here.
                runner.RunUntil(Heartbeat);
                int kod = Invoice(db, "KerRend", "G-1");

                // This second run, started right after the first and inside the guard's window,
                // stops at once.
                string output = runner.RunUntil(Heartbeat);

                StringAssert.Contains(output, "Az indítás nem lehetséges! (nem régen indult egy kommunikációs folyamat)");
                Assert.IsFalse(output.Contains("Fendalor naplózás indul!"), output);
                // The invoice added between the runs was never marked, so its nav_kuldendo stays
                // NULL.
                Assert.AreEqual(DBNull.Value, db.Scalar("SELECT nav_kuldendo FROM raktar_mozgas_fej WHERE kod = :k", ("k", kod)));
            }
        }

        /// <summary>
        /// A foreign-currency invoice goes out in its own currency, with the payment method of its
        /// code; a group member customer carries the group's number as its tax number.
        /// </summary>
        [TestMethod]
        public void Sending_ForeignCurrencyCashInvoiceToGroupMember()
        {
            using (var db = new TestDatabase())
            using (var runner = new ProgramRunner(StartTest.KonzolV1, db.Name))
            {
                Owner(db, "KerRend");
                int kod = db.AddKerRendInvoice("D-1", 1, 0, (10m, 27m));
                // The HUF amounts are the EUR amounts at a rate of 400: 10 × 400 = 4000 net, 27 %
                // of that is 1080 VAT, and the gross is 5080. The request must still carry the EUR
                // 10.
                db.Execute(@"UPDATE raktar_mozgas_fej SET deviza_nev = 'EUR', deviza_arfolyam = 400, netto_arbevetel_vegosszeg_huf = 4000,
                                 afa_arbevetel_vegosszeg_huf = 1080, brutto_arbevetel_vegosszeg_huf = 5080;
                             UPDATE raktar_mozgas SET netto_egysegar_huf = 4000, netto_arbevetel_huf = 4000, brutto_arbevetel_huf = 5080;
                             UPDATE fizetesmod SET keszpenzes = 1, halasztott_fizetesu = 0;
                             UPDATE bizonylatszoveg_fej SET partner_adoszam = '10000001-4-06', partner_adoszam_csoportos = '12345676-5-42'");

                runner.RunUntil(Heartbeat);

                var xml = XDocument.Parse(Request(db, kod));
                // Looks an element up by its local name, ignoring the namespace, and requires
                // exactly one match.
                Func<string, string> value = name => xml.Descendants().Single(e => e.Name.LocalName == name).Value;
                Assert.AreEqual("CASH 10 10 10", $"{value("paymentMethod")} {value("unitPrice")} {value("lineNetAmount")} {value("vatRateNetAmount")}");
                // customerTaxNumber is the group's 12345676-5-42, sent as 12345676 5 42, and
                // groupMemberTaxNumber is the partner's own 10000001-4-06, with the digits run
                // together.
                Assert.AreEqual("1234567654210000001406", value("customerTaxNumber") + value("groupMemberTaxNumber"));
            }
        }

        /// <summary>GetSupplierInfoType: issuer lines parsed, or (if any part is missing) the owner's data.</summary>
        [TestMethod]
        public void SupplierInfo_ParsesIssuerLinesElseFallsBackToOwner()
        {
            using (var db = new TestDatabase())
            using (var runner = new ProgramRunner(StartTest.KonzolV1, db.Name))
            {
                Owner(db, "KerRend");
                int parsed = Invoice(db, "KerRend", "K-1"), fallback = Invoice(db, "KerRend", "K-2");
                // A name line, then an address line of postal code and city, then a further line
                // read as the address detail; the padding spaces after the labels must be trimmed.
                db.Execute("UPDATE bizonylatszoveg_fej SET kiallito_sorok = :s WHERE fej_kod = :k", ("s", "Név:  Kiállító Kft.\r\nCím:  9021 Győr\r\n  Baross út 5."), ("k", parsed));
                // Only the name line is given and the address is missing, so the whole supplier
                // comes from the owner.
                db.Execute("UPDATE bizonylatszoveg_fej SET kiallito_sorok = :s WHERE fej_kod = :k", ("s", "Név:  Kiállító Kft."), ("k", fallback));

                runner.RunUntil(Heartbeat);

                // The match includes the serializer's newlines and indentation, so any change to
                // the XML formatting also makes it fail.
                StringAssert.Contains(Request(db, parsed), "<supplierName>Kiállító Kft.</supplierName>\n        <supplierAddress>\n          <simpleAddress>\n"
                    + "            <countryCode>HU</countryCode>\n            <postalCode>9021</postalCode>\n            <city>Győr</city>\n"
                    + "            <additionalAddressDetail>Baross út 5.</additionalAddressDetail>");
                StringAssert.Contains(Request(db, fallback), "<supplierName>Teszt Kft.</supplierName>\n        <supplierAddress>\n          <simpleAddress>\n"
                    + "            <countryCode>HU</countryCode>\n            <postalCode>1234</postalCode>\n            <city>Budapest</city>\n"
                    + "            <additionalAddressDetail>Fő utca 1.</additionalAddressDetail>");
            }
        }

        /// <summary>The owner with the VAT threshold 100 and start date 10 days ago, and the reference rows.</summary>
        private static void Owner(TestDatabase db, string flavour, string password = TestDatabase.NavPassword)
        {
            // KerRend keeps its owner in tulajdonos and the other flavours in vallalat, and the
            // threshold update below follows the same split.
            if (flavour == "KerRend") db.AddKerRendOwner(password); else db.AddVallalatOwner(password: password);
            db.AddReferenceData();
            db.Execute($"UPDATE {(flavour == "KerRend" ? "tulajdonos" : "vallalat")} SET nav_afa_hatar = 100, nav_kezdo_datum = current_date - 10");
        }

        /// <summary>An unmarked one-line invoice at 27 % (a storno of the invoice numbered stornoOf); returns its kod.</summary>
        private static int Invoice(TestDatabase db, string flavour, string number, string stornoOf = null, decimal net = 1000) =>
            flavour == "KerRend"
                ? db.AddKerRendInvoice(number, null, stornoOf == null ? 0
                    : Convert.ToInt32(db.Scalar("SELECT kod FROM raktar_mozgas_fej WHERE bizonylatszam = :n", ("n", stornoOf))), (net, 27m))
                : db.AddSzamla(flavour, number, null, stornoOf, (net, 27m));

        /// <summary>The invoice XML the program sent (nav_invoices.inv_request).</summary>
        private static string Request(TestDatabase db, int fejKod) =>
            Encoding.UTF8.GetString((byte[])db.Scalar("SELECT inv_request FROM nav_invoices WHERE fej_kod = :k", ("k", fejKod)));
    }
}
