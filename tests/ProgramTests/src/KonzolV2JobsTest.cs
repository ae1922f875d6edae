/*
 * Runs the V2 console program on a fresh database for each test, against the NAV replacement. Each
 * job is checked by the XML work files it leaves, by the local tables and by the central V2
 * database. NewDatabase adds the owner for the flavour along with the reference rows, and
 * AddInvoice adds an invoice to that flavour's tables. The Xml, Value and Values helpers read a
 * single work file and its leaf elements by local name. One RunUntil(Heartbeat) runs one job
 * cycle.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace OnlineSzamla.ProgramTests
{
    /// <summary>The jobs of the V2 console program, each run on its own fresh database.</summary>
    [TestClass]
    public class KonzolV2JobsTest
    {
        /// <summary>
        /// The heartbeat job's console line; RunUntil stops when it appears.
        /// </summary>
        private const string Heartbeat = "Jelenlét jelző futtatása...";

        /// <summary>
        /// Each row's SQL, run against that flavour's own tables, makes the payment method cash and
        /// gives the 5 % line a kg unit, so one run checks both the CASH and the KILOGRAM mappings.
        /// </summary>
        [DataTestMethod]
        [DataRow("KerRend", "UPDATE fizetesmod SET keszpenzes = 1; INSERT INTO mennyisegi_egyseg VALUES (2, 'kg', ''); UPDATE raktar_mozgas SET mee_kod = 2 WHERE afakulcs = 5")]
        [DataRow("TH_Szamla", "UPDATE altkod SET t_nev = 'készpénz'; INSERT INTO szlaszov VALUES (2, 'kg', ''); UPDATE tetel SET tetel_meenev = 'kg' WHERE tetel_afakulcs = 5")]
        [DataRow("Ber_Szamla", "UPDATE fizetesmodtorzs SET fizetesmod = 'Pénztár'; INSERT INTO szolgtetel VALUES (2, 'kg', ''); UPDATE tetel SET tetel_szolgtetel = 2 WHERE tetel_afakulcs = 5")]
        public void Sending_DueInvoice_ReportedWithBothRatesMappingsAndTransactionId(string flavour, string cashAndKgSql)
        {
            using (var db = NewDatabase(flavour))
            using (var runner = new ProgramRunner(StartTest.KonzolV2, db.Name, flavour))
            {
                // Only KerRend's invoice is created already marked (1); the others are left
                // unmarked (null).
                int kod = AddInvoice(db, flavour, "V-1", flavour == "KerRend" ? 1 : (int?)null, 0, null, (100m, 27m), (200m, 5m));
                db.Execute(cashAndKgSql);

                runner.RunUntil(Heartbeat);

                XDocument invoice = Xml(runner, $"invoice_rmf_{kod}.xml");
                // Sorting makes the check independent of element order; vatPercentage is a
                // fraction, so 27 % goes out as 0.27.
                CollectionAssert.AreEqual(new[] { "0.05 200", "0.27 100" }, invoice.Descendants().Where(e => e.Name.LocalName == "summaryByVatRate")
                    .Select(e => Value(e, "vatPercentage") + " " + Value(e, "vatRateNetAmount")).OrderBy(s => s).ToArray());
                // The 27 % line keeps its unit from the reference data, which maps to PIECE.
                CollectionAssert.AreEqual(new[] { "0.05 KILOGRAM", "0.27 PIECE" }, invoice.Descendants().Where(e => e.Name.LocalName == "line")
                    .Select(e => Value(e, "vatPercentage") + " " + Value(e, "unitOfMeasure")).OrderBy(s => s).ToArray());
                Assert.AreEqual("CASH", Value(invoice, "paymentMethod"));
                // The transaction id in the service's response file must be the one stored for the
                // invoice.
                Assert.AreEqual(Value(Xml(runner, "manage_inv_response_*.xml"), "transactionId"),
                    db.Scalar("SELECT transaction_id FROM nav_invoices WHERE fej_kod = :kod", ("kod", kod)));
            }
        }

        /// <summary>A square metre without NAV code, and a unit name that TH_Szamla's unit table lacks, go out as OWN.</summary>
        [TestMethod]
        public void Sending_TH_SquareMetreAndUnknownUnitGoOutAsOwn()
        {
            using (var db = NewDatabase("TH_Szamla"))
            using (var runner = new ProgramRunner(StartTest.KonzolV2, db.Name, "TH_Szamla"))
            {
                int kod = AddInvoice(db, "TH_Szamla", "V-1", null, 0, null, (100m, 27m), (200m, 5m));
                // 'm2' is added to the unit table with an empty third column, and 'zsák' is in no
                // unit row at all; both lines should fall back to OWN.
                db.Execute(@"INSERT INTO szlaszov VALUES (2, 'm2', ''); UPDATE tetel SET tetel_meenev = 'm2' WHERE tetel_afakulcs = 5;
                             UPDATE tetel SET tetel_meenev = 'zsák' WHERE tetel_afakulcs = 27");

                runner.RunUntil(Heartbeat);

                CollectionAssert.AreEqual(new[] { "OWN", "OWN" }, Values(Xml(runner, $"invoice_rmf_{kod}.xml"), "unitOfMeasure"));
            }
        }

        [DataTestMethod]
        [DataRow("KerRend")]
        [DataRow("TH_Szamla")]
        [DataRow("Ber_Szamla")]
        public void Storno_OfDoneInvoice_ReferencesChainHeadAndContinuesLineNumbers(string flavour)
        {
            using (var db = NewDatabase(flavour))
            using (var runner = new ProgramRunner(StartTest.KonzolV2, db.Name, flavour))
            {
                int original = AddInvoice(db, flavour, "V-1", 1, 0, null, (100m, 27m), (200m, 5m));
                // The original is entered as already DONE, so the program does not send it and
                // only the storno goes out.
                db.Execute("INSERT INTO nav_invoices (fej_kod, transaction_id, invoice_status) VALUES (:kod, 'TX1', 'DONE')", ("kod", original));
                // KerRend links the storno by the original's kod, and the other flavours link it
                // by the original's number, V-1.
                int storno = AddInvoice(db, flavour, "V-2", flavour == "KerRend" ? 1 : (int?)null, original, "V-1", (-100m, 27m), (-200m, 5m));

                runner.RunUntil(Heartbeat);

                XDocument invoice = Xml(runner, $"invoice_rmf_{storno}.xml");
                // Xml requires exactly one matching request file, so a second request in the cycle
                // would make this fail.
                Assert.AreEqual("STORNO", Value(Xml(runner, "manage_inv_request_*.xml"), "invoiceOperation"));
                Assert.AreEqual("V-1", Value(invoice, "originalInvoiceNumber"));
                // The first modification in the chain gets index 1.
                Assert.AreEqual("1", Value(invoice, "modificationIndex"));
                // The original's two lines are 1 and 2, so the storno's lines continue at 3 and 4.
                CollectionAssert.AreEquivalent(new[] { "3", "4" }, Values(invoice, "lineNumberReference"));
            }
        }

        [TestMethod]
        public void Polling_DoneAndAbortedStoredWithAnswer()
        {
            using (var db = NewDatabase("KerRend"))
            using (var runner = new ProgramRunner(StartTest.KonzolV2, db.Name))
            {
                int done = db.AddKerRendInvoice("V-1", 1, 0, (100m, 27m));
                // The replacement aborts an invoice with an empty number, giving invoiceNumber
                // missing.
                int aborted = db.AddKerRendInvoice("", 1, 0, (100m, 27m));

                runner.RunUntil(Heartbeat);

                // StatusAnswer also filters on the status, so if the row has a different status
                // there is no answer and the call fails.
                StringAssert.Contains(StatusAnswer(db, done, "DONE"), "<invoiceStatus>DONE</invoiceStatus>");
                StringAssert.Contains(StatusAnswer(db, aborted, "ABORTED"), "invoiceNumber missing");
            }
        }

        /// <summary>
        /// The TH_Szamla owner's tax number has no hyphens (see NewDatabase) and reaches the
        /// central row exactly as stored.
        /// </summary>
        [DataTestMethod]
        [DataRow("KerRend", "12345676-2-42")]
        [DataRow("TH_Szamla", "12345676242")]
        [DataRow("Ber_Szamla", "12345676-2-42")]
        public void CentralLog_AbortedInvoice_CopiedWithAnswerTextAndFlagged(string flavour, string adoszam)
        {
            using (var db = NewDatabase(flavour))
            using (var runner = new ProgramRunner(StartTest.KonzolV2, db.Name, flavour))
            {
                // A fresh transaction id keeps central rows from earlier runs from matching; the ő
                // checks that the answer survives as UTF-8.
                string tx = "T" + Guid.NewGuid().ToString("N"), answer = "<QueryTransactionStatusResponse>ABORTED ő</QueryTransactionStatusResponse>";
                int kod = AddInvoice(db, flavour, "V-1", 1, 0, null, (100m, 27m));
                db.Execute(@"INSERT INTO nav_invoices (fej_kod, transaction_id, invoice_status, query_timestamp, inv_stat_response)
                             VALUES (:kod, :tx, 'ABORTED', now(), :answer)", ("kod", kod), ("tx", tx), ("answer", Encoding.UTF8.GetBytes(answer)));
                // Copied centrally before, but not flagged (the flag update failed).
                string copied = "T" + Guid.NewGuid().ToString("N");
                // Its central row holds only the transaction id, entered just below.
                db.Execute("INSERT INTO nav_invoices (fej_kod, transaction_id, invoice_status, query_timestamp, inv_stat_response) VALUES (:kod, :tx, 'ABORTED', now(), '')",
                    ("kod", AddInvoice(db, flavour, "V-2", 1, 0, null, (100m, 27m))), ("tx", copied));
                TestDatabase.Scalar(StartTest.V2Central, "INSERT INTO kr_2007_nav_szamla_kuldes (transaction_id) VALUES (:tx)", ("tx", copied));
                // Reads the central clock before the run; utolso_mukodes is compared with it to
                // show that this cycle updated the client info.
                DateTime started = (DateTime)TestDatabase.Scalar(StartTest.V2Central, "SELECT localtimestamp");

                runner.RunUntil(Heartbeat);

                // The copy keeps the invoice kod, the owner's tax number, the status and the
                // stored answer.
                Assert.AreEqual($"{kod} {adoszam} ABORTED {answer}", TestDatabase.Scalar(StartTest.V2Central,
                    "SELECT fej_kod || ' ' || adoszam || ' ' || invoice_status || ' ' || convert_from(inv_stat_response, 'UTF8') FROM kr_2007_nav_szamla_kuldes WHERE transaction_id = :tx", ("tx", tx)));
                // Both rows end up flagged: the new copy and the one that was already present
                // centrally.
                Assert.AreEqual("1,1", db.Scalar("SELECT string_agg(fendalor_log::text, ',') FROM nav_invoices WHERE transaction_id IN (:tx, :copied)", ("tx", tx), ("copied", copied)));
                Assert.IsTrue((bool)TestDatabase.Scalar(StartTest.V2Central,
                    "SELECT count(*) > 0 FROM kr_2007_nav_kliens_info WHERE adoszam = :adoszam AND utolso_mukodes >= :started", ("adoszam", adoszam), ("started", started)));
            }
        }

        [TestMethod]
        public void Partners_TaxNumbersCheckedByKind()
        {
            using (var db = NewDatabase("KerRend"))
            using (var runner = new ProgramRunner(StartTest.KonzolV2, db.Name))
            {
                // Unlike the V1 test, no orszag value is given, and every inserted partner is
                // expected back checked: valid, faulty, too short, EU-exempt and third-country
                // exempt.
                db.Execute(@"INSERT INTO partner (adoszam, afa_mentes_forgalom, afa_mentes_forgalom_eu) VALUES
                             ('10000001-2-06', 0, 0), ('10000009-2-06', 0, 0), ('1234', 0, 0), ('ATU123', 0, 1), ('US99', 1, 0)");

                runner.RunUntil(Heartbeat);

                Assert.AreEqual("OK0,HIBÁS0,ERR0,EUTAG1,KÜLFÖLDI2", db.Scalar(
                    "SELECT string_agg(adoszam_ellenorzes_eredmenye || adoszam_nemzetkozi_azonositas, ',' ORDER BY kod) FROM partner"));
            }
        }

        [TestMethod]
        public void RefusedRequest_ServiceMessagePrintedAndFiled()
        {
            // Built by hand rather than with NewDatabase, so that the owner gets the wrong
            // password.
            using (var db = new TestDatabase())
            using (var runner = new ProgramRunner(StartTest.KonzolV2, db.Name))
            {
                db.AddKerRendOwner("wrong password");
                db.AddReferenceData();
                db.AddKerRendInvoice("V-1", 1, 0, (100m, 27m));

                StringAssert.Contains(runner.RunUntil(Heartbeat), "\nInvalid login or password\n");

                // V2 files the refused request as XML, with the service's text in the message
                // element.
                Assert.AreEqual("Invalid login or password", Value(Xml(runner, "general_error_response_*.xml"), "message"));
            }
        }

        [TestMethod]
        public void Exception_ReachesLocalAndCentralErrorLogs()
        {
            using (var db = NewDatabase("KerRend"))
            using (var runner = new ProgramRunner(StartTest.KonzolV2, db.Name))
            {
                // The owner's name is set to the database's own name, so that the central error
                // row from this run can be picked out.
                db.Execute("UPDATE tulajdonos SET nev1 = :nev", ("nev", db.Name));
                db.AddKerRendInvoice("V-1", 1, 0, (100m, 27m));
                // A NULL payment method code makes the cycle throw a FormatException.
                db.Execute("UPDATE raktar_mozgas_fej SET fizetesmod_kod = NULL");

                runner.RunUntil(Heartbeat);

                Assert.AreEqual(1L, db.Scalar("SELECT count(*) FROM nav_hiba WHERE hiba LIKE 'FormatException Message : %'"));
                // The central entry carries the prefix program:38: before the exception name.
                Assert.AreEqual(1L, TestDatabase.Scalar(StartTest.V2Central,
                    "SELECT count(*) FROM kr_2007_nav_hiba WHERE nev = :nev AND adoszam = '12345676-2-42' AND hiba LIKE 'program:38: FormatException %'", ("nev", db.Name)));
            }
        }

        [TestMethod]
        public void CycleGuard_SecondStartInsideWindow_DoesNothing()
        {
            using (var db = NewDatabase("KerRend"))
            using (var runner = new ProgramRunner(StartTest.KonzolV2, db.Name))
            {
                // The first start leaves its _currentip_nav record, which is not cleared before
                // the second start.
                runner.RunUntil(Heartbeat);
                db.AddKerRendInvoice("V-1", 1, 0, (100m, 27m));

                string output = runner.RunUntil(Heartbeat);

                // The whole output of the second start is the start line, the refusal and the
                // heartbeat line, so no job ran in between.
                Assert.AreEqual("A program elindult\nAz indítás nem lehetséges! (nem régen indult egy kommunikációs folyamat)\n" + Heartbeat, output);
                // The invoice added between the runs was never sent.
                Assert.AreEqual(0L, db.Scalar("SELECT count(*) FROM nav_invoices"));
            }
        }

        /// <summary>
        /// KerRend's owner goes into tulajdonos; the other flavours get a company owner, and for
        /// TH_Szamla its tax number has no hyphens.
        /// </summary>
        private static TestDatabase NewDatabase(string flavour)
        {
            var db = new TestDatabase();
            if (flavour == "KerRend") db.AddKerRendOwner();
            else db.AddVallalatOwner(flavour == "TH_Szamla" ? "12345676242" : "12345676-2-42");
            db.AddReferenceData();
            return db;
        }

        /// <summary>
        /// For KerRend, a storno is linked by stornoKod and stornoNumber is ignored; the other
        /// flavours use stornoNumber and ignore stornoKod.
        /// </summary>
        private static int AddInvoice(TestDatabase db, string flavour, string number, int? navKuldendo, int stornoKod, string stornoNumber, params (decimal, decimal)[] lines) =>
            flavour == "KerRend" ? db.AddKerRendInvoice(number, navKuldendo, stornoKod, lines) : db.AddSzamla(flavour, number, navKuldendo, stornoNumber, lines);

        private static string StatusAnswer(TestDatabase db, int kod, string status) =>
            Encoding.UTF8.GetString((byte[])db.Scalar("SELECT inv_stat_response FROM nav_invoices WHERE fej_kod = :kod AND invoice_status = :status", ("kod", kod), ("status", status)));

        /// <summary>
        /// Single() fails unless exactly one work file matches the pattern.
        /// </summary>
        private static XDocument Xml(ProgramRunner runner, string pattern) => XDocument.Load(runner.XmlWorkFiles(pattern).Single());

        /// <summary>
        /// Only leaf elements count, matched by local name whatever their namespace, so a container
        /// element with the same name is skipped.
        /// </summary>
        private static string[] Values(XContainer x, string name) =>
            x.Descendants().Where(e => e.Name.LocalName == name && !e.HasElements).Select(e => e.Value).ToArray();

        private static string Value(XContainer x, string name) => Values(x, name).Single();
    }
}
