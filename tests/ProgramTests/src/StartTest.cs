/*
 * Starts each console program as a user would and checks its output, its local database rows and a
 * central database row. Each test gets a fresh TestDatabase and a ProgramRunner with its own
 * program folder, and fills in the owner rows before the program runs. AssertStarts, the shared
 * path, runs until the heartbeat line and then checks the local _currentip_nav row and a central
 * kr_2007_nav_kliens_info row for the owner's tax number. The retry test uses no test database and
 * reads the program's log file instead of its output.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace OnlineSzamla.ProgramTests
{
    [TestClass]
    public class StartTest
    {
        /// <summary>
        /// Each value is the folder and exe name in the form ProgramRunner takes: the folder
        /// locates bin/&lt;configuration&gt;/net48 and the last part names the exe.
        /// </summary>
        internal const string KonzolV1 = "OnlineSzamla.Konzol/OnlineSzamlaKonzol";
        internal const string KonzolV2 = "OnlineSzamla.Konzol.V2/OnlineSzamlaKonzolV2";

        /// <summary>
        /// Central databases the two versions' shipped configs are expected to name, since
        /// AssertStarts without configured leaves exe.config untouched and only queries this
        /// connection.
        /// </summary>
        internal static string V1Central =>
            TestDatabase.ConnectionString("InfoCenter_Data", "pg.logserver.example", 5432, "InfoCenterUser", "<password>");
        internal static string V2Central =>
            TestDatabase.ConnectionString("InfoCenter_Data", "db.example", 65432, "dbuser", "<password>");

        [TestMethod]
        public void KonzolV1_Start_LogsHeartbeatAndCentralRow() => AssertStarts(KonzolV1, V1Central);

        [TestMethod]
        public void KonzolV2_Start_LogsHeartbeatAndCentralRow() => AssertStarts(KonzolV2, V2Central);

        /// <summary>The central database is the one the program's config names, here the other version's.</summary>
        [DataTestMethod]
        [DataRow(KonzolV1, "db.example", 65432, "dbuser")]
        [DataRow(KonzolV2, "pg.logserver.example", 5432, "InfoCenterUser")]
        public void Konzol_Start_LogsToTheCentralItsConfigNames(string program, string host, int port, string user) =>
            AssertStarts(program, TestDatabase.ConnectionString("InfoCenter_Data", host, port, user, "<password>"), configured: true);

        /// <summary>An unreachable database server is tried five times, 10 s apart, before the program gives up.</summary>
        [DataTestMethod]
        [DataRow(KonzolV1)]
        [DataRow(KonzolV2)]
        public void Konzol_Start_UnreachableServerIsRetried(string program)
        {
            // The name "kerrend" belongs to no created database; the ini written by the
            // constructor is overwritten on the next line anyway.
            using (var runner = new ProgramRunner(program, "kerrend"))
            {
                // Port 1 on the loopback address is meant to refuse the connection at once, so
                // each attempt fails quickly and only the retry wait sets the pace.
                File.WriteAllText(Path.Combine(runner.ProgramDirectory, "KerRend.ini"), "[DataBase]\nHost=127.0.0.1\nPort=1\nDatabase=kerrend\nUser=x\nPassword=x\n");

                // The NUL string is not expected in any printed line, so the run ends when the
                // program quits or after 90 s. That covers five attempts 10 s apart.
                runner.RunUntil("\0", 90);

                // The log may sit in any subfolder of Debug; Single fails the test if there is no
                // log file or more than one.
                string log = File.ReadAllText(Directory.GetFiles(Path.Combine(runner.WorkDirectory, "Debug"), "*.log", SearchOption.AllDirectories).Single());
                StringAssert.Contains(log, "Kapcsolódási kísérlet a szerverhez, 5.");
                StringAssert.Contains(log, "A program végzetes kapcsolódási hiba miatt leáll.");
            }
        }

        /// <summary>An owner row without a tax number still lets the program start.</summary>
        [DataTestMethod]
        [DataRow(KonzolV1, "TH_Szamla")]
        [DataRow(KonzolV1, "Ber_Szamla")]
        [DataRow(KonzolV2, "TH_Szamla")]
        [DataRow(KonzolV2, "Ber_Szamla")]
        public void Konzol_Start_OwnerWithoutTaxNumber(string program, string flavour)
        {
            // The runner is disposed before the database, so the program folder goes first and the
            // database is dropped last.
            using (var db = new TestDatabase())
            using (var runner = new ProgramRunner(program, db.Name, flavour))
            {
                db.AddVallalatOwner("");

                StringAssert.Contains(runner.RunUntil("Jelenlét jelző futtatása..."), "A program elindult");
            }
        }

        /// <summary>
        /// Works for any program and central: the owner row is inserted first, and exe.config is
        /// rewritten only when configured is set.
        /// </summary>
        private static void AssertStarts(string program, string central, bool configured = false)
        {
            using (var db = new TestDatabase())
            using (var runner = new ProgramRunner(program, db.Name))
            {
                db.AddKerRendOwner();
                if (configured) runner.SetCentral(central);
                // The start time is read from the central server's own clock, so the later
                // utolso_mukodes comparison does not depend on the test machine's clock.
                DateTime started = (DateTime)TestDatabase.Scalar(central, "SELECT localtimestamp");

                string output = runner.RunUntil("Jelenlét jelző futtatása...");

                StringAssert.Contains(output, "A program elindult");
                StringAssert.Contains(output, "Nincs küldendő számla...");
                // count(*) comes back as a bigint, hence the long literal. Exactly one row must
                // have both its sign and communication timestamps set.
                Assert.AreEqual(1L, db.Scalar("SELECT count(*) FROM _currentip_nav WHERE lastsign_date IS NOT NULL AND comm_start IS NOT NULL"));
                Assert.IsTrue((bool)TestDatabase.Scalar(central,
                    "SELECT count(*) > 0 FROM kr_2007_nav_kliens_info WHERE adoszam = '12345676-2-42' AND utolso_mukodes >= :started", ("started", started)));
            }
        }
    }
}
