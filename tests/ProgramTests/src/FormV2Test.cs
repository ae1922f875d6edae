/*
 * Runs the V2 form program against a fresh test database through ProgramRunner. Each test judges
 * the program only by what ends up in the database: the reported invoices, the heartbeat row and
 * the error log, or, for a failed startup, by how quickly the program ends.
 */
using System;
using System.Diagnostics;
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
            using (var runner = new ProgramRunner("OnlineSzamla.V2/OnlineSzamlaV2", db.Name))
            {
                db.AddKerRendOwner();
                db.AddReferenceData();
                // A nonzero repeat timer turns periodic sending on, so the timer drives the cycle
                // rather than a click.
                db.Execute("UPDATE tulajdonos SET nav_repeat_timer = 5");
                int kod = db.AddKerRendInvoice("SZ-1", 1, 0, (100m, 27m));
                string done = $"SELECT count(*) FROM nav_invoices WHERE fej_kod = {kod} AND transaction_id <> '' AND invoice_status = 'DONE'";
                const string heartbeat = "SELECT count(*) FROM _currentip_nav WHERE lastsign_date IS NOT NULL";

                // The run stops once the two counts add up to 2, or when the limit of 90 passes;
                // counts of 2 and 0 would also add up to 2, so each count is asserted separately.
                runner.RunUntil("\0", 90, display: true, until: () => (long)db.Scalar(done) + (long)db.Scalar(heartbeat) == 2);

                Assert.AreEqual(1L, db.Scalar(done));
                Assert.AreEqual(1L, db.Scalar(heartbeat));
            }
        }

        /// <summary>
        /// Without an owner row periodic sending is off (RepeatTimer 0): the manual send runs one
        /// cycle, whose owner-less heartbeat logs one error, and does not start the timer.
        /// </summary>
        [TestMethod]
        public void FormV2_ManualSendWithPeriodicSendingOff_RunsOneCycle()
        {
            using (var db = new TestDatabase())
            using (var runner = new ProgramRunner("OnlineSzamla.V2/OnlineSzamlaV2", db.Name))
            {
                DateTime? clicked = null;

                // Before the click, clicked?.AddSeconds(5) is null and the comparison is false;
                // the predicate clicks only once and ends the run five seconds later.
                runner.RunUntil("\0", 60, display: true, until: () =>
                {
                    if (clicked == null && runner.Click("Soltetor Online", 140, 27)) clicked = DateTime.Now;
                    return DateTime.Now > clicked?.AddSeconds(5);
                });

                Assert.AreEqual(1L, db.Scalar("SELECT count(*) FROM nav_hiba"));
            }
        }

        /// <summary>On a user's machine, a failed startup ends the program instead of hiding the form.</summary>
        [TestMethod]
        public void FormV2_StartupFailure_EndsTheProgram()
        {
            // No database of this name exists, so startup fails.
            using (var runner = new ProgramRunner("OnlineSzamla.V2/OnlineSzamlaV2", "nincs_ilyen_adatbazis"))
            {
                var watch = Stopwatch.StartNew();

                runner.RunUntil("\0", 60, display: true);

                // A hidden form would keep running until RunUntil's limit of 60, so finishing in
                // under 45 seconds shows that the program ended on its own.
                Assert.IsTrue(watch.Elapsed < TimeSpan.FromSeconds(45), watch.Elapsed.ToString());
            }
        }
    }
}
