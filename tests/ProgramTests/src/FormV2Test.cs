using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace OnlineSzamla.ProgramTests
{
    [TestClass]
    public class FormV2Test
    {
        [TestMethod]
        public void FormV2_MainTimer_ReportsDueInvoiceAndWritesHeartbeat()
        {
            using (var db = new TestDatabase())
            using (var runner = new ProgramRunner("014_OnlineSzamlaV2/OnlineSzamlaV2", db.Name))
            {
                db.AddKerRendOwner();
                db.AddReferenceData();
                db.Execute("UPDATE tulajdonos SET nav_repeat_timer = 5");
                int kod = db.AddKerRendInvoice("SZ-1", 1, 0, (100m, 27m));
                string done = $"SELECT count(*) FROM nav_invoices WHERE fej_kod = {kod} AND transaction_id <> '' AND invoice_status = 'DONE'";
                const string heartbeat = "SELECT count(*) FROM _currentip_nav WHERE lastsign_date IS NOT NULL";

                runner.RunUntil("\0", 90, display: true, until: () => (long)db.Scalar(done) + (long)db.Scalar(heartbeat) == 2);

                Assert.AreEqual(1L, db.Scalar(done));
                Assert.AreEqual(1L, db.Scalar(heartbeat));
            }
        }
    }
}
